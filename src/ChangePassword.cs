using System.Windows;
using System.Windows.Controls;
using BCommon;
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
            Title = "Change Password";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            Grid grid = new Grid() { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            AddRow(grid, 0, "Old Password:", txtOld);
            AddRow(grid, 1, "New Password:", txtNew);
            AddRow(grid, 2, "Confirm:", txtConfirm);

            Button btnOK = new Button() { Content = "Change", Width = 90, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            btnOK.Click += btnOK_Click;
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Grid.SetRow(btnOK, 3);
            Grid.SetColumn(btnOK, 1);
            grid.Children.Add(btnOK);

            Content = grid;
            UISystem.Style(this);
        }

        private static void AddRow(Grid grid, int row, string label, Control box)
        {
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Label l = new Label() { Content = label, Margin = new Thickness(4) };
            Grid.SetRow(l, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(l);
            grid.Children.Add(box);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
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
            if (call.Execute().Succeeded())
            {
                MessageDialog.Show("", "Password Changed");
                Close();
            }
        }
    }
}
