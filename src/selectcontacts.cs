/*
 * A dialog that lists mailable contacts, or only channels, as check boxes, each showing a
 * connector icon and the entry's text. Setup fills emailTo through BTools and binds it to lstTo.
 * Pressing OK copies the text of every checked entry into contacts. Only OK clears cancelled, so
 * callers read cancelled and then contacts after the window closes. The icon bitmaps are static
 * and shared by every entry, and they are loaded on first use.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Label = System.Windows.Controls.Label;

namespace MelvaVex
{
	/// <summary>
	/// Interaction logic for SelectContacts.xaml
	/// </summary>

	public partial class SelectContacts : System.Windows.Window
	{
        /// <summary>
        /// Stays true unless OK was pressed, so closing through Cancel or the title bar both report
        /// a cancel.
        /// </summary>
        public bool cancelled;

        List <CheckEntry> emailTo = new List <CheckEntry> ();
        List<CheckEntry> attach = new List<CheckEntry> ();

        /// <summary>
        /// Filled only by OK, with each checked entry's ToString value in list order; it keeps the
        /// previous result until OK runs again.
        /// </summary>
        public List<string> contacts = new List<string>();

        private static System.Windows.Media.Imaging.BitmapImage slackSource;
        private static System.Windows.Media.Imaging.BitmapImage emailSource;
        private static System.Windows.Media.Imaging.BitmapImage gmeetSource;
        private static System.Windows.Media.Imaging.BitmapImage mteamsSource;
        /// <summary>
        /// Set after the first load attempt even if it failed, so failed images stay null and are
        /// never retried.
        /// </summary>
        private static bool imagesMade = false;

        public SelectContacts(bool onlyChannels = false)
        {
            Setup(onlyChannels);
        }

        private void Setup(bool onlyChannels)
        {
            this.InitializeComponent();
            UISystem.Style(this);

            Closing += FormClosing;

            // Set before the list is filled so that any close other than OK counts as cancelled.
            cancelled = true;

            // The list goes by ref, so the BTools call may fill it or replace it; lstTo is bound
            // afterwards to whatever emailTo then holds.
            emailTo = new List<CheckEntry>();

            if (onlyChannels)
                 global::BCommon.BTools.GetMailableChannels(ref emailTo);
            else global::BCommon.BTools.GetAllMailable(ref emailTo);

            lstTo.ItemsSource = emailTo;
        }

        public class CheckEntry : System.Windows.Controls.CheckBox
        {
            private string type = "";
            private string val = "";

            public CheckEntry(string v, string t)
            {
                construct(v, t);
            }

            private void construct(string v, string t)
            {
                // Loads the icons before the type is checked, since the checks below depend on
                // which bitmaps are non-null.
                LoadConnectorImages();

                Content = v;
                val = v;
                type = t;

                System.Windows.Controls.StackPanel sp = new StackPanel();
                sp.Orientation = Orientation.Horizontal;

                // The types "slack", "gmeet" and "mteams" must match exactly. Any other type falls
                // through to the email icon. A matching type whose image failed to load also falls
                // through; for example, "slack" with slackSource null gets the email icon. If
                // emailSource is null too, the row has no icon.
                if (t == "slack" && slackSource != null)
                {
                    System.Windows.Controls.Image icon = new System.Windows.Controls.Image();
                    icon.Width = icon.Height = 16;
                    icon.Source = slackSource;
                    sp.Children.Add(icon);
                }
                else
                if (t == "gmeet" && gmeetSource != null)
                {
                    System.Windows.Controls.Image icon = new System.Windows.Controls.Image();
                    icon.Width = icon.Height = 16;
                    icon.Source = gmeetSource;
                    sp.Children.Add(icon);
                }
                else
                if (t == "mteams" && mteamsSource != null)
                {
                    System.Windows.Controls.Image icon = new Image
                    {
                        Width = 16,
                        Height = 16,
                        Source = mteamsSource
                    };
                    sp.Children.Add(icon);
                }
                else
                if (emailSource != null)
                {
                    System.Windows.Controls.Image icon = new System.Windows.Controls.Image();
                    icon.Width = icon.Height = 16;
                    icon.Source = emailSource;
                    sp.Children.Add(icon);
                }

                Label label = new Label();
                label.Content = v;
                sp.Children.Add(label);

                // Replaces the plain text set earlier with the icon-and-label panel, which is why
                // val keeps the text for ToString.
                this.Content = sp;

                // A negative top margin of 3 moves the panel up against the check box.
                sp.Margin = new Thickness(0, -3, 0, 0);
            }

            /// <summary>
            /// OK relies on this value to build contacts, because Content is a panel rather than
            /// the text.
            /// </summary>
            public override string ToString()
            {
                return val;
            }
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, whether through OK, Cancel or the title bar, and returns focus
            // to the main window.
            MainWindow.main.Focus();
        }

        private static void LoadConnectorImages()
        {
            if (! imagesMade)
            {
                try
                {
                    slackSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/slack.png"));
                    emailSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/email.png"));
                    gmeetSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/meet.png"));
                    mteamsSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/teams.png"));
                }
                catch
                { }
            }

            imagesMade = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            contacts.Clear();
            // Walks emailTo in order, so contacts keeps the order of the list.
            foreach (CheckEntry cb in emailTo)
                if (cb.IsChecked.Value)
                    contacts.Add(cb.ToString());

            cancelled = false;
            Close();
        }

        internal void SetMessage(string v)
        {
            this.txtMsg.Text = v;
        }

        internal void HideTo()
        {

        }
    }
}
