using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// A text pad: shows the text it is given, to read or to edit. Build keeps the edited text in
    /// text; Cancel leaves it null.
    /// </summary>
    public partial class PythonPad : Window
    {
        public string text = null;

        public PythonPad(string _text)
        {
            InitializeComponent();
            UISystem.Style(this);
            txtCode.Text = _text ?? "";
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            text = txtCode.Text;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
