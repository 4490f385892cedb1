/*
 * Edits the display options of one MFProfileControl in a window. The constructor copies each
 * option into its control and hides the controls for features the login lacks. OK_Click writes
 * every control back, clamping or defaulting the numeric fields, and sets hasChanged, while
 * Cancel_Click clears it. However the window closes, FormClosing gives focus back to the main
 * window.
 */
namespace MelvaVex
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    public partial class MFProfileOptions : Window
    {
        private MFProfileControl fProfileControl;

        /// <summary>
        /// Set to true only by OK; the caller can read it after the window has closed. Closing from
        /// the title bar leaves its current value unchanged.
        /// </summary>
        public bool hasChanged;

        public MFProfileOptions(MFProfileControl _fProfileControl)
        {
            this.fProfileControl = _fProfileControl;
            this.InitializeComponent();
			UISystem.Style(this);
			Login.Scale(this, gmain);
			base.Closing += new CancelEventHandler(this.FormClosing);
            // Hidden controls are still filled below and read back on OK, so their options keep
            // their current values.
            if (!MelvaVex.Proxy.ASystemLogin.features.Contains(12L))
            {
                this.ExtendedTotals.Visibility = Visibility.Collapsed;
                this.LblExtendedTotals.Visibility = Visibility.Collapsed;
            }
            if (!MelvaVex.Proxy.ASystemLogin.features.Contains(24L))
            {
                this.HideTotals.Visibility = Visibility.Collapsed;
                this.lblHideTotals.Visibility = Visibility.Collapsed;
                this.HideNullCategory.Visibility = Visibility.Collapsed;
                this.lblHideNullCategory.Visibility = Visibility.Collapsed;
            }
            this.RowLimit.Text = this.fProfileControl.limitRows.ToString();
            this.RowLimitMode.SelectedIndex = this.fProfileControl.rowLimitMode;
            this.SortMode.SelectedIndex = this.fProfileControl.sortMode;
            this.AlwaysShowNullFieldValue.IsChecked = new bool?(this.fProfileControl.alwaysShowNull);
            this.ShowEmptyNullRows.IsChecked = new bool?(this.fProfileControl.showEmptyOrNullRows);
            this.HideTotals.IsChecked = new bool?(this.fProfileControl.hideTotals);
            this.HideNullCategory.IsChecked = new bool?(this.fProfileControl.hideNullCategory);
            this.ShowNullAsZero.IsChecked = new bool?(this.fProfileControl.showNullAsZero);
            this.ExtendedTotals.IsChecked = new bool?(this.fProfileControl.extendedTotals);
			this.ProcessOrder.SelectedIndex = this.fProfileControl.processOrder;
			this.modelTimeout.Text = this.fProfileControl.modelTimeout.ToString();
			this.favorInteger.IsChecked = new bool?(this.fProfileControl.favorInteger);
			try
			{
				// The list starts at precision 2, so a precision of 4 selects index 2. If the
				// combo box rejects the index, the exception is ignored and the selection stays as
				// it was.
				this.DisplayPrecision.SelectedIndex = this.fProfileControl.displayPrecision - 2;
			}
			catch
			{
			}
        }

		/// <summary>
		/// Runs on every close, whether through OK, Cancel or the title bar.
		/// </summary>
		private void FormClosing(object sender, CancelEventArgs e)
		{
            MainWindow.main.Focus();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.hasChanged = false;
            base.Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
			int rows = 0;
			// Text that does not parse leaves rows at 0, and 0 is stored as the limit.
			int.TryParse(RowLimit.Text, out rows);
			fProfileControl.limitRows = rows;
            fProfileControl.rowLimitMode = RowLimitMode.SelectedIndex;
            fProfileControl.sortMode = SortMode.SelectedIndex;
            fProfileControl.alwaysShowNull = AlwaysShowNullFieldValue.IsChecked.Value;
            fProfileControl.showEmptyOrNullRows = ShowEmptyNullRows.IsChecked.Value;
            fProfileControl.hideTotals = HideTotals.IsChecked.Value;
            fProfileControl.hideNullCategory = HideNullCategory.IsChecked.Value;
			fProfileControl.favorInteger = favorInteger.IsChecked.Value;
            fProfileControl.showNullAsZero = ShowNullAsZero.IsChecked.Value;
            fProfileControl.extendedTotals = ExtendedTotals.IsChecked.Value;
            // Reverses the constructor's offset: index 2 stores 4, and no selection (-1) stores 1.
            fProfileControl.displayPrecision = DisplayPrecision.SelectedIndex + 2;
            fProfileControl.processOrder = ProcessOrder.SelectedIndex;
			int mt = 0;
			// Parsed values are clamped to the range 30000 to 3600000, so 5000 becomes 30000 and
			// 5000000 becomes 3600000. Text that does not parse falls back to 180000.
			if (int.TryParse(modelTimeout.Text, out mt))
			{
				fProfileControl.modelTimeout = System.Math.Min(1000 * 60 * 60, System.Math.Max(1000*30, mt));
			} else
			{
				fProfileControl.modelTimeout = 1000 * 30 * 6;
			}
			hasChanged = true;
            base.Close();
        }
    }
}
