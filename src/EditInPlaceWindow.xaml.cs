/*
 * Hosts a single form control in its own window for in-place editing and reports the outcome back
 * to the object that opened it. The constructor places the control in the gmain grid, registers
 * the window with the main window's project list and sizes it from the main rectangle. Closing
 * unregisters the window and passes the control and a saved flag to the parent. The flag becomes
 * true only through the Save button, so both Cancel and the title-bar close report false.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace MelvaVex
{
    public partial class EditInPlaceWindow : Window
    {
        /// <summary>
        /// Hosted control; may be null, in which case the constructor skips all sizing,
        /// registration and the Loaded hook.
        /// </summary>
        private IFormControl control;
        private object editInplaceParent;
        private bool saved;
        private string project = "";

        /// <summary>
        /// Forwards a palette change to the hosted control and does nothing when no control was
        /// given.
        /// </summary>
        public void PaletteUpdating()
        {
            if (control != null)
            {
                control.PaletteUpdating();
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public EditInPlaceWindow(IFormControl _control, object _editInplaceParent)
        {
            InitializeComponent();
            UISystem.Style(this);
            editInplaceParent = _editInplaceParent;
            this.Closing += Window_Closing;
            if (Login.isViewer)
            {
                ShowInTaskbar = true;
            }
            project = UISystem.activeproject;
            control = _control;
            if (control != null)
            {
                // Tells the control that this window is its owner before the window is shown.
                control?.IFCSetOwner(this);
                // Gauge controls get a fixed minimum width of 800 instead of their own minimum
                // width; the height rule is the same in both branches.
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
                gmain.Children.Add(control as UIElement);
                Login.Scale(this, gmain);
                // Registration happens only with a non-null control, while Window_Closing calls
                // RemoveProjectWindow on every close.
                MainWindow.AddProjectWindow(this);
                // The window opens at three quarters of the main rectangle's current size in each
                // direction, e.g. 1200 by 800 gives 900 by 600.
                Width = 3 * MainWindow.main.MainRectangle.ActualWidth / 4;
                Height = 3 * MainWindow.main.MainRectangle.ActualHeight / 4;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                this.Loaded += ThisWindow_Loaded;
            }
        }

        private void ThisWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooks itself so the offset is applied once, on the first load only.
            this.Loaded -= ThisWindow_Loaded;
            // Shifts the centred position by a random amount between -50 and 50: NextDouble gives
            // a value in [0,1), which is multiplied by -100 and added to 50, so 0.25 gives +25 and
            // 0.9 gives -40. Windows opened one after another are scattered this way rather than
            // all landing on the screen centre.
            Left += 50 + (new Random()).NextDouble() * -100;
            Top += 50 + (new Random()).NextDouble() * -100;
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            MainWindow.RemoveProjectWindow(this);

            // The parent is notified through its concrete type; a null parent, or one of any other
            // type, is told nothing about the result.
            if (editInplaceParent != null)
            {
                if (editInplaceParent is FlowReport)
                {
                    (editInplaceParent as FlowReport).ChildUpdated(control, saved);
                }
                else if (editInplaceParent is DashBoardExControl)
                {
                    (editInplaceParent as DashBoardExControl).ChildUpdated(control, saved);
                }
                else if (editInplaceParent is ConnectedReportControl)
                {
                    (editInplaceParent as ConnectedReportControl).ChildUpdated(control, saved);
                }
                else if (editInplaceParent is DashBoardTilesControl)
                {
                    (editInplaceParent as DashBoardTilesControl).ChildUpdated(control, saved);
                }
                else if (editInplaceParent is DynamicReportFormControl)
                {
                    (editInplaceParent as DynamicReportFormControl).ChildUpdated(control, saved);
                }
                else if (editInplaceParent is CombinedProfile)
                {
                    (editInplaceParent as CombinedProfile).ChildUpdated(control, saved);
                }
                else if (editInplaceParent is CombinedProfileHelper)
                {
                    (editInplaceParent as CombinedProfileHelper).ChildUpdated(control, saved);
                }
            }

            // Focus returns to the main window after every close, whether or not a parent was
            // notified.
            MainWindow.SetFocus();
        }

        /// <summary>
        /// User wants to save and close
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Close, because Window_Closing reads it to tell the parent whether
            // to keep the changes.
            saved = true;
            Close();
        }

        /// <summary>
        /// User wants to close without saving
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
