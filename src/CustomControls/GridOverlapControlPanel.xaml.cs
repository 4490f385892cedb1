/*
 * Provides a strip of clickable labels and icons whose clicks all go to Controls_Click, which
 * forwards them to one handler the host registers through SetCallback. The host shapes the strip
 * by name: it hides or shows fixed groups of elements (limited mode, dashboard mode, export
 * toggling, hiding the left tools) or changes a single Label found by its Name. Hovering an icon
 * swaps its background between two brushes. AdoptStyle recolours the controls and replaces the
 * resting brush, so hover-off restores the theme background instead of white.
 */
using static MelvaVex.DashBoardExControl;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Interaction logic for GridOverlapControlPanel.xaml
    /// </summary>
    public partial class GridOverlapControlPanel : UserControl
    {
        /// <summary>
        /// Handler that Controls_Click forwards to; until SetCallback assigns it, clicks are
        /// ignored.
        /// </summary>
        Action<Object, MouseButtonEventArgs> callback;
        /// <summary>
        /// Background restored on mouse leave; AdoptStyle can overwrite it with the styling
        /// background.
        /// </summary>
        SolidColorBrush whiteBrush=new SolidColorBrush();
        SolidColorBrush lightGrayBrush = new SolidColorBrush();
        public GridOverlapControlPanel()
        {
            InitializeComponent();
            UISystem.Style(this);
            Upset.Visibility = Visibility.Hidden;
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;

        }

        /// <summary>
        /// A null or empty filter collapses the indicator and clears its tooltip; any other text
        /// shows it with that text as tooltip.
        /// </summary>
        public void SetFilterIcon(string filter)
        {
            if(string.IsNullOrEmpty(filter))
            {
                Filtered.Visibility = Visibility.Collapsed;
                Filtered.ToolTip = null;
                return;
            }
            Filtered.Visibility=Visibility.Visible;
            Filtered.ToolTip = filter;
            return;
        }
        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            if (callback != null)
                callback(sender, e);
        }
        internal void SetCallback(Action<Object, MouseButtonEventArgs> _callback)
        {
            callback = _callback;
        }
        /// <summary>
        /// Hides the same two export elements as SetInDash; EnableExports(true) shows them again.
        /// </summary>
        internal void SetLimitedMode()
        {
            T10.Visibility=Visibility.Collapsed;
            GenericExport.Visibility=Visibility.Collapsed;
        }

        /// <summary>
        /// Only PackIcon senders get the highlight; other senders are ignored.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            var icon=sender as MaterialDesignThemes.Wpf.PackIcon;
            if (icon != null)
                icon.Background = lightGrayBrush;

        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            var icon = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (icon != null)
                icon.Background = whiteBrush;
        }

        internal void EnableExports(bool v)
        {
            if (v)
            {
                GenericExport.Visibility=Visibility.Visible;
                T10.Visibility = Visibility.Visible;
            }else
            {
                GenericExport.Visibility=Visibility.Collapsed;
                T10.Visibility =Visibility.Collapsed; ;
            }
        }

        /// <summary>
        /// Assumes the first child of cgrid is a Border wrapping a Grid; only that Grid's direct
        /// children are searched. The first Label whose Name equals v is changed and the loop
        /// stops; no match changes nothing.
        /// </summary>
        internal void SetButtonVisibility(string v,Visibility visibility)
        {
            foreach (var o in ((cgrid.Children[0] as Border).Child as Grid).Children)
            {
                if(o is Label && (o as Label).Name==v)
                {
                    (o as Label).Visibility= visibility;
                    return;
                }
            }
        }

        internal void HideLeftTools()
        {
            T1.Visibility = Visibility.Collapsed;
            T2.Visibility = Visibility.Collapsed;
            T3.Visibility = Visibility.Collapsed;
            T10.Visibility = Visibility.Collapsed;
            Rotate.Visibility = Visibility.Collapsed;
            GenericExport.Visibility= Visibility.Collapsed;
        }

        /// <summary>
        /// Uses the same Label lookup as SetButtonVisibility, but toggles IsEnabled instead of
        /// Visibility.
        /// </summary>
        internal void SetButtonEnabled(string v,bool state)
        {
            foreach (var o in ((cgrid.Children[0] as Border).Child as Grid).Children)
            {
                if (o is Label && (o as Label).Name == v)
                {
                    (o as Label).IsEnabled = state;
                    return;
                }
            }
        }

        internal void RemoveGraphOptions()
        {
            
        }

        internal void RestoreGraphOptions()
        {
            
        }
        /// <summary>
        /// A null styling leaves everything as is. Only direct Label and ComboBox children of
        /// controlGrid are recoloured.
        /// </summary>
        internal void AdoptStyle(ref FormStyling styling)
        {
            if (styling != null)
            {
                foreach (Object o in controlGrid.Children)
                {
                    if (o is Label)
                    {
                        (o as Label).Background = styling.background;
                        (o as Label).Foreground = styling.foreground;
                    }
                    if (o is ComboBox)
                    {
                        (o as ComboBox).Background = styling.background;
                        (o as ComboBox).Foreground = styling.foreground;

                    }
                }
                // Replacing the resting brush makes icon_MouseLeave restore the theme background
                // rather than white.
                whiteBrush = styling.background;
            }
        }

        internal void SetInDash()
        {
            T10.Visibility = Visibility.Collapsed;
            GenericExport.Visibility=Visibility.Collapsed;
        }
    }
}
