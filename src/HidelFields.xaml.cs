using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Picks the fields of a table to hide in the explorer, as HideTables does for tables. The
    /// marks stay until the structure is read again.
    /// </summary>
    public partial class HidelFields : Window
    {
        private RTable table;

        public HidelFields(RTable _table)
        {
            InitializeComponent();
            UISystem.Style(this);
            table = _table;
            Title = "Show/Hide Fields of " + table.name;
            foreach (RField f in table.GetSortedFields(true))
                lstFields.Items.Add(new CheckBox { Content = f.name, IsChecked = f.hidden, Tag = f });
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            foreach (CheckBox cb in lstFields.Items)
                ((RField)cb.Tag).hidden = cb.IsChecked == true;
            if (MainWindow.main != null)
                MainWindow.main.fieldSelectorControl.SetDatabase(UIStructure.database);
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
