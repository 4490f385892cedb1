/*
 * Builds a join window in code, with four combos for the tables and fields to join, one for the
 * kind, and one for the pivoting table used only by a many to many join. Choosing a table fills
 * its field combo. On Join, the kind decides which selections must be present and which server
 * call is made. A call that succeeds refreshes the tree and sets and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// Joins a field of a primary table to a field of a foreign table (AddJoin, or AddJoinLayer for
    /// a layered join), or two tables many to many through a pivoting table (AddMMJoin).
    /// </summary>
    public class AddJoin : Window
    {
        private readonly ComboBox cboPrimaryTable = new ComboBox() { Margin = new Thickness(4) };
        private readonly ComboBox cboPrimaryField = new ComboBox() { Margin = new Thickness(4) };
        private readonly ComboBox cboForeignTable = new ComboBox() { Margin = new Thickness(4) };
        private readonly ComboBox cboForeignField = new ComboBox() { Margin = new Thickness(4) };
        private readonly ComboBox cboKind = new ComboBox() { Margin = new Thickness(4) };
        /// <summary>
        /// Disabled until "Many To Many" is chosen, as no other kind uses a pivoting table.
        /// </summary>
        private readonly ComboBox cboPivotTable = new ComboBox() { Margin = new Thickness(4), IsEnabled = false };

        public AddJoin()
        {
            FormLayout.Build(this, "Add Join", 420, "Join", btnJoin_Click, ("Primary Table:", cboPrimaryTable), ("Primary Field:", cboPrimaryField),
                ("Foreign Table:", cboForeignTable), ("Foreign Field:", cboForeignField), ("Kind:", cboKind), ("Pivoting Table:", cboPivotTable));
            FieldEditors.FillTables(cboPrimaryTable);
            FieldEditors.FillTables(cboForeignTable);
            FieldEditors.FillTables(cboPivotTable);
            cboKind.Items.Add("Join");
            cboKind.Items.Add("Join Layer");
            cboKind.Items.Add("Many To Many");
            cboKind.SelectedIndex = 0;
            // Index 2 is "Many To Many", the third item added above. Reordering the items would
            // change which kind enables the pivot combo and which call btnJoin_Click makes.
            cboKind.SelectionChanged += (s, e) => cboPivotTable.IsEnabled = cboKind.SelectedIndex == 2;
            cboPrimaryTable.SelectionChanged += (s, e) => FillFields(cboPrimaryTable, cboPrimaryField);
            cboForeignTable.SelectionChanged += (s, e) => FillFields(cboForeignTable, cboForeignField);
            UISystem.Style(this);
        }

        /// <summary>
        /// Clears the list first, so it stays empty when no table is selected, no database is
        /// loaded, or the table is not found.
        /// </summary>
        private static void FillFields(ComboBox tables, ComboBox fields)
        {
            fields.Items.Clear();
            RTable t = tables.SelectedItem == null || UIStructure.database == null ? null : UIStructure.database.FindTable(tables.SelectedItem.ToString());
            if (t != null)
            {
                foreach (RField f in t.fields)
                    fields.Items.Add(f.name);
            }
        }

        private void btnJoin_Click(object sender, RoutedEventArgs e)
        {
            ABase call;
            // A many to many join needs the two tables and the pivot but no fields, while the
            // other kinds need both fields.
            if (cboKind.SelectedIndex == 2)
            {
                if (cboPrimaryTable.SelectedItem == null || cboForeignTable.SelectedItem == null || cboPivotTable.SelectedItem == null)
                {
                    MessageDialog.Show("", "Select both tables and the pivoting table");
                    return;
                }
                call = new AAddMMJoin(UISystem.activeproject, cboPrimaryTable.SelectedItem.ToString(), cboForeignTable.SelectedItem.ToString(), cboPivotTable.SelectedItem.ToString());
            }
            else
            {
                if (cboPrimaryField.SelectedItem == null || cboForeignField.SelectedItem == null)
                {
                    MessageDialog.Show("", "Select both fields to join");
                    return;
                }
                string pt = cboPrimaryTable.SelectedItem.ToString();
                string pf = cboPrimaryField.SelectedItem.ToString();
                string ft = cboForeignTable.SelectedItem.ToString();
                string ff = cboForeignField.SelectedItem.ToString();
                // Index 1 is "Join Layer" and index 0 makes a plain join; both pass null as their
                // last argument.
                if (cboKind.SelectedIndex == 1)
                    call = new AAddJoinLayer(UISystem.activeproject, pt, pf, ft, ff, null);
                else
                    call = new AAddJoin(UISystem.activeproject, pt, pf, ft, ff, null);
            }
            // When the call does not succeed the window stays open with its selections.
            if (call.Execute().Succeeded())
            {
                MainWindow.RefreshTreeAndSets();
                Close();
            }
        }
    }
}
