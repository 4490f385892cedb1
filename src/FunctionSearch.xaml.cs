/*
 * Filters SystemMetadata.functions each time the search text changes, listing every function whose
 * name, group or description contains the trimmed text, ignoring case. An empty search lists them
 * all. Selecting a function shows its description. OK or a double-click stores the selection and
 * closes the window, but does nothing while no function is selected, and Cancel clears
 * selectedItem before closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Finds a server function by a part of its name, group or description. The function chosen
    /// is left in selectedItem; it stays null when cancelled.
    /// </summary>
    public partial class FunctionSearch : Window
    {
        public SystemMetadata.FList selectedItem = null;

        public FunctionSearch()
        {
            InitializeComponent();
            UISystem.Style(this);
            // The search box starts empty here, so every function is listed.
            ShowFunctions();
            Loaded += (s, e) => txtSearch.Focus();
        }

        private void ShowFunctions()
        {
            string find = txtSearch.Text.Trim();
            lstFunctions.Items.Clear();
            foreach (SystemMetadata.FList f in SystemMetadata.functions)
            {
                if (find == "" || Contains(f.name, find) || Contains(f.group, find) || Contains(f.description, find))
                    lstFunctions.Items.Add(f);
            }
        }

        private static bool Contains(string text, string find)
        {
            // A null name, group or description never matches.
            return text != null && text.IndexOf(find, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowFunctions();
        }

        private void lstFunctions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SystemMetadata.FList f = lstFunctions.SelectedItem as SystemMetadata.FList;
            txtDescription.Text = f != null ? f.description : "";
        }

        private void lstFunctions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // With no function selected, the window stays open.
            btnOK_Click(sender, e);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            selectedItem = lstFunctions.SelectedItem as SystemMetadata.FList;
            if (selectedItem != null)
                Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            selectedItem = null;
            Close();
        }
    }
}
