 /*
  * Holds the step model behind a script editor control and the shared state around it. ScriptEntry
  * wraps one BSON step document and derives a display method name and a one-line detail from its
  * keys. SubScript steps parse their "entries" array into child entries through the static current
  * instance, so current must be set before such a step is built. The static scriptEntries list
  * gives each entry its Id, and allHistory is read from and written to a JSON file in the home
  * folder and listed in menus. DynamicVariables copies response values named by a request's
  * "assign" array into later step documents, and ColorizeRow picks a row brush from an entry's
  * state and method.
  */
 using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using BCommon;
using Newtonsoft.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using System.Diagnostics;
using Ookii.Dialogs.Wpf;
using System.Windows.Threading;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for ScriptRunnerControl.xaml
    /// </summary>
    public partial class ScriptRunnerControl : UserControl, IFormControl
    {
        #region static fields/methods
        /// <summary>
        /// Brushes shared by every editor instance and used by ColorizeRow; the one named
        /// darkOrange holds RGB 0,128,128 and colours ';'-prefixed steps.
        /// </summary>
        static SolidColorBrush red = new SolidColorBrush(Colors.DarkRed);
        static SolidColorBrush darkgreen = new SolidColorBrush(Colors.DarkGreen);
        static SolidColorBrush darkmagenta = new SolidColorBrush(Colors.DarkMagenta);
        static SolidColorBrush black = new SolidColorBrush(Colors.Black);
        static SolidColorBrush darkSlateBlue = new SolidColorBrush(Colors.DarkSlateBlue);
        static SolidColorBrush darkOrange = new SolidColorBrush(Color.FromRgb(0, 128, 128));

        static string[] ignoreMethods = new string[] {
    "FieldExists",
    "GetStructure",
    "GetSysInfo",
    "GetSysInfoForThread",
    "GetTemplates",
    "GetUserProfile",
    "GetPath",
    "GetDetails",
    "GetActiveProject",
    "GetProjects",
    "GetDataSets",
    "GetMaxValue",
    "GetCollection",
    "GetDataSetCollections",
    "GetCacheTicks",
    "GetDirectory",
    "GetUserProjectMetadata",
    "GetRecording",
    "ExistsInCollection",
    "TemplatePush",
    "LoadReports",
    "LoadFromCollection",
    "ReadFile",
    "WriteFile",
    "ReadBytes",
    "WriteBytes",
    "GetMailable",
    "ScriptLS",
    "GetArchivedHistory",
    "DeleteHistory",
    "GetExtendedDirectory",
    "ArchiveFiles",
    "EventList",
    "EventSave",
    "GetDirectoryEx",
    "GuessDataTypes",
    "CheckFeatures",
    "EventDelete",
    "SnippetList",
    "GetFieldCreator",
    "ModelSnippetList",
    "GetDetailsEx",
    "GetExcelSheets",
    "ListExportTemplates",
    "GetMaxBuildEpoch",
    "LoadOutputFormat",
    "SaveOutputFormat",
    "ProcessLabelVariables",
    "GetDisk",
    "ListPackages",
    "GetUsers",
    "GetProjectsStatus",
    "GetProjectsInfo",
    "ListDataTableModels",
    "ObjectExists",
    "AudienceLS",
    "NotificationsLS",
    "GetCampaignHistory"};

        static string[] nonConstructs = new string[] {
            "Profile","IProfile", "FProfile","Crosstab", "FCrosstab","ICrosstab","TransposeView" ,"GetFieldCreator","GetUsers","GetDataConnectionsInfo","GetProjectsStatus","GetProjectsInfo","UnloadProject","LockCodeAcquire","LockCodeRelease","MFProfile","Venn","View","CountDataSet","Stats","GetConfiguration","MultiStats","MultiGenProfile"
        };

        /// <summary>
        /// The script editor made last; set in the constructor.
        /// </summary>
        public static ScriptRunnerControl current;

        /// <summary>
        /// ScriptEntry.Id is taken from an entry's position in this list, so reordering or removing
        /// items here renumbers every entry.
        /// </summary>
        public static List<ScriptEntry> scriptEntries = new List<ScriptEntry>();

        public static List<LastPulls> lastPulls = new List<LastPulls>();

        /// <summary>
        /// Ordered by loadIndex when it has been set, otherwise by Id, through CompareTo.
        /// </summary>
        public class ScriptEntry : IComparable
        {
            public bool Selected { get => selected; set => selected = value; }
            /// <summary>
            /// One-based position found by IndexOf. An entry that is not in scriptEntries itself,
            /// such as a child held only in subScriptEntries, gets -1 + 1 = 0. Each read is a
            /// linear search.
            /// </summary>
            public int Id { get => scriptEntries.IndexOf(this) + 1; }
            /// <summary>
            /// Display form of the raw method. A leading ';' is replaced by two backslash
            /// characters, so ";Export" shows as "\\Export". A null method stays null.
            /// </summary>
            public string Method
            {
                get
                {
                    if (method != null && method.StartsWith(";"))
                    {
                        return "\\\\" + method.Substring(1);
                    }
                    else
                    {
                        return method;
                    }
                }
            }
            public string Detail { get => detail; }
            public string State { get => state; }
            public string Time { get => stime; }
            /// <summary>
            /// Filled from the document's "executionErrors" key by CopyStoredStateAndTime.
            /// </summary>
            public string errorsAsString;
            public List<ScriptEntry> SubScriptEntries { get => subScriptEntries; }
            public bool IsExpanded { get => expanded; set => expanded = value; }
            /// <summary>
            /// True only once subScriptEntries has been assigned, which the constructor does for
            /// SubScript steps.
            /// </summary>
            public bool IsExpandable { get => subScriptEntries != null; }
            private bool selected;
            internal string when;
            /// <summary>
            /// Working step document. The constructor keeps the caller's instance and removes its
            /// when, _id, sequence, user and authToken keys.
            /// </summary>
            internal BsonDocument bson;
            /// <summary>
            /// JSON text of the document after those keys were removed; SetProject rebuilds bson
            /// from this text rather than from bson.
            /// </summary>
            internal string originalScript;
            internal string lastpersistedScript;
            internal string method;
            internal string detail;
            internal string state = "";
            internal string stime = "";
            internal Proxy.ARaw raw;
            internal int originalIndex;
            public List<ScriptEntry> subScriptEntries;
            private string dformat = "yyyy-MM-dd";
            internal BsonArray subScriptBson;
            private bool expanded;
            private string scriptFilename;
            public List<string> requiredFields;
            public List<string> requiredTables;
            public List<string> makesField;
            public string requiredReport;
            public List<string> makesReport;
            public List<string> makesTable;
            public string primaryFieldEx;
            /// <summary>
            /// -1 means no load position has been assigned, which makes CompareTo fall back to Id.
            /// </summary>
            internal int loadIndex = -1;

            /// <summary>
            /// Copies state, stime and executionErrors from each entry's own stored document, then
            /// recurses depth-first through nested sub scripts.
            /// </summary>
            public void CopyStoredStateAndTime()
            {
                state = bson.GetString("state");
                stime = bson.GetString("stime");
                errorsAsString = bson.GetString("executionErrors");

                if (subScriptEntries != null)
                {
                    foreach (ScriptEntry s in subScriptEntries)
                    {
                        s.CopyStoredStateAndTime();
                    }
                }
            }

            /// <summary>
            /// The tip key depends on the raw stored method: "description" for remark, "notes" for
            /// SubScript, "tooltip" otherwise. A ';'-prefixed remark therefore falls into the
            /// tooltip case. An empty result becomes null, so the row shows no tooltip.
            /// </summary>
            public string MyToolTipText
            {
                get
                {
                    string tip;
                    var details = bson.GetString("method");
                    if (details == "remark")
                    {
                        tip = bson.GetString("description");
                    }
                    else if (details == "SubScript")
                    {
                        tip = bson.GetString("notes");

                    }
                    else
                    {
                        tip = bson.GetString("tooltip");
                    }

                    // An IF step without a tooltip falls back to its condition. For example,
                    // condition "x>1" gives "IF x>1".
                    if(tip == "" && details == "IF")
                    {
                        tip = FormatIfTip(bson.GetString("condition"));
                    }

                    return tip == "" ? null : tip;
                }
            }

            /// <summary>
            /// Builds an entry from one stored step. The field it makes is read first, then display
            /// text is built, then bookkeeping keys are removed and the text snapshot is taken, in
            /// that order.
            /// </summary>
            public ScriptEntry(BsonDocument rowDoc)
            {
                primaryFieldEx = global::BCommon.BTools.BsonMakesField(rowDoc);

                this.bson = rowDoc;

                // Runs before "when" is removed so the date can still be read; calling SetDetail
                // again later leaves when unchanged.
                SetDetail();

                // Removing these keys changes rowDoc too, because bson and rowDoc are the same
                // document instance.
                this.bson.RemoveIfPresent("when");
                this.bson.RemoveIfPresent("_id");
                this.bson.RemoveIfPresent("sequence");

                this.bson.RemoveIfPresent("user");
                this.bson.RemoveIfPresent("authToken");

                // Taken after the removals, so the snapshot used by SetProject never contains
                // these keys.
                this.originalScript = rowDoc.ToString();

                // Children are parsed only after SetDetail has run, so the first SetDetail call
                // sees no subScriptBson and takes the SubScript branch. Later calls take the early
                // "Script" branch. A missing or non-array "entries" key throws here.
                if (rowDoc.GetString("method") == "SubScript")
                {
                    subScriptBson = rowDoc["entries"].AsBsonArray;
                    subScriptEntries = new List<ScriptEntry>();
                    current.Parse(subScriptBson, subScriptEntries);
                }
            }

            /// <summary>
            /// Uses the raw method, keeping any ';' prefix, e.g. ";Export:out.csv".
            /// </summary>
            public override string ToString()
            {
                return method + ":" + detail;
            }

            /// <summary>
            /// The string under key, or "" when it is missing or not a string.
            /// </summary>
            private static string GetStringOrBlank(BsonDocument doc, string key)
            {
                return doc.GetStringOrDefault(key, "");
            }

            /// <summary>
            /// The string under key, or def when it is missing or not a string.
            /// </summary>
            private static string GetStringOrDefault(BsonDocument doc, string key, string def)
            {
                return doc.GetStringOrDefault(key, def);
            }

            /// <summary>
            /// The tip of an IF step without a tooltip: its condition, or none when it has none.
            /// </summary>
            private static string FormatIfTip(string condition)
            {
                if (condition == null || condition == "") return "";
                return "IF " + condition;
            }

            /// <summary>
            /// Derives method and detail from the document. The ';' prefix is taken off, the bare
            /// name is mapped through a chain of per-method rules in which later matches overwrite
            /// earlier ones, and the prefix is put back at the end. A document without a "method"
            /// key leaves both unchanged.
            /// </summary>
            public void SetDetail()
            {
                string d = "";
                string methodPrefix = "";
                // The stored date is converted to UTC and formatted as year-month-day.
                if (bson.Contains("when")) { this.when = this.bson["when"].AsUniversalTime.ToString(dformat); }
                // For a sub script whose children are already parsed, detail ends as the
                // description and method keeps its earlier value.
                if (subScriptBson != null)
                {
                    d = "Script";
                    detail = scriptFilename;
                    detail = bson.GetString("description");
                    return;
                }
                if (bson.Contains("method"))
                {
                    method = bson["method"].AsString;
                    d = method;
                    string originalMethod = d;
                    // The bare name d is what the rules below compare against; methodPrefix puts
                    // the ';' back when method is set at the end.
                    if (d.StartsWith(";"))
                    {
                        methodPrefix = ";";
                        d = d.Substring(1);
                    }

                    // Takes saveAs, else saveModelAs, else asModel. When this is non-empty it
                    // replaces whatever detail the rules below build, except in the cases
                    // recomputed inside the try block.
                    var saveAs = bson.GetStringOrDefault("saveAs", bson.GetStringOrDefault("saveModelAs", bson.GetString("asModel")));
                    // For these steps the command text becomes the display name, so every later
                    // comparison is made against the command rather than the method.
                    if ((d == "PassThroughAPI" && bson.Contains("command")) || d == "ProcessTextCommand")
                    {
                        d = bson.GetString("command");
                    }

                    // Renamed so the Campaign Export rule below applies; the later Export rule no
                    // longer matches.
                    if (d == "Export" && bson.Contains("campaign"))
                    {
                        d = "Campaign Export";
                    }

                    string table = bson.GetString("table");
                    string field = bson.GetString("field");
                    string targetTable = bson.GetString("targetTable");

                    detail = "";

                    // An unparsed SubScript returns early with its description, which skips the
                    // saveAs, name and description overrides and the prefix restore.
                    if (d == "SubScript")
                    {
                        method = "";
                        detail = bson.GetString("description");
                        return;
                    }

                    if (d == "SetDefaultTemplate")
                    {
                        method = "";
                        detail = bson.GetString("table");
                    }

                    if (d == "CopyUpFromTemplate" || d == "CopyDownFromTemplate")
                    {
                        detail = bson.GetString("template") + "->" + bson.GetString("targetTable");
                    }

                    // Detail ends as saveModelAs, because the second MultiFieldStats rule below
                    // overwrites targetTable.
                    if (d == "MultiFieldStats") { 
                        method = "";
                        detail = bson.GetString("targetTable");
                    }

                    if(d == "Pool")
                    {
                        detail = bson.GetString("command");
                    }

                    // For example, variable "i" with from 1 and to 5 gives "i From 1 To 5".
                    if (d == "Repeat")
                    {
                        method = "";
                        detail = bson.GetString("variable")  + " From " + bson.GetAsInt("from").ToString() + " To " + bson.GetAsInt("to").ToString();
                    }

                    if (d == "MultiFieldStats")
                    {
                        detail = bson.GetString("saveModelAs");
                    }

                    if (d == "ExportModelIntoTable")
                    {
                        detail = bson.GetString("table");
                    }

                    if (d == "CreatePackage" || d == "Backup" || d == "Restore")
                    {
                        detail = bson.GetString("targetProject");
                    }

                    if (d == "ExtendIndexing")
                    {
                        detail = bson.GetString("field") + " (" + bson.GetString("type") + ")";
                    }
                    
                    // Matched case-insensitively. Detail is the description, or the raw condition
                    // when the description is empty.
                    if(d.ToUpper() == "STOPIF" || d.ToUpper() == "IF" || d.ToUpper() == "STOPIFN")
                    {
                        detail = bson.GetString("description");
                        if(detail == "")
                        {
                            detail = bson.GetString("condition");
                        }
                    }

                    // Renames a baked field step after its function. A string function with p1
                    // "REPLACE(A,B,C)" becomes "Replace" with detail p2(p3,p4), e.g. "name(a,b)".
                    // PyDiscreteProc becomes "Programmed Field". dmath with p1 "expression"
                    // becomes "Expression". String or geo functions with a p1 take p1 as the name,
                    // and any other function uses its own name. An empty function leaves
                    // "BuildBakedField".
                    if (d == "BuildBakedField")
                    {
                        string function = GetStringOrBlank(bson, "function");

                        if (function == "string" && GetStringOrBlank(bson, "p1") == "REPLACE(A,B,C)")
                        {
                            d = "Replace";
                            detail = GetStringOrBlank(bson, "p2") + "(" + GetStringOrBlank(bson, "p3") + "," + GetStringOrBlank(bson, "p4") + ")";
                        }
                        else
                        {
                            if (function == "PyDiscreteProc")
                            {
                                d = "Programmed Field";
                                detail = GetStringOrBlank(bson, "p2");
                            }
                            else
                            {
                                if (function != "")
                                {
                                    if (function == "dmath" && GetStringOrBlank(bson, "p1") == "expression")
                                    {
                                        d = "Expression";
                                    }
                                    else if (function == "string" && GetStringOrBlank(bson, "p1") != "")
                                    {
                                        d = GetStringOrBlank(bson, "p1");
                                    }
                                    else if (function == "geo" && GetStringOrBlank(bson, "p1") != "")
                                    {
                                        d = GetStringOrBlank(bson, "p1");
                                    }
                                    else
                                    {
                                        d = function;
                                    }
                                }
                            }
                        }
                    }

                    if (d == "BuildExpression")
                    {
                        d = "#DEPRECATED# BuildExpression";
                    }

                    // Only these four collection names get a label; any other collection keeps
                    // "AddToCollection".
                    if (d == "AddToCollection")
                    {
                        string c = bson.GetString("collection");

                        if (c == "REPORTS")
                        {
                            d = "Save Report";
                        }
                        else if (c == "CUSTOMREPORTS")
                        {
                            d = "Save Standardized Report";
                        }
                        else
                        if (c == "REPORTBOOKS")
                        {
                            d = "Save ReportBook Definition";
                        }
                        else
                        if (c == "CALCULATEDREPORTBOOKS")
                        {
                            d = "Save ReportBook Instance";
                        }
                    }

                    // For example, function "UPLOAD" with source "a.csv" shows "UPLOAD : a.csv";
                    // every other function shows its target.
                    if (d == "AWSUtil")
                    {
                        string function = GetStringOrBlank(bson, "function");
                        detail = function + " : " + (function == "UPLOAD" ? GetStringOrBlank(bson, "source") : GetStringOrBlank(bson, "target"));
                    }

                    if (d == "SetProjectGlobal" || d== "SetRealmGlobal")
                    {
                        // The value is read as a string, so non-string values are shown too, e.g.
                        // "rate=5".
                        detail = bson.GetString("key") + "=" + bson.GetAsString("value");
                    }

                    if (d == "IncrementProjectGlobal")
                    {
                        detail = bson.GetString("key");
                    }

                    if (d == "Export" )
                    {
                        detail = GetStringOrBlank(bson, "exportFilename");
                    }

                    if (d == "Campaign Export")
                    {
                        detail = GetStringOrBlank(bson, "exportFilename");
                    }

                    if(d == "ErrorIfAnyNull" || d == "ErrorIfAnyNullOrZero" || d == "ErrorIfDuplicate" || d== "ReplaceNullOrEmptyValues")
                    {
                        detail = field;
                    }

                    if (d == "LogDatasetCount")
                    {
                        detail = GetStringOrBlank(bson, "text");
                    }

                    if (d == "WriteProjectKey")
                    {
                        detail = GetStringOrBlank(bson, "key");
                    }

                    if (d == "WriteProjectKey" || d == "ReadProjectKey")
                    {
                        detail = GetStringOrBlank(bson, "key");
                    }

                    // Falls back from the description to the export template and then to the field
                    // list joined with commas. After the first field that pushes the text past 100
                    // characters, "..." is added and the loop stops, so the length can exceed 100
                    // by one field plus three.
                    if (d == "RequiredFields")
                    {
                        detail = bson.GetString("description");

                        if (detail == "")
                        {
                            var exportTemplate = bson.GetStringOrDefault("exportTemplate", null);
                            if (exportTemplate == null)
                            {
                                var fields = bson.BsonStringArrayToList("fields");
                                detail = "";
                                string sep = "";
                                foreach (var f in fields)
                                {
                                    detail += sep + f;
                                    sep = ",";

                                    if (detail.Length > 100)
                                    {
                                        detail += "...";
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                detail = exportTemplate;
                            }
                        }
                    }

                    // A string "name" key replaces every detail built above. It is prefixed with
                    // table, or with targetTable when table is empty; table "cust" and name "age"
                    // give "cust.age".
                    if (bson.Contains("name") && bson["name"].IsString)
                    {
                        detail = bson["name"].AsString;

                        if (table == "")
                        {
                            table = GetStringOrBlank(bson, "targetTable");
                        }

                        if (table != "")
                        {
                            detail = table + "." + detail;
                        }
                        
                    }
                    else if (bson.Contains("filename") && bson["filename"].IsString)
                    {
                        detail = bson["filename"].AsString;
                    }

                    // Remarks show their text and get an empty display name, so method ends as ""
                    // for a plain remark and ";" for a ';'-prefixed one.
                    if (d == "remark")
                    {
                        detail = bson.GetString("text");
                        d = "";
                    }

                    if (d == "LogWrite")
                    {
                        // Tabs, line breaks and other characters below a space are dropped so the
                        // text fits on one grid line.
                        detail = RemoveControls(bson.GetString("text"));
                    }

                    // The join and key-table rules only fill a detail that is still empty at this
                    // point.
                    if (detail == "")
                    {
                        if (d == "AddJoin" || d == "UpdateJoin" || d== "CopySourceJoin")
                        {
                            detail = GetStringOrBlank(bson, "primaryTable") + "->" + GetStringOrBlank(bson, "foreignTable");
                        }
                    }

                    if (detail == "" && d == "AddJoinLayer")
                    {
                        detail = GetStringOrBlank(bson, "primaryTable") + "->" + GetStringOrBlank(bson, "foreignTable");
                    }
                    if (detail == "" && d == "AddMMJoin")
                    {
                        detail = GetStringOrBlank(bson, "first") + "->" + GetStringOrBlank(bson, "second");
                    }
                    if (detail == "" && d == "CreateKeyTable")
                            {
                        detail = GetStringOrBlank(bson, "targetTable");
                    }

                    if (d == "GenProfile")
                    {
                        if (bson.Contains("exportFilename"))
                            detail = "export: " + bson["exportFilename"].AsString;
                        else
                            detail = GetStringOrDefault(bson, "description", "Profile");
                    }

                    if (d=="IProfile" )
                    {
                        detail = "Index Profile";
                    }

                    if (d == "RDBLoader" || d == "RDBImporter" || d == "RDBImporterEx" || d == "TransposeView")
                    {
                        detail = GetStringOrBlank(bson, "table");
                    }

                    if (d == "GitRetrieve")
                    {
                        detail = GetStringOrBlank(bson, "destination");
                    }

                    // Table-based steps show their "table" value, which overrides a name or
                    // filename set above.
                    if (d == "CreateTableFromFile" || d == "UpdateTableFromFile" || d == "ExportIntoTable" || d == "ExportDataTableModelIntoTable" || d == "ExportIntoTableEx" || d == "LoadTableFromFile" || d == "ExportGenProfileIntoTable" || d == "CreateTableFromWorkbook" || d == "CreateTableFromWorkbooks" || d == "DetachTable" || d == "CreateSegmentModel" || d == "SortTable")
                    {
                        detail = GetStringOrBlank(bson, "table");
                    }

                    if (d == "ExportIntoTables")
                    {
                        detail = GetStringOrBlank(bson, "dataSetCollection");
                    }

                    // For example, table "t", name "f" and toDataType "int" give "t.f : int".
                    if (d == "CastField")
                    {
                        detail = GetStringOrBlank(bson, "table") + "." + GetStringOrBlank(bson, "name") + " : " + GetStringOrBlank(bson, "toDataType");
                    }

                    if(d == "CopySourceTable")
                    {
                        detail = GetStringOrBlank(bson, "table") + "->" + GetStringOrBlank(bson, "targetName");
                    }

                    if(d=="CreateAuditTable")
                    {
                        detail = GetStringOrBlank(bson, "outputTable");
                    }

                    if (d == "CreateTimeSeriesTable")
                    {
                        detail = GetStringOrBlank(bson, "targetTable");
                    }

                    if (d == "CompressVariableFile")
                    {
                        detail = table + "." + field;
                    }

                    if (d == "RenameField")
                    {
                        detail = table + "." +  GetStringOrBlank(bson, "name") + " -> " +   GetStringOrBlank(bson, "newname");
                    }

                    if (d == "CreateAudiencesFromWorkbook")
                    {
                        detail = bson.GetString("exportAsTable");
                    }

                    // A non-empty string description takes priority over the rules above, except
                    // for collection saves and remarks. originalMethod keeps the ';', so ";remark"
                    // has to be excluded by name.
                    if (!originalMethod.Contains("AddToCollection") && originalMethod != "remark" && bson.Contains("description") && bson["description"].IsString && (bson["description"].AsString != "") && originalMethod != ";remark")
                    {
                        detail = bson["description"].AsString;
                    }

                    if (saveAs != "")
                    {
                        detail = saveAs;
                    }

                    // Restores the ';' prefix taken off earlier.
                    method = methodPrefix + d;
                    // Runs after the description and saveAs overrides, so for GenProfile, Stats,
                    // CountDataSet and View the detail built here replaces them. Any exception is
                    // swallowed and leaves detail as far as it had been built.
                    try
                    {
                        if (d == "GenProfile")
                        {
                            detail = GetStringOrBlank(bson, "description");
                            // Builds a summary from the document. Fields whose first name is
                            // "cust.age", two fields, a pivot, three measures, countAtTable "t"
                            // and a dataSet give "cust 2 Dimension Crosstabbed3 Measure Resolve:t
                            // Filtered".
                            if (detail == "")
                            {
                                if (bson.Contains("fields"))
                                {
                                    detail += bson["fields"].AsBsonArray[0].AsBsonDocument["name"].AsString.Split(".")[0] + " ";
                                    detail += bson["fields"].AsBsonArray.Count.ToString() + " Dimension";
                                }
                                if (bson.Contains("pivot"))
                                {
                                    detail += " Crosstabbed";
                                }

                                if (bson.Contains("measures"))
                                { detail += bson["measures"].AsBsonArray.Count.ToString() + " Measure"; }

                                if (bson.Contains("countAtTable"))
                                {
                                    detail += " Resolve:" + bson["countAtTable"].AsString;
                                }

                                detail += bson.Contains("dataSet") ? " Filtered" : "";
                            }
                        }
                        else if (d == "Stats")
                        {
                            // Throws when "field" is missing; the catch then keeps the detail from
                            // the rules above.
                            detail = bson["field"].AsString + (bson.Contains("dataSet") ? " Filtered" : "");

                        }
                        else if (d == "CountDataSet" || d == "View")
                        {
                            detail = TargetSet.GetDetail(bson["dataSet"].AsBsonDocument);
                        }
                    }
                    catch
                    {

                    }
                }
            }

            /// <summary>
            /// Keeps only characters at or above U+0020, e.g. "a\r\nb" becomes "ab". A null
            /// argument throws.
            /// </summary>
            private string RemoveControls(string v)
            {
                string result = "";
                var c = v;

                for (int i = 0; i < c.Length; i++)
                {
                    var cc = c[i];
                    if(cc>=' ')
                    {
                        result += cc;
                    }
                }

                return result;

            }

            /// <summary>
            /// Points the step at another project. bson is rebuilt from originalScript, so changes
            /// made to bson without updating originalScript are discarded. The snapshot is
            /// rewritten at the end, so later calls start from the updated text.
            /// </summary>
            internal void SetProject(string project)
            {
                var c = originalScript;
                bson = BMongoTools.Serialize(c);

                // Removing before setting places "project" at the end of the document rather than
                // at its old position.
                if (bson.Contains("project"))
                    bson.Remove("project");
                bson["project"] = project;

                // Read from the raw document, so a ';'-prefixed OpenProject or ExecuteScript
                // matches neither rule below.
                var method = bson.GetStringOrDefault("method", "");
                if(new string[] { "OpenProject", "DropProject", "CreateProject", "CreateOrOpenProject" }.Contains(method))
                {
                    if (bson.Contains("name"))
                        bson.Remove("name");
                    bson["name"] = project;
                }

                // For a nested script, targetProject is only added when absent. Each inner step's
                // project is only replaced where the step already has one. Failures in this part
                // are swallowed, leaving the project and name changes above in place.
                if(method == "ExecuteScript")
                {
                    try
                    {
                        if (!bson.Contains("targetProject"))
                            bson["targetProject"] = project;

                        var script = bson.GetArrayOrEmpty("script");

                        foreach (BsonDocument d in script)
                        {
                            d.ReplaceIfPresent("project", project);
                        }
                    }
                    catch
                    {
                    }
                }

                this.originalScript = bson.ToString();
            }

            /// <summary>
            /// Puts the entry back to its before-run look: state "Not Started", no time, no raw
            /// result.
            /// </summary>
            internal void Reset()
            {
                this.state = "Not Started";
                this.stime = "";
                this.raw = null;
            }

            /// <summary>
            /// The receiving entry's loadIndex chooses the key, so mixing entries with and without
            /// a load position compares Ids on one side and load positions on the other. An
            /// argument that is not a ScriptEntry throws on the cast.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (loadIndex == -1)
                {
                    return this.Id.CompareTo(((ScriptEntry)obj).Id);
                }
                else
                {
                    return this.loadIndex.CompareTo(((ScriptEntry)obj).loadIndex);
                }
            }
        }


        private static DispatcherTimer dispatcherTimer = new DispatcherTimer();
        private static bool dispatcherTimerSetUp = false;

        private class DynamicVariable
        {
            public string Name;
            public BsonValue Value;
        }

        /// <summary>
        /// Named values kept in insertion order with unique names; adding an existing name replaces
        /// its value in place.
        /// </summary>
        private class DynamicVariables
        {
            private List<DynamicVariable> items = new List<DynamicVariable>();

            public void Clear()
            {
                items.Clear();
            }

            public void Add(string name, BsonValue value)
            {
                foreach (var d in items)
                {
                    if (d.Name == name)
                    {
                        d.Value = value;
                        return;
                    }
                }

                items.Add(new DynamicVariable() { Name = name, Value = value });
            }

            /// <summary>
            /// Each item of the request's "assign" array must be a one-element document mapping a
            /// response field to a variable name. For example, request assign [{"count":"$n"}] with
            /// response {count: 42} stores $n = 42. Items with other element counts, and fields
            /// missing from the response, are ignored. Array items that are not documents fail the
            /// cast in the foreach.
            /// </summary>
            public void GatherFrom(BsonDocument request, BsonDocument response)
            {
                if (request != null && response != null)
                {
                    if (request.Contains("assign"))
                    { 
                        if(request["assign"].IsBsonArray)
                        {
                            foreach(BsonDocument d in request["assign"].AsBsonArray)
                            {
                                if(d.ElementCount == 1)
                                {
                                    string field = d.ElementAt(0).Name;
                                    // The variable name is the element value's text form, so a
                                    // string value gives its plain text.
                                    string variable = d.ElementAt(0).Value.ToString();
                                    if(response.Contains(field))
                                    {
                                        Add(variable, response[field]);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns null when no variable has that name.
            /// </summary>
            public BsonValue Get(string name)
            {
                foreach (var d in items)
                {
                    if (d.Name == name)
                    {
                        return d.Value;
                    }
                }

                return null;
            }

            /// <summary>
            /// Replaces top-level elements whose value is exactly a variable's name with that
            /// variable's value, e.g. {limit:"$n"} with $n = 42 becomes {limit:42}. Nested values
            /// are not touched.
            /// </summary>
            internal void Process(ref BsonDocument cpybson)
            {
                try
                {
                    BsonDocument replacements = new BsonDocument();

                    if (cpybson != null && items.Count != 0)
                    {
                        string s = cpybson.ToString();

                        foreach (var d in items)
                        {
                            // A quick text search skips variables that appear nowhere in the
                            // document before its elements are scanned.
                            if (s.IndexOf(d.Name) != -1)
                            {
                                foreach (var e in cpybson.Elements)
                                {
                                    // The string is converted to a BsonString and compared by
                                    // value, so only an element holding exactly the variable name
                                    // matches. Only the first such element per variable is taken.
                                    if (e.Value == d.Name)
                                    {
                                        replacements[e.Name] = d.Value;
                                        break;
                                    }
                                }
                            }
                        }

                        // Replacements are collected first and applied after the scan, so the
                        // document is not changed while its elements are being enumerated. An
                        // exception before this loop leaves the document unchanged. When two
                        // variables hit the same element, the later one wins.
                        foreach (var d in replacements)
                        {
                            cpybson[d.Name] = d.Value;
                        }
                    }
                }
                catch
                {
                }
            }
        }




        /// <summary>
        /// Background for rows drawn while ColorizeRow runs in folded mode.
        /// </summary>
        private static SolidColorBrush veryLightGray = new SolidColorBrush(Color.FromRgb(250, 250, 250));
        #endregion
        private class DropFieldDoc
        {
            public RField field;
            public BsonDocument doc;
        }

        public class Variable
        {
            public string key;
            public string type;
            public object value;

            /// <summary>
            /// Exact, case-sensitive match on the type text.
            /// </summary>
            internal bool IsDataSet()
            {
                return type == "dataset";
            }
            public BsonDocument dataset = new BsonDocument();
            /// <summary>
            /// Linear search by key; false for a null list or a null key.
            /// </summary>
            public static bool ContainsKey(List<Variable> list, string key)
            {
                if (list != null && key != null)
                {
                    foreach (var v in list)
                    {
                        if (v.key == key)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        public class LastPulls
        {
            public int pulledVersion;
            public string realm = "";
            public string scriptName = "";
        }

        /// <summary>
        /// Stays null until LoadAllHistory reads the file; while null the history menu is disabled
        /// and SaveAllHistory writes an empty array.
        /// </summary>
        public static BsonArray allHistory = null;
        static List<ScriptHistory> historyWindows = new List<ScriptHistory>();

        /// <summary>
        /// Registers a history window once; adding the same window again has no effect.
        /// </summary>
        internal static void AddExecutionHistoryWindow(ScriptHistory history)
        {
            if (!historyWindows.Contains(history)) historyWindows.Add(history);
        }

        internal static void RemoveExecutionHistoryWindow(ScriptHistory history)
        {
            historyWindows.Remove(history);
        }

        static string HistoryFile()
        {
            // The file name is appended directly to the home folder text, with no separator added
            // here.
            return global::BCommon.BTools.GetHomeFolder() + "melvavex.history.json";
        }

        /// <summary>
        /// The runs kept from earlier sessions; none when the file is missing or unreadable.
        /// </summary>
        internal static void LoadAllHistory()
        {
            // When the file is missing or cannot be read or parsed, allHistory keeps whatever
            // value it already had.
            try
            {
                if (System.IO.File.Exists(HistoryFile()))
                    allHistory = BMongoTools.SerializeArray(System.IO.File.ReadAllText(HistoryFile()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the whole array as JSON text, replacing the file; write failures are swallowed.
        /// </summary>
        static void SaveAllHistory()
        {
            try
            {
                System.IO.File.WriteAllText(HistoryFile(), (allHistory ?? new BsonArray()).ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// One item per kept run, newest first; the item's Tag is the run's id. With
        /// showProject the header names the run's project too.
        /// </summary>
        internal static void UpdateExecutionHistoryMenu(MenuItem menu, bool showProject, RoutedEventHandler click)
        {
            // The menu is rebuilt from scratch in the array's order, skipping items that are not
            // documents. A missing project, when or id shows as empty text.
            menu.Items.Clear();
            if (allHistory != null)
            {
                foreach (BsonValue v in allHistory)
                {
                    if (!v.IsBsonDocument) continue;
                    BsonDocument doc = v.AsBsonDocument;
                    string header = (showProject ? doc.GetStringOrDefault("project", "") + " " : "") + doc.GetStringOrDefault("when", "");
                    menu.Items.Add(MelvaVex.BCommon.MenuHelper.CreateMenu(header, click, doc.GetStringOrDefault("id", "")));
                }
            }
            // Disabled when nothing was added, which covers both a null history and one with no
            // usable items.
            menu.IsEnabled = menu.Items.Count > 0;
        }

        /// <summary>
        /// Colours a step's row: failed red, complete green, remarks magenta, sub scripts slate
        /// blue, disabled steps teal; steps in a folded view sit on a light background.
        /// </summary>
        internal static void ColorizeRow(Telerik.Windows.Controls.RadGridView grid, object sender, Telerik.Windows.Controls.GridView.RowLoadedEventArgs e, bool foldedMode)
        {
            // Checks run in priority order: state first, so a failed step is red even when it is
            // ';'-prefixed or a sub script. Next come the ';' prefix, then sub scripts, then
            // remarks. It tests the raw method field rather than Method.
            ScriptEntry entry = e.DataElement as ScriptEntry;
            if (entry == null || e.Row == null) return;
            Brush brush = black;
            if (entry.state == "Failed" || (entry.state != null && entry.state.StartsWith("Bad")))
                brush = red;
            else if (entry.state == "Complete" || entry.state == "Passed")
                brush = darkgreen;
            else if (entry.method != null && entry.method.StartsWith(";"))
                brush = darkOrange;
            else if (entry.subScriptEntries != null)
                brush = darkSlateBlue;
            else if (entry.method == "" || entry.method == "remark")
                brush = darkmagenta;
            // Every loaded row gets a foreground, black by default, so no row keeps a colour from
            // an earlier load.
            e.Row.Foreground = brush;
            if (foldedMode) e.Row.Background = veryLightGray;
        }
    }
}
