using Microsoft.Win32;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Picks the Excel template a dashboard writes into: the file, the sheet and the row offset.
    /// xlTemplate is "" when no file was named; cancelled tells whether the user cancelled.
    /// </summary>
    public partial class ExcelDialog : Window
    {
        public static bool cancelled = true;
        public string xlTemplate = "";

        public ExcelDialog()
        {
            InitializeComponent();
            UISystem.Style(this);
            cancelled = true;
        }

        public int GetOffset()
        {
            int offset;
            return int.TryParse(txtOffset.Text, out offset) ? offset : 0;
        }

        public string GetSheet()
        {
            return txtSheet.Text.Trim() == "" ? "Sheet1" : txtSheet.Text.Trim();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Excel documents (.xlsx)|*.xlsx";
            if (dlg.ShowDialog(this) == true)
                txtTemplate.Text = dlg.FileName;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            xlTemplate = txtTemplate.Text.Trim();
            cancelled = false;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            xlTemplate = txtTemplate.Text.Trim();
            cancelled = true;
            Close();
        }
    }
}
