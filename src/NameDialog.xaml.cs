using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Asks for a name (callers that want a number parse it). The answer is left in the static
    /// fields: cancelled, and otherwise fileName.
    /// </summary>
    public partial class NameDialog : Window
    {
        public static bool cancelled = true;
        public static string fileName = "";

        public NameDialog()
        {
            InitializeComponent();
            UISystem.Style(this);
            cancelled = true;
            Loaded += (s, e) => { txtName.Focus(); txtName.SelectAll(); };
        }

        public NameDialog(bool _numeric) : this()
        {
        }

        public NameDialog(string text) : this()
        {
            SetText(text);
        }

        public void SetText(string text)
        {
            txtName.Text = text ?? "";
        }

        /// <summary>
        /// Spaces typed into the name become underscores.
        /// </summary>
        public void SetTranslateSpaces()
        {
            global::BCommon.BTools.TranslateSpaceOn(txtName);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            fileName = txtName.Text;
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
