/*
 * Runs a script of entries against a project on a worker thread and reports the outcome in the
 * control. btnRun_Click resets the shared run state, reads the Defines variables and starts Run.
 * Run walks the entries in order and fills variables into each step's BSON. It handles control
 * steps itself (Repeat, IF/ELSE/ENDIF, STOPIF/STOPIFN, nested scripts, waits) and sends the other
 * steps as raw calls. Nested Run calls share the same fields, so failed, cancelled, ifLevel,
 * conditionalExecution, lockcode and runnersInstanceId carry across levels. Only the outermost
 * call kills started processes, unlocks the project, posts the timing and log, and records the run
 * in the execution history.
 */
using BCommon;
using MelvaVex.Comms;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MelvaVex
{
    public partial class ScriptRunnerControl : UserControl, IFormControl
    {
        /// <summary>
        /// Stays null until Run takes UISystem.currentInstanceId. At the outer level, an
        /// OpenProject-type step replaces it with the instanceId from that step's response.
        /// </summary>
        string runnersInstanceId = null;
        /// <summary>
        /// The trimmed project box text. runningProjectName is the same value, or null when the box
        /// is empty; with null, no execution history is recorded.
        /// </summary>
        string runningProject = "";
        string runningProjectName = null;
        /// <summary>
        /// Empty until an outer-level OpenProject-type step acquires a lock code. It is acquired at
        /// most once per run and used to unlock the project at the end.
        /// </summary>
        string lockcode = "";
        string lockMessage = "";
        string dstamp = "";
        /// <summary>
        /// failed and cancelled end the step loop at its next check; runOk is set only after the
        /// loop and its async tasks finish without an exception.
        /// </summary>
        bool failed = false;
        bool cancelled = false;
        bool runOk = false;
        bool onTest = false;
        /// <summary>
        /// Taken from the last Defines step that runs. When the run ends failed and this is set,
        /// the project is dropped.
        /// </summary>
        bool dropOnError = false;
        bool sampling = false;
        bool ignoreErrors = false;
        bool ignoringSTAMP = false;
        /// <summary>
        /// ifLevel is the depth of the IF blocks being evaluated and indexes conditionalExecution.
        /// ignoreif counts IFs met inside a branch that is off, so that their ELSE and ENDIF are
        /// skipped rather than applied.
        /// </summary>
        int ifLevel = 0;
        int ignoreif = 0;
        // One flag per IF level; level 0, outside every IF, always runs.
        bool[] conditionalExecution = new bool[100];
        /// <summary>
        /// UTC start of the run; used for the timer label and the final elapsed time.
        /// </summary>
        DateTime outerStart;
        /// <summary>
        /// The step whose method name prefixes the elapsed time in the timer label.
        /// </summary>
        ScriptEntry entryForTimer = null;
        /// <summary>
        /// Process ids returned by successful XProcess steps; the outer-level Run kills each one
        /// after the loop.
        /// </summary>
        List<int> pids = new List<int>();
        List<Variable> variables = new List<Variable>();
        DynamicVariables dynamicVariables = new DynamicVariables();
        /// <summary>
        /// A 1000 ms interval; started by btnRun_Click and stopped by StopMyTimer.
        /// </summary>
        System.Timers.Timer runTimer = new System.Timers.Timer(1000);
        VariableViewer variableViewer = null;

        /// <summary>
        /// Runs the whole script against the project in the project box, on a worker thread.
        /// </summary>
        private void btnRun_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A click during a run or on an empty script does nothing.
            if (running || scriptEntries.Count == 0) return;
            runningProject = txtProject.Text.Trim();
            runningProjectName = runningProject == "" ? null : runningProject;
            failed = false;
            cancelled = false;
            runOk = false;
            dropOnError = false;
            ifLevel = 0;
            ignoreif = 0;
            // A fresh array, so IF results from an earlier run cannot leak in; level 0 is set true
            // so top-level steps run.
            conditionalExecution = new bool[100];
            conditionalExecution[0] = true;
            lockcode = "";
            runnersInstanceId = null;
            // Names the lock after the last saved script name, or the last pulled script when
            // nothing has been saved.
            lockMessage = "Script " + (lastSavedName != "" ? lastSavedName : lastPulledScript);
            pids.Clear();
            dynamicVariables.Clear();
            sampling = cbSample.IsChecked == true;
            ignoreErrors = cbIgnoreErrors.IsChecked == true;
            ignoringSTAMP = cbIgnoreDSTAMP.IsChecked == true;
            // Fixed once per run in yyyyMMdd form, so every step replaces %DSTAMP% with the same
            // value even across midnight.
            dstamp = DateTime.Now.ToString("yyyyMMdd");
            // Variables are re-read from the Defines steps before any step is translated.
            UpdateResolveVariables();
            foreach (var entry in scriptEntries) entry.Reset();
            txtError.Text = "";
            txtLog.Text = "";
            outerStart = DateTime.UtcNow;
            SetBusy(true);
            dispatcherTimer.Start();
            runTimer.Start();
            // The list is captured in a local so the worker keeps the same list even if
            // scriptEntries is replaced. The task is not awaited: Run reports its own end through
            // the Dispatcher.
            List<ScriptEntry> entries = scriptEntries;
            Task.Run(() => Run(entries, 0, entries.Count, true, true));
        }

        /// <summary>
        /// Each second while running: the elapsed time and the step states are shown.
        /// </summary>
        private void RunTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer fires off the UI thread, so the label and grid are updated through the
            // Dispatcher.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                double seconds = (DateTime.UtcNow - outerStart).TotalSeconds;
                // For example, a step running XProcess 42 seconds into the run shows "XProcess
                // 42"; with no step set, only the seconds and "s" are shown.
                lblRunTime.Content = (entryForTimer != null ? entryForTimer.Method + " " : "") + seconds.ToString("0") + "s";
                SimpleRebind();
            }));
        }

        /// <summary>
        /// Stops the one-second ticks and clears the label on the UI thread; the outer-level Run
        /// calls it once the loop is done.
        /// </summary>
        private void StopMyTimer()
        {
            runTimer.Stop();
            Dispatcher.BeginInvoke((Action)(() =>
            {
                lblRunTime.Content = "";
            }));
        }

        /// <summary>
        /// A failed step's errors go to the log.
        /// </summary>
        private void PostError(ScriptEntry entry)
        {
            // Without a raw call the error text is empty. The text is kept on the entry and
            // appended to the log on the UI thread, and the log tab is brought forward.
            string errors = entry.raw != null ? entry.raw.ReportErrors("") : "";
            entry.errorsAsString = errors;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                txtLog.Text += entry.Method + " " + entry.Detail + ": " + errors + "\r\n";
                logTab.IsSelected = true;
            }));
        }

        /// <summary>
        /// A DynamicDefines step sets its variables (key, value) for the steps after it.
        /// </summary>
        private void AddDynamicVariables(ScriptEntry entry)
        {
            // A missing "variables" field gives an empty array. Elements that are not documents,
            // or that lack either "key" or "value", are passed over. The values are read from the
            // entry's own BSON, not the translated copy.
            foreach (BsonValue v in entry.bson.GetValue("variables", new BsonArray()).AsBsonArray)
            {
                if (v.IsBsonDocument && v.AsBsonDocument.Contains("key") && v.AsBsonDocument.Contains("value"))
                    dynamicVariables.Add(v.AsBsonDocument["key"].ToString(), v.AsBsonDocument["value"]);
            }
        }

        /// <summary>
        /// The step's text with the script's variables (the keys of its Defines steps, after
        /// prefix) replaced by their values, a data set variable by its data set; %DSTAMP% becomes
        /// dstamp, and a step that names a project runs against the given project when one is given.
        /// </summary>
        private string TranslateVariables(BsonDocument bson, string project, string prefix, string dstamp)
        {
            // Works on a deep copy, so replacing the project does not change the stored step.
            BsonDocument copy = (BsonDocument)bson.DeepClone();
            // The project is replaced only when the step already has a "project" field and a
            // non-empty project was passed.
            if (project != null && project != "" && copy.Contains("project")) copy["project"] = project;
            // Replacement is plain text over the document's string form. Variables are applied in
            // list order, and each occurrence of prefix plus key is replaced, including one inside
            // longer text.
            string s = copy.ToString();
            foreach (Variable v in variables)
            {
                // A data set variable replaces the quoted string, quotes included, with the data
                // set's document text. For example, with key SEGS, "set": "SEGS" becomes "set": {
                // ... }, an embedded document once the text is parsed again.
                if (v.IsDataSet())
                    s = s.Replace("\"" + prefix + v.key + "\"", v.dataset.ToString());
                else
                    s = s.Replace(prefix + v.key, v.value == null ? "" : v.value.ToString());
            }
            // Replaced after the variables, so a variable value that contains %DSTAMP% also gets
            // the stamp.
            return s.Replace("%DSTAMP%", dstamp);
        }

        /// <summary>
        /// The step as it would run now, for the variable viewer's preview.
        /// </summary>
        internal string TranslateForPreview(BsonDocument bson)
        {
            // Uses the project box and today's date at the moment of preview, not the fields of a
            // run in progress.
            return TranslateVariables(bson, txtProject.Text.Trim(), "", DateTime.Now.ToString("yyyyMMdd"));
        }

        /// <summary>
        /// Reads the variables from the script's Defines steps; the first definition of a key
        /// wins.
        /// </summary>
        private void UpdateResolveVariables()
        {
            // Rebuilt from scratch on each call; the viewer gets the new table at the end.
            variables = new List<Variable>();
            foreach (ScriptEntry entry in scriptEntries)
            {
                // Only steps whose method is exactly "Defines" and whose "variables" field is an
                // array are read.
                if (entry.bson.GetStringOrDefault("method", "") != "Defines" || !entry.bson.Contains("variables") || !entry.bson["variables"].IsBsonArray) continue;
                foreach (BsonValue v in entry.bson["variables"].AsBsonArray)
                {
                    if (!v.IsBsonDocument) continue;
                    BsonDocument d = v.AsBsonDocument;
                    string key = d.GetString("key");
                    // Elements with an empty key, or a key defined earlier, are skipped, so the
                    // first Defines step to define a key sets its value.
                    if (string.IsNullOrEmpty(key) || Variable.ContainsKey(variables, key)) continue;
                    // The type defaults to "string". Only a data set variable whose value is a
                    // document keeps a document; every other type stores the value as a string.
                    Variable variable = new Variable() { key = key, type = d.GetStringOrDefault("type", "string") };
                    if (variable.IsDataSet() && d.Contains("value") && d["value"].IsBsonDocument)
                        variable.dataset = d["value"].AsBsonDocument;
                    else
                        variable.value = d.GetAsString("value");
                    variables.Add(variable);
                }
            }
            if (variableViewer != null) variableViewer.UpdateVariableView(VariablesTable());
        }

        /// <summary>
        /// Three string columns. A data set is shown as TargetSet's summary of it rather than as
        /// its full document.
        /// </summary>
        internal DataTable VariablesTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Key");
            dt.Columns.Add("Type");
            dt.Columns.Add("Value");
            foreach (Variable v in variables)
                dt.Rows.Add(v.key, v.type, v.IsDataSet() ? TargetSet.GetDetail(v.dataset) : v.value);
            return dt;
        }

        private void ShowVariableViewer()
        {
            // Created once and hidden, not closed, when the user closes it, so later calls reuse
            // the same window.
            if (variableViewer == null)
            {
                variableViewer = new VariableViewer(VariablesTable(), true);
                variableViewer.SetHideOnClose();
                variableViewer.Owner = MainWindow.main;
            }
            variableViewer.Show();
            variableViewer.SetTab(0);
            // Always opens on the first tab and previews the entry now displayed.
            variableViewer.UpdatePreview(displayedEntry);
        }

        /// <summary>
        /// Opens a kept run (the item's Tag is its id); without an id, the newest run of the
        /// project in the project box.
        /// </summary>
        private void OpenProjextExecutionHistory(object sender, System.Windows.RoutedEventArgs e)
        {
            // allHistory is kept newest first, because new runs are inserted at index 0, so the
            // first match found is the latest.
            if (allHistory == null) return;
            // The id is null when the sender is not a MenuItem or its Tag is not a string. The
            // match then falls back to the project name.
            string id = (sender as MenuItem)?.Tag as string;
            foreach (BsonValue v in allHistory)
            {
                if (!v.IsBsonDocument) continue;
                BsonDocument doc = v.AsBsonDocument;
                if (id != null ? doc.GetString("id") == id : doc.GetString("project") == txtProject.Text.Trim())
                {
                    MainWindow.OpenWindowOrTab("Execution History", new ScriptHistory(false, doc));
                    return;
                }
            }
        }

        /// <summary>
        /// Runs entries from start up to but not including finish. isFullRun is only passed on to
        /// nested calls. outerLevelCall is true only for the call made by btnRun_Click; that call
        /// alone takes the lock from OpenProject steps, kills processes, unlocks the project,
        /// reports and records history.
        /// </summary>
        async Task Run(List<ScriptEntry> entries, int start, int finish, bool isFullRun, bool outerLevelCall )
        {
            // Each call gets its own NonAPIMethods. The outer call's log and stored responses are
            // what end up in txtLog.
            NonAPIMethods napi = new NonAPIMethods();
            // Holds async steps started at this level; a "wait" step or the end of the loop waits
            // on them.
            List<Task> tasks = new List<Task>();

            // Set only when still null, so a nested call keeps the id set by the outer level.
            if (runnersInstanceId == null )
            {
                runnersInstanceId = UISystem.currentInstanceId;
            }

            try
            {
                for (int i = start; i < finish; i++)
                {
                    ScriptEntry entry = entries[i];
                    // Checked before every step. Because the flags are shared, a failure inside a
                    // nested script also stops the levels above it.
                    if (cancelled || failed) break;

                    entryForTimer = entry;
                    string errorstring = "";
                    // The step is translated as text and parsed again. A parse failure leaves
                    // cpybson null, with the message in errorstring.
                    BsonDocument cpybson = BMongoTools.Serialize( TranslateVariables(entry.bson, runningProject, "", dstamp), out errorstring );
                    // Dynamic variables set by earlier DynamicDefines steps are applied to the
                    // parsed step.
                    dynamicVariables.Process(ref cpybson);

                    if (cpybson == null)
                    {
                        failed = true;
                        entry.state = "Failed";

                        // The parse error is copied into the step's errors only when the entry
                        // already has a raw call from an earlier run of it.
                        if (entry.raw == null) break;
                        entry.raw.ResetErrorsTo(errorstring);
                        break;
                    }

                    // The flag is added to the request only when the ignore-DSTAMP box is checked.
                    if (ignoringSTAMP)
                    {
                        cpybson["ignoringDSTAMP"] = ignoringSTAMP;
                    }

                    string method = BMongoTools.GetStringOrDefault(cpybson, "method", "");
                    // Repeat, DebugCreateCampaigns and STOPIF are tested before the check for a
                    // branch that is off, so they run even inside an IF branch that is off.
                    if (method == "Repeat")
                    {
                        // The Repeat step names a variable and an inclusive range. The next entry
                        // is its body, sent once per value. For example, from 1 to 20 gives 20
                        // calls, each with the variable set to the string "1" through "20".
                        string variable = cpybson["variable"].AsString;
                        var from = cpybson["from"].AsInt32;
                        var to = cpybson["to"].AsInt32;
                        bool ignoreErrors = BMongoTools.GetBooleanOrFalse(cpybson, "ignoreErrors");
                        // Consumes the body entry, so the main loop does not run it a second time.
                        // A Repeat as the last entry indexes past the list, which is caught below
                        // and marks the run failed.
                        ++i;
                        entry = entries[i];
                        cpybson = BMongoTools.Serialize(TranslateVariables(entry.bson, runningProject, "", dstamp), out errorstring);
                        dynamicVariables.Process(ref cpybson);
                        long sticks = DateTime.Now.Ticks / 10000;
                        // Calls go out in batches of up to 8 tasks, and the whole batch is waited
                        // on before the next one starts. For 1 to 20 that is 8, then 8, then the
                        // last 4, which are waited after the loop.
                        int Max = 8;
                        Task[] tasksArray = new Task[Max];

                        int peakAsyncCalls = 0;
                        int shownId = 0;
                        int n = 0;

                        for (int j = from; j <= to; j++)
                        {
                            var id = j;
                            tasksArray[n++] = Task.Factory.StartNew((() =>
                            {
                                // Each task first blocks in GlobalAsyncCalls.Wait, then registers
                                // as variable-id (for example "n-3") while its call runs, and
                                // deregisters afterwards.
                                Comms.OAClientSocket.GlobalAsyncCalls.Wait();
                                peakAsyncCalls = Math.Max(OAClientSocket.GlobalAsyncCalls.GetAll().Count, peakAsyncCalls);
                                string taskName = variable + "-" + id;
                                OAClientSocket.GlobalAsyncCalls.Register(taskName);
                                {
                                    // Each task works on its own copy of cpybson and its own raw
                                    // call; entry.raw keeps the last one assigned.
                                    BsonDocument iterBson = (BsonDocument)cpybson.DeepClone();
                                    iterBson[variable] = id.ToString();
                                    ARaw iterRaw = new ARaw(iterBson);
                                    entry.raw = iterRaw;
                                    iterRaw.Execute(lockcode, runnersInstanceId);
                                }
                                OAClientSocket.GlobalAsyncCalls.Deregister(taskName);
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        // shownId only grows, so tasks that finish out of order
                                        // never move the shown progress backwards. The state reads
                                        // "... " plus the highest id finished so far.
                                        if (entry.state != "Complete" && id > shownId)
                                        {
                                            shownId = id;
                                            entry.state = "... " + id;
                                            entry.stime = ((double)(DateTime.Now.Ticks / 10000 - sticks) / 1000.0).ToString("0.##");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    // Clears any override cursor after each progress update.
                                    System.Windows.Input.Mouse.OverrideCursor = null;
                                }));
                            }));
                            if (n == Max)
                            {
                                for (int ii = 0; ii < n; ii++)
                                {
                                    tasksArray[ii].Wait();
                                }
                                n = 0;
                            }

                        }
                        for (int ii = 0; ii < n; ii++)
                        {
                            tasksArray[ii].Wait();
                        }
                        // After every batch has been waited on, the body entry is marked Complete
                        // with the total time. The continue skips the post-call handling used for
                        // single steps.
                        entry.stime = ((DateTime.Now.Ticks / 10000 - sticks) / 1000.0).ToString("0.##");
                        entry.state = "Complete";
                        continue;
                    }
                    else if ( method == "DebugCreateCampaigns" )
                    {
                        try
                        {
                            Random rnd = new Random();
                            // Reads the workbook named by the step. Each row becomes one
                            // PostCampaign call built from the row's type, mode, segment, cell,
                            // name, dateCreated and rand columns.
                            string workbookPath = cpybson["workbook"].AsString;
                            DataTable dt = BTools.GetDataFromExcel(workbookPath);
                            BsonDocument bsonExportChunk = BMongoTools.Serialize( @"
{
  ""method"": ""PostCampaign"",
  ""name"": ""campaign 1"",
  ""campaign"": {
    ""type"": ""offer""
  },
  ""exportHeaders"": true,
  ""urns"": false,
  ""quotedStringHeaders"": true,
  ""overwrite"": true,
  ""delimiter"": ""Tab"",
}
");
                            // A data set template whose %TABLE% and %RAND% placeholders are filled
                            // for each row before parsing.
                            string dataSet = @"
{
""logic"": ""or"",
""name"": ""%TABLE%"",
""strict"": true,
""set"": [
    {
    ""logic"": ""or"",
    ""stype"": ""TABLE"",
    ""entity"": ""%TABLE%""
    },
    {
    ""logic"": ""or"",
    ""stype"": ""INTRINSIC"",
    ""intrinsic"": {
        ""function"": ""random"",
        ""params"": [
        ""%RAND%"",
        ""63837039122257""
        ]
    }
    }
]
}";
                            int n=dt.Rows.Count;
                            for (int row = 0; row < n; row++)
                            {
                                BsonDocument campaign = new BsonDocument();
                                campaign["type"] = dt.Rows[row]["type"].ToString();
                                campaign["mode"] = dt.Rows[row]["mode"].ToString();
                                campaign["segment"] = dt.Rows[row]["segment"].ToString();
                                campaign["cell"] = dt.Rows[row]["cell"].ToString();
                                bsonExportChunk["campaign"] = campaign;
                                bsonExportChunk["name"] = dt.Rows[row]["name"].ToString();
                                bsonExportChunk["DEBUGdateCreated"] = dt.Rows[row]["dateCreated"].ToString();
                                // The step's "table" field, or "individual" when it has none.
                                string table = BMongoTools.GetStringOrDefault(cpybson, ("table"), "individual");
                                BsonArray fields = new BsonArray();
                                // NextInt64(9) gives 0 to 8, so each campaign exports 2 to 10
                                // fields. For example, 3 fields on table individual gives
                                // individual.field1 to individual.field3.
                                int nFields = 2 + (int)rnd.NextInt64(9);
                                for (int ff = 0; ff < nFields; ff++)
                                {
                                    fields.Add(table + ".field" + (ff + 1));
                                }
                                bsonExportChunk["fields"] = fields;
                                // Parsed as a double and then truncated, so a cell holding 12.7
                                // gives 12.
                                long rand = (long)(double.Parse(dt.Rows[row]["rand"].ToString()));
                                BsonDocument bsonDataSet = BMongoTools.Serialize(dataSet.Replace("%RAND%", rand.ToString()).Replace("%TABLE%", table));
                                bsonExportChunk["dataSet"] = bsonDataSet;
                                bsonExportChunk["project"] = runningProject;
                                ABase call = new ARaw(bsonExportChunk);
                                call.Execute(lockcode, runnersInstanceId);
                                // The first failed call stops the remaining rows, but the step
                                // does not fail the run. Any exception, such as a missing column,
                                // is swallowed the same way.
                                if (!call.Succeeded()) break;
                            }
                            continue;
                        }
                        catch (Exception) { continue; }
                    }
                    else if (method.ToUpper() == "STOPIF" || method.ToUpper() == "STOPIFN")
                    {
                        // ifLevel is raised only to give the check a slot to write into, and it is
                        // lowered again on both normal exits. For example, STOPIF with a true
                        // condition and no ignoreStop gives the state Stopped and sets failed, so
                        // the loop ends at the next step.
                        ifLevel++;
                        errorstring = null;
                        if (!IFConditions.Check(BMongoTools.GetBooleanOrFalse(cpybson, "noDates"), BMongoTools.GetBooleanOrFalse(cpybson, "nonNumeric"), BMongoTools.GetString(cpybson, "condition"), out conditionalExecution[ifLevel], runningProject, runnersInstanceId, lockcode, out errorstring))
                        {
                            failed = true;
                            // On a bad condition ifLevel stays raised, but failed ends the loop at
                            // the next check.
                            entry.state = "Bad Condition" + (errorstring == null ? "" : " " + errorstring);
                            continue;
                        }
                        if (method.ToUpper() == "STOPIFN")
                        {
                            // STOPIFN stops when the condition is false.
                            conditionalExecution[ifLevel] = !conditionalExecution[ifLevel];
                        }
                        if (conditionalExecution[ifLevel])
                        {
                            ifLevel--;
                            entry.state = "Stopped";
                            if (!BMongoTools.GetBooleanOrFalse(cpybson, "ignoreStop")) failed = true;
                            continue;
                        }
                        entry.state = "Passed";
                        ifLevel--;
                        continue;
                    }
                    else if (method.ToUpper() == "IF")
                    {
                        // Inside a branch that is off, the condition is not evaluated. The IF is
                        // only counted in ignoreif, so its ELSE and ENDIF are skipped.
                        if (!conditionalExecution[ifLevel])
                        {
                            ignoreif++;
                            entry.state = "Skipped";
                            continue;
                        }

                        // Opens a new level whose flag is the condition result. With an array of
                        // 100 flags, a 100th nested level indexes out of range; that is caught
                        // below and marks the run failed.
                        ifLevel++;
                        errorstring = null;
                        if (!IFConditions.Check(BMongoTools.GetBooleanOrFalse(cpybson, "noDates"), BMongoTools.GetBooleanOrFalse(cpybson, "nonNumeric"), BMongoTools.GetString(cpybson, "condition"), out conditionalExecution[ifLevel], runningProject, runnersInstanceId, lockcode, out errorstring))
                        {
                            failed = true;
                            entry.state = "Bad Condition" + (errorstring == null ? "" : " " + errorstring);
                            entry.errorsAsString = errorstring;
                            continue;
                        }
                        continue;
                    }
                    else if (method.ToUpper() == "ELSE")
                    {
                        // For example, an IF that is false at level 1 contains a nested IF: that
                        // nested IF makes ignoreif 1, its ELSE is skipped, its ENDIF brings
                        // ignoreif back to 0, and then the outer ELSE turns level 1 on.
                        if (ignoreif > 0)
                        {
                            entry.state = "Skipped";
                            continue;
                        }
                        if (ifLevel == 0)
                        {
                            entry.state = "Bad Else";
                            failed = true;
                            continue;
                        }
                        // Flips the current level, so the steps after ELSE run exactly when those
                        // before it did not.
                        conditionalExecution[ifLevel] = !conditionalExecution[ifLevel];
                        continue;
                    }
                    else if (method.ToUpper() == "ENDIF")
                    {
                        if (ignoreif > 0)
                        {
                            ignoreif--;
                            entry.state = "Skipped";
                            continue;
                        }
                        if (ifLevel == 0)
                        {
                            failed = true;
                            entry.state = "Bad Endif";
                            continue;
                        }
                        // Closes the innermost evaluated IF; its slot is overwritten the next time
                        // that level is opened.
                        ifLevel--;
                        continue;
                    }
                    else if (!conditionalExecution[ifLevel])
                    {
                        entry.state = "Skipped";
                        continue;
                    }
                    else
                    {
                        // NonAPIMethods gets the first look at the step. A result of 0 lets the
                        // step go on to the handling below, 1 moves to the next entry, and 2 marks
                        // the run failed. Any other value is treated like 0.
                        int rc = napi.Process("", runningProject, entry, cpybson, method, lockcode, runnersInstanceId, variables);
                        switch (rc)
                        {
                            case 0: break;
                            case 1:
                                continue;
                            case 2:
                                failed = true;
                                continue;
                        }
                    }

                    // Declared inside the loop, so an async step's task captures its own success
                    // flag, entry and request.
                    bool success = true;

                    // The variables come from the entry's untranslated BSON.
                    if (method == "DynamicDefines")
                    {
                        AddDynamicVariables(entry);
                        entry.stime = "0";
                        entry.state = "Complete";
                        continue;
                    }

                    // Remark steps and steps whose method begins with ";" do nothing.
                    if (method == null || method == "remark" || method.StartsWith(";")) continue;

                    // Compared case-insensitively. The run ends at the next loop check and is
                    // reported as Cancelled unless it also failed.
                    if (method.ToLower() == "stop")
                    {
                        cancelled = true;
                        continue;
                    }
                    // Defines variables were read before the run started; here only dropOnError is
                    // taken, so the last Defines step reached decides it.
                    if (method.ToLower() == "defines") 
                    { 
                        dropOnError = BMongoTools.GetBooleanOrFalse(cpybson, "dropOnError"); 
                        continue; 
                    }
                    // A nested script is run by an awaited recursive call, so the failed check
                    // below sees failures from the nested entries.
                    if (entry.subScriptBson != null )
                    {
                        // The nested script's time and state are set on the entry that holds it.
                        // Any exception from the nested run marks both that entry and the run
                        // failed.
                        long sticks = DateTime.Now.Ticks / 10000;
                        entry.state = "Running";
                        try
                        {
                            await Run(entry.subScriptEntries, 0, entry.subScriptEntries.Count, isFullRun, false);
                            if (failed)
                            {
                                entry.stime = ((DateTime.Now.Ticks / 10000 - sticks) / 1000.0).ToString("0.##");
                                entry.state = "Failed";
                                continue;
                            }
                        }
                        catch
                        {
                            entry.stime = ((DateTime.Now.Ticks / 10000 - sticks) / 1000.0).ToString("0.##");
                            entry.state = "Failed";
                            failed = true;
                            continue;
                        }

                        entry.stime = ((DateTime.Now.Ticks / 10000 - sticks) / 1000.0).ToString("0.##");
                        entry.state = "Complete";
                        continue;
                    }

                    // For methods in MethodsThatSupportSample, "sample" is set to the state of the
                    // sample box. XProcess also gets "sample" set inside its "param" document, but
                    // only when sampling.
                    if (sampling)
                    {
                        if ( SystemMetadata.MethodsThatSupportSample.Contains(method) ) BMongoTools.Replace(cpybson, "sample", true);

                        if ( method == "XProcess" && cpybson.Contains("param") && cpybson["param"].IsBsonDocument)
                        {
                            BMongoTools.Replace(cpybson["param"].AsBsonDocument, "sample", true);
                        }
                    }
                    else
                    {
                        if (SystemMetadata.MethodsThatSupportSample.Contains(method)) BMongoTools.Replace(cpybson, "sample", false);
                    }
                    // "ignoreErrors" is set from the ignore-errors box, for the same list of
                    // methods as "sample".
                    if (ignoreErrors)
                    {
                        if (SystemMetadata.MethodsThatSupportSample.Contains(method)) BMongoTools.Replace(cpybson, "ignoreErrors", true);
                    }
                    else
                    {
                        if (SystemMetadata.MethodsThatSupportSample.Contains(method)) BMongoTools.Replace(cpybson, "ignoreErrors", false);
                    }

                    // Wait on async calls.
                    if (method == "ASyncWait")
                    {
                        // Blocks this worker in GlobalAsyncCalls.Wait, the same wait each Repeat
                        // task makes before registering.
                        long sticks = DateTime.Now.Ticks / 10000;
                        entry.state = "Waiting";
                        OAClientSocket.GlobalAsyncCalls.Wait();
                        entry.state = "Complete";
                        entry.stime = ((DateTime.Now.Ticks / 10000 - sticks) / 1000.0).ToString("0.##");
                        continue;
                    }

                    // Steps marked async run on their own task, except "wait" and XProcess, which
                    // always run in line. The loop moves on at once, and failed set by the task is
                    // only seen at a later loop check.
                    if (BMongoTools.GetBooleanOrDefault(cpybson, "async", false) && method != "wait" && method != "XProcess")
                    {
                        Task task = Task.Factory.StartNew(() =>
                        {
                            // The async path does not gather dynamic variables, take a lock code
                            // or record XProcess pids; only the in-line path below does.
                            entry.raw = new ARaw(cpybson);
                            entry.state = "Running";
                            threadIdToTrack = entry.raw.threadId;
                            var sticks = DateTime.Now.Ticks / 10000;

                            success = entry.raw.Execute(lockcode, runnersInstanceId).success;

                            sticks = DateTime.Now.Ticks / 10000 - sticks;
                            entry.stime = (sticks / 1000.0).ToString("0.##");

                            if (!success)
                            {
                                entry.state = "Failed";
                                PostError(entry);

                                Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    try
                                    {
                                        SetText(txtJson, BTools.PrettyPrint(entry.originalScript));
                                        btnApply.IsEnabled = false;
                                        textChanged = false;
                                        dtgScriptRad.SelectedItem = null;
                                    }
                                    catch { }
                                }));

                                // A failed Delete step never fails the run. Other failures fail it
                                // unless the ignore-errors box is checked.
                                if (!method.StartsWith("Delete"))
                                {
                                    if (!ignoreErrors) failed = true;
                                }
                                return;
                            }

                            if (cancelled)
                            {
                                entry.state = "Cancelled";
                                return;
                            }

                            entry.state = "Complete";
                        });
                        tasks.Add(task);
                    }
                    else
                    {
                        // In-line call: the worker waits for the response before the next step.
                        entry.raw = new ARaw(cpybson);
                        entry.state = "Running";

                        threadIdToTrack = entry.raw.threadId;
                        var sticks = DateTime.Now.Ticks/10000;
                        success = entry.raw.Execute(lockcode, runnersInstanceId).success;

                        sticks = DateTime.Now.Ticks / 10000 - sticks;
                        entry.stime = (sticks / 1000.0).ToString("0.##");

                        // Report lines from ExecuteStoredScript are kept by NonAPIMethods and
                        // shown in the log when the run ends.
                        if (method == "ExecuteStoredScript" && entry.raw != null && entry.raw.response != null)
                        {
                            var lines = BMongoTools.BsonStringArrayToList(entry.raw.response, "report" );
                            if (lines.Count > 0) napi.AddStoredResponse( lines );
                        }

                        // debugInfo lines are added under a "Debug:" line. A missing or unreadable
                        // response is ignored.
                        try
                        {
                            var lines = BMongoTools.BsonStringArrayToList(entry.raw.response, "debugInfo");
                            if (lines.Count > 0)
                            {
                                napi.AddStoredResponse("Debug:");
                                napi.AddStoredResponse(lines);
                            }
                        } catch
                        {
                        }

                        if ( success && method == "XProcess" )
                        {
                            // A pid of -1 turns a successful XProcess into a failure. Any other
                            // pid is kept for the kill calls at the end.
                            int pid = BMongoTools.GetAsInt(entry.raw.response, "pid");
                            if (pid != -1 )
                            {
                                pids.Add(pid);
                            }
                            else
                            {
                                success = false;
                            }
                        }

                        // The "wait" call has already been sent above. After it, this level waits
                        // on all async tasks started so far, and the recorded time covers only
                        // that waiting.
                        if (method == "wait")
                        {
                            var sticks1 = DateTime.Now.Ticks / 10000;
                            foreach (var t in tasks) t.Wait();
                            sticks1 = DateTime.Now.Ticks / 10000 - sticks1;
                            entry.stime = (sticks1 / 1000.0).ToString("0.##");
                            entry.state = "Complete";
                            tasks.Clear();
                            continue;
                        }
                        else if (method == "OpenProject" || method == "CreateOrOpenProject" )
                        {
                            // Only the outer level takes the instanceId from the response. The
                            // lock is acquired with the first instance id seen and kept for the
                            // rest of the run.
                            if (outerLevelCall)
                            {
                                runnersInstanceId = BMongoTools.GetStringOrDefault(entry.raw.response, "instanceId", "");
                                if (lockcode == "") lockcode = API.AcquireLockCode(runningProject, runnersInstanceId, lockMessage);
                            }
                        }
                        else if (method == "OpenTargetProject" || method == "CreateTargetOrOpenProject")
                        {
                            // A target-project open counts only when its targetProject is the
                            // project being run.
                            if (outerLevelCall && BMongoTools.GetString(cpybson,"targetProject") == runningProject )
                            {
                                runnersInstanceId = BMongoTools.GetStringOrDefault(entry.raw.response, "instanceId", "");
                                if (lockcode == "") lockcode = API.AcquireLockCode(runningProject, runnersInstanceId, lockMessage);
                            }
                        }

                        if (!success)
                        {
                            // Read from the untranslated step. An ignored failure is marked
                            // Ignored and skips all of the failure handling below.
                            if (BMongoTools.GetBooleanOrFalse(entry.bson, "ignoreScriptFailed")) { success = true;  entry.state = "Ignored"; }
                        }

                        // Gathered from every in-line call that has a raw call, whether it
                        // succeeded or not.
                        if (entry.raw != null) dynamicVariables.GatherFrom(entry.raw.request, entry.raw.response);

                        if (entry.state != "Ignored")
                        {
                            if (!success)
                            {
                                // onErrorIgnore marks the step Failed but posts no error and lets
                                // the run go on.
                                if (BMongoTools.GetBooleanOrFalse(cpybson, "onErrorIgnore"))
                                {
                                    entry.state = "Failed";
                                    continue;
                                }
                                entry.state = "Failed";
                                PostError(entry);

                                Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    try
                                    {
                                        SetText(txtJson, BTools.PrettyPrint(entry.originalScript));
                                        btnApply.IsEnabled = false;
                                        textChanged = false;
                                        dtgScriptRad.SelectedItem = null;
                                    }
                                    catch { }
                                }));

                                // Unlike the async path, an in-line failure that counts ends this
                                // level's loop at once with break.
                                if (!method.StartsWith("Delete"))
                                {
                                    if (!ignoreErrors) { failed = true; break; }
                                }
                                continue;
                            }

                            if (cancelled)
                            {
                                entry.state = "Cancelled";
                            }
                            else
                            {
                                entry.state = "Complete";
                            }

                            entryForTimer = entry;
                        }
                    }
                }

                // runOk is set only when the loop finishes without an exception. An exception
                // marks the run failed, and cleanup below still runs.
                foreach (var t in tasks) t.Wait();
                // Async tasks are waited on first, so their exceptions reach the catch and mark
                // the run failed.
                runOk = true;
            }
            catch { failed = true; };

#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
            // Each XProcess started by the run is killed, using the project name, which may be
            // null, and the run's lock code.
            if ( outerLevelCall )
            {
                StopMyTimer();

                foreach (int pid in pids)
                {
                    var call = new ARaw(new BsonDocument() { { "project", runningProjectName }, { "method", "XKillProcess" }, { "pid", pid } });
                    call.Execute(lockcode, runnersInstanceId);
                }
            }
#pragma warning restore CS8600 // Converting null literal or possible null value to non-nullable type.

            if (outerLevelCall)
            {
                // Unlocked whether the run succeeded, failed or was cancelled.
                API.UnLockProject( false, runningProject, lockcode, runnersInstanceId);
                StopTrackingTimer();

                // The report runs on the UI thread after Run itself has moved on, so the drop
                // below can start before it.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    SetBusy(false);
                    ReDisplay(null);

                    double seconds = (DateTime.UtcNow - outerStart).TotalSeconds;
                    double minutes = seconds / 60.0;
                    string timeStamp = "Complete In ";
                    // Failure takes priority over cancellation in the wording.
                    if (failed) timeStamp = "Failed After ";
                    else if (cancelled) timeStamp = "Cancelled After ";
                    // Under a minute the time is shown in seconds; otherwise in minutes, so 90
                    // seconds shows as 1.50 (mins).
                    if (minutes < 1)
                        txtError.Text = timeStamp + seconds.ToString("0.00") + " (secs)";
                    else
                        txtError.Text = timeStamp + minutes.ToString("0.00") + " (mins)";

                    napi.StopLog();
                    List<String> logLines = napi.Report();
                    if (logLines.Count > 0)
                    {
                        foreach (string line in logLines)
                        {
                            txtLog.Text += line + "\r\n";
                            logTab.IsSelected = true;
                        }
                    }
                    // The null-forgiving operator assumes the checkbox holds a value.
                    if (cbAutoRefresh.IsChecked!.Value)
                    {
                        BTools.BusyThenWaitForRendered();
                        MainWindow.SystemSameProject(txtProject.Text.Trim(), true, true);
                        BTools.WaitForRenderedThenDone();
                    }

                    BsonArray eh = MakeExecutionHistory(entries, start, finish);
                    // History is recorded only for a named project. Each record gets a new
                    // ObjectId string as its id and a UTC time in yyyy-MM-dd:HH:mm:ss form.
                    if (eh != null && runningProjectName != null)
                    {
                        BsonDocument addbson = new BsonDocument() { { "project", runningProjectName }, { "id", ObjectId.GenerateNewId().ToString() }, { "when", DateTime.UtcNow.ToString("yyyy-MM-dd:HH:mm:ss") }, { "history", eh }, { "log", txtLog.Text } };

                        if (allHistory == null) allHistory = new BsonArray();
                        // Newest first. Beyond 100 records, the oldest are removed from the end.
                        allHistory.Insert(0, addbson);
                        while (allHistory.Count > 100) allHistory.RemoveAt(allHistory.Count - 1);

                        SaveAllHistory();

                        foreach ( var history in historyWindows )
                        {
                            // A failing history window is ignored, so the other windows are still
                            // told.
                            try
                            {
                                history.AllHistoyUpdatedEvent();
                            }
                            catch
                            {
                            }
                        }
                        // Rebuilds the history menu so the new run can be opened from it through
                        // OpenProjextExecutionHistory.
                        UpdateExecutionHistoryMenu(mnuExecutionHistory, true, OpenProjextExecutionHistory);

                        onTest = false;
                    }
                }));

                // The project is dropped when the run failed and dropOnError is set.
                if ( failed && dropOnError )
                {
                    // The drop is started from the worker, not inside the UI report. Its callback
                    // appends a note to txtError only when the drop succeeded.
                    string progId = runningProject;
                    API.DropProject(progId, _call => { if (((ADropProject)_call).Succeeded()) { txtError.Text += "\r\n\r\nProject Dropped";  } });
                }
            }
        }
    }
}
