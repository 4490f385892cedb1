/*
 * Loads, saves, pulls and pushes the script being edited, and reorders, edits and exports its
 * steps, all through the shared scriptEntries list and the dtgScriptRad grid. A script travels as
 * a BsonArray of step documents. Parse and Load turn it into ScriptEntry objects, and
 * SerializeWholeScript turns it back, stripping the runtime keys currentInstanceId, lockerId, user
 * and threadId. After each load, pull, save or push, SetAllLastPersistedEntries records every
 * step's text as the saved baseline, and dirtyScript is cleared. The fields _savedAsName and
 * lastPulled* record where the script came from, and Save, Save As and Push read them to choose a
 * target and suggest names. Pulls and pushes run through ExecuteOnThread, with the control
 * disabled until the callback runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using MongoDB.Bson;
using BCommon;
using MelvaVex.Proxy;
using FileInfo = System.IO.FileInfo;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;


namespace MelvaVex
{

    public partial class ScriptRunnerControl : UserControl, IFormControl
    {
        /// <summary>
        /// Adds a single ExecuteStoredScript step that runs a stored script by name. The picker
        /// dialog depends on the storage mode, and any exception is swallowed, so a failure leaves
        /// the script unchanged.
        /// </summary>
        private void ExecuteStoredScript(object sender, RoutedEventArgs e)
        {
            try
            {
                string project = "";
                string name = "";
                PullScriptGIT gitPull = null;

                // In GITLIKE mode the git picker is opened in run mode. Only its name is read
                // here; realm and project name are read from it further down, once a name has been
                // chosen.
                if (UISystem.scriptStorageOperatingMode == "GITLIKE")
                {
                    gitPull = new PullScriptGIT(false);
                    gitPull.Title = "Select Script To Execute";
                    gitPull.SetRunMode();
                    gitPull.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    MainWindow.Adopt(gitPull);
                    gitPull.ShowDialog();
                    name = gitPull.GetName();
                }
                else
                {
                    // In the other mode the project picker starts from the trimmed project box and
                    // returns both the project and the script name.
                    PullScript scriptPull = new PullScript(txtProject.Text.Trim());
                    scriptPull.Title = "Select Script To Execute";
                    scriptPull.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    MainWindow.Adopt(scriptPull);
                    scriptPull.ShowDialog();
                    project = scriptPull.selectedProject;
                    name = scriptPull.selectedScript;
                }

                // A null or empty name means no script was picked, and then nothing is added.
                if (name != "" && name != null)
                {
                    // projectName starts as the project-picker choice, which is empty in GITLIKE
                    // mode. The targetProject field and the variables document are always added
                    // empty.
                    BsonDocument bson = new BsonDocument()
                    {
                        { "method", "ExecuteStoredScript" },
                        { "projectName", project},
                        { "name", name },
                        { "targetProject", "" },
                        { "variables", new BsonDocument() }
                    };
                    // gitPull is only set in GITLIKE mode, so only that mode adds a realm and
                    // replaces projectName with the git picker's project.
                    if (gitPull != null)
                    {
                        bson["realm"] = gitPull.GetRealm();
                        bson["projectName"] = gitPull.GetProjectName();
                    }
                    ScriptEntry entry = new ScriptEntry(bson);
                    // originalScript is set to the same text the document prints as.
                    entry.originalScript = bson.ToString();
                    // The new step goes in through AddAtCurrentEntry. SimpleRebind then refreshes
                    // the grid while keeping expanded rows open.
                    AddAtCurrentEntry(entry);
                    SimpleRebind();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Pastes a plugin's JSON as if the user had pasted it. The menu item's Tag holds the
        /// plugin text, as set in SetPluginMenu.
        /// </summary>
        private void PastePlugin(object sender, RoutedEventArgs e)
        {
            try
            {
                // The plugin text goes onto the system clipboard, replacing whatever the user had
                // copied.
                Clipboard.SetDataObject(((sender as System.Windows.Controls.MenuItem).Tag).ToString());
                // When the script has steps, the last one is selected before PasteCommand runs, so
                // the paste is made with the final step selected. With an empty script the
                // selection is left alone.
                if (scriptEntries.Count > 0)
                {
                    dtgScriptRad.SelectedItem = scriptEntries[scriptEntries.Count - 1];
                }
                PasteCommand(null,null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Created on the first SetPluginMenu call and added to cmGrid only once; later calls reuse
        /// it.
        /// </summary>
        System.Windows.Controls.MenuItem mnPlugins = null;

        /// <summary>
        /// The context menu's Plugins item lists SystemMetadata.scriptPlugins as they stand; each
        /// carries its text as Tag and pastes it.
        /// </summary>
        private void SetPluginMenu()
        {
            // The null check keeps repeated calls from adding a second Plugins item to the context
            // menu.
            if (mnPlugins == null)
                cmGrid.Items.Add(mnPlugins = MelvaVex.BCommon.MenuHelper.CreateMenu("Plugins"));
            // The items are rebuilt on each call, so the menu follows the current contents of
            // SystemMetadata.scriptPlugins.
            mnPlugins.Items.Clear();
            foreach (var plugin in SystemMetadata.scriptPlugins)
                mnPlugins.Items.Add(MelvaVex.BCommon.MenuHelper.CreateMenu(plugin.name, PastePlugin, plugin.jsonAsString));
            // With no plugins the item stays visible but disabled.
            mnPlugins.IsEnabled = mnPlugins.Items.Count > 0;
        }

        /// <summary>
        /// Any edit in the JSON box sets textChanged. Apply is enabled only while a step is
        /// displayed, because there is no target to apply the text to otherwise.
        /// </summary>
        private void txtJson_DocumentContentChanged(object sender, Telerik.Windows.SyntaxEditor.Core.Text.TextContentChangedEventArgs e)
        {
            textChanged = true;
            btnApply.IsEnabled = displayedEntry != null;
        }

        /// <summary>
        /// Guards a file load, then hands the chosen path to LoadFile.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // Loading is refused while a script is running or recording.
            if (running || recording)
            {
                return;
            }

            // An empty script counts as unchanged, so the abandon prompt below is skipped for it.
            if (scriptEntries.Count == 0)
            {
                dirtyScript = false;
            }
            // Only an explicit Cancel on the prompt stops the load; any other answer goes on.
            if (dirtyScript && MessageDialog.Show("", "Abandon Changes?", "Load") == MessageBoxResult.Cancel)
            {
                return;
            }

            // OpenLocatedFile returns an empty string when no file was chosen. "Script_Path" is
            // the persisted folder key that appending, exporting and saving results use as well.
            string fileName = BTools.OpenLocatedFile("Load Script", "Script_Path", "script|*.json", "json");
            if (fileName != "")
            {
                LoadFile(fileName);
            }
        }

        /// <summary>
        /// Replaces the script with the contents of a JSON file. It also serves the recent-files
        /// menu, which is why it checks again that the file exists.
        /// </summary>
        private void LoadFile(string filename)
        {
            // The folder is remembered before the file is checked, so the next dialog opens there
            // even if this load fails.
            BTools.SetPersistedDirectory(filename, "Script_Path");
            // Grid filters are cleared first, so every loaded step is visible.
            miClearFilters_Click(null, null);
            try
            {
                if (System.IO.File.Exists(filename))
                {
                    // Files over 32,000,000 bytes are refused before they are read.
                    if (new FileInfo(filename).Length > 32000000)
                    {
                        MessageDialog.Show("", "File too long");
                        return;
                    }

                    // The project box is emptied because a file carries no project.
                    txtProject.Text = "";
                    BsonArray s = BMongoTools.SerializeArray(System.IO.File.ReadAllText(filename));
                    if (s != null)
                    {
                        for (int i = 0; i < s.Count; i++)
                        {
                            // All elements are checked before Load, so a single non-document
                            // element rejects the whole file and the current script stays intact.
                            // For example, [{...}, 5] is refused.
                            if (s[i].GetType() != typeof(BsonDocument))
                            {
                                MessageDialog.Show("", "Script must be a clean array of JSON objects");
                                return;
                            }
                        }

                        // The order matters. Load replaces the steps, ClearLastPulled drops any
                        // pull origin, the file becomes the save target and the first recent
                        // entry, and then the loaded steps are marked as the saved baseline with
                        // dirtyScript cleared.
                        Load(s);
                        ClearLastPulled();
                        SetSaveAsName(filename);
                        AddRecentFile(filename);
                        SetAllLastPersistedEntries(scriptEntries,dtgScriptRad);
                        dirtyScript = false;
                    }
                    else
                    {
                        // A null result from SerializeArray is taken as a parse failure.
                        MessageDialog.Show("", "Failed to parse JSON file");
                    }
                }
                else
                {
                    MessageDialog.Show("", "File not longer available");
                }
            }
            catch (Exception ex)
            {
                // Read and parse exceptions are shown to the user instead of being swallowed.
                MessageDialog.Show(ex.Message);
            }

        }

        /// <summary>
        /// Forgets the stored script this editor last pulled or pushed. Save As then has no pulled
        /// name to suggest, and a push no longer defaults to that realm, name or description.
        /// </summary>
        private void ClearLastPulled()
        {
            lastPulledDescription = "";
            lastPulledProject = "";
            lastPulledScript = "";
            lastPulledRealm = "";
        }

        /// <summary>
        /// Opens a non-modal Notepad on an array of each step's document, in grid order, exactly as
        /// the steps stand in memory. Runtime keys are not stripped here.
        /// </summary>
        private void btnViewJson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonArray returnScript = new BsonArray();
                foreach (ScriptEntry entry in scriptEntries)
                {
                    returnScript.Add(entry.bson);
                }
                Notepad jNotepad = new Notepad(returnScript);
                MainWindow.Adopt(jNotepad);
                jNotepad.Show();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the state-and-time form of the given entries through
        /// SerializeWholeScriptWithStateAndTime, and returns null if that throws.
        /// </summary>
        private BsonArray MakeExecutionHistory(List<ScriptEntry> entries, int start, int finish)
        {
            try
            {
                return SerializeWholeScriptWithStateAndTime(ref entries);
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Builds one [request, response] pair per step that has run, with sensitive and runtime
        /// keys removed through RemoveIfPresent. Returns null on any exception.
        /// </summary>
        private BsonArray MakeExecutionHistory()
        {
            try
            {
                // The field names removed from each request and response before they are shown.
                string[] cleaners = new string[] { "lockerId", "currentInstanceId", "user", "threadId", "password", "oldPassword","newPassword","authToken" };
                BsonArray returnScript = new BsonArray();
                foreach (ScriptEntry entry in scriptEntries)
                {
                    BsonArray both = new BsonArray();
                    // A step with no raw call, or with neither a request nor a response, adds
                    // nothing. Steps that never ran therefore do not appear, and a pair may hold
                    // only one element.
                    if (entry.raw != null)
                    {
                        if (entry.raw.request != null)
                        {
                            BMongoTools.RemoveIfPresent(entry.raw.request, ref cleaners);
                            both.Add(entry.raw.request);
                        }
                        if (entry.raw.response != null)
                        {
                            BMongoTools.RemoveIfPresent(entry.raw.response, ref cleaners);
                            both.Add(entry.raw.response);
                        }

                    }
                    if (both.Count != 0)
                    {
                        returnScript.Add(both);
                    }
                }
                return returnScript;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Shows the execution history in a non-modal Notepad. When MakeExecutionHistory returns
        /// null, nothing opens.
        /// </summary>
        private void btnViewResults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonArray n = MakeExecutionHistory();
                if (n != null)
                {
                    Notepad jNotepad = new Notepad(n);
                    MainWindow.Adopt(jNotepad);
                    jNotepad.Show();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes each run step's request and response to a JSON file as one flat array, not as
        /// pairs. With noTimings, responses also lose their millis field, so two runs can be
        /// compared without timing noise.
        /// </summary>
        private void SaveResults(bool noTimings)
        {
            try
            {
                // An empty file name means the user cancelled.
                string fileName = BTools.SaveLocatedFile("Export Result To", "Script_Path", "JSON documents (.json)|*.json", ".json", null);
                if (fileName == "")
                {
                    return;
                }
                string[] cleaners = new string[] { "lockerId", "currentInstanceId", "user", "threadId", "password", "oldPassword", "newPassword", "authToken" };
                // The same key list as cleaners, with millis added; it is used only for responses
                // when noTimings is set.
                string[] cleaners2 = new string[] { "lockerId", "currentInstanceId", "user", "threadId", "password", "oldPassword", "newPassword", "millis","authToken" };


                // The JSON is built as text lines: "[" first, then one element per line ending in
                // a comma, then "]".
                List<string> jout = new List<string>();
                jout.Add("[");
                foreach (ScriptEntry entry in scriptEntries)
                {
                    if (entry.raw != null)
                    {
                        if (entry.raw.request != null)
                        {
                            BMongoTools.RemoveIfPresent(entry.raw.request, ref cleaners);
                            jout.Add(entry.raw.request.ToString() + ",");
                        }
                        if (entry.raw.response != null)
                        {
                            if (noTimings == true)
                            {
                                BMongoTools.RemoveIfPresent(entry.raw.response, ref cleaners2);
                            }
                            else
                            {
                                BMongoTools.RemoveIfPresent(entry.raw.response, ref cleaners);
                            }
                            jout.Add(entry.raw.response.ToString() + ",");
                        }
                    }


                }
                // The trailing comma is cut from the last element. With no run steps the list
                // holds only "[", so nothing is cut and the file reads "[" then "]". With two
                // elements "{a}," and "{b}," the last becomes "{b}".
                if (jout.Count > 1)
                {
                    jout[jout.Count - 1] = jout[jout.Count - 1].Substring(0, jout[jout.Count - 1].Length - 1);
                }
                jout.Add("]");
                System.IO.File.WriteAllLines(fileName, jout);
            }
            catch (Exception ex)
            {
                MessageDialog.Show(ex.Message);
            }
        }

        /// <summary>
        /// The cancelled flag and the "Pending" caption take effect at once; the running loop is
        /// expected to act on the flag. When a server thread id is being tracked, the server is
        /// also asked to cancel that thread.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            btnCancel.IsEnabled = false;
            btnCancel.Content = "Pending";
            if (threadIdToTrack != null)
            {
                API.RequestCancelForThread(threadIdToTrack);
            }
        }

        /// <summary>
        /// The menu items for load, save, view JSON and view results share the button handlers, so
        /// their guards and prompts are identical.
        /// </summary>
        private void mnuLoad_Click(object sender, RoutedEventArgs e)
        {
            btnLoad_Click(sender, e);
        }

        private void mnuSave_Click(object sender, RoutedEventArgs e)
        {
            btnSave_Click(sender, e);
        }
        private void mnuViewJson_Click(object sender, RoutedEventArgs e)
        {
            btnViewJson_Click(sender, e);
        }

        private void mnuViewResults_Click(object sender, RoutedEventArgs e)
        {
            btnViewResults_Click(sender, e);
        }

        /// <summary>
        /// Moves the selected steps up by one place as a single block.
        /// </summary>
        private void bUp_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<object> list = dtgScriptRad.SelectedItems;
            int selected = GetSelectedIndex();
            List<ScriptEntry> sel = new List<ScriptEntry>();

            // The selection is copied into a list first, because scriptEntries is changed below
            // while the selection is still in use.
            foreach (ScriptEntry entry in dtgScriptRad.SelectedItems)
                sel.Add(entry);

            if (sel.Count == 0)
                return;

            // Sort sets the order in which the steps are reinserted.
            sel.Sort();

            // 1000000 starts the minimum search, so insertAt ends as the smallest index among the
            // selected steps.
            int insertAt = 1000000;
            foreach (ScriptEntry entry in sel)
            {
                insertAt = Math.Min(insertAt, scriptEntries.IndexOf(entry));
            }
            // The block goes one place above its topmost step, but never above index 0. With
            // [A,B,C,D] and C,D selected, insertAt is 2-1=1; after removal the list is [A,B], and
            // reinsertion gives [A,C,D,B].
            insertAt = Math.Max(insertAt - 1, 0);

            // All selected steps are removed before any is reinserted, which also gathers a
            // scattered selection together. With B and D selected from [A,B,C,D], the result is
            // [B,D,A,C].
            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Remove(entry);
            }
            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Insert(insertAt, entry);
                insertAt = insertAt + 1;
            }
            SimpleRebind();
        }

        /// <summary>
        /// Moves the selected steps down by one place as a single block, mirroring bUp_Click.
        /// </summary>
        private void bDown_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<object> list = dtgScriptRad.SelectedItems;
            int selected = GetSelectedIndex();
            List<ScriptEntry> sel = new List<ScriptEntry>();

            foreach (ScriptEntry entry in dtgScriptRad.SelectedItems)
                sel.Add(entry);

            if (sel.Count == 0)
                return;

            sel.Sort();

            int insertAt = 1000000;
            foreach (ScriptEntry entry in sel)
            {
                insertAt = Math.Min(insertAt, scriptEntries.IndexOf(entry));
            }
            // The target is one place below the topmost selected step, counted before the removal.
            insertAt = insertAt + 1;

            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Remove(entry);
            }
            // After removal the target is capped at the list length, so a block already at the
            // bottom stays there. With [A,B,C,D] and C,D selected, insertAt is 3, capped to 2 in
            // [A,B], and the list comes back as [A,B,C,D]. With B alone selected, the result is
            // [A,C,B,D].
            insertAt = Math.Min(insertAt, scriptEntries.Count);
            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Insert(insertAt, entry);
                insertAt = insertAt + 1;
            }
            SimpleRebind();
        }

        /// <summary>
        /// Refreshes the grid while keeping open the rows the user had expanded. The expanded
        /// entries are recorded before Rebind and set to expanded again afterwards.
        /// </summary>
        private void SimpleRebind()
        {
            List<ScriptEntry> opens = new List<ScriptEntry>();
            foreach (ScriptEntry entry in dtgScriptRad.Items)
            {
                if (entry.IsExpanded)
                {
                    opens.Add(entry);
                }
            }

            dtgScriptRad.Rebind();
            // knownGrids is emptied on every rebind.
            knownGrids.Clear();

            foreach (ScriptEntry entry in opens)
            {
                entry.IsExpanded = true;
            }
        }
        /// <summary>
        /// Opens the editor that belongs to the selected step's method and puts the edited result
        /// in place of the step. Nothing happens unless exactly one row is selected.
        /// </summary>
        private void miEdit_Click(object sender, RoutedEventArgs e)
        {
            if (dtgScriptRad.SelectedItems.Count == 1)
            {
                ScriptEntry selectedEntry = (ScriptEntry)dtgScriptRad.SelectedItems[0];
                // ObjectEditing is tried first; any method it accepts never reaches the
                // method-specific branches below.
                if (ObjectEditing.CanEditInScript(selectedEntry))
                {
                    ObjectEditing.EditInScript(this, ref selectedEntry);
                    return;
                }
                else if (selectedEntry.method == "CreateTableFromFile")
                {
                    // CreateTableFromFile is the only non-modal editor. Its result arrives later
                    // in DelimWindow_Closed, which finds the step through the scriptEntry
                    // reference set here.
                    DelimitedFile jDelimited = new DelimitedFile(selectedEntry);
                    jDelimited.Owner = MainWindow.main;
                    jDelimited.scriptEntry = selectedEntry;
                    jDelimited.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    jDelimited.Show();
                    jDelimited.Closed += DelimWindow_Closed;
                    return;
                }
                else if (selectedEntry.method == "CreateTableFromWorkbook")
                {
                    LoadFromExcel jwindow = new LoadFromExcel(selectedEntry);
                    jwindow.Owner = MainWindow.main;
                    jwindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    jwindow.ShowDialog();
                    // A null statement means the dialog produced nothing, and the step stays
                    // unchanged. Otherwise the step at the selected index is replaced and shown
                    // again.
                    if (jwindow.statement != null)
                    {
                        int g = GetSelectedIndex();
                        scriptEntries[g] = new ScriptEntry(jwindow.statement);
                        SimpleRebind();
                        SetDisplayedEntry(scriptEntries[g], false);
                    }
                    return;
                }
                else if (selectedEntry.method == "RDBImporter")
                {
                    // RDBImporter and RDBImporterEx both open SQLTableEx and are handled the same
                    // way.
                    SQLTableEx jwindow = new SQLTableEx(selectedEntry);
                    jwindow.Owner = MainWindow.main;
                    jwindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    jwindow.ShowDialog();
                    if (jwindow.combined != null)
                    {
                        int g = GetSelectedIndex();
                        scriptEntries[g] = new ScriptEntry(jwindow.combined);
                        SimpleRebind();
                        SetDisplayedEntry(scriptEntries[g], false);
                    }
                    return;
                }
                else if (selectedEntry.method == "RDBImporterEx")
                {
                    SQLTableEx jwindow = new SQLTableEx(selectedEntry);
                    jwindow.Owner = MainWindow.main;
                    jwindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    jwindow.ShowDialog();
                    if (jwindow.combined != null)
                    {
                        int g = GetSelectedIndex();
                        scriptEntries[g] = new ScriptEntry(jwindow.combined);
                        SimpleRebind();
                        SetDisplayedEntry(scriptEntries[g], false);
                    }
                    return;
                }
                else if (selectedEntry.method == "CreateTable")
                {
                    CreateTable jwindow = new CreateTable(selectedEntry);
                    jwindow.Owner = MainWindow.main;
                    jwindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    jwindow.ShowDialog();
                    if (jwindow.create != null)
                    {
                        int g = GetSelectedIndex();
                        scriptEntries[g] = new ScriptEntry(jwindow.create);
                        SimpleRebind();
                        SetDisplayedEntry(scriptEntries[g], false);
                    }
                    return;
                }
                else if (selectedEntry.method == "Postman")
                {
                    // The Postman dialog receives the whole list of steps as well as the selected
                    // one. Its result is applied only when it was not cancelled and produced an
                    // entry.
                    Postman jwindow = new Postman(scriptEntries,selectedEntry);
                    jwindow.Owner = MainWindow.main;
                    jwindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    jwindow.ShowDialog();
                    if (jwindow.cancelled == false)
                    {
                        if (jwindow.entry != null)
                        {
                            int g = GetSelectedIndex();
                            scriptEntries[g] = new ScriptEntry(jwindow.entry);
                            SimpleRebind();
                            SetDisplayedEntry(scriptEntries[g], false);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Applies a closed DelimitedFile window's statement to the step that window was opened
        /// for. Because the window is non-modal, the step is found by reference rather than by the
        /// current selection. If the step was removed in the meantime, nothing changes.
        /// </summary>
        private void DelimWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                DelimitedFile sender1 = sender as DelimitedFile;
                if (sender1 != null && sender1.statement != null)
                {
                    for (int i = 0; i < scriptEntries.Count; i++)
                    {
                        if (scriptEntries[i] == sender1.scriptEntry)
                        {
                            // AddMissingKeys is called with the old step's document and the new
                            // statement before the replacement ScriptEntry is built.
                            BMongoTools.AddMissingKeys(scriptEntries[i].bson, sender1.statement);
                            scriptEntries[i] = new ScriptEntry(sender1.statement);
                            SimpleRebind();
                            SetDisplayedEntry(scriptEntries[i], false);
                            // The loop stops at the first match, since one step object is in the
                            // list at most once.
                            break;
                        }
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// An empty _savedAsName means the script has no file yet, so Save As is used.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_savedAsName != "")
            {
                Save();
            }
            else
            {
                mnuSaveAs_Click(sender, e);
            }
        }

        /// <summary>
        /// Sets the save target and the label that shows it. An empty name clears both labels,
        /// which LoadPulled and mnuNew use to detach the script from any file.
        /// </summary>
        private void SetSaveAsName(string s)
        {

            // The trimmed name is stored.
            _savedAsName = s.Trim();
            
            lblLocalRemote.Text = "LOCAL:";
            lblLocalRemote.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGreen);
            lblFilename.ToolTip = _savedAsName;
            if (s == "")
            {
                lblLocalRemote.Text = "";
                lblFilename.Text = "";
            }
            try
            {
   
                if(_savedAsName != "")
                {
                    FileInfo fI = new FileInfo(_savedAsName);
                    lastSavedName = fI.Name;
                    // Names over 60 characters show their first 57 characters, then "... [" and
                    // the file's last write time, then "]". A 70-character name shows 57
                    // characters followed by "... [time]".
                    if(fI.Name.Length > 60)
                    {
                        lblFilename.Text = fI.Name.Substring(0,Math.Min(fI.Name.Length,57)) + "... [" + fI.LastWriteTime.ToString() + "]";
                    }
                    else
                    {
                        lblFilename.Text = fI.Name +  " [" + fI.LastWriteTime.ToString() + "]";
                    }
                    lblFilename.ToolTip = fI.FullName;
                }
             
                
            }
            catch
            {
                // If FileInfo fails, the label falls back to the bare file name cut to 60
                // characters. A second failure is ignored.
                try
                {
                    string name = System.IO.Path.GetFileName(_savedAsName);
                    lblFilename.Text = name.Substring(0, Math.Min(name.Length, 60));

                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Asks for a file name and saves to it. The suggested name is the current file, or else
        /// the last pulled script, with any folder part removed.
        /// </summary>
        private void mnuSaveAs_Click(object sender, RoutedEventArgs e)
        {
            string sugg = _savedAsName;
            if(sugg == null || sugg == "")
            {
                sugg = lastPulledScript;
            }
            try
            {
                // Both separators are handled: "reports/daily" becomes "daily", and "C:\s\a.json"
                // becomes "a.json".
                if (sugg != null && sugg.Contains("/"))
                {
                    sugg = sugg.Substring(sugg.LastIndexOf("/") + 1);
                }
                if (sugg != null && sugg.Contains("\\"))
                {
                    sugg = sugg.Substring(sugg.LastIndexOf("\\") + 1);
                }
            }
            catch
            {
            }

            // The save target changes only when the dialog returns true; it is set before Save
            // runs.
            if (BTools.SaveFileWithSuggestion(out string fileName, "JSON file|*.json","json",sugg))
            {
                SetSaveAsName(fileName);
                Save();
            }

        }

        /// <summary>
        /// Writes the script to _savedAsName, keeping the previous file as a backup. SaveMutex is
        /// static, so saves from all editors run one at a time.
        /// </summary>
        private void Save()
        {
            bool done = false;
            SaveMutex.WaitOne();
            try
            {
                
                if (_savedAsName != null && _savedAsName != "")
                {
                    // The backup sits beside the file with "_bak" appended, so "a.json" is backed
                    // up as "a.json_bak". An older backup is deleted before the copy, and backup
                    // errors are ignored so the save itself goes on.
                    string backupName = _savedAsName + "_bak";
                    try
                    {
                        if (System.IO.File.Exists(backupName))
                        {
                            System.IO.File.Delete(backupName);
                        }
                        if (!System.IO.File.Exists(backupName) && (System.IO.File.Exists(_savedAsName)))
                        {
                            System.IO.File.Copy(_savedAsName, backupName);
                        }
                    }
                    catch
                    {

                    }
                    
                }
                // The file is deleted, and the script is written only if the file is then really
                // gone. A file that still exists after the delete is reported as not overwritable.
                System.IO.File.Delete(_savedAsName);
                if (System.IO.File.Exists(_savedAsName) == false)
                {
                    // SerializeWholeScript strips the runtime keys from the steps themselves and
                    // resets their originalScript. The baseline set just after therefore matches
                    // the saved text.
                    BsonArray jarr = SerializeWholeScript(ref scriptEntries);
                    System.IO.File.WriteAllText(_savedAsName, jarr.ToString());
                    dirtyScript = false;
                    SetAllLastPersistedEntries(scriptEntries,dtgScriptRad);
                    AddRecentFile(_savedAsName);
                    done = true;
                    
                    lblLocalRemote.Text = "LOCAL:";
                    lblLocalRemote.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGreen);
                    // SetSaveAsName is called again so the label shows the new last write time.
                    SetSaveAsName(_savedAsName);
                    
                }
                else
                {
                    MessageDialog.Show("", "Cannot Overwrite File");
                }

            }
            catch
            {

            }
            // The mutex is released before the fallback, because Save As calls Save again.
            SaveMutex.ReleaseMutex();
            // Any failure, including an exception, leads to the Save As dialog.
            if (done == false)
            {
                mnuSaveAs_Click(null, null);
            }
        }

    

        /// <summary>
        /// Builds the array that is saved or pushed. It removes the four runtime keys from each
        /// step's own document and sets originalScript to the cleaned text, so a step counts as
        /// unchanged once a baseline is taken.
        /// </summary>
        public static BsonArray SerializeWholeScript(ref List<ScriptEntry> wholeScript)
        {
            BsonArray jarr = new BsonArray();
            foreach (ScriptEntry entry in wholeScript)
            {
                if (entry.bson.Contains("currentInstanceId")) entry.bson.Remove("currentInstanceId");
                if (entry.bson.Contains("lockerId")) entry.bson.Remove("lockerId");
                if (entry.bson.Contains("user")) entry.bson.Remove("user");
                if (entry.bson.Contains("threadId")) entry.bson.Remove("threadId");
                entry.originalScript = entry.bson.ToString();
                jarr.Add(entry.bson);
            }

            return jarr;
        }

        /// <summary>
        /// Builds a report form of the script. Each step is reparsed from its text and given stime,
        /// state and executionErrors, and sub script steps are nested in the same form.
        /// </summary>
        public static BsonArray SerializeWholeScriptWithStateAndTime(ref List<ScriptEntry> wholeScript)
        {
            BsonArray jarr = new BsonArray();
            foreach (ScriptEntry entry in wholeScript)
            {
                BsonArray nested = null;
                if (entry.subScriptEntries != null)
                {
                    // The recursion runs first, so nested steps are reported in the same form
                    // before their parent is built.
                    nested = SerializeWholeScriptWithStateAndTime(ref entry.subScriptEntries);
                }
                BsonDocument bb = BMongoTools.Serialize(entry.bson.ToString());
                if (nested != null)
                {
                    // The nested report replaces entries only when the step already has an entries
                    // array. A sub script held under any other key is not added.
                    if (bb.Contains("entries"))
                    {
                        if (bb["entries"].IsBsonArray)
                            bb["entries"] = nested;
                    }
                }
                    
                bb.Remove("currentInstanceId");
                bb.Remove("lockerId");
                bb.Remove("user");
                bb.Remove("threadId");
                // A step with no recorded time or state gets "0" and "".
                bb["stime"] = entry.stime != null ? entry.stime : "0";
                bb["state"] = entry.state != null ? entry.state : "";
                // Errors are reported only when a response exists; otherwise executionErrors is an
                // empty string.
                if(entry.raw != null && entry.raw.response != null)
                {
                    bb["executionErrors"] = entry.raw.ReportErrors("");
                }
                else
                {
                    bb["executionErrors"] = "";
                }

                jarr.Add(bb);
            }

            return jarr;
        }

        /// <summary>
        /// The label arrows reorder exactly as bUp_Click and bDown_Click do.
        /// </summary>
        private void lblUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ObservableCollection<object> list = dtgScriptRad.SelectedItems;
            int selected = GetSelectedIndex();
            List<ScriptEntry> sel = new List<ScriptEntry>();

            foreach (ScriptEntry entry in dtgScriptRad.SelectedItems)
                sel.Add(entry);

            if (sel.Count == 0)
                return;

            sel.Sort();

            int insertAt = 1000000;
            foreach (ScriptEntry entry in sel)
            {
                insertAt = Math.Min(insertAt, scriptEntries.IndexOf(entry));
            }
            insertAt = Math.Max(insertAt - 1, 0);

            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Remove(entry);
            }
            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Insert(insertAt, entry);
                insertAt = insertAt + 1;
            }
            SimpleRebind();
        }

        private void lblDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ObservableCollection<object> list = dtgScriptRad.SelectedItems;
            int selected = GetSelectedIndex();
            List<ScriptEntry> sel = new List<ScriptEntry>();

            foreach (ScriptEntry entry in dtgScriptRad.SelectedItems)
                sel.Add(entry);

            if (sel.Count == 0)
                return;

            sel.Sort();

            int insertAt = 1000000;
            foreach (ScriptEntry entry in sel)
            {
                insertAt = Math.Min(insertAt, scriptEntries.IndexOf(entry));
            }
            insertAt = insertAt + 1;

            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Remove(entry);
            }
            insertAt = Math.Min(insertAt, scriptEntries.Count);
            foreach (ScriptEntry entry in sel)
            {
                scriptEntries.Insert(insertAt, entry);
                insertAt = insertAt + 1;
            }
            SimpleRebind();
        }

        /// <summary>
        /// The delete label is the same as the delete command.
        /// </summary>
        private void lblDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DeleteRows();
        }

        /// <summary>
        /// Starts an empty script with no file or pull origin. Confirmation is asked only when
        /// steps exist, and anything but Cancel clears the script.
        /// </summary>
        private void mnuNew_Click(object sender, RoutedEventArgs e)
        {
            if (scriptEntries.Count != 0)
            {
                if (MessageDialog.ShowRed("", "Clear Existing Script?", "Clear Script") == MessageBoxResult.Cancel)
                {
                    return;
                }
            }
            displayedEntry = null;
            lblFilename.Text = "";
            miClearFilters_Click(null,null);
            SetSaveAsName("");
            ClearLastPulled();
            scriptEntries.Clear();
            txtProject.Text = "";
            ClearJsonBox();
            SimpleRebind();
            UpdateResolveVariables();
            // Auto-save is switched off, since the new script has no file.
            cbAutoSave.IsChecked = false;
            // The new empty script starts out marked as changed.
            dirtyScript = true;
        }
        /// <summary>
        /// An empty value means the script has no file, so Save goes through Save As.
        /// </summary>
        string _savedAsName = "";
        /// <summary>
        /// The file name without its folder, set by SetSaveAsName.
        /// </summary>
        string lastSavedName = "";
        /// <summary>
        /// Where the current script came from: lastPulled* fields are set by pulls and pushes and
        /// cleared by file loads and New. Realm stays empty for project pulls.
        /// </summary>
        string lastPulledDescription = "";
        string lastPulledProject = "";
        string lastPulledScript = "";
        string lastPulledRealm = "";
        /// <summary>
        /// Static, so it is shared by all editors; it serialises Save.
        /// </summary>
        static System.Threading.Mutex SaveMutex = new System.Threading.Mutex();
        /// <summary>
        /// The list IsRunning checks.
        /// </summary>
        static List<ScriptRunnerControl> editors = new List<ScriptRunnerControl>();

        /// <summary>
        /// Whether a script editor is running a script.
        /// </summary>
        internal static bool IsRunning()
        {
            // True if any editor in the list has its running flag set.
            return editors.Exists(x => x.running);
        }

        /// <summary>
        /// Reads the steps of a script into entries; each parsed step counts as saved.
        /// </summary>
        internal void Parse(BsonArray script, List<ScriptEntry> entries)
        {
            // Steps that are not documents are skipped here, whereas LoadFile rejects the whole
            // file. Each step's text becomes its saved baseline.
            try
            {
                int index = 0;
                for (int i = 0; i < script.Count; i++)
                {
                    if (script[i] is BsonDocument)
                    {
                        ScriptEntry entry = new ScriptEntry(script[i].AsBsonDocument);
                        entry.lastpersistedScript = entry.originalScript;
                        // loadIndex counts only the documents added, so [doc, 5, doc] gives 0 and
                        // 1.
                        entry.loadIndex = index++;
                        entries.Add(entry);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the script with the given steps.
        /// </summary>
        private void Load(BsonArray s)
        {
            // A null array leaves the current script untouched.
            if (s == null) return;
            scriptEntries.Clear();
            Parse(s, scriptEntries);
            displayedEntry = null;
            ClearJsonBox();
            // After the steps are replaced, the displayed step and the JSON box are cleared, the
            // grid is shown again with nothing focused, and variables are resolved again.
            ReDisplay(null);
            UpdateResolveVariables();
        }

        /// <summary>
        /// Marks every step, sub script steps too, as saved in its present form.
        /// </summary>
        internal static void SetAllLastPersistedEntries(List<ScriptEntry> entries, Telerik.Windows.Controls.RadGridView grid)
        {
            foreach (ScriptEntry entry in entries)
            {
                // The recursive calls pass no grid, so the grid is rebound once, after every level
                // is done.
                entry.lastpersistedScript = entry.originalScript;
                if (entry.subScriptEntries != null) SetAllLastPersistedEntries(entry.subScriptEntries, null);
            }
            if (grid != null) grid.Rebind();
        }

        /// <summary>
        /// The version last pulled of a stored script; 0 when it was not pulled here.
        /// </summary>
        internal static int GetLastPulledVersion(string realm, string name)
        {
            // Both realm and name must match; the first match wins.
            foreach (var p in lastPulls)
            {
                if (p.realm == realm && p.scriptName == name) return p.pulledVersion;
            }
            return 0;
        }

        private static void SetLastPulledVersion(string realm, string name, int version)
        {
            // Any earlier record for the same realm and name is replaced, so each pair appears at
            // most once.
            lastPulls.RemoveAll(p => p.realm == realm && p.scriptName == name);
            lastPulls.Add(new LastPulls() { realm = realm, scriptName = name, pulledVersion = version });
        }

        private void miClearFilters_Click(object sender, RoutedEventArgs e)
        {
            // Used before loads and pulls so that no filtered-out step is hidden.
            dtgScriptRad.FilterDescriptors.Clear();
        }

        /// <summary>
        /// Fills a menu with the recently used script files; each item's Tag is the file's path.
        /// </summary>
        internal static void SetupExternalRecentOpenMenu(System.Windows.Controls.MenuItem root, RoutedEventHandler click)
        {
            // The list is read from the user section each time, so every editor's menu shows the
            // same saved list. For example, "report.v2.json" is labelled "report".
            List<string> recent = new List<string>();
            BTools.LoadFromUserSection("recent_scripts", ref recent);
            foreach (var s in recent)
            {
                // The label is the bare file name cut at the first dot.
                string n = System.IO.Path.GetFileName(s);
                if (n.Contains(".")) n = n.Substring(0, n.IndexOf("."));
                root.Items.Add(MelvaVex.BCommon.MenuHelper.CreateTextBoxMenu(n, click, s, s));
            }
        }

        private void SetupRecentMenu()
        {
            // The items are rebuilt from the saved list, and the menu is disabled when it is
            // empty.
            miOpenRecent.Items.Clear();
            SetupExternalRecentOpenMenu(miOpenRecent, Recent_Clicked);
            miOpenRecent.IsEnabled = miOpenRecent.Items.Count > 0;
        }

        /// <summary>
        /// Keeps the file at the top of the recent scripts, at most ten.
        /// </summary>
        private void AddRecentFile(string filename)
        {
            List<string> recent = new List<string>();
            BTools.LoadFromUserSection("recent_scripts", ref recent);
            // A path already in the list moves to the top instead of appearing twice. Adding b to
            // [a,b,c] gives [b,a,c], and the eleventh and later entries are dropped.
            recent.Remove(filename);
            recent.Insert(0, filename);
            while (recent.Count > 10) recent.RemoveAt(recent.Count - 1);
            BTools.SaveToUserSection("recent_scripts", ref recent);
            SetupRecentMenu();
        }

        /// <summary>
        /// Opens a recent file under the same guards as the Load button. Here the prompt is shown
        /// only when changed steps exist.
        /// </summary>
        internal void Recent_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (running || recording) return;
                if (dirtyScript && scriptEntries.Count > 0 && MessageDialog.Show("", "Abandon Changes?", "Load") == MessageBoxResult.Cancel) return;
                LoadFile(((sender as System.Windows.Controls.MenuItem).Tag).ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists recently pulled scripts from the user section. Only documents with a non-empty
        /// name are listed, and each item keeps the whole document as its Tag.
        /// </summary>
        private void SetupRecentPullMenu()
        {
            miPullRecent.Items.Clear();
            BsonArray recent = new BsonArray();
            BTools.LoadFromUserSection("recent_pulled_scripts", ref recent);
            foreach (BsonValue v in recent)
            {
                if (!v.IsBsonDocument) continue;
                string n = BMongoTools.GetString(v.AsBsonDocument, "name");
                if (n != null && n != "")
                    miPullRecent.Items.Add(MelvaVex.BCommon.MenuHelper.CreateTextBoxMenu(n, PullRecent_Clicked, v.AsBsonDocument));
            }
            miPullRecent.IsEnabled = miPullRecent.Items.Count > 0;
            // The menu is shown only in GITLIKE mode.
            miPullRecent.Visibility = UISystem.scriptStorageOperatingMode == "GITLIKE" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Pulls the realm and name stored in the menu item, asking for version 0. A document
        /// without those fields throws, and the exception is swallowed.
        /// </summary>
        private void PullRecent_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonDocument doc = (sender as System.Windows.Controls.MenuItem).Tag as BsonDocument;
                if (doc != null) PullGitScript(doc["realm"].AsString, doc["name"].AsString, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// After a pull the script is the stored one: no file, and nothing changed yet.
        /// </summary>
        private void LoadPulled(BsonArray script, string project, string realm, string name, int version)
        {
            miClearFilters_Click(null, null);
            Load(script);
            // SetSaveAsName("") detaches any file first; after that the labels are switched to
            // REMOTE and the script name.
            SetSaveAsName("");
            lastPulledProject = project ?? "";
            lastPulledRealm = realm ?? "";
            lastPulledScript = name ?? "";
            if (realm != null) SetLastPulledVersion(realm, name, version);
            lblLocalRemote.Text = "REMOTE:";
            lblLocalRemote.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkBlue);
            lblFilename.Text = name;
            SetAllLastPersistedEntries(scriptEntries, dtgScriptRad);
            dirtyScript = false;
        }

        /// <summary>
        /// Returns at once for a null realm or an empty name, which is what a cancelled picker
        /// leaves. The whole control stays disabled until the callback runs, whether the pull
        /// succeeded or not.
        /// </summary>
        private void PullGitScript(string realm, string name, int version)
        {
            if (realm == null || name == null || name == "") return;
            IsEnabled = false;
            var puller = new AScriptPull("", name, false) { realm = realm, getVersion = version };
            puller.ExecuteOnThread((_call) =>
            {
                IsEnabled = true;
                if (puller.Succeeded())
                {
                    LoadPulled(puller.script, puller.GetReturnedProject(), realm, name, puller.pulledVersion);
                    // The project box is filled from the pull only when it is empty; a project the
                    // user already typed is kept.
                    if (txtProject.Text.Trim() == "") txtProject.Text = puller.GetReturnedProject();
                }
                else
                {
                    MessageDialog.Show("Cannot pull script");
                }
            });
        }

        /// <summary>
        /// Same guards as loading; in modes other than GITLIKE, the project pull is used instead.
        /// </summary>
        private void mnuPull_Click(object sender, RoutedEventArgs e)
        {
            if (running || recording) return;
            if (dirtyScript && scriptEntries.Count > 0 && MessageDialog.Show("", "Abandon Changes?", "Pull") == MessageBoxResult.Cancel) return;
            if (UISystem.scriptStorageOperatingMode != "GITLIKE")
            {
                mnuLocalPull_Click(sender, e);
                return;
            }
            PullScriptGIT ps = new PullScriptGIT(false);
            ps.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            MainWindow.Adopt(ps);
            ps.ShowDialog();
            // The picker's realm, name and version go straight to PullGitScript, which ignores an
            // empty choice.
            PullGitScript(ps.GetRealm(), ps.GetName(), ps.GetVersion());
        }

        /// <summary>
        /// Pulls a script stored in a project.
        /// </summary>
        private void mnuLocalPull_Click(object sender, RoutedEventArgs e)
        {
            PullScript ps = new PullScript(txtProject.Text.Trim());
            ps.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            MainWindow.Adopt(ps);
            ps.ShowDialog();
            string project = ps.selectedProject;
            string name = ps.selectedScript;
            // Both a project and a script name are needed; otherwise nothing is pulled.
            if (project == null || project == "" || name == null || name == "") return;
            IsEnabled = false;
            var puller = new AScriptPull(project, name, true);
            puller.ExecuteOnThread((_call) =>
            {
                IsEnabled = true;
                if (puller.Succeeded())
                {
                    LoadPulled(puller.script, project, null, name, puller.pulledVersion);
                    // The description is taken from the picker, and the project box is overwritten
                    // with the pulled project.
                    lastPulledDescription = ps.txtDescription.Text;
                    txtProject.Text = project;
                }
                else
                {
                    MessageDialog.Show("Cannot pull script");
                }
            });
        }

        /// <summary>
        /// Pushes the script to git-like storage, after checking whether it would replace a version
        /// other than the one pulled here. In other modes it goes to the project push instead.
        /// </summary>
        private void mnuPush_Click(object sender, RoutedEventArgs e)
        {
            if (UISystem.scriptStorageOperatingMode != "GITLIKE")
            {
                mnuLocalPush_Click(sender, e);
                return;
            }
            // The realm defaults to the one last pulled from, or else to the user's company name.
            string realm = lastPulledRealm != "" ? lastPulledRealm : UserProfile.companyName;
            PushScriptEx awin = new PushScriptEx(txtProject.Text.Trim(), lastPulledScript, new PullScriptGIT.GListEntry { Name = lastPulledScript, realm = realm });
            awin.Owner = MainWindow.main;
            awin.txtDescription.Text = lastPulledDescription;
            awin.ShowDialog();
            // The dialog's results are read from PushScriptEx static fields; a cancel or a blank
            // name stops the push.
            if (PushScriptEx.cancelled || PushScriptEx.fileName == null || PushScriptEx.fileName.Trim() == "") return;
            string name = PushScriptEx.fileName.Trim();
            // The realm actually used is whatever the storage box shows after the dialog, not the
            // default above.
            realm = awin.cbStorage.SelectedItem.ToString();
            int lastPulled = GetLastPulledVersion(realm, name);
            AScriptPull check = new AScriptPull(txtProject.Text.Trim(), name, false) { realm = realm };
            check.JustCheckExists();
            // The existence check runs synchronously, before anything is pushed.
            check.Execute();
            if (check.Succeeded())
            {
                // A newer version than the one pulled here is only replaced when the user says so.
                if (lastPulled != 0 && check.pulledVersion != 0 && check.pulledVersion != lastPulled)
                {
                    // For example, pulled 3 and server at 5 asks for confirmation. When nothing
                    // was pulled here (0), or the versions match, the next branch decides instead.
                    if (MessageDialog.Show("", "You pulled version '" + lastPulled + "' - do you want to push over current version '" + check.pulledVersion + "' ?", "Yes") != MessageBoxResult.Yes) return;
                }
                else if (!awin.cbOverwrite.IsChecked.Value && MessageDialog.Show("", "A script with that name already exists", "Update") != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            var pusher = new AScriptPush(true, txtProject.Text.Trim(), name, PushScriptEx.description, SerializeWholeScript(ref scriptEntries), realm, true);
            pusher.commit = PushScriptEx.commitcomments;
            pusher.status = awin.cboStatus.SelectedItem.ToString();
            pusher.visibility = awin.cbVisibility.SelectedItem.ToString();
            // When the custom status entry is chosen, the typed status is used.
            if (pusher.status == PushScriptEx.CustomStatusString) pusher.status = awin.txtStatus.Text.Trim();
            IsEnabled = false;
            pusher.ExecuteOnThread((_call) =>
            {
                IsEnabled = true;
                if (pusher.Succeeded())
                {
                    // The pushed version is the one this editor now holds.
                    AScriptPull apull = new AScriptPull(txtProject.Text.Trim(), name, false) { realm = realm };
                    // A second existence check reads the version just created and records it, so
                    // the next push compares against this one.
                    apull.JustCheckExists();
                    apull.Execute();
                    if (apull.Succeeded()) SetLastPulledVersion(realm, name, apull.pulledVersion);
                    // The script is remembered for the recent-pulls menu, and the menu is rebuilt.
                    BTools.RememberScript(new PullScriptGIT.GListEntry { Name = name, realm = realm, Status = pusher.status, visibility = pusher.visibility });
                    SetupRecentPullMenu();
                    lastPulledRealm = realm;
                    lastPulledScript = name;
                    lastPulledDescription = PushScriptEx.description;
                    // A successful push becomes the new origin and saved baseline, the same as a
                    // pull.
                    SetAllLastPersistedEntries(scriptEntries, dtgScriptRad);
                    dirtyScript = false;
                    MessageDialog.Show("Script pushed to server");
                }
                else
                {
                    MessageDialog.Show("Cannot push script to server: " + pusher.ReportErrors(""));
                }
            });
        }

        /// <summary>
        /// Stores the script in the project named in the project box.
        /// </summary>
        private void mnuLocalPush_Click(object sender, RoutedEventArgs e)
        {
            // A project push needs a project name in the box.
            string project = txtProject.Text.Trim();
            if (project == "")
            {
                MessageDialog.Show("", "No Project");
                return;
            }
            NameDescriptionDialog dlg = new NameDescriptionDialog(lastPulledScript, lastPulledDescription);
            dlg.Owner = MainWindow.main;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
            // NameDescriptionDialog returns its results in static fields, the same way
            // PushScriptEx does.
            if (NameDescriptionDialog.cancelled || NameDescriptionDialog.fileName.Trim() == "") return;
            string name = NameDescriptionDialog.fileName.Trim();
            string description = NameDescriptionDialog.description;
            AScriptPull check = new AScriptPull(project, name, true);
            check.JustCheckExists();
            check.Execute();
            // If a script with that name already exists in the project, only an explicit Update
            // answer lets the push go on.
            if (check.Succeeded() && MessageDialog.Show("", "A script with that name already exists", "Update") != MessageBoxResult.Yes) return;
            // The call passes no realm, with the last argument false, where the git push passes a
            // realm and true.
            var pusher = new AScriptPush(true, project, name, description, SerializeWholeScript(ref scriptEntries), null, false);
            IsEnabled = false;
            pusher.ExecuteOnThread((_call) =>
            {
                IsEnabled = true;
                if (pusher.Succeeded())
                {
                    lastPulledProject = project;
                    lastPulledScript = name;
                    lastPulledDescription = description;
                    SetAllLastPersistedEntries(scriptEntries, dtgScriptRad);
                    dirtyScript = false;
                    MessageDialog.Show("Script pushed to project");
                }
                else
                {
                    MessageDialog.Show("Cannot push script to project: " + pusher.ReportErrors(""));
                }
            });
        }

        private void mnuAppendFromFile_Click(object sender, RoutedEventArgs e)
        {
            // Appending has no running or changed-script guard, because it adds steps instead of
            // replacing them.
            string fileName = BTools.OpenLocatedFile("Append Script", "Script_Path", "script|*.json", "json");
            if (fileName != "") AppendFile(fileName);
        }

        /// <summary>
        /// Adds the steps of a script file below the selected step.
        /// </summary>
        private void AppendFile(string filename)
        {
            try
            {
                // Parse skips elements that are not documents, so a mixed array is appended in
                // part rather than rejected.
                BsonArray s = BMongoTools.SerializeArray(System.IO.File.ReadAllText(filename));
                if (s == null)
                {
                    MessageDialog.Show("", "Failed to parse JSON file");
                    return;
                }
                List<ScriptEntry> added = new List<ScriptEntry>();
                Parse(s, added);
                int index = GetSelectedIndex();
                // With nothing selected the steps go at the end. With 5 steps, index becomes 4 and
                // insertion is at 5; with step 2 selected, insertion is at 3.
                if (index == -1) index = scriptEntries.Count - 1;
                scriptEntries.InsertRange(index + 1, added);
                // The first added step is the one shown. Appending marks the script dirty, even
                // though each added step carries its own baseline from Parse.
                ReDisplay(added.Count > 0 ? added[0] : null);
                MakeDirtyScript();
                UpdateResolveVariables();
            }
            catch (Exception ex)
            {
                MessageDialog.Show(ex.Message);
            }
        }

        /// <summary>
        /// Sends the whole script to the server to run there as one ExecuteScript job.
        /// </summary>
        private void mnuRunAsJob_Click(object sender, RoutedEventArgs e)
        {
            string project = txtProject.Text.Trim();
            // Nothing is sent without a project or with an empty script.
            if (project == "" || scriptEntries.Count == 0) return;
            // The same project is sent as project and as targetProject, and the script goes in its
            // saved form, which strips runtime keys from the steps in memory as well.
            BsonDocument request = new BsonDocument() { { "method", "ExecuteScript" }, { "project", project }, { "targetProject", project }, { "script", SerializeWholeScript(ref scriptEntries) } };
            ARaw call = new ARaw(request);
            txtError.Text = "Job Started";
            call.ExecuteOnThread((ABase _call) =>
            {
                // The outcome is posted to txtError through the Dispatcher; a failure lists the
                // call's errors.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    txtError.Text = _call.Succeeded() ? "Job Complete-OK" : "Job Complete-FAIL  " + Notepad.ListToString(_call.errors);
                }));
            });
        }

        /// <summary>
        /// Writes the grid (method, detail, state, time) to a tab separated text file.
        /// </summary>
        private void mnuExportGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty path means the user cancelled.
                string path = BTools.SaveLocatedFile("Export Grid To", "Script_Path", "Text (.txt)|*.txt", ".txt");
                if (path == "") return;
                System.Data.DataTable dt = new System.Data.DataTable();
                dt.Columns.Add(new System.Data.DataColumn("Method"));
                dt.Columns.Add(new System.Data.DataColumn("Detail"));
                dt.Columns.Add(new System.Data.DataColumn("State"));
                dt.Columns.Add(new System.Data.DataColumn("Time"));
                // The rows come from AddToDataTable with nesting on, so sub script steps appear as
                // well.
                AddToDataTable(ref dt, scriptEntries, true);
                List<string> lines = new List<string>();
                // The header is written as its own line, and each row follows in column order,
                // separated by tabs.
                lines.Add("Method\tDetail\tState\tTime");
                foreach (System.Data.DataRow row in dt.Rows)
                    lines.Add(row[0] + "\t" + row[1] + "\t" + row[2] + "\t" + row[3]);
                System.IO.File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                MessageDialog.Show(ex.Message);
            }
        }

        /// <summary>
        /// One row (Method, Detail, State, Time) per step; with nested, sub script steps follow
        /// their sub script.
        /// </summary>
        internal static void AddToDataTable(ref System.Data.DataTable dt, List<ScriptEntry> entries, bool nested)
        {
            // Rows are added depth-first: a step with sub steps A1 and A2, followed by B, gives
            // the rows A, A1, A2, B.
            foreach (ScriptEntry entry in entries)
            {
                dt.Rows.Add(entry.Method, entry.Detail, entry.State, entry.Time);
                if (nested && entry.subScriptEntries != null) AddToDataTable(ref dt, entry.subScriptEntries, true);
            }
        }
    }
}
