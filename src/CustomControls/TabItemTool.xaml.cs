using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The header of a tab in the main window's tab bars: the label of the hosted form, renamed by
    /// a double click, and a close button that hands on to the side's close handler. The form itself
    /// sits in the side's host grid at the same index as this header in the bar.
    /// </summary>
    public partial class TabItemTool : UserControl
    {
        /// <summary>
        /// When set, long labels are shown shortened; the full label stays in the tool tip and is
        /// what GetLabel returns.
        /// </summary>
        public static bool truncateTabs = true;
        private const int truncatedLength = 20;

        private static SolidColorBrush selectedBrush = new SolidColorBrush();
        private static SolidColorBrush unselectedBrush = new SolidColorBrush();

        /// <summary>
        /// Must run before any tab is shown, since the shared brushes start with no colour set.
        /// </summary>
        public static void Init()
        {
            selectedBrush.Color = Colors.White;
            unselectedBrush.Color = Colors.LightGray;
        }

        public IFormControl contentControl;
        private string label = "";
        private bool selected = false;
        private RoutedEventHandler closeCallback;

        public TabItemTool(IFormControl control)
        {
            InitializeComponent();
            UISystem.Style(this);

            contentControl = control;
            border.Background = unselectedBrush;
        }

        public void SetCloseCallback(RoutedEventHandler callback)
        {
            closeCallback = callback;
        }

        public void SetLabel(string text)
        {
            label = text ?? "";
            lbl.Content = (truncateTabs && label.Length > truncatedLength) ? label.Substring(0, truncatedLength - 3) + "..." : label;
            ToolTip = label;
        }

        public string GetLabel()
        {
            return label;
        }

        public bool IsSelected()
        {
            return selected;
        }

        /// <summary>
        /// Marks this header as the selected one of its bar; the side's select method calls it for
        /// every header of the bar.
        /// </summary>
        public void SetSelected(bool isSelected)
        {
            selected = isSelected;
            border.Background = selected ? selectedBrush : unselectedBrush;
            lbl.FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>
        /// Starts a rename: the label is swapped for an edit box holding the full label.
        /// </summary>
        public void lbl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            txtLabel.Text = label;
            lbl.Visibility = Visibility.Collapsed;
            txtLabel.Visibility = Visibility.Visible;
            txtLabel.Focus();
            txtLabel.SelectAll();
        }

        private void txtLabel_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                EndRename(true);
            else if (e.Key == Key.Escape)
                EndRename(false);
        }

        private void txtLabel_LostFocus(object sender, RoutedEventArgs e)
        {
            EndRename(true);
        }

        /// <summary>
        /// A kept name becomes the label and goes to the hosted form as its title.
        /// </summary>
        private void EndRename(bool keep)
        {
            if (txtLabel.Visibility != Visibility.Visible)
                return;
            txtLabel.Visibility = Visibility.Collapsed;
            lbl.Visibility = Visibility.Visible;
            if (keep && txtLabel.Text.Trim() != "" && txtLabel.Text != label)
            {
                SetLabel(txtLabel.Text);
                if (contentControl != null)
                    contentControl.IFCSetTitle(label);
            }
        }

        /// <summary>
        /// Closes the tab as its close button does.
        /// </summary>
        public void Close()
        {
            btnClose_Click(this, null);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (closeCallback != null)
                closeCallback(this, e);
        }
    }
}
