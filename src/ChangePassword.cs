/*
 * Lays out three password boxes with FormLayout and, on Change, checks the new password, then
 * sends a ChangePassword request with the signed-in user name, the old password and the new one.
 * The window closes only when that request succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using MelvaVex.Proxy;
using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// Changes the signed-in user's password on the server (offered with complex logins only).
    /// </summary>
    public class ChangePassword : Window
    {
        private readonly PasswordBox txtOld = new PasswordBox() { Margin = new Thickness(4) };
        private readonly PasswordBox txtNew = new PasswordBox() { Margin = new Thickness(4) };
        private readonly PasswordBox txtConfirm = new PasswordBox() { Margin = new Thickness(4) };

        public ChangePassword()
        {
            FormLayout.Build(this, "Change Password", 380, "Change", btnOK_Click, ("Old Password:", txtOld), ("New Password:", txtNew), ("Confirm:", txtConfirm));
            UISystem.Style(this);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // An empty new password is refused with the same message as a mismatch, since two
            // empty boxes would otherwise match. The old password is not checked here; only the
            // server's answer decides.
            if (txtNew.Password == "" || txtNew.Password != txtConfirm.Password)
            {
                MessageDialog.Show("", "The new passwords do not match");
                return;
            }
            ARaw call = new ARaw(new BsonDocument
            {
                { "method", "ChangePassword" },
                { "user", Login.GetUserName() },
                { "oldPassword", txtOld.Password },
                { "newPassword", txtNew.Password }
            });
            // When the request fails, the window stays open with what was typed, so the user can
            // try again.
            if (call.Execute().Succeeded())
            {
                MessageDialog.Show("", "Password Changed");
                Close();
            }
        }
    }
}
