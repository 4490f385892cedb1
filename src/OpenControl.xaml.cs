// Other windows open a project through OpenControl under its short name, Open.
global using Open = MelvaVex.OpenControl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System.Linq;
using MelvaVex.CustomControls;
using static MelvaVex.Proxy.API;
using MelvaVex.Proxy;
using System.Net.WebSockets;
using BCommon;
using MelvaVex.BCommon;
using System.Net.NetworkInformation;
// Ignore Spelling: Toolbox Runtimes

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for OpenControl.xaml
    /// </summary>
    public partial class OpenControl : UserControl, IFormControl
    {
        public void IFCSetDescription(string d) { }
        public void IFCRedrawControl() { }
        public void IFCSetOwner(System.Windows.Window w) { ownerWindow = w; }
        public void IFCSetOwner(TabItemTool t) { ownerTab = t; }
        public void IFCWindowClosing()
        {
        }
        public void IFCMouseMove(object sender, MouseEventArgs e) { }
        /// <summary>
        /// Writes the title to the owning window if there is one, otherwise to the owning tab's
        /// label. With neither owner set, the title is dropped.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else
                if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetDescription() { return "no description"; }
        /// <summary>
        /// Reads back from the same owner that IFCSetTitle writes to: the window first, then the
        /// tab, otherwise an empty string.
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            else
                if (ownerTab != null)
                return ownerTab.GetLabel();
            else
                return "";
        }
        /// <summary>
        /// Set by the two IFCSetOwner overloads. If both are set, the title methods use the window
        /// and ignore the tab.
        /// </summary>
        private Window ownerWindow;
        private TabItemTool ownerTab;


        private string title = "Getting Started";
        private DataGridLength cwstart;

        /// <summary>
        /// Handed out by IFormControl.GetPropertyPanel. The constructor creates it under this
        /// class's type name.
        /// </summary>
        PropPanelBase ppb = new PropPanelBase();
        private bool constructingMode = false;

        private GridLength controlGridStartHeight;
        /// <summary>
        /// Project names loaded from the user's "recent_projects" section. MakeDataTable copies
        /// each fetched project whose name appears here into the recent-projects grid.
        /// </summary>
        List<string> recentProjects = new();
        /// <summary>
        /// Name taken from the first column of the row selected in dgdProjectsList. It is empty
        /// until something is selected, and the instance OpenProject does nothing while it is
        /// empty.
        /// </summary>
        private string selectedProject = "";
        private ZoomWindow zoomWindow;
        bool reportHasLoaded = false;

        /// <summary>
        /// Hover colours for the icons, created once and reused by icon_MouseEnter and
        /// icon_MouseLeave.
        /// </summary>
        SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
        SolidColorBrush lightGrayBrush = new SolidColorBrush(Colors.LightGray);


        public OpenControl()
        {
            // InitializeComponent must run before styling and before any grid or button is
            // touched. GetRecentProjects runs before FillProjectsGrid, so the recent list is
            // loaded by the time MakeDataTable checks names against it. The Open button stays
            // disabled until a row is selected.
            ppb.Create(this.GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            GetRecentProjects();
            FillProjectsGrid();
            lastProject = UserProfile.activeCredentials.project;
            if (lastProject != null && lastProject != "")
                this.btnNLast.IsEnabled = true;
            this.btnOpenProject.IsEnabled = false;
            Construct("Getting Started");
        }
        void GetRecentProjects()
        {
            // recentProjects is passed by ref, so the loader may replace the list instance rather
            // than fill it.
            BTools.LoadFromUserSection("recent_projects", ref recentProjects);
        }

        internal void SetConstructingMode()
        {
            this.constructingMode = true;
        }

        /// <summary>
        /// Stores the title, applies the basic-user layout and registers for system messages. The
        /// Unloaded handler added here removes that registration when the control leaves the visual
        /// tree. The constructor calls this once, so one handler is attached.
        /// </summary>
        void Construct(string t)
        {
            this.title = t;
            SetControls();

            this.Unloaded += OpenControl_Unloaded;
            MainWindow.RegisterMessageReceiver(this as ISystemMessageReceiver);
        }

        internal void SetConstructedResolveTo(string resolveTo) //deprecated
        {
        }
        private void OpenControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.UnRegisterMessageReceiver(this as ISystemMessageReceiver);
        }

        internal void AdoptStyle(DashBoardExControl.FormStyling style, int indexInParent)
        {
        }

        private void IProfile_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
        private void SetTitle(string t)
        {
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else
                if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        
        /// <summary>
        /// A zero GridLength collapses the button row for basic users. The buttons still exist but
        /// take no space.
        /// </summary>
        private void SetControls()
        {
            if (Login.IsBasicUser())
                ButtonRow.Height = new GridLength(0);

        }
        private void FillProjectsGrid()
        {
            // ItemsSource must be null before Items.Clear can be used on a bound WPF items
            // control, so each grid is unbound first and then cleared.
            dgdProjectsList.ItemsSource = null;
            dgdProjectsList.Items.Clear();
            dgdRecentProjectsList.ItemsSource = null;
            dgdRecentProjectsList.Items.Clear();
            // The callback keeps the finished call in apiCall, so MakeDataTable and the search
            // handlers can rebuild both grids later without another request. While a login is in
            // progress, failures are not reported.
            GetProjects((ABase _call) =>
            {
                apiCall = (AGetProjects)_call;
                if (apiCall.Succeeded())
                {
                    MakeDataTable();
                }
                else
                {
                    if (!Login.loggingIn)
                        MessageDialog.Show("", "Error retrieving projects. " + apiCall.ReportErrors(""));
                }
            });
        }

        /// <summary>
        /// Builds two tables with the same four string columns: one with every fetched project and
        /// one with only the recent ones. A DataColumn can belong to only one DataTable, so each
        /// column is created twice.
        /// </summary>
        private void MakeDataTable()
        {
            // Until a fetch result has been stored, there is nothing to show, and only the main
            // grid is unbound.
            if (apiCall == null)
            {
                this.dgdProjectsList.ItemsSource = null;
                return;
            }
            DataTable result = new DataTable();
            DataTable recent = new DataTable();
            DataColumn c;
            DataRow r;
            c = new DataColumn("Project", typeof(string));
            result.Columns.Add(c);
            c = new DataColumn("Project", typeof(string));
            recent.Columns.Add(c);
            c = new DataColumn("Description", typeof(string));
            result.Columns.Add(c);
            c = new DataColumn("Description", typeof(string));
            recent.Columns.Add(c);
            c = new DataColumn("Created", typeof(string));
            result.Columns.Add(c);
            c = new DataColumn("Created", typeof(string));
            recent.Columns.Add(c);
            c = new DataColumn("Status", typeof(string));
            result.Columns.Add(c);
            c = new DataColumn("Status", typeof(string));
            recent.Columns.Add(c);

            // A project passes when searchTest is empty, or when its lower-cased name or
            // description contains searchTest. With the empty value set here, every project
            // passes.
            string searchTest = "";
            int rc = apiCall.sortedList.Count();
            for (int i = 0; i < rc; i++)
            {
                {
                    if ((searchTest == "") || (apiCall.sortedList[i].name.ToLower().Contains(searchTest) ||
                           apiCall.sortedList[i].description.ToLower().Contains(searchTest)))
                    {
                        r = result.NewRow();
                        r[0] = apiCall.sortedList[i].name;
                        r[1] = apiCall.sortedList[i].description;
                        r[2] = apiCall.sortedList[i].date;
                        r[3] = apiCall.sortedList[i].state;
                        result.Rows.Add(r);

                        // List.Contains is an exact, case-sensitive match. For example, a recent
                        // entry "sales" does not pick up a project named "Sales". Rows in both
                        // tables keep the order of sortedList.
                        if (recentProjects.Contains(apiCall.sortedList[i].name))
                        {
                            DataRow q = recent.NewRow();
                            q[0] = apiCall.sortedList[i].name;
                            q[1] = apiCall.sortedList[i].description;
                            q[2] = apiCall.sortedList[i].date;
                            q[3] = apiCall.sortedList[i].state;
                            recent.Rows.Add(q);
                        }
                    }
                }
            }
            // Column 0 of each row holds the project name, which dgdProjectsList_SelectionChanged
            // reads back to set selectedProject.
            this.dgdProjectsList.ItemsSource = new System.Windows.Data.ListCollectionView(result.DefaultView);
            this.dgdRecentProjectsList.ItemsSource = new System.Windows.Data.ListCollectionView(recent.DefaultView);
        }

        private void btnCloseOpen_Click(object sender, RoutedEventArgs e)
        {

        }

        private void lstPorjectsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only enables the button. It is never disabled here when the selection empties.
            if (lstPorjectsList.SelectedItems.Count > 0)
                btnOpenProject.IsEnabled = true;
        }

        private void btnOpenProject_Click(object sender, RoutedEventArgs e)
        {
            OpenProject();
        }
        /// <summary>
        /// false disables the Open button and the list while the opening dialog runs. true
        /// re-enables them afterwards.
        /// </summary>
        private void BusyOut(bool v)
        {
            btnOpenProject.IsEnabled = v;
            lstPorjectsList.IsEnabled = v;
        }

        private void lstPorjectsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void miDrop_Click(object sender, RoutedEventArgs e)
        {
            // Admin rights are checked again at click time, and the result is cached in the static
            // isAdminSystem.
            isAdminSystem = Login.IsAdmin();
            if (isAdminSystem)
            {
                if (selectedProject != null)
                {
                    var r = MessageDialog.Show("", "Are you sure you want to delete project?", "Delete");
                    if(r != MessageBoxResult.OK)
                    {
                        return;
                    }
                    // The name is copied before the request, so the callback acts on the project
                    // the user confirmed even if the selection changes while the request runs.
                    string droppedProject = selectedProject;
                    DropProject(droppedProject, (ABase _call) =>
                    {
                        ADropProject dropCall = (ADropProject)_call;
                        if (dropCall.Succeeded())
                        {
                            // When no project is active, or the deleted one was active, the
                            // session's project state is cleared and the main tree refreshed. In
                            // every successful case the grid is then refetched.
                            if ((UISystem.activeproject == null) || (UISystem.activeproject.ToString() == droppedProject))
                            {
                                UISystem.activeproject = null;
                                UISystem.homeReport = null;
                                UISystem.currentInstanceId = "";
                                UISystem.projectLockCode = "";
                                MainWindow.RefreshTreeAndSets();
                            }
                            FillProjectsGrid();
                            MessageDialog.Show("", "Project deleted successfully");
                        }
                        else
                        {
                            MessageDialog.Show("", "Error dropping project. " + dropCall.ReportErrors(""));
                        }
                    });
                }
            }
            else
                MessageDialog.Show("", "You do not have permission to drop projects.");
        }

        AGetProjects apiCall;
        /// <summary>
        /// Static, so it is shared by all instances. It holds the result of the latest admin check
        /// made by a drop or unload click.
        /// </summary>
        public static bool isAdminSystem;
        /// <summary>
        /// Open windows of the current project are hidden only once a project is about to be
        /// opened, and shown again if opening fails.
        /// </summary>
        void OpenProject()
        {
            {
                // Both a current grid selection and a non-empty selectedProject are needed before
                // anything is hidden or opened.
                if (dgdProjectsList.SelectedItem == null)
                    return;
                if (selectedProject != "")
                {
                    // Windows are hidden for the project active before the dialog.
                    // ShowAllProjectWindows later reads UISystem.activeproject again, after the
                    // dialog has returned.
                    MainWindow.HideAllProjectWindows(UISystem.activeproject);
                    BusyOut(false);
                    btnOpenProject.IsEnabled = false;
                    OpeningProjectDialog dlg = new OpeningProjectDialog(selectedProject,false);
                    // ShowDialog blocks until the dialog closes. The lines after it therefore run
                    // only once opening has finished or failed, and this control stays hidden in
                    // the meantime.
                    this.Visibility = Visibility.Hidden;
                    
                    dlg.ShowDialog();
                    this.Visibility = Visibility.Visible;
                    btnOpenProject.IsEnabled = true;
                    BusyOut(true);
                    // An empty dlg.error means success, and the list is refetched. Otherwise the
                    // windows are shown again and the error is displayed.
                    if (dlg.error == "")
                    {
                        MainWindow.ShowAllProjectWindows(UISystem.activeproject);
                        FillProjectsGrid();
                    }
                    else
                    {
                        MainWindow.ShowAllProjectWindows(UISystem.activeproject);
                        MessageDialog.Show("", "Error opening project. " + dlg.error);
                    }
                }
            }
        }

        private void lstPorjectsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenProject();
        }

        private void miUnload_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as miDrop_Click: an admin check, a confirmation, then the request with the
            // name copied first. On success the session state is cleared for the active project
            // and the grid refetched, but no success message is shown.
            isAdminSystem = Login.IsAdmin();
            if (isAdminSystem)
            {
                if (selectedProject != null)
                {
                    var r = MessageDialog.Show("", "Are you sure you want to unload?", "Unload");
                    if (r != MessageBoxResult.OK)
                    {
                        return;
                    }
                    string droppedProject = selectedProject;
                    UnloadProject(droppedProject, (ABase _call) =>
                    {
                        AUnloadProject unloadCall = (AUnloadProject)_call;
                        if (unloadCall.Succeeded())
                        {
                            if ((UISystem.activeproject == null) || (UISystem.activeproject.ToString() == droppedProject))
                            {
                                UISystem.activeproject = null;
                                UISystem.homeReport = null;
                                UISystem.currentInstanceId = "";
                                UISystem.projectLockCode = "";
                                MainWindow.RefreshTreeAndSets();
                            }
                            FillProjectsGrid();
                        }
                        else
                        {
                            MessageDialog.Show("", "Error unloading project. " + unloadCall.ReportErrors(""));
                        }
                    });
                }
            }
            else
                MessageDialog.Show("", "You do not have permission to drop projects.");
        }

        /// <summary>
        /// Static entry point reached through the Open alias, as btnLast_MouseDown does. When
        /// offline, it only clears any cursor override and returns. Otherwise it hides the active
        /// project's windows before checking proj, and opens the dialog only for a non-empty name.
        /// </summary>
        public static void OpenProject(string proj)
        {
            if (Login.offLine)
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                return;
            }
            MainWindow.HideAllProjectWindows(UISystem.activeproject);
            if (proj != "")
            {
                OpeningProjectDialog dlg = new(proj, false);
                // Setting Owner to a window that has never been shown throws, hence the visibility
                // test. Any exception here is ignored, and the dialog then opens without an owner.
                try { if (MainWindow.main.IsVisible) dlg.Owner = MainWindow.main; } catch { }
                dlg.ShowDialog();
            }
        }

        private void dgdProjectsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only admins get the Drop/Unload menu. The row under the mouse is selected first,
            // which goes through SelectionChanged and updates selectedProject, so the menu items
            // act on the clicked row.
            if (!Login.IsAdmin())
                return;
            BTools.SetSelectionToMouse(dgdProjectsList, sender, e);
            if (dgdProjectsList.SelectedItem != null)
            {
                ContextMenu cm = this.FindResource("cmDropPopup") as ContextMenu;
                // The menu resource is scaled each time before it opens.
                Login.Scale(cm);
                cm.PlacementTarget = sender as ListView;
                cm.IsOpen = true;
            }
        }

        private void dgdProjectsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenProject();
        }

        private void dgdProjectsList_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            // Clearing the selection leaves selectedProject and the Open button as they were.
            if (dgdProjectsList.SelectedItems.Count > 0)
            {
                DataRowView dr = (DataRowView)dgdProjectsList.SelectedItem;
                selectedProject = dr.Row.ItemArray[0].ToString();
                btnOpenProject.IsEnabled = true;
            }
        }
        private void Search(string txt)
        {
        }

        /// <summary>
        /// Rebuilds both grids from the stored apiCall, without a new server request.
        /// </summary>
        private void ClearSearch_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.MakeDataTable();
        }

        /// <summary>
        /// Runs on every key release and rebuilds both tables from the stored apiCall each time.
        /// </summary>
        private void txtSearchValue_KeyUp(object sender, KeyEventArgs e)
        {
            this.MakeDataTable();
        }

        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is MaterialDesignThemes.Wpf.PackIcon icon)
            {
                icon.Background = lightGrayBrush;
            }
        }


        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is MaterialDesignThemes.Wpf.PackIcon icon)
            {
                icon.Background = whiteBrush;
            }
        }

        /// <summary>
        /// The project from the active credentials, captured once in the constructor. btnNLast is
        /// enabled only when it is non-empty.
        /// </summary>
        string lastProject = "";

        bool IFormControl.AnswersWhatsThis()
        {
            return false;
        }

        string IFormControl.WhatsThis()
        {
            return "";
        }

        int IFormControl.GetMinWidth() { return 0; }
        int IFormControl.GetMinHeight() { return 0; }
        void IFormControl.PaletteUpdating() { }
        /// <summary>
        /// Returns the panel created in the constructor, so every call gives back the same
        /// instance.
        /// </summary>
        PropPanelBase IFormControl.GetPropertyPanel() { return ppb; }

        public string IFCGetDatasetAsText()
        {
            return "";
        }


        /// <summary>
        /// Checks for a non-empty name again, then goes through the static OpenProject. That path
        /// does not refetch this control's grids.
        /// </summary>
        private void btnLast_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (lastProject != null && lastProject != "")
                Open.OpenProject(lastProject);
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            // If a window already hosts a script runner, the first one found is focused and no new
            // editor is created. Only when none exists is a Script Editor window or tab opened.
            foreach (var win in System.Windows.Application.Current.Windows)
            {
                if (win is AnyWindow aw && aw.IsHostingScriptRunner())
                {
                    aw.Focus();
                    return;
                }
            }
            MainWindow.OpenWindowOrTab("Script Editor", new ScriptRunnerControl());
        }
    }
}
