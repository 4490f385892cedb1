using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The command bar of the data audit: each label carries its command in Tag, and a click goes
    /// to the host's callback with the label as sender.
    /// </summary>
    public partial class DataAuditControlPanel : System.Windows.Controls.UserControl
    {
        Action<object, MouseButtonEventArgs> callback;
        SolidColorBrush whiteBrush = new SolidColorBrush();
        SolidColorBrush lightGrayBrush = new SolidColorBrush();

        public DataAuditControlPanel()
        {
            InitializeComponent();
            UISystem.Style(this);
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
        }

        /// <summary>
        /// Clicks are dropped until SetCallback has been called.
        /// </summary>
        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            if (callback != null)
                callback(sender, e);
        }

        internal void SetCallback(Action<object, MouseButtonEventArgs> _callback)
        {
            callback = _callback;
        }

        /// <summary>
        /// An unconnected audit has no live project to read again.
        /// </summary>
        internal void SetAsUnconnectedGrid()
        {
            lblRefresh.Visibility = Visibility.Collapsed;
        }

        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            PackIcon icon = sender as PackIcon;
            if (null != icon)
                icon.Background = lightGrayBrush;
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            PackIcon icon = sender as PackIcon;
            if (null != icon)
                icon.Background = whiteBrush;
        }
    }
}
