/*
 * Holds the main window's app-wide state in static fields and exposes static helpers that other
 * windows call through `main`, the live window instance; these helpers do nothing, or return an
 * empty list or null, while `main` is unset. Receivers of system messages register and unregister
 * here, and each broadcast reaches them in turn, with any failure swallowed. `UpdateTitle` builds
 * the caption from login and profile data. `ResetPlugins` rebuilds the plugin menus on the UI
 * dispatcher from `SystemMetadata.scriptPlugins`, sorting each plugin by classification and then
 * by menu group.
 */
using BCommon;
using FormStyling = MelvaVex.DashBoardExControl.FormStyling;
using MaterialDesignThemes.Wpf;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xaml;
using static MelvaVex.BCommon.ISystemMessageReceiver;
using Cursors = System.Windows.Input.Cursors;
using ISystemMessageReceiver = MelvaVex.BCommon.ISystemMessageReceiver;
using MenuHelper = MelvaVex.BCommon.MenuHelper;
using MessageBox = System.Windows.MessageBox;
using Screen = System.Windows.Forms.Screen;
using Window = System.Windows.Window;

namespace MelvaVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When true, `UpdateTitle` shows a fixed localhost marker in place of `Login.Connection`.
        /// </summary>
        public static bool localHostOverride = false;

        public static Job JobWindow;
        public static Brush mainMenuBackgroundbackgroud = Brushes.White;
        /// <summary>
        /// The shared script runner that `OpenScriptEditorWith` forwards to; that call does nothing
        /// until this is assigned.
        /// </summary>
        public static ScriptRunnerControl globalScriptRunner;
        public static bool showHidden;

        public static global::MelvaVex.Proxy.AGetCollection? dynamicReportCollection;
       /// <summary>
       /// The running window. Every static helper below checks it for null before use, so calls
       /// made before it is set fall through quietly.
       /// </summary>
       public static MainWindow? main;
        private static Listener? listenerWindow;
        public bool isAdminSystem;
        private static ContextMenu? setPopup;
        private static ContextMenu? importListPopup;
        private static ContextMenu? cmMainDropPop;
        private static ContextMenu cmRectPopup;
        private ContextMenu cmToolbar;
        public Property? propertyWindow;
        private bool isHighRes;
        private ContextMenu leftTabMenu;
        private MenuItem? leftWhatsThisMenu;
        private CustomControls.TabItemTool? leftSelectedTab;
        private ContextMenu rightTabMenu;
        private CustomControls.TabItemTool? rightSelectedTab;
        private MenuItem? rightWhatsThisMenu;
        private RField? lastPropField;
        private MenuItem mmiMFProfile;
        private MenuItem mnuFieldEngineering;
        private MenuItem mnuFieldAnalytics;
        private Separator protectSeparator;
        private Separator tableSeparator;
        private Separator fieldSeparator;
        private double listbox_click_x;
        private double listbox_click_y;
        public CustomControls.FieldSelectorControl mnuSourceSelectorControl;
        private string? displayedField;
        private object? cmMainDropPopObject;
        private bool initializing;
        private ContextMenu toolbarContextMenu;
        private MenuItem mnChangeResolveLevel;
        private double toolbar_click_x;
        private double toolbar_click_y;
        private CustomControls.DataSetTool? selectedDataSetTool;
        private bool verticalSplit;
        private Style? _style;
        private bool suppressTips;
        internal static BsonArray? CopiedNamedFilters;
        private ContextMenu collectionMenu;
        private MenuItem collectionMenuItem;
        #region Right Panel Control
        private bool rightPanelOpen;
        /// <summary>
        /// Width to restore when the right panel is reopened; the single-argument `GridLength`
        /// constructor makes this 506 pixels.
        /// </summary>
        private GridLength rightPanelOpenWidth = new GridLength(506.0);
        public static FontFamily? defaultFontFamily;
        internal static FormStyling? defaultFormStyling;
        internal static FormStyling? globalFormStyling;
        public static bool allGlobalStyle;
        private bool hasWarnedScaling;
        public static bool treeShortcutsOnShift;
        private bool steadyErrorIcon;
        private System.Windows.Threading.DispatcherTimer? errorIconTimer;
        private bool errorOn;
        private double txtGrid_click_x;
        private double txtGrid_click_y;
        internal static string? localHostRead;
        public static Brush TitleBrush { get => titleBrush; set => titleBrush = value; }

        /// <summary>
        /// Forwards only when the project name, the commands, `main` and the script runner are all
        /// non-null; if any one is missing the call silently does nothing. `main` is checked even
        /// though it is not used in the call.
        /// </summary>
        internal static void OpenScriptEditorWith(string? passedProjectName, BsonArray? loadCommands)
        {
             if (passedProjectName != null && loadCommands != null && main != null && globalScriptRunner != null)
             {

                 globalScriptRunner.InitializeFrom(passedProjectName, loadCommands);
             }
        }

        public static Brush TitleFBrush { get => titleFBrush; set => titleFBrush = value; }
        public static Brush TitleLFBrush { get => titleLFBrush; set => titleLFBrush = value; }
        /// <summary>
        /// PT0 to PT7 read and write static backing fields, so a value set once is seen by every
        /// later reader of the property.
        /// </summary>
        public static Brush PT0 { get => pt0; set => pt0 = value; }
        public static Brush PT1 { get => pt1; set => pt1 = value; }
        public static Brush PT2 { get => pt2; set => pt2 = value; }
        public static Brush PT3 { get => pt3; set => pt3 = value; }
        public static Brush PT4 { get => pt4; set => pt4 = value; }
        public static Brush PT5 { get => pt5; set => pt5 = value; }
        public static Brush PT6 { get => pt6; set => pt6 = value; }
        public static Brush PT7 { get => pt7; set => pt7 = value; }

        public static bool Delayed()
        {
            return delayed;
        }



        /// <summary>
        /// Receivers are called one after another. The inner catch keeps one throwing receiver from
        /// stopping the rest. The outer catch ends the broadcast quietly if enumerating the
        /// receiver collection itself throws, and any receivers not yet reached then get nothing.
        /// </summary>
        public static void BroadcastSystemMessage(MessageType msg, object obj)
        {
            try
            {
                foreach (ISystemMessageReceiver systemMessageReceiver in systemMessageReceivers)
                {
                    try
                    {
                        systemMessageReceiver.ProcessSystemMessage(msg, obj);

                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Counterpart of `RegisterMessageReceiver`; until this is called, a receiver stays in the
        /// collection and keeps getting every broadcast.
        /// </summary>
        internal static void UnRegisterMessageReceiver(ISystemMessageReceiver? systemMessageReceiver)
        {

            systemMessageReceivers.Remove(systemMessageReceiver);

        }

        /// <summary>
        /// No check is made here for a receiver that is already registered.
        /// </summary>
        internal static void RegisterMessageReceiver(ISystemMessageReceiver systemMessageReceiver)
        {
            systemMessageReceivers.Add(systemMessageReceiver);

        }
        #endregion

        /// <summary>
        /// Delegates to the report control; nothing happens when there is no main window.
        /// </summary>
        internal static void CopyReports(ComboBox cbbReports)

        {
            if (main != null)
                main.reportControl.CopyReports(cbbReports);


        }

        /// <summary>
        /// Relies on `fieldlist` running in step with `lstTemplates.Items`: the template at
        /// position i has its fields at `fieldlist[i]`. For example, a template listed third
        /// returns `fieldlist[2]`. The stored list is returned directly, not copied. An unknown
        /// template name or an unset `main` gives a new empty list.
        /// </summary>
        internal static List<string> GetTemplateFields(string v)
        {
            if (main != null)
            {
                int i = main.lstTemplates.Items.IndexOf(v);
                if (i != -1)
                {
                    return fieldlist[i];
                }
            }

                return new List<string>();
        }

        /// <summary>
        /// Builds a fresh list of template names through `ToString`, so later edits to the result
        /// leave the list box alone. It is empty when there is no window or list.
        /// </summary>
        internal static List<string> GetTemplates()
        {
            var result = new List<string>();

            if (main != null && main.lstTemplates!=null)
            {
                foreach (var item in main.lstTemplates.Items)
                {
                    result.Add(item.ToString());
                }
            }

            return result;
            
        }

        /// <summary>
        /// Adds one "Add Template" submenu holding one entry per template, each wired to
        /// `templateSelected`. With no templates it returns before adding anything, so no empty
        /// submenu appears. Each call appends a new submenu and does not look for one added
        /// earlier.
        /// </summary>
        internal static void SetupTemplateContextMenu(ContextMenu? recordViewContextMenu, RoutedEventHandler templateSelected)
        {
            if (main != null && recordViewContextMenu != null)
            {
                if (main.lstTemplates.Items.Count == 0)
                {
                    return;
                }
                var mi = new MenuItem();
                mi.Header = "Add Template";
                mi.Tag = "SetupTemplateContextMenu";
                foreach (var item in main.lstTemplates.Items)
                {
                    mi.Items.Add(MenuHelper.CreateMenu(item.ToString(), templateSelected));
                }
                recordViewContextMenu.Items.Add(mi);
            }
        }

        /// <summary>
        /// Returns whatever the report control finds, or null when there is no main window, so
        /// callers must handle null either way.
        /// </summary>
        internal static Report FindReport(string v)
        {
            if (main != null)
            {
                return main.reportControl.FindReport(v);

            }
            return null;
        }

        /// <summary>
        /// Sets all four grid attached properties at once; for example, `Position(e, 1, 0, 1, 2)`
        /// places `e` in row 1, column 0, spanning two columns.
        /// </summary>
        private static void Position(UIElement e, int row, int column, int rowSpan, int columnSpan)
        {
            Grid.SetRow(e, row);
            Grid.SetRowSpan(e, rowSpan);
            Grid.SetColumn(e, column);
            Grid.SetColumnSpan(e, columnSpan);
        }

        /// <summary>
        /// Reads the current theme, swaps only its base (dark or light), and writes it back through
        /// the palette helper, so the other theme settings carry over unchanged.
        /// </summary>
        private void ToggleBaseColour(bool isDark)
        {
            var theme = _paletteHelper.GetTheme();

            IBaseTheme baseTheme = isDark ? new MaterialDesignDarkTheme() : new MaterialDesignLightTheme();

            theme.SetBaseTheme(baseTheme);

            _paletteHelper.SetTheme(theme);

        }

        /// <summary>
        /// The caption reads application name, company (or "#NA" when null), full version, help
        /// version, then the connection or the localhost marker, then the profile. Any exception
        /// leaves the previous title in place.
        /// </summary>
        public static void UpdateTitle()
        {
            if (main != null)
                try
                {
                    if (localHostOverride)
                    {
                        main.Title = $"{BTools.APPNAME} ({(UserProfile.companyName != null ? UserProfile.companyName : "#NA")}) v: {Login.GetFullVersion()} [{BTools.ExplorerHelpVersion}]  @***LOCALHOST***  {UserProfile.profile}";

                    }
                    else
                    {
                        main.Title = $"{BTools.APPNAME} ({(UserProfile.companyName != null ? UserProfile.companyName : "#NA")}) v: {Login.GetFullVersion()} [{BTools.ExplorerHelpVersion}]  @{Login.Connection}  {UserProfile.profile}";

                    }

                }
                catch
                {
                }

            // else initializing not updated yet.
        }


        /// <summary>
        /// The rebuild is queued with `BeginInvoke`, so this returns at once and may be called from
        /// any thread; the menus change later on the UI thread.
        /// </summary>
        public void ResetPlugins()
        {

            try
            {

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {

                        // Clearing all three menus first means repeated calls rebuild the menus
                        // rather than appending duplicates.
                        mnuModelling.Items.Clear();
                        mnuEngineeringPlugins.Items.Clear();
                        mnuAnalysisPlugins.Items.Clear();
                        // With no plugins the menus stay empty, and the visibility step below
                        // collapses the engineering and analytics menus.
                        if (SystemMetadata.scriptPlugins.Count != 0)
                        {
                            var modelGroups = new List<MenuItem>();
                            var modelGroupNames = new List<string>();
                            var engGroups = new List<MenuItem>();
                            var engGroupNames = new List<string>();
                            var analysisGroups = new List<MenuItem>();
                            var analysisGroupNames = new List<string>();

                            // Classification is compared in lower case, so "Engineering" and
                            // "ENGINEERING" match alike; anything other than engineering or
                            // analytics goes to the modelling menu.
                            foreach (var item in SystemMetadata.scriptPlugins)
                            {
                                if (item.classification.ToLower() == "engineering")
                                {
                                    // A plugin with an empty group goes straight onto the
                                    // top-level menu; otherwise it joins a submenu named after its
                                    // group. For example, plugins A and B in group "Pumps" and C
                                    // with no group give one "Pumps" submenu holding A and B, plus
                                    // C directly on the menu.
                                    if (item.menuGroup != "")
                                    {
                                        // The name list and the group list are filled together, so
                                        // an index found by name also locates that group's menu
                                        // item.
                                        var i = engGroupNames.IndexOf(item.menuGroup);
                                        if (i == -1)
                                        {


                                            var newGroup = new MenuItem();
                                            newGroup.Header = item.menuGroup;
                                            engGroups.Add(newGroup);
                                            mnuEngineeringPlugins.Items.Add(newGroup);
                                            engGroupNames.Add(item.menuGroup);
                                            // The new group was just appended, so its index is the
                                            // last one in the list.
                                            i = engGroups.Count - 1;
                                        }


                                        engGroups[i].Items.Add(MenuHelper.CreateMenu(item.name, OpenPlugin));
                                    }
                                    else
                                    {
                                        mnuEngineeringPlugins.Items.Add(MenuHelper.CreateMenu(item.name, OpenPlugin));

                                    }

                                }
                                else if (item.classification.ToLower() == "analytics")
                                {
                                    if (item.menuGroup != "")
                                    {
                                        // Same grouping scheme as the engineering branch, with its
                                        // own name and group lists, so equal group names under
                                        // different classifications make separate submenus.
                                        var i = analysisGroupNames.IndexOf(item.menuGroup);
                                        if (i == -1)
                                        {


                                            var newGroup = new MenuItem();
                                            newGroup.Header = item.menuGroup;
                                            analysisGroups.Add(newGroup);
                                            mnuAnalysisPlugins.Items.Add(newGroup);
                                            analysisGroupNames.Add(item.menuGroup);
                                            i = analysisGroups.Count - 1;
                                        }


                                        analysisGroups[i].Items.Add(MenuHelper.CreateMenu(item.name, OpenPlugin));
                                    }
                                    else
                                    {
                                        mnuAnalysisPlugins.Items.Add(MenuHelper.CreateMenu(item.name, OpenPlugin));

                                    }
                                }
                                else
                                {


                                    if (item.menuGroup != "")
                                    {
                                        // Modelling plugins use the same parallel-list grouping,
                                        // placed in `mnuModelling`.
                                        var i = modelGroupNames.IndexOf(item.menuGroup);
                                        if (i == -1)
                                        {


                                            var newGroup = new MenuItem();
                                            newGroup.Header = item.menuGroup;
                                            modelGroups.Add(newGroup);
                                            mnuModelling.Items.Add(newGroup);
                                            modelGroupNames.Add(item.menuGroup);
                                            i = modelGroups.Count - 1;
                                        }


                                        modelGroups[i].Items.Add(MenuHelper.CreateMenu(item.name, OpenPlugin));
                                    }
                                    else
                                    {
                                        mnuModelling.Items.Add(MenuHelper.CreateMenu(item.name, OpenPlugin));

                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }

                    // Runs after the try block, so it still applies if the loop threw partway; a
                    // menu holding only some items then stays visible. Each separator follows its
                    // menu's visibility. `mnuModelling` is never hidden here.
                    mnuEngineeringPlugins.Visibility = mnuEngineeringPlugins.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                    mnuEngineeringPluginsSep.Visibility = mnuEngineeringPlugins.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                    mnuAnalysisPlugins.Visibility = mnuAnalysisPlugins.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                    mnuAnalysisPluginsSep.Visibility = mnuAnalysisPlugins.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

                    #region system wide links;
                    try
                    {

                        // The Helpers submenu is added after the plugins, so it comes last in the
                        // modelling menu. It holds the two dashboard creators followed by the
                        // prefab items from `BTools`. Because the menu was cleared above, each
                        // call adds it exactly once.
                        var swlinks = BTools.GetPrefabMenuItems();
                        var wrk = MenuHelper.CreateMenu("Helpers");

                        wrk.Items.Add(MenuHelper.CreateMenu("Index Dashboard Creator", LaunchIndexDashBoardCreator));
                        wrk.Items.Add(MenuHelper.CreateMenu("Association Dashboard Creator", LaunchAssociationDashBoardCreator));

                        foreach (MenuItem item in swlinks)
                            wrk.Items.Add(item);

                        mnuModelling.Items.Add(wrk);
                    }
                    catch
                    {

                    }
                    #endregion
                }), null);
            }

            catch
            {

            }

        }
    }
}
