using System;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The micro tool bar of a grid control: each button sends its command name ("Help",
    /// "ContentSave", "ExportToExcel", "AsTable", "Settings", "Preview") to the host's callback.
    /// </summary>
    public class DataGridToolBarControl : StackPanel
    {
        private Action<string> callback;
        private static readonly string[] commands = { "Help", "ContentSave", "ExportToExcel", "AsTable", "Settings", "Preview" };
        private static readonly string[] tips = { "Help", "Save as report", "Export to Excel", "As table", "Settings", "Preview" };
        private static readonly string[] labels = { "?", "S", "X", "T", "...", "P" };

        public DataGridToolBarControl()
        {
            Orientation = Orientation.Horizontal;
            for (int i = 0; i < commands.Length; i++)
            {
                Button b = new Button();
                b.Content = labels[i];
                b.ToolTip = tips[i];
                b.Tag = commands[i];
                b.MinWidth = 22;
                b.Margin = new Thickness(1);
                b.Click += Button_Click;
                Children.Add(b);
            }
        }

        public void SetCallback(Action<string> _callback)
        {
            callback = _callback;
        }

        /// <summary>
        /// A model viewer has no report of its own: only help and the exports stay.
        /// </summary>
        public void SetForModelViewer()
        {
            Show("ContentSave", false);
            Show("Settings", false);
            Show("Preview", false);
        }

        public void Show(string command, bool show)
        {
            foreach (UIElement e in Children)
            {
                if ((e as Button)?.Tag as string == command)
                    e.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (callback != null)
                callback((sender as Button).Tag as string);
        }
    }
}
