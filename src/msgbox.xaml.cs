/*
 * Shows a topmost modal message window that closes when its label is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for MsgBox.xaml
    /// </summary>
    public partial class MsgBox : Window
    {

        /// <summary>
        /// Any exception from creating or showing the box is swallowed, so a failure simply shows
        /// nothing.
        /// </summary>
        public static void Show(Window w, string s)
        {
            try
            {
                MsgBox mb = new MsgBox(s);
                mb.ShowDialog();
            }
            catch
            {

            }
        }

        public MsgBox(string t)
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);

            txtName.Content = t;
            // Topmost keeps the box above other windows, since Show sets no owner.
            this.Topmost = true;
            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);

        }

        private void FormClosing(object sender,
       System.ComponentModel.CancelEventArgs e)
        {


        }

        /// <summary>
        /// Pressing any mouse button on the label closes the dialog.
        /// </summary>
        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

    }
}
