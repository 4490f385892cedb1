using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Asks for one line of text. The answer is left in the static fields: cancelled, and
    /// otherwise the text in fileName.
    /// </summary>
    public partial class SimpleDialog : Window
    {
        public static bool cancelled = true;
        public static string fileName = "";

        public SimpleDialog(string text)
        {
            InitializeComponent();
            UISystem.Style(this);
            cancelled = true;
            txtText.Text = text ?? "";
            Loaded += (s, e) => { txtText.Focus(); txtText.SelectAll(); };
        }

        /// <summary>
        /// Spaces typed into the text become underscores.
        /// </summary>
        public void SetTranslateSpaces()
        {
            global::BCommon.BTools.TranslateSpaceOn(txtText);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            fileName = txtText.Text;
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
