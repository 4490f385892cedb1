using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Asks for the name, description and tags a report is saved under. The answer is left in the
    /// static fields: cancelled, and otherwise fileName and description; the tags stay in txtTags.
    /// </summary>
    public partial class NameDescriptionDialog : Window
    {
        public static bool cancelled = true;
        public static string fileName = "";
        public static string description = "";

        public NameDescriptionDialog(string name, string _description = "")
        {
            InitializeComponent();
            UISystem.Style(this);
            cancelled = true;
            txtName.Text = name ?? "";
            txtDescription.Text = _description ?? "";
            Loaded += (s, e) => { txtName.Focus(); txtName.SelectAll(); };
        }

        public void SetTags(List<string> tags)
        {
            txtTags.Text = tags != null ? string.Join(", ", tags) : "";
        }

        private void txtName_KeyUp(object sender, KeyEventArgs e)
        {
            btnOK.IsEnabled = txtName.Text.Trim() != "";
        }

        /// <summary>
        /// A name is required; the dialog stays open without one.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (txtName.Text.Trim() == "")
                return;
            fileName = txtName.Text.Trim();
            description = txtDescription.Text;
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
