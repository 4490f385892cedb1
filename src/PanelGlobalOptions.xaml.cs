/*
 * An options window that loads the shared global panel settings into its controls and writes them
 * back only when Save succeeds. Those settings are a display format, four numeric thresholds and a
 * comparison mode, all held on an MMStats object. The constructor fills the format list and the
 * five mode choices, then selects the stored values. btnSave_Click copies the edited values back
 * onto the same MMStats instance, clears cancelled and closes the window. Callers read cancelled
 * afterwards to tell Save from any other close.
 */
using static MelvaVex.Proxy.AMultiStats;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for PanelGlobalOptions.xaml
    /// </summary>
    public partial class PanelGlobalOptions : Window
    {
        /// <summary>
        /// The caller's settings object; Save writes straight into it, so the caller sees changes
        /// without any return value.
        /// </summary>
        private MMStats mmstats;

        public PanelGlobalOptions(MMStats _mmstats)
        {
            mmstats = _mmstats;
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            Closing += this.FormClosing;
            try
            {
                // The formats must be added first, because setting SelectedItem only selects a
                // value that is already in Items.
                foreach (string format in SystemMetadata.PanelFormats)
                {
                    cboFormat.Items.Add(format);
                }
                cboFormat.SelectedItem = mmstats.globalFormat;
                // The order of these items defines the index stored in globalMode: for example, 0
                // is "First & Second" and 4 is "Last & Last-30".
                cbMode.Items.Add("First & Second");
                cbMode.Items.Add("First & Last");
                cbMode.Items.Add("Last & Last-1");
                cbMode.Items.Add("Last & Last-7");
                cbMode.Items.Add("Last & Last-30");
                lblowest.Text = mmstats.globalLowest.ToString() ?? "";
                lblow.Text = mmstats.globalLow.ToString() ?? "";
                lblHigh.Text = mmstats.globalHigh.ToString() ?? "";
                lblHighest.Text = mmstats.globalHighest.ToString() ?? "";
                cbMode.SelectedIndex = mmstats.globalMode;
            }
            catch (Exception ex)
            {
                // An exception here leaves the later controls unfilled, but the window still
                // opens.
                MessageDialog.Show("Configuration Error " + ex.Message);
            }
        }

        /// <summary>
        /// Stays true unless Save finishes, so closing any other way reads as cancelled.
        /// </summary>
        internal bool cancelled = true;

        private void FormClosing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no format selected, Save does nothing and shows no message.
                if (cboFormat.SelectedItem != null)
                {
                    // Double.Parse throws on empty or non-numeric text before any setting is
                    // written; the catch below shows why and leaves the dialog open with
                    // cancelled still true.
                    double lowest = Double.Parse(lblowest.Text), low = Double.Parse(lblow.Text);
                    double high = Double.Parse(lblHigh.Text), highest = Double.Parse(lblHighest.Text);
                    mmstats.globalFormat = cboFormat.SelectedItem.ToString();
                    mmstats.globalLowest = lowest;
                    mmstats.globalLow = low;
                    mmstats.globalHigh = high;
                    mmstats.globalHighest = highest;
                    // SelectedIndex is -1 when no mode is chosen, so Math.Max stores 0 in that
                    // case.
                    mmstats.globalMode = Math.Max(0, cbMode.SelectedIndex);
                    cancelled = false;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Configuration Error " + ex.Message);
            }
        }
    }
}
