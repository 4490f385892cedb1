/*
 * A floating window that hosts either an IFormControl or a plain UserControl in its gmain grid. It
 * registers with MainWindow's project windows and sizes itself to two fifths of the main
 * rectangle. Once loaded, it strips the system menu and nudges its position at random. Closing
 * either unregisters the window or, in tab mode, moves the control into a tab through
 * MainWindow.OpenWindowOrTab.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AnyWindow.xaml
    /// </summary>
    public partial class AnyWindow : Window
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Win32 index of the window style word, and the style bit that provides the system menu
        /// and caption buttons.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;
        /// <summary>
        /// Only one of these is set, depending on the constructor; a UserControl window leaves
        /// control null.
        /// </summary>
        IFormControl control;
        UserControl usrControl;
        internal bool justClose = false;
        string project = "";
        public void PaletteUpdating()
        {
            if (control != null)
                control.PaletteUpdating();
        }
        public bool KeepOpen()
        {
            return control is ScriptSupport;
        }
        public AnyWindow(IFormControl _control)
        {
            this.InitializeComponent();
            UISystem.Style(this);

            if (Login.isViewer)
            {
                ShowInTaskbar = true;
            }

            project = UISystem.activeproject;
            control = _control;
            if (control != null)
            {
                IFormControl ifc = control;
                if (ifc != null)
                    ifc.IFCSetOwner(this);
                // A GaugeControl always gets an 800 minimum width, while its minimum height still
                // honours the control's request.
                if (control is GaugeControl)
                {
                    this.MinWidth = 800;
                    this.MinHeight = Math.Max(this.MinHeight, control.GetMinHeight());

                }
                else
                {
                    this.MinWidth = Math.Max(this.MinWidth, control.GetMinWidth());
                    this.MinHeight = Math.Max(this.MinHeight, control.GetMinHeight());
                }
                this.gmain.Children.Add(control as UIElement);
                Login.Scale(this, gmain);
                MainWindow.AddProjectWindow(this);

                this.Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
                // A CampaignViewerControl2 sizes itself through Floating; everything else gets two
                // fifths of the main rectangle, for example 1500x900 gives 600x360.
                if (control is CampaignViewerControl2)
                    ((control as CampaignViewerControl2)).Floating();
                else
                {
                    this.Width = 2 * MainWindow.main.MainRectangle.ActualWidth / 5;
                    this.Height = 2 * MainWindow.main.MainRectangle.ActualHeight / 5;
                }
                // Loaded is hooked only when a control was given, so an empty window keeps its
                // system menu.
                this.Loaded += AnyWindow_Loaded;
            }
        }
        public AnyWindow(UserControl _control)
        {
            this.InitializeComponent();
            UISystem.Style(this);
            if (Login.isViewer)
            {
                ShowInTaskbar = true;
            }
            project = UISystem.activeproject;
            usrControl = _control;
            if (usrControl != null)
            {
                this.gmain.Children.Add(usrControl);
                Login.Scale(this, gmain);
                MainWindow.AddProjectWindow(this);
                this.Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
                this.Width = 2 * MainWindow.main.MainRectangle.ActualWidth / 5;
                this.Height = 2 * MainWindow.main.MainRectangle.ActualHeight / 5;
                this.Loaded += AnyWindow_Loaded;
            }
        }
        private void AnyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= AnyWindow_Loaded;

            var hwnd = new WindowInteropHelper(this).Handle;
            // Needs the native handle, which exists by Loaded. Clearing WS_SYSMENU removes the
            // close, minimise and maximise caption buttons.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
            // 50 + r*(-100) with r in [0,1) gives an offset in (-50, 50]; for example r = 0.25
            // moves the window 25 units right. Each axis uses its own Random.
            Left += 50d + new Random().NextDouble() * -100d;
            Top += 50d + new Random().NextDouble() * -100d;

        }

        #region action

        /// <summary>
        /// The tab-mode branch moves the control into a tab titled like this window but never calls
        /// RemoveProjectWindow. A UserControl-hosted window falls to the last branch unless the
        /// project changed or justClose is set.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (UISystem.activeproject != project || justClose || control is ScriptSupport)
            {
                IFormControl ifc = control;
                if (ifc != null)
                    ifc.IFCWindowClosing();
                MainWindow.RemoveProjectWindow(this);
                MainWindow.SetFocus();
            }
            else if (Login.TABMODE && control != null)
            {
                this.gmain.Children.Remove(control as UIElement);
                MainWindow.OpenWindowOrTab(this.Title, control, false);
            }
            else
            {
                IFormControl ifc = control;
                if (ifc != null)
                    ifc.IFCWindowClosing();
                MainWindow.RemoveProjectWindow(this);
            }
        }

        #endregion

        #region heplpers
        internal bool IsHostingScriptRunner()
        {
            return control is ScriptRunnerControl;
        }
        internal void ForcedRedraw()
        {
            IFormControl ifc = control;
            if (ifc != null)
                ifc.IFCRedrawControl();

        }
        #endregion
    }
}
