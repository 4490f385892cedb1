using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Picks the field (and where asked, the table and a size) of a discrete-value condition such
    /// as first, last, high, low, top by or bottom by. The answer is left in the static fields:
    /// cancelled, and otherwise fieldName, tableName and sizen.
    /// </summary>
    public partial class FirstDiscreteDialog : Window
    {
        public static bool cancelled = true;
        public static string fieldName = "";
        public static string tableName = "";
        public static long sizen = 0;

        /// <summary>
        /// The fields offered are those of table. A table choice is offered when anyTable, high or
        /// low is set (high and low hand back the table too); withSize asks for the size as well.
        /// </summary>
        public FirstDiscreteDialog(string table, bool anyTable, bool high, bool low, bool withSize)
        {
            InitializeComponent();
            UISystem.Style(this);
            cancelled = true;

            bool chooseTable = anyTable || high || low;
            lblTable.Visibility = cbTable.Visibility = chooseTable ? Visibility.Visible : Visibility.Collapsed;
            lbl2Name.Visibility = txtSize.Visibility = withSize ? Visibility.Visible : Visibility.Collapsed;

            if (UIStructure.database != null)
            {
                foreach (RTable t in UIStructure.database.GetSortedTables())
                    cbTable.Items.Add(t.name);
            }
            if (!cbTable.Items.Contains(table ?? ""))
                cbTable.Items.Add(table ?? "");
            cbTable.SelectedItem = table ?? "";
        }

        private void cbTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbField.Items.Clear();
            RTable t = UIStructure.database != null ? UIStructure.database.FindTable(cbTable.SelectedItem as string) : null;
            if (t == null)
                return;
            foreach (RField f in t.GetSortedFields())
                cbField.Items.Add(f.name);
            if (cbField.Items.Count > 0)
                cbField.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (cbField.SelectedItem == null)
                return;
            long size = 0;
            if (txtSize.Visibility == Visibility.Visible && !long.TryParse(txtSize.Text, out size))
                return;
            tableName = cbTable.SelectedItem as string ?? "";
            fieldName = cbField.SelectedItem as string;
            sizen = size;
            cancelled = false;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            Close();
        }
    }
}
