/*
 * A WPF window that builds a package from a project's tables, reports, templates and standard
 * reports. The constructor loads the project names, fills four pairs of "available" and "selected"
 * name lists, and binds each pair to a pair of Telerik grids. The move buttons shift names between
 * the lists of a pair and rebind both grids, and the "all" buttons refill one side from a master
 * list or from the database. btnCreate_Click checks the name and location options, then sends the
 * selected lists to API.CreatePackage. The callback re-enables the window and reports the result.
 */
using BCommon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using MelvaVex.Proxy;
using static MelvaVex.BCommon.ISystemMessageReceiver;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for CreatePackage.xaml
    /// </summary>
    public partial class CreatePackage : Window
    {
        /// <summary>
        /// Holds the result of the project-list call once its callback runs; it is read only inside
        /// that callback.
        /// </summary>
        AGetProjects apiCall;
        List<AGetConnectionsInfo.RDBConnectionDetail> connections = new List<AGetConnectionsInfo.RDBConnectionDetail>();
        List<Control> details = new List<Control>();
        /// <summary>
        /// Names shown in grdSelectedTables, the tables chosen for the package; btnCreate_Click
        /// passes this list to API.CreatePackage as the table list.
        /// </summary>
        List<string> toHide = new List<string>();
        /// <summary>
        /// Names shown in grdTables, the tables still available to choose.
        /// </summary>
        List<string> toShow = new List<string>();

        /// <summary>
        /// Each item kind has three lists: available and selected feed the two grids, and the "all"
        /// list keeps every loaded name so the move-all buttons can refill either side.
        /// </summary>
        List<string> availableReports = new List<string>();
        List<string> selectedReports = new List<string>();
        List<string> allReports = new List<string>();

        List<string> availableTemplates = new List<string>();
        List<string> selectedTemplates = new List<string>();
        List<string> allTemplates = new List<string>();

        List<string> availablestdReports = new List<string>();
        List<string> selectedstdReports = new List<string>();
        List<string> allstdReports = new List<string>();

        /// <summary>
        /// Parallel to locationsId: the combo shows these labels, and the index chosen in
        /// cbLocation picks the token at the same index. For example, "Team List Folder" at index 4
        /// maps to "%LISTS%". Index 0 is the blank entry, which btnCreate_Click treats as no
        /// location chosen.
        /// </summary>
        private string[] locations = { "", "My Export Folder", "Team Export Folder", "My List Folder", "Team List Folder", "Data Source", "Templates" };
        /// <summary>
        /// Location tokens sent to API.CreatePackage; the order must stay in step with locations.
        /// </summary>
        private string[] locationsId = { "", "%MYOUTPUT%", "%OUTPUT%", "%MYLISTS%", "%LISTS%", "%DATAPATH%", "%TEMPLATES%" };
        /// <summary>
        /// Static, so one list is shared by every instance of the window; Reset replaces it with a
        /// new empty list.
        /// </summary>
        public static List<string> hiddenTables = new List<string>();
        /// <summary>
        /// The database whose tables the move-all table buttons list; it is refreshed when a
        /// different project is opened from cboProject.
        /// </summary>
        RDatabase db;

        /// <summary>
        /// Each grid is bound straight to a List&lt;string&gt;. A List&lt;T&gt; raises no change
        /// notifications, so every handler that edits a list calls Rebind on its grids afterwards.
        /// </summary>
        public CreatePackage()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);

            // Starts the asynchronous project-list request; the window stays disabled until its
            // callback runs.
            LoadProjectLists();

            // The table grids are bound here while the lists are still empty; GetTablesAndReports
            // fills them and rebinds at the end of the constructor.
            grdSelectedTables.ItemsSource = toHide;
            grdTables.ItemsSource = toShow;

            // The close buttons are hidden, and the shared handler reopens a search panel whenever
            // its visibility changes, so every grid keeps its search panel showing.
            grdTables.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedTables.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedTables.SearchPanelVisibilityChanged += new EventHandler <Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);
            grdTables.SearchPanelVisibilityChanged += new EventHandler <Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);

            grdSelectedReports.ItemsSource = selectedReports;
            grdReports.ItemsSource = availableReports;
            grdReports.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedReports.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedReports.SearchPanelVisibilityChanged += new EventHandler<Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);
            grdReports.SearchPanelVisibilityChanged += new EventHandler<Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);

            grdSelectedStdReports.ItemsSource = selectedstdReports;
            grdStdReports.ItemsSource = availablestdReports;
            grdStdReports.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedStdReports.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedStdReports.SearchPanelVisibilityChanged += new EventHandler<Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);
            grdStdReports.SearchPanelVisibilityChanged += new EventHandler<Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);

            grdTemplates.ItemsSource = availableTemplates;
            grdSelectedTemplates.ItemsSource = selectedTemplates;
            grdTemplates.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedTemplates.SearchPanelCloseButtonVisibility = Visibility.Hidden;
            grdSelectedTemplates.SearchPanelVisibilityChanged += new EventHandler<Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);
            grdTemplates.SearchPanelVisibilityChanged += new EventHandler<Telerik.Windows.Controls.VisibilityChangedEventArgs>(GrdToShow_SearchPanelVisibilityChanged);

            // Index 0 is the blank location; the user must choose another entry unless pushing.
            cbLocation.ItemsSource = locations;
            cbLocation.SelectedIndex = 0;

            // Loads reports, standard reports, templates and tables for UISystem.activeproject,
            // which is read before db is set on the next line.
            GetTablesAndReports();

            // db is only used by the move-all table buttons, after construction has finished.
            db = UIStructure.database;

            // The push option is shown only when script storage runs in "GITLIKE" mode; in any
            // other mode it stays hidden.
            if (UISystem.scriptStorageOperatingMode == "GITLIKE")
            {
                cbPush.Visibility = Visibility.Visible;
            }
            else
            {
                cbPush.Visibility = Visibility.Hidden;
            }

            // Returns focus to the main window when this window closes, whether it closes through
            // Cancel or the title bar.
            this.Closing += FormClosing;
        }

        void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        /// <summary>
        /// Marks Enter as handled in the name box so the key goes no further; every other key
        /// passes through unchanged.
        /// </summary>
        private void txtName_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
        }

        private void GrdToShow_SearchPanelVisibilityChanged(object sender, Telerik.Windows.Controls.VisibilityChangedEventArgs e)
        {
            // Shared by all eight grids: whatever visibility the panel changes to, it is set back
            // to shown. Any exception, such as a sender that is not a RadGridView, is swallowed.
            try
            {
                (sender as Telerik.Windows.Controls.RadGridView).ShowSearchPanel = true;
                if (e.NewVisibility == Visibility.Collapsed)
                    return;
            }
            catch { }
        }

        /// <summary>
        /// Each source is loaded into both its available list and its master "all" list, so the
        /// selected lists start empty. An exception in any step ends the loading but is swallowed,
        /// and the grids are still rebound below with whatever was added.
        /// </summary>
        private void GetTablesAndReports()
        {
            try
            {
                // Names in the "REPORTS" collection fill the reports tab; a failed Execute leaves
                // that tab empty and moves on.
                AGetCollection fwc = new AGetCollection(UISystem.activeproject, "REPORTS");
                if (fwc.Execute().Succeeded())
                {
                    string json = AGetCollection.Serialise(fwc).ToString();
                    foreach (AGetCollection.CollectionEntry data in fwc.entries)
                    {
                        availableReports.Add(data.name);
                        allReports.Add(data.name);
                    }
                }

                // Names in the "CUSTOMREPORTS" collection fill the standard-reports tab.
                AGetCollection fwc2 = new AGetCollection(UISystem.activeproject, "CUSTOMREPORTS");
                if (fwc2.Execute().Succeeded())
                {
                    string json = AGetCollection.Serialise(fwc2).ToString();
                    foreach (AGetCollection.CollectionEntry data in fwc2.entries)
                    {
                        availablestdReports.Add(data.name);
                        allstdReports.Add(data.name);
                    }
                }

                // Template names are added inside the callback. When the call succeeds but returns
                // no names, a TEMPLATES_CHANGED message is broadcast instead, and both template
                // lists stay empty.
                API.GetTemplates(UISystem.activeproject, delegate (ABase _call)
                {
                    AGetTemplates getTemplates = (AGetTemplates)_call;

                    if (getTemplates.Succeeded())
                    {
                        // An empty result lists nothing; the broadcast hands the call object to
                        // other receivers.
                        if (getTemplates.names.Count == 0)
                        {
                            MainWindow.BroadcastSystemMessage(MessageType.TEMPLATES_CHANGED, getTemplates);
                        }
                        else
                        {
                            for (int i = 0; i < getTemplates.names.Count; i++)
                            {
                                availableTemplates.Add(getTemplates.names[i]);
                                allTemplates.Add(getTemplates.names[i]);
                            }
                        }
                    }
                });

                // Null entries are skipped, as are tables named in HideTables.hiddenTables, so
                // hidden tables never start on the available side. Nothing is put on the selected
                // side.
                foreach (RTable table in UIStructure.database.GetSortedTables(true))
                {
                    if (table != null && !HideTables.hiddenTables.Contains(table.name))
                        toShow.Add(table.name);
                }
            }
            catch { }
            // Rebinds all eight grids, because the lists were filled after binding.
            grdSelectedTables.Rebind();
            grdTables.Rebind();
            grdReports.Rebind();
            grdSelectedReports.Rebind();
            grdTemplates.Rebind();
            grdSelectedTemplates.Rebind();
            grdStdReports.Rebind();
            grdSelectedStdReports.Rebind();
        }

        /// <summary>
        /// Moves every selected table from the available grid to the selected grid. After both
        /// grids rebind, the view scrolls to the row just above where the grid's SelectedItem was.
        /// For example, if that item sat at position 5, row 4 is brought into view. Failures in the
        /// scroll are swallowed.
        /// </summary>
        private void btnSingleRight_Click(object sender, RoutedEventArgs e)
        {
            if (grdTables.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdTables.SelectedItems.Count(); i++)
            {
                string selectedItem = grdTables.SelectedItems[i].ToString();

                // index is taken from the grid's single SelectedItem, not from the item at i, so
                // every pass of the loop gives the same value.
                index = grdTables.Items.IndexOf(grdTables.SelectedItem);

                // List.Remove drops only the first matching name, and Add appends the name to the
                // end of the other list, so the selected side keeps the order of selection rather
                // than the table order.
                toHide.Add(selectedItem);
                toShow.Remove(selectedItem);
            }

            grdTables.Rebind();
            grdSelectedTables.Rebind();

            // After rebind, the scroll runs only when the grid has more rows than are still
            // counted as selected.
            if (grdTables.Items.Count > grdTables.SelectedItems.Count())
            {
                try { grdTables.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// The reverse of btnSingleRight_Click: selected tables go back to the available list, and
        /// grdSelectedTables scrolls to the row above the old SelectedItem.
        /// </summary>
        private void btnSingleLeft_Click(object sender, RoutedEventArgs e)
        {
            if (grdSelectedTables.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdSelectedTables.SelectedItems.Count(); i++)
            {
                string selectedItem = grdSelectedTables.SelectedItems[i].ToString();

                index = grdSelectedTables.Items.IndexOf(grdSelectedTables.SelectedItem);

                toHide.Remove(selectedItem);
                toShow.Add(selectedItem);
            }

            grdTables.Rebind();
            grdSelectedTables.Rebind();

            if (grdSelectedTables.Items.Count > grdSelectedTables.SelectedItems.Count())
            {
                try { grdSelectedTables.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// Refills the selected side from db.GetSortedTables(true) and empties the available side.
        /// Unlike the initial load, this loop does not filter by HideTables.hiddenTables, so hidden
        /// tables are selected too. btnCreate_Click also calls it when Package All is ticked.
        /// </summary>
        private void btnAllRight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                toHide.Clear();
                // This depends on db being set; any exception, including one from a null db, is
                // swallowed and leaves the lists as they were at that point.
                foreach (var item in db.GetSortedTables(true))
                {
                    toHide.Add(item.name);
                }

                toShow.Clear();

                grdSelectedTables.Rebind();
                grdTables.Rebind();
            }
            catch { }
        }

        /// <summary>
        /// The mirror of btnAllRight_Click: all of db's tables become available, again without the
        /// hidden-table filter, and the selected side is emptied.
        /// </summary>
        private void btnAllLeft_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                toShow.Clear();

                foreach (var item in db.GetSortedTables(true))
                {
                    toShow.Add(item.name);
                }

                toHide.Clear();

                grdSelectedTables.Rebind();
                grdTables.Rebind();
            }
            catch { }
        }

        /// <summary>
        /// Gives the static hiddenTables a new empty list. Other code holding the old list keeps
        /// its contents.
        /// </summary>
        public static void Reset()
        {
            CreatePackage.hiddenTables = new List<string>();
        }

        /// <summary>
        /// Shows the busy state and disables the window before the request, then undoes both in the
        /// callback on success or failure.
        /// </summary>
        private void LoadProjectLists()
        {
            BTools.BusyThenWaitForRendered();
            IsEnabled = false;
            API.GetProjects(delegate (ABase _call)
            {
                // Both project combos get the same names, in the order of sortedList.
                apiCall = (AGetProjects)_call;
                BTools.WaitForRenderedThenDone();
                this.IsEnabled = true;

                if (apiCall.Succeeded())
                {
                    for (int i = 0; i < apiCall.sortedList.Count(); i++)
                    {
                        cboProject.Items.Add(apiCall.sortedList[i].name);
                        cboTargetProject.Items.Add(apiCall.sortedList[i].name);
                    }
                }
                else
                {
                    // While a login is in progress, a failure is left silent and the combos keep
                    // their items. Otherwise the error is shown and both combos are emptied.
                    if (!Login.loggingIn)
                    {
                        MessageDialog.Show("", "Error retrieving projects. " + apiCall.ReportErrors(""));

                        cboProject.Items.Clear();
                        cboTargetProject.Items.Clear();
                    }
                }
            }
            );
        }

        /// <summary>
        /// Opens the chosen project only when its name differs from the open database's ToString().
        /// Only db is refreshed on success; the tables, reports and templates already loaded stay
        /// as they are.
        /// </summary>
        private void cboProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string curProj = "";

            // With no open database, curProj stays "", so any chosen name opens a project.
            if (UIStructure.database != null) curProj = UIStructure.database.ToString();

            //if the selected project is different from the open project, change to new project
            if (cboProject.SelectedItem.ToString() != curProj)
            {
                // This reads SelectedItem without a null check, so it relies on the combo having a
                // selection whenever this event fires.
                API.OpenProject(cboProject.SelectedItem.ToString(), delegate (ABase _call)
                {
                    if (((AOpenProject)_call).Succeeded())
                    {
                        db = UIStructure.database;
                    }
                    else
                    {
                        MessageDialog.Show("Error returning project details");
                    }
                }
                );
            }
        }

        private void cboTargetProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Keeps the help control 30 units shorter than the expander; for example, an expander 230
        /// high gives a help control 200 high.
        /// </summary>
        private void expander_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            helpControl.Height = expander.ActualHeight - 30;
        }

        /// <summary>
        /// Shows a file dialog limited to .zip files and stops when no file is chosen.
        /// </summary>
        private void lblBrowse_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "Compressed File | *.zip";
            openFile.Title = "Select Package";
            openFile.ShowDialog();
            if (openFile.FileName == "") return;
        }

        #region Create methods

        /// <summary>
        /// true is the ready state: the title reads "Create Package" and Create is enabled. false
        /// shows "Busy" and disables Create. Every exit from btnCreate_Click and its callback sets
        /// it back to true.
        /// </summary>
        private void BusyOutControls(bool command)
        {
            this.Title = command ? "Create Package" : "Busy";
            btnCreate.IsEnabled = command;
        }

        /// <summary>
        /// Reads and checks the options, then sends one create request. When Package All is ticked,
        /// the move-all handlers run first, so the lists hold every item. The window stays busy
        /// until the callback reports the result.
        /// </summary>
        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            BusyOutControls(false);
            string name = "";

            // The cast from bool? throws if the box is in its indeterminate state.
            bool pushToRDoc = ((bool)cbPush.IsChecked);

            //if not a push to rdoc, follow norm
            if (!pushToRDoc)
            {
                // A location is needed only when not pushing. With push ticked, cbPush_Checked has
                // already forced index 0, so the blank token is sent.
                if (cbLocation.SelectedIndex == 0)
                {
                    MessageDialog.Show("", "Location required");
                    BusyOutControls(true);
                    return;
                }
            }

            // Reading this before the name check means a blank location maps to locationsId[0].
            string locationId = locationsId[cbLocation.SelectedIndex];

            // The length test runs before Trim, so a name of only spaces passes and is sent as an
            // empty string.
            if (txtName.Text.Length > 0)
            {
                name = txtName.Text.Trim();
            }
            else
            {
                MessageDialog.Show("", "Name required for package");
                BusyOutControls(true);
                return;
            }

            // The target project is sent as "" when nothing is chosen in cboTargetProject.
            string prod = "";
            if (cboTargetProject.SelectedIndex >= 0)
            {
                if (cboTargetProject.SelectedItem.ToString() != "")
                {
                    prod = cboTargetProject.SelectedItem.ToString();
                }
            }

            locationId = locationsId[cbLocation.SelectedIndex];

            // Each casts a nullable IsChecked, so each box must be checked or unchecked, never
            // indeterminate.
            bool system = (bool)cbSystem.IsChecked;
            bool includeMeta = (bool)cbIncludeMeta.IsChecked;
            bool autolock = (bool)cbAutoLock.IsChecked;
            bool createmeta = (bool)cbCreateMeta.IsChecked;

            // Package All moves every table, report, template and standard report to the
            // selected side, so the lists below hold them all.
            if (cbPackageAll.IsChecked == true)
            {
                // These run synchronously here and reuse this handler's sender and arguments, so
                // the lists are full before API.CreatePackage reads them.
                btnAllRight_Click(sender, e);
                btnAllRightR_Click(sender, e);
                btnAllRightT_Click(sender, e);
                btnAllRightStd_Click(sender, e);
            }

            // toHide is the selected-tables list. The four lists are passed as they stand when the
            // call is made.
            API.CreatePackage(UISystem.activeproject, name, pushToRDoc, locationId, system, includeMeta, prod, autolock, createmeta, toHide,
                               selectedReports, selectedTemplates, selectedstdReports, delegate (ABase _call)
                               {
                                   ACreatePackage createPackage = (ACreatePackage)_call;

                                   // Success and failure both show a message and restore the
                                   // controls; on failure the text comes from ReportErrors.
                                   if (createPackage.Succeeded())
                                   {
                                       MessageDialog.Show("", "Package created successfully");
                                       BusyOutControls(true);
                                       return;
                                   }
                                   else
                                   {
                                       MessageDialog.Show("", createPackage.ReportErrors(""));
                                       BusyOutControls(true);
                                       return;
                                   }
                               });
        }

        /// <summary>
        /// Closing triggers FormClosing, which focuses the main window.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion Create methods

        #region --- reports ---

        /// <summary>
        /// Template version of the table move: selected templates go to the selected list, and the
        /// available grid scrolls to the row above its old SelectedItem.
        /// </summary>
        private void btnSingleRightT_Click(object sender, RoutedEventArgs e)
        {
            if (grdTemplates.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdTemplates.SelectedItems.Count(); i++)
            {
                string selectedItem = grdTemplates.SelectedItems[i].ToString();

                index = grdTemplates.Items.IndexOf(grdTemplates.SelectedItem);

                selectedTemplates.Add(selectedItem);
                availableTemplates.Remove(selectedItem);
            }

            grdTemplates.Rebind();
            grdSelectedTemplates.Rebind();

            if (grdTemplates.Items.Count > grdTemplates.SelectedItems.Count())
            {
                try { grdTemplates.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// Moves selected templates back to the available list; each name is appended to the end,
        /// so the original order is not restored.
        /// </summary>
        private void btnSingleLeftT_Click(object sender, RoutedEventArgs e)
        {
            if (grdSelectedTemplates.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdSelectedTemplates.SelectedItems.Count(); i++)
            {
                string selectedItem = grdSelectedTemplates.SelectedItems[i].ToString();

                index = grdSelectedTemplates.Items.IndexOf(grdSelectedTemplates.SelectedItem);

                selectedTemplates.Remove(selectedItem);
                availableTemplates.Add(selectedItem);
            }

            grdTemplates.Rebind();
            grdSelectedTemplates.Rebind();

            if (grdSelectedTemplates.Items.Count > grdSelectedTemplates.SelectedItems.Count())
            {
                try { grdSelectedTemplates.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// Copies every name from allTemplates to the selected side and clears the available side,
        /// which puts the full loaded set back in load order.
        /// </summary>
        private void btnAllRightT_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                selectedTemplates.Clear();

                // allTemplates is filled only by the GetTemplates callback, so this copies nothing
                // if that callback has not added any names.
                foreach (var item in allTemplates)
                {
                    selectedTemplates.Add(item);
                }

                availableTemplates.Clear();

                grdSelectedTemplates.Rebind();
                grdTemplates.Rebind();
            }
            catch { }
        }

        /// <summary>
        /// Restores every template to the available side in load order and empties the selected
        /// side.
        /// </summary>
        private void btnAllLeftT_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                availableTemplates.Clear();

                foreach (var item in allTemplates)
                {
                    availableTemplates.Add(item);
                }

                selectedTemplates.Clear();

                grdSelectedTemplates.Rebind();
                grdTemplates.Rebind();
            }
            catch { }
        }

        /// <summary>
        /// Report version of the single move: selected reports move to selectedReports, with the
        /// same scroll to the row above the old SelectedItem.
        /// </summary>
        private void btnSingleRightR_Click(object sender, RoutedEventArgs e)
        {
            if (grdReports.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdReports.SelectedItems.Count(); i++)
            {
                string selectedItem = grdReports.SelectedItems[i].ToString();

                index = grdReports.Items.IndexOf(grdReports.SelectedItem);

                selectedReports.Add(selectedItem);
                availableReports.Remove(selectedItem);
            }

            grdReports.Rebind();
            grdSelectedReports.Rebind();

            if (grdReports.Items.Count > grdReports.SelectedItems.Count())
            {
                try { grdReports.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// Moves selected reports back to availableReports, appending them at the end.
        /// </summary>
        private void btnSingleLeftR_Click(object sender, RoutedEventArgs e)
        {
            if (grdSelectedReports.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdSelectedReports.SelectedItems.Count(); i++)
            {
                string selectedItem = grdSelectedReports.SelectedItems[i].ToString();

                index = grdSelectedReports.Items.IndexOf(grdSelectedReports.SelectedItem);

                selectedReports.Remove(selectedItem);
                availableReports.Add(selectedItem);
            }

            grdReports.Rebind();
            grdSelectedReports.Rebind();

            if (grdSelectedReports.Items.Count > grdSelectedReports.SelectedItems.Count())
            {
                try { grdSelectedReports.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// Selects every report from allReports and empties the available side; btnCreate_Click
        /// calls it for Package All.
        /// </summary>
        private void btnAllRightR_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                selectedReports.Clear();

                foreach (var item in allReports)
                {
                    selectedReports.Add(item);
                }

                availableReports.Clear();

                grdSelectedReports.Rebind();
                grdReports.Rebind();
            }
            catch { }
        }

        /// <summary>
        /// Returns every report to the available side in load order and clears the selection.
        /// </summary>
        private void btnAllLeftR_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                availableReports.Clear();

                foreach (var item in allReports)
                {
                    availableReports.Add(item);
                }

                selectedReports.Clear();

                grdSelectedReports.Rebind();
                grdReports.Rebind();
            }
            catch { }
        }
        #endregion --- reports ---
        #region inject

        /// <summary>
        /// Closes the window; FormClosing then focuses the main window.
        /// </summary>
        private void btnCancelInject_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Sets the busy state and restores it immediately, with no other step in between.
        /// </summary>
        private void btnInject_Click(object sender, RoutedEventArgs e)
        {
            BusyOutControls(false);
            BusyOutControls(true);
        }
        #endregion

        #region --- standard reports ---

        /// <summary>
        /// Standard-report version of the single move, using the lists loaded from "CUSTOMREPORTS".
        /// </summary>
        private void btnSingleRightStd_Click(object sender, RoutedEventArgs e)
        {
            if (grdStdReports.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdStdReports.SelectedItems.Count(); i++)
            {
                string selectedItem = grdStdReports.SelectedItems[i].ToString();

                index = grdStdReports.Items.IndexOf(grdStdReports.SelectedItem);

                selectedstdReports.Add(selectedItem);
                availablestdReports.Remove(selectedItem);
            }

            grdStdReports.Rebind();
            grdSelectedStdReports.Rebind();

            if (grdStdReports.Items.Count > grdStdReports.SelectedItems.Count())
            {
                try { grdStdReports.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// Moves selected standard reports back to the available list, appending each name.
        /// </summary>
        private void btnSingleLeftStd_Click(object sender, RoutedEventArgs e)
        {
            if (grdSelectedStdReports.SelectedItems.Count() == 0)
                return;

            int index = 0;

            for (int i = 0; i < grdSelectedStdReports.SelectedItems.Count(); i++)
            {
                string selectedItem = grdSelectedStdReports.SelectedItems[i].ToString();

                index = grdSelectedStdReports.Items.IndexOf(grdSelectedStdReports.SelectedItem);

                selectedstdReports.Remove(selectedItem);
                availablestdReports.Add(selectedItem);
            }

            grdStdReports.Rebind();
            grdSelectedStdReports.Rebind();

            if (grdSelectedStdReports.Items.Count > grdSelectedStdReports.SelectedItems.Count())
            {
                try { grdSelectedStdReports.ScrollIndexIntoView(index - 1); } catch { }
            }
        }

        /// <summary>
        /// Selects every standard report from allstdReports and empties the available side;
        /// btnCreate_Click calls it for Package All.
        /// </summary>
        private void btnAllRightStd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                selectedstdReports.Clear();

                foreach (var item in allstdReports)
                {
                    selectedstdReports.Add(item);
                }

                availablestdReports.Clear();

                grdSelectedStdReports.Rebind();
                grdStdReports.Rebind();
            }
            catch { }
        }

        /// <summary>
        /// Returns every standard report to the available side in load order and clears the
        /// selection.
        /// </summary>
        private void btnAllLeftStd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                availablestdReports.Clear();

                foreach (var item in allstdReports)
                {
                    availablestdReports.Add(item);
                }

                selectedstdReports.Clear();

                grdSelectedStdReports.Rebind();
                grdStdReports.Rebind();
            }
            catch { }
        }

        #endregion --- standard reports ---

        /// <summary>
        /// Package All disables the whole tab control, so the per-item lists and options cannot be
        /// changed while it is ticked; btnCreate_Click then selects every item.
        /// </summary>
        private void cbPackageAll_Checked(object sender, RoutedEventArgs e)
        {
            tcPackage.IsEnabled = false;
        }

        /// <summary>
        /// Re-enables the tabs; whatever Package All moved stays on the selected side.
        /// </summary>
        private void cbPackageAll_Unchecked(object sender, RoutedEventArgs e)
        {
            tcPackage.IsEnabled = true;
        }

        /// <summary>
        /// Pushing needs no location, so the combo is reset to the blank entry and locked.
        /// </summary>
        private void cbPush_Checked(object sender, RoutedEventArgs e)
        {
            cbLocation.SelectedIndex = 0;
            cbLocation.IsEnabled = false;
        }

        /// <summary>
        /// Unlocks the combo but leaves the blank entry chosen, so a location must be picked again
        /// before Create passes its check.
        /// </summary>
        private void cbPush_Unchecked(object sender, RoutedEventArgs e)
        {
            cbLocation.IsEnabled = true;
        }
    }
}
