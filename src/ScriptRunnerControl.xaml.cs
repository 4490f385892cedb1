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
using Telerik.Windows.SyntaxEditor.Core.Document;
using Telerik.Windows.SyntaxEditor.Core.Tokenization;
using Telerik.Windows.SyntaxEditor.Core.Tokenization.Languages.JSON;
using Side = Telerik.Windows.Controls.Docking.Side;

using MelvaVex.BCommon;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for ScriptControl.xaml
    /// </summary>
    public partial class ScriptRunnerControl : UserControl, IFormControl
    {
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            //
            // Track OS stats for thread
            //
            if (threadIdToTrack != null)
            {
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

        private void ClearJsonBox()
        {
            // Queued on the dispatcher so it can be called from a worker thread; the box is
            // cleared later, not on return.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The caller's dirty flag is saved before the reset and put back after it, so
                // clearing the editor never marks or unmarks the script as changed.
                bool dirty = this.dirtyScript;
                SetText(this.txtJson, "");
                this.btnApply.IsEnabled = false;
                this.textChanged = false;
                tbReplace.Text = "";
                tbSearch.Text = "";
                this.dirtyScript = dirty;
            }));
        }

        private void SetBusy(bool v)
        {
            // Only the progress bar and main window notices are queued; the control states below
            // are set on the calling thread, so SetBusy must run on the UI thread or those
            // assignments will throw.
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
            // running and busy are both set here; StopRecording reads busy to decide whether Run,
            // Save and Load come back on.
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
            // Cancel is the only button that turns on while busy, and its caption is reset each
            // time.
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
            // The grid stays visible but ignores the mouse while busy, so the selection cannot
            // change under a running step.
            dtgScriptRad.IsHitTestVisible = !v;
            txtJson.IsReadOnly = v;

            // Starting a run ends any recording, so requests sent by the run itself are not
            // recorded as new steps.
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
            displayedEntry = entry;
            if (entry != null)
            {
                // An empty method with no sub script marks a remark row; its text lives in "text"
                // and "description".
                if (entry.method == "" && entry.subScriptBson == null)
                {
                    //
                    // SINGLE COMMENT
                    //
                    JSONWindow.Visibility = Visibility.Hidden;
                    RemarkWindow.Visibility = Visibility.Visible;
                    this.remarkText.Text = entry.bson.GetString("text");
                    this.remarkDescription.Text = entry.bson.GetString("description");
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
                        // Sub script rows keep their remark in "description" and "notes", not in
                        // "text" and "description" as plain remarks do.
                        this.remarkText.Text = entry.bson.GetString("description");
                        this.remarkDescription.Text = entry.bson.GetString("notes");
                    }
                }
            }
            else
            {
                JSONWindow.Visibility = Visibility.Visible;
                RemarkWindow.Visibility = Visibility.Hidden;
                SetText(this.txtJson, "");
            }

            // Showing any entry, or none, resets Apply and the edit flag, so only edits made after
            // this point count as changes.
            this.btnApply.IsEnabled = false;
            this.textChanged = false;
            this.remarkText.IsReadOnly = readOnly;
            this.remarkDescription.IsReadOnly = readOnly;
            this.txtJson.IsReadOnly = readOnly;
        }



        bool running = false;

        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            if (recording) StopRecording(); else StartRecording();

        }

        private void StopRecording()
        {
            recording = false;
            MainWindow.DeRegisterRecorder(this);
            // The flag is cleared at once so Record ignores anything still in the dispatcher
            // queue; the UI updates follow later.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.btnRecord.Content = "Record";
                this.btnRecord.Background = original;
                // Run, Save and Load come back only when no step is running.
                btnRun.IsEnabled = !busy;
                mnuSave.IsEnabled = !busy;
                mnuLoad.IsEnabled = !busy;
                MainWindow.StoppedScriptRecording();
                // The recording notice may replace the running notice, so the running state is
                // shown again when a run is in progress.
                if (running) MainWindow.StartedScriptRunning();
            }));
        }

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
                // This queues a second dispatcher call, so the editor clears after the button
                // changes to Stop.
                ClearJsonBox();
                MainWindow.StartedScriptRecording();
            }));
        }

        internal void Record(BsonDocument request)
        {
            //
            // Execute Example "{ \"method\":\"ExecuteScript\",\"sites\":{\"clinic\": [\"Longitude\"]}}";
            // Vanilla: "{ \"method\":\"BuildField\",\"sites\": [\"Longitude\"]}",                           
            //
            try
            {
                // These checks run on the caller's thread so empty requests are never queued; an
                // exception here is swallowed and the request is still queued.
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
                            // A null IsChecked would throw in this cast; the catch below then
                            // drops the request silently.
                            bool constructsOnly = (bool)cbConstructsOnly.IsChecked;
                            if (method == "")
                            {
                                return;
                            }
                            if (ignoreMethods.Contains(method))
                            {
                                return;
                            }
                            if (constructsOnly && nonConstructs.Contains(method))
                            {
                                return;
                            }
                            // With constructs only on, BuildBakedField test calls and GenProfile
                            // calls without an export filename are skipped.
                            if (method == "BuildBakedField" && request.GetBooleanOrFalse("test") && constructsOnly)
                            {
                                return;
                            }
                            if (method == "GenProfile")
                            {
                                if (constructsOnly && !request.Contains("exportFilename"))
                                {
                                    return;
                                }
                            }
                            if (method == "ExecuteScript")
                            {
                                // The server scriptId is dropped so the recorded step does not tie
                                // to one server run.
                                request.RemoveIfPresent("scriptId");
                            }
                            // Fields in Listener.filterout are removed from the request before it
                            // becomes a step.
                            request.RemoveIfPresent(ref Listener.filterout);
                            ScriptEntry newse = new ScriptEntry(request);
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

        private void DeleteRows()
        {
            try
            {
                // Only OK goes on; any other answer leaves the rows as they are.
                if (!(MessageDialog.Show("", "Delete Selected Rows?", "Delete Rows") == MessageBoxResult.OK))
                {
                    return;
                }
                ClearJsonBox();
                List<ScriptEntry> reallySelected = new List<ScriptEntry>();
                foreach (var z in dtgScriptRad.SelectedItems)
                {
                    System.Type t = z.GetType();
                    // The grid selection can hold items of other types; only ScriptEntry rows are
                    // deleted.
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

                // The row just above the topmost deleted row is reselected; if the first row is
                // deleted, index is 0 and selected stays null. Example: deleting rows 3 and 5
                // selects row 2.
                if (index > 0)
                {
                    selected = scriptEntries[index - 1];
                }

                if (reallySelected.Count > 0)
                {
                    foreach (var veryeallySelected in reallySelected)
                    {
                        Guid id = veryeallySelected.Id;
                        scriptEntries.Remove(veryeallySelected);
                    }

                    // Redisplay waits for the dispatcher, after every removal is done.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ReDisplay(selected);
                    }
                ));



                    MakeDirtyScript();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An in-place exchange sort by header text, with ordinal-culture CompareTo; fine for the
        /// small goto list, quadratic in its length.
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



        private void dtgScript_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

            DependencyObject parent = (DependencyObject)e.OriginalSource;
            RadGridView datagrid = null;
            // Walk up from the clicked element to the nearest RadGridView; the loop stops at the
            // first one found.
            while (parent != null && datagrid == null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (datagrid == null)
                {
                    datagrid = parent as RadGridView;
                }
            }

            // A click inside a nested grid, such as one in a row detail, gets no context menu from
            // this grid.
            if (!datagrid.Equals(dtgScriptRad))
            {
                e.Handled = true;
                dtgScriptRad.ContextMenu = null;
                return;
            }


            if (cmGrid != null)
            {
                dtgScriptRad.ContextMenu = cmGrid;

                // With several rows selected the selection is kept; otherwise the row under the
                // mouse becomes the selection.
                if (dtgScriptRad.SelectedItems.Count <= 1)
                {
                    BTools.SetSelectionToMouse(dtgScriptRad, sender, e);
                }

                //
                // ENABLING/DISABLING
                //
                BTools.EnableContextMenuChild(cmGrid, "Revert", false);

                if (dtgScriptRad.SelectedItems.Count == 1)
                {
                    ScriptEntry entry =  dtgScriptRad.SelectedItems[0] as ScriptEntry;
                    // Revert is enabled only when the single selected entry differs from its last
                    // saved script.
                    if (entry.originalScript != entry.lastpersistedScript)
                    {
                        BTools.EnableContextMenuChild(cmGrid, "Revert", true);
                    }
                    BTools.EnableContextMenuChild(cmGrid, "View Result", entry.raw != null && entry.raw.response!=null);
                }

            }


            // Each named menu item is looked up once and cached in its field; later clicks reuse
            // it.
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
                    // Remarks whose detail starts with *** are section headers; their name is the
                    // detail with the stars turned to spaces and trimmed, for example "*** Load
                    // ***" gives "Load".
                    if (z.method == "" && z.detail != null && z.detail.StartsWith("***"))
                    {

                        String name = z.detail.Replace('*', ' ').Trim();
                        // Names already listed are skipped, so two sections with the same name
                        // give one goto item that points at the first.
                        if (!added.Contains(name))
                        {
                            objItemList.Add(MenuHelper.CreateMenu(name, Goto, z));
                            added.Add(name);
                        }

                    }
                    // Sub scripts with entries also show up as goto targets under their detail
                    // text.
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

            // If any fold item was not found, the null reference is caught and the fold menu items
            // stay as they were.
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

        private void Goto(object sender, RoutedEventArgs e)
        {
            try
            {
                ScriptEntry se = (sender as MenuItem).Tag as ScriptEntry;
                Goto(se);
            }
            catch { }
        }

        private void Goto(ScriptEntry se) {
            try
            {
                if (se != null)
                {
                    var scriptViewer = dtgScriptRad.FindChildByType<GridViewScrollViewer>();
                    if (scriptViewer != null)
                    {
                        // The offset is read before selecting and then restored, so the grid keeps
                        // its scroll position where it can.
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

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex;
            if (displayedEntry != null)
            {
                // The index is taken now because the entry list is replaced before the queued
                // redisplay reselects by position.
                selectedIndex = GetSelectedIndex();
                if (remarkText.IsVisible)
                {
                    string txt = remarkText.Text.Trim();
                    string desc = remarkDescription.Text.Trim();
                    try
                    {
                        var bson = BMongoTools.Serialize(displayedEntry.originalScript);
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
                                // If the rebuilt entry matches the shown one, Apply turns off and
                                // nothing is marked dirty.
                                if (scriptEntries[i].originalScript == entry.originalScript)
                                {
                                    btnApply.IsEnabled = false;
                                    textChanged = false;
                                    return;
                                }
                                // The new entry keeps the old saved script, so Revert still
                                // compares against what was last saved.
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
                    var bson = BMongoTools.Serialize(GetText(this.txtJson), ref msg);
                    if (bson != null)
                    {
                        var entry = new ScriptEntry(bson);
                        bool found = false;
                        // Read before the entry is replaced, since displayedEntry then points at
                        // the new entry.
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
                                        // Editing a Defines step changes the variables, so
                                        // resolved variables are recomputed after redisplay.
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

        string GetText(RadSyntaxEditor rtb)
        {
            return rtb.Document.CurrentSnapshot.GetText();
        }

        void SetText(RadSyntaxEditor rtb, string v)
        {
            // An empty value shows the help text instead; Apply stays off because that text is not
            // a real edit.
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
            // The tagger is made once for the first editor passed and stays registered across
            // document swaps.
            if (tagger == null)
            {
                tagger = new JsonTagger(rtb);
                rtb.TaggersRegistry.RegisterTagger(tagger);
            }
            btnDataSet.IsEnabled = false;
            try
            {
                if (v != "")
                {
                    var js = BMongoTools.Serialize(v);
                    // The DataSet button is on only when the JSON parses and holds a "dataSet"
                    // document; parse failures leave it off.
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
                // Called even when parsing fails, with a null set, so the panel never shows a
                // stale data set.
                ppb.UpdateDataSet(set);
            }
        }

        private void miCutRows_Click(object sender, RoutedEventArgs e)
        {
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

        private void btnRunThis_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            if (displayedEntry != null)
            {
                try
                {
                    // The step runs from the editor text, including unapplied edits, not the
                    // stored entry.
                    BsonDocument req = BMongoTools.Serialize(GetText(txtJson));
                    if (req != null)
                    {
                        SetBusy(true);
                        ARaw call = new ARaw(req);
                        call.ExecuteOnThread((ABase call) =>
                        {
                            // The callback runs on the worker thread, yet writes txtError
                            // directly; only SetBusy(false) goes through the dispatcher.
                            if (call.Succeeded())
                            {
                                txtError.Text = "Complete-OK";
                            }
                            else
                            {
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
            // Every active item goes to ToolsClick, which tells them apart by header or tag.
            mnu.Click += ToolsClick;
            mnu.IsEnabled = enabled;
            return mnu;
        }
    }
}
