using System.Windows;
using System.Windows.Controls;
using BCommon;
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
        private readonly ComboBox cboPivotTable = new ComboBox() { Margin = new Thickness(4), IsEnabled = false };

        public AddJoin()
        {
            Title = "Add Join";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            Grid grid = new Grid() { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            AddRow(grid, 0, "Primary Table:", cboPrimaryTable);
            AddRow(grid, 1, "Primary Field:", cboPrimaryField);
            AddRow(grid, 2, "Foreign Table:", cboForeignTable);
            AddRow(grid, 3, "Foreign Field:", cboForeignField);
            AddRow(grid, 4, "Kind:", cboKind);
            AddRow(grid, 5, "Pivoting Table:", cboPivotTable);

            Button btnJoin = new Button() { Content = "Join", Width = 90, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            btnJoin.Click += btnJoin_Click;
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Grid.SetRow(btnJoin, 6);
            Grid.SetColumn(btnJoin, 1);
            grid.Children.Add(btnJoin);
            Content = grid;

            if (UIStructure.database != null)
            {
                foreach (RTable t in UIStructure.database.GetSortedTables(false))
                {
                    cboPrimaryTable.Items.Add(t.name);
                    cboForeignTable.Items.Add(t.name);
                    cboPivotTable.Items.Add(t.name);
                }
            }
            cboKind.Items.Add("Join");
            cboKind.Items.Add("Join Layer");
            cboKind.Items.Add("Many To Many");
            cboKind.SelectedIndex = 0;
            cboKind.SelectionChanged += (s, e) => cboPivotTable.IsEnabled = cboKind.SelectedIndex == 2;
            cboPrimaryTable.SelectionChanged += (s, e) => FillFields(cboPrimaryTable, cboPrimaryField);
            cboForeignTable.SelectionChanged += (s, e) => FillFields(cboForeignTable, cboForeignField);
            UISystem.Style(this);
        }

        private static void AddRow(Grid grid, int row, string label, Control box)
        {
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Label l = new Label() { Content = label, Margin = new Thickness(4) };
            Grid.SetRow(l, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(l);
            grid.Children.Add(box);
        }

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
                if (cboKind.SelectedIndex == 1)
                    call = new AAddJoinLayer(UISystem.activeproject, pt, pf, ft, ff, null);
                else
                    call = new AAddJoin(UISystem.activeproject, pt, pf, ft, ff, null);
            }
            if (call.Execute().Succeeded())
            {
                MainWindow.RefreshTreeAndSets();
                Close();
            }
        }
    }
}
