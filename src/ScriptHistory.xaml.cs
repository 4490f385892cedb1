/*
 * Shows one recorded script-execution run as a grid of entries, with the selected entry's JSON,
 * its errors and the run's log beside it. A run is a BSON document whose "history" array is parsed
 * into ScriptEntry rows and bound to the Telerik grid. The same clear, parse, bind and rebind
 * sequence is used whether the run comes from the constructor, the history menu, a JSON file on
 * disk or a pulled script. The control registers itself with ScriptRunnerControl when it is
 * created and unregisters when its window closes. Users can copy selected rows as pretty-printed
 * JSON, save the whole run, export rows as tab-separated text, or hide and restore the JSON pane.
 */
using BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using static MelvaVex.ScriptRunnerControl;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using RadFileDialog = Microsoft.Win32.OpenFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for ScriptHistory.xaml
    /// </summary>

    public partial class ScriptHistory : UserControl, IFormControl
    {
        /// <summary>
        /// Part of the IFormControl contract; this control keeps no description, so the value
        /// passed in is ignored and IFCGetDescription returns a constant.
        /// </summary>
        public void IFCSetDescription(string d)
        {
        }

        public void IFCRedrawControl()
        {
        }

        /// <summary>
        /// The stored requested size is applied only when both dimensions are non-zero, so with the
        /// default of 0 the window keeps its own size.
        /// </summary>
        public void IFCSetOwner(Window w)
        {
            // this window owns us, not the parent window
            ownerWindow = w;
            if (ownerWindow != null && requestedWidth != 0 && requestedHeight != 0)
            {
                w.Width = requestedWidth;
                w.Height = requestedHeight;
            }
            // For AnyWindow hosts the justClose flag is also set; any other Window type is only
            // recorded as the owner.
            if (ownerWindow is AnyWindow)
            {
                (ownerWindow as AnyWindow).justClose = true;
            }
        }

        /// <summary>
        /// When a tab is set and no window is, IFCSetTitle and IFCGetTitle use the tab label
        /// instead.
        /// </summary>
        public void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }

        /// <summary>
        /// This undoes the AddExecutionHistoryWindow registration made in the constructor, after
        /// returning focus to the main window.
        /// </summary>
        public void IFCWindowClosing()
        {
            MainWindow.SetFocus();
            ScriptRunnerControl.RemoveExecutionHistoryWindow(this);
        }

        /// <summary>
        /// Hiding first saves the current actual widths of the JSON and splitter columns, then sets
        /// both to zero. Showing restores the saved widths. Example: a 300 px pane with a 5 px
        /// splitter becomes 0 and 0 and later returns to 300 and 5.
        /// </summary>
        private void ToggleJson()
        {
            if (jsonIsVisable)
            {
                jsonWidthd = this.jsonWidth.ActualWidth;
                splitWidthd = this.splitWidth.ActualWidth;

                this.splitWidth.Width = new GridLength(0);
                this.jsonWidth.Width = new GridLength(0);
            }
            else
            {
                this.splitWidth.Width = new GridLength(splitWidthd);
                this.jsonWidth.Width = new GridLength(jsonWidthd);
            }
            jsonIsVisable = !jsonIsVisable;
        }

        /// <summary>
        /// The owning window takes priority over the tab. If neither is set, the title is dropped.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            if (ownerWindow != null)
            {
                ownerWindow.Title = t;
                return;
            }
            if (ownerTab != null)
            {
                ownerTab.SetLabel(t);
                return;
            }
        }

        public string IFCGetDescription()
        {
            return "no description";
        }

        /// <summary>
        /// Uses the same window-then-tab order as IFCSetTitle and returns an empty string when the
        /// control is not hosted.
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
            {
                return ownerWindow.Title;
            }
            else if (ownerTab != null)
            {
                return ownerTab.GetLabel();
            }
            return "";
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        private System.Windows.Controls.ContextMenu cmGrid;

        private Window ownerWindow;
        private TabItemTool ownerTab;
        /// <summary>
        /// Starts true so that the single ToggleJson call made on Loaded hides the JSON pane when
        /// the control first appears.
        /// </summary>
        private bool jsonIsVisable = true;
        // Window size when opened

        private double requestedWidth;
        private double requestedHeight;
        /// <summary>
        /// Holds one ScriptEntry per BsonDocument element of script, in array order. It is the same
        /// list instance on every load, so loads must clear it first.
        /// </summary>
        public List<ScriptEntry> scriptEntries = new List<ScriptEntry>();
        private JsonTagger tagger;
        /// <summary>
        /// This and splitWidthd hold the column widths captured at the last hide, and ToggleJson
        /// uses them to restore the pane.
        /// </summary>
        private double jsonWidthd;
        private double splitWidthd;

        /// <summary>
        /// A null array leaves the current run untouched. Parse only appends, so the Clear is what
        /// keeps rows from an earlier run out of the grid.
        /// </summary>
        private void Load(BsonArray s)
        {
            if (s != null)
            {
                script = s;
                scriptEntries.Clear();
                Parse(script, scriptEntries);
                SetAllLastPersistedEntries(scriptEntries, null); // deal with the possiblity that scripts are currently running
                MakeGrid();
                ReDisplay(null);
            }
        }

        /// <summary>
        /// The grid is bound to a plain List, which sends no change notifications, so Rebind is
        /// what makes it show new rows. The parameter is not used.
        /// </summary>
        private void ReDisplay(object p)
        {
            dtgScriptRad.Rebind();
            // knownGrids is emptied on every redisplay, so CopyCommand's fallback search only sees
            // grids added since the last rebind.
            knownGrids.Clear();
        }

        private SolidColorBrush red = new SolidColorBrush(Colors.DarkRed);
        private SolidColorBrush darkgreen = new SolidColorBrush(Colors.DarkGreen);
        private SolidColorBrush darkmagenta = new SolidColorBrush(Colors.DarkMagenta);
        private SolidColorBrush black = new SolidColorBrush(Colors.Black);
        /// <summary>
        /// Secondary grids that CopyCommand searches, in order, when the main grid has no
        /// selection.
        /// </summary>
        private List<RadGridView> knownGrids = new List<RadGridView>();
        private BsonArray script;
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently created instance.
        /// </summary>
        private static ScriptHistory self;
        /// <summary>
        /// The whole run document that Save As writes. It is null after a pull or a failed
        /// history-menu load, and then Save As does nothing.
        /// </summary>
        private BsonDocument currentHistoryEntry;

        public ScriptHistory(bool isInTab, BsonDocument doc)
        {
            // A missing "history" key or a non-array value throws inside the try. Either case
            // leaves this null, and the run is shown as an empty array.
            BsonArray historyScript = null;

            currentHistoryEntry = doc;
            if (doc != null)
            {
                currentHistoryEntry = doc;
                try
                {
                    historyScript = doc["history"].AsBsonArray;
                }
                catch { historyScript = null; }
            }
            // The XAML controls must exist before styling and before txtLog, txtJson and
            // mnuHistory are used below.
            InitializeComponent();
            UISystem.Style(this);
            mnuSaveAs.Visibility = Visibility.Visible;
            
            self = this;
            if (historyScript == null)
            {
                script = new BsonArray();
            }
            else
            {
                script = historyScript;
            }
            // scriptEntries is freshly created at this point, so no Clear is needed, unlike in
            // Load.
            Parse(script, scriptEntries);
            MakeGrid();
            ReDisplay(null);
            txtLog.Text = doc.GetString("log");
            // The grid context menu comes from the control's resources and is scaled before it is
            // attached.
            cmGrid = FindResource("cmGrid") as System.Windows.Controls.ContextMenu;
            Login.Scale(cmGrid);
            this.dtgScriptRad.ContextMenu = cmGrid;
            // The tagger is registered on the editor, not on a document, so it keeps highlighting
            // after SetText swaps in new documents.
            tagger = new JsonTagger(txtJson);
            txtJson.TaggersRegistry.RegisterTagger(tagger);

            // The handler unsubscribes itself, so the JSON pane is hidden only on the first Loaded
            // and not each time the control is reloaded into the visual tree.
            this.Loaded += ScriptHistory_Loaded;
            ScriptRunnerControl.AddExecutionHistoryWindow(this);
            // Builds the history menu and gives OpenProjextExecutionHistory as its click handler.
            ScriptRunnerControl.UpdateExecutionHistoryMenu(mnuHistory, false, OpenProjextExecutionHistory);
        }

        /// <summary>
        /// Rebuilds mnuHistory with the same arguments as the constructor, so the menu is refreshed
        /// in place.
        /// </summary>
        internal void AllHistoyUpdatedEvent()
        {
            ScriptRunnerControl.UpdateExecutionHistoryMenu(mnuHistory, false, OpenProjextExecutionHistory);
        }

        /// <summary>
        /// The clicked item's Tag carries a run id. The first allHistory document whose "id"
        /// matches replaces the displayed run. The outer catch swallows a sender that is not a
        /// MenuItem or a document lacking a string "id".
        /// </summary>
        private void OpenProjextExecutionHistory(object sender, RoutedEventArgs e)
        {
            try
            {
                string name = (sender as MenuItem).Name;
                string id = (sender as MenuItem).Tag as string;
                foreach (BsonDocument doc in ScriptRunnerControl.allHistory)
                {
                    if (doc["id"].AsString == id)
                    {
                        try
                        {
                            // Entries are cleared before the history array is read. If reading
                            // fails, the catch below rebinds an empty grid, clears the log and
                            // nulls the run, so Save As is skipped.
                            scriptEntries.Clear();
                            currentHistoryEntry = doc;
                            script = doc["history"].AsBsonArray;

                            Parse(script, scriptEntries);
                            MakeGrid();
                            ReDisplay(null);
                            txtLog.Text = doc.GetString("log");

                        }
                        catch
                        {
                            currentHistoryEntry = null;
                            script = null;
                            ReDisplay(null);
                            txtLog.Text = "";
                        }
                        break;
                    }
                }
            }
            catch
            {

            }
        }
        

        private void ScriptHistory_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= ScriptHistory_Loaded;
            ToggleJson();
        }

        /// <summary>
        /// The menu item's Tag is taken as a file path. A null Tag throws here and the exception is
        /// swallowed.
        /// </summary>
        private void Recent_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = (MenuItem)sender;
                string s = item.Tag.ToString();
                LoadFile(s);
            }
            catch { }
        }

        /// <summary>
        /// The same list is assigned each time, so the rebind in ReDisplay, not the assignment, is
        /// what refreshes the rows.
        /// </summary>
        private void MakeGrid()
        {
            dtgScriptRad.ItemsSource = scriptEntries;
            ReDisplay(null);
        }

        private void dataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // scroll to bottom
            object obj = dtgScriptRad.SelectedItem;
            // Does nothing without a selection. With one, the grid scrolls to the last row,
            // updates layout so that scroll takes effect, then scrolls back to the selected row.
            if (obj != null)
            {
                dtgScriptRad.ScrollIntoView(dtgScriptRad.Items[dtgScriptRad.Items.Count - 1]);
                dtgScriptRad.UpdateLayout();
                dtgScriptRad.ScrollIntoView(obj);
            }
        }

        private void AddEntry(List<ScriptEntry> scriptEntries, ScriptEntry scriptEntry)
        {
            scriptEntries.Add(scriptEntry);
        }

        /// <summary>
        /// Non-document elements are skipped, and loadIndex counts only the documents kept.
        /// Example: [doc, "x", doc] gives two entries with loadIndex 0 and 1. An exception stops
        /// parsing and keeps the entries added so far.
        /// </summary>
        private void Parse(BsonArray script, List<ScriptEntry> scriptEntries)
        {
            try
            {
                int n = 0;
                for (int i = 0; i < script.Count; i++)
                {
                    BsonValue entry = script[i];
                    if (entry != null && entry is BsonDocument)
                    {
                        BsonDocument bsonDoc = (BsonDocument)entry;
                        ScriptEntry scriptEntry = new ScriptEntry(bsonDoc);
                        scriptEntry.loadIndex = n;
                        n++;
                        AddEntry(scriptEntries, scriptEntry);
                        scriptEntry.CopyStoredStateAndTime();
                    }
                }
            }
            catch
            {
            }
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // An empty string means the dialog was cancelled, and then nothing is loaded.
            string fileName = BTools.OpenLocatedFile("Load Script", "Script_Path", "script|*.json", "json");
            if (fileName != "")
            {
                LoadFile(fileName);
            }
        }

        /// <summary>
        /// A path that does not exist is ignored silently, and files over 10,000,000 bytes are
        /// refused. The file must hold a "history" array plus string "project" and "when" fields.
        /// Load runs before the title is built, so a file lacking those fields still replaces the
        /// grid, but the title and log stay unchanged once the catch swallows the error.
        /// </summary>
        private void LoadFile(string filename)
        {
            try
            {
                if (File.Exists(filename))
                {
                    FileInfo fi = new FileInfo(filename);
                    if (fi.Length > 10000000)
                    {
                        MessageDialog.Show("", "File too long");
                        return;
                    }
                    BsonDocument fileDoc = BMongoTools.Serialize(File.ReadAllText(filename));
                    if (fileDoc != null)
                    {
                        BsonArray loadedScript = fileDoc["history"].AsBsonArray;
                        if (loadedScript != null)
                        {
                            currentHistoryEntry = fileDoc;
                            Load(loadedScript);
                            IFCSetTitle(currentHistoryEntry["project"].AsString + " " + currentHistoryEntry["when"].AsString);
                            txtLog.Text = fileDoc.GetString("log");
                        }
                        else
                        {
                            MessageDialog.Show("", "Failed to parse JSON file");
                        }
                    }
                    else
                    {
                        MessageDialog.Show("", "Failed to parse JSON file");
                    }

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the array from each entry's bson, its current state, unlike copying, which uses
        /// originalScript. The result is shown in a separate Notepad window adopted by the main
        /// window.
        /// </summary>
        private void btnViewJson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonArray originalArray = new BsonArray();
                foreach (ScriptEntry se in this.scriptEntries)
                {
                    originalArray.Add(se.bson);
                }
                Notepad np = new Notepad(originalArray);
                MainWindow.Adopt(np);
                np.Show();
            }
            catch
            {
            }
        }

        private void mnuLoad_Click(object sender, RoutedEventArgs e)
        {
            btnLoad_Click(sender, e);
        }

        public bool AnswersWhatsThis()
        {
            return false;
        }

        public string WhatsThis()
        {
            return "";
        }

        #region IBControl

        public int GetMinWidth()
        {
            return 0;
        }

        public int GetMinHeight()
        {
            return 0;
        }

        #endregion IBControl

        #region copy

        /// <summary>
        /// The source grid is the main grid if it has a selection, otherwise the first known grid
        /// with one. Items are walked in display order, so the copy follows the grid's current sort
        /// rather than click order. Example: selecting row 5 and then row 2 copies row 2 first.
        /// Callers pass null arguments, so neither sender nor e may be used here.
        /// </summary>
        private void CopyCommand(object sender, ExecutedRoutedEventArgs e)
        {
            RadGridView whichOne = null;
            if (dtgScriptRad.SelectedItems.Count != 0)
            {
                whichOne = dtgScriptRad;
            }
            else
            {
                foreach (RadGridView rgv in knownGrids)
                {
                    if (rgv.SelectedItems.Count != 0)
                    {
                        whichOne = rgv;
                        break;
                    }
                }
            }
            if (whichOne == null)
            {
                return;
            }

            List<ScriptEntry> selectedEntries = new List<ScriptEntry>();
            try
            {
                foreach (object o in whichOne.Items)
                {
                    if (o is ScriptEntry e2)
                    {
                        if (whichOne.SelectedItems.Contains(e2))
                        {
                            selectedEntries.Add(e2);
                        }
                    }
                }
                var clipList = new BsonArray();

                foreach (ScriptEntry se in selectedEntries)
                {
                    clipList.Add(se.originalScript);
                }
                // as text must always be formatted to output
                String formattedOutput = BTools.PrettyPrint(clipList.ToString());

                ClipboardNative.CopyTextToClipboard(formattedOutput);
            }
            catch { }
            return;
        }

        #endregion copy
        #region pull
        private void mnuPull_Click(object sender, RoutedEventArgs e)
        {
            // In "GITLIKE" storage mode the pull dialog asks for a realm, name and version.
            // Otherwise it asks for a project and script name.
            if (UISystem.scriptStorageOperatingMode == "GITLIKE")
            {
                NewPull();
                return;
            }
            OldPull();
        }

        private void NewPull()
        {
            PullScriptGIT pullScript = new PullScriptGIT(false);
            pullScript.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MainWindow.Adopt(pullScript);
            pullScript.ShowDialog();
            string realm = pullScript.GetRealm();
            string name = pullScript.GetName();
            int version = pullScript.GetVersion();
            // A null realm means no choice was made in the dialog. A null script, left after a
            // failed history-menu load, also skips the pull.
            if (realm != null && script != null)
            {
                // The control stays disabled until the callback runs. Filters and the search panel
                // are cleared so that earlier filters cannot hide the pulled rows.
                IsEnabled = false;
                this.dtgScriptRad.FilterDescriptors.Clear();
                this.dtgScriptRad.ShowSearchPanel = false;
                AScriptPull pull = new AScriptPull("", name, false);
                pull.realm = realm;
                pull.getVersion = version;
                pull.ExecuteOnThread(delegate (ABase _call)
                {
                    IsEnabled = true;
                    if (pull.Succeeded())
                    {
                        pull.GetReturnedProject();
                        // A pulled script is not a recorded run, so the run document and log are
                        // cleared and Save As has nothing to write.
                        currentHistoryEntry = null;
                        txtLog.Text = "";
                        Load(pull.script);
                    }
                    else
                    {
                        MessageDialog.Show("Cannot pull script");
                    }
                });
            }
        }

        private void OldPull()
        {
            // Unlike NewPull, this path runs the pull with Execute and checks the result right
            // away instead of using a completion callback.
            PullScript pullScript = new PullScript("")  ; 
            pullScript.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MainWindow.Adopt(pullScript);
            pullScript.ShowDialog();
            string project = pullScript.selectedProject;
            string name = pullScript.selectedScript;
            if (project != "" && name != "")
            {
                AScriptPull pull = new AScriptPull(project, name, true);
                pull.Execute();
                if (pull.Succeeded())
                {
                    currentHistoryEntry = null;
                    txtLog.Text = "";
                    Load(pull.script);
                }
                else
                {
                    MessageDialog.Show("Cannot pull script");
                }
            }
        }
        #endregion pull

        /// <summary>
        /// The Copy Rows menu item reuses CopyCommand, so it copies exactly what the grid's own
        /// copy gesture does.
        /// </summary>
        private void miCopyRows_Click(object sender, RoutedEventArgs e)
        {
            CopyCommand(sender, null);
        }

        void IFormControl.PaletteUpdating()
        {
        }

        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return null;
        }

        private void SetText(RadSyntaxEditor rtb, string v)
        {
            // Replaces the editor's whole document rather than editing its text.
            rtb.Document = new Telerik.Windows.SyntaxEditor.Core.Text.TextDocument(v);
        }

        // color the rows depending on how important they are - this will speed up user identification of
        // important rows

        private void dtgScriptRad_RowLoaded(object sender, Telerik.Windows.Controls.GridView.RowLoadedEventArgs e)
        {
            // Uses the same row-colouring routine as ScriptRunnerControl, so rows look alike in
            // both views.
            ScriptRunnerControl.ColorizeRow(dtgScriptRad, sender, e, true);
        }

        private void dtgScript_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            // The error text is cleared first, so a row without errors does not show the previous
            // row's errors. Clearing the selection leaves the last JSON in the pane.
            txtError.Text = "";
            ScriptEntry rec = (sender as Telerik.Windows.Controls.RadGridView).SelectedItem as ScriptEntry;
            if (rec != null)
            {
                SetText(txtJson, BTools.PrettyPrint(rec.originalScript));
                if (rec.errorsAsString != null)
                {
                    txtError.Text = rec.errorsAsString;
                }
            }
        }

        private void dtgScriptRad_Copying(object sender, GridViewClipboardEventArgs e)
        {
            // Cancels the grid's built-in clipboard output and puts CopyCommand's JSON there
            // instead.
            CopyCommand(null,null);
            e.Cancel = true;
        }







        private void mnuToggleJson_Click(object sender, RoutedEventArgs e)
        {
            ToggleJson();
        }

        /// <summary>
        /// Writes the whole run document, including its history array and log when present, so
        /// LoadFile can read the file back.
        /// </summary>
        private void mnuSaveAs_Click(object sender, RoutedEventArgs e)
        {
            string path;
            if (currentHistoryEntry != null)
            {
                if (BTools.SaveFileWithSuggestion(out path, "JSON file|*.json", "json", ""))
                {
                    File.WriteAllText(path, currentHistoryEntry.ToString());
                }
            }
        }

        /// <summary>
        /// The rows go into a four-column DataTable through AddToDataTable and are written as
        /// tab-separated text with a header line, e.g. "Method\tDetail\tState\tTime". An existing
        /// file is deleted first. If that fails, the message is shown and the export stops.
        /// </summary>
        private void mnuExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = BTools.SaveLocatedFile("Export File To", "Excel_Path", "Text (.txt)|*.txt", ".txt", null);
                    if (path == "")
                    {
                        return;
                    }
                DataTable dt = new DataTable();
                dt.Columns.Add(new DataColumn("Method"));
                dt.Columns.Add(new DataColumn("Detail"));
                dt.Columns.Add(new DataColumn("State"));
                dt.Columns.Add(new DataColumn("Time"));
                ScriptRunnerControl.AddToDataTable(ref dt, scriptEntries, true);

                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.Show(ex.Message);
                        return;
                    }
                }
                // Create a writer and open the file:
                int colCount = dt.Columns.Count;
                int rowCount = dt.Rows.Count;
                // tab starts empty so the first column has no leading separator. It becomes a tab
                // after each column and is reset for each row.
                string tab = "";
                string line = "";

                using (StreamWriter sw = new StreamWriter(path))
                {

                    // With no columns or no rows, the file is still created by the StreamWriter
                    // but left empty.
                    if (colCount != 0 && rowCount != 0)
                    {

                        // first line has the headers

                        for (int i = 0; i < colCount; i++)
                        {
                            line += tab + dt.Columns[i].ColumnName;
                            tab = "\t";
                        }
                        sw.WriteLine(line);

                        for (int i = 0; i < rowCount; i++)
                        {
                            line = "";
                            tab = "";
                            DataRow dr = dt.Rows[i];
                            for (int j = 0; j < colCount; j++)
                            {
                                line = line + tab + dr[j].ToString();
                                tab = "\t";
                            }
                            sw.WriteLine(line);
                        }
                        sw.Flush();
                    }

                    // If the user agrees, the file is opened through the shell, so it appears in
                    // whatever program is registered for .txt files.
                    if (File.Exists(path))
                    {
                        // view it..
                        if (MessageDialog.Show("", "View File?", "Open") == MessageBoxResult.OK)
                        {
                            // View the file
                            var p = new Process();
                            p.StartInfo = new ProcessStartInfo { FileName = path, UseShellExecute = true };
                            p.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show(ex.Message);
            }
        }

        private void dtgScriptRad_Sorting(object sender, GridViewSortingEventArgs e)
        {
            // The check matches the header text, so renaming the "Time" column header would allow
            // sorting on it again.
            if (e.Column.Header.ToString() == "Time")
            {
                e.Cancel = true;
            }
        }
    }
}
