/*
 * A WPF dialog gathers a source table, a bin field, a key field, multi-selected accumulate and
 * value fields, and a new table name, then runs ABuildTimeSeriesTable against the active project.
 * Picking a table refills all four field lists from that table's fields. Create checks the inputs
 * first, and only a successful call refreshes the main tree and closes the dialog.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// Creates a time-series table (CreateTimeSeriesTable): the rows of a table binned by its date
    /// field and keyed by its key field, with the fields to accumulate and the fields to carry.
    /// </summary>
    public class MakeTimeSeriesTable : Window
    {
        private readonly ComboBox cboTable = new ComboBox() { Margin = new Thickness(4) };
        private readonly ComboBox cboBin = new ComboBox() { Margin = new Thickness(4) };
        private readonly ComboBox cboKey = new ComboBox() { Margin = new Thickness(4) };
        private readonly ListBox lstAccums = new ListBox() { Margin = new Thickness(4), Height = 100, SelectionMode = SelectionMode.Multiple };
        private readonly ListBox lstValues = new ListBox() { Margin = new Thickness(4), Height = 100, SelectionMode = SelectionMode.Multiple };
        private readonly TextBox txtName = new TextBox() { Margin = new Thickness(4) };

        public MakeTimeSeriesTable(RTable table)
        {
            FormLayout.Build(this, "Make Time Series Table", 440, "Create", btnCreate_Click, ("Table:", cboTable), ("Bin (date) Field:", cboBin),
                ("Key Field:", cboKey), ("Accumulate:", lstAccums), ("Values:", lstValues), ("New Table:", txtName));
            // The handler is attached before the table list is filled and preselected, so setting
            // SelectedItem below fires FillFields and the field lists are ready when the dialog
            // opens.
            cboTable.SelectionChanged += (s, e) => FillFields();
            FieldEditors.FillTables(cboTable);
            if (table != null)
            {
                cboTable.SelectedItem = table.name;
                // Suggests a default name, e.g. table "sales" gives "sales_ts".
                txtName.Text = table.name + "_ts";
            }
            UISystem.Style(this);
        }

        private void FillFields()
        {
            cboBin.Items.Clear();
            cboKey.Items.Clear();
            lstAccums.Items.Clear();
            lstValues.Items.Clear();
            // With no table selected or no open database, the four lists stay empty after the
            // clears above.
            RTable t = cboTable.SelectedItem == null || UIStructure.database == null ? null : UIStructure.database.FindTable(cboTable.SelectedItem.ToString());
            if (t == null)
                return;
            foreach (RField f in t.fields)
            {
                // Every list holds extended names, and these strings are exactly what the build
                // call receives.
                string name = f.GetExtendedName();
                cboBin.Items.Add(name);
                cboKey.Items.Add(name);
                lstAccums.Items.Add(name);
                lstValues.Items.Add(name);
            }
        }

        /// <summary>
        /// An empty selection yields an empty list, so the accumulate and value fields are
        /// optional.
        /// </summary>
        private static List<string> Selected(ListBox lst)
        {
            List<string> l = new List<string>();
            foreach (object o in lst.SelectedItems)
                l.Add(o.ToString());
            return l;
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            string name = txtName.Text.Trim();
            // The name was trimmed above, so a name of only spaces is rejected here.
            if (cboBin.SelectedItem == null || cboKey.SelectedItem == null || name == "")
            {
                MessageDialog.Show("", "Select the bin and key fields and name the new table");
                return;
            }
            if (!UIStructure.ValidObjectName(name))
            {
                MessageDialog.Show("", "Invalid table name");
                return;
            }
            // The source table is not passed itself; the call gets the project, the field names
            // and the new name.
            ABuildTimeSeriesTable call = new ABuildTimeSeriesTable(UISystem.activeproject, cboBin.SelectedItem.ToString(), cboKey.SelectedItem.ToString(),
                Selected(lstAccums), name, Selected(lstValues));
            // On failure the dialog stays open with all entries kept.
            if (call.Execute().Succeeded())
            {
                MainWindow.RefreshTreeAndSets();
                Close();
            }
        }
    }
}
