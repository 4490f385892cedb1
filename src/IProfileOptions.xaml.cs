/*
 * Edits a profile control's row limit, sort mode, display precision and three checkbox options
 * through a dialog. The constructor copies the current values from the control into the dialog.
 * Only OK writes them back, and it sets hasChanged. Every way of closing the dialog returns focus
 * to the main window.
 */
using MelvaVex.Proxy;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    public partial class IProfileOptions : Window
    {
        IProfileControl fProfileControl;

        /// <summary>
        /// Stays false unless OK was pressed; Cancel resets it.
        /// </summary>
        public bool hasChanged = false;

        public IProfileOptions(IProfileControl _fProfileControl)
        {
            fProfileControl = _fProfileControl;
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);
            RowLimit.Text = fProfileControl.limitRows.ToString();
            SortMode.SelectedIndex = fProfileControl.sortMode;
            ShowEmptyNullRows.IsChecked = fProfileControl.chkShowEmpty.IsChecked;
            Composite.IsChecked = fProfileControl.chkComposite.IsChecked;
            ExcludeNullsFromCombinedTotals.IsChecked = fProfileControl.ExcludeNullsFromCombinedTotals.IsChecked;
            try
            {
                // The list position is the precision minus two, so precision 2 selects the first
                // entry and precision 4 the third; any exception from setting the index is
                // ignored.
                DisplayPrecision.SelectedIndex = fProfileControl.displayPrecision-2;
            }
            catch
            {
            }

        }
        private void FormClosing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            hasChanged = false;
            this.Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            int limit = 0;
            // If the text does not parse, for example "abc" or an empty box, TryParse sets limit
            // to 0, and that 0 is stored.
            int.TryParse(RowLimit.Text, out limit);
            fProfileControl.limitRows = limit;
            fProfileControl.sortMode = SortMode.SelectedIndex;
            fProfileControl.chkShowEmpty.IsChecked = ShowEmptyNullRows.IsChecked.Value;
            // This reverses the constructor's offset, so the third entry stores precision 4.
            fProfileControl.displayPrecision = DisplayPrecision.SelectedIndex + 2;
            hasChanged = true;
            fProfileControl.chkComposite.IsChecked = Composite.IsChecked;
            fProfileControl.ExcludeNullsFromCombinedTotals.IsChecked = ExcludeNullsFromCombinedTotals.IsChecked;
            Close();

        }


    }
}
