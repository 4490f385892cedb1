using System.Windows;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Asks for a name, or with numeric set for a number (only digits, sign and decimal point can
    /// be typed). The answer is left in the static fields: cancelled, and otherwise fileName.
    /// </summary>
    public partial class NameDialog : Window
    {
        public static bool cancelled = true;
        public static string fileName = "";
        private bool numeric = false;

        public NameDialog()
        {
            InitializeComponent();
            UISystem.Style(this);
            cancelled = true;
            Loaded += (s, e) => { txtName.Focus(); txtName.SelectAll(); };
        }

        public NameDialog(bool _numeric) : this()
        {
            numeric = _numeric;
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

        private void txtName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!numeric)
                return;
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c) && c != '.' && c != '-')
                    e.Handled = true;
            }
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
