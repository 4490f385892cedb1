using System;
using System.IO;
using System.Windows;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// Signs in again with company, user and password alone, when the session has to be renewed
    /// after a sign-in that did not use the full Login window. It also keeps the sign-in log
    /// that the comms and the token requests write to.
    /// </summary>
    public partial class LoginSimple : Window
    {
        /// <summary>
        /// Why the last token request failed; "" when it did not.
        /// </summary>
        public static string logInError = "";

        /// <summary>
        /// Appends a line to melvavex-login.log in the home folder; a log that cannot be written
        /// is skipped.
        /// </summary>
        public static void Log(string text)
        {
            try
            {
                File.AppendAllText(BTools.GetHomeFolder() + "melvavex-login.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
            }
            catch
            {
            }
        }

        public LoginSimple()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            txtCompany.Text = UserProfile.companyName ?? "";
            txtName.Text = UserProfile.userName ?? "";
            txtPassword.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            if (API.SystemLogin(txtCompany.Text.Trim(), txtName.Text.Trim(), txtPassword.Password.Trim()) == null)
            {
                txtError.Text = logInError != "" ? logInError : "Login Failed";
                return;
            }
            DialogResult = true;
        }
    }
}
