/*
 * Panel of clickable labels and icons that forwards every click to one callback set through
 * SetCallback, and highlights a PackIcon while the pointer is over it. Labels are shown, hidden or
 * disabled by name through a search of the grid inside the first Border of cgrid. T10 and T11 are
 * toggled together by EnableExports.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelvaVex;
using MaterialDesignThemes.Wpf;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Interaction logic for TransposeControlPanel.xaml
    /// </summary>
    public partial class TransposeControlPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The click handler; while it is null, clicks are ignored.
        /// </summary>
        Action<object, MouseButtonEventArgs> callback;
        /// <summary>
        /// Created once and reused for every hover change instead of allocating a brush per event.
        /// </summary>
        SolidColorBrush whiteBrush = new SolidColorBrush();
        SolidColorBrush lightGrayBrush = new SolidColorBrush();

        public TransposeControlPanel()
        {
            InitializeComponent();
            UISystem.Style(this);
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
        }

        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            if (callback != null)
                callback(sender, e);
        }

        internal void SetCallback(Action<object, MouseButtonEventArgs> _callback)
        {
            callback=_callback;
        }

        /// <summary>
        /// Hides only T10; a later EnableExports(true) shows it again.
        /// </summary>
        internal void SetLimitedMode()
        {
            T10.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Senders that are not a PackIcon are ignored.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            PackIcon icon = sender as PackIcon;

            if(null != icon)
                icon.Background = lightGrayBrush;
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            PackIcon icon = sender as PackIcon;

            if (null != icon)
                icon.Background = whiteBrush;
        }

        /// <summary>
        /// Shows or hides T10 and T11 together.
        /// </summary>
        internal void EnableExports(bool v)
        {
            if (v)
            {
                T10.Visibility = Visibility.Visible;
                T11.Visibility = Visibility.Visible;
            }
            else
            { 
                T10.Visibility = Visibility.Collapsed;
                T11.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Expects cgrid's first child to be a Border whose Child is a Grid; otherwise the cast
        /// yields null and the loop throws. Only the first Label with a matching name is changed,
        /// and an unknown name changes nothing.
        /// </summary>
        internal void SetButtonVisibility(string v, Visibility visibility)
        {
            foreach(Object o in ((cgrid.Children[0] as System.Windows.Controls.Border).Child as System.Windows.Controls.Grid).Children)
            {
                if(o is Label)
                {
                    Label lab = o as Label;
                    if (lab.Name == v)
                    {
                        lab.Visibility = visibility;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same layout rules as SetButtonVisibility, setting IsEnabled on the first
        /// Label whose name matches.
        /// </summary>
        internal void SetButtonEnabled(string v, bool state)
        {
            foreach (Object o in ((cgrid.Children[0] as System.Windows.Controls.Border).Child as System.Windows.Controls.Grid).Children)
            {
                if (o is Label)
                {
                    Label lab = o as Label;
                    if (lab.Name == v)
                    {
                        lab.IsEnabled = state;
                        return;
                    }
                }
            }
        }

        internal void RemoveGraphOptions()
        {
        }

        internal void RestoreGraphOptions()
        {
        }
    }
}
