/*
 * An editor for a single MStatEntry tile. The tile holds a "table.field" source, a function name,
 * a display format, a label, two filter sets and four numeric thresholds. The constructor fills
 * the table, format and function lists, then selects the entry's current values. When the table
 * selection changes, cboTable_SelectionChanged refills the field list. Save writes everything back
 * into the same entry, clears cancelled and closes the window. Every close returns focus to the
 * main window and calls the callback registered through SetCloseRoutine.
 */
using static MelvaVex.Proxy.AMultiStats;
using System;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for PanelTileOptions.xaml
    /// </summary>
    public partial class PanelTileOptions : Window
    {
        /// <summary>
        /// The caller's entry, which Save edits in place.
        /// </summary>
        private MStatEntry entry;
        /// <summary>
        /// Null until SetCloseRoutine is called; if it stays null, closing calls nothing.
        /// </summary>
        private Action<PanelTileOptions> optionsClosed;

        /// <summary>
        /// Returns txt unchanged and ignores tt, so the function list holds plain strings and
        /// SelectedItem = entry.value can match them by string equality.
        /// </summary>
        private String MakeTextBlock(String txt, String tt = null)
        {
            return txt;
        }

        public PanelTileOptions(MStatEntry _entry)
        {
            entry = _entry;
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            // This runs outside the try block, so a failure while filling tables escapes the
            // constructor instead of showing the error dialog.
            this.PopulateCombos();
            Closing += this.FormClosing;
            try
            {
                foreach (string format in SystemMetadata.PanelFormats) { cboFormat.Items.Add(format); }
                cboFunction.Items.Add(MakeTextBlock("min"));
                cboFunction.Items.Add(MakeTextBlock("max"));
                cboFunction.Items.Add(MakeTextBlock("avg"));
                cboFunction.Items.Add(MakeTextBlock("median"));
                cboFunction.Items.Add(MakeTextBlock("sum"));
                cboFunction.Items.Add(MakeTextBlock("unique"));
                cboFunction.Items.Add(MakeTextBlock("count"));
                cboFunction.Items.Add(MakeTextBlock("nulls"));
                cboFunction.Items.Add(MakeTextBlock("pop%"));
                cboFunction.Items.Add(MakeTextBlock("name"));
                cboFunction.Items.Add(MakeTextBlock("nameex"));
                cboFunction.Items.Add(MakeTextBlock("description"));
                cboFunction.Items.Add(MakeTextBlock("avgwidth"));
                cboFunction.Items.Add(MakeTextBlock("maxwidth"));
                cboFunction.Items.Add(MakeTextBlock("fieldtype"));
                cboFunction.Items.Add(MakeTextBlock("datatype"));
                cboFunction.Items.Add(MakeTextBlock("datasize"));
                // If entry.value or entry.format is not one of the listed items, that combo is
                // left with no selection.
                cboFunction.SelectedItem = entry.value;
                cboFormat.SelectedItem = entry.format;
                cboField.SelectedIndex = 0;
                lblLabel.Text = entry.label;
                String field = entry.field;
                global::BCommon.BTools.SetFieldTableDropper(this.cboField, this.cboTable);
                if (field != null)
                {
                    // For example, "Orders.Total" splits into two parts, selecting table "Orders"
                    // and then field "Total". A value with no dot, or with two or more dots such
                    // as "a.b.c", leaves both combos as they are.
                    if (field.Split(".").Length == 2)
                    {
                        // The table is selected before the field because selecting a table raises
                        // cboTable_SelectionChanged, which rebuilds the field list the field must
                        // be found in.
                        cboTable.SelectedItem = field.Split(".")[0];
                        cboField.SelectedItem = field.Split(".")[1];
                    }
                }
                FilterBox.SetDataSet(entry.dataSet, false);
                targetFilterBox.SetDataSet(entry.targetSet, false);
                lblowest.Text = entry.lowest.ToString() ?? "";
                lblow.Text = entry.low.ToString() ?? "";
                lblHigh.Text = entry.high.ToString() ?? "";
                lblHighest.Text = entry.highest.ToString() ?? "";
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Configuration Error " + ex.Message);
            }
        }

        internal bool cancelled = true;

        private void FormClosing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
            // The callback runs on every close, including cancel, so a caller should check
            // cancelled before using the entry.
            if (optionsClosed != null)
            {
                optionsClosed(this);
            }
        }

        private void PopulateCombos()
        {
            global::BCommon.BTools.FillSortedTableCombo(this.cboTable, UIStructure.database, false);
        }


        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All four combos must have a selection; otherwise Save does nothing and shows no
                // message.
                if (cboTable.SelectedItem != null && cboField.SelectedItem != null && cboFormat.SelectedItem != null && cboFunction.SelectedItem != null)
                {
                    // The thresholds are parsed first, so a bad one throws before the entry is
                    // touched and the catch below shows why Save did not close.
                    double lowest = Double.Parse(lblowest.Text), low = Double.Parse(lblow.Text);
                    double high = Double.Parse(lblHigh.Text), highest = Double.Parse(lblHighest.Text);
                    // This is stored in the same "table.field" shape that the constructor splits
                    // apart.
                    entry.field = cboTable.SelectedItem.ToString() + "." + cboField.SelectedItem.ToString();
                    // Replaces any earlier data and ratio text with the literal "?".
                    entry.data = "?";
                    entry.ratio = "?";
                    entry.label = lblLabel.Text.Trim();
                    entry.format = cboFormat.SelectedItem.ToString();
                    entry.value = cboFunction.SelectedItem.ToString();
                    // An empty filter box stores null, so any filter the entry had before is
                    // removed.
                    if (!FilterBox.IsEmpty())
                    {
                        entry.dataSet = FilterBox.GetTargetSetOrNull();
                    }
                    else
                    {
                        entry.dataSet = null;
                    }
                    if (!targetFilterBox.IsEmpty())
                    {
                        entry.targetSet = targetFilterBox.GetTargetSetOrNull();
                    }
                    else
                    {
                        entry.targetSet = null;
                    }
                    entry.lowest = lowest;
                    entry.low = low;
                    entry.high = high;
                    entry.highest = highest;
                    cancelled = false;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Configuration Error " + ex.Message);
            }
        }

        /// <summary>
        /// Each table change clears and re-enables the field list. If no table is selected, or no
        /// database is loaded, the list stays empty.
        /// </summary>
        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cboField.IsEnabled = true;
            cboField.Items.Clear();
            Object tab = cboTable.SelectedValue;
            if (tab == null)
            {
                return;
            }
            String tabN = tab.ToString();
            if (UIStructure.database != null)
            {
                global::BCommon.BTools.FillSortedFieldCombo(cboField, UIStructure.database.FindTable(tabN));
            }
        }

        internal void SetCloseRoutine(Action<PanelTileOptions> _optionsClosed)
        {
            optionsClosed = _optionsClosed;
        }

        /// <summary>
        /// The enabled value is fixed at true, so every selection change enables all of these
        /// controls.
        /// </summary>
        private void cboType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool enabled = true;
            cboFunction.IsEnabled = enabled;
            cboFormat.IsEnabled = enabled;
            lblHigh.IsEnabled = enabled;
            lblHighest.IsEnabled = enabled;
            lblow.IsEnabled = enabled;
            lblowest.IsEnabled = enabled;
        }
    }
}
