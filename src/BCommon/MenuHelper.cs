using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace MelvaVex.BCommon
{
    /// <summary>
    /// Builds the items of the context menus: a header, an optional icon, the click handler and
    /// the tag the handler reads back from the sender.
    /// </summary>
    public static class MenuHelper
    {
        public static Brush darkGreenColor = new SolidColorBrush(Colors.DarkGreen);
        static Brush redColor = new SolidColorBrush(Colors.DarkRed);
        static Brush orangeColor = new SolidColorBrush(Colors.DarkOrange);

        public static MenuItem CreateMenu(string header, RoutedEventHandler click = null, object tag = null)
        {
            MenuItem mi = new MenuItem();
            mi.Header = header;
            mi.Tag = tag;
            if (click != null)
                mi.Click += click;
            return mi;
        }

        public static MenuItem CreateMenu(PackIconKind icon, string header, RoutedEventHandler click = null, object tag = null)
        {
            MenuItem mi = CreateMenu(header, click, tag);
            mi.Icon = new PackIcon { Kind = icon };
            return mi;
        }

        public static MenuItem CreateRedMenu(PackIconKind icon, string header, RoutedEventHandler click = null, object tag = null)
        {
            MenuItem mi = CreateMenu(icon, header, click, tag);
            mi.Foreground = redColor;
            return mi;
        }

        public static MenuItem CreateRedMenu(string header, RoutedEventHandler click = null, object tag = null)
        {
            MenuItem mi = CreateMenu(header, click, tag);
            mi.Foreground = redColor;
            return mi;
        }

        public static MenuItem CreateOrangeMenu(PackIconKind icon, string header, RoutedEventHandler click = null, object tag = null)
        {
            MenuItem mi = CreateMenu(icon, header, click, tag);
            mi.Foreground = orangeColor;
            return mi;
        }

        public static MenuItem CreateOrangeMenu(string header, RoutedEventHandler click = null, object tag = null)
        {
            MenuItem mi = CreateMenu(header, click, tag);
            mi.Foreground = orangeColor;
            return mi;
        }

        public static MenuItem CreateGreenMenu(PackIconKind icon, string header, RoutedEventHandler click = null, object tag = null)
        {
            MenuItem mi = CreateMenu(icon, header, click, tag);
            mi.Foreground = darkGreenColor;
            return mi;
        }

        /// <summary>
        /// The header is a TextBlock, so text such as a project name shows as it is (an
        /// underscore is no access key).
        /// </summary>
        public static MenuItem CreateTextBlockMenu(string text, RoutedEventHandler click)
        {
            MenuItem mi = CreateMenu(text, click);
            mi.Header = new TextBlock { Text = text };
            return mi;
        }

        /// <summary>
        /// The header is a read-only, borderless TextBox that lets clicks through to the item; the
        /// tooltip, when given, shows the full text.
        /// </summary>
        public static MenuItem CreateTextBoxMenu(string text, RoutedEventHandler click, object tag, string tooltip = null)
        {
            MenuItem mi = CreateMenu(text, click, tag);
            mi.Header = new TextBox { Text = text, IsReadOnly = true, IsHitTestVisible = false, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            if (tooltip != null)
                mi.ToolTip = tooltip;
            return mi;
        }
    }
}
