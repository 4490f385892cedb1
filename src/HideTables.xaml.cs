using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Picks the tables of the open project to hide: the explorer of the main window and the
    /// package builder leave them out. The names are kept in CreatePackage.hiddenTables.
    /// </summary>
    public partial class HideTables : Window
    {
        public static List<string> hiddenTables
        {
            get { return CreatePackage.hiddenTables; }
        }

        public HideTables()
        {
            InitializeComponent();
            UISystem.Style(this);
            if (UIStructure.database == null)
                return;
            foreach (RTable t in UIStructure.database.GetSortedTables(true))
                lstTables.Items.Add(new CheckBox { Content = t.name, IsChecked = hiddenTables.Contains(t.name) });
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            List<string> hidden = new List<string>();
            foreach (CheckBox cb in lstTables.Items)
            {
                if (cb.IsChecked == true)
                    hidden.Add(cb.Content.ToString());
            }
            CreatePackage.hiddenTables = hidden;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
