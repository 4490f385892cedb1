/*
 * Provides a WPF panel that passes mouse clicks on its controls to one callback set by the caller,
 * and shows an info text and a formatted row count. The host can show, hide or enable named labels
 * and hide T10. Hovering a PackIcon switches its background to light gray, and leaving switches it
 * back to whiteBrush. AdoptStyle recolors the panel's labels and combo boxes and replaces
 * whiteBrush with the style's background, so later mouse-leaves show the themed color instead of
 * white.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Interaction logic for AnalyseSegmentsControlPanel.xaml
    /// </summary>
    public partial class AnalyseSegmentsControlPanel : UserControl
    {
        /// <summary>
        /// Holds the single click handler. SetCallback replaces any earlier one, and clicks that
        /// arrive before a callback is set are ignored.
        /// </summary>
        private Action<object, MouseButtonEventArgs> callback;
        /// <summary>
        /// This is the brush restored on mouse leave, and AdoptStyle can swap it for the style
        /// background.
        /// </summary>
        SolidColorBrush whiteBrush = new SolidColorBrush();
        SolidColorBrush lightGrayBrush = new SolidColorBrush();
        public AnalyseSegmentsControlPanel()
        {
            InitializeComponent();
            UISystem.Style(this);
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
            txtInfo.Content = "";
        }

        public void SetInfoText(string text)
        {
            txtInfo.Content = text;
        }

        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            if (callback != null)
            {
                callback(sender, e);
            }
        }  

        internal void SetCallback(Action<object, MouseButtonEventArgs> _callback)
        {
            callback = _callback;
        }

        internal void SetLimitedMode()
        {
        }

        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is PackIcon)
            {
                (sender as PackIcon).Background = lightGrayBrush;
            }
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is PackIcon)
            {
                (sender as PackIcon).Background = whiteBrush;
            }
        }

        internal void EnableExports(bool v)
        {
            if (v)
            {
                T10.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps T10's layout space, whereas Collapsed would give that space up.
                T10.Visibility = Visibility.Hidden;
            }
        }

        internal void SetButtonVisibility(string v, Visibility visibility)
        {
            // Searches only the direct children of the Grid inside the Border that is cgrid's
            // first child. Only the first Label whose Name equals v changes, and a name with no
            // match does nothing.
            foreach(UIElement c in ((cgrid.Children[0] as Border).Child as Grid).Children)
            {
               if (c is Label) {
                    Label l = (c as Label);
                    if (l.Name == v) { 
                        l.Visibility = visibility;
                        return;
                    }
               }
            }
        }

        internal void HideLeftTools()
        {
            T10.Visibility = Visibility.Hidden;
        }

        internal void SetButtonEnabled(string v, bool state)
        {
            // Uses the same lookup as SetButtonVisibility, so only the first label with a matching
            // name is enabled or disabled.
            foreach (UIElement c in ((cgrid.Children[0] as Border).Child as Grid).Children)
            {
                if (c is Label)
                {
                    Label l = (c as Label);
                    if (l.Name == v)
                    {
                        l.IsEnabled = state;
                        return;
                    }
                }
            }
        }

        internal void RemoveGraphOptions()
        {
        }

        internal void RestoreGraphOptions()
        {
        }

        internal void AdoptStyle(ref DashBoardExControl.FormStyling styling)
        {
            // A null styling leaves all colors and the hover brush unchanged. Only the direct
            // children of controlGrid are restyled.
            if(styling != null)
            {
                foreach(UIElement u in this.controlGrid.Children)
                {
                   if (u is Label) {
                        (u as Label).Background = styling.background;
                        (u as Label).Foreground = styling.foreground;
                   }
                    if (u is ComboBox)
                    {
                        (u as ComboBox).Background = styling.background;
                        (u as ComboBox).Foreground = styling.foreground;
                    }
                }
                // Assigns the style's brush reference itself, so later mouse-leaves show the style
                // background.
                whiteBrush = styling.background;
            }
        }

        internal void SetInDash()
        {
            T10.Visibility = Visibility.Hidden;
        }

        public void UpdateCount(int count)
        {
           // "#,##0" groups thousands, so 1234567 becomes "1,234,567 rows" under a culture that
           // uses comma separators.
           lblRowCount.Content = (count.ToString("#,##0")) + " rows";
        }

        public void ResetCount()
        {
            // Clears the label entirely, unlike UpdateCount(0), which shows "0 rows".
            lblRowCount.Content = "";
        }
    }
}
