using System.ComponentModel;
using System.Data;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// The properties of the field picked in the explorer (name, table, types, counts, description).
    /// The main window keeps one; closing it only hides it while the main window is open.
    /// </summary>
    public partial class Property : Window
    {
        public Property()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        /// <summary>
        /// Shows the field's properties.
        /// </summary>
        public void Set(RField field)
        {
            if (field == null)
            {
                Clear();
                return;
            }
            lblEntity.Content = field.GetExtendedName();
            DataTable dt = new DataTable();
            dt.Columns.Add("Property");
            dt.Columns.Add("Value");
            dt.Rows.Add("Name", field.name);
            dt.Rows.Add("Table", field.table != null ? field.table.name : "");
            dt.Rows.Add("Type", field.type);
            dt.Rows.Add("Data Type", field.dataType);
            dt.Rows.Add("Unique", field.unique.ToString());
            dt.Rows.Add("Discrete Values", field.discrete != null ? field.discrete.Count.ToString() : "");
            dt.Rows.Add("Hidden", field.hidden.ToString());
            dtgProperties.ItemsSource = dt.DefaultView;
            txtDescription.Text = field.description;
        }

        public void Clear()
        {
            lblEntity.Content = "";
            dtgProperties.ItemsSource = null;
            txtDescription.Text = "";
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The main window shows this same window again, so it is hidden while its owner is up.
            if (Owner != null && Owner.IsVisible)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
