/*
 * Edits the display settings of an FProfileControl in a dialog. The constructor copies each
 * setting into its control, and OK_Click writes every one back and sets hasChanged, while Cancel
 * closes with hasChanged false. The count-at choices are an empty entry followed by the database's
 * table names. Display precision is stored as the combo box index plus two.
 */
using BCommon;
using System;
using System.Collections.Generic;
using System.Windows;
using MongoDB.Bson;
using MelvaVex.Proxy;
using System.ComponentModel;

namespace MelvaVex 
{
    public partial class ProfileOptions : Window 
    {
        /// <summary>
        /// The control being edited; its fields are written only in OK_Click.
        /// </summary>
        private FProfileControl fProfileControl;

        /// <summary>
        /// Set true only by OK; Cancel and any other way of closing leave it false.
        /// </summary>
        public bool hasChanged = false;

         public ProfileOptions(FProfileControl _fProfileControl)
        {
            fProfileControl = _fProfileControl;
            InitializeComponent();
            UISystem.Style(this);

            // Without feature 24 the hide-totals and hide-null-category options are collapsed.
            // They are still loaded below and saved by OK, so their stored values pass through
            // unchanged.
            if (!ASystemLogin.features.Contains(24))
            {
                HideTotals.Visibility = Visibility.Collapsed;
                lblHideTotals.Visibility = Visibility.Collapsed;
                HideNullCategory.Visibility = Visibility.Collapsed;
                lblHideNullCategory.Visibility = Visibility.Collapsed;
            }


            Login.Scale(this, gmain);
            Closing += FormClosing;

            RowLimit.Text = fProfileControl.limitRows.ToString();
            RowLimitMode.SelectedIndex = fProfileControl.rowLimitMode;

            ColumnLimit.Text = fProfileControl.limitColumns.ToString();
            ColumnLimitMode.SelectedIndex = fProfileControl.columnLimitMode;

            SortOn.SelectedIndex = fProfileControl.sortOn;
            SortMode.SelectedIndex = fProfileControl.sortMode;

            PercentType.SelectedIndex = fProfileControl.percent;
            ZScore.IsChecked = fProfileControl.zscore;
            AlwaysShowNullFieldValue.IsChecked = fProfileControl.alwaysShowNull;
            ShowEmptyNullRows.IsChecked = fProfileControl.showEmptyOrNullRows;
            HideTotals.IsChecked = fProfileControl.hideTotals;
            HideNullCategory.IsChecked = fProfileControl.hideNullCategory;
            ShowEmptyNullColumns.IsChecked = fProfileControl.showEmptyOrNullColumns;
            showNullAsZero.IsChecked = fProfileControl.showNullAsZero;
            favorInteger.IsChecked = fProfileControl.favorInteger;

            List<string> countAtTables = new List<string>();
            // The leading empty entry is also the fallback selection when the saved table name is
            // not in the list.
            countAtTables.Add("");
            // If the table list cannot be read, the box offers only the empty entry.
            try
            {
                foreach (RTable t in UIStructure.database.GetSortedTables(false))
                {
                    countAtTables.Add(t.name);
                }
            }
            catch
            {
            }
            cbCountAt.ItemsSource = countAtTables;
            cbCountAt.SelectedItem = fProfileControl.countAtTable;
            // SelectedItem stays null when countAtTable names no listed table, so the empty entry
            // is chosen instead.
            if (cbCountAt.SelectedItem == null)
                cbCountAt.SelectedIndex = 0;

            try
            {
                // Index 0 stands for precision 2; for example, precision 4 selects index 2. Any
                // exception from setting the index is swallowed, and the box keeps its previous
                // selection.
                DisplayPrecision.SelectedIndex = fProfileControl.displayPrecision-2;
            }
            catch
            {
            }
        }

        private void FormClosing(object sender, CancelEventArgs e)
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
            // Each limit is read with 0 passed to BTools.GetIntOrDefault as the default.
            fProfileControl.limitRows = BTools.GetIntOrDefault(RowLimit.Text, 0);
            fProfileControl.limitColumns = BTools.GetIntOrDefault(ColumnLimit.Text, 0);
            fProfileControl.rowLimitMode = RowLimitMode.SelectedIndex;
            fProfileControl.columnLimitMode = ColumnLimitMode.SelectedIndex;
            fProfileControl.sortOn = SortOn.SelectedIndex;
            fProfileControl.sortMode = SortMode.SelectedIndex;
            fProfileControl.percent = PercentType.SelectedIndex;
            // .Value expects each check box to hold true or false rather than null.
            fProfileControl.zscore = ZScore.IsChecked.Value;
            fProfileControl.alwaysShowNull = AlwaysShowNullFieldValue.IsChecked.Value;
            fProfileControl.showEmptyOrNullRows = ShowEmptyNullRows.IsChecked.Value;
            fProfileControl.hideTotals = HideTotals.IsChecked.Value;
            fProfileControl.hideNullCategory = HideNullCategory.IsChecked.Value;
            fProfileControl.showNullAsZero = showNullAsZero.IsChecked.Value;
            fProfileControl.favorInteger = favorInteger.IsChecked.Value;
            fProfileControl.showEmptyOrNullColumns = ShowEmptyNullColumns.IsChecked.Value;
            // Taken from the combo box text, so picking the empty entry stores an empty string.
            fProfileControl.countAtTable = cbCountAt.Text;
            // Reverses the load mapping: index 2 saves precision 4.
            fProfileControl.displayPrecision = DisplayPrecision.SelectedIndex+2;
            hasChanged = true;
            Close();
        }
    }

}
