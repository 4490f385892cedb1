/*
 * Shows server system information in a Telerik grid, one info type at a time chosen from a combo
 * box. Populate asks API.GetSysInfo for the selected type and, in the reply callback, rebuilds the
 * grid only when the returned headers and data changed. A DispatcherTimer repeats Populate; it is
 * stopped while a request is pending and restarted when the reply is handled, and the pause box
 * holds refreshes while the type is unchanged. The fixedType constructor locks the window to one
 * type and changes title, refresh rate, styling and hidden columns. Right-click menus act on the
 * selected row.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using BCommon;
using MongoDB.Bson;
using MelvaVex.BCommon;
using System.Collections.Generic;
using System.Data;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Interaction logic for Threads.xaml
    /// </summary>
    public partial class Threads : Window
    {
        /// <summary>
        /// Property/value pair bound to the grid for the Status type instead of a DataTable.
        /// </summary>
        class StatusEntry
        {
            public string Property { get; internal set; }
            public string Value { get; internal set; }
        }
        public List<string> headers;
        public List<string> data;
        DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Reply cells kept as [row, column], filled alongside the DataTable.
        /// </summary>
        string[,] gridData;
        ContextMenu scriptMenu;
        ContextMenu logMenu;
        ContextMenu threadMenu;

        /// <summary>
        /// Shared by both constructors: hooks closing, fills the combo, and for admins appends the
        /// connection string to the title.
        /// </summary>
        private void Setup()
        {
            Login.Scale(this, gmain);
            Closing += new System.ComponentModel.CancelEventHandler(FormClosing);
            PopulateCombo();
            if ((UserProfile.connectingString != null) && Login.IsAdmin())
                Title += " " + UserProfile.connectingString.ToString();
        }
        /// <summary>
        /// Reused by the cell styling in dtgDetails_CellLoaded.
        /// </summary>
        SolidColorBrush black = new SolidColorBrush(Colors.Black);
        SolidColorBrush red = new SolidColorBrush(Colors.Red);
        SolidColorBrush green = new SolidColorBrush(Colors.DarkGreen);

        /// <summary>
        /// General mode: the first fill comes from the first tick, one second after opening, then
        /// every second.
        /// </summary>
        public Threads()
        {
            InitializeComponent();
            UISystem.Style(this);
            Setup();
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Empty in general mode; otherwise the one type the window is locked to.
        /// </summary>
        string fixedType = "";

        public Threads(string _fixedType)
        {
            fixedType = _fixedType;
            InitializeComponent();
            UISystem.Style(this);
            Setup();
            // Selecting the type first lets Populate read it; gmain's first row is collapsed to
            // zero height, and the first fill runs at once because no timer exists yet.
            cboInfoType.SelectedItem = _fixedType;
            gmain.RowDefinitions[0].Height = new GridLength(0);
            Populate();
            dtgDetails.IsFilteringAllowed = true;
            if (_fixedType == "Scripts")
                Title = "Script History";
            else
            if (_fixedType == "Load Logs")
                Title = "Load Logs";

            if (_fixedType != "Load Logs")  //no refreshes
            {
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += dispatcherTimer_Tick;
                dispatcherTimer.Interval = new TimeSpan(0, 0, 10);
                dispatcherTimer.Start();
            }
        }
        /// <summary>
        /// These names are sent to API.GetSysInfo and compared against in menus, styling and column
        /// hiding; the first is selected by default.
        /// </summary>
        void PopulateCombo()
        {
            cboInfoType.Items.Add("Threads");
            cboInfoType.Items.Add("Status");
            cboInfoType.Items.Add("Exports");
            cboInfoType.Items.Add("Scripts");
            cboInfoType.Items.Add("Access");
            cboInfoType.Items.Add("Load Logs");

            cboInfoType.SelectedIndex = 0;
        }
        /// <summary>
        /// last is the type at the last tick that populated; lastInfo is the merged reply text last
        /// shown.
        /// </summary>
        string last = "";
        string lastInfo = "";

        List<StatusEntry> status = new List<StatusEntry>();
        /// <summary>
        /// Pause holds only while the type is unchanged: paused on "Threads", picking "Status"
        /// makes fullState differ from last, so one refresh runs and later ticks return early.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (cboInfoType.SelectedItem != null)
                {
                    string fullState = cboInfoType.SelectedItem.ToString();
                    if (cbPause.IsChecked.Value && (fullState == last))
                        return;
                    Populate();
                    last = fullState;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Stops the timer so ticks stop calling the server after close, and returns focus to the
        /// main window.
        /// </summary>
        void FormClosing(object sender, CancelEventArgs e)
        {
            if (dispatcherTimer != null)
                dispatcherTimer.Stop();
            MainWindow.main.Focus();
        }
        string lastSelected = "";

        /// <summary>
        /// Skipped while any context menu is open, so rows are not rebound under a menu whose
        /// action reads the selected row. The timer stays stopped until the reply is handled, so a
        /// slow request is not overlapped by the next tick.
        /// </summary>
        void Populate()
        {
            try
            {
                if (ContextsOpen())
                    return;
                IsEnabled = false;
                if (dispatcherTimer != null)
                    dispatcherTimer.Stop();
                IsEnabled = false;

                var selected = cboInfoType.SelectedItem.ToString();

                API.GetSysInfo(selected, _call =>
                {
                    try
                    {
                        // On a type switch the old rows are dropped first, so a failed reply
                        // leaves an empty grid rather than the previous type's rows.
                        if (selected != lastSelected)
                        {
                            dtgDetails.ItemsSource = null;
                        }
                        AGetSysInfo call = (AGetSysInfo)_call;
                        if (call.Succeeded())
                        {
                            //load into grid.
                            headers = call.headers;
                            data = call.data;

                            // If the headers and data joined into one string match what is shown,
                            // the grid is left alone.
                            string str = MergeToString(headers, data, "\t");
                            if (str != lastInfo)
                            {
                                int cols = call.columns;
                                int rows = call.rows;
                                // data is flat and row-major: cell (j, i) is data[j * cols + i],
                                // so with 3 columns row 2, column 1 is index 7.
                                gridData = new string[rows, cols];
                                DataTable t = new DataTable();
                                for (int i = 0; i < cols; i++)
                                    t.Columns.Add(headers[i]);

                                // One buffer serves all rows; DataRowCollection.Add copies its
                                // values into a new row.
                                object[] rowValues = new object[cols];

                                for (int j = 0; j < rows; j++)
                                {
                                    for (int i = 0; i < cols; i++)
                                    {
                                        rowValues[i] = data[j * cols + i];
                                        gridData[j, i] = data[j * cols + i];
                                    }
                                    t.Rows.Add(rowValues);
                                }
                                // Status replies are read as property/value pairs, two entries per
                                // row; a List raises no change notifications, so the grid is
                                // rebound when it already shows this list.
                                if (selected == "Status")
                                {
                                    status.Clear();
                                    for (int i = 0; i < rows; i++)
                                    {
                                        StatusEntry se = new StatusEntry();
                                        se.Property = data[i * 2];
                                        se.Value = data[i * 2 + 1];
                                        status.Add(se);
                                    }

                                    if (dtgDetails.ItemsSource == status)
                                        dtgDetails.Rebind();
                                    else
                                        dtgDetails.ItemsSource = status;
                                }
                                else
                                    dtgDetails.ItemsSource = t.DefaultView;

                                // Updated only when the view changed.
                                lastInfo = str;
                                lastSelected = selected;
                            }
                        }
                    }
                    catch
                    { }
                    finally
                    {
                        // Runs after every handled reply, success or not, re-enabling the window
                        // and resuming the timer.
                        IsEnabled = true;
                        if (dispatcherTimer != null)
                            dispatcherTimer.Start();
                    }
                });
            }
            catch
            {
                // If sending the request throws, for example with no selected type, no callback
                // will restart the timer, so it is restarted here.
                if (dispatcherTimer != null)
                    dispatcherTimer.Start();
            }
            finally
            {
                // Re-enables as soon as GetSysInfo returns; if the reply arrives later, the window
                // is usable before it is handled.
                IsEnabled = true;
            }
        }
        /// <summary>
        /// Appends every header then every data value, each followed by v: headers [a, b] and data
        /// [1, 2] with "\t" give "a\tb\t1\t2\t".
        /// </summary>
        string MergeToString(List<string> headers, List<string> data, string v)
        {
            string r = "";
            foreach (string s in headers)
                r += s + v;
            foreach (string s in data)
                r += s + v;
            return r;
        }
        bool ContextsOpen()
        {
            if ((scriptMenu != null) && scriptMenu.IsOpen)
                return true;
            if ((logMenu != null) && logMenu.IsOpen)
                return true;
            return (threadMenu != null) && threadMenu.IsOpen;
        }
        /// <summary>
        /// Picks a menu by the combo text: Scripts get View and Cancel, Load Logs get View Log,
        /// Threads get Cancel; other types get no menu and the event passes on. Each menu is built
        /// once and reused, and marking the event handled stops the grid's own right-click
        /// handling.
        /// </summary>
        private void dtgDetails_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (cboInfoType.Text == "Scripts")
            {
                if (scriptMenu == null)
                {
                    scriptMenu = new ContextMenu();

                    scriptMenu.Items.Add(MenuHelper.CreateMenu("View", View_Script));
                    scriptMenu.Items.Add(MenuHelper.CreateMenu("Cancel", Cancel_Script));
                    Login.Scale(scriptMenu);
                }

                scriptMenu.PlacementTarget = sender as UIElement;
                scriptMenu.IsEnabled = true;
                scriptMenu.IsOpen = true;

                e.Handled = true;
            }
            else
                if (cboInfoType.Text == "Load Logs")
            {
                if (logMenu == null)
                {
                    logMenu = new ContextMenu();

                    logMenu.Items.Add(MenuHelper.CreateMenu("View Log", View_Log));
                    Login.Scale(logMenu);
                }

                logMenu.PlacementTarget = sender as UIElement;
                logMenu.IsEnabled = true;
                logMenu.IsOpen = true;

                e.Handled = true;
            }
            else
            if (cboInfoType.Text == "Threads")
            {
                if (threadMenu == null)
                {
                    threadMenu = new ContextMenu();

                    threadMenu.Items.Add(MenuHelper.CreateMenu("Cancel", Cancel_Thread));
                    Login.Scale(threadMenu);
                }

                threadMenu.PlacementTarget = sender as UIElement;
                threadMenu.IsEnabled = true;
                threadMenu.IsOpen = true;

                e.Handled = true;
            }
        }
        /// <summary>
        /// Populate is wrapped in BTools busy and done calls; errors are swallowed.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            BTools.BusyThenWaitForRendered();

            try
            {
                Populate();
            }
            catch
            { }
            BTools.WaitForRenderedThenDone();
        }

        /// <summary>
        /// The selected row's first value is the script id. The status call runs synchronously and
        /// its result opens in a Gridpad; script detail and variables are set in their own try, so
        /// a status without a "script" array still opens the pad.
        /// </summary>
        private void View_Script(object sender, RoutedEventArgs e)
        {
            if ((dtgDetails.SelectedItem is DataRowView drv))
            {
                try
                {

                    AGetScriptStatus a = new AGetScriptStatus(drv.Row.ItemArray[0].ToString());
                    a.Execute();
                    if (a.Succeeded())
                    {

                        var gpad = new Gridpad(AExecuteScript.GetDataTable(a.status)) { Width = 800, Height = 800 };
                        try
                        {
                            gpad.scriptDetail = a.status["script"].AsBsonArray;
                            gpad.scriptVariables = a.variables;
                            gpad.scriptPassedVariables = a.passedVariables;
                            gpad.PreviewMouseRightButtonDown += PullScriptGIT.Np_PreviewMouseRightButtonDown;
                        }
                        catch
                        { }
                        MainWindow.Adopt(gpad);
                        gpad.Show();
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// The row's seventh value is split on commas, one entry per table row; the grid hides a
        /// Log column in Load Logs mode, but the DataRow still holds every value.
        /// </summary>
        private void View_Log(object sender, RoutedEventArgs e)
        {
            if ((dtgDetails.SelectedItem is DataRowView drv))
            {
                try
                {
                    string[] logs = drv.Row.ItemArray[6].ToString().Split(",");
                    DataTable t = new DataTable();
                    t.Columns.Add("Entry");
                    foreach (string s in logs)
                    {
                        t.Rows.Add(new object[] { s });
                    }
                    var agp = new AutoGridPad(t, "Load Log");
                    MainWindow.Adopt(agp);
                    agp.Show();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Sends a cancel for the script whose id is the selected row's first value; nothing is
        /// shown either way.
        /// </summary>
        private void Cancel_Script(object sender, RoutedEventArgs e)
        {
            if ((dtgDetails.SelectedItem is DataRowView drv))
            {
                try
                {
                    ACancelScript a = new ACancelScript(drv.Row.ItemArray[0].ToString());
                    a.ExecuteOnThread(null);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Finds the column whose header is "threadid", ignoring case, and caches its position;
        /// that position indexes the DataRow, which matches only while grid columns follow the
        /// table's order. With no such column nothing is sent and the search repeats next time.
        /// </summary>
        private void Cancel_Thread(object sender, RoutedEventArgs e)
        {
            if ((dtgDetails.SelectedItem is DataRowView drv))
            {
                try
                {
                    if (threadidIndex == -1)
                    {
                        for (int i = 0; i < dtgDetails.Columns.Count; i++)
                        {
                            //this plays poorly with localization
                            if (dtgDetails.Columns[i].Header.ToString().ToLower() == "threadid")
                            {
                                threadidIndex = i;
                                break;
                            }
                        }
                    }

                    if (threadidIndex >= 0)
                    {
                        ARequestCancelForThread a = new ARequestCancelForThread(
                                    drv.Row.ItemArray[threadidIndex].ToString());
                        a.ExecuteOnThread(null);
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Only in Scripts mode: a Failed cell reading "True" turns red and bold, a Complete cell
        /// reading "False" turns green and bold, and other values in those columns are set to black
        /// and normal.
        /// </summary>
        private void dtgDetails_CellLoaded(object sender, CellEventArgs e)
        {
            try
            {
                if (fixedType == "Scripts")
                {
                    if (e.Cell.Column.Header.ToString() == "Failed")
                    {
                        if (e.Cell.Content is TextBlock content)
                        {
                            if (content.Text == "True")
                            {
                                e.Cell.Foreground = red;
                                e.Cell.FontWeight = FontWeights.Bold;
                            }
                            else
                            {
                                e.Cell.Foreground = black;
                                e.Cell.FontWeight = FontWeights.Normal;
                            }
                        }
                    }
                    else
                    if (e.Cell.Column.Header.ToString() == "Complete")
                    {
                        if (e.Cell.Content is TextBlock content)
                        {
                            if (content.Text == "False")
                            {
                                e.Cell.Foreground = green;
                                e.Cell.FontWeight = FontWeights.Bold;
                            }
                            else
                            {
                                e.Cell.Foreground = black;
                                e.Cell.FontWeight = FontWeights.Normal;
                            }
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Filtering is off for every column but Property; Scripts mode hides Cancelled, Load Logs
        /// mode hides Log, and some thread columns get fixed widths.
        /// </summary>
        private void dtgDetails_AutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
        {
            e.Column.IsFilterable = false;
            string header = e.Column.Header.ToString();
            if ((fixedType == "Scripts") && (header == "Cancelled"))
                e.Cancel = true;

            if ((fixedType == "Load Logs") && (header == "Log"))
                e.Cancel = true;

            if (header == "Property")
                e.Column.IsFilterable = true;

            if ((header == "state") || (header == "lifetime"))
                e.Column.Width = 70;
            if ((header == "threadId") || (header == "class"))
                e.Column.Width = 160;
            if (header == "user")
                e.Column.Width = 180;
        }

        /// <summary>
        /// -1 means the threadid column has not been found; once found it is kept for the window's
        /// life.
        /// </summary>
        int threadidIndex = -1;
    }
}
