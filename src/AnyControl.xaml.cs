/*
 * A user control that places an IEmbeddedDisplayControl inside its gmain grid and passes palette
 * updates and forced redraws through to it. Closing tells the control it is closing or detaches
 * it. Most IFormControl members here are fixed defaults: empty strings, false, null, or a 600
 * minimum size. The project active at construction is recorded so that closing can tell whether
 * the user has switched projects since.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelvaVex.BCommon;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AnyControl.xaml
    /// </summary>
    public partial class AnyControl : UserControl, IFormControl
    {
        private MelvaVex.CustomControls.TabItemTool ownerTab = null;
        MelvaVex.BCommon.IEmbeddedDisplayControl control;
        /// <summary>
        /// When true, closing always takes the final path of notifying the control and refocusing
        /// the main window.
        /// </summary>
        internal bool justClose = false;
        private string project = "";
        public AnyControl(MelvaVex.BCommon.IEmbeddedDisplayControl _control)
        {
            this.InitializeComponent();
            UISystem.Style(this);
            project = UISystem.activeproject;
            control = _control;
            // A null control leaves an empty grid with no Loaded handler.
            if (control != null)
            {
                this.gmain.Children.Add(control as UIElement);
                this.Loaded += AnyWindow_Loaded;
            }
        }
        private void AnyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Removes itself so the handler runs only on the first load.
            this.Loaded -= AnyWindow_Loaded;
        }

        #region action

        /// <summary>
        /// The control gets its closing notice when the project has changed, justClose is set or it
        /// is a ScriptSupport. In tab mode it is instead detached from gmain, since a WPF element
        /// can have only one parent and must be free to be hosted elsewhere. Otherwise it is
        /// notified without refocusing.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (UISystem.activeproject != project || justClose || control is ScriptSupport)
            {
                IFormControl ifc = control as IFormControl;
                if (ifc != null)
                    ifc.IFCWindowClosing();

                MainWindow.SetFocus();
            }
            else if (Login.TABMODE)
            {
                this.gmain.Children.Remove(control as UIElement);
            }
            else
            {
                IFormControl ifc = control as IFormControl;
                if (ifc != null)
                    ifc.IFCWindowClosing();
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
            IFormControl ifc = control as IFormControl;
            if (ifc != null)
                ifc.IFCRedrawControl();

        }
        #endregion
        #region HOMEMADE IFormControl IF

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }
        public void IFCSetOwner(CustomControls.TabItemTool t)
        {
            ownerTab = t;
        }
        public void IFCWindowClosing()
        {
        }
        public void PaletteUpdating()
        {
            if (control != null)
                control.PaletteUpdating();
        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        public void IFCRedrawControl()
        {

        }


        public void IFCSetTitle(string result)
        {
        }


        public string IFCGetTitle()
        {
            return "";
        }


        public string IFCGetDescription()
        {
            return "";
        }

        public void IFCSetDescription(string d)
        {
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        public bool AnswersWhatsThis()
        {
            return false;
        }

        public string WhatsThis()
        {
            return "";
        }

        public int GetMinWidth()
        {
            return 600;
        }

        public int GetMinHeight()
        {
            return 600;
        }

        public PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        /// <summary>
        /// Only ScriptSupport controls ask to stay open; this matches the first closing branch.
        /// </summary>
        public bool KeepOpen()
        {
            return control is ScriptSupport;
        }
        Window ownerWindow = null;
        #endregion
    }
}
