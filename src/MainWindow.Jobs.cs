/*
 * Runs the main window's menus, buttons, trees, tab bars and drop areas, and serves other windows
 * through static members that all go through the single instance held in main. Most handlers first
 * read the explorer selection through SelectedField and SelectedTable, where the control a context
 * menu was opened on wins over the explorer. They then either open a control through
 * OpenWindowOrTab or ShowWindow, or send a request through RunRaw, which lists it as a job and
 * reloads the trees when it succeeds. RefreshTreeAndSets, RefreshTemplates and
 * GetDataSetCollections rebuild the shared lists (storedTargesets, fieldlist, the collection tags)
 * that later selections, drags and saves index into. Both ways of closing a project end in
 * ClearProjectState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// The jobs of the main window: the handlers that its menus, buttons, trees and labels are
    /// wired to. Each opens the window or control of its job, or sends its request, with the
    /// selection the explorer gives. Beside them, what the other windows ask of the main window:
    /// to own their windows, to reload its trees and lists after a change, to close a project.
    /// </summary>
    public partial class MainWindow
    {
        #region selection

        /// <summary>
        /// The field a context menu was opened on, else the one selected in the explorer.
        /// </summary>
        private RField SelectedField()
        {
            // FieldSelectorRightClick sets mnuSourceSelectorControl to the control its context
            // menu was opened on. That control is asked first, so a menu item acts on the
            // right-clicked item. If it gives no field, the main explorer is asked.
            RField f = mnuSourceSelectorControl == null ? null : mnuSourceSelectorControl.GetSelectedField();
            if (f == null && fieldSelectorControl != null)
                f = fieldSelectorControl.GetSelectedField();
            return f;
        }

        /// <summary>
        /// The table a context menu was opened on, else the one selected in the explorer, else the
        /// table of the selected field.
        /// </summary>
        private RTable SelectedTable()
        {
            // Same order as SelectedField. The last fallback lets a lone field selection give its
            // own table, so table actions still work when only a field is picked.
            RTable t = mnuSourceSelectorControl == null ? null : mnuSourceSelectorControl.GetSelectedTable();
            if (t == null && fieldSelectorControl != null)
                t = fieldSelectorControl.GetSelectedTable();
            if (t == null)
            {
                // SelectedField follows the same context-menu-first order, so the field here comes
                // from the same source as a table would have.
                RField f = SelectedField();
                if (f != null)
                    t = f.table;
            }
            return t;
        }

        /// <summary>
        /// Any item of the data sets tree that is not a Set, or no selection at all, gives null.
        /// Every caller in this file checks for that.
        /// </summary>
        private Set SelectedSet()
        {
            return trTargetSets.SelectedItem as Set;
        }

        /// <summary>
        /// The template is known by its listed text. That name is the key for GetTemplateFields and
        /// for every template request below.
        /// </summary>
        private string SelectedTemplate()
        {
            return lstTemplates.SelectedItem == null ? null : lstTemplates.SelectedItem.ToString();
        }

        /// <summary>
        /// Adopt makes main the owner, so the window stays above the main window and closes with
        /// it. The window is centred on the screen instead of on its owner.
        /// </summary>
        private static void ShowWindow(Window w)
        {
            Adopt(w);
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.Show();
        }

        /// <summary>
        /// Sends a request that has no class of its own, as the other tools do with ARaw, and
        /// refreshes the tree, and runs done, when it succeeds.
        /// </summary>
        private static void RunRaw(string title, BsonDocument request, bool refreshTree, Action done = null)
        {
            // The job row is listed before the request goes out, so it shows as Running. The
            // returned id ties the later CloseTask to this row and no other.
            int id = Job.SubmitTask(title, "");
            BTools.BusyThenWaitForRendered();
            // The reply is handled in the callback given to ExecuteOnThread, not after this
            // statement. Anything that must follow the server's answer belongs inside it.
            new ARaw(request).ExecuteOnThread((_call) =>
            {
                // This runs before the success test, so the wait started above is ended on both
                // the success and the failure path.
                BTools.WaitForRenderedThenDone();
                ARaw call = (ARaw)_call;
                if (call.Succeeded())
                {
                    // The job is marked Complete before the refresh and done run. Whatever those
                    // do, the row already shows the request succeeded.
                    Job.CloseTask(id, true, null);
                    if (refreshTree)
                        RefreshTreeAndSets();
                    // done runs only on success. Callers use it to reload what the request
                    // changed, such as the collections tree or the template list.
                    done?.Invoke();
                }
                else
                {
                    // The errors go to CloseTask. Its IEnumerable<string> case joins them with ";
                    // " into the job row's Message column, so a failure shows there and not in a
                    // dialog.
                    Job.CloseTask(id, false, call.errors);
                }
            });
        }

        internal static string AskName(string title, string suggested)
        {
            // NameDialog reports through the static fields cancelled and fileName, so they are
            // read right after ShowDialog returns, before any other name dialog can overwrite
            // them.
            NameDialog nd = new NameDialog(suggested);
            nd.Title = title;
            nd.lblName.Content = "Name:";
            nd.Owner = main;
            nd.ShowDialog();
            if (NameDialog.cancelled)
                return null;
            // A cancel gives null. Otherwise the trimmed text is returned, which can be an empty
            // string; callers only test for null.
            return NameDialog.fileName.Trim();
        }

        #endregion

        #region window

        private void Window_Activated(object sender, EventArgs e)
        {
            // Nothing to do: the title is set on load and on closing a project, as asking the
            // version here would bring a failed request's dialog back on each activation.
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The listener and property windows are closed together with the main window. Listener
            // also drops itself from its static list when it closes.
            if (listenerWindow != null)
                listenerWindow.Close();
            if (propertyWindow != null)
                propertyWindow.Close();
        }

        private void MnuClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnShutDown_Click(object sender, RoutedEventArgs e)
        {
            // The permission check is made here. A user who is not an admin gets the message and
            // no command is sent.
            if (!Login.IsAdmin())
            {
                MessageDialog.Show("", "You do not have permission to shut down the server.");
                return;
            }
            // ShowRed returns OK only when the red button is pressed; anything else sends nothing.
            if (MessageDialog.ShowRed("Warning", "Shut Down Server?", "Shut Down") == MessageBoxResult.OK)
            {
                new ASystemCommand("shutdown", "").Execute();
            }
        }

        private void TglTheme_Checked(object sender, RoutedEventArgs e)
        {
            // Checked and unchecked both go to ToggleBaseColour, each with its own new state.
            ToggleBaseColour(true);
        }

        private void TglTheme_Unchecked(object sender, RoutedEventArgs e)
        {
            ToggleBaseColour(false);
        }

        private void tglCache_Checked(object sender, RoutedEventArgs e)
        {
            // Each toggle sends one system command: cache on here, cache off in the unchecked
            // handler.
            new ASystemCommand("cache", "on").Execute();
        }

        private void tglCache_Unchecked(object sender, RoutedEventArgs e)
        {
            new ASystemCommand("cache", "off").Execute();
        }

        private void ToolTips_changeCheckable(object sender, RoutedEventArgs e)
        {
            // The constructor calls this with no sender to apply the saved choice.
            if (sender != null)
            {
                // A menu click flips the flag and stores it under suppressTips in the user
                // section, so the choice holds at the next start.
                suppressTips = !suppressTips;
                BTools.SaveToUserSection("suppressTips", suppressTips);
            }
            else
            {
                // On the constructor's call the saved choice is read. It defaults to false, so
                // tips show on a first run.
                suppressTips = BTools.LoadFromUserSectionAsBoolean("suppressTips", false);
            }
            // The menu item is checked when tips are shown, which is the inverse of suppressTips.
            mnuTips.IsChecked = !suppressTips;
            SetTips();
        }

        private void mnuPanel_Enable(object sender, RoutedEventArgs e)
        {
            // Showing the panel restores the width for its current open or closed state, the same
            // widths rightPanelOpenClose uses.
            rightPanelControl.Visibility = Visibility.Visible;
            rightPanelColumn.Width = rightPanelOpen ? rightPanelOpenWidth : rightPanelClosedWidth;
        }

        private void mnuPanel_Disable(object sender, RoutedEventArgs e)
        {
            rightPanelControl.Visibility = Visibility.Collapsed;
            // Hiding collapses the column to zero width. rightPanelOpen is left alone, so the next
            // enable comes back in the same state.
            rightPanelColumn.Width = new GridLength(0);
        }

        private void rightPanelOpenClose(object sender, MouseButtonEventArgs e)
        {
            // InlineHelp_Click also calls this, with null arguments, to open the panel. The open
            // and close labels swap so only one shows. A closed panel is Hidden rather than
            // Collapsed, so the closed width still holds its space.
            rightPanelOpen = !rightPanelOpen;
            rightPanelColumn.Width = rightPanelOpen ? rightPanelOpenWidth : rightPanelClosedWidth;
            rightPanel.Visibility = rightPanelOpen ? Visibility.Visible : Visibility.Hidden;
            lblOpen.Visibility = rightPanelOpen ? Visibility.Collapsed : Visibility.Visible;
            lnlClose.Visibility = rightPanelOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MiWindow_DragOver(object sender, DragEventArgs e)
        {
            // The Window menu lists the open windows; dragging over it opens it so an item can be
            // reached (MenuItem_DragOver then focuses that window).
            miWindow.Items.Clear();
            foreach (Window w in Application.Current.Windows)
            {
                // The main window and any window that is not visible are left out. That includes a
                // Job window, which only hides when it is closed.
                if (w != this && w.IsVisible)
                {
                    // The window travels in Tag, so the item's drag handler can reach the window
                    // it stands for.
                    MenuItem mi = new MenuItem() { Header = w.Title, Tag = w };
                    mi.AllowDrop = true;
                    mi.DragOver += MenuItem_DragOver;
                    miWindow.Items.Add(mi);
                }
            }
            // Opening the submenu while the drag is going on lets the user reach an item without
            // clicking.
            miWindow.IsSubmenuOpen = true;
        }

        #endregion

        #region styles and palettes

        private void ApplyStyleToOpenControls(DashBoardExControl.FormStyling styling)
        {
            // styling is passed by ref, so a control that replaces it changes what the controls
            // after it receive. Children of either tab side that are not IEmbeddedDisplayControl
            // are skipped.
            foreach (object o in tabL.Children)
                if (o is IEmbeddedDisplayControl)
                    (o as IEmbeddedDisplayControl).AdoptStyle(ref styling);
            foreach (object o in tabR.Children)
                if (o is IEmbeddedDisplayControl)
                    (o as IEmbeddedDisplayControl).AdoptStyle(ref styling);
        }

        private void SetGlobalStyle_Click(object sender, RoutedEventArgs e)
        {
            // The global styling is created on first use and then reused, so later edits to it
            // carry over to the next apply.
            if (globalFormStyling == null)
                globalFormStyling = new DashBoardExControl.FormStyling();
            globalFormStylingMode = GlobalStylingMode.ON;
            ApplyStyleToOpenControls(globalFormStyling);
        }

        private void ClearGlobalStyle_Click(object sender, RoutedEventArgs e)
        {
            // Turning the global style off restyles every open tab with defaultFormStyling, rather
            // than leaving each with its last global style.
            globalFormStylingMode = GlobalStylingMode.OFF;
            globalFormStyling = null;
            ApplyStyleToOpenControls(defaultFormStyling);
        }

        private void mmnuAllGlobalStyle_Click(object sender, RoutedEventArgs e)
        {
            // Only the flag is copied from the menu check; no open control is restyled here.
            allGlobalStyle = mnuAllGlobalStyle.IsChecked;
        }

        private void mnuPalettesystemWide_Click(object sender, RoutedEventArgs e)
        {
            UISystem.systemWidePalette = mnuPalettesystemWide.IsChecked;
            // The ini is read whole, one key is changed and it is written back, so the choice
            // holds at the next start and other keys are kept.
            BsonDocument doc = BTools.GetIni();
            doc["systemWidePalette"] = UISystem.systemWidePalette;
            BTools.SetIni(doc);
        }

        private void mnu_SetPalette(object sender, RoutedEventArgs e)
        {
            // The scheme's id is in the menu item's tag; forms redraw with the palette.
            object id = (sender as MenuItem).Tag;
            // A menu item without a tag does nothing. With one, the realm default is set from the
            // id and then UISystem.palette is applied.
            if (id != null)
            {
                UISystem.SetDefaultRealmPalette(id.ToString());
                UISystem.SetPalette(UISystem.palette);
            }
        }

        #endregion

        #region help

        private void OnlineHelp_Click(object sender, RoutedEventArgs e)
        {
            // An empty help key falls back to the Home page. InlineHelp_Click uses the same rule
            // for the panel.
            UISystem.OpenHelp(RightHandPanel.CurrentHelpKey == "" ? "Home" : RightHandPanel.CurrentHelpKey);
        }

        private void InlineHelp_Click(object sender, RoutedEventArgs e)
        {
            // The right panel is opened first if it is closed, by reusing the toggle handler with
            // null arguments, and then the help tab is selected.
            if (!rightPanelOpen)
                rightPanelOpenClose(null, null);
            rightPanelHelp.IsSelected = true;
            RightHandPanel.UpdateHelp(RightHandPanel.CurrentHelpKey == "" ? "Home" : RightHandPanel.CurrentHelpKey);
        }

        private void mnuHelp_Click(object sender, RoutedEventArgs e)
        {
            OpenFloatingHelp("Home");
        }

        #endregion

        #region project

        private void mnuOpen_Click(object sender, RoutedEventArgs e)
        {
            // Open Project and Manage Projects both show the same OpenControl; only the title
            // differs.
            OpenWindowOrTab("Open Project", new OpenControl());
        }

        private void mnuManageProjects_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Manage Projects", new OpenControl());
        }

        private void mnuCloseProject_Click(object sender, RoutedEventArgs e)
        {
            // With no project open nothing happens. Otherwise the windows and tabs are reset
            // before CloseProject tells the server and clears the project state.
            if (UISystem.activeproject != null)
            {
                ResetScreen();
                CloseProject();
            }
        }

        private void btnRefreshStructure_Click(object sender, RoutedEventArgs e)
        {
            // The menu's Refresh item runs this same handler, and nothing happens without an open
            // project.
            if (UISystem.activeproject != null)
                SystemRefresh(false, false);
        }

        private void mnuRefresh_Click(object sender, RoutedEventArgs e)
        {
            btnRefreshStructure_Click(sender, e);
        }

        private void mnuLock_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject == null)
                return;
            // A non-empty stored code means this client already holds the lock, so a second lock
            // is not requested.
            if (UISystem.projectLockCode != null && UISystem.projectLockCode != "")
            {
                MessageDialog.Show("", "Project already locked");
                return;
            }
            // The code AcquireLockCode returns is kept in UISystem.projectLockCode. Unlock and
            // ClearProjectState set it back to empty.
            UISystem.projectLockCode = API.AcquireLockCode(UISystem.activeproject, UISystem.currentInstanceId, "Locked by " + Login.GetUserName());
            MessageDialog.Show("", UISystem.projectLockCode != "" ? "Project Locked" : "Project could not be locked");
        }

        private void mnuUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject == null)
                return;
            API.UnLockProject(false, UISystem.activeproject, UISystem.projectLockCode, UISystem.currentInstanceId);
            // The stored code is cleared right after the request is sent, so the next Lock asks
            // the server again.
            UISystem.projectLockCode = "";
        }

        private void mnuUnlockNewInstance_Click(object sender, RoutedEventArgs e)
        {
            // Releases the lock held by another instance of the project, as an admin.
            if (UISystem.activeproject == null)
                return;
            if (MessageDialog.ShowRed("Warning", "Unlock the project for all instances?", "Unlock") == MessageBoxResult.OK)
            {
                // true as the first argument asks for the unlock across all instances. The current
                // code and instance id are still sent.
                API.UnLockProject(true, UISystem.activeproject, UISystem.projectLockCode, UISystem.currentInstanceId);
                UISystem.projectLockCode = "";
            }
        }

        private void mnuOrderTables_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject == null || UIStructure.database == null)
                return;
            List<string> tables = new List<string>();
            // The dialog starts from the tables in the order GetSortedTables(false) lists them.
            // po.fields holds the new order, which is sent whole as the preferred order.
            foreach (RTable t in UIStructure.database.GetSortedTables(false))
                tables.Add(t.name);
            ProfileOrder po = new ProfileOrder(tables) { Title = "Order Tables", Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            po.ShowDialog();
            if (po.cancelled)
                return;
            ASetPreferredTableOrder call = new ASetPreferredTableOrder(UISystem.activeproject, po.fields);
            // Only a successful save reloads the structure, through the same handler as the
            // Refresh button, so the explorer shows the new order.
            if (call.Execute().Succeeded())
                btnRefreshStructure_Click(sender, e);
        }

        private void mnuShowHideTables_Click(object sender, RoutedEventArgs e)
        {
            if (UIStructure.database == null)
                return;
            // HideTables writes CreatePackage.hiddenTables only on OK. The tree is rebuilt after
            // the dialog closes, whichever button was used.
            HideTables ht = new HideTables() { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            ht.ShowDialog();
            RefreshTreeAndSets();
        }

        private void mnuCreateProjectFromFile_Click(object sender, RoutedEventArgs e)
        {
            // The project is made from a server file in order: pick the file, name the project,
            // guess the layout, create or open the project, load the file as a table, then open
            // the project. A cancel or failure at any step returns without a message. So a failed
            // load leaves the project created but not opened.
            RemoteDirectoryEx rd = new RemoteDirectoryEx("") { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            rd.ShowDialog();
            if (rd.returnValue == null)
                return;
            // The suggested project name is the file's name without its extension, for example
            // sales for sales.csv. The table below gets that same base name.
            string project = AskName("Project Name", Path.GetFileNameWithoutExtension(rd.returnValue));
            if (project == null)
                return;
            string table = Path.GetFileNameWithoutExtension(rd.returnValue);
            // The step is built as a script entry so GuessFileLayout can work on it. Its bson is
            // what the load sends, so whatever the guess sets goes with the request. A false
            // result stops here before anything is created.
            ScriptRunnerControl.ScriptEntry step = new ScriptRunnerControl.ScriptEntry(new BsonDocument { { "method", "CreateTableFromFile" }, { "project", project }, { "filename", rd.InArea(rd.returnValue) }, { "table", table } });
            if (!ScriptRunnerControl.GuessFileLayout(step))
                return;
            ARaw create = new ARaw(new BsonDocument { { "method", "CreateOrOpenProject" }, { "name", project } });
            // The project is created or opened first, and synchronously, because the load step
            // names it.
            if (!create.Execute().Succeeded())
                return;
            ARaw load = new ARaw(step.bson);
            if (!load.Execute().Succeeded())
                return;
            // The previous project's tabs are reset before the new project opens.
            ResetScreen();
            OpenControl.OpenProject(project);
        }

        private void mnuAddTableFromFile_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject == null)
                return;
            RemoteDirectoryEx rd = new RemoteDirectoryEx("") { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            rd.ShowDialog();
            if (rd.returnValue == null)
                return;
            // This follows the create-from-file path, but into the active project and with a table
            // name the user confirms. RunRaw lists the load as a job and rebuilds the tree on
            // success.
            string table = AskName("Table Name", Path.GetFileNameWithoutExtension(rd.returnValue));
            if (table == null)
                return;
            ScriptRunnerControl.ScriptEntry step = new ScriptRunnerControl.ScriptEntry(new BsonDocument { { "method", "CreateTableFromFile" }, { "project", UISystem.activeproject }, { "filename", rd.InArea(rd.returnValue) }, { "table", table } });
            if (ScriptRunnerControl.GuessFileLayout(step))
                RunRaw("Add Table", step.bson, true);
        }

        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            new ChangePassword() { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
        }

        #endregion

        #region analyse

        private void MnuIProfile_Click(object sender, RoutedEventArgs e)
        {
            // The title adds the number of controls already open on the left, so repeated tools
            // get different tab names. For example, with 3 controls open this tab is New Index
            // Profile 3. After a tab is closed a number can come round again.
            OpenWindowOrTab("New Index Profile " + (tabL.Children.Count).ToString(), new IProfileControl());
        }

        private void mnuFProfile_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("New Field Profile " + (tabL.Children.Count).ToString(), new FMultiProfile());
        }

        private void mnuMFProfile_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("New Multi Field Profile " + (tabL.Children.Count).ToString(), new MFProfileControl());
        }

        private void mnuCombinedProfile_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Combined Profile " + (tabL.Children.Count).ToString(), new CombinedProfile());
        }

        private void mnuQueryMatrix_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Query Matrix " + (tabL.Children.Count).ToString(), new QueryMatrix());
        }

        private void mnuScratch_Click(object sender, RoutedEventArgs e)
        {
            // Scratch, Smart Selector (the Selector3 item) and the data viewer all open a
            // Scratch3Control. Only the title and the data viewer's mode differ.
            OpenWindowOrTab("Scratch", new Scratch3Control());
        }

        private void mnuSelector2_Click(object sender, RoutedEventArgs e)
        {
            // Smart Selector 2 is the data set selector (DataSetSelectorControl2).
            mnuDataSetViewer_Click(sender, e);
        }

        private void mnuSelector3_Click(object sender, RoutedEventArgs e)
        {
            // Same control as Scratch, under the Smart Selector title.
            OpenWindowOrTab("Smart Selector", new Scratch3Control());
        }

        private void mnuRecordViewer_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Record Viewer " + (tabL.Children.Count).ToString(), new RecordFormatter());
        }

        private void mnuRecordViewerFunnel_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Record Viewer Funnel " + (tabL.Children.Count).ToString(), new RecordFormatterFunnel());
        }

        private void mnuVenn_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Venn " + (tabL.Children.Count).ToString(), new VennControl());
        }

        private void mnuFunnel_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Funnel " + (tabL.Children.Count).ToString(), new FunnelFormControlEx());
        }

        private void mnuOverlap_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Overlap " + (tabL.Children.Count).ToString(), new OverlapFormControlEx());
        }

        private void mnuAnalyseSegments_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Analyse Segments " + (tabL.Children.Count).ToString(), new AnalyseSegmentsFormControl());
        }

        private void mnuStats_Click(object sender, RoutedEventArgs e)
        {
            // The selected field names the tab and is handed to StatsControl. With no field, null
            // is passed and the tab gets the counted title.
            RField field = SelectedField();
            OpenWindowOrTab("Stats " + (field != null ? field.name : (tabL.Children.Count).ToString()), new StatsControl(field, null), false, null, false);
        }

        private void miStats_Click(object sender, RoutedEventArgs e)
        {
            // The context menu's Stats item runs the same handler, so it uses the right-clicked
            // field.
            mnuStats_Click(sender, e);
        }

        private void mnuMultiStats_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Multi Stats " + (tabL.Children.Count).ToString(), new FMultiFieldStats());
        }

        private void mnuCorrelation_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Correlation " + (tabL.Children.Count).ToString(), new CorrelationControl());
        }

        private void mnuGetDetails_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Details", new GetDetailsControl());
        }

        private void miGetDetails_Click(object sender, RoutedEventArgs e)
        {
            // With a table selected, the details open on it. Otherwise the plain Details control
            // opens.
            RTable t = SelectedTable();
            if (t != null)
                OpenWindowOrTab("Details: " + t.name, new GetDetailsControl(t));
            else
                mnuGetDetails_Click(sender, e);
        }

        private void mnuDataAudit_Click(object sender, RoutedEventArgs e)
        {
            DataAuditControl dac = new DataAuditControl();
            // The audit control is filled with Populate(false) before it is placed in a tab.
            dac.Populate(false);
            OpenWindowOrTab("Audit", dac);
        }

        private void mnuDashBoardm_Click(object sender, RoutedEventArgs e)
        {
            // Dashboard and Dashboard Set both open a DashBoardTilesControl; they differ only in
            // title.
            OpenWindowOrTab("Dashboard " + (tabL.Children.Count).ToString(), new DashBoardTilesControl());
        }

        private void mnuDashBoard_Click(object sender, RoutedEventArgs e)
        {
            // This and the next handler open the same DashBoardExControl and differ only in the
            // constructor arguments, (2, "2x2") here and (5, "3x3") there.
            OpenWindowOrTab("Dashboard " + (tabL.Children.Count).ToString(), new DashBoardExControl(2, "2x2"));
        }

        private void mnuDashBoards_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Dashboard " + (tabL.Children.Count).ToString(), new DashBoardExControl(5, "3x3"));
        }

        private void mnuDashBoardss_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Dashboard Set " + (tabL.Children.Count).ToString(), new DashBoardTilesControl());
        }

        private void mnuConnectedReport_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Connected Report " + (tabL.Children.Count).ToString(), new ConnectedReportControl());
        }

        private void OpenWorkbook_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Workbook", new WorkbookViewer());
        }

        private void OpenSpreadSheet_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Spreadsheet", new DJSpreadsheet());
        }

        private void mnuReporting_MouseEnter(object sender, MouseEventArgs e)
        {
            // The Reporting menu lists the project's saved reports; each entry opens its report.
            mnuReporting.Items.Clear();
            foreach (Report r in Report.reports)
            {
                // Each item carries its report in Tag, and OpenReport_Click opens that report.
                MenuItem mi = MenuHelper.CreateMenu(r.name, OpenReport_Click);
                mi.Tag = r;
                mnuReporting.Items.Add(mi);
            }
        }

        private void mnuReporting_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The report list is fetched only when it is empty and a project is open. The menu is
            // then rebuilt, which ignores the null event arguments it is given.
            if (Report.reports.Count == 0 && UISystem.activeproject != null)
                Report.GetReports();
            mnuReporting_MouseEnter(sender, null);
        }

        private void OpenReport_Click(object sender, RoutedEventArgs e)
        {
            Report.OpenReportInWindowOrTable((sender as MenuItem).Tag as Report);
        }

        private void ManualPanel_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new PanelValueForm(new Report("Manual Panel", ""), false));
        }

        private void CrosstabPanel_Click(object sender, RoutedEventArgs e)
        {
            // Display mode 0 is set before the control is placed in a tab, so it opens already in
            // that mode.
            FProfileControl fpc = new FProfileControl();
            fpc.SetConstructedDisplayMode(0);
            OpenWindowOrTab("Crosstab " + (tabL.Children.Count).ToString(), fpc);
        }

        #endregion

        #region create

        /// <summary>
        /// The field editors are opened, as ObjectEditing opens them, on a creator document; here
        /// it holds only the function and the explorer's selection, so the editor starts a new
        /// field there.
        /// </summary>
        private BsonDocument NewCreator(string method, string function)
        {
            // project is "" when no project is open, so the key is always present in the creator.
            BsonDocument creator = new BsonDocument { { "method", method }, { "project", UISystem.activeproject ?? "" } };
            // A null function leaves the key out; the AddDerivedField and CopyUp creators below
            // pass null.
            if (function != null)
                creator["function"] = function;
            RField f = SelectedField();
            RTable t = SelectedTable();
            // targetTable comes from SelectedTable and p1 is the bare field name. For example,
            // with only field sales.amount picked in the explorer, the creator gets targetTable
            // "sales" and p1 "amount".
            if (t != null)
                creator["targetTable"] = t.name;
            if (f != null)
                creator["p1"] = f.name;
            return creator;
        }

        private void mnuDecode_Click(object sender, RoutedEventArgs e)
        {
            // DInline gets function inlinedecode. WDInline below gets the same creator with
            // wilddecode.
            ShowWindow(new DInline(NewCreator("BuildBakedField", "inlinedecode")));
        }

        /// <summary>
        /// The field menu's Engineering items: the decode or banding editor started on the
        /// selected field, as the audit's Engineering menu starts them.
        /// </summary>
        internal void FieldEngineeringMenuClick(object sender, RoutedEventArgs e)
        {
            RField field = SelectedField();
            // Unlike the creator-based handlers, this needs a field; with none the click does
            // nothing.
            if (field == null)
                return;
            // The clicked item's header picks the editor. Any header other than Decode or Banding
            // opens nothing.
            switch ((sender as MenuItem)?.Header as string)
            {
                case "Decode":
                    DInline decode = new DInline();
                    decode.SetStartup(field);
                    ShowWindow(decode);
                    break;
                case "Banding":
                    AddCustomBanded banded = new AddCustomBanded();
                    // The banding editor starts on the field with an empty first argument, and its
                    // title is the field's extended name.
                    banded.SetStartup("", field);
                    banded.Title = "Banded " + field.GetExtendedName();
                    ShowWindow(banded);
                    break;
            }
        }

        private void mnuWDecode_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new WDInline(NewCreator("BuildBakedField", "wilddecode")));
        }

        private void mnuBanded_Click(object sender, RoutedEventArgs e)
        {
            // Banded and auto-banded share function numberband. They differ only in the auto flag
            // and in which dialog opens.
            BsonDocument creator = NewCreator("BuildBakedField", "numberband");
            creator["auto"] = false;
            ShowWindow(new AddCustomBanded(creator));
        }

        private void mnuAutoBanded_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument creator = NewCreator("BuildBakedField", "numberband");
            creator["auto"] = true;
            ShowWindow(new AddAutoBanded(creator));
        }

        private void mnuExpression_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new AddBakedFieldEx(NewCreator("BuildBakedField", "")));
        }

        private void mnuCoreExpression_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument creator = NewCreator("BuildBakedField", "dmath");
            // p1 is set to "expression", replacing any field name NewCreator put there.
            creator["p1"] = "expression";
            ShowWindow(new AddCoreExpression(creator));
        }

        private void mnuFieldFromValue_Click(object sender, RoutedEventArgs e)
        {
            // A derived field decoded from the values of the selected field.
            BsonDocument creator = NewCreator("AddDerivedField", null);
            // AddDerivedField names its source in table and field, which are set only when a field
            // is selected. The targetTable and p1 from NewCreator stay in the document as well.
            creator["type"] = "decoded";
            RField f = SelectedField();
            if (f != null)
            {
                creator["table"] = f.table.name;
                creator["field"] = f.name;
            }
            ShowWindow(new SDecode(creator));
        }

        private void OpenProgrammedField(string language, bool model)
        {
            // Python and R, plain and model, share one creator with function PyDiscreteProc and
            // add language and model. For example, the R model item sends language "R" and model
            // true, in a tab titled Discrete Model UDF.
            BsonDocument creator = NewCreator("BuildBakedField", "PyDiscreteProc");
            creator["language"] = language;
            creator["model"] = model;
            OpenWindowOrTab(model ? "Discrete Model UDF" : "Discrete UDF", new ProgrammerControl(creator), false, null, false);
        }

        private void mnuDiscreteProcessorPython_Click(object sender, RoutedEventArgs e)
        {
            OpenProgrammedField("python", false);
        }

        private void mnuDiscreteProcessorR_Click(object sender, RoutedEventArgs e)
        {
            OpenProgrammedField("R", false);
        }

        private void mnuDiscreteModelProcessorPython_Click(object sender, RoutedEventArgs e)
        {
            OpenProgrammedField("python", true);
        }

        private void mnuDiscreteModelProcessorR_Click(object sender, RoutedEventArgs e)
        {
            OpenProgrammedField("R", true);
        }

        private void mnuDiscreteProcessorStored_Click(object sender, RoutedEventArgs e)
        {
            // The stored routine dialog gets the same PyDiscreteProc creator, without the language
            // or model keys.
            ShowWindow(new AStoredRoutine(NewCreator("BuildBakedField", "PyDiscreteProc")));
        }

        private void mnuWaterfall_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new WaterfallList(NewCreator("BuildBakedField", "datasetdecode")));
        }

        private void mnuCopyUp_Click(object sender, RoutedEventArgs e)
        {
            // The selected field's table is the source; the table it joins up to is the target.
            BsonDocument creator = NewCreator("CopyUp", null);
            RField f = SelectedField();
            // A field's own table wins over a separately selected table.
            RTable t = f != null ? f.table : SelectedTable();
            // The null check shows this can return null. In that case targetTable, which
            // NewCreator may have set, is replaced with "".
            RTable up = UISystem.GetOnlyPrimaryTableJoinedToThisTable(t);
            // p2 names the source table. Without a field or table it is left unset.
            if (t != null)
                creator["p2"] = t.name;
            creator["targetTable"] = up != null ? up.name : "";
            ShowWindow(new CopyUp(creator));
        }

        private void mnuCopyDown_Click(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            // With a field, the dialog starts on it and on SelectedTable. That is the field's own
            // table unless a context menu or the explorer gives another table.
            if (f != null)
                ShowWindow(new AddCopyDown(f, SelectedTable()));
            else
                ShowWindow(new AddCopyDown());
        }

        private void mnuCreateAggregate_Click(object sender, RoutedEventArgs e)
        {
            RField fld = SelectedField();
            RTable table = fld != null ? fld.table : SelectedTable();
            // Unlike the other creators, this refuses to open without a selection and says why.
            if (table == null)
            {
                MessageDialog.Show("Aggregate", "Select the field or table to aggregate in the explorer first");
                return;
            }
            // The aggregate runs from the chosen table up to its only primary table. That can be
            // null, and it is passed on as it is.
            RTable primaryTable = UISystem.GetOnlyPrimaryTableJoinedToThisTable(table);
            ShowWindow(new AddAggregate(primaryTable, table, fld));
        }

        private void mnuProcessFields_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new AddProcessedColumns(NewCreator("BuildBakedField", "processcolumns")));
        }

        private void mnuProcessAllFunctions_Click(object sender, RoutedEventArgs e)
        {
            mnuProcessFields_Click(sender, e);
        }

        private void mnuCreateRank_Click(object sender, RoutedEventArgs e)
        {
            // AddRank reads p1 as the primary table and p2 as the rank field.
            BsonDocument creator = NewCreator("BuildBakedField", "rank");
            // For example, with field sales.amount selected, p1 "amount" moves to p2 and p1 is
            // removed; targetTable "sales" stays.
            if (creator.Contains("p1"))
            {
                creator["p2"] = creator["p1"];
                creator.Remove("p1");
            }
            ShowWindow(new AddRank(creator));
        }

        /// <summary>
        /// RFM: the setup dialog, then the score fields are built as a job; the tree shows them
        /// once the job hands back its table.
        /// </summary>
        private void mnuRFM_Click(object sender, RoutedEventArgs e)
        {
            // The completion callback ignores its title, table and plot arguments. It only queues
            // a tree rebuild on the dispatcher, so the new fields appear.
            new RFMCoded(UISystem.activeproject).Run(this, Dispatcher, (title, table, plot) => Dispatcher.BeginInvoke(new Action(RefreshTreeAndSets)));
        }

        private void mnuJoins_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new AddJoin());
        }

        private void miCreateKeyTable_Click(object sender, RoutedEventArgs e)
        {
            RTable t = SelectedTable();
            // This needs both a table and a project. The menu's Make Key Table item runs the same
            // handler.
            if (t == null || UISystem.activeproject == null)
                return;
            // The suggested name is key plus the table name, for example keysales for table sales.
            // join true is sent with the request.
            string name = AskName("Make Key Table", "key" + t.name);
            if (name == null)
                return;
            RunRaw("Make Key Table", new BsonDocument { { "method", "CreateKeyTable" }, { "project", UISystem.activeproject }, { "targetTable", t.name }, { "name", name }, { "join", true } }, true);
        }

        private void mnuMakeKeyTable_Click(object sender, RoutedEventArgs e)
        {
            miCreateKeyTable_Click(sender, e);
        }

        private void mnuMakeTimeSeriesTable_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new MakeTimeSeriesTable(SelectedTable()));
        }

        private void mnuEnhance_Click(object sender, RoutedEventArgs e)
        {
            mnuDataEnhancement_Click(sender, e);
        }

        private void mnuImportList_Click(object sender, RoutedEventArgs e)
        {
            miImportList_Click(sender, e);
        }

        private void mnuDataSetCollection_Click(object sender, RoutedEventArgs e)
        {
            ManageTargetDatasets mtd = new ManageTargetDatasets() { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // The dialog starts on a new collection document with an empty targetDataSets array.
            mtd.EditingDataSetCollection(new BsonDocument { { "targetDataSets", new BsonArray() } });
            // Modeless, so sets can be dragged in from the main window; saving follows its close.
            mtd.Closed += (o, a) =>
            {
                // Nothing is saved when the dialog closes unsaved or with no sets. The collection
                // name is asked only after the close.
                if (!mtd.wasSaved || mtd.sets.Count == 0)
                    return;
                string name = AskName("Data Set Collection", "collection");
                if (name == null)
                    return;
                BsonArray sets = new BsonArray();
                // Each set is stored as its name plus its serialized detail. This is the same
                // shape GetDataSetCollections puts in the tree tags.
                foreach (WaterfallSet s in mtd.sets)
                    sets.Add(new BsonDocument { { "name", s.name }, { "dataSet", s.detail.Serialize() } });
                // No overwrite key is sent here; the edit and drop saves send overwrite true. On
                // success, done reloads the collections tree.
                RunRaw("Data Set Collection", new BsonDocument { { "method", "SaveDataSetCollection" }, { "project", UISystem.activeproject }, { "name", name }, { "dataSets", sets } }, false, () => GetDataSetCollections());
            };
            mtd.Show();
        }

        private void menuTestHTMLNotepad_click(object sender, RoutedEventArgs e)
        {
            // The notepad opens empty, as a window owned by main.
            Notepad np = new Notepad("");
            Adopt(np);
            np.Show();
        }

        #endregion

        #region tools

        private void mnuEntityViewer_Click(object sender, RoutedEventArgs e)
        {
            mnuDataViewer_Click(sender, e);
        }

        private void mnuDataSetViewer_Click(object sender, RoutedEventArgs e)
        {
            // The selector is a plain control, so it gets a plain window of its own.
            DataSetSelectorControl2 selector = new DataSetSelectorControl2();
            // The current structure is handed to the selector once, before its window opens.
            selector.SetDatabase(UIStructure.database);
            ShowWindow(new Window() { Title = "Data Sets", Content = selector, Width = 500, Height = 600 });
        }

        private void mnuDataViewer_Click(object sender, RoutedEventArgs e)
        {
            RField field = SelectedField();
            Scratch3Control scc = new Scratch3Control();
            // With a field selected, the viewer starts in data viewer mode on it. Otherwise a
            // plain Scratch3Control opens under the same title.
            if (field != null)
                scc.SetDataViewerMode(field);
            OpenWindowOrTab("Data Viewer", scc, false, null, false);
        }

        private void mnuSearch_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Search", new AdvancedSearchControl());
        }

        private void mnuJobs_Click(object sender, RoutedEventArgs e)
        {
            // The Job window only hides when closed, so once made it is reused. Job.ShowJobs makes
            // it the same way on the first job.
            if (JobWindow == null || !JobWindow.IsLoaded)
            {
                JobWindow = new Job();
                Adopt(JobWindow);
            }
            JobWindow.Show();
            // Show makes a hidden window visible again, and Activate brings it forward.
            JobWindow.Activate();
        }

        private void ImportReport_Click(object sender, RoutedEventArgs e)
        {
            // The user's saved reports, data sets and templates of another project are picked in
            // GetMyStuff and saved again into the active project.
            if (UISystem.activeproject == null)
                return;
            new GetMyStuff() { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
            if (GetMyStuff.returnArray == null || GetMyStuff.returnArray.Count == 0)
                return;
            foreach (BsonValue v in GetMyStuff.returnArray)
            {
                // Each returned item is a request document. A copy is retargeted at the active
                // project so the picked document is not changed.
                BsonDocument request = v.AsBsonDocument.DeepClone().AsBsonDocument;
                request["project"] = UISystem.activeproject;
                new ARaw(request).Execute();
            }
            // The tree, templates and reports are reloaded once, after all the requests.
            RefreshTreeAndSets();
            RefreshTemplates();
            RefreshReports();
        }

        private void ImportCompoundResultSet_Click(object sender, RoutedEventArgs e)
        {
            // A saved result set is loaded from file and shown.
            BTools.LoadFile(out string filename, "Result Files (*.json)|*.json", "*.json");
            if (filename == null || !File.Exists(filename))
                return;
            try
            {
                // A file that is not valid JSON makes BsonDocument.Parse throw. That error is
                // shown as a message.
                Notepad np = new Notepad(BsonDocument.Parse(File.ReadAllText(filename)));
                Adopt(np);
                np.Show();
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Load Results", ex.Message);
            }
        }

        private void PullCompoundResultSet_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject == null)
                return;
            // The compound result set of the active project is pulled, and the whole reply
            // document is shown in a notepad.
            ARaw call = new ARaw(new BsonDocument { { "method", "PullCompoundResultSet" }, { "project", UISystem.activeproject } });
            if (call.Execute().Succeeded())
            {
                Notepad np = new Notepad(call.response);
                Adopt(np);
                np.Show();
            }
        }

        private void mnuAutoTest_Click(object sender, RoutedEventArgs e)
        {
            // ShowWindow owns and centres the test window.
            ShowWindow(new AutoTestWindow());
        }

        private void mnuCampaignOpenFloatingSelector_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Campaigns", new CampaignViewerControl2(false), true);
        }

        #endregion

        #region scripts

        private void mnuNewScript_Click(object sender, RoutedEventArgs e)
        {
            // The script editor is the one global runner; it is shown, or brought forward when it
            // already has a tab or window.
            if (globalScriptRunner == null)
                return;
            // Tabs are searched by reference, left side first then right. The first match is
            // selected and the handler ends.
            for (int i = 0; i < tabL.Children.Count; i++)
                if (tabL.Children[i] == globalScriptRunner)
                {
                    SelectLeftTab(i);
                    return;
                }
            for (int i = 0; i < tabR.Children.Count; i++)
                if (tabR.Children[i] == globalScriptRunner)
                {
                    SelectRightTab(i);
                    return;
                }
            if (globalScriptRunner.Parent == null)
            {
                // A closed editor window lets go of the editor, so that it opens again.
                AnyWindow aw = OpenWindowOrTab("Script Editor", globalScriptRunner) as AnyWindow;
                // The cast gives null when OpenWindowOrTab returns no AnyWindow, and then no close
                // hook is set.
                if (aw != null)
                    aw.Closed += (o, a) => aw.gmain.Children.Remove(globalScriptRunner);
            }
            else if (Window.GetWindow(globalScriptRunner) != null)
                Window.GetWindow(globalScriptRunner).Activate();
        }

        private void mnuOpenScript_Click(object sender, RoutedEventArgs e)
        {
            // Open Script runs the same code as New Script, bringing the one editor forward.
            mnuNewScript_Click(sender, e);
        }

        private void mnuNewScript_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Opening the submenu runs the same code as pressing the menu, with no mouse
            // arguments.
            mnuNewScript_PreviewMouseLeftButtonDown(sender, null);
        }

        private void mnuRunScript_Click(object sender, RoutedEventArgs e)
        {
            BTools.LoadFile(out string filename, "Script Files (*.json)|*.json", "*.json");
            // Only an existing chosen file is read. Its whole text goes to the runner with true as
            // the second argument; plugins pass false.
            if (filename != null && File.Exists(filename))
                OpenInRunner(File.ReadAllText(filename), true);
        }

        private void mnuRunner_Click(object sender, RoutedEventArgs e)
        {
            // The runner starts with no script.
            OpenWindowOrTab("Runner", new RunnerControl(null), false);
        }

        private void mnuScheduler_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new Scheduler());
        }

        private void mnuScriptHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new Threads("Scripts"));
        }

        /// <summary>
        /// The runs kept on this machine: the newest is shown, the view's History menu lists the rest.
        /// </summary>
        private void mnuScriptLocalHistory_Click(object sender, RoutedEventArgs e)
        {
            // The history is loaded once and then kept in allHistory. runs[0] is shown only when
            // it is a document; otherwise the view gets null.
            if (ScriptRunnerControl.allHistory == null)
                ScriptRunnerControl.LoadAllHistory();
            BsonArray runs = ScriptRunnerControl.allHistory;
            OpenWindowOrTab("Local History", new ScriptHistory(true, runs != null && runs.Count > 0 && runs[0].IsBsonDocument ? runs[0].AsBsonDocument : null));
        }

        private void mnuLoadLogs_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new Threads("Load Logs"));
        }

        private void mnuThreads_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new Threads());
        }

        #endregion

        #region admin

        private void mnuProcessTextCommend_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new AIPrompt());
        }

        /// <summary>
        /// Hosts the 6502 terminal: the terminal's text box beside the canvas and image it draws
        /// on, in a tab of its own window.
        /// </summary>
        private void mnuTerminal_Click(object sender, RoutedEventArgs e)
        {
            // Column 0 holds the text box. The canvas and the image share column 1, and the image
            // is added later so it draws above the canvas.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var txt = new TextBox();
            var canvas = new GallaRio.BCommon.Basic.GameCanvas();
            var img = new Image();
            Grid.SetColumn(canvas, 1);
            Grid.SetColumn(img, 1);
            grid.Children.Add(txt);
            grid.Children.Add(canvas);
            grid.Children.Add(img);
            var tab = new TabItem { Header = "Terminal", Content = grid };
            // The terminal is given its text box and the tab that hosts it. Basic is made
            // afterwards, since it is built on the terminal.
            var terminal = new GallaRio.BCommon.BasicTerminal(txt, tab);
            terminal.SetCanvas(canvas, img, grid);
            terminal.basic = new GallaRio.BCommon.Basic.Basic(terminal);
            var tabs = new TabControl();
            tabs.Items.Add(tab);
            var window = new Window { Title = "Terminal", Content = tabs, Width = 1000, Height = 600 };
            // Closing the window also closes the terminal.
            window.Closed += (s, a) => terminal.Close();
            ShowWindow(window);
        }

        private void mnuFlushTemplates_Click(object sender, RoutedEventArgs e)
        {
            // The template list reloads only when the flush succeeds.
            if (new ASystemCommand("flushtemplates", "").Execute().Succeeded())
                RefreshTemplates();
        }

        private void mnuListener_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the Job window, a closed Listener really closes, so IsLoaded turns false and
            // a new one is made. Its constructor adds it to Listener's static list.
            if (listenerWindow == null || !listenerWindow.IsLoaded)
            {
                listenerWindow = new Listener();
                Adopt(listenerWindow);
            }
            listenerWindow.Show();
            listenerWindow.Activate();
        }

        private void mnuUserManagement_Click(object sender, RoutedEventArgs e)
        {
            // GetUsers needs no project. Its reply is shown unformatted in a notepad.
            ARaw call = new ARaw(new BsonDocument { { "method", "GetUsers" } });
            if (call.Execute().Succeeded())
            {
                Notepad np = new Notepad(call.response);
                np.Title = "Users";
                Adopt(np);
                np.Show();
            }
        }

        private void mnuDataManagement_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject == null)
                return;
            RemoteDirectoryEx rd = new RemoteDirectoryEx("", "", "", true) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            rd.ShowDialog();
            List<string> names = new List<string>();
            // GetFileList returns the chosen paths and fills names in step with them; null ends
            // here. For example, two files give two name prompts, and cancelling one prompt skips
            // only that file.
            List<string> files = rd.GetFileList(ref names);
            if (files == null)
                return;
            // Each checked file becomes a table of the open project, as Add Table From File does.
            for (int i = 0; i < files.Count; i++)
            {
                string table = AskName("Table Name", Path.GetFileNameWithoutExtension(names[i]));
                if (table == null)
                    continue;
                ScriptRunnerControl.ScriptEntry step = new ScriptRunnerControl.ScriptEntry(new BsonDocument { { "method", "CreateTableFromFile" }, { "project", UISystem.activeproject }, { "filename", rd.InArea(files[i]) }, { "table", table } });
                if (ScriptRunnerControl.GuessFileLayout(step))
                    RunRaw("Add Table", step.bson, true);
            }
        }

        private void mnuDownload_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new DownloaderEx2());
        }

        private void mnuRefreshMetaData_Click(object sender, RoutedEventArgs e)
        {
            // The metadata is read again before the plugins are reset.
            SystemMetadata.Init();
            ResetPlugins();
        }

        private void menuTestFrom_click(object sender, RoutedEventArgs e)
        {
            ShowWindow(new AutoAttributeSelector());
        }

        private void menuTestSegmentSelector_click(object sender, RoutedEventArgs e)
        {
            // Only the segments tab is selected.
            tiSegmentss.IsSelected = true;
        }

        #endregion

        #region data sets tree

        private void tcTHS_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // The selected explorer tab is shown white, the others light gray, as the
            // constructor sets them.
            foreach (object o in tcTHS.Items)
            {
                TabItem ti = o as TabItem;
                if (ti != null)
                    ti.Background = ti.IsSelected ? whiteBrush : lightGrayBrush;
            }
        }

        private void DatasetsSubtabChanged(object sender, RoutedEventArgs e)
        {
            // The selected subtab's label is white and the other light gray.
            lblDataSets.Background = tiDataSets.IsSelected ? whiteBrush : lightGrayBrush;
            lblCollections.Background = tiCollections.IsSelected ? whiteBrush : lightGrayBrush;
            // Collections are fetched again each time their tab is shown while a project is open.
            if (tiCollections.IsSelected && UISystem.activeproject != null)
                GetDataSetCollections();
        }

        private void lblDataSets_MouseDown(object sender, MouseButtonEventArgs e)
        {
            tiDataSets.IsSelected = true;
        }

        private void lblCollections_MouseDown(object sender, MouseButtonEventArgs e)
        {
            tiCollections.IsSelected = true;
        }

        private void trTargetSets_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Set s = e.NewValue as Set;
            if (s != null)
            {
                // Only a Set updates the description; other items leave the text as it was. For
                // example, set buyers of table sales shows "buyers (sales)".
                txtDescription.Text = s.Name + " (" + s.table + ")";
            }
        }

        private void TrTargetSets_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The item under the mouse is selected first, so the set menu acts on it; a set
            // carries the set menu, anything else falls back to the tree's import menu.
            TreeViewItem item = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                // Selecting the item before its menu opens makes SelectedSet return the item that
                // was right-clicked.
                item.IsSelected = true;
                item.Focus();
            }
        }

        private void TrTargetSets_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // listbox_click_x and listbox_click_y are shared by the three lists. 0 means no
                // start has been recorded, so the first move with the button down records the
                // start point and returns.
                if (listbox_click_x == 0)
                {
                    listbox_click_x = e.GetPosition(trTargetSets).X;
                    listbox_click_y = e.GetPosition(trTargetSets).Y;
                    return;
                }
                double x = e.GetPosition(trTargetSets).X;
                double y = e.GetPosition(trTargetSets).Y;
                // The drag starts only once the pointer is at least MOUSEMOVEDRAGDISTANCE from the
                // start. For example, from (10,10) to (13,14) the distance is 5.
                if (Math.Sqrt(Math.Pow(x - listbox_click_x, 2) + Math.Pow(y - listbox_click_y, 2)) < BTools.MOUSEMOVEDRAGDISTANCE)
                    return;
                Set s = SelectedSet();
                // A move that began on a Thumb, such as a scroll bar, starts no drag. GlobalDrag
                // is filled before DoDragDrop, so drop targets can read the set's table, name and
                // definition from it.
                if (s != null && !(e.OriginalSource is Thumb))
                {
                    GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet(s.table, s.Name, s.definition));
                    BTools.DoDragDrop(trTargetSets, s, DragDropEffects.Copy);
                }
            }
            else
            {
                // Moving with the button up resets the start for the next drag.
                listbox_click_x = 0;
                listbox_click_y = 0;
            }
        }

        private void miEditSet_Click(object sender, RoutedEventArgs e)
        {
            Set s = SelectedSet();
            if (s != null)
                OpenWindowOrTab(s.Name, new Scratch3Control(s.definition, false), false, null, false);
        }

        private void miDeleteSet_Click(object sender, RoutedEventArgs e)
        {
            Set s = SelectedSet();
            if (s == null || UISystem.activeproject == null)
                return;
            if (MessageDialog.Show("", "Delete " + s.Name + "?", "Delete") == MessageBoxResult.OK)
            {
                // A data set is deleted through DeleteFields under the name table.name, for
                // example sales.buyers. The reply is handled in the callback.
                API.DeleteFields(UISystem.activeproject, new List<string> { s.table + "." + s.Name }, (ABase _call) =>
                {
                    if (_call.Succeeded())
                        RefreshTreeAndSets();
                    else
                        MessageDialog.Show("", "Error deleting data set. " + _call.ReportErrors(""));
                });
            }
        }

        private void miRenameSet_Click(object sender, RoutedEventArgs e)
        {
            Set s = SelectedSet();
            if (s == null || UISystem.activeproject == null)
                return;
            string name = AskName("Rename Data Set", s.Name);
            // A cancelled name, or one equal to the old name, sends nothing.
            if (name == null || name == s.Name)
                return;
            RunRaw("Rename Data Set", new BsonDocument { { "method", "RenameDataSet" }, { "project", UISystem.activeproject }, { "table", s.table }, { "name", s.Name }, { "newName", name } }, true);
        }

        private void miImportList_Click(object sender, RoutedEventArgs e)
        {
            // A list of values, one a line, becomes a data set on the selected field.
            RField f = SelectedField();
            if (UISystem.activeproject == null)
                return;
            // The list is matched against the selected field's values, so it is refused without
            // one.
            if (f == null)
            {
                MessageDialog.Show("Import List", "Select the field the list holds values of");
                return;
            }
            BTools.LoadFile(out string filename, "Text Files (*.txt;*.csv)|*.txt;*.csv", "*.txt");
            if (filename == null || !File.Exists(filename))
                return;
            string name = AskName("Import List", Path.GetFileNameWithoutExtension(filename));
            if (name == null)
                return;
            TargetSet ts = new TargetSet();
            foreach (string line in File.ReadAllLines(filename))
            {
                // Each non-blank line, trimmed, becomes an "or" row of field = value, so the set
                // matches records equal to any line. For example, the lines "A", "" and " B" give
                // two rows: A or B.
                if (line.Trim() != "")
                    ts.AddFieldRow("or", FieldEntry.Create(f.GetExtendedName()), "=", line.Trim());
            }
            ts.setName = name;
            // The set is saved on the field's table under the name given, and the tree is rebuilt
            // on success.
            RunRaw("Import List", new BsonDocument { { "method", "SaveDataSet" }, { "project", UISystem.activeproject }, { "table", f.table.name }, { "name", name }, { "dataSet", ts.Serialize() } }, true);
        }

        private void miSaveAsField_Click(object sender, RoutedEventArgs e)
        {
            Set s = SelectedSet();
            if (s == null || UISystem.activeproject == null)
                return;
            string name = AskName("Save As Field", s.Name);
            if (name == null)
                return;
            // The set's stored definition is saved as a field on its table, with overwrite false.
            RunRaw("Save As Field", new BsonDocument { { "method", "SaveDataSetAsField" }, { "project", UISystem.activeproject }, { "targetTable", s.table }, { "name", name }, { "dataSet", s.definition }, { "overwrite", false } }, true);
        }

        private void dsSearch_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Auto height shows the search row. Closing it sets the height back to 0 and clears
            // the filter first.
            rdSearch.Height = GridLength.Auto;
            txtdstreeSearch.Focus();
        }

        private void dsSearchclose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            txtdstreeSearch.Text = "";
            FilterTree(trTargetSets, "");
            rdSearch.Height = new GridLength(0);
        }

        private void dsSearchLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FilterTree(trTargetSets, txtdstreeSearch.Text);
        }

        private void dstreeSearchChanged(object sender, KeyEventArgs e)
        {
            // Escape closes the search. Any other key filters by the text so far, and a null event
            // is treated the same way.
            if (e != null && e.Key == Key.Escape)
                dsSearchclose_MouseDown(sender, null);
            else
                FilterTree(trTargetSets, txtdstreeSearch.Text);
        }

        /// <summary>
        /// Shows only the leaves whose header contains the text (case ignored) and the nodes that
        /// hold them; an empty text shows everything.
        /// </summary>
        private static bool FilterTree(ItemsControl parent, string text)
        {
            bool any = false;
            foreach (object o in parent.Items)
            {
                TreeViewItem tvi = o as TreeViewItem;
                // Items that are not TreeViewItem are skipped, and their visibility is left as it
                // is.
                if (tvi == null)
                    continue;
                bool show;
                // Only leaves are matched. A node is shown when any descendant matches, whatever
                // its own header says. For example, "sal" shows leaf Sales and its parent
                // Customers, expanded. A node whose header matches but has no matching child is
                // collapsed.
                if (tvi.Items.Count > 0)
                {
                    show = FilterTree(tvi, text);
                    // Nodes with matches are expanded. An empty text leaves their expanded state
                    // alone.
                    if (text != "" && show)
                        tvi.IsExpanded = true;
                }
                else
                {
                    show = text == "" || (tvi.Header != null && tvi.Header.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                tvi.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                // any tells the caller whether this level showed anything, which decides the
                // parent's visibility.
                any |= show;
            }
            return any;
        }

        #endregion

        #region collections tree

        private void trCollections_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem tvi = e.NewValue as TreeViewItem;
            // Collection nodes carry their document in Tag. The leaves made in
            // GetDataSetCollections get no tag, so selecting one leaves the text unchanged.
            if (tvi != null && tvi.Tag is BsonDocument)
                txtDescription.Text = BMongoTools.GetString(tvi.Tag as BsonDocument, "name");
        }

        private void TrCollections_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem item = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item == null || !(item.Tag is BsonDocument))
                return;
            item.IsSelected = true;
            item.Focus();
            // The menu is built once and reused. Edit is enabled on each click according to
            // Login.AllowsDatasetEditing.
            if (collectionMenu == null)
            {
                collectionMenu = new ContextMenu();
                collectionMenuItem = MenuHelper.CreateMenu("Edit", EditCollection_Click);
                collectionMenu.Items.Add(collectionMenuItem);
                collectionMenu.Items.Add(MenuHelper.CreateMenu("Translate", TranslateCollection_Click));
                Login.Scale(collectionMenu);
            }
            collectionMenuItem.IsEnabled = Login.AllowsDatasetEditing();
            collectionMenu.PlacementTarget = item;
            collectionMenu.IsOpen = true;
            // Marking the event handled ends its routing here.
            e.Handled = true;
        }

        private BsonDocument SelectedCollection()
        {
            TreeViewItem tvi = trCollections.SelectedItem as TreeViewItem;
            // Only a node with a document in Tag counts, so a selected leaf gives null.
            return tvi == null ? null : tvi.Tag as BsonDocument;
        }

        private void EditCollection_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument collection = SelectedCollection();
            if (collection == null)
                return;
            ManageTargetDatasets mtd = new ManageTargetDatasets() { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // The dialog reads the sets from the collection's dataSets key. When it returns false,
            // no window opens.
            if (mtd.EditingDataSetCollection(collection, "dataSets"))
            {
                mtd.Closed += (o, a) =>
                {
                    if (!mtd.wasSaved)
                        return;
                    BsonArray sets = new BsonArray();
                    foreach (WaterfallSet s in mtd.sets)
                        sets.Add(new BsonDocument { { "name", s.name }, { "dataSet", s.detail.Serialize() } });
                    // The collection is saved under its own name with overwrite true, replacing
                    // the stored one. The tree is then reloaded.
                    RunRaw("Data Set Collection", new BsonDocument { { "method", "SaveDataSetCollection" }, { "project", UISystem.activeproject }, { "name", BMongoTools.GetString(collection, "name") }, { "dataSets", sets }, { "overwrite", true } }, false, () => GetDataSetCollections());
                };
                mtd.Show();
            }
        }

        private void TranslateCollection_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument collection = SelectedCollection();
            if (collection != null)
                new TranslateDialog(BMongoTools.GetString(collection, "name")) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
        }

        private void TrCollections_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (listbox_click_x == 0)
                {
                    listbox_click_x = e.GetPosition(trCollections).X;
                    listbox_click_y = e.GetPosition(trCollections).Y;
                    return;
                }
                double x = e.GetPosition(trCollections).X;
                double y = e.GetPosition(trCollections).Y;
                // Same drag rule and shared start point as the data sets tree. A collection drags
                // as its whole tag document.
                if (Math.Sqrt(Math.Pow(x - listbox_click_x, 2) + Math.Pow(y - listbox_click_y, 2)) < BTools.MOUSEMOVEDRAGDISTANCE)
                    return;
                BsonDocument collection = SelectedCollection();
                if (collection != null && !(e.OriginalSource is Thumb))
                {
                    GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetCollection(collection));
                    BTools.DoDragDrop(trCollections, collection, DragDropEffects.Copy);
                }
            }
            else
            {
                listbox_click_x = 0;
                listbox_click_y = 0;
            }
        }

        private void trCollections_Drop(object sender, DragEventArgs e)
        {
            // A data set dropped on a collection, or on one of its entries, is added to it.
            TreeViewItem item = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);
            // A leaf has no document in Tag, so its parent collection node is used instead.
            if (item != null && !(item.Tag is BsonDocument))
                item = ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem;
            BsonDocument collection = item == null ? null : item.Tag as BsonDocument;
            if (collection == null || !GlobalDrag.IsTargetSet())
                return;
            GlobalDrag.DraggedTargetSet dts = GlobalDrag.AsTargetSet();
            // AsTargetSet gives the name and GrabTargetSet the definition. The drop needs both, so
            // either being null ends it.
            BsonDocument set = GlobalDrag.GrabTargetSet();
            if (dts == null || set == null)
                return;
            // The new entry is added to the tag's own array. The node's document holds it before
            // the save, and the tree is rebuilt from the server afterwards.
            BsonArray sets = collection.Contains("dataSets") ? collection["dataSets"].AsBsonArray : new BsonArray();
            sets.Add(new BsonDocument { { "name", dts.Name }, { "dataSet", set } });
            RunRaw("Data Set Collection", new BsonDocument { { "method", "SaveDataSetCollection" }, { "project", UISystem.activeproject }, { "name", BMongoTools.GetString(collection, "name") }, { "dataSets", sets }, { "overwrite", true } }, false, () => GetDataSetCollections());
        }

        private void dscolSearch_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The collections search works like the data sets search, with its own row and text
            // box.
            rdSearchcol.Height = GridLength.Auto;
            txtdscoltreeSearch.Focus();
        }

        private void dscolSearchclose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            txtdscoltreeSearch.Text = "";
            FilterTree(trCollections, "");
            rdSearchcol.Height = new GridLength(0);
        }

        private void dscolSearchLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FilterTree(trCollections, txtdscoltreeSearch.Text);
        }

        private void dscoltreeSearchChanged(object sender, KeyEventArgs e)
        {
            if (e != null && e.Key == Key.Escape)
                dscolSearchclose_MouseDown(sender, null);
            else
                FilterTree(trCollections, txtdscoltreeSearch.Text);
        }

        #endregion

        #region templates

        private void lstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int i = lstTemplates.SelectedIndex;
            // fieldlist runs in step with the list's items, as RefreshTemplates fills them. The
            // index picks the template's fields, shown one table.field per line.
            if (i >= 0 && i < fieldlist.Count)
                txtDescription.Text = string.Join("\r\n", fieldlist[i]);
        }

        private void LstTemplates_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the empty part of the list clears the selection.
            if (VisualUpwardSearch<ListBoxItem>(e.OriginalSource as DependencyObject) == null)
                lstTemplates.SelectedItem = null;
        }

        private void LstTemplates_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right click on an item selects it and gives the full template menu. A click on
            // empty space gives the create-only menu. Both menus come from the window's resources.
            ListBoxItem item = VisualUpwardSearch<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                item.IsSelected = true;
                lstTemplates.ContextMenu = FindResource("cmTemplatePopup") as ContextMenu;
            }
            else
            {
                lstTemplates.ContextMenu = FindResource("cmTemplateCreateOnlyPopup") as ContextMenu;
            }
            Login.Scale(lstTemplates.ContextMenu);
        }

        private void LstTemplates_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Same drag start and distance rule as the trees, with the same shared start
                // point.
                if (listbox_click_x == 0)
                {
                    listbox_click_x = e.GetPosition(lstTemplates).X;
                    listbox_click_y = e.GetPosition(lstTemplates).Y;
                    return;
                }
                double x = e.GetPosition(lstTemplates).X;
                double y = e.GetPosition(lstTemplates).Y;
                if (Math.Sqrt(Math.Pow(x - listbox_click_x, 2) + Math.Pow(y - listbox_click_y, 2)) < BTools.MOUSEMOVEDRAGDISTANCE)
                    return;
                string t = SelectedTemplate();
                if (t != null && !(e.OriginalSource is Thumb))
                {
                    // A template drags as the list of its fields.
                    GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedFieldList(GetTemplateFields(t)));
                    BTools.DoDragDrop(lstTemplates, t, DragDropEffects.Copy);
                }
            }
            else
            {
                listbox_click_x = 0;
                listbox_click_y = 0;
            }
        }

        private void miViewTemplate_Cick(object sender, RoutedEventArgs e)
        {
            TemplateDataView();
        }

        private void MiEditTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Edit and Delete both need a template selected.
            if ((lstTemplates.Items.Count > 0) && (lstTemplates.SelectedItems.Count > 0))
                EditTemplate();
        }

        private void MiCreateTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Creating a template, from the list or from a file, needs an open project.
            if (UISystem.activeproject != null)
                CreateTemplate();
        }

        private void MiCreateTemplateFromFile_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject != null)
                CreateTemplateFromExcelFile();
        }

        private void MiDeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            if ((lstTemplates.Items.Count > 0) && (lstTemplates.SelectedItems.Count > 0))
                DeleteTemplate();
        }

        private void CopyFromTemplate(string method)
        {
            string t = SelectedTemplate();
            // The template's fields are copied up or down into the selected table. method names
            // both the job and the request, and overwrite false is sent.
            RTable target = SelectedTable();
            if (t == null || UISystem.activeproject == null)
                return;
            if (target == null)
            {
                MessageDialog.Show("", "Select the target table in the explorer first");
                return;
            }
            RunRaw(method, new BsonDocument { { "method", method }, { "project", UISystem.activeproject }, { "template", t }, { "targetTable", target.name }, { "overwrite", false } }, true);
        }

        private void miCopyUpTemplate_Click(object sender, RoutedEventArgs e)
        {
            CopyFromTemplate("CopyUpFromTemplate");
        }

        private void miCopyDownTemplate_Click(object sender, RoutedEventArgs e)
        {
            CopyFromTemplate("CopyDownFromTemplate");
        }

        private void miTranslateTemplate_Click(object sender, RoutedEventArgs e)
        {
            string t = SelectedTemplate();
            if (t == null)
                return;
            List<string> fields = GetTemplateFields(t);
            // The table is the part of the template's first field before its first dot. For
            // example, sales.amount gives sales, and a template with no fields gives "".
            string table = fields.Count > 0 ? fields[0].Split('.')[0] : "";
            new TranslateDialog(t, table) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
        }

        private void miSaveTemplateToFile_Click(object sender, RoutedEventArgs e)
        {
            string t = SelectedTemplate();
            if (t == null)
                return;
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog() { FileName = t, DefaultExt = ".txt", Filter = "Text Files (*.txt)|*.txt" };
            if (dlg.ShowDialog() == true)
            {
                // The fields are written one per line, for example sales.amount. The file name
                // defaults to the template name.
                File.WriteAllLines(dlg.FileName, GetTemplateFields(t));
            }
        }

        #endregion

        #region drops and popups

        private void Rectangle_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With no cmRectPopup, the event is left for others to handle.
            if (cmRectPopup != null)
            {
                cmRectPopup.PlacementTarget = sender as UIElement;
                cmRectPopup.IsOpen = true;
                e.Handled = true;
            }
        }

        private void Rectangle_DragOver(object sender, DragEventArgs e)
        {
            // Only fields, tables, data sets and reports may be dropped on the empty area.
            e.Effects = (GlobalDrag.IsField() || GlobalDrag.IsTable() || GlobalDrag.IsTargetSet() || GlobalDrag.IsReport()) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Rectangle_Drop(object sender, DragEventArgs e)
        {
            // What is dropped on the empty area is offered in the drop menu; a report opens at once.
            if (GlobalDrag.IsReport())
            {
                Report.OpenReportInWindowOrTable((GlobalDrag.GetDraggedObject() as GlobalDrag.DraggedReport).report);
                return;
            }
            // The dragged object is kept so that the drop menu's items, through DroppedField, can
            // read it after the menu opens.
            cmMainDropPopObject = GlobalDrag.GetDraggedObject();
            // The menu opens when a dragged object exists or a target set can be taken from the
            // drag, and only if the menu exists.
            if ((cmMainDropPopObject != null || GlobalDrag.SupportsTargetSet()) && cmMainDropPop != null)
            {
                cmMainDropPop.PlacementTarget = sender as UIElement;
                cmMainDropPop.IsOpen = true;
            }
        }

        private RField DroppedField()
        {
            GlobalDrag.DraggedField df = cmMainDropPopObject as GlobalDrag.DraggedField;
            // Only a dragged field gives a field. A table or data set gives null, and the items
            // fall back to their plain forms.
            return df == null ? null : df.FieldObject;
        }

        private void dropProfile_Click(object sender, RoutedEventArgs e)
        {
            RField f = DroppedField();
            // Without a dropped field, the plain profile handler runs.
            if (f != null)
                OpenWindowOrTab("Profile " + f.name, new FProfileControl(f, null), false, null, false);
            else
                mnuProfile_Click(sender, e);
        }

        private void dropIProfile_Click(object sender, RoutedEventArgs e)
        {
            RField f = DroppedField();
            IProfileControl ipc = new IProfileControl();
            if (f != null)
                ipc.AddConstructedDimension(f.GetExtendedName());
            OpenWindowOrTab("Index Profile " + (f != null ? f.name : (tabL.Children.Count).ToString()), ipc);
        }

        private void dropDataSet_Click(object sender, RoutedEventArgs e)
        {
            // The set is taken from GlobalDrag when the item is clicked, not at the moment of the
            // drop.
            BsonDocument set = GlobalDrag.GrabTargetSet();
            if (set != null)
                OpenWindowOrTab("Scratch", new Scratch3Control(set, false), false, null, false);
        }

        private void dropView_Click(object sender, RoutedEventArgs e)
        {
            RField f = DroppedField();
            Scratch3Control scc = new Scratch3Control();
            if (f != null)
                scc.SetDataViewerMode(f);
            OpenWindowOrTab("Scratch", scc, false, null, false);
        }

        private void toolbar_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click point is kept in toolbar_click_x and toolbar_click_y. The menu opens only
            // when the right click lands on a DataSetTool.
            toolbar_click_x = e.GetPosition(toolbar).X;
            toolbar_click_y = e.GetPosition(toolbar).Y;
            selectedDataSetTool = VisualUpwardSearch<DataSetTool>(e.OriginalSource as DependencyObject);
            if (selectedDataSetTool == null)
                return;
            // A data set tool's menu: resolve it to another table, or remove it.
            if (toolbarContextMenu == null)
            {
                toolbarContextMenu = new ContextMenu();
                mnChangeResolveLevel = MenuHelper.CreateMenu("Resolve To");
                toolbarContextMenu.Items.Add(mnChangeResolveLevel);
                toolbarContextMenu.Items.Add(MenuHelper.CreateMenu("Delete", DeleteDataSetTool));
                Login.Scale(toolbarContextMenu);
            }
            // The Resolve To list is rebuilt each time from the current tables, and each item
            // carries its table in Tag.
            mnChangeResolveLevel.Items.Clear();
            if (UIStructure.database != null)
                foreach (RTable t in UIStructure.database.GetSortedTables(false))
                    mnChangeResolveLevel.Items.Add(MenuHelper.CreateMenu(t.name, ResolveDataSetTool, t));
            toolbarContextMenu.PlacementTarget = selectedDataSetTool;
            toolbarContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void ResolveDataSetTool(object sender, RoutedEventArgs e)
        {
            // The tool the menu was opened on is resolved to the table of the clicked item.
            if (selectedDataSetTool != null)
                selectedDataSetTool.ResolveTo((sender as MenuItem).Tag as RTable);
        }

        private void DeleteDataSetTool(object sender, RoutedEventArgs e)
        {
            if (selectedDataSetTool != null)
                toolbar.Items.Remove(selectedDataSetTool);
            // The tool is removed and forgotten, so a later menu click cannot act on it.
            selectedDataSetTool = null;
        }

        private void toolbar_Drop(object sender, DragEventArgs e)
        {
            // A data set dropped on the toolbar becomes a data set tool there.
            if (GlobalDrag.SupportsTargetSet())
            {
                BsonDocument set = GlobalDrag.GrabTargetSet();
                if (set != null)
                {
                    DataSetTool dst = new DataSetTool();
                    // The tool is named from the set's setName key and holds a TargetSet built
                    // from the dropped document.
                    dst.Set(toolbar, BMongoTools.GetString(set, "setName"), new TargetSet(set));
                    toolbar.Items.Add(dst);
                }
            }
        }

        private void tabBarL_Drop(object sender, DragEventArgs e)
        {
            // A tab dragged from the right bar moves to the left.
            TabItemTool ti = e.Data.GetData(typeof(TabItemTool)) as TabItemTool;
            if (ti != null && tabBarR.Items.Contains(ti))
            {
                // The index is found before anything is removed. Bar items and contents run in
                // step, so both are removed at that same index.
                int index = FindRightSelectedIndex(ti);
                IFormControl control = tabR.Children[index] as IFormControl;
                string label = ti.GetLabel();
                // Closing detaches the control from the right side so it can be placed on the left.
                tabBarR.Items.RemoveAt(index);
                tabR.Children.RemoveAt(index);
                // A right side left empty is closed through the Close All handler.
                if (tabBarR.Items.Count == 0)
                    CloseAllRightTab(null, null);
                // droppedOnLeft is set so OpenWindowOrTab places the control on the left.
                droppedOnLeft = true;
                OpenWindowOrTab(label, control);
            }
        }

        private void tabBarR_Drop(object sender, DragEventArgs e)
        {
            TabItemTool ti = e.Data.GetData(typeof(TabItemTool)) as TabItemTool;
            if (ti != null && tabBarL.Items.Contains(ti))
            {
                // SplitLeftTab works on leftSelectedTab, so the dragged tab is made the selected
                // one first.
                leftSelectedTab = ti;
                SplitLeftTab(null, null);
                // New tools open on the right once a tab has moved there.
                droppedOnLeft = tabBarR.Items.Count == 0;
            }
        }

        #endregion

        #region owned windows, tree and list reloads, project close

        internal static void Adopt(Window w)
        {
            // null, main itself, and calls made before main exists are ignored.
            if (main != null && w != null && w != main)
            {
                try
                {
                    // Setting Owner throws when main has not been shown yet. The exception is
                    // caught and the window simply stays unowned.
                    w.Owner = main;
                }
                catch { }
            }
        }

        internal static void SetFocus()
        {
            if (main != null)
                main.Activate();
        }

        internal static bool NoTabs()
        {
            // This is also true when there is no main window.
            return main == null || (main.tabBarL.Items.Count == 0 && main.tabBarR.Items.Count == 0);
        }

        internal static void OpenReport(Report report)
        {
            Report.OpenReportInWindowOrTable(report);
        }

        /// <summary>
        /// Reloads the structure, the explorer and the data sets tree of the active project.
        /// </summary>
        public static void RefreshTreeAndSets()
        {
            if (main != null)
                main.Dispatcher.BeginInvoke(new Action(() => main.RebuildTreeAndSets()));
        }

        private void RebuildTreeAndSets()
        {
            // The structure is reloaded first, because the explorer and the set tree both read
            // UIStructure.database.
            UIStructure.RefreshStructure();
            fieldSelectorControl.SetDatabase(UIStructure.database);

            // The old table nodes are kept so the rebuilt ones keep their expanded state.
            olduserNodes = userNodes;
            userNodes = new List<TreeViewItem>();
            // The stored sets are cleared with the tree, so NavagetToDataset searches only what
            // this rebuild loads.
            storedTargesets.Clear();
            trTargetSets.Items.Clear();
            if (UISystem.activeproject != null && UIStructure.database != null)
            {
                AGetDataSets call = new AGetDataSets(UISystem.activeproject);
                if (call.Execute().Succeeded())
                {
                    foreach (BsonDocument d in call.dataSets)
                    {
                        List<string> template = new List<string>();
                        if (d.Contains("template") && d["template"].IsBsonArray)
                            foreach (BsonValue v in d["template"].AsBsonArray)
                                template.Add(v.ToString());
                        // Missing keys fall back to defaults: strings through GetString, flags to
                        // 0, dataSet to null when it is absent or not a document, and template to
                        // an empty list.
                        storedTargesets.Add(new Set(BMongoTools.GetString(d, "table"), BMongoTools.GetString(d, "name"), BMongoTools.GetString(d, "user"),
                            d.Contains("dataSet") && d["dataSet"].IsBsonDocument ? d["dataSet"].AsBsonDocument : null,
                            BMongoTools.GetIntegerOrDefault(d, "flags", 0), BMongoTools.GetString(d, "package"), template));
                    }
                }
            }
            foreach (TreeViewItem tvi in userNodes)
                trTargetSets.Items.Add(tvi);
            // The project name and the menu states follow activeproject on every rebuild.
            txtProjectName.Text = UISystem.activeproject ?? "";
            EnableMenuItems(UISystem.activeproject != null);
            // Collections are fetched only while their tab is shown. DatasetsSubtabChanged fetches
            // them when it is opened.
            if (tiCollections.IsSelected)
                GetDataSetCollections();
        }

        /// <summary>
        /// Fills the collections tree (each collection with its data sets) and returns the
        /// collection names.
        /// </summary>
        internal static List<string> GetDataSetCollections()
        {
            List<string> names = new List<string>();
            // An empty list is returned without a main window or a project, or when the request
            // fails. The tree is cleared only on success, so a failure leaves the old nodes.
            if (main == null || UISystem.activeproject == null)
                return names;
            AGetDataSetCollections q = new AGetDataSetCollections(UISystem.activeproject);
            if (q.Execute().Succeeded())
            {
                main.trCollections.Items.Clear();
                foreach (AGetDataSetCollections.DatasetCollection collection in q.GetDataSetCollections())
                {
                    names.Add(collection.name);
                    // The tag holds the collection in the form its drag and its save use.
                    BsonArray sets = new BsonArray();
                    TreeViewItem node = BTools.DJTreeviewItem();
                    node.Header = collection.name;
                    foreach (var entry in collection.entries)
                    {
                        sets.Add(new BsonDocument { { "name", entry.name }, { "dataSet", entry.dataSet } });
                        TreeViewItem leaf = BTools.DJTreeviewItem();
                        leaf.Header = entry.name;
                        node.Items.Add(leaf);
                    }
                    // For example, collection q1 with sets a and b gets tag {name: q1, dataSets:
                    // [{name: a, dataSet: …}, {name: b, dataSet: …}]} and two untagged leaves.
                    node.Tag = new BsonDocument { { "name", collection.name }, { "dataSets", sets } };
                    main.trCollections.Items.Add(node);
                }
            }
            return names;
        }

        /// <summary>
        /// Reloads the template list; the fields of template i are fieldlist[i].
        /// </summary>
        public static void RefreshTemplates()
        {
            if (main == null)
                return;
            // The list is cleared at once and again when the reply lands. Two refreshes in flight
            // each clear before filling, so names are not doubled.
            main.lstTemplates.Items.Clear();
            fieldlist.Clear();
            if (UISystem.activeproject == null)
                return;
            // GetTemplates answers through this callback, and the list is filled through main's
            // dispatcher.
            API.GetTemplates(UISystem.activeproject, delegate (ABase _call)
            {
                AGetTemplates call = (AGetTemplates)_call;
                if (call.Succeeded())
                {
                    main.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        main.lstTemplates.Items.Clear();
                        fieldlist.Clear();
                        // The reply's "fields" runs parallel to its template names, one array
                        // of "table.field" names each.
                        BsonArray fields = call.response != null && call.response.Contains("fields") && call.response["fields"].IsBsonArray ? call.response["fields"].AsBsonArray : new BsonArray();
                        // For example, names [t1, t2] with fields [[s.a], [s.b, s.c]] give
                        // fieldlist [[s.a], [s.b, s.c]]. A name with no matching fields entry gets
                        // an empty list, which keeps the two lists aligned.
                        for (int i = 0; i < call.names.Count; i++)
                        {
                            List<string> f = new List<string>();
                            if (i < fields.Count && fields[i].IsBsonArray)
                                foreach (BsonValue v in fields[i].AsBsonArray)
                                    f.Add(v.ToString());
                            main.lstTemplates.Items.Add(call.names[i]);
                            fieldlist.Add(f);
                        }
                        // Other receivers are told only once the list and fieldlist agree.
                        BroadcastSystemMessage(ISystemMessageReceiver.MessageType.TEMPLATES_CHANGED, call);
                    }));
                }
            });
        }

        /// <summary>
        /// Reloads the report list, and the project's standardized reports that the workbook
        /// takes dynamic reports by.
        /// </summary>
        public static void RefreshReports()
        {
            if (main != null)
                main.reportControl.Refresh();
            // A failed request keeps the previous dynamicReportCollection, which
            // GetDynamicReportCollectionEntries reads.
            new AGetCollection(UISystem.activeproject, "CUSTOMREPORTS").ExecuteOnThread((call) =>
            {
                if (call.Succeeded())
                    dynamicReportCollection = (AGetCollection)call;
            });
        }

        private void RefreshModels()
        {
            modelControl.Refresh();
        }

        private void CreateTemplate()
        {
            // A template is created from the field, or the table's fields, picked in the explorer.
            List<string> seed = new List<string>();
            RField f = SelectedField();
            RTable tbl = SelectedTable();
            // The seed is the field alone, else every field of the table, else nothing.
            if (f != null)
                seed.Add(f.GetExtendedName());
            else if (tbl != null)
                foreach (RField tf in tbl.GetSortedFields())
                    seed.Add(tf.GetExtendedName());
            EditTemplate et = new EditTemplate(seed) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            et.Title = "Create Template";
            et.ShowDialog();
            // Ticked "Save as new template", the dialog has asked the name and saved it itself.
            if (et.cancelled || et.chkSaveNewTemplate.IsChecked == true)
                return;
            // The name dialog translates spaces and hides its save-as-field box. The name is read
            // from txtName, not from NameDialog.fileName.
            NameDialog dialog = new NameDialog((string)null);
            dialog.SetTranslateSpaces();
            dialog.Title = "Save Template";
            dialog.lblName.Content = "Template Name:";
            dialog.Owner = this;
            dialog.cbSaveAsField.Visibility = Visibility.Hidden;
            dialog.ShowDialog();
            if (!NameDialog.cancelled)
                SaveTemplate(dialog.txtName.Text.Trim(), et.fields);
        }

        /// <summary>
        /// Saves the fields as the named template, overwriting one of that name, and reloads the list.
        /// </summary>
        private static void SaveTemplate(string name, List<string> fields)
        {
            // The list reloads only after the server confirms. On failure, ReportErrors is shown
            // in a message.
            API.AddTemplate(UISystem.activeproject, name, fields, true, delegate (ABase _call)
            {
                AAddTemplate call = _call as AAddTemplate;
                if (call.Succeeded())
                    RefreshTemplates();
                else
                    MessageDialog.Show("", call.ReportErrors(""));
            });
        }

        private void EditTemplate()
        {
            string t = SelectedTemplate();
            if (t == null)
                return;
            // The dialog gets a copy of the fields, so its edits do not touch fieldlist until they
            // are saved and the list is reloaded.
            EditTemplate et = new EditTemplate(new List<string>(GetTemplateFields(t))) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            et.Title = "Edit Template: " + t;
            et.ShowDialog();
            // The template is saved back under the same name. With save-as-new ticked, the dialog
            // has already saved it, as in CreateTemplate.
            if (!et.cancelled && et.chkSaveNewTemplate.IsChecked != true)
                SaveTemplate(t, et.fields);
        }

        private void DeleteTemplate()
        {
            string t = SelectedTemplate();
            if (t == null || UISystem.activeproject == null)
                return;
            if (MessageDialog.Show("", "Delete template " + t + "?", "Delete") == MessageBoxResult.OK)
                RunRaw("Delete Template", new BsonDocument { { "method", "DeleteTemplate" }, { "project", UISystem.activeproject }, { "name", t } }, false, RefreshTemplates);
        }

        /// <summary>
        /// Shows the fields of the selected template, one a row with its table.
        /// </summary>
        private void TemplateDataView()
        {
            string t = SelectedTemplate();
            if (t == null)
                return;
            System.Data.DataTable dt = new System.Data.DataTable();
            dt.Columns.Add("Table");
            dt.Columns.Add("Field");
            foreach (string f in GetTemplateFields(t))
            {
                // Each name is split at its first dot. For example, sales.amount gives Table sales
                // and Field amount, a.b.c gives a and b.c, and a name without a dot goes whole
                // into Field.
                int dot = f.IndexOf('.');
                dt.Rows.Add(dot == -1 ? "" : f.Substring(0, dot), dot == -1 ? f : f.Substring(dot + 1));
            }
            ShowWindow(new AutoGridPad(dt, "Template: " + t));
        }

        private void ClearProjectState()
        {
            // Every project-bound state is cleared in one place for both close paths; the server
            // is not contacted here.
            UISystem.activeproject = null;
            UISystem.homeReport = null;
            // The instance id and lock code are set to empty rather than null, which the lock
            // handlers treat as holding no lock.
            UISystem.currentInstanceId = "";
            UISystem.projectLockCode = "";
            UIStructure.Close();
            Report.Clear();
            ResetExplorer();
            trTargetSets.Items.Clear();
            trCollections.Items.Clear();
            txtProjectName.Text = "";
            EnableMenuItems(false);
            UpdateTitle();
        }

        private void CloseProject()
        {
            if (UISystem.activeproject != null)
            {
                ACloseProject call = new ACloseProject(UISystem.activeproject);
                // The local state is cleared whatever the close request returns.
                call.Execute();
            }
            ClearProjectState();
        }

        /// <summary>
        /// The server closed the project: the screen is cleared without asking it again.
        /// </summary>
        internal static void ResetUIForClosedProject()
        {
            if (main != null)
                main.Dispatcher.BeginInvoke(new Action(() =>
                {
                    main.ResetScreen();
                    main.ClearProjectState();
                }));
        }

        private void ResetScreen()
        {
            ResetWindowsAndTabs();
            // Passing null to ShowPropertiesOf clears the right panel's context.
            ShowPropertiesOf(null);
        }

        internal void EnableMenuItems(bool projectOpen)
        {
            // These elements are enabled or disabled together. An element that must follow the
            // project state has to be in this list.
            foreach (UIElement element in new UIElement[] { mnuAnalyse, mnuCreate, mnuReporting, mnuModelling, mnuCloseProject, mnuLocks,
                mnuOrderTables, mnuShowHideTables, mnuAddTableFromFile, btnCloseProject, btnGetDetails, btnVenn, btnDataViewer,
                btnScratchPad, btnImportDataSet })
            {
                element.IsEnabled = projectOpen;
            }
        }

        /// <summary>
        /// Turns the tool tips of every element of the window on or off, as the Tool Tips menu
        /// item is set.
        /// </summary>
        private void SetTips()
        {
            SetTipsOn(this, !suppressTips);
        }

        private static void SetTipsOn(DependencyObject element, bool on)
        {
            // Every FrameworkElement gets the setting, whether or not it has a tip.
            if (element is FrameworkElement)
                ToolTipService.SetIsEnabled(element, on);
            // The walk follows the logical tree, so elements made only by templates are not
            // reached.
            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject)
                    SetTipsOn(child as DependencyObject, on);
            }
        }

        private void ShowPropertiesOf(object control)
        {
            IFormControl ifc = control as IFormControl;
            // A control that is not an IFormControl, or null, clears the panel.
            RightHandPanel.SetContext(ifc == null ? null : ifc.GetPropertyPanel());
        }

        internal void SetPropertyField(RField field)
        {
            lastPropField = field;
            // displayedField keeps the table.field name that txtGrid_MouseMove splits when a value
            // is dragged.
            displayedField = field == null ? null : field.GetExtendedName();
            FieldSelectionChanged();
        }

        #endregion

        #region tabs

        internal void SelectLeftTab(int index)
        {
            for (int t = 0; t < tabL.Children.Count; t++)
            {
                // Every content but the one at index is collapsed. An index of -1 hides them all
                // and leaves the selected tab and the panel as they were.
                tabL.Children[t].Visibility = t == index ? Visibility.Visible : Visibility.Collapsed;
                // The bar check covers a bar that has fewer items than there are contents.
                if (t < tabBarL.Items.Count)
                    (tabBarL.Items[t] as TabItemTool).SetSelected(t == index);
            }
            if (index >= 0 && index < tabBarL.Items.Count)
            {
                leftSelectedTab = tabBarL.Items[index] as TabItemTool;
                ShowPropertiesOf(tabL.Children[index]);
            }
        }

        internal void SelectRightTab(int index)
        {
            for (int t = 0; t < tabR.Children.Count; t++)
            {
                tabR.Children[t].Visibility = t == index ? Visibility.Visible : Visibility.Collapsed;
                if (t < tabBarR.Items.Count)
                    (tabBarR.Items[t] as TabItemTool).SetSelected(t == index);
            }
            if (index >= 0 && index < tabBarR.Items.Count)
            {
                rightSelectedTab = tabBarR.Items[index] as TabItemTool;
                ShowPropertiesOf(tabR.Children[index]);
            }
        }

        private void LeftTab_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TabItemTool ti = sender as TabItemTool;
            SelectLeftTab(FindLeftSelectedIndex(ti));
            // A pressed tab can be dragged to the other tab bar.
            if (ti != null && e.LeftButton == MouseButtonState.Pressed)
                DragDrop.DoDragDrop(ti, ti, DragDropEffects.Move);
        }

        private void RightTab_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TabItemTool ti = sender as TabItemTool;
            SelectRightTab(FindRightSelectedIndex(ti));
            if (ti != null && e.LeftButton == MouseButtonState.Pressed)
                DragDrop.DoDragDrop(ti, ti, DragDropEffects.Move);
        }

        private void LeftTab_DragOver(object sender, DragEventArgs e)
        {
            // Dragging over a tab brings its control forward, so the drop can land on it.
            SelectLeftTab(FindLeftSelectedIndex(sender as TabItemTool));
        }

        private void RightTab_DragOver(object sender, DragEventArgs e)
        {
            SelectRightTab(FindRightSelectedIndex(sender as TabItemTool));
        }

        private void LeftTabPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            leftSelectedTab = sender as TabItemTool;
            // The tab menu is built once. Left tabs also get Split, which right tabs do not.
            if (leftTabMenu == null)
            {
                leftTabMenu = new ContextMenu();
                leftTabMenu.Items.Add(MenuHelper.CreateMenu("Rename", LeftRenameTab));
                leftTabMenu.Items.Add(MenuHelper.CreateMenu("Split", SplitLeftTab));
                leftTabMenu.Items.Add(MenuHelper.CreateMenu("Duplicate", DuplicateLeftTab));
                leftWhatsThisMenu = MenuHelper.CreateMenu("What's This?", LeftWhatsThis);
                leftTabMenu.Items.Add(leftWhatsThisMenu);
                leftTabMenu.Items.Add(MenuHelper.CreateMenu("Close", CloseLeftTab));
                leftTabMenu.Items.Add(MenuHelper.CreateMenu("Close All", CloseAllLeftTab));
                Login.Scale(leftTabMenu);
            }
            int index = FindLeftSelectedIndex(leftSelectedTab);
            IFormControl ifc = index == -1 ? null : tabL.Children[index] as IFormControl;
            // What's This? is shown on each opening only when the tab's control answers it. A tab
            // that cannot be found, index -1, hides it.
            leftWhatsThisMenu.Visibility = ifc != null && ifc.AnswersWhatsThis() ? Visibility.Visible : Visibility.Collapsed;
            leftTabMenu.PlacementTarget = sender as UIElement;
            leftTabMenu.IsOpen = true;
            e.Handled = true;
        }

        private void RightTabPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            rightSelectedTab = sender as TabItemTool;
            if (rightTabMenu == null)
            {
                rightTabMenu = new ContextMenu();
                rightTabMenu.Items.Add(MenuHelper.CreateMenu("Rename", RightRenameTab));
                rightTabMenu.Items.Add(MenuHelper.CreateMenu("Duplicate", DuplicateRightTab));
                rightWhatsThisMenu = MenuHelper.CreateMenu("What's This?", RightWhatsThis);
                rightTabMenu.Items.Add(rightWhatsThisMenu);
                rightTabMenu.Items.Add(MenuHelper.CreateMenu("Close", CloseRightTab));
                rightTabMenu.Items.Add(MenuHelper.CreateMenu("Close All", CloseAllRightTab));
                Login.Scale(rightTabMenu);
            }
            int index = FindRightSelectedIndex(rightSelectedTab);
            IFormControl ifc = index == -1 ? null : tabR.Children[index] as IFormControl;
            rightWhatsThisMenu.Visibility = ifc != null && ifc.AnswersWhatsThis() ? Visibility.Visible : Visibility.Collapsed;
            rightTabMenu.PlacementTarget = sender as UIElement;
            rightTabMenu.IsOpen = true;
            e.Handled = true;
        }

        private void LeftWhatsThis(object sender, RoutedEventArgs e)
        {
            // This uses the tab the menu was opened on, not the tab currently shown.
            int index = FindLeftSelectedIndex(leftSelectedTab);
            if (index != -1 && tabL.Children[index] is IFormControl)
                OpenFloatingHelp((tabL.Children[index] as IFormControl).WhatsThis());
        }

        private void RightWhatsThis(object sender, RoutedEventArgs e)
        {
            int index = FindRightSelectedIndex(rightSelectedTab);
            if (index != -1 && tabR.Children[index] is IFormControl)
                OpenFloatingHelp((tabR.Children[index] as IFormControl).WhatsThis());
        }

        private void DeleteEntireToolbar(object sender, RoutedEventArgs e)
        {
            // Every data set tool on the toolbar is removed.
            toolbar.Items.Clear();
        }

        #endregion

        #region explorer context menu

        /// <summary>
        /// A right click in the explorer builds its context menu for the field or table under the
        /// mouse from the items CreateContextMenuSystem made.
        /// </summary>
        private void FieldSelectorRightClick(object sender, MouseButtonEventArgs e)
        {
            // The sender becomes the menu source, so SelectedField and SelectedTable answer for
            // the right-clicked control. The main explorer is the fallback.
            mnuSourceSelectorControl = sender as FieldSelectorControl ?? fieldSelectorControl;
            RField field = mnuSourceSelectorControl.GetSelectedField();
            RTable table = mnuSourceSelectorControl.GetSelectedTable();
            // The menu items are shared objects moved into dcm on each opening, so it is cleared
            // first. A field wins over a table.
            dcm.Items.Clear();
            if (field != null)
            {
                foreach (MenuItem mi in new MenuItem[] { mmiProfile, mmiIProfile, mmiDataView, mmiStats, mmiQuery, miFieldAggregate, mmiCopyUp, mmiCopyDown })
                    dcm.Items.Add(mi);
                // The engineering submenu is added only when it has no parent, since an element
                // can sit in one logical parent only.
                if (mnuFieldEngineering != null && mnuFieldEngineering.Parent == null)
                    dcm.Items.Add(mnuFieldEngineering);
                if (mmiEdit != null && ObjectEditing.CanEdit(field))
                    dcm.Items.Add(mmiEdit);
                if (mmiRename != null)
                    dcm.Items.Add(mmiRename);
                dcm.Items.Add(mmiProtect);
                dcm.Items.Add(mmiUnProtect);
                dcm.Items.Add(mmiProperties);
                dcm.Items.Add(mmiDelete);
            }
            else if (table != null)
            {
                foreach (MenuItem mi in new MenuItem[] { mmiAuditTable, mmiGetDetails, mmiOpenTableInList, mmiHideInTree, mmiCreateKeyTable, mmiMakeContinuousKey,
                    mmiTableEngineering, mmiAutoEngineering, mmiAutoDashboard, miTableAggregate, mmiDetachTable, mmiLogs, mmiProperties, mmiDelete })
                    dcm.Items.Add(mi);
            }
            else
            {
                // A click on empty space opens no menu and leaves the event unhandled.
                return;
            }
            Login.Scale(dcm);
            dcm.PlacementTarget = mnuSourceSelectorControl;
            dcm.IsOpen = true;
            e.Handled = true;
        }

        private void miView_Click(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            if (f != null)
                OpenWindowOrTab("Profile " + f.name, new FProfileControl(f, null), false, null, false);
            else
                mnuDataViewer_Click(sender, e);
        }

        private void miDelete_Click(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            // With a field, the table is ignored. The name sent is table.field for a field, for
            // example sales.amount, or the bare table name.
            RTable t = f == null ? SelectedTable() : null;
            if ((f == null && t == null) || UISystem.activeproject == null)
                return;
            // Without delete permission, the user gets a message and nothing is sent.
            if (!Login.AllowsDeleteObject())
            {
                MessageDialog.Show("", "You do not have permission to delete items.");
                return;
            }
            string name = f != null ? f.GetExtendedName() : t.name;
            if (MessageDialog.Show("", "Delete " + name + "?", "Delete") == MessageBoxResult.OK)
            {
                API.DeleteFields(UISystem.activeproject, new List<string> { name }, (ABase _call) =>
                {
                    if (_call.Succeeded())
                        RefreshTreeAndSets();
                    else
                        MessageDialog.Show("", "Error deleting field/s. " + _call.ReportErrors(""));
                });
            }
        }

        private void miIProfile(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            IProfileControl ipc = new IProfileControl();
            if (f != null)
                ipc.AddConstructedDimension(f.GetExtendedName());
            OpenWindowOrTab("Index Profile " + (f != null ? f.name : (tabL.Children.Count).ToString()), ipc);
        }

        private void miDataView_Click(object sender, RoutedEventArgs e)
        {
            mnuDataViewer_Click(sender, e);
        }

        private void miQuery_Click(object sender, RoutedEventArgs e)
        {
            mnuQueryMatrix_Click(sender, e);
        }

        private void miCopyUp_Click(object sender, RoutedEventArgs e)
        {
            mnuCopyUp_Click(sender, e);
        }

        private void miCopyDown_Click(object sender, RoutedEventArgs e)
        {
            mnuCopyDown_Click(sender, e);
        }

        private void miEdit_Click(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            // ObjectEditing opens the editor for the field on its table. ObjectEditing.CanEdit
            // decided whether the menu showed Edit.
            if (f != null)
                ObjectEditing.OpenEditor(f.table, f);
        }

        private void miRename_Click(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            if (f == null || UISystem.activeproject == null)
                return;
            // A cancelled or unchanged name sends nothing.
            string name = AskName("Rename", f.name);
            if (name == null || name == f.name)
                return;
            RunRaw("Rename", new BsonDocument { { "method", "RenameField" }, { "project", UISystem.activeproject }, { "table", f.table.name }, { "field", f.name }, { "newName", name } }, true);
        }

        private void miProtectUnProtect_Click(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            if (f == null || UISystem.activeproject == null)
                return;
            // One handler serves both items and the sender decides. Protect sends protect true and
            // Remove Protection sends false, and each names its own job.
            bool protect = sender == mmiProtect;
            RunRaw(protect ? "Protect" : "Remove Protection", new BsonDocument { { "method", "ProtectField" }, { "project", UISystem.activeproject }, { "table", f.table.name }, { "field", f.name }, { "protect", protect } }, true);
        }

        private void miProperties_Click(object sender, RoutedEventArgs e)
        {
            RField f = SelectedField();
            if (f != null)
            {
                // ShowProperty is called before propertyWindow is shown and brought forward. A
                // table goes through TableSelectionChangedEvent instead.
                ShowProperty(f.table.name, f.name);
                propertyWindow.Show();
                propertyWindow.Activate();
            }
            else
            {
                RTable t = SelectedTable();
                if (t != null)
                    TableSelectionChangedEvent(t.name);
            }
        }

        private void miOpenTableInList_Click(object sender, RoutedEventArgs e)
        {
            // The explorer is asked to show the table as a list.
            fieldSelectorControl.ProcessCommand("list");
        }

        private void miDetach_Click(object sender, RoutedEventArgs e)
        {
            RTable t = SelectedTable();
            if (t == null || UISystem.activeproject == null)
                return;
            // Detach needs the red confirmation and rebuilds the tree on success.
            if (MessageDialog.ShowRed("Warning", "Detach " + t.name + "?", "Detach") == MessageBoxResult.OK)
                RunRaw("Detach", new BsonDocument { { "method", "DetachTable" }, { "project", UISystem.activeproject }, { "table", t.name } }, true);
        }

        private void miTableEngineering_Click(object sender, RoutedEventArgs e)
        {
            // The menu header names the function: IntegerSequenceKey, LongSequenceKey or
            // DiscreteIntegerSequence.
            RTable t = SelectedTable();
            if (t == null || UISystem.activeproject == null)
                return;
            string function = ((sender as MenuItem).Header ?? "").ToString();
            // The header serves as both the function and the suggested field name, for example
            // IntegerSequenceKey.
            string name = AskName(function, function);
            if (name == null)
                return;
            RunRaw(function, new BsonDocument { { "method", "BuildBakedField" }, { "project", UISystem.activeproject }, { "function", function }, { "targetTable", t.name }, { "name", name }, { "overwrite", false } }, true);
        }

        private void miAutoEngineering_Click(object sender, RoutedEventArgs e)
        {
            RTable t = SelectedTable();
            // Auto engineering needs no name; the whole table is sent.
            if (t != null && UISystem.activeproject != null)
                RunRaw("Auto Engineer", new BsonDocument { { "method", "AutoEngineer" }, { "project", UISystem.activeproject }, { "table", t.name } }, true);
        }

        private void miCreateContinuousKey_Click(object sender, RoutedEventArgs e)
        {
            RTable t = SelectedTable();
            if (t == null || UISystem.activeproject == null)
                return;
            // The suggested key name is key.
            string name = AskName("Make Continuous Key", "key");
            if (name != null)
                RunRaw("Make Continuous Key", new BsonDocument { { "method", "MakeContinuousKey" }, { "project", UISystem.activeproject }, { "targetTable", t.name }, { "name", name } }, true);
        }

        private void miAutoDashboard_Click(object sender, RoutedEventArgs e)
        {
            // The context menu's dashboard item goes to the index dashboard creator.
            LaunchIndexDashBoardCreator(sender, e);
        }

        private void OpenPlugin(object sender, RoutedEventArgs e)
        {
            // A plugin is a script; it opens in the runner with the project filled in.
            SystemMetadata.ScriptPlugin pi = SystemMetadata.GetNamedScript(((sender as MenuItem).Header ?? "").ToString());
            if (pi != null)
                OpenInRunner(pi.jsonAsString.Replace("%PROJECT%", UISystem.activeproject ?? ""), false);
        }

        private void mnuTestHelpEditor(object sender, RoutedEventArgs e)
        {
            ShowWindow(new EditExplorerHelp());
        }

        private void txtGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // A value of the counts grid drags as that value of the displayed field.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (txtGrid_click_x == 0)
                {
                    txtGrid_click_x = e.GetPosition(txtGrid).X;
                    txtGrid_click_y = e.GetPosition(txtGrid).Y;
                    return;
                }
                double x = e.GetPosition(txtGrid).X;
                double y = e.GetPosition(txtGrid).Y;
                if (Math.Sqrt(Math.Pow(x - txtGrid_click_x, 2) + Math.Pow(y - txtGrid_click_y, 2)) < BTools.MOUSEMOVEDRAGDISTANCE)
                    return;
                System.Data.DataRowView row = txtGrid.SelectedItem as System.Data.DataRowView;
                // A drag needs a selected row and a displayedField with a dot. The value is the
                // row's first column. For example, field sales.region and row North drag (sales,
                // region, North). Parts after a second dot are not used.
                if (row != null && displayedField != null && displayedField.Contains(".") && !(e.OriginalSource is Thumb))
                {
                    string[] parts = displayedField.Split('.');
                    GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedValue(parts[0], parts[1], row[0].ToString()));
                    BTools.DoDragDrop(txtGrid, row, DragDropEffects.Copy);
                }
            }
            else
            {
                txtGrid_click_x = 0;
                txtGrid_click_y = 0;
            }
        }

        #endregion

        #region calls from the tools

        internal static void RegisterRecorder(ScriptRunnerControl recorder)
        {
            // A recorder is listed once, however often it registers.
            if (!scriptRunnerControls.Contains(recorder))
                scriptRunnerControls.Add(recorder);
        }

        internal static void DeRegisterRecorder(ScriptRunnerControl recorder)
        {
            scriptRunnerControls.Remove(recorder);
        }

        /// <summary>
        /// Hands a request the server carried out to every registered script editor, which keeps
        /// it as a step while it records.
        /// </summary>
        internal static void RecordRequest(BsonDocument request)
        {
            // The loop walks a copy, so a recorder may register or leave during Record.
            foreach (ScriptRunnerControl recorder in scriptRunnerControls.ToList())
                recorder.Record(request);
        }

        /// <summary>
        /// The main window's marker shows red while a script records, green while one runs.
        /// </summary>
        internal static void StartedScriptRecording()
        {
            if (main != null)
            {
                main.lbHilite.Foreground = Brushes.Red;
                main.lbHilite.Visibility = Visibility.Visible;
            }
        }

        internal static void StartedScriptRunning()
        {
            if (main != null)
            {
                main.lbHilite.Foreground = Brushes.Green;
                main.lbHilite.Visibility = Visibility.Visible;
            }
        }

        internal static void StoppedScriptRecording()
        {
            // The marker is hidden whichever colour it had, recording or running.
            if (main != null)
                main.lbHilite.Visibility = Visibility.Collapsed;
        }

        internal static List<AGetCollection.CollectionEntry> GetDynamicReportCollectionEntries()
        {
            // The list is empty until RefreshReports has had a successful reply.
            return dynamicReportCollection != null ? dynamicReportCollection.entries : new List<AGetCollection.CollectionEntry>();
        }

        internal static void OpenNamedReport(string name)
        {
            Report report = FindReport(name);
            // An unknown name opens nothing.
            if (report != null)
                Report.OpenReportInWindowOrTable(report);
        }

        /// <summary>
        /// Shows the field ("table.field") or table in the explorer.
        /// </summary>
        internal static void NavagetTo(string entity)
        {
            if (main != null)
            {
                main.DataTab.IsSelected = true;
                // The data tab is selected first, so the explorer is shown when it moves to the
                // entity.
                main.fieldSelectorControl.NavigateTo(entity);
            }
        }

        internal static void NavagetToDataset(string name)
        {
            if (main == null)
                return;
            main.tiTargetsets.IsSelected = true;
            main.tiDataSets.IsSelected = true;
            // The first Set with that name in load order is selected. Its parent node is expanded
            // so it can be brought into view.
            foreach (Set s in storedTargesets)
            {
                if (s.Name == name)
                {
                    if (s.Parent is TreeViewItem)
                        (s.Parent as TreeViewItem).IsExpanded = true;
                    s.IsSelected = true;
                    s.BringIntoView();
                    return;
                }
            }
        }

        internal static void NavagetToSegment(string segment, string value)
        {
            if (main == null)
                return;
            main.tiTargetsets.IsSelected = true;
            // Only the segments subtab is selected.
            main.tiSegmentss.IsSelected = true;
        }

        /// <summary>
        /// A help link "location:name" names an element of the main window (lower case): a tab is
        /// selected, a menu item or button is clicked, anything else takes the focus.
        /// </summary>
        internal static void ActivateFromHelpLink(string location)
        {
            // FindNamed lowers each element name before comparing, so location must already be
            // lower case. Menu items and buttons are clicked by raising ClickEvent, which runs
            // their Click handlers.
            FrameworkElement fe = FindNamed(main, location);
            if (fe is TabItem)
                (fe as TabItem).IsSelected = true;
            else if (fe is MenuItem)
                (fe as MenuItem).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            else if (fe is Button)
                (fe as Button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            else if (fe != null)
                fe.Focus();
        }

        /// <summary>
        /// These hold the control a help link hover has highlighted and its earlier background, so
        /// that background can be restored.
        /// </summary>
        private static Control hilitedControl;
        private static Brush hilitedBrush;

        internal static void ActivateFromHelpLink_MouseEnter(string location)
        {
            // Any earlier highlight is undone first, so only one control is yellow at a time.
            ActivateFromHelpLink_MouseLeave(location);
            Control c = FindNamed(main, location) as Control;
            if (c != null)
            {
                hilitedControl = c;
                hilitedBrush = c.Background;
                c.Background = Brushes.Yellow;
            }
        }

        internal static void ActivateFromHelpLink_MouseLeave(string location)
        {
            if (hilitedControl != null)
            {
                // The saved background is put back and the control forgotten, so a second leave
                // does nothing.
                hilitedControl.Background = hilitedBrush;
                hilitedControl = null;
            }
        }

        private static FrameworkElement FindNamed(DependencyObject parent, string lowerName)
        {
            // A child that is not a DependencyObject arrives as null and returns null at once.
            if (parent == null)
                return null;
            FrameworkElement fe = parent as FrameworkElement;
            if (fe != null && fe.Name.ToLower() == lowerName)
                return fe;
            // The search is depth first over the logical tree and returns the first match. With
            // duplicate names, the earliest in tree order wins.
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                FrameworkElement found = FindNamed(child as DependencyObject, lowerName);
                if (found != null)
                    return found;
            }
            return null;
        }

        #endregion
    }
}
