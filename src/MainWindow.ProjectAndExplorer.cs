/*
 * Adapts the main window to the open project and drives the solution explorer beside it. For
 * workbook projects it strips the analysis, modelling and data menus and tabs; for other projects
 * it puts them back, and it keeps a persisted most-recent-first list of project paths that feeds
 * the Open Recent menu. Selecting a table fills a Property/Value grid from the shared
 * `UIStructure.database`. Selecting a field or a table switches the context tabs. Several static
 * helpers reach the window through the shared `main` field, and package creation runs its server
 * call on a worker task before returning to the dispatcher. A project-dependency report in
 * `UISystem.report` drives an error icon: `SetupProjectError` starts a 500 ms dispatcher timer
 * that flashes it, and `ResetDependencyError` clears the report and hides the icon.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using BCommon;
using Ookii.Dialogs.Wpf;
using System.Windows.Threading;
using System.Diagnostics;
using Telerik.Windows.Documents.Spreadsheet.Model.Shapes;
using GallaRio.Comms;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using static BCommon.BTools;
using MongoDB.Bson.Serialization.Attributes;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using System.Windows.Shapes;
using MongoDB.Bson;
using static BCommon.BMongoTools;
using Path = System.IO.Path;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;
using MongoDB.Bson.Serialization;
using System.Text.Json;

namespace MelvaVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Switches the menus and tabs between the reduced workbook layout, which keeps only
        /// reports and selects the Reports tab, and the full layout. The full layout is restored
        /// only when `DataTab` is missing from `tcTHS`, so calling this again for a normal project
        /// adds nothing twice. Any exception is swallowed, so the UI keeps whatever state it had
        /// reached.
        /// </summary>
        internal void SetupFromProject()
        {
            try
            {
                if (UISystem.isWorkbookProject)
                {
                    // work book project just show reports
                    mainMenu.Items.Remove(mnuAnalyse);
                    mainMenu.Items.Remove(mnuModelling);
                    mainMenu.Items.Remove(mnuReporting);
                    mainMenu.Items.Remove(mnuCreate);
                    mainMenu.Items.Remove(mnuNewScript);

                    mnuTools.Items.Remove(mnuEntityViewer);
                    mnuTools.Items.Remove(mnuDataSetViewer);
                    mnuTools.Items.Remove(mnuToolsSep1);
                    mnuTools.Items.Remove(mnuImportReport);
                    mnuTools.Items.Remove(mnuLoadResults);
                    mnuTools.Items.Remove(mnuAutoTest);
                    mnuTools.Items.Remove(mnuJobs);

                    miFile.Items.Remove(mnuLocks);
                    miFile.Items.Remove(mnuManageProjects);
                    miFile.Items.Remove(mnuOrderTables);
                    miFile.Items.Remove(mnuShowHideTables);
                    miFile.Items.Remove(mnuQuickLoad);

                    tcTHS.Items.Remove(DataTab);
                    tcTHS.Items.Remove(tiTargetsets);
                    tcTHS.Items.Remove(tiTemplates);

                    tiReports.IsSelected = true;
                }
                else
                {
                    // The presence of `DataTab` marks the full layout as already shown. Without
                    // this check every call would try to add the same menu items and tabs again.
                    if (!tcTHS.Items.Contains(DataTab))
                    {
                        // Basic users return before anything is restored, so a layout trimmed by
                        // an earlier workbook project stays trimmed for them.
                        if (Login.IsBasicUser()) return;

                        mainMenu.Items.Add(mnuAnalyse);
                        mainMenu.Items.Add(mnuModelling);
                        mainMenu.Items.Add(mnuReporting);
                        mainMenu.Items.Add(mnuCreate);
                        mainMenu.Items.Add(mnuNewScript);

                        // Each item is inserted at index 0, so the last insert ends up first. The
                        // resulting order is entity viewer, dataset viewer, separator, import
                        // report, load results, jobs, followed by whatever was already in the
                        // menu.
                        mnuTools.Items.Insert(0, mnuJobs);
                        mnuTools.Items.Insert(0, mnuLoadResults);
                        mnuTools.Items.Insert(0, mnuImportReport);
                        mnuTools.Items.Insert(0, mnuToolsSep1);
                        mnuTools.Items.Insert(0, mnuDataSetViewer);
                        mnuTools.Items.Insert(0, mnuEntityViewer);

                        miFile.Items.Add(mnuLocks);
                        miFile.Items.Add(mnuManageProjects);
                        miFile.Items.Add(mnuOrderTables);
                        miFile.Items.Add(mnuShowHideTables);
                        miFile.Items.Add(mnuQuickLoad);

                        // Same reverse insertion at index 0, leaving `DataTab`, then target sets,
                        // then templates at the front of `tcTHS`.
                        tcTHS.Items.Insert(0, tiTemplates);
                        tcTHS.Items.Insert(0, tiTargetsets);
                        tcTHS.Items.Insert(0, DataTab);

                        DataTab.IsSelected = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing unless a global script runner exists. It first opens the script editor
        /// through the menu handler with null arguments, then asks the runner to start a new
        /// project.
        /// </summary>
        private void mnuNew_Click(object sender, RoutedEventArgs e)
        {
            if (globalScriptRunner != null)
            {
                mnuNewScript_Click(null, null);
                globalScriptRunner.NewProject();
            }
        }

        /// <summary>
        /// Moves `p` to the front of the recent list and caps the list at ten entries. For example,
        /// [A,B,C] plus B gives [B,A,C], and with ten entries a new path pushes out the last one.
        /// Null or empty paths are ignored.
        /// </summary>
        public static void AddRecentProject(string p)
        {
            try
            {
                if (p != null && p != "")
                {
                    // Removing the existing copy first keeps each path in the list at most once.
                    if (recentProjects.Contains(p))
                    {
                        int i = recentProjects.IndexOf(p);
                        recentProjects.RemoveAt(i);
                    }
                    recentProjects.Insert(0, p);
                    // A loop rather than a single removal, so a list that is already over the cap
                    // is also trimmed back to ten.
                    while (recentProjects.Count > 10)
                    {
                        recentProjects.RemoveAt(recentProjects.Count - 1);
                    }
                    // The list is changed on the calling thread, but the menu rebuild and the save
                    // are queued to the UI dispatcher, so callers on worker threads can use this
                    // method.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetRecentProjectMenu();
                        BTools.SaveToUserSection("recent_projects", ref recentProjects);
                    }));
                };
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds `mnuOpenRecent` from `recentProjects`, one text item per path, each wired to
        /// `OpenRecentProject`. The enabled state is set before the separator and Clear List entry
        /// are appended, so an empty list disables the menu and gets no Clear List entry.
        /// </summary>
        private static void SetRecentProjectMenu()
        {
            try
            {
                MenuItem m = main.mnuOpenRecent;

                m.Items.Clear();
                foreach (var v in recentProjects)
                {
                    m.Items.Add(MelvaVex.BCommon.MenuHelper.CreateTextBlockMenu(v, OpenRecentProject));
                }

                m.IsEnabled = m.Items.Count > 0;

                if (recentProjects.Count > 0)
                {
                    m.Items.Add(new Separator());
                    m.Items.Add(MelvaVex.BCommon.MenuHelper.CreateMenu("Clear List", ResetRecentProjects));
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the recent list with a new empty list. Then, on the dispatcher, it rebuilds the
        /// menu and writes the empty array into the ini document under "recentProjects" through
        /// `GetIni`/`SetIni`. A failed ini write is swallowed, and the menu is still cleared.
        /// </summary>
        private static void ResetRecentProjects(object sender, RoutedEventArgs e)
        {
            try
            {
                recentProjects = new List<string>();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetRecentProjectMenu();
                    try
                    {
                        BsonDocument doc = GetIni();
                        doc["recentProjects"] = ArrayToBSonArray(recentProjects);
                        SetIni(doc);
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// The project path is taken from the clicked menu item's text. `ResetScreen` runs before
        /// `OpenProject`, so the previous project's screen state is cleared before the new one
        /// loads.
        /// </summary>
        private static void OpenRecentProject(object sender, RoutedEventArgs e)
        {
            try
            {
                string s = GetMenuString(sender);
                if (Application.Current != null)
                {
                    main.ResetScreen();
                    Open.OpenProject(s);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the function search modally. Only when the user picked an item does it show the
        /// busy indicator and open a modeless `AddBakedFieldEx`, passing it the selection after
        /// `Show`.
        /// </summary>
        private void mnuFunctionSearch_Click(object sender, RoutedEventArgs e)
        {
            FunctionSearch dlg = new FunctionSearch();
            Adopt(dlg);
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();

            if (dlg.selectedItem != null)
            {
                BusyThenWait2sForRendered();
                SystemMetadata.FList result = dlg.selectedItem;
                AddBakedFieldEx sdf = new AddBakedFieldEx()
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Owner = main
                };
                sdf.Show();
                sdf.mnuFunctionSearch(result);
            }
        }

        private void mnuAnalyzeField_Click(object sender, RoutedEventArgs e)
        {
            // The tab title includes the current left-pane tab count. With three tabs already open
            // the title is "Analyze Field 3".
            OpenWindowOrTab("Analyze Field " + tabL.Children.Count.ToString(), new FAnalyzeControl(), false);
        }

        /// <summary>
        /// Does nothing while `main` is null. Otherwise it shows the command dialog modelessly and
        /// then runs the text in it.
        /// </summary>
        internal static void RunAsProcessCommand(string v)
        {
            if (main != null)
            {
                ProcessTextCommand dlg = new ProcessTextCommand()
                {
                    Owner = main,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                dlg.Show();
                dlg.Run(v);
            }
        }

        /// <summary>
        /// Toggles the high-resolution flag and saves it under "highresExplorer". The menu header
        /// names the opposite action. The restart notice is shown only while `hasWarnedScaling` is
        /// still false.
        /// </summary>
        private void mnuScaling_Click(object sender, RoutedEventArgs e)
        {
            isHighRes = !isHighRes;
            BTools.SaveToUserSection("highresExplorer", isHighRes);
            mnuScaling.Header = isHighRes ? "Set Low Resolution Scaling" : "Set High Resolution Scaling";
            if (!hasWarnedScaling)
            {
                MessageDialog.Show("", "Scaling will change after next Restart");
                hasWarnedScaling = true;
            }
        }

        /// <summary>
        /// Flips `showHidden`, then refreshes the structure between the busy and done calls. The
        /// header text names the action a second click would take.
        /// </summary>
        private void mnuToggleHidden_Click(object sender, RoutedEventArgs e)
        {
            showHidden = !showHidden;
            BusyThenWaitForRendered();
            btnRefreshStructure_Click(sender, e);
            WaitForRenderedThenDone();
            mnuToggleHidden.Header = showHidden ? "Hide Source Fields" : "Show Source Fields";
        }

        /// <summary>
        /// A shown column gets `width` pixels, and hidden columns get zero. Because `width`
        /// defaults to 0, calling with `show` true and no width still collapses the column.
        /// </summary>
        private void SetGridColWidth(ColumnDefinition column, bool show, int width = 0)
        {
            if (show)
            {
                column.Width = new GridLength(width, GridUnitType.Pixel);
            }
            else
            {
                column.Width = new GridLength(0);
            }
        }

        private void mnuDataEnhancement_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Data Enhancement", new DataEnhancementControl(), false);
        }

        /// <summary>
        /// Static entry point for code without a window reference. It is a no-op until `main` is
        /// set.
        /// </summary>
        internal static void ResetSolutionExplorer()
        {
            if (main != null)
            {
                main.ResetExplorer();
            }

        }

        /// <summary>
        /// Clears the field selector, the template list and the grid source, then collapses the
        /// grid. Errors are swallowed.
        /// </summary>
        private void ResetExplorer()
        {
            try
            {
                fieldSelectorControl.ResetAll();
                lstTemplates.Items.Clear();
                main.txtGrid.ItemsSource = null;
                txtGrid.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// A zero-width explorer column counts as hidden. Showing it always restores fixed widths
        /// of 300 and 45 pixels, not any width the user had set earlier.
        /// </summary>
        private void mnuHideExplorer_Click(object sender, RoutedEventArgs e)
        {
            if (colExplorer.Width == new GridLength(0, GridUnitType.Pixel))
            {
                colExplorer.Width = new GridLength(300, GridUnitType.Pixel);
                colExpander.Width = new GridLength(45, GridUnitType.Pixel);
            }
            else
            {
                colExplorer.Width = new GridLength(0, GridUnitType.Pixel);
                colExpander.Width = new GridLength(0, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Builds a two-column Property/Value table for the named table and binds it to `grdGrid`.
        /// When there is no database or no such table, the grid shows only the name and
        /// Found=false. `Rebind` runs in both cases.
        /// </summary>
        public void TableSelectionChangedEvent(string table)
        {
            try
            {
                RTable rtable = UIStructure.database != null ? UIStructure.database.FindTable(table) : null;
                if (rtable != null)
                {
                    // The description and grid are cleared first. If building the rows throws, the
                    // catch below leaves them empty instead of showing the previous table.
                    txtPropertyDescription.Text = "";
                    this.grdGrid.ItemsSource = null;
                    DataTable dataTable = new DataTable();
                    dataTable.Columns.Add("Property");
                    dataTable.Columns.Add("Value");
                    dataTable.Rows.Clear();
                    try
                    {
                        dataTable.Rows.Add(new object[] { "Name", rtable.name });
                        // The "#,##" format inserts group separators, so 1234567 shows as
                        // "1,234,567". A count of 0 produces an empty string.
                        dataTable.Rows.Add(new object[] { "Records", rtable.records.ToString("#,##") });
                        // The Fields row counts plain fields and datasets together, so 5 fields
                        // and 2 datasets show 7.
                        dataTable.Rows.Add(new object[] { "Fields", rtable.fields.Count + rtable.datasets.Count });
                        // primary to
                        string s = "";
                        // `s1` starts empty and becomes a line break after the first match.
                        // Matches Orders and Customers therefore give "Orders\r\nCustomers" with
                        // no leading break.
                        string s1 = "";
                        foreach (RTable r in UIStructure.database.GetSortedTables(false))
                        {
                            // "Primary To" lists each table r for which a primary-to-foreign join
                            // runs from the selected table to r, in the order
                            // `GetSortedTables(false)` returns them.
                            if (UIStructure.database.FindP2FJoin(rtable, r) != null)
                            {
                                s += s1 + r.name;
                                s1 = "\r\n";
                            }
                        }
                        if (s != "")
                        {
                            dataTable.Rows.Add(new object[] { "Primary To", s });
                        }
                        // foreign to
                        s = "";
                        s1 = "";
                        foreach (RTable r in UIStructure.database.GetSortedTables(false))
                        {
                            // "Foreign To" uses the reverse lookup, with r as the first argument
                            // and the selected table as the second. The row is added only when at
                            // least one table matches.
                            if (UIStructure.database.FindF2PJoin(r, rtable) != null)
                            {
                                s += s1 + r.name;
                                s1 = "\r\n";
                            }
                        }
                        if (s != "")
                        {
                            dataTable.Rows.Add(new object[] { "Foreign To", s });
                        }
                        if (rtable.creatorMethod != "")
                        {
                            dataTable.Rows.Add(new object[] { "Method", rtable.creatorMethod });
                        }
                        if (rtable.createdTime != "")
                        {
                            dataTable.Rows.Add(new object[] { "Created", rtable.createdTime });
                        }
                        if (rtable.injected)
                        {
                            dataTable.Rows.Add(new object[] { "Injected", "True" });
                            // The HomePath row appears only when the source document has an
                            // "hpOnline" key. Its boolean value picks Online or Offline.
                            if (rtable.sourceDoc != null && rtable.sourceDoc.Contains("hpOnline"))
                            {
                                dataTable.Rows.Add(new object[] { "HomePath", GetBooleanOrFalse(rtable.sourceDoc, "hpOnline") ? "Online" : "Offline" });
                            }
                            if (rtable.injectedSource != null)
                            {
                                string formatTableProject = GetString(rtable.injectedSource, "project");
                                // An empty project, or the literal "~~EXTERNAL~~", adds no "Inj
                                // Source" row.
                                if (formatTableProject != "" && formatTableProject != "~~EXTERNAL~~")
                                {
                                    dataTable.Rows.Add(new object[] { "Inj Source", formatTableProject });
                                }
                                formatTableProject = GetString(rtable.injectedSource, "createdTime");
                                if (formatTableProject != "")
                                {
                                    dataTable.Rows.Add(new object[] { "Inj Source Date", formatTableProject });
                                }

                                // A non-empty package name gives a Package row. Otherwise the row
                                // reports the injected source's "isPackage" flag, read through
                                // `GetBooleanOrFalse`.
                                if (rtable.package != "")
                                {
                                    dataTable.Rows.Add(new object[] { "Package", rtable.package });
                                }
                                else
                                {
                                    dataTable.Rows.Add(new object[] { "Is Package", GetBooleanOrFalse(rtable.injectedSource, "isPackage") });
                                }
                            }
                        }
                        
                        // The description, the binding and the switch to the properties tab happen
                        // only after every row was added without error.
                        txtPropertyDescription.Text = rtable.description;
                        this.grdGrid.ItemsSource = dataTable.DefaultView;
                        properyTab.IsSelected = true;
                    }
                    catch
                    {
                    }
                }
                else
                {
                    DataTable dataTable = new DataTable();
                    dataTable.Columns.Add("Property");
                    dataTable.Columns.Add("Value");
                    dataTable.Rows.Add(new object[] { "Name", table });
                    dataTable.Rows.Add(new object[] { "Found", false });
                    this.grdGrid.ItemsSource = dataTable.DefaultView;
                }
                this.grdGrid.Rebind();
            }
            catch { }
        }

        /// <summary>
        /// The choice of the counts tab is remembered only while a field is the context. Tab
        /// changes made while a table is selected therefore leave the user's preference as it was.
        /// </summary>
        private void contextTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (contextIsField)
            {
                showingCounts = countTab.IsSelected;
            }
        }

        /// <summary>
        /// Re-enables the counts tab for fields and reselects it when the user last had it open for
        /// a field.
        /// </summary>
        internal void FieldSelectionChanged()
        {
            countTab.IsEnabled = true;
            contextIsField = true;
            if (showingCounts)
            {
                countTab.IsSelected = true;
            }
        }

        /// <summary>
        /// Tables have no counts, so the tab is disabled and later tab changes are no longer
        /// recorded as the counts preference.
        /// </summary>
        internal void TableSelectionChanged()
        {
            countTab.IsEnabled = false;
            contextIsField = false;
        }

        private void fvCtrl_Loaded_1(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Creating a template requires an active project.
        /// </summary>
        private void lblCreateTemplate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (UISystem.activeproject != null)
                CreateTemplate();
        }

        /// <summary>
        /// Editing requires a non-empty template list with a selection.
        /// </summary>
        private void lblEditTemplate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((lstTemplates.Items.Count > 0) && (lstTemplates.SelectedItems.Count > 0))
                EditTemplate();
        }

        /// <summary>
        /// Same guard as editing, so a delete never runs without a selected template.
        /// </summary>
        private void lblDeleteTemplate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((lstTemplates.Items.Count > 0) && (lstTemplates.SelectedItems.Count > 0))
                DeleteTemplate();
        }

        private void lblTemplateDataView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TemplateDataView();
        }

        /// <summary>
        /// Duplicates the selected left-pane tab by serializing its control to a report document
        /// under a new name and opening that as a new report. The label is read from
        /// `tabBarL.Items` at the same index as the control in `tabL.Children`. Controls that don't
        /// implement `ICanSerializeReport`, or that return a null document, produce nothing, and
        /// errors are swallowed.
        /// </summary>
        private void DuplicateLeftTab(object sender, RoutedEventArgs e)
        {
            if ((leftSelectedTab != null) && (tabL.Children.Count > 0))
            {
                try
                {
                    int i = FindLeftSelectedIndex(leftSelectedTab);
                    string s = ((CustomControls.TabItemTool)((tabBarL.Items))[i]).GetLabel();
                    // The prefix test ignores case, so "Sales" becomes "Copy Of Sales", while
                    // "copy of Sales" stays as it is rather than becoming "Copy Of copy of Sales".
                    s = s.ToLower().StartsWith("copy of") ? s : "Copy Of " + s;
                    ICanSerializeReport ce = tabL.Children[i] as ICanSerializeReport;
                    if (ce != null)
                    {
                        BsonDocument doc = ce.SerializeReport(0, s);
                        if (doc != null)
                        {
                            Report.OpenReportInWindowOrTable(new Report(doc));
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Right-pane counterpart of `DuplicateLeftTab`: the same naming and serialization, using
        /// `tabBarR` and `tabR` at matching indexes.
        /// </summary>
        private void DuplicateRightTab(object sender, RoutedEventArgs e)
        {
            if ((rightSelectedTab != null) && (tabR.Children.Count > 0))
            {
                try
                {
                    int i = FindRightSelectedIndex(rightSelectedTab);
                    string s = ((CustomControls.TabItemTool)((tabBarR.Items))[i]).GetLabel();
                    s = s.ToLower().StartsWith("copy of") ? s : "Copy Of " + s;
                    ICanSerializeReport ce = tabR.Children[i] as ICanSerializeReport;
                    if (ce != null)
                    {
                        BsonDocument doc = ce.SerializeReport(0, s);
                        if (doc != null)
                        {
                            Report.OpenReportInWindowOrTable(new Report(doc));
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Toggles the static truncation flag shared by all `TabItemTool` tabs and saves it. The
        /// header names the mode a second click would switch to.
        /// </summary>
        private void ToggleTabTruncate_changeCheckable(object sender, RoutedEventArgs e)
        {
            CustomControls.TabItemTool.truncateTabs = !CustomControls.TabItemTool.truncateTabs;
            BTools.SaveToUserSection("truncateTabs", CustomControls.TabItemTool.truncateTabs);
            mnuTabTruncation.Header = CustomControls.TabItemTool.truncateTabs ? "Full Tab Names" : "Truncate Tab Names";
        }

        /// <summary>
        /// Flips and saves the shortcut mode. The header offers the other mode.
        /// </summary>
        private void ToggleTreeShortcutsOnShift_changeCheckable(object sender, RoutedEventArgs e)
        {
            treeShortcutsOnShift = !treeShortcutsOnShift;
            BTools.SaveToUserSection("treeShortcutsOnShift", treeShortcutsOnShift);
            mnuTreeShortcuts.Header = treeShortcutsOnShift ? "Set Quick Tree Shortcuts" : "Set Tree Shortcuts On Shift";            
        }

        /// <summary>
        /// Reuses the first `RunnerControl` found, searching the left pane before the right, and
        /// selects its tab. A new runner tab is opened only when neither pane has one. The text is
        /// then loaded and run, or only loaded, depending on `run`. A null text does nothing.
        /// </summary>
        internal static void OpenInRunner(string v, bool run)
        {
            if (v != null)
            {
                RunnerControl runner = null;
                foreach (var item in main.tabL.Children)
                {
                    if(runner == null)
                    {
                        runner = item as RunnerControl;
                        if (runner != null)
                        {
                            main.SelectLeftTab(main.tabL.Children.IndexOf(runner));
                            break;
                        }
                    }
                }
                // The `runner == null` check inside this loop keeps a runner found on the left
                // from being replaced by one on the right.
                foreach (var item in main.tabR.Children)
                {
                    if (runner == null)
                    {
                        runner = item as RunnerControl;
                        if (runner != null)
                        {
                            main.SelectRightTab(main.tabR.Children.IndexOf(runner));
                            break;
                        }
                    }
                }
                if (runner == null)
                {
                    runner = new RunnerControl(null);
                    OpenWindowOrTab("Runner", runner, false);
                }
                runner.SetTextAndRun(v, run);
            }
        }

        /// <summary>
        /// A click on text inside the tab header, while the Data tab is already selected, sends the
        /// "tree" command to the field selector.
        /// </summary>
        private void TabItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (DataTab.IsSelected)
            {
                if (e.OriginalSource is System.Windows.Controls.TextBlock)
                {
                    fieldSelectorControl.ProcessCommand("tree");
                }
            }
        }

        private void mnuCreatePackage_Click(object sender, RoutedEventArgs e)
        {
            new CreatePackage()
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = this
            }.Show();
        }

        /// <summary>
        /// Asks for a package name, defaulting to the active project name followed directly by a
        /// UTC timestamp in yyyy-MM-dd-HH-mm-ss form. Cancelling returns null and does nothing. The
        /// window is disabled while the CreatePackage request runs on a worker task. The result is
        /// reported back on the dispatcher, which re-enables the window.
        /// </summary>
        private void mnuLittleCreatePackage_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.activeproject != null)
            {
                try
                {
                    string name = GetFromDialog("Name For Package:", UISystem.activeproject + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss"));
                    if (name != null)
                    {
                        IsEnabled = false;
                        BusyThenWaitForRendered();
                        Task.Factory.StartNew(() =>
                        {
                            Thread.Sleep(100);
                            ARaw call = null;
                            try
                            {
                                // The fixed options come from this JSON text. The name and project
                                // values are filled in afterwards, because they vary per call.
                                BsonDocument doc = BMongoTools.Serialize(@"
                                {
                                  ""method"": ""CreatePackage"",
                                  ""includeProjectMetadata"": true,
                                  ""createMetafile"": true,
                                  ""autoLock"": false,
                                  ""push"": true,
                                }
                                ");
                                // "targetProject" and "project" are both set to the active
                                // project, so the package is built from and for the same project.
                                doc["name"] = name;
                                doc["targetProject"] = UISystem.activeproject;
                                doc["project"] = UISystem.activeproject;
                                call = new ARaw(doc);
                                // `Execute` runs synchronously on the worker thread, so the
                                // dispatcher callback below sees the finished call.
                                call.Execute();
                            }
                            catch { }
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    this.IsEnabled = true;
                                    WaitForRenderedThenDone();
                                    // If the request could not be built, `call` is still null
                                    // here. The exception from `Succeeded` is caught below and its
                                    // message is shown.
                                    if (call.Succeeded())
                                    {
                                        MessageDialog.Show("", "Package Created");
                                    }
                                    else
                                    {
                                        MessageDialog.Show("Package Failed", call.ReportErrors(""));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageDialog.Show("", ex.Message);
                                }
                                this.IsEnabled = true;
                                WaitForRenderedThenDone();
                            }));
                        });
                    }
                }
                catch (Exception ex)
                {
                    MessageDialog.Show("", ex.Message);
                }
            }
        }
        /// <summary>
        /// Passes the failed call to the field selector. When the call has error text, it also
        /// switches to the Data tab so the structure errors are in view. Nothing happens until
        /// `main` and its field selector exist.
        /// </summary>
        internal static void StructureError(ABase call)
        {
            if (main != null && main.fieldSelectorControl != null)
            {
                main.fieldSelectorControl.StructureError(call);
                if (call != null && call.ReportErrors("") != "")
                {
                    main.DataTab.IsSelected = true;
                }
            }
        }

        private void mnuCampaignSelection_Local_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Campaigns", new CampaignViewerControl2(true), false);
        }

        private void mnuCampaignSelection_Remote_Click(object sender, RoutedEventArgs e)
        {
            OpenWindowOrTab("Campaigns", new CampaignViewerControl2(false), false);
        }

        /// <summary>
        /// The template combo box is enabled only when the login's feature list contains 28.
        /// </summary>
        private void CreateCampaign_Click(object sender, RoutedEventArgs e)
        {
            ExportCampaignFileDialog dlg = new ExportCampaignFileDialog(null)
            {
                Owner = main
            };
            dlg.cbTemplate.IsEnabled = ASystemLogin.features.Contains(28);
            dlg.Show();
        }

        /// <summary>
        /// Rebuilds the context menu on every press. It offers View plus a toggle labelled with the
        /// mode it would switch to. The menu is scaled for the login and anchored to the icon that
        /// was pressed.
        /// </summary>
        private void ProjectError_PreviewMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(MelvaVex.BCommon.MenuHelper.CreateMenu("View", ProjectError_View));
            if (steadyErrorIcon)
            {
                menu.Items.Add(MelvaVex.BCommon.MenuHelper.CreateMenu("Flash Icon", MakeIconSteady_Click));
            }
            else
            {
                menu.Items.Add(MelvaVex.BCommon.MenuHelper.CreateMenu("Steady Icon", MakeIconSteady_Click));
            }
            Login.Scale(menu);
            menu.PlacementTarget = sender as UIElement;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows the dependency report in a `PythonPad` used only as a viewer: Build is hidden and
        /// Cancel becomes Close. Does nothing when there is no report.
        /// </summary>
        private void ProjectError_View(object sender, RoutedEventArgs e)
        {
            if (UISystem.report != null)
            {
                PythonPad y = new PythonPad(UISystem.report)
                {
                    Title = "System Dependencies Changed"
                };
                y.btnBuild.Visibility = Visibility.Collapsed;
                y.btnCancel.Content = "Close";
                y.btnCancel.Margin = new Thickness(0, 0, 10, 0);
                y.Width = 800;
                y.Height = 400;
                y.Show();
            }
        }

        private void MakeIconSteady_Click(object sender, RoutedEventArgs e)
        {
            steadyErrorIcon = !steadyErrorIcon;
        }

        /// <summary>
        /// Runs every 500 ms. `errorOn = !errorOn || steadyErrorIcon` alternates red and
        /// transparent when flashing, a full cycle per second. In steady mode it stays true, so the
        /// icon stays red. While `UISystem.report` is null the colour stops changing.
        /// </summary>
        private void errorIconTimer_Timer(object sender, EventArgs e)
        {
            if (UISystem.report != null)
            {
                erOn = new SolidColorBrush(Colors.Red);
                erOff = new SolidColorBrush(Colors.Transparent);
                errorOn = !errorOn || steadyErrorIcon;
                ProjectError.Foreground = errorOn ? erOn : erOff;
            }
        }

        /// <summary>
        /// Shows the error icon and creates the timer only on the first call. Later calls reuse the
        /// running timer instead of adding another `Tick` handler.
        /// </summary>
        internal void SetupProjectError()
        {
            ProjectError.Visibility = Visibility.Visible;
            if (errorIconTimer == null)
            {
                errorIconTimer = new DispatcherTimer();
                errorIconTimer.Tick += new EventHandler(errorIconTimer_Timer);
                errorIconTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                errorIconTimer.Start();
            }
        }

        /// <summary>
        /// Clears the report and the cached collection response and hides the icon. The timer keeps
        /// ticking, but its handler does nothing while the report is null.
        /// </summary>
        public static void ResetDependencyError()
        {
            UISystem.report = null;
            lastAGetCollection_Reponse = null;
            main.ProjectError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the package wizard modally. Its delete button is shown only to admins.
        /// </summary>
        private void mnuPackages_Click(object sender, RoutedEventArgs e)
        {
            InjectPackageWizard ipw = new InjectPackageWizard(null,true);
            Adopt(ipw);
            ipw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (Login.IsAdmin())
            {
                ipw.btnDelete.Visibility = Visibility.Visible;
            }
            ipw.ShowDialog();
        }

        /// <summary>
        /// Repopulates the recent-script submenu each time New Script is pressed, and hides the
        /// submenu root when the runner adds no entries.
        /// </summary>
        private void mnuNewScript_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mnuScriptEditorRoot.Items.Clear();
            try
            {
                ScriptRunnerControl.SetupExternalRecentOpenMenu(mnuScriptEditorRoot, RecentScript_Clicked);

                if (mnuScriptEditorRoot.Items.Count > 0)
                {
                    mnuScriptEditorRoot.Visibility = Visibility.Visible;
                }
                else
                {
                    mnuScriptEditorRoot.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets the global script runner open the recent script. If no project is active
        /// afterwards, it opens the project named in the runner's project box through a modal
        /// dialog.
        /// </summary>
        private void RecentScript_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                globalScriptRunner.Recent_Clicked(sender, e);
                if (UISystem.activeproject == null)
                {
                    new OpeningProjectDialog(globalScriptRunner.txtProject.Text, false).ShowDialog();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when a window of type T is open in the application.
        /// </summary>
        private static bool IsWindowInstantiated<T>() where T : Window
        {
            foreach (Window w in Application.Current.Windows)
            {
                if (w is T)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only one `Variables` window may exist. When one is already open, the click returns
        /// without activating it.
        /// </summary>
        private void mnuVariables_Click(object sender, RoutedEventArgs e)
        {
            if (IsWindowInstantiated<Variables>())
            {
                return;
            }

            Variables v = new Variables()
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = this,
            };
            v.Show();
            v.Activate();
            v.Focus();
        }

        private void miEditSetTemplate_Click(object sender, RoutedEventArgs e)
        {
            EditSetTemplate();
        }

        /// <summary>
        /// Passes the selected target set, or null when the selection isn't a `Set`, to a modeless
        /// `AddTemplate` window opened with `true`.
        /// </summary>
        private void EditSetTemplate()
        {
            var dlg = new AddTemplate(trTargetSets.SelectedItem as Set, true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = this
            };
            dlg.Show();
        }

        /// <summary>
        /// Opens the project's Discovery URL with the shell's default handler. Any failure,
        /// including getting the URL, shows one generic message.
        /// </summary>
        private void mnuOpenDiscovery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                String url = GallaRio.Comms.BSCon.GetDiscoveryURLForProject();
                new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = url
                    }
                }.Start();
            }
            catch
            {
                MessageDialog.Show("", "Error opening project in Discovery");
            }
        }

        /// <summary>
        /// Creating a template from an Excel file requires an active project.
        /// </summary>
        private void lblCreateTemplateFromFile_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (UISystem.activeproject != null)
                CreateTemplateFromExcelFile();
        }

        /// <summary>
        /// Opens the Excel template window modelessly, centred on the screen and owned by the main
        /// window.
        /// </summary>
        private void CreateTemplateFromExcelFile()
        {
            (new CreateTemplateExcel()
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = this
            }).Show();
        }
    }
}
