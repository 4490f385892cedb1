/*
 * Runs a small icon panel whose clicks go to a single callback registered by the owner, whose
 * hovered icons change background, and whose text label and export options the owner can change.
 * The constructor styles the control and hides the workbook and table export icons when the login
 * does not permit them. Later calls adjust the label, enable or disable a control, or hide several
 * icons for the unconnected state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Interaction logic for TelerikScratchControlPanel.xaml
    /// </summary>
    public partial class TelerikScratchControlPanel : UserControl
    {
        /// <summary>
        /// Holds at most one handler, and SetCallback replaces any earlier one; until it is set,
        /// clicks are ignored.
        /// </summary>
        private Action<object, MouseButtonEventArgs>? callback = null;
        /// <summary>
        /// Both brushes are created once and given their colours in the constructor, so the hover
        /// handlers reuse them.
        /// </summary>
        private SolidColorBrush whiteBrush = new SolidColorBrush();
        private SolidColorBrush lightGrayBrush = new SolidColorBrush();

        public TelerikScratchControlPanel()
        {
            InitializeComponent();
            UISystem.Style(this);
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
            // Hidden keeps the icon's layout space, so the other icons do not shift when export is
            // not allowed.
            if (!Login.AllowsExportIntoWorkbook())
            {
                ExportIntoWorkbook.Visibility = Visibility.Hidden;
            }
            if (!Login.AllowsExportToTable())
            {
                ExportIntoTable.Visibility = Visibility.Hidden;
            }
        }

        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            if (callback != null)
            {
                callback(sender, e);
            }
        }

        internal void SetCallback(Action<object, MouseButtonEventArgs> _callback)
        {
            callback = _callback;
        }

        /// <summary>
        /// Only PackIcon senders are recoloured; any other sender is ignored.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            MaterialDesignThemes.Wpf.PackIcon? pl = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (pl != null)
            {
                pl.Background = lightGrayBrush;
            }
        }
        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            MaterialDesignThemes.Wpf.PackIcon? pl = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (pl != null)
            {
                pl.Background = whiteBrush;
            }
        }

        internal void SetSaveEnabled(bool v)
        {
            T10.IsEnabled = v;
        }

        public void SetText(string t, SolidColorBrush fg, string tip)
        {
            txtBox.Content = t;
            txtBox.Foreground = fg;
            txtBox.ToolTip = tip;
        }

        /// <summary>
        /// Hides the export icons whatever the login allows, and nothing shown here makes them
        /// visible again.
        /// </summary>
        internal void SetUnconnected()
        {
            T10.Visibility = Visibility.Hidden;
            Export.Visibility = Visibility.Hidden;
            ExportIntoTable.Visibility = Visibility.Hidden;
            ExportIntoWorkbook.Visibility = Visibility.Hidden;
        }
    }
}
