using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// A text pad: shows the text it is given, to read.
    /// </summary>
    public partial class PythonPad : Window
    {
        public PythonPad(string _text)
        {
            InitializeComponent();
            UISystem.Style(this);
            txtCode.Text = _text ?? "";
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
