/*
 * Keeps one property-panel owner at a time and lets it draw its controls into the StackPanel of
 * the right-hand panel's first tab, while keeping the help view in step with the active control.
 * SetPanel must run first, because the other methods use panel without checking it. All state is
 * static, so there is one right panel per process.
 */
using System.Windows;
using System.Windows.Controls;

using MelvaVex.BCommon;
using BCommon;
using MelvaVex.CustomControls;

namespace MelvaVex
{
    //----------------------------//
// Right panel                  //
    //-----------------------------//  

    internal class RightHandPanel
    {
        static PropPanelBase owner;
        public static string CurrentHelpKey = "";
        private static StackPanel panel;
        private static HelpControl helpControl;

        /// <summary>
        /// Rebuilds only when a different owner arrives, so repeated calls for the same control
        /// leave its panel and help untouched. Null clears the panel but leaves the help as it was.
        /// </summary>
        public static void SetContext(PropPanelBase ifc)
        {
            if (ifc != null)
            {
                if (owner != ifc)
                {
                    owner = ifc;
                    panel.Children.Clear();
                    owner.UpdatePanel(panel);

                    UpdateHelp(ifc.controlName);
                }
            }
            else
            {
                owner = null;
                panel.Children.Clear();
            }
        }

        /// <summary>
        /// Ignored unless ifc is the current owner, so a control that is not in front cannot
        /// overwrite the panel.
        /// </summary>
        public static void Update(PropPanelBase ifc)
        {
            if (ifc == owner)
            {
                panel.Children.Clear();
                owner.UpdatePanel(panel);
            }
        }

        /// <summary>
        /// Called when a tab closes: the panel empties only if that tab's content owned it, and
        /// help returns to "Home" once no tabs remain.
        /// </summary>
        internal static void Closing(object v)
        {
            if (v is TabItemTool)
            {
                if ((v as TabItemTool).contentControl == owner)
                {
                    owner = null;
                    panel.Children.Clear();
                }

                if (MainWindow.NoTabs())
                {
                    CurrentHelpKey = "Home";
                    helpControl.SetContextHelp(CurrentHelpKey);
                }
            }
        }

        internal static void SetPanel(TabControl rightPanel)
        {
            try
            {
                // Any failure here is swallowed, leaving panel or helpControl unset.
                panel = (rightPanel.Items[0] as TabItem).Content as StackPanel;
                helpControl = MainWindow.main.helpControl;
            }
            catch
            {

            }
        }

        /// <summary>
        /// An empty key is stored and shown as "Home". The tab header shows the key only for help
        /// admins, and the key is stored even when helpControl is not yet set.
        /// </summary>
        internal static void UpdateHelp(string key)
        {
            CurrentHelpKey = key; // remember it for when we toggle the help
            if (helpControl != null)
            {
                if (key != "")
                {
                    helpControl.SetContextHelp(key);
                    if (MainWindow.main != null)
                    {
                        if (BTools.IsHelpAdmin())
                        {
                            MainWindow.main.rightPanelHelp.Header = "Help-" + key;
                        }
                    }
                }
                else
                {
                    CurrentHelpKey = "Home";
                    helpControl.SetContextHelp("Home");
                }

            }
        }

    }
}
