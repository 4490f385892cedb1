/*
 * Hosts a single IFormControl in a window sized to seven eighths of the primary screen, for
 * example 1680 by 945 on a 1920 by 1080 screen. A non-null control is told its owner, added to the
 * gmain grid, and the window is registered with the main window's project windows. Closing this
 * window closes the main window as well.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for OnlyWindow.xaml
    /// </summary>
    public partial class OnlyWindow : Window
    {
        IFormControl control = null;
        string project = "";

        public OnlyWindow(IFormControl _control)
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            ShowInTaskbar = true;
            project = UISystem.activeproject;
            control = _control;
            this.Closing += Window_Closing;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = SystemParameters.PrimaryScreenWidth * 7 / 8;
            Height = SystemParameters.PrimaryScreenHeight * 7 / 8;
            if (control != null)
            {
                // Runs only for a non-null control; it is given this window as owner, then placed
                // in the grid.
                control?.IFCSetOwner(this);
                gmain.Children.Add(control as System.Windows.UIElement);
                MainWindow.AddProjectWindow(this);
                Loaded += AnyWindow_Loaded;
            }
        }
        /// <summary>
        /// The handler only unsubscribes itself, so it does nothing on later Loaded events.
        /// </summary>
        private void AnyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= AnyWindow_Loaded;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing this window also closes MainWindow.main.
            MainWindow.main.Close();
        }

        internal bool IsHostingScriptRunner()
        {
            return control is ScriptRunnerControl;
        }

        internal void ForcedRedraw()
        {
            control?.IFCRedrawControl();
        }
    }
}
