/*
 * Sets up and tears down the main application window. The constructor first stores this instance
 * in the static main and applies the dark theme if enabled. It then builds the XAML components and
 * removes or hides menus, tabs and popup items according to each Login permission check. After
 * that it loads the user's saved preferences and wires the key, Loaded and Closing handlers. The
 * static helpers reach the window through main and walk the children of the left grid (tabL) and
 * then the right grid (tabR) to notify profile controls, refresh audit controls or rebuild the tab
 * layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.Comms;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private CustomProfileSorter customSorter = new CustomProfileSorter();
        readonly private MaterialDesignThemes.Wpf.PaletteHelper _paletteHelper = new MaterialDesignThemes.Wpf.PaletteHelper();

        /// <summary>
        /// Reset to true whenever ResetWindowsAndTabs rebuilds the layout.
        /// </summary>
        private bool droppedOnLeft = true;
        /// <summary>
        /// Column width of 30 used for the right panel while it is closed; the constructor applies
        /// it and hides the panel.
        /// </summary>
        private System.Windows.GridLength rightPanelClosedWidth = new System.Windows.GridLength(30.0);
        [SuppressMessage("Major Code Smell", "S1450:Private fields only used as local variables in methods should become local variables", Justification = "<Pending>")]
        private bool contextIsField = true;
        private bool showingCounts = true;
        private SolidColorBrush erOn = new SolidColorBrush(Colors.Red);
        private SolidColorBrush erOff = new SolidColorBrush(Colors.Transparent);
        
        public MainWindow()
        {
            // Set before anything else, so static members of this class that reach the window
            // through main see this instance.
            main = this;
            // The Telerik palette and application theme are set before InitializeComponent, so the
            // controls built from the XAML are created after the theme is in place.
            if (App.DARKMODE) {
                Telerik.Windows.Controls.Office2019Palette.LoadPreset(Telerik.Windows.Controls.Office2019Palette.ColorVariation.Gray);
                Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Office2019Theme();
                mainMenuBackgroundbackgroud = new SolidColorBrush(Color.FromRgb(47, 47, 47));
            }

            // Stays true through the permission trimming and the DataSetTool/TabItemTool setup,
            // and is cleared just before scaling and handler wiring below.
            initializing = true;
            InitializeComponent();
            UISystem.Style(this);
            // Registered with handledEventsToo set to true, so txtGrid_MouseMove still runs when a
            // child control has already marked the mouse move as handled.
            txtGrid.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(txtGrid_MouseMove), true);
            BTools.LoadHelp();
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            fieldSelectorControl.isFromMainWindow = true;
            BTools.ReplaceTabHeaderWithLabel(tiReports);
            BTools.ReplaceTabHeaderWithLabel(tiTargetsets);
            BTools.ReplaceTabHeaderWithLabel(tiTemplates);
            BTools.ReplaceTabHeaderWithLabel(DataTab);
            // Captured after the XAML and UISystem.Style have been applied, so it records the
            // styled default font.
            defaultFontFamily = txtProjectName.FontFamily;
            defaultFormStyling = new DashBoardExControl.FormStyling();

            if (App.DARKMODE) {
                ToggleBaseColour(true);
                mainMenu.Background = mainMenuBackgroundbackgroud;
                datasetToolbarBorder.Background = mainMenuBackgroundbackgroud;
            }

            // Pull Results is shown only when feature 29 is in the login's feature list and the
            // user is also a beta user for compound result push/pull; otherwise it is collapsed.
            if (ASystemLogin.features.Contains(29) && BTools.IsBetaUser(BTools.BETA_FEATURES.COMPOUND_RESULT_PUSH_PULL)) {
                mnuPullResults.Visibility = Visibility.Visible;
            } else {
                mnuPullResults.Visibility = Visibility.Collapsed;
            }
            
            RightHandPanel.SetPanel(rightPanel);

            // Set the width of the right hand panel
            this.rightPanelColumn.Width = rightPanelClosedWidth;
            this.rightPanel.Visibility = Visibility.Hidden;
            // The open width is 520 scaled by the reciprocal of Login.SCALE. It is kept for when
            // the panel opens, while the column starts at the closed width.
            this.rightPanelOpenWidth = new GridLength(520 * (1 / Login.SCALE));

            // Calling the handler with null sender and arguments applies the current tooltip
            // setting at startup.
            ToolTips_changeCheckable(null, null);

            App.ExperimentalFeatures();

            // Local history needs both the GITLIKE storage mode and feature 19. Package creation
            // is disabled in any other mode, and may also be removed further down by permission.
            if (UISystem.scriptStorageOperatingMode == "GITLIKE" && ASystemLogin.features.Contains(19)) {
                mnuLocalHistory.Visibility = Visibility.Visible;
            } else {
                mnuLocalHistory.Visibility = Visibility.Collapsed;
            }

            if (UISystem.scriptStorageOperatingMode != "GITLIKE") {
                mnuLittleCreatePackage.IsEnabled = false;
            }

            mnuModelling.IsEnabled = true;

            ResetPlugins();

            cmToolbar = new ContextMenu();
            cmToolbar.Items.Add(MenuHelper.CreateMenu("Delete All", DeleteEntireToolbar));
            Login.Scale(cmToolbar);
            toolbar.ContextMenu = cmToolbar;

            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
            tiTemplates.Background = lightGrayBrush;
            tiReports.Background = lightGrayBrush;
            tiTargetsets.Background = lightGrayBrush;
            DataTab.Background = whiteBrush;

            // The first three tabs are taken by reference before any removal, because removing by
            // index would shift the later tabs down. The control must hold at least three items,
            // or the indexer throws.
            if (!Login.AllowsProjectExplorer()) {
                // 
                // When projects cannot be opened, remove the project view tabs.
                //

                UIElement one = tcTHS.Items[0] as UIElement;
                UIElement two = tcTHS.Items[1] as UIElement;
                UIElement three = tcTHS.Items[2] as UIElement;


                this.tcTHS.Items.Remove(one);
                this.tcTHS.Items.Remove(two);
                this.tcTHS.Items.Remove(three);
            }

            if (!Login.AllowsOpenRecent()) {
                mainMenu.Items.Remove(mnuOpenRecent);
            }

            if (!Login.AllowsDatasetCollection()) {
                tiCollections.Visibility = Visibility.Collapsed;
            }

            // From here, a missing permission removes the menu item from its parent. Some items
            // are only collapsed instead, so they stay in the collection.
            if (!Login.AllowsAnalytics()) {
                mainMenu.Items.Remove(mnuAnalyse);
            }
            if (!Login.AllowsAnalyticsExtentions()) {
                mnuAnalysisPlugins.Visibility = Visibility.Collapsed;
                mnuAnalysisPluginsSep.Visibility = Visibility.Collapsed;
            }
            if (!Login.AllowsAnalyticsFormatters()) {
                mnuAnalyse.Items.Remove(mnuRecordFormatters);
            }
            // Modelling is removed from both the main menu and the reports tab control.
            if (!Login.AllowsModelling()) {
                mainMenu.Items.Remove(mnuModelling);
                tcReportsTabControl.Items.Remove(tiModels);
            }
            if (!Login.AllowsTools()) {
                mainMenu.Items.Remove(mnuTools);
            }
            if (!Login.AllowsCompoundResultset()) {
                sepCompoundResultset.Visibility = Visibility.Collapsed;
                mnuTools.Items.Remove(miCompoundResultSet);

            }
            if (!Login.AllowsWorkbook()) {
                mnuTools.Items.Remove(miWorkbook);
            }
            if (!Login.AllowsEngineering()) {
                mainMenu.Items.Remove(mnuCreate);

            }
            if (!Login.AllowsScriptEditor()) {
                mainMenu.Items.Remove(mnuNewScript);
            }

            if (!Login.AllowsProjectLocking()) {
                miFile.Items.Remove(mnuLock);
            }

            if (!Login.AllowsTableOrdering()) {
                miFile.Items.Remove(mnuOrderTables);
            }

            if (!Login.AllowsQuickLoad()) {
                QuickLoadSeparator.Visibility = Visibility.Collapsed;
                miFile.Items.Remove(mnuQuickLoad);
            }

            if (!Login.AllowsShowHideTables()) {
                miFile.Items.Remove(mnuShowHideTables);
            }

            if (!Login.AllowsShowHideFields()) {
                HiddenFieldSeparator.Visibility = Visibility.Collapsed;
                miFile.Items.Remove(mnuToggleHidden);
            }

            if (!Login.AllowsCreatePackage()) {
                CreatePackageSeparator.Visibility = Visibility.Collapsed;
                miFile.Items.Remove(mnuLittleCreatePackage);
            }

            if (!Login.AllowsCreateProject()) {
                miFile.Items.Remove(mnuNew);
            }

            if (!Login.AllowsDetailsAndAudit()) {
                mnuAnalyse.Items.Remove(mnuDataAudit);
                mnuAnalyse.Items.Remove(mnuGetDetails);
            }
            // The analyse separator is hidden only when the field-analysis item and the
            // audit/details items have both been removed.
            if (!Login.AllowsAnalyzeField()) {
                mnuAnalyse.Items.Remove(mnuAnalyzeField);
                if (!Login.AllowsDetailsAndAudit()) {
                    sepAnalyze.Visibility = Visibility.Collapsed;
                }
            }

            if (!Login.AllowsAnalyticsFormatters()) {
                mnuAnalyse.Items.Remove(mnuRecordFormatters);
            }

            // Non-admins lose the locks menu; admin status is checked again below for miAdmin, the
            // cache buttons and the help editor.
            if (!Login.IsAdmin()) {
                miFile.Items.Remove(mnuLocks);

            }

            if (!Login.AllowsProjectManage()) {
                miFile.Items.Remove(mnuManageProjects);
            }

            if (!Login.AllowsCampaigns()) {
                miCampaign.Visibility = Visibility.Collapsed;
            }

            // With creation still allowed, the template popup keeps only miTemplateDataview and
            // miCreateTemplate. Without it, only miTemplateDataview stays and the create label is
            // hidden. Each popup item is cast to MenuItem, so a non-MenuItem entry would throw.
            if (!Login.AllowsTemplateEditing()) {
                ContextMenu popupCmTemplate = FindResource("cmTemplatePopup") as ContextMenu;
                ContextMenu cmTemplatePopup;

                if (Login.AllowsTemplateCreate()) {
                    foreach (MenuItem menuItem in popupCmTemplate.Items) {
                        if (!(menuItem.Name == "miTemplateDataview") && !(menuItem.Name == "miCreateTemplate")) {
                            menuItem.Visibility = Visibility.Collapsed;
                        }
                    }
                } else {
                    foreach (MenuItem menuItem in popupCmTemplate.Items) {
                        if (menuItem.Name != "miTemplateDataview") {
                            menuItem.Visibility = Visibility.Collapsed;
                        }
                    }
                    this.lblCreateTemplate.Visibility = Visibility.Hidden;
                }

                // The create-only popup is hidden only when creation is also disallowed. The edit,
                // delete and from-file labels are hidden whenever editing is disallowed.
                cmTemplatePopup = FindResource("cmTemplateCreateOnlyPopup") as ContextMenu;
                if (!Login.AllowsTemplateCreate()) {
                    cmTemplatePopup.Visibility = Visibility.Hidden;
                }

                lblCreateTemplate.Margin = new Thickness(0, 0, 0, 0);
                lblEditTemplate.Visibility = Visibility.Hidden;
                lblDeleteTemplate.Visibility = Visibility.Hidden;
                lblCreateTemplateFromFile.Visibility = Visibility.Hidden;
            }

            // Without dataset editing, the set popup keeps only miEditSet visible.
            if (!Login.AllowsDatasetEditing()) {
                ContextMenu popup = FindResource("cmSetPopup") as ContextMenu;
                foreach (MenuItem menuItem in popup.Items) {
                    if (menuItem.Name != "miEditSet") {
                        menuItem.Visibility = Visibility.Collapsed;
                    }
                }
                // When imports are not allowed, the import popup's items are hidden.
                ContextMenu cmImportPopup = FindResource("cmImportOnlyPopup") as ContextMenu;
                // miImportList2 always stays. The other items are collapsed only if
                // AllowsImportList is false, so with import lists allowed this popup is left
                // unchanged.
                foreach (MenuItem menuItem in cmImportPopup.Items) {
                    if (menuItem.Name != "miImportList2" && !Login.AllowsImportList()) {
                        menuItem.Visibility = Visibility.Collapsed;
                    }
                }
            }

            if (!Login.usingComplexLogin) {
                miChangePassword.Visibility = Visibility.Collapsed;
            }

            // Fills recentProjects by reference from the user section before the Open Recent menu
            // is built from it.
            BTools.LoadFromUserSection("recent_projects", ref recentProjects);
            SetRecentProjectMenu();

            // Outside tab mode the left tab bar is hidden but still positioned. The right bar
            // always starts hidden, and ResetWindowsAndTabs restores this same layout.
            if (!Login.TABMODE) {
                tabBarL.Visibility = Visibility.Hidden;
                tabLborder.Visibility = Visibility.Hidden;
            }
            Position(tabBarL, 0, 0, 1, 2);
            Position(tabLborder, 1, 0, 2, 2);

            tabBarR.Visibility = Visibility.Hidden;
            tabRBorder.Visibility = Visibility.Hidden;

            miAdmin.Visibility = (Login.IsAdmin() ? Visibility.Visible : Visibility.Hidden);

            CustomControls.DataSetTool.Init();
            CustomControls.TabItemTool.Init();

            // Scaling of the whole window and the field selector wiring happen only after
            // initialization is marked finished.
            initializing = false;
            Login.Scale(this, MainGrid);
            // Table changes go to this window's TableSelectionChangedEvent and right clicks to
            // FieldSelectorRightClick, and the selector keeps a back reference through mainWindow.
            this.fieldSelectorControl.SetSelectionChanged(this.fvCtrl.SelectionChangedEvent);
            this.fieldSelectorControl.SetTableSelectionChanged(TableSelectionChangedEvent);
            this.fieldSelectorControl.SetPreviewRightClick(FieldSelectorRightClick);
            this.fieldSelectorControl.mainWindow = this;
            if (!UIConfig.EnableWindowOfWindows) {
                mainMenu.Items.Remove(miWindow);
            }

            // Each popup is looked up from the resources and scaled once. The import-only popup
            // also becomes the context menu of the target-set tree.
            setPopup = FindResource("cmSetPopup") as ContextMenu;
            Login.Scale(setPopup);
            importListPopup = FindResource("cmImportOnlyPopup") as ContextMenu;
            Login.Scale(importListPopup);
            this.trTargetSets.ContextMenu = importListPopup;
            this.CreateContextMenuSystem();
            cmRectPopup = FindResource("cmRectPopup") as ContextMenu;
            Login.Scale(cmRectPopup);
            cmMainDropPop = FindResource("cmMainDropPop") as ContextMenu;
            Login.Scale(cmMainDropPop);

            if (cmRectPopup != null) {
                foreach (object item in cmRectPopup.Items) {
                    if (item.GetType() == typeof(MenuItem)) {
                        MenuItem menuItem = (MenuItem)item;
                        if (menuItem.Header.ToString() == "Smart Selector 3") {

                            break;
                        }
                    }
                }
            }

            // Only admins see the cache on/off buttons and toggle; the flag is kept in
            // isAdminSystem.
            this.isAdminSystem = Login.IsAdmin();
            if (this.isAdminSystem) {
                this.bCacheOff.Visibility = Visibility.Visible;
                this.bCacheOn.Visibility = Visibility.Visible;
                this.tglCache.Visibility = Visibility.Visible;
            }

            // Later code that needs the UI thread can use this window's dispatcher through
            // ABase.dispatcher.
            ABase.dispatcher = base.Dispatcher;
            globalScriptRunner = new ScriptRunnerControl(null);
            this.trTargetSets.Items.Clear();    // Remove the default added in XAML required for XAML to compile.
            this.trCollections.Items.Clear();   // Remove the default added in XAML required for XAML to compile.
            // The ini value is read as false when it is absent. The palette menu is checked only
            // when the system-wide palette is on.
            UISystem.systemWidePalette = BMongoTools.GetBooleanOrFalse(BTools.GetIni(), "systemWidePalette");
            UISystem.SetDefaultRealmPalette(UserProfile.defaultPaletteId);
            if (UISystem.systemWidePalette) {
                mnuPalettesystemWide.IsChecked = true;
            }

            UpdateTitle();

            // The shown name is cut at the first '@', for example "user@host" becomes "user";
            // names without '@' are shown whole.
            string userName = Login.GetUserName();
            if (userName.Contains("@")) {
                userName = userName.Substring(0, userName.IndexOf("@"));
            }

            txtUserName.Header = userName;

            if (!Login.offLine) {
                // A stored port of 0 means none is set, so 5555 is used. The check waits up to
                // 10 seconds.
                if (!OAClientSocket.IsPortOpen(UserProfile.url, UserProfile.port == 0 ? 5555 : UserProfile.port, TimeSpan.FromSeconds(10))) {
                    // A failed port check only shows a message; construction continues.
                    MessageDialog.Show("Login Error", "Server or URL Port Incorrect. Correct settings and restart UI");
                } else {
                    string projectName = UserProfile.activeCredentials.project;
                }
            }

            // miDebug is removed only when its direct parent is a Menu; if it sits under another
            // MenuItem it stays.
            if ((miDebug.Parent as Menu) is not null) {
                ((Menu)miDebug.Parent).Items.Remove(miDebug);
            }

            // The Closing handler can cancel the close when a script is running or unsaved.
            this.Closing += new CancelEventHandler(MainWindow_Closing);

            propertyWindow = new Property();
            // MainWindow_Loaded detaches itself, so the work in it runs only on the first load.
            Loaded += MainWindow_Loaded;
            // The red Help Editor item is added only for admins who are also help admins.
            if (Login.IsAdmin() && BTools.IsHelpAdmin()) {
                mnuTools.Items.Add(MenuHelper.CreateRedMenu("Help Editor", mnuTestHelpEditor));
            }
            RightHandPanel.UpdateHelp("Home");

            // Defaults when no saved value exists are: high resolution false, tab truncation true,
            // tree shortcuts on Shift false. Each menu header names the opposite choice, so with
            // truncation on the item reads "Full Tab Names".
            isHighRes = BTools.LoadFromUserSectionAsBoolean("highresExplorer", false);
            TabItemTool.truncateTabs = BTools.LoadFromUserSectionAsBoolean("truncateTabs", true);
            mnuTabTruncation.Header = (TabItemTool.truncateTabs ? "Full Tab Names" : "Truncate Tab Names");
            treeShortcutsOnShift = BTools.LoadFromUserSectionAsBoolean("treeShortcutsOnShift", false);
            mnuTreeShortcuts.Header = (treeShortcutsOnShift ? "Set Quick Tree Shortcuts" : "Set Tree Shortcuts On Shift");
            mnuScaling.Header = (isHighRes ? "Set Low Resolution Scaling" : "Set High Resolution Scaling");

            // Disable menu items if no project is open
            if (UISystem.activeproject != null) {
                EnableMenuItems(true);
            } else {
                EnableMenuItems(false);
            }

            // Hide scheduler in GIT like OP mode
            if (UISystem.scriptStorageOperatingMode == "GITLIKE") {
                mnuScriptScheduler.Visibility = Visibility.Collapsed;
            }

            SetTips();
        }

        /// <summary>
        /// Only the left Ctrl key counts, so right Ctrl with T is ignored. As a PreviewKeyDown
        /// handler it runs before the focused control receives the key. Nothing happens until main
        /// is set.
        /// </summary>
        public static void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.T && Keyboard.IsKeyDown(Key.LeftCtrl)  && main != null) {
                main.mnuHideExplorer_Click(null, null );
            }
        }


        /// <summary>
        /// Needs main to be set, because both grids are reached through it.
        /// </summary>
        internal static void ProgramedDataModelsChanged() {
            MFProfileControl pc = null;

            // Every profile control in the left area is notified, then every one in the right
            // area.
            foreach (object o in main.tabL.Children) {
                pc = o as MFProfileControl;
                if (pc != null) {
                    pc.ProgramedDataModelsChanged();
                }
            }
            foreach (object o in main.tabR.Children) {
                pc = o as MFProfileControl;
                if (pc != null) {
                    pc.ProgramedDataModelsChanged();
                }
            }
        }

        /// <summary>
        /// Reuses the first FloatingHelpWindow already open and moves it to loc. Otherwise it
        /// creates one, passes it to Adopt and shows it centred without blocking. Does nothing
        /// while main is null.
        /// </summary>
        internal static void OpenFloatingHelp(string loc) {
            if (main != null) {
                foreach (Window w in System.Windows.Application.Current.Windows) {
                    if (w is FloatingHelpWindow) {
                        (w as FloatingHelpWindow).Goto(loc);
                        return;
                    }
                }
                FloatingHelpWindow window = new FloatingHelpWindow();
                window.Goto(loc);
                Adopt(window);
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.Show();
            }
        }
        /// <summary>
        /// Opens the association analysis window centred and without blocking, after passing it to
        /// Adopt.
        /// </summary>
        private void LaunchAssociationDashBoardCreator(object sender, RoutedEventArgs e) {
            AssociationAnalysys window = new AssociationAnalysys();
            Adopt(window);
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();
        }

        /// <summary>
        /// Opens the index dashboard window the same way as the association one.
        /// </summary>
        private void LaunchIndexDashBoardCreator(object sender, RoutedEventArgs e) {
            MakeIndexDashboard window = new MakeIndexDashboard();
            Adopt(window);
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();
        }
        /// <summary>
        /// The property window's owner is set here rather than in the constructor, because WPF only
        /// accepts an owner window that has already been shown. When the marker file exists, an
        /// empty autoOpen opens the File and Open Recent submenus; otherwise the autoOpen path is
        /// opened as if picked from the recent list, and the opening dialog is then shown modally.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            Loaded -= MainWindow_Loaded;
            propertyWindow.Owner = this;
            try {
                if (System.IO.File.Exists("c:/IAmDeveloper")) {
                    if (UISystem.autoOpen == "") {
                        this.miFile.IsSubmenuOpen = true;
                        this.mnuOpenRecent.IsSubmenuOpen = true;
                    } else {
                        // Failures while auto-opening are swallowed here, so the new-script step
                        // below still runs.
                        try {
                            if (System.IO.File.Exists(UISystem.autoOpen)) {
                                MenuItem mi = new MenuItem();
                                mi.Tag = UISystem.autoOpen;
                                globalScriptRunner.Recent_Clicked(mi, e);
                                BTools.WaitForRendered5();
                                new OpeningProjectDialog(globalScriptRunner.txtProject.Text, false).ShowDialog();
                            }
                        } catch {
                        }
                    }
                }

                // Runs whether or not the marker file exists; any exception in the whole handler
                // is swallowed.
                mnuNewScript_PreviewMouseLeftButtonDown(null, null);
            } catch{

            }
        }

        /// <summary>
        /// Two checks run in order. Cancelling the running-script warning keeps the window open and
        /// skips the unsaved-script prompt. Otherwise the unsaved-script prompt can still cancel
        /// the close.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e) {

            if (ScriptRunnerControl.IsRunning()) {
                if(MessageDialog.ShowRed("Warning", "Active Script Running", "Close Anyway") == MessageBoxResult.Cancel) {

                    e.Cancel = true;
                    return;
                }
            }


            if (globalScriptRunner.IsDirtry()) {
                if (MessageDialog.Show("", "Abandon Unsaved Script?", "Abandon") == MessageBoxResult.Cancel) {

                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Hover highlight for PackIcons, reset to white on leave; other senders are ignored.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e) {
            MaterialDesignThemes.Wpf.PackIcon packIcon = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (packIcon != null) {
                packIcon.Background = lightGrayBrush;
            }
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e) {
            MaterialDesignThemes.Wpf.PackIcon packIcon = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (packIcon != null) {
                packIcon.Background = whiteBrush;
            }
        }

        /// <summary>
        /// With no project open and prj equal to the last dropped project, that project is opened.
        /// With prj already open, the window is refreshed with both flags false rather than the
        /// ones passed in. In every other case, including main being null, nothing happens.
        /// </summary>
        public static void SystemSameProject(string prj, bool justOpen, bool ignoreDependencines) {
            if (main != null && UISystem.activeproject == null  && UISystem.lastDroppedProject == prj) {
                main.OpenLastDroppedProject(justOpen, ignoreDependencines);
            } else if (main != null && UISystem.activeproject != null && UISystem.activeproject == prj) {
                main.SystemRefresh(false, false);
            }
        }

        /// <summary>
        /// Discarding the cached collection response forces the next collection lookup to fetch
        /// fresh data.
        /// </summary>
        private void SystemRefresh(bool justOpen, bool ignoreDependencines) {
            ResetDependencyError();
            //
            //  This is a fudge to let the collections tab get refreshed.  The response to the 
            //  search by the time the OpeningProjectDialog is closed gets 1 second of the start of
            //  the OpeningProjectDialog initialization the first time.  This causes the value to
            //  be detected after the return from the dialog and dealt with afterwards.  This brute
            //  force method cleans the dependency refresh cache.
            //
            lastAGetCollection_Reponse = null;

            // With a project open, its datasets are fetched first. An error containing "(1000)"
            // abandons the refresh. Otherwise, when justOpen is true or the user picks Re-Open,
            // the project is closed and reopened through a modal dialog. Declining falls through
            // to the normal refresh.
            if (UISystem.activeproject != null) {

                AGetDataSets aGetDataSets = new AGetDataSets(UISystem.activeproject);
                aGetDataSets.Execute();
                if (!aGetDataSets.Succeeded()) {
                    if (aGetDataSets.ReportErrors("").Contains("(1000)")) {
                        return;
                    } else if (justOpen || TimedMessageDialog.Show("", "Project Changed", "Re-Open") == MessageBoxResult.OK) {
                        // The name is captured before ResetScreen and CloseProject so it is still
                        // available for the reopening dialog.
                        string project = UISystem.activeproject;
                        ResetScreen();
                        CloseProject();
                        new OpeningProjectDialog(project, false).ShowDialog();
                        return;
                    }
                }
            }
            // Trees, templates, reports and models are reloaded, then the field view is reset
            // before dependency changes are reported.
            RefreshTreeAndSets();
            RefreshTemplates();
            RefreshReports();
            RefreshModels();
            main.fvCtrl.Reset();
            OpeningProjectDialog.ReportOnDependencyChanges(ignoreDependencines);
        }

        /// <summary>
        /// Opens UISystem.lastDroppedProject by name through Open.OpenProject.
        /// </summary>
        private void OpenLastDroppedProject(bool justOpen, bool ignoreDependencines) {
            Open.OpenProject(UISystem.lastDroppedProject);
        }

        /// <summary>
        /// The project name is the button's Content text. A non-Button sender or null content
        /// throws, and the catch below swallows it.
        /// </summary>
        static private void StackPanelButton_Click(object sender, RoutedEventArgs e) {
            try {

                Open.OpenProject(((sender as Button).Content).ToString());
            }
            catch{
            }
        }

        internal static bool RefreshAudits() {
            bool found = false;
            DataAuditControl dac = null;

            // Audit controls in both areas are refreshed, the same rule used for profile
            // controls. The result is true if any control was refreshed.
            foreach (object o in main.tabL.Children) {
                dac = o as DataAuditControl;
                if (dac != null) {
                    dac.RefreshAudit();
                    found = true;
                }
            }
            foreach (object o in main.tabR.Children) {
                dac = o as DataAuditControl;
                if (dac != null) {
                    dac.RefreshAudit();
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Caches are reset first. Both grids are then scanned left before right, keeping the first
        /// ScriptRunnerControl and ScriptSupport found and every RunnerControl. This must happen
        /// before the grids are cleared, because clearing drops these controls from the layout.
        /// </summary>
        internal static void ResetWindowsAndTabs() {
            Caches.Reset();

            main.droppedOnLeft = true;
            ScriptRunnerControl src = null;
            ScriptSupport ss = null;
            List <RunnerControl> successfulRuns = new List<RunnerControl>();
            ProcessTextCommand ptc = null;
            foreach (object o in main.tabL.Children) {
                if (src == null) {
                    src = o as ScriptRunnerControl;
                }
                if (ss == null) {
                    ss = o as ScriptSupport;
                }
                if (o is RunnerControl) {
                    successfulRuns.Add(o as RunnerControl);
                }
                if (ptc == null) {
                    ptc = o as ProcessTextCommand;
                }
            }
            foreach (object o in main.tabR.Children) {
                if (src == null) {
                    src = o as ScriptRunnerControl;
                }
                if (ss == null) {
                    ss = o as ScriptSupport;
                }
                if (o is RunnerControl) {
                    successfulRuns.Add(o as RunnerControl);
                }
                if (ptc == null) {
                    ptc = o as ProcessTextCommand;
                }
            }
            // Toolbar, tab bars and both grids are emptied; Clear lets each WorkbookViewer close
            // first. The left layout is then restored and the right side hidden, as at startup.
            main.toolbar.Items.Clear();

            main.tabBarL.Items.Clear();
            main.tabBarR.Items.Clear();
            Clear(main.tabL);
            Clear(main.tabR);

            Position(main.tabBarL, 0, 0, 1, 2);
            Position(main.tabLborder, 1, 0, 2, 2);
            main.tabRBorder.Visibility = Visibility.Hidden;
            main.tabBarR.Visibility = Visibility.Hidden;

            // Only the kept controls are reopened, in this order: the script editor, the script
            // support control, then each runner control in scan order.
            if (src != null) {
                OpenWindowOrTab("Script Editor", src);
            }
            if (ss != null) {
                OpenWindowOrTab(ss.IFCGetTitle(), ss);
            }
            foreach (RunnerControl rc in successfulRuns) {
                OpenWindowOrTab(rc.IFCGetTitle(), rc);
            }
            // Every other window is closed except the main window and any window of the following
            // kinds: Listener, Threads, OpeningProjectDialog, ProcessTextCommand, an AnyWindow
            // whose KeepOpen returns true, and an AnyWindow hosting a script runner.
            foreach (Window win in System.Windows.Application.Current.Windows) {
                if (win != main && !(win is Listener)) {
                    if (!(win is AnyWindow) || !(win as AnyWindow).KeepOpen()) {
                        if (!(win is Threads)) {
                            if (!(win is AnyWindow) || !(win as AnyWindow).KeepOpen()) {
                                if (!(win is OpeningProjectDialog) && !(win is ProcessTextCommand)) {
                                    AnyWindow aw = win as AnyWindow;
                                    if (aw == null || !aw.IsHostingScriptRunner()) {
                                        win.Close();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each WorkbookViewer gets Closing called before the grid's children are removed, so it is
        /// notified while still attached.
        /// </summary>
        static private void Clear(Grid tab) {
            foreach (object o in tab.Children) {
                if (o is WorkbookViewer) {
                    (o as WorkbookViewer).Closing();
                }
            }
            tab.Children.Clear();
        }

        /// <summary>
        /// Single-tab form of Clear; idx must be a valid child index.
        /// </summary>
        private void RemoveTab(Grid tab, int idx) {
            object v = tab.Children[idx];
            if (v is WorkbookViewer) {
                (v as WorkbookViewer).Closing();
            }
            tab.Children.RemoveAt(idx);
        }

        internal static void RemoveProjectWindow(System.Windows.Window window) {
        }

        internal static void AddProjectWindow(System.Windows.Window w) {
        }

        internal static void HideAllProjectWindows(string project) {
        }

        internal static void ShowAllProjectWindows(string project) {
        }

        /// <summary>
        /// The item's Tag must hold a Window and its parent must be a MenuItem. Dragging over the
        /// item focuses that window and keeps the parent submenu open, so the drag can move across
        /// the items.
        /// </summary>
        private static void MenuItem_DragOver(object sender, System.Windows.DragEventArgs e) {
            Window win1 = (Window)((sender as MenuItem).Tag);
            win1.Focus();
            (((MenuItem)sender).Parent as MenuItem).IsSubmenuOpen = true;
        }
    }
}
