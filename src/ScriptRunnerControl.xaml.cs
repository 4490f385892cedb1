/*
 * Edits a script held as a list of steps (scriptEntries) shown in a Telerik grid, with a
 * right-hand panel that shows the selected step either as JSON in a syntax editor or as a remark's
 * title and description. Steps come in from the main window while Record is on, and from paste,
 * file drop, fold/unfold and the context menus. An edit in the panel is applied by building a new
 * ScriptEntry from the text and swapping it into the same list position, carrying
 * lastpersistedScript along so Revert still works. The shared flags running, busy, recording,
 * dirtyScript and textChanged tie the handlers together: SetBusy locks the UI for a run and ends
 * any recording, and each change to the list calls MakeDirtyScript, which may auto save. Much of
 * the UI work is queued with Dispatcher.BeginInvoke, so it runs after the calling handler has
 * returned.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

using MelvaVex.BCommon;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for ScriptControl.xaml
    /// </summary>
    public partial class ScriptRunnerControl : UserControl, IFormControl
    {
        /// <summary>
        /// Runs on each tick of the shared timer, whose one-second interval is set in the
        /// constructor. It only writes when a thread id has been set, so with threadIdToTrack null
        /// the ticks change nothing.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            //
            // Track OS stats for thread
            //
            if (threadIdToTrack != null)
            {
                // The error box is reused for the thread statistics, so whatever status a run
                // wrote there is replaced on the next tick.
                this.txtError.Text = API.GetSysInfoForThread(threadIdToTrack);
            }
        }

        /// <summary>
        /// Stop timer tracking for method
        /// </summary>
        private void StopTrackingTimer()
        {
            //
            // Stop this nonsense 
            //
            dispatcherTimer.Stop();
        }

        /// <summary>
        /// The clearing is queued to the dispatcher, so it runs after the caller returns. SetText
        /// with an empty string loads the placeholder help text and turns Apply off, and the search
        /// and replace boxes are emptied as well.
        /// </summary>
        private void ClearJsonBox()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // dirtyScript is saved here and put back at the end, so emptying the editor, and
                // any handlers that fire while it is emptied, leave the script's unsaved state as
                // it was.
                bool dirty = this.dirtyScript;
                SetText(this.txtJson, "");
                this.btnApply.IsEnabled = false;
                this.textChanged = false;
                tbReplace.Text = "";
                tbSearch.Text = "";
                this.dirtyScript = dirty;
            }));
        }

        /// <summary>
        /// Passing true locks the editor for a run and false unlocks it. Only the progress bar and
        /// the main window notices are queued; the flags and IsEnabled changes below run at once,
        /// so the method must be called on the UI thread (btnRunThis_Click wraps its false call in
        /// BeginInvoke for this reason).
        /// </summary>
        private void SetBusy(bool v)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (v)
                {
                    //
                    // STARTING
                    //
                    MainWindow.StartedScriptRunning();
                    pbProgress.IsIndeterminate = v;
                }
                else
                {
                    //
                    // STOPPING
                    //
                    MainWindow.StoppedScriptRecording();
                    pbProgress.IsIndeterminate = v;
                }
            }));


            //
            // Enable/Disable all menus
            //
            LabelEnable(!v);
            // running and busy both follow v. StopRecording reads busy to decide whether Run, Save
            // and Load may be enabled again, and reads running to send the run notice once more.
            running = v;

            busy = v;

            //
            // Enable disable windows
            //
            btnRun.IsEnabled = !v;
            txtProject.IsEnabled = !v;
            mnuSave.IsEnabled = !v;
            btnRecord.IsEnabled = !v;
            mnuLoad.IsEnabled = !v;
            mnuNew.IsEnabled = !v;
            // Cancel is the one button that is enabled while busy. Its caption is set back to
            // "Cancel" on each call.
            btnCancel.IsEnabled = v;
            btnCancel.Content = "Cancel";
            project.IsEnabled = !v;
            import.IsEnabled = !v;
            tools.IsEnabled = !v;
            tbSearch.IsEnabled = !v;
            tbReplace.IsEnabled = !v;
            lblSearchNext.IsEnabled = !v;
            lblReplaceNext.IsEnabled = !v;
            cbConfirm.IsEnabled = !v;
            mainMenu.IsEnabled = !v;
            // With hit testing off the grid ignores the mouse, so the selection and the displayed
            // step cannot change mid-run, while the rows still show on screen.
            dtgScriptRad.IsHitTestVisible = !v;
            txtJson.IsReadOnly = v;

            // Starting a run ends any recording. running is already true at this point, so
            // StopRecording's queued code sends StoppedScriptRecording and then
            // StartedScriptRunning again. That leaves the main window in the running state after
            // both queued actions have run.
            if (running) StopRecording();
        }

        private void dtgScript_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Set the right hand panel to display a particular script
        /// </summary>
        /// <param name="entry"></param>
        private void SetDisplayedEntry(ScriptEntry entry, bool readOnly = false)
        {
            // Callers that later replace the step in scriptEntries must call this again.
            // btnApply_Click finds the step by reference through displayedEntry.
            displayedEntry = entry;
            if (entry != null)
            {
                // The case is chosen from method and subScriptBson. An empty method with no sub
                // script is a remark and shows text/description in the remark fields. Any other
                // step without a sub script is plain JSON. A sub script shows its
                // description/notes in the same two fields, which are the keys btnApply_Click
                // writes back.
                if (entry.method == "" && entry.subScriptBson == null)
                {
                    //
                    // SINGLE COMMENT
                    //
                    JSONWindow.Visibility = Visibility.Hidden;
                    RemarkWindow.Visibility = Visibility.Visible;
                    this.remarkText.Text = entry.bson.GetString("text");
                    this.remarkDescription.Text = entry.bson.GetString("description");
                    // The JSON editor is filled even though it is hidden, so GetText on it returns
                    // this remark's JSON rather than the previous step's.
                    SetText(this.txtJson, entry.originalScript.PrettyPrint());
                }
                else
                {
                    if (entry.subScriptBson == null)
                    {
                        //
                        // STANDARD JS OPERATION
                        //
                        JSONWindow.Visibility = Visibility.Visible;
                        RemarkWindow.Visibility = Visibility.Hidden;
                        SetText(this.txtJson, entry.originalScript.PrettyPrint());
                    }
                    else
                    {
                        //
                        // A SUB SCRIPT
                        //
                        JSONWindow.Visibility = Visibility.Hidden;
                        RemarkWindow.Visibility = Visibility.Visible;
                        this.remarkText.Text = entry.bson.GetString("description");
                        this.remarkDescription.Text = entry.bson.GetString("notes");
                    }
                }
            }
            else
            {
                // A null entry (no selection, or several rows selected) shows the JSON editor with
                // only the placeholder help text.
                JSONWindow.Visibility = Visibility.Visible;
                RemarkWindow.Visibility = Visibility.Hidden;
                SetText(this.txtJson, "");
            }

            // Apply and textChanged are reset after the SetText calls on every path. The read-only
            // flag goes to all three editors; dtgScript_SelectionChanged passes true for steps
            // picked inside a sub script's nested grid.
            this.btnApply.IsEnabled = false;
            this.textChanged = false;
            this.remarkText.IsReadOnly = readOnly;
            this.remarkDescription.IsReadOnly = readOnly;
            this.txtJson.IsReadOnly = readOnly;
        }



        /// <summary>
        /// running and busy are set together by SetBusy. Record adds steps only while running is
        /// false.
        /// </summary>
        bool running = false;
        bool busy = false;
        /// <summary>
        /// Set by StartRecording and cleared by StopRecording. Record checks it on the UI thread
        /// when its queued work runs, not when the request arrives.
        /// </summary>
        bool recording = false;
        /// <summary>
        /// Set by MakeDirtyScript and InitializeFrom. IsDirtry reports it only for a non-empty
        /// script.
        /// </summary>
        bool dirtyScript = false;
        /// <summary>
        /// Set when the remark fields change; cleared whenever a step is displayed or applied.
        /// </summary>
        bool textChanged = false;
        /// <summary>
        /// Toggled by Ctrl-H. While it is on, SetText opens method help for each step loaded into
        /// the editor.
        /// </summary>
        bool trackingMethodHelp = false;
        /// <summary>
        /// The step shown in the right panel. Apply, Run This and project changes all work from it,
        /// and it is null when no single step is selected.
        /// </summary>
        ScriptEntry displayedEntry = null;
        /// <summary>
        /// While null, the timer ticks write nothing.
        /// </summary>
        string threadIdToTrack = null;
        /// <summary>
        /// cmGrid comes from the control's resources in the constructor. The five menu items below
        /// are found by Name among its top-level items on the first right click and then cached.
        /// </summary>
        ContextMenu cmGrid = null;
        MenuItem miGoto = null;
        MenuItem mnAutoGuess = null;
        MenuItem mnFold = null;
        MenuItem mnUnFold = null;
        MenuItem mnPeekFold = null;
        /// <summary>
        /// Created on the first SetText call and registered with that editor once; later documents
        /// reuse the same tagger.
        /// </summary>
        JsonTagger tagger = null;
        PropPanelBase ppb = new PropPanelBase();
        /// <summary>
        /// The Record button's own background, captured before recording turns it red, so
        /// StopRecording can restore it.
        /// </summary>
        Brush original;
        Brush bRed = new SolidColorBrush(Colors.Red);
        /// <summary>
        /// Nested sub-script grids seen in selection events, kept so their selections can be
        /// cleared when another grid is picked.
        /// </summary>
        List<RadGridView> knownGrids = new List<RadGridView>();
        /// <summary>
        /// Set through IFCSetOwner. Title calls use the window when there is one, and otherwise the
        /// tab.
        /// </summary>
        Window ownerWindow = null;
        MelvaVex.CustomControls.TabItemTool ownerTab = null;

        /// <summary>
        /// s is an optional script to load. The editor registers itself in editors and becomes
        /// current. The execution history is read only when allHistory is still null, so it is
        /// shared across editors once it has been loaded.
        /// </summary>
        public ScriptRunnerControl(BsonArray s = null)
        {
            InitializeComponent();
            UISystem.Style(this);
            current = this;
            editors.Add(this);
            ConnectLayoutEvents();
            // Read before any recording can change the button.
            original = btnRecord.Background;
            cmGrid = FindResource("cmGrid") as ContextMenu;
            Login.Scale(cmGrid);
            ppb.Create(GetType().Name);
            if (!dispatcherTimerSetUp)
            {
                // The timer is static, so the thread stats go to the first editor made.
                dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
                dispatcherTimer.Tick += dispatcherTimer_Tick;
                dispatcherTimerSetUp = true;
            }
            // Unlike the shared dispatcher timer, each editor attaches its own handler to
            // runTimer.
            runTimer.Elapsed += RunTimer_Elapsed;
            // The grid is bound to the list itself. Changes to the list show once SimpleRebind
            // runs, which ReDisplay calls.
            dtgScriptRad.ItemsSource = scriptEntries;
            if (allHistory == null) LoadAllHistory();
            SetupRecentMenu();
            SetupRecentPullMenu();
            UpdateExecutionHistoryMenu(mnuExecutionHistory, true, OpenProjextExecutionHistory);
            // The load runs before SetDisplayedEntry(null), so the right panel starts empty with
            // its help text whether or not a script was passed.
            if (s != null) Load(s);
            SetDisplayedEntry(null);
        }

        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts and stops recording, decided by the recording flag.
            if (recording) StopRecording(); else StartRecording();

        }

        /// <summary>
        /// The flag and deregistration take effect at once, so Record stops accepting requests even
        /// before the queued button changes run.
        /// </summary>
        private void StopRecording()
        {
            recording = false;
            MainWindow.DeRegisterRecorder(this);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.btnRecord.Content = "Record";
                this.btnRecord.Background = original;
                // Run, Save and Load come back only when no run is in progress. While busy,
                // SetBusy keeps them disabled.
                btnRun.IsEnabled = !busy;
                mnuSave.IsEnabled = !busy;
                mnuLoad.IsEnabled = !busy;
                MainWindow.StoppedScriptRecording();
                if (running) MainWindow.StartedScriptRunning();
            }));
        }

        /// <summary>
        /// Registering with the main window is what makes it pass requests to Record. Run, Save and
        /// Load stay disabled until recording stops.
        /// </summary>
        private void StartRecording()
        {
            recording = true;
            MainWindow.RegisterRecorder(this);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.btnRecord.Content = "Stop";
                this.btnRecord.Background = bRed;

                mnuLoad.IsEnabled = false;
                btnRun.IsEnabled = false;
                mnuSave.IsEnabled = false;
                // ClearJsonBox queues its own BeginInvoke, so the editor is cleared after this
                // queued action finishes.
                ClearJsonBox();
                MainWindow.StartedScriptRecording();
            }));
        }

        /// <summary>
        /// Called with a request passed on from the main window. Null requests, requests without a
        /// method, or requests whose check throws are dropped before anything is queued. The rest
        /// is filtered on the UI thread and appended to the end of the script with AddEntry.
        /// </summary>
        internal void Record(BsonDocument request)
        {
            //
            // Execute Example "{ \"method\":\"ExecuteScript\",\"sites\":{\"clinic\": [\"Longitude\"]}}";
            // Vanilla: "{ \"method\":\"BuildField\",\"sites\": [\"Longitude\"]}",                           
            //
            try
            {
                if (request == null) return;
                if (request.GetStringOrDefault("method", "") == "") return;
            }
            catch
            {
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    //
                    // OTS recording
                    //
                    if (!running)
                    {
                        if (recording)
                        {
                            string method = request.GetStringOrDefault("method", "");
                            bool constructsOnly = (bool)cbConstructsOnly.IsChecked;
                            if (method == "")
                            {
                                return;
                            }
                            // ignoreMethods is applied whatever the Constructs Only box says.
                            // nonConstructs and the two checks below apply only with the box
                            // ticked.
                            if (ignoreMethods.Contains(method))
                            {
                                return;
                            }
                            if (constructsOnly && nonConstructs.Contains(method))
                            {
                                return;
                            }
                            // For example {"method":"BuildBakedField","test":true} is dropped with
                            // Constructs Only ticked and recorded with it unticked.
                            if (method == "BuildBakedField" && request.GetBooleanOrFalse("test") && constructsOnly)
                            {
                                return;
                            }
                            // With Constructs Only ticked, a GenProfile request is recorded only
                            // when it carries an exportFilename.
                            if (method == "GenProfile")
                            {
                                if (constructsOnly && !request.Contains("exportFilename"))
                                {
                                    return;
                                }
                            }
                            // scriptId is removed from ExecuteScript requests before they are
                            // stored. The fields listed in Listener.filterout are removed from
                            // every request.
                            if (method == "ExecuteScript")
                            {
                                request.RemoveIfPresent("scriptId");
                            }
                            request.RemoveIfPresent(ref Listener.filterout);
                            ScriptEntry newse = new ScriptEntry(request);
                            // AddEntry marks the script dirty, which may auto save, and scrolls to
                            // the new row. ReDisplay then rebinds so the row appears.
                            AddEntry(newse);
                            ReDisplay();
                        }
                    }
                }
                catch
                {
                }
            }
            ));
        }






        private void miDeleteRows_Click(object sender, RoutedEventArgs e)
        {
            DeleteRows();
        }

        /// <summary>
        /// After a confirmation, removes the selected rows whose runtime type is exactly
        /// ScriptEntry; other selected items are skipped. The row above the first deleted row is
        /// then selected.
        /// </summary>
        private void DeleteRows()
        {
            try
            {
                if (!(MessageDialog.Show("", "Delete Selected Rows?", "Delete Rows") == MessageBoxResult.OK))
                {
                    return;
                }
                // The panel is cleared first, so it cannot keep showing a step that is about to be
                // removed.
                ClearJsonBox();
                List<ScriptEntry> reallySelected = new List<ScriptEntry>();
                foreach (var z in dtgScriptRad.SelectedItems)
                {
                    System.Type t = z.GetType();
                    if (t.Equals(typeof(ScriptEntry)))
                    {
                        reallySelected.Add((ScriptEntry)z);

                    }
                }

                //
                // select the one before the selected
                //
                int index = -1;
                ScriptEntry selected = null;
                foreach (var se in reallySelected)
                {
                    int s = scriptEntries.IndexOf(se);
                    if (index == -1 || s < index)
                    {
                        index = s;
                    }
                }

                if (index > 0)
                {
                    selected = scriptEntries[index - 1];
                }

                if (reallySelected.Count > 0)
                {
                    foreach (var veryeallySelected in reallySelected)
                    {
                        int id = veryeallySelected.Id;
                        scriptEntries.Remove(veryeallySelected);
                    }

                    // The rebind and reselect are queued so they run after the removals.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ReDisplay(selected);
                    }
                ));



                    // The script is marked dirty only when something was removed.
                    MakeDirtyScript();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sorts the menu items in place by their header text, in ascending order, using pairwise
        /// swaps. For example, headers b, a, c become a, b, c.
        /// </summary>
        void Sort(List<MenuItem> items)
        {
            if (items == null) return;
            if (items.Count <= 1) return;
            for (var i = 0; i < items.Count - 1; i++)
            {
                for (var j = i + 1; j < items.Count; j++)
                {
                    if (items[i].Header.ToString().CompareTo(items[j].Header.ToString()) > 0)
                    {
                        var c = items[i];
                        items[i] = items[j];
                        items[j] = c;
                    }
                }
            }
        }



        /// <summary>
        /// Handles a right click in the script grid. It walks up the visual tree from the clicked
        /// element to the nearest RadGridView. A click inside a nested sub-script grid removes the
        /// context menu and ends there. Otherwise cmGrid is attached, and its items are enabled and
        /// rebuilt for the current selection.
        /// </summary>
        private void dtgScript_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

            DependencyObject parent = (DependencyObject)e.OriginalSource;
            RadGridView datagrid = null;
            while (parent != null && datagrid == null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (datagrid == null)
                {
                    datagrid = parent as RadGridView;
                }
            }

            if (!datagrid.Equals(dtgScriptRad))
            {
                e.Handled = true;
                dtgScriptRad.ContextMenu = null;
                return;
            }


            if (cmGrid != null)
            {
                dtgScriptRad.ContextMenu = cmGrid;
                SetPluginMenu();

                // With one or no rows selected, the row under the mouse becomes the selection. A
                // multi-row selection is kept, so the menu acts on all of those rows.
                if (dtgScriptRad.SelectedItems.Count <= 1)
                {
                    BTools.SetSelectionToMouse(dtgScriptRad, sender, e);
                }

                //
                // ENABLING/DISABLING
                //
                BTools.EnableContextMenuChild(cmGrid, "Revert", false);

                // Revert is enabled only for a single step whose script text differs from the last
                // saved text. View Result is enabled only when the step holds a raw response.
                if (dtgScriptRad.SelectedItems.Count == 1)
                {
                    ScriptEntry entry =  dtgScriptRad.SelectedItems[0] as ScriptEntry;
                    if (entry.originalScript != entry.lastpersistedScript)
                    {
                        BTools.EnableContextMenuChild(cmGrid, "Revert", true);
                    }
                    BTools.EnableContextMenuChild(cmGrid, "View Result", entry.raw != null && entry.raw.response!=null);
                }

            }


            // The five lookups scan only cmGrid's top-level items. Each one runs again on later
            // clicks only while its item has not been found.
            if (miGoto == null)
            {
                try
                {
                    foreach (var z in cmGrid.Items)
                    {
                        if (z is MenuItem)
                        {
                            if ((z as MenuItem).Name == "miGoTo")
                            {
                                miGoto = z as MenuItem;
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
            if (mnAutoGuess == null)
            {
                try
                {
                    foreach (var z in cmGrid.Items)
                    {
                        if (z is MenuItem)
                        {
                            if ((z as MenuItem).Name == "mnAutoGuess")
                            {
                                mnAutoGuess = z as MenuItem;
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
            if (mnFold == null)
            {
                try
                {
                    foreach (var z in cmGrid.Items)
                    {
                        if (z is MenuItem)
                        {
                            if ((z as MenuItem).Name == "mnFold")
                            {
                                mnFold = z as MenuItem;
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }

            if (mnUnFold == null)
            {
                try
                {
                    foreach (var z in cmGrid.Items)
                    {
                        if (z is MenuItem)
                        {
                            if ((z as MenuItem).Name == "mnUnFold")
                            {
                                mnUnFold = z as MenuItem;
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
            if (mnPeekFold == null)
            {
                try
                {
                    foreach (var z in cmGrid.Items)
                    {
                        if (z is MenuItem)
                        {
                            if ((z as MenuItem).Name == "mnPeekFold")
                            {
                                mnPeekFold = z as MenuItem;
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }


            // The Go To submenu is rebuilt on every right click from the current steps. A step
            // with an empty method and detail starting with "***" gives a name with each asterisk
            // turned into a space and trimmed, so "*** Load Data ***" becomes "Load Data". Sub
            // scripts that have steps use their trimmed detail. For a repeated name the first step
            // wins. The submenu is sorted and disabled when empty.
            if (miGoto != null)
            {
                miGoto.Items.Clear();
                List<MenuItem> objItemList = new List<MenuItem>();

                //
                // Add folding goto items
                //
                List<String> added = new List<string>();
                foreach (var z in scriptEntries)
                {
                    if (z.method == "" && z.detail != null && z.detail.StartsWith("***"))
                    {

                        String name = z.detail.Replace('*', ' ').Trim();
                        if (!added.Contains(name))
                        {
                            objItemList.Add(MenuHelper.CreateMenu(name, Goto, z));
                            added.Add(name);
                        }

                    }
                    if (z.subScriptEntries != null && z.subScriptEntries.Count > 0)
                    {
                        if (z.detail != null)
                        {
                            String name = z.detail.Trim();
                            if (!added.Contains(name))
                            {
                                objItemList.Add(MenuHelper.CreateMenu(name, Goto, z));
                                added.Add(name);
                            }
                        }
                    }

                }

                Sort(objItemList);

                foreach (MenuItem wtf in objItemList)
                {
                    miGoto.Items.Add(wtf);
                }
                miGoto.IsEnabled = miGoto.Items.Count > 0;
            }

            // Fold shows when the selected row is not a sub script; Unfold and Peek show when it
            // is. If any of these items was not found, the null access throws and the catch leaves
            // the remaining items as they were.
            try
            {
                mnFold.IsEnabled = !CanUnFold();
                mnUnFold.IsEnabled = CanUnFold();
                mnFold.Visibility = !CanUnFold() ? Visibility.Visible : Visibility.Collapsed;
                mnUnFold.Visibility = CanUnFold() ? Visibility.Visible : Visibility.Collapsed;
                mnPeekFold.Visibility = CanUnFold() ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The step comes from the clicked item's Tag, as set by MenuHelper.CreateMenu.
        /// </summary>
        private void Goto(object sender, RoutedEventArgs e)
        {
            try
            {
                ScriptEntry se = (sender as MenuItem).Tag as ScriptEntry;
                Goto(se);
            }
            catch { }
        }

        /// <summary>
        /// Selects the step and scrolls it into view. When the grid's scroll viewer is found, its
        /// vertical offset is read before ScrollIntoView and written back afterwards. FindNext uses
        /// this to show each match.
        /// </summary>
        private void Goto(ScriptEntry se) {
            try
            {
                if (se != null)
                {
                    var scriptViewer = dtgScriptRad.FindChildByType<GridViewScrollViewer>();
                    if (scriptViewer != null)
                    {
                        double yoffset = scriptViewer.ContentVerticalOffset;
                        dtgScriptRad.SelectedItem = se;
                        dtgScriptRad.ScrollIntoView(se);
                        scriptViewer.ScrollToVerticalOffset(yoffset);
                    }
                    else
                    {
                        dtgScriptRad.SelectedItem = se;
                        dtgScriptRad.ScrollIntoView(se);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Commits the panel to the script. When the remark fields are visible, the title and
        /// description are written into a copy of the step's script. Otherwise the JSON text is
        /// parsed. The displayed step is found in scriptEntries by reference and replaced by a new
        /// ScriptEntry at the same position, keeping lastpersistedScript. Identical text only turns
        /// Apply off. A step that is not in the top-level list changes nothing.
        /// </summary>
        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex;
            if (displayedEntry != null)
            {
                // The index is taken before the swap. The old object leaves the list, so
                // reselection is by position; an index of -1 throws inside the try and leaves
                // nothing selected.
                selectedIndex = GetSelectedIndex();
                if (remarkText.IsVisible)
                {
                    string txt = remarkText.Text.Trim();
                    string desc = remarkDescription.Text.Trim();
                    try
                    {
                        var bson = BMongoTools.Serialize(displayedEntry.originalScript);
                        // A sub script keeps its title in "description" and its text in "notes",
                        // while a remark uses "text" and "description". These match the keys
                        // SetDisplayedEntry reads.
                        if (displayedEntry.subScriptEntries != null)
                        {
                            bson["description"] = txt;
                            bson["notes"] = desc;
                        }
                        else
                        {
                            bson["text"] = txt;
                            bson["description"] = desc;

                        }
                        var entry = new ScriptEntry(bson);
                        for (var i = 0; i < scriptEntries.Count; i++)
                        {
                            if (scriptEntries[i] == displayedEntry)
                            {
                                // For example, pressing Apply without changing the fields rebuilds
                                // the same script text. The step is left in place and only the
                                // Apply state is reset.
                                if (scriptEntries[i].originalScript == entry.originalScript)
                                {
                                    btnApply.IsEnabled = false;
                                    textChanged = false;
                                    return;
                                }
                                entry.lastpersistedScript = scriptEntries[i].lastpersistedScript;
                                scriptEntries[i] = entry;
                                displayedEntry = entry;
                                textChanged = false;
                                displayedEntry.SetDetail();  
                                MakeDirtyScript();
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ReDisplay();
                                    SetDisplayedEntry(displayedEntry);
                                    try
                                    {
                                        dtgScriptRad.SelectedItem = scriptEntries[selectedIndex];
                                    }
                                    catch
                                    {
                                    }
                                }));
                                break;
                            }
                        }
                    }
                    catch
                    {
                        MessageDialog.Show("", "Invalid JSON");
                    }
                    return;
                }
                try
                {
                    string msg = "";
                    // On a parse failure Serialize returns null and fills msg, which is shown as
                    // Invalid JSON [ msg ]. Exceptions show the message without detail.
                    var bson = BMongoTools.Serialize(GetText(this.txtJson), ref msg);
                    if (bson != null)
                    {
                        var entry = new ScriptEntry(bson);
                        bool found = false;
                        // Taken from the old step before it is replaced. After editing a Defines
                        // step, the resolved variables are refreshed once the grid has been
                        // redisplayed.
                        bool updateVariables = displayedEntry != null && displayedEntry.bson.GetString("method") == "Defines";
                        for (var i = 0; i<scriptEntries.Count;i++)
                        {
                            if (scriptEntries[i] == displayedEntry)
                            {
                                if (scriptEntries[i].originalScript==entry.originalScript )
                                {
                                    btnApply.IsEnabled = false;
                                    textChanged = false;
                                    return;
                                }
                                entry.lastpersistedScript = scriptEntries[i].lastpersistedScript;
                                scriptEntries[i] = entry;
                                displayedEntry = entry;
                                textChanged = false;
                                displayedEntry.SetDetail();
                                found = true;
                                MakeDirtyScript();
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ReDisplay();
                                    SetDisplayedEntry(displayedEntry);
                                    if (updateVariables)
                                    {
                                        UpdateResolveVariables();
                                    }
                                    try
                                    {
                                        dtgScriptRad.SelectedItem = scriptEntries[selectedIndex];
                                    }
                                    catch
                                    {
                                    }

                                }));
                                break;
                            }
                        }
                        // Reached when the displayed step is no longer in the top-level list.
                        if (!found)
                        {
                            MessageDialog.Show("", "Entry Not Found");
                        }

                    }
                    else
                    {
                        MessageDialog.Show("", "Invalid JSON [ "+msg+" ]");
                    }
                }
                catch
                {
                    MessageDialog.Show("", "Invalid JSON");
                }
            }
        }

        /// <summary>
        /// Returns the full text of the editor's current snapshot, including the placeholder help
        /// text when the editor was cleared.
        /// </summary>
        string GetText(RadSyntaxEditor rtb)
        {
            return rtb.Document.CurrentSnapshot.GetText();
        }

        /// <summary>
        /// Replaces the editor's whole document. An empty string loads the placeholder help text
        /// and turns Apply off, so an empty editor's text is that help text rather than "".
        /// </summary>
        void SetText(RadSyntaxEditor rtb, string v)
        {
            if (v == "")
            {
                rtb.Document = new Telerik.Windows.SyntaxEditor.Core.Text.TextDocument("Right click in JSON window for context sensitive actions\r\n\r\nCtrl-H for method Help in right hand panel\r\n\r\nCtrl-L to List resolved variables\r\n\r\nCtrl-P to re-format document");
                textChanged = false;
                btnApply.IsEnabled = false;
            }
            else
            {

                string s = v;
                rtb.Document = new Telerik.Windows.SyntaxEditor.Core.Text.TextDocument(s);
            }
            // The tagger is created and registered once, with the first editor passed in.
            if (tagger == null)
            {
                tagger = new JsonTagger(rtb);
                rtb.TaggersRegistry.RegisterTagger(tagger);
            }
            // Data Set is enabled only when the text parses and its dataSet value is a
            // sub-document. A parse error leaves it disabled. Method help follows the loaded step
            // while Ctrl-H tracking is on.
            btnDataSet.IsEnabled = false;
            try
            {
                if (v != "")
                {
                    var js = BMongoTools.Serialize(v);
                    btnDataSet.IsEnabled = js.Contains("dataSet") && js["dataSet"].IsBsonDocument;
                    if (trackingMethodHelp)
                    {
                        this.HelpWithJSON(js);
                    }
                }
            }
            catch
            {
            }
            // The property panel gets a TargetSet built from the step's dataSet document. It gets
            // null when the text is empty, does not parse, or has no dataSet document.
            if (ppb != null)
            {
                TargetSet set = null;
                try
                {
                    BsonDocument bson = null;
                    cm = new ContextMenu();
                    if (v != "") bson = BMongoTools.Serialize(v);
                    if (bson != null && bson.Contains("dataSet") && bson["dataSet"].IsBsonDocument)
                    {
                        set = new TargetSet(bson["dataSet"].AsBsonDocument);
                    }
                }
                catch
                {
                }
                ppb.UpdateDataSet(set);
            }
        }

        private void miCutRows_Click(object sender, RoutedEventArgs e)
        {
            // The grid's Cut, Copy and Append menu items share the command methods used by the
            // keyboard and toolbar, passing null event data.
            CutCommand(sender, null);
        }

        private void miCopyRows_Click(object sender, RoutedEventArgs e)
        {
            CopyCommand(sender, null);
        }

        private void miAppend_Click(object sender, RoutedEventArgs e)
        {
            PasteCommand(sender, null);
        }

        /// <summary>
        /// Runs the editor's current text as one request, including edits that have not been
        /// applied, rather than the stored step. Nothing happens without a displayed step. A parse
        /// failure shows Invalid JSON and leaves the editor unlocked.
        /// </summary>
        private void btnRunThis_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            if (displayedEntry != null)
            {
                try
                {
                    BsonDocument req = BMongoTools.Serialize(GetText(txtJson));
                    if (req != null)
                    {
                        // The editor is locked before the call starts. The completion callback
                        // writes the outcome and queues SetBusy(false) to unlock it.
                        SetBusy(true);
                        ARaw call = new ARaw(req);
                        call.ExecuteOnThread((ABase call) =>
                        {
                            // ExecuteOnThread hands the callback to the UI thread through
                            // ABase.dispatcher (set at Login), so txtError is written directly.
                            if (call.Succeeded())
                            {
                                txtError.Text = "Complete-OK";
                            }
                            else
                            {
                                // The call's errors are joined by Notepad.ListToString after the
                                // FAIL marker.
                                txtError.Text = "Complete-FAIL  " + Notepad.ListToString(call.errors);
                            }

                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                SetBusy(false);
                            }));
                        }
                        );
                    }
                    else
                    {
                        MessageDialog.Show("", "Invalid JSON");
                    }
                }
                catch
                {
                    MessageDialog.Show("", "Invalid JSON");
                }
            }
        }

        /// <summary>
        /// The plain and checkable builders add no handler. createActiveMenuItem wires ToolsClick,
        /// so its header text must match one of the names RunTool accepts.
        /// </summary>
        MenuItem createMenuItem(string v)
        {
            MenuItem mnu = new MenuItem();
            mnu.Header = v;
            return mnu;
        }
        MenuItem createToggleMenuItem(string v)
        {
            MenuItem mnu = new MenuItem() { IsCheckable = true };
            mnu.Header = v;
            return mnu;
        }
        MenuItem createActiveMenuItem(string v, bool enabled=true)
        {
            MenuItem mnu = new MenuItem();
            mnu.Header = v;
            mnu.Click += ToolsClick;
            mnu.IsEnabled = enabled;
            return mnu;
        }
        /// <summary>
        /// Rebinds the grid and selects the given entry, if any.
        /// </summary>
        private void ReDisplay(ScriptEntry selected = null)
        {
            SimpleRebind();
            // The selection is set after SimpleRebind so that it applies to the rebound rows.
            if (selected != null)
            {
                dtgScriptRad.SelectedItem = selected;
                dtgScriptRad.ScrollIntoView(selected);
            }
        }

        /// <summary>
        /// Position of the selected step in the script; -1 when none is selected or the selected
        /// step sits inside a sub script.
        /// </summary>
        private int GetSelectedIndex()
        {
            ScriptEntry selected = dtgScriptRad.SelectedItem as ScriptEntry;
            if (selected == null) return -1;
            // IndexOf searches only the top-level list. A step from a nested grid gives -1, so
            // callers treat it as no selection.
            return scriptEntries.IndexOf(selected);
        }

        /// <summary>
        /// Marks the script changed; with Auto Save on and a file name known, it is saved at once.
        /// </summary>
        private void MakeDirtyScript()
        {
            dirtyScript = true;
            // A null (unset) IsChecked counts as off. An empty _savedAsName means the script has
            // no file yet, so nothing is saved.
            if (cbAutoSave.IsChecked == true && _savedAsName != "")
            {
                Save();
            }
        }

        /// <summary>
        /// A recorded step goes to the end of the script.
        /// </summary>
        private void AddEntry(ScriptEntry entry)
        {
            // Unlike AddAtCurrentEntry, the new step always goes last. The caller rebinds
            // afterwards.
            scriptEntries.Add(entry);
            MakeDirtyScript();
            dtgScriptRad.ScrollIntoView(entry);
        }

        /// <summary>
        /// A new step goes below the selected one, or to the end when none is selected.
        /// </summary>
        private void AddAtCurrentEntry(ScriptEntry entry)
        {
            // For example, with row 2 selected the step is inserted at 3. With no selection, or a
            // step from a nested grid selected, it goes to the end.
            int index = GetSelectedIndex();
            if (index == -1)
                scriptEntries.Add(entry);
            else
                scriptEntries.Insert(index + 1, entry);
            MakeDirtyScript();
        }

        /// <summary>
        /// The selected step is a sub script, so it can be unfolded.
        /// </summary>
        private bool CanUnFold()
        {
            ScriptEntry selected = dtgScriptRad.SelectedItem as ScriptEntry;
            // Tests subScriptEntries, while mnUnFold_Click and mnPeekFold_Click test
            // subScriptBson.
            return selected != null && selected.subScriptEntries != null;
        }

        /// <summary>
        /// A fold viewer closed; its edits show once the grid is bound again.
        /// </summary>
        internal void FoldViewerClosing()
        {
            // Rebinding shows edits made in the viewer, and the displayed step is selected again.
            ReDisplay(displayedEntry);
        }

        /// <summary>
        /// Walks the grid's Items in display order and keeps those that are selected. The result
        /// follows row order, not the order of clicks: Ctrl-clicking row 5 and then row 2 gives row
        /// 2 first.
        /// </summary>
        private List<ScriptEntry> SelectedInOrder()
        {
            List<ScriptEntry> selected = new List<ScriptEntry>();
            foreach (var i in dtgScriptRad.Items)
            {
                ScriptEntry ent = i as ScriptEntry;
                if (ent != null && dtgScriptRad.SelectedItems.Contains(ent))
                    selected.Add(ent);
            }
            return selected;
        }

        /// <summary>
        /// Copies the selected steps, in script order, as a JSON array.
        /// </summary>
        private void CopyCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Each step's script text is parsed again, and the array is pretty-printed onto
                // the clipboard. With no selection the clipboard is left unchanged.
                BsonArray bs = new BsonArray();
                foreach (var v in SelectedInOrder())
                    bs.Add(BMongoTools.Serialize(v.originalScript));
                if (bs.Count == 0) return;
                ClipboardNative.CopyTextToClipboard(BTools.PrettyPrint(bs.ToString()));
            }
            catch
            {
            }
        }

        private void CutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // The clipboard is filled before any step is removed, so Cut leaves the removed steps
            // ready to paste.
            List<ScriptEntry> selected = SelectedInOrder();
            if (selected.Count == 0) return;
            CopyCommand(sender, e);
            foreach (var v in selected)
                scriptEntries.Remove(v);
            // The panel is cleared because the displayed step may have been one of those removed.
            ClearJsonBox();
            SimpleRebind();
            MakeDirtyScript();
        }

        /// <summary>
        /// Pastes a JSON array of steps, or one step, below the selected step.
        /// </summary>
        private void PasteCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                string text = System.Windows.Clipboard.GetText().Trim();
                if (text == "") return;
                // Text starting with "[" is read as an array of steps; anything else is read as a
                // single step. A null array stops the paste without a message.
                BsonArray steps = text.StartsWith("[") ? BMongoTools.SerializeArray(text) : new BsonArray() { BMongoTools.Serialize(text) };
                if (steps == null) return;
                int index = GetSelectedIndex();
                // With no selection the index becomes Count-1, so the first step is inserted at
                // Count, at the end. For example, with row 4 selected, three pasted steps land at
                // 5, 6 and 7.
                if (index == -1) index = scriptEntries.Count - 1;
                ScriptEntry last = null;
                foreach (var step in steps)
                {
                    // Script views copy each step as a JSON string.
                    BsonDocument doc = step.IsString ? BMongoTools.Serialize(step.AsString) : step as BsonDocument;
                    if (doc == null) continue;
                    last = new ScriptEntry(doc);
                    scriptEntries.Insert(++index, last);
                }
                // Nothing is marked dirty when no element was a document or a JSON string.
                // Otherwise the last pasted step is selected and the resolved variables are
                // refreshed.
                if (last == null) return;
                ReDisplay(last);
                MakeDirtyScript();
                UpdateResolveVariables();
            }
            catch
            {
                // Any exception while reading or parsing lands here, including for text that is
                // not JSON.
                MessageDialog.Show("", "Clipboard does not hold script steps");
            }
        }

        /// <summary>
        /// The toolbar labels and the active menu items run the editor's commands by name.
        /// </summary>
        private void RunTool(string name)
        {
            // Names come from a label's Tag or Content, or a menu item's Tag or Header. A name
            // without a case does nothing.
            switch (name)
            {
                case "Run": btnRun_Click(null, null); break;
                case "Run This": btnRunThis_Click(null, null); break;
                case "Cut": CutCommand(null, null); break;
                case "Copy": CopyCommand(null, null); break;
                case "Paste": PasteCommand(null, null); break;
                case "Delete": DeleteRows(); break;
                case "Remark": AddRemark(); break;
                case "Edit": miEdit_Click(null, null); break;
                case "Results": btnViewResults_Click(null, null); break;
                case "Json": btnViewJson_Click(null, null); break;
                case "Search": dtgScriptRad.ShowSearchPanel = !dtgScriptRad.ShowSearchPanel; break;
                case "Variables": ViewResolveVariables(null, null); break;
                case "Export Results": SaveResults(false); break;
                case "Stored Script": ExecuteStoredScript(null, null); break;
                case "Down": bDown_Click(null, null); break;
                case "Up": bUp_Click(null, null); break;
                case "Reset": ResetStates(); break;
            }
        }

        private void ToolsClick(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            // The Tag is used before the Header, so a menu caption can differ from its command
            // name.
            if (mi != null) RunTool((mi.Tag ?? mi.Header).ToString());
        }

        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            Label label = sender as Label;
            // Disabled labels are ignored, which keeps the toolbar inert while LabelEnable has it
            // switched off during a run.
            if (label != null && label.IsEnabled) RunTool((label.Tag ?? label.Content ?? "").ToString());
        }

        /// <summary>
        /// Adds a remark step below the selected step.
        /// </summary>
        private void AddRemark()
        {
            // The new remark is empty, goes below the selected step, and is selected so the panel
            // opens it for editing.
            ScriptEntry entry = new ScriptEntry(new BsonDocument() { { "method", "remark" }, { "text", "" }, { "description", "" } });
            AddAtCurrentEntry(entry);
            ReDisplay(entry);
        }

        /// <summary>
        /// Clears the state and time of every step left by the last run.
        /// </summary>
        private void ResetStates()
        {
            // Clears the run state kept on every step, then rebinds so the rows lose their state.
            foreach (var entry in scriptEntries)
                entry.Reset();
            SimpleRebind();
        }

        private void LabelEnable(bool enabled)
        {
            // Only Labels that are direct children of the tools panel are switched.
            foreach (var child in tools.Children)
            {
                if (child is Label label)
                {
                    label.IsEnabled = enabled;
                    label.Opacity = enabled ? 1.0 : 0.4;
                }
            }
        }

        private void LabelEnter(object sender, MouseEventArgs e)
        {
            // The hover colours use darkOrange on enter and black on leave.
            if (sender is Label label) label.Foreground = darkOrange;
        }

        private void LabelLeave(object sender, MouseEventArgs e)
        {
            if (sender is Label label) label.Foreground = black;
        }

        private void dtgScript_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            // A null argument skips the nested-grid check and treats the call as a change in the
            // top-level grid.
            if (e != null)
            {
                // A selection inside a sub script's own grid shows that step read-only: Apply
                // finds steps in the top list only.
                DependencyObject dep = e.OriginalSource as DependencyObject;
                RadGridView grid = dep as RadGridView;
                // The walk starts at the event's source itself and climbs until it reaches a
                // RadGridView or the top of the tree.
                while (dep != null && grid == null)
                {
                    dep = VisualTreeHelper.GetParent(dep);
                    grid = dep as RadGridView;
                }
                if (grid != null && !grid.Equals(dtgScriptRad))
                {
                    // Each nested grid is remembered once. Picking a step in one clears the top
                    // grid and every other known grid, so only one grid holds a selection.
                    if (!knownGrids.Contains(grid))
                        knownGrids.Add(grid);
                    ScriptEntry ent = grid.SelectedItem as ScriptEntry;
                    if (ent != null)
                    {
                        SetDisplayedEntry(ent, true);
                        dtgScriptRad.SelectedItems.Clear();
                        foreach (var g in knownGrids)
                        {
                            if (!g.Equals(grid))
                                g.SelectedItems.Clear();
                        }
                    }
                    return;
                }
            }
            // A change in the top grid clears the nested grids. Exactly one selected row is
            // displayed and previewed in the variable viewer; any other count empties the panel.
            foreach (var g in knownGrids)
                g.SelectedItems.Clear();
            if (dtgScriptRad.SelectedItems.Count == 1)
            {
                ScriptEntry entry = dtgScriptRad.SelectedItem as ScriptEntry;
                SetDisplayedEntry(entry);
                if (variableViewer != null) variableViewer.UpdatePreview(entry);
            }
            else
            {
                SetDisplayedEntry(null);
            }
        }

        private void dtgScriptRad_RowLoaded(object sender, Telerik.Windows.Controls.GridView.RowLoadedEventArgs e)
        {
            // Each row is coloured as it loads. The last argument is false for the top-level grid.
            ColorizeRow(dtgScriptRad, sender, e, false);
        }

        private void dtgScriptRad_Copying(object sender, GridViewClipboardEventArgs e)
        {
            // The grid's own tab separated copy is replaced by the JSON copy of the steps.
            CopyCommand(null, null);
            // Cancelling stops the grid from putting its own copy on the clipboard after
            // CopyCommand has filled it.
            e.Cancel = true;
        }

        private void dtgScriptRad_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            // Delete goes through DeleteRows and its confirmation. Ctrl-X and Ctrl-V are taken
            // over here, while Ctrl-C reaches CopyCommand through the grid's Copying event.
            if (e.Key == Key.Delete)
            {
                DeleteRows();
                e.Handled = true;
            }
            else if (ctrl && e.Key == Key.X)
            {
                CutCommand(null, null);
                e.Handled = true;
            }
            else if (ctrl && e.Key == Key.V)
            {
                PasteCommand(null, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closing the search panel clears its filter, so the whole script shows again.
        /// </summary>
        private void dtgScriptRad_SearchPanelVisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            // Only hiding the panel clears the filters; showing it leaves them as they are.
            if (e.NewVisibility != Visibility.Visible)
                miClearFilters_Click(null, null);
        }

        private void dataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // A selected item means Items is non-empty, so the last-row lookup is in range.
            // Scrolling to the end, updating layout and scrolling back brings the selected row
            // into view from below.
            object t = dtgScriptRad.SelectedItem;
            if (t != null)
            {
                dtgScriptRad.ScrollIntoView(dtgScriptRad.Items[dtgScriptRad.Items.Count - 1]);
                dtgScriptRad.UpdateLayout();
                dtgScriptRad.ScrollIntoView(t);
            }
        }

        /// <summary>
        /// A script file dropped on the grid is appended below the selected step.
        /// </summary>
        private void dtgScript_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // Only file drops are handled. Files are appended in the order given, and an
                // exception stops the remaining files without a message.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                foreach (string file in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    AppendFile(file);
                }
            }
            catch
            {
            }
        }

        private void txtJson_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            // The search and replace boxes share this handler: Enter in either runs its Next
            // action, and other keys pass through. In the editor, only Ctrl combinations are
            // handled.
            if (sender == tbSearch || sender == tbReplace)
            {
                if (e.Key == Key.Enter)
                {
                    if (sender == tbSearch) lblSearchNext_Click(sender, null); else lblReplaceNext_Click(sender, null);
                    e.Handled = true;
                }
                return;
            }
            if (!ctrl) return;
            if (e.Key == Key.H)
            {
                // Ctrl-H turns the method help in the right hand panel on and off.
                trackingMethodHelp = !trackingMethodHelp;
                // Turning tracking on shows help for the current text at once. After that, SetText
                // keeps the help in step with each loaded step.
                if (trackingMethodHelp)
                {
                    BsonDocument js = GetEditorBson();
                    if (js != null) HelpWithJSON(js);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.L)
            {
                ViewResolveVariables(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.P)
            {
                BsonDocument js = GetEditorBson();
                if (js != null)
                {
                    // Reformatting goes through SetText, which may reset textChanged, so the flag
                    // is saved and restored. Apply is enabled only if there were changes before
                    // and a step is displayed.
                    bool changed = textChanged;
                    SetText(txtJson, BTools.PrettyPrint(js));
                    textChanged = changed;
                    btnApply.IsEnabled = changed && displayedEntry != null;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl-Enter applies the edit.
        /// </summary>
        private void txtJson_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl-Enter does nothing while Apply is disabled, for example when nothing has
            // changed or the step is read-only.
            if (e.Key == Key.Enter && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && btnApply.IsEnabled)
            {
                btnApply_Click(sender, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A field dragged from the tree is typed into the editor at the caret.
        /// </summary>
        private void txtJson_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // The dragged field's extended name replaces the editor's selection. A read-only
                // editor is left alone and the drop is not marked handled.
                if (GlobalDrag.IsField() && !txtJson.IsReadOnly)
                {
                    txtJson.SelectedText = GlobalDrag.AsField().FieldObject.GetExtendedName();
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        private void RemarkTextChanged(object sender, TextChangedEventArgs e)
        {
            // Apply is enabled only for a displayed step that is not read-only; steps from nested
            // grids stay read-only.
            textChanged = true;
            btnApply.IsEnabled = displayedEntry != null && !remarkText.IsReadOnly;
        }

        /// <summary>
        /// Enter in the remark's title applies it.
        /// </summary>
        private void remarkText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter applies in the title box, while the description box needs Ctrl-Enter so
            // that Enter can add new lines there.
            if (e.Key == Key.Enter && btnApply.IsEnabled)
            {
                btnApply_Click(sender, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl-Enter in the remark's description applies it; a plain Enter is a new line.
        /// </summary>
        private void remarkDescription_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && btnApply.IsEnabled)
            {
                btnApply_Click(sender, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the data set of the step in the editor as text.
        /// </summary>
        private void btnDataSet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is shown unless the editor's text parses and holds a dataSet
                // sub-document.
                BsonDocument js = GetEditorBson();
                if (js == null || !js.Contains("dataSet") || !js["dataSet"].IsBsonDocument) return;
                MessageDialog.Show("DataSet", TargetSet.GetDetail(js["dataSet"].AsBsonDocument));
            }
            catch
            {
            }
        }

        private void tbSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Search Next needs search text. Replace Next needs both boxes filled, so these labels
            // cannot replace the search text with nothing.
            lblSearchNext.IsEnabled = tbSearch.Text != "";
            lblReplaceNext.IsEnabled = tbSearch.Text != "" && tbReplace.Text != "";
        }

        private void tbReplace_TextChanged(object sender, TextChangedEventArgs e)
        {
            lblReplaceNext.IsEnabled = tbSearch.Text != "" && tbReplace.Text != "";
        }

        /// <summary>
        /// Selects the next step, after the selected one and wrapping round, whose JSON holds the
        /// search text.
        /// </summary>
        private ScriptEntry FindNext()
        {
            string find = tbSearch.Text;
            if (find == "" || scriptEntries.Count == 0) return null;
            // The search starts after the selected row and wraps round, so the selected row is
            // checked last. For example, with 5 steps and row 3 selected, rows 4, 0, 1, 2, 3 are
            // checked. With no selection (-1) it checks 0 to 4. Matching is a case-sensitive
            // substring test on the script text.
            int start = GetSelectedIndex();
            for (int n = 1; n <= scriptEntries.Count; n++)
            {
                ScriptEntry entry = scriptEntries[(start + n + scriptEntries.Count) % scriptEntries.Count];
                if (entry.originalScript.Contains(find))
                {
                    Goto(entry);
                    return entry;
                }
            }
            return null;
        }

        private void lblSearchNext_Click(object sender, MouseButtonEventArgs e)
        {
            if (FindNext() == null) MessageDialog.Show("", "Not Found");
        }

        /// <summary>
        /// Replaces the search text in the next step that holds it; with Confirm on, each
        /// replacement is asked first.
        /// </summary>
        private void lblReplaceNext_Click(object sender, MouseButtonEventArgs e)
        {
            ScriptEntry entry = FindNext();
            if (entry == null)
            {
                MessageDialog.Show("", "Not Found");
                return;
            }
            // With Confirm ticked, anything other than OK leaves the step unchanged. The step is
            // still selected by FindNext.
            if (cbConfirm.IsChecked == true && MessageDialog.Show("", "Replace in " + entry.Method + " " + entry.Detail + "?", "Replace") != MessageBoxResult.OK)
                return;
            // string.Replace changes every occurrence in this one step, not just the first. For
            // example, replacing "abc" with "x" in a step holding "abc" twice changes both. Text
            // that no longer parses leaves the step unchanged.
            BsonDocument bson = BMongoTools.Serialize(entry.originalScript.Replace(tbSearch.Text, tbReplace.Text));
            if (bson == null)
            {
                MessageDialog.Show("", "Invalid JSON after replace");
                return;
            }
            ScriptEntry replaced = new ScriptEntry(bson);
            // The saved text is carried over, so Revert can undo the replacement.
            replaced.lastpersistedScript = entry.lastpersistedScript;
            scriptEntries[scriptEntries.IndexOf(entry)] = replaced;
            ReDisplay(replaced);
            MakeDirtyScript();
        }

        private void cbJson_Checked(object sender, RoutedEventArgs e)
        {
            // The JSON panel's checkbox collapses the panel when unticked, rather than hiding it
            // as SetDisplayedEntry does.
            JSONWindow.Visibility = Visibility.Visible;
        }

        private void cbJson_Unchecked(object sender, RoutedEventArgs e)
        {
            JSONWindow.Visibility = Visibility.Collapsed;
        }

        private void ShowDetailColumn(bool show)
        {
            // The column is matched by its header text "Detail"; a column without a header matches
            // nothing.
            foreach (DataGridColumn c in dtgScriptRad.Columns)
            {
                if ((c.Header ?? "").ToString() == "Detail")
                    c.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void cbShowDetail_Checked(object sender, RoutedEventArgs e)
        {
            ShowDetailColumn(true);
        }

        private void cbShowDetail_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowDetailColumn(false);
        }

        /// <summary>
        /// The tree refreshes after a run only while this is on; turning it on refreshes now.
        /// </summary>
        private void cbAutoRefresh_Checked(object sender, RoutedEventArgs e)
        {
            // Turning the box on refreshes the project now, but only when no run is active and a
            // project name is set.
            if (!running && txtProject.Text.Trim() != "")
                MainWindow.SystemSameProject(txtProject.Text.Trim(), true, true);
        }

        /// <summary>
        /// Auto save needs a file: turning it on without one asks for it.
        /// </summary>
        private void cbAutoSave_Checked(object sender, RoutedEventArgs e)
        {
            // If Save As is cancelled the script still has no file name, so the box is unticked
            // again.
            if (_savedAsName == "")
                mnuSaveAs_Click(null, null);
            if (_savedAsName == "")
                cbAutoSave.IsChecked = false;
        }

        /// <summary>
        /// Enter in the project box moves every step to that project.
        /// </summary>
        private void txtProject_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Enter with a non-empty project name applies. Every step is moved to the
            // project, and the panel is refreshed because the displayed step's JSON changes too.
            if (e.Key != Key.Enter) return;
            string project = txtProject.Text.Trim();
            if (project == "") return;
            foreach (var entry in scriptEntries)
                entry.SetProject(project);
            ReDisplay(displayedEntry);
            SetDisplayedEntry(displayedEntry);
            MakeDirtyScript();
        }

        private void Help_Click(object sender, MouseButtonEventArgs e)
        {
            UISystem.OpenHelp("ScriptEditor");
        }

        /// <summary>
        /// Hands the script, as it stands, to the runner; with Ctrl held down it runs at once.
        /// </summary>
        private void OpenInRunner_Click(object sender, MouseButtonEventArgs e)
        {
            // Each step is rebuilt from its script text. The runner receives the array as text,
            // with a flag saying whether the left Ctrl key was held.
            BsonArray script = new BsonArray();
            foreach (var entry in scriptEntries)
                script.Add(BMongoTools.Serialize(entry.originalScript));
            MainWindow.OpenInRunner(script.ToString(), Keyboard.IsKeyDown(Key.LeftCtrl));
        }

        /// <summary>
        /// Shows the help of the step's method in the right hand panel.
        /// </summary>
        internal void HelpWithJSON(BsonDocument js)
        {
            // Steps without a method open no help.
            string method = js.GetStringOrDefault("method", "");
            if (method != "") UISystem.OpenInlineHelp(method);
        }

        /// <summary>
        /// An editor window changed the step's bson: the step is rebuilt from it in place.
        /// </summary>
        internal void ExternalUpdate(ScriptEntry entry)
        {
            // A step that is no longer in the top-level list is ignored. Otherwise a new entry is
            // built from the step's bson and takes its place, keeping the saved text for Revert.
            int index = scriptEntries.IndexOf(entry);
            if (index == -1) return;
            ScriptEntry updated = new ScriptEntry(entry.bson);
            updated.lastpersistedScript = entry.lastpersistedScript;
            scriptEntries[index] = updated;
            ReDisplay(updated);
            SetDisplayedEntry(updated);
            MakeDirtyScript();
        }

        internal bool IsDirtry()
        {
            // An empty script never counts as having unsaved changes, whatever the flag says.
            return dirtyScript && scriptEntries.Count > 0;
        }

        /// <summary>
        /// Starts a new project: its name is asked, a new script is started and aimed at it, and a
        /// CreateProject step makes it when the script runs.
        /// </summary>
        internal void NewProject()
        {
            // An empty or cancelled name stops here. If the script still has steps after New, for
            // example because clearing did not happen, the project is not set up.
            string name = MainWindow.AskName("New Project", "");
            if (string.IsNullOrEmpty(name)) return;
            mnuNew_Click(null, null);
            if (scriptEntries.Count != 0) return;
            txtProject.Text = name;
            ScriptEntry entry = new ScriptEntry(new BsonDocument() { { "method", "CreateProject" }, { "name", name } });
            AddAtCurrentEntry(entry);
            ReDisplay(entry);
        }

        /// <summary>
        /// Loads the given steps into the editor for the given project.
        /// </summary>
        internal void InitializeFrom(string project, BsonArray commands)
        {
            // The loaded steps count as unsaved: the pull record and file name are cleared and
            // dirtyScript is set, so IsDirtry reports them once there is at least one step.
            Load(commands);
            ClearLastPulled();
            SetSaveAsName("");
            txtProject.Text = project;
            dirtyScript = true;
        }

        /// <summary>
        /// Puts the selected step back as it was last saved.
        /// </summary>
        private void miRevert_Click(object sender, RoutedEventArgs e)
        {
            ScriptEntry entry = dtgScriptRad.SelectedItem as ScriptEntry;
            int index = GetSelectedIndex();
            // Steps that have never been saved (null saved text) and steps from nested grids are
            // ignored. The reverted entry keeps the saved text, so Revert can be used again.
            if (entry == null || index == -1 || entry.lastpersistedScript == null) return;
            ScriptEntry reverted = new ScriptEntry(BMongoTools.Serialize(entry.lastpersistedScript));
            reverted.lastpersistedScript = entry.lastpersistedScript;
            scriptEntries[index] = reverted;
            ReDisplay(reverted);
            SetDisplayedEntry(reverted);
            MakeDirtyScript();
        }

        /// <summary>
        /// Guesses the layout (delimiter, format, headers, columns) of the selected load step's
        /// file and writes it into the step.
        /// </summary>
        private void mnAutoGuess_Click(object sender, RoutedEventArgs e)
        {
            ScriptEntry entry = dtgScriptRad.SelectedItem as ScriptEntry;
            int index = GetSelectedIndex();
            // GuessFileLayout writes the guess into the entry. A new entry built from its script
            // text then replaces it at the same position, keeping the saved text for Revert.
            if (entry == null || index == -1 || !GuessFileLayout(entry)) return;
            ScriptEntry guessed = new ScriptEntry(BMongoTools.Serialize(entry.originalScript));
            guessed.lastpersistedScript = entry.lastpersistedScript;
            scriptEntries[index] = guessed;
            ReDisplay(guessed);
            SetDisplayedEntry(guessed);
            MakeDirtyScript();
        }

        /// <summary>
        /// Writes the guessed layout of the step's file into the step; false, once said, when it
        /// cannot be guessed.
        /// </summary>
        internal static bool GuessFileLayout(ScriptEntry entry)
        {
            // A file that cannot be analysed shows one message and returns false, so the caller
            // changes nothing.
            global::GallaRio.Script.AutoGuesser guesser = new global::GallaRio.Script.AutoGuesser();
            if (!guesser.AnalyzeFile(BMongoTools.Serialize(entry.originalScript)))
            {
                MessageDialog.Show("", "Cannot guess the file layout");
                return false;
            }
            guesser.ApplyGuess(entry);
            return true;
        }

        /// <summary>
        /// The selected steps become one sub script in their place.
        /// </summary>
        private void mnFold_Click(object sender, RoutedEventArgs e)
        {
            // The selected steps are taken in row order. Cancelling the description dialog changes
            // nothing.
            List<ScriptEntry> selected = SelectedInOrder();
            if (selected.Count == 0) return;
            SimpleDialog dlg = new SimpleDialog("");
            dlg.Title = "Sub Script Description";
            dlg.Owner = MainWindow.main;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
            if (SimpleDialog.cancelled) return;
            BsonArray steps = new BsonArray();
            foreach (var entry in selected)
                steps.Add(BMongoTools.Serialize(entry.originalScript));
            // The sub script keeps its title in "description", an empty "notes", and the steps'
            // JSON in "entries". These are the fields the remark panel and Apply use for sub
            // scripts.
            ScriptEntry folded = new ScriptEntry(new BsonDocument() { { "method", "SubScript" }, { "description", SimpleDialog.fileName.Trim() }, { "notes", "" }, { "entries", steps } });
            // The position of the first selected row is taken before any removal. For example,
            // folding rows 2, 3 and 6 puts the sub script at 2, and the old row 4 becomes row 3.
            int index = scriptEntries.IndexOf(selected[0]);
            foreach (var entry in selected)
                scriptEntries.Remove(entry);
            scriptEntries.Insert(index, folded);
            ReDisplay(folded);
            MakeDirtyScript();
        }

        /// <summary>
        /// The selected sub script is replaced by its steps.
        /// </summary>
        private void mnUnFold_Click(object sender, RoutedEventArgs e)
        {
            ScriptEntry entry = dtgScriptRad.SelectedItem as ScriptEntry;
            int index = GetSelectedIndex();
            if (entry == null || index == -1 || entry.subScriptBson == null) return;
            List<ScriptEntry> steps = new List<ScriptEntry>();
            // Parse turns the sub script's stored steps into entries, which replace its row at the
            // same position. The first of them is selected; an empty sub script just disappears
            // and nothing is selected.
            Parse(entry.subScriptBson, steps);
            scriptEntries.RemoveAt(index);
            scriptEntries.InsertRange(index, steps);
            ReDisplay(steps.Count > 0 ? steps[0] : null);
            MakeDirtyScript();
        }

        /// <summary>
        /// Shows the selected sub script's steps in a viewer of their own.
        /// </summary>
        private void mnPeekFold_Click(object sender, RoutedEventArgs e)
        {
            ScriptEntry entry = dtgScriptRad.SelectedItem as ScriptEntry;
            if (entry == null || entry.subScriptBson == null) return;
            // The viewer is linked back to this editor through SetFoldedMode, and opens with the
            // sub script's detail as its title, or "Sub Script" when there is none.
            ScriptSupport viewer = new ScriptSupport(false, entry.subScriptBson);
            viewer.SetFoldedMode(this);
            MainWindow.OpenWindowOrTab(entry.Detail ?? "Sub Script", viewer, true);
        }

        #region interface
        /// <summary>
        /// The interface members let the host window or tab drive the control. Empty members and
        /// fixed return values mean this editor has nothing to add for that call.
        /// </summary>
        public void PaletteUpdating()
        {
        }

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(MelvaVex.CustomControls.TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {
            // Closing ends any recording, so the main window stops passing requests to a closed
            // editor, and focus goes back to the main window.
            if (recording) StopRecording();
            MainWindow.SetFocus();
        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        public void IFCRedrawControl()
        {
        }

        public void IFCSetTitle(string t)
        {
            // A window owner takes precedence over a tab owner. With neither set, the title is
            // dropped.
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            // An empty string is returned when the control has no owner yet.
            return "";
        }

        public string IFCGetDescription()
        {
            return "Script Editor";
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
            return 0;
        }

        public int GetMinHeight()
        {
            return 0;
        }

        public PropPanelBase GetPropertyPanel()
        {
            // The same panel that SetText updates with the displayed step's data set.
            return ppb;
        }
        #endregion
    }
}
