/*
 * Collects category names and reports the result through static fields rather than a return value.
 * The constructor fills boxes from the given list and sets cancelled to true, so closing the
 * window any way other than OK or Enter leaves it true; OK or Enter in a name box stores the
 * trimmed, non-blank names in catnames and clears cancelled.
 */
using BCommon;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    public partial class CategoryNameDialog : Window
    {
        /// <summary>
        /// Read after the dialog closes: holds the names from OK, is null after Cancel, and is left
        /// unchanged when the window is closed some other way.
        /// </summary>
        public static List<string> catnames;
        public static bool? headers;
        public static bool? quoted;
        public static bool? tabdelim;
        public static bool? urn;
        public static bool cancelled = false;
        public static bool chkFile;

        public CategoryNameDialog(List<string> currentNames)
        {
            InitializeComponent();

            UISystem.Style(this);
            Login.Scale(this, gmain);

            txtName1.Focus();
            if (currentNames.Count > 0)
            {
                LoadNames(currentNames);
            }
            Closing += FormClosing;

            cancelled = true;
        }

        public void LoadNames(List<string> names)
        {
            // Name i goes into the box txtName{i+1}; a name with no matching TextBox is skipped,
            // e.g. five names and four boxes drop the fifth.
            for (int i = 0; i < names.Count; i++)
            {
                if (FindName($"txtName{i + 1}") is TextBox name)
                {
                    name.Text = names[i];
                }
            }
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            catnames = null;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            cancelled = false;
            catnames = GetNames();
            Close();
        }

        public List<string> GetNames()
        {
            List<string> names = new List<string>();
            int i = 1;
            // Walks txtName1, txtName2 and onward and stops at the first index with no such
            // TextBox, so the boxes must be numbered without gaps; blank boxes are left out.
            while (FindName($"txtName{i}") is TextBox name)
            {
                if (!string.IsNullOrWhiteSpace(name.Text))
                {
                    names.Add(name.Text.Trim());
                }
                i++;
            }
            return names;
        }

        private void txtName_KeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key != Key.Enter)
            {
                return;
            }
            e.Handled = true;
            btnOK_Click(sender, e);
        }

        internal void SetText(string v)
        {
        }

        internal void SetTranslateSpaces()
        {
            BTools.TranslateSpaceOn(txtName1);
        }
    }
}
