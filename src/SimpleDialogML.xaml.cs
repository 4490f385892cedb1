using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Asks for a multi-line text. The answer is left in the static fields: cancelled, and
    /// otherwise the text in fileName.
    /// </summary>
    public partial class SimpleDialogML : Window
    {
        public static bool cancelled = true;
        public static string fileName = "";

        public SimpleDialogML(string text)
        {
            InitializeComponent();
            UISystem.Style(this);
            cancelled = true;
            txtText.Text = text ?? "";
            Loaded += (s, e) => txtText.Focus();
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
