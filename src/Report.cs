/*
 * Holds one saved report definition, plus a static, process-wide list of the reports loaded from
 * the server. Reports are built from the server's BSON documents, written back with Serialize, and
 * added or updated through API calls. Opening a report maps its type string, directly or through
 * GetTranslatedType, to a specific control. OpenReportInWindowOrTab shows that control in a window
 * or tab, while GetReportAsContrl returns it unshown. Every list-filling method resets reports
 * before reading, so only the latest load is kept, and in debug mode HasViableAPI checks whether a
 * definition carries a serialized API.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MongoDB.Bson;

using MelvaVex.Proxy;
using System.Linq;
using MelvaVex.BCommon;
using BCommon;
using DJServer.BCommon;
using System.Windows.Data;

using System.Threading.Tasks;
using System.Threading;
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace MelvaVex
{
    public class Report
    {
        /// <summary>
        /// Shared by every window. LoadReports empties this same instance in place, while Clear
        /// swaps in a new list, so code holding the old reference keeps the old contents after
        /// Clear.
        /// </summary>
        public static List<Report> reports = new List<Report>();

        /// <summary>
        /// OpenReportInWindowOrTab hands this entry's model to a DJSpreadsheet when both the entry
        /// and its model are non-null.
        /// </summary>
        internal MainWindow.ModelEntry lastModel;
        /// <summary>
        /// Refreshed from UISystem.GetWorkbookModel, by report name, each time the report is
        /// opened.
        /// </summary>
        public DataTableModel fixedModel;

        public string name = "";
        public string description = "";
        public string user = "";
        /// <summary>
        /// Definition body; stays an empty document when the source has neither "def" nor
        /// "definition".
        /// </summary>
        public BsonDocument def = new BsonDocument();
        public string type = "";
        public List<string> tags = new List<string>();
        public List<string> users = new List<string>();
        public List<string> groups = new List<string>();
        public bool isPublished = true;
        public int flags = 0;
        public string package = null;

        /// <summary>
        /// Reads "name" and "type" with the indexer, so a document missing either one throws and no
        /// report is built. The loaders below swallow that exception and stop adding at the first
        /// bad entry.
        /// </summary>
        public Report(BsonDocument breport)
        {
            name = breport["name"].AsString;
            description = breport.GetString("description");
            user = breport.GetString("user");
            type = breport["type"].AsString;

            //definition can be B89 format or ENV2 format (for flows)
            if (breport.Contains("def"))
            {
                def = breport["def"].AsBsonDocument;
            }
            else if (breport.Contains("definition"))
            {
                def = breport["definition"].AsBsonDocument;
            }


            tags = breport.BsonStringArrayToList("tags");
            users = breport.BsonStringArrayToList("users");
            groups = breport.BsonStringArrayToList("groups");

            flags = breport.GetIntegerOrDefault("flags");
            package = breport.GetString("package");
        }

        /// <summary>
        /// Writes the definition under "def" whichever key it was read from. Flags, package and
        /// isPublished are left out, so they do not survive a round trip through this method and
        /// the BSON constructor. Null name and description become empty strings; user and type are
        /// written as they are.
        /// </summary>
        public BsonDocument Serialize()
        {
            BsonDocument breport = new BsonDocument();
            breport["name"] = name ?? "";
            breport["description"] = description ?? "";
            breport["user"] = user;
            breport["type"] = type;
            breport["def"] = def;
            breport["tags"] = tags.ArrayToBSonArray();
            breport["users"] = users.ArrayToBSonArray();
            breport["groups"] = groups.ArrayToBSonArray();
            return breport;
        }

        /// <summary>
        /// Builds a report in memory only, with an empty definition and type; a null description
        /// becomes an empty string.
        /// </summary>
        public Report(string _n, string _d)
        {
            name = _n;
            description = _d == null ? "" : _d;
        }

        public override string ToString()
        {
            return name;
        }

        public static void Clear()
        {
            reports = new List<Report>();
        }

        /// <summary>
        /// Fills the list box with the Report objects themselves, so ToString supplies the shown
        /// text, which is the report name.
        /// </summary>
        public static void RedrawList(ListBox lstbox)
        {
            lstbox.Items.Clear();

            foreach (Report r in reports)
            {
                lstbox.Items.Add(r);
            }
        }

        public static void RedrawList(DataGrid datagrid)
        {
            // ItemsSource is cleared first because WPF refuses Items.Clear while an ItemsSource is
            // bound.
            datagrid.ItemsSource = null;
            datagrid.Items.Clear();

            // A fresh table is built each time, with name, user and type (under the column
            // "window"). The grid therefore shows plain table rows, not Report objects.
            System.Data.DataTable rdt = new System.Data.DataTable();
            rdt.Columns.Add("name");
            rdt.Columns.Add("user");
            rdt.Columns.Add("window");

            int n = reports.Count();
            for (int i = 0; i < n; i++)
            {
                Report r = reports[i];
                rdt.Rows.Add(reports[i].name, reports[i].user, reports[i].type);
            }

            datagrid.ItemsSource = new ListCollectionView(rdt.DefaultView);
        }

        /// <summary>
        /// Asynchronous load: reports is emptied at once and refilled in the callback. A failed
        /// call leaves it empty. An exception while parsing stops the loop, keeps the reports read
        /// so far and skips the redraw, so the list box keeps its earlier items.
        /// </summary>
        public static void LoadReports(ListBox lstReports)
        {
            reports.Clear();
            API.LoadReports((_call) => {
                ALoadReports call = (ALoadReports)_call;
                if (call.Succeeded())
                {
                    BsonArray myreports = call.loadedReports;
                    try
                    {
                        for (int i = 0; i < myreports.Count; i++)
                        {
                            Report R = new Report(myreports[i].AsBsonDocument);
                            reports.Add(R);
                        }
                        RedrawList(lstReports);
                    }
                    catch
                    {

                    }
                }
                return;
            });
        }

        /// <summary>
        /// Blocking variant with no UI, where the call returns the filled ALoadReports directly. A
        /// failed call leaves reports empty, and a bad entry stops parsing with the earlier entries
        /// kept.
        /// </summary>
        public static void GetReports()
        {
            Clear();
            ALoadReports call = API.LoadReports();
            if (call.Succeeded())
            {
                BsonArray myreports = call.loadedReports;
                try
                {
                    for (int i = 0; i < myreports.Count; i++)
                    {
                        Report R = new Report(myreports[i].AsBsonDocument);
                        reports.Add(R);
                    }
                }
                catch
                {

                }
                return;
            }
        }

        /// <summary>
        /// Same flow as the list-box overload, ending in the table redraw for a data grid.
        /// </summary>
        public static void LoadReports(DataGrid dgdReports)
        {
            reports.Clear();
            API.LoadReports((_call) => {
                ALoadReports call = (ALoadReports)_call;
                if (call.Succeeded())
                {
                    BsonArray myreports = call.loadedReports;
                    try
                    {
                        for (int i = 0; i < myreports.Count; i++)
                        {
                            Report R = new Report(myreports[i].AsBsonDocument);
                            reports.Add(R);
                        }
                        RedrawList(dgdReports);
                    }
                    catch
                    {

                    }
                }
                return;
            });
        }

        /// <summary>
        /// The local list grows only after API.AddReport succeeds. On failure the list is untouched
        /// and err holds whatever the API call left in it.
        /// </summary>
        internal static bool Add(Report report, ref string err)
        {
            if (API.AddReport(report, ref err))
            {
                reports.Add(report);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the server copy is changed; reports is not touched.
        /// </summary>
        internal static bool Update(Report report, ref string err)
        {
            if (API.UpdateReport(report, ref err))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// On success the report is not added to the local list.
        /// </summary>
        internal static bool AddSystemReport(Report report, ref string err)
        {
            if (API.AddSystemReport(report, ref err))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the second dot-separated segment of type. Several profile names map to one control,
        /// e.g. "X.ProfileEx" gives "MelvaVex.FProfileControl". A type with no dot throws and falls
        /// back to type unchanged.
        /// </summary>
        internal string GetTranslatedType()
        {
            try
            {
                string[] typeInfo = type.Split(".");
                switch (typeInfo[1])
                {
                    case "FProfileEx":
                    case "ProfileEx2":
                    case "FProfileEx2":
                    case "FProfileEx3":
                    case "ProfileEx":
                        return "MelvaVex.FProfileControl";

                    case "MFProfile":
                        return "MelvaVex.MFProfileControl";

                    case "IProfile":
                        return "MelvaVex.IProfileControl";

                    default:
                        // Any other segment gets the namespace as a prefix, e.g. "X.Venn" gives
                        // "MelvaVex.Venn". A type already in that form, such as
                        // "MelvaVex.FProfileControl", maps to itself.
                        return "MelvaVex." + typeInfo[1];
                }
            }
            catch
            {

            }
            return type;
        }

        /// <summary>
        /// Outside explorer debug mode every report passes. In debug mode the raw type, not the
        /// translated one, picks the rule. Unlisted types fail, and a missing "entries" or
        /// "reports" array throws and also fails.
        /// </summary>
        internal bool HasViableAPI()
        {
            if (!UISystem.explorerDebugMode) return true;
            try
            {
                switch (type)
                {
                    case "MelvaVex.FProfileControl":
                    case "MelvaVex.FAnalyzeControl":
                    case "MelvaVex.IProfileControl":
                    case "MelvaVex.MFProfileControl":
                    case "MelvaVex.FMultiFieldStats":
                    case "MelvaVex.FunnelFormControlEx":
                    case "MelvaVex.PanelValueForm":
                    case "MelvaVex.FMultiProfile":

                        // Single-report types need "serializedAPI" directly in their own
                        // definition.
                        if (!def.Contains("serializedAPI")) return false;

                        break;

                    case "MelvaVex.DashBoardExControl":
                    case "MelvaVex.DashBoardTilesControl":

                        // A dashboard passes only if every entry's embedded report definition has
                        // "serializedAPI"; an empty entries array passes.
                        foreach (BsonDocument entry in def["entries"].AsBsonArray)
                        {
                            BsonDocument breport = entry["report"].AsBsonDocument;
                            if (!breport["def"].AsBsonDocument.Contains("serializedAPI")) return false;
                        }

                        break;

                    case "MelvaVex.ConnectedReportControl":
                    case "MelvaVex.FlowReport":

                        // Flow-style reports check only the entries that are documents carrying a
                        // "def"; other entries are skipped rather than failing.
                        BsonArray entries = def["reports"].AsBsonArray;
                        for (int i = 0; i < entries.Count; i++)
                        {
                            if (entries[i].IsBsonDocument)
                            {
                                if (entries[i].AsBsonDocument.Contains("def"))
                                {
                                    if (!entries[i].AsBsonDocument["def"].AsBsonDocument.Contains("serializedAPI"))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }

                        break;
                    default: return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only FProfileControl reports yield a call, produced by a control that is built and
        /// loaded without being shown. Every other type, or a null report, gives null.
        /// </summary>
        internal static BsonDocument GetAPICall(Report report)
        {
            BsonDocument api = null;
            if (report != null)
            {
                switch (report.type)
                {

                    case "MelvaVex.FProfileControl":
                        FProfileControl fpc = new FProfileControl(report);
                        fpc.ReportLoaded(false);
                        api = fpc.GetAPICall();
                        break;
                }
            }
            return api;
        }

        /// <summary>
        /// Returns true as soon as the open is scheduled, before any control exists, so true does
        /// not mean the report opened. The work runs after a 500 ms pause on a background task and
        /// is then marshalled to the main window's dispatcher, where every control is created. The
        /// wait cursor set here is cleared in the finally block there, including when an exception
        /// is swallowed.
        /// </summary>
        public static bool OpenReportInWindowOrTable(Report report, object editInPlaceParent = null, DashBoardExControl.FormStyling style = null, int indexInParent = 0)
        {
            if (report == null) return false;
            Mouse.OverrideCursor = Cursors.Wait;

            report.fixedModel = UISystem.GetWorkbookModel(report.name);

            // Captured now, so the deferred lambda uses the name as it was when the open was
            // requested.
            string reportName = report.name;
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(500);

                MainWindow.main.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Raw-type checks come first, and the translated type is computed only for
                        // the rest. A PanelValueForm opens as its own centred window, and only
                        // when there is no edit-in-place parent; with a parent, nothing is shown.
                        if (report.type == "MelvaVex.PanelValueForm")
                        {
                            PanelValueForm pvf;
                            if (editInPlaceParent == null)
                            {
                                pvf = new PanelValueForm(report, true);
                                MainWindow.Adopt(pvf);
                                pvf.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                                pvf.Show();
                            }
                            return;
                        }

                        if (report.type == "MelvaVex.DataAuditControl")
                        {
                            // The data audit view is built without the report and populated on its
                            // own.
                            DataAuditControl dac = new DataAuditControl();
                            dac.Populate(false);
                            MainWindow.OpenWindowOrTab(reportName, dac, false, editInPlaceParent);
                            return;
                        }

                        if (report.type == "MelvaVex.DJSpreadsheet")
                        {

                            DJSpreadsheet dac = new DJSpreadsheet(report);
                            MainWindow.OpenWindowOrTab(reportName, dac, false, editInPlaceParent);

                            // The model is passed only after OpenWindowOrTab has placed the
                            // control, together with the report's serialized form.
                            if (report.lastModel!=null && report.lastModel.model!=null)
                            {
                                ((IEmbeddedDisplayControl)dac).SetModel(report.lastModel.model, report.Serialize());
                            }
                            return;
                        }

                        if (report.type == "MelvaVex.Scratch3Control")
                        {
                            Scratch3Control s3 = new Scratch3Control();
                            MainWindow.OpenWindowOrTab(reportName, s3, false, editInPlaceParent);
                            // Scratch3Control receives the report only after it has been placed.
                            s3.InitializeWith(report);
                            return;
                        }

                        // From here the translated type chooses the control, so names such as
                        // "X.ProfileEx" reach the FProfileControl branch.
                        string ptype = report.GetTranslatedType();
                        if (ptype == "MelvaVex.DashBoardWindowEx" || ptype == "MelvaVex.DashBoardExControl" || ptype == "MelvaVex.DashBoardWindowExContrl")
                        {
                            DashBoardExControl w = new DashBoardExControl(report);
                            MainWindow.OpenWindowOrTab(reportName, w, false, editInPlaceParent);
                            return;
                        }

                        if (ptype == "MelvaVex.FMultiProfile")
                        {
                            FMultiProfile FMP = new FMultiProfile(report);
                            MainWindow.OpenWindowOrTab(reportName, FMP, false, editInPlaceParent);
                            FMP.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.EmbeddedTextControl")
                        {
                            EmbeddedTextControl ETC = new EmbeddedTextControl(report);
                            // Only this branch titles the tab with fixed text instead of the
                            // report name.
                            MainWindow.OpenWindowOrTab("Text Box", ETC, false, editInPlaceParent);
                            ETC.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.FMultiFieldStats")
                        {
                            FMultiFieldStats FMFQ = new FMultiFieldStats(report);
                            MainWindow.OpenWindowOrTab(reportName, FMFQ, false, editInPlaceParent);
                            FMFQ.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.DashBoardTilesControl")
                        {
                            DashBoardTilesControl DB = new DashBoardTilesControl(report);
                            MainWindow.OpenWindowOrTab(reportName, DB, false, editInPlaceParent);
                            return;
                        }

                        if (ptype == "MelvaVex.RecordFormatter")
                        {
                            RecordFormatter RF = new RecordFormatter(report);
                            MainWindow.OpenWindowOrTab(reportName, RF, false, editInPlaceParent);
                            return;
                        }

                        if (ptype == "MelvaVex.RecordFormatterFunnel")
                        {
                            RecordFormatterFunnel RF = new RecordFormatterFunnel(report);
                            MainWindow.OpenWindowOrTab(reportName, RF, false, editInPlaceParent);
                            return;
                        }
                        if (ptype == "MelvaVex.DynamicReportFormControl")
                        {
                            DynamicReportFormControl DRF = new DynamicReportFormControl(report);
                            MainWindow.OpenWindowOrTab(reportName, DRF, false, editInPlaceParent);
                            return;
                        }

                        // Both funnel type names open a FunnelFormControlEx.
                        if (ptype == "MelvaVex.FunnelFormControl")
                        {
                            FunnelFormControlEx FFC = new FunnelFormControlEx(report);
                            MainWindow.OpenWindowOrTab(reportName, FFC, false, editInPlaceParent);
                            FFC.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.FunnelFormControlEx")
                        {
                            FunnelFormControlEx FFC = new FunnelFormControlEx(report);
                            MainWindow.OpenWindowOrTab(reportName, FFC, false, editInPlaceParent);
                            FFC.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.OverlapFormControlEx")
                        {
                            OverlapFormControlEx OFF = new OverlapFormControlEx(report);
                            MainWindow.OpenWindowOrTab(reportName, OFF, false, editInPlaceParent);
                            OFF.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.AnalyseSegmentsFormControl")
                        {
                            AnalyseSegmentsFormControl FFC = new AnalyseSegmentsFormControl(report);
                            MainWindow.OpenWindowOrTab(reportName, FFC, false, editInPlaceParent);
                            FFC.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.ConnectedReportControl")
                        {
                            ConnectedReportControl CRC = new ConnectedReportControl(report);
                            MainWindow.OpenWindowOrTab(reportName, CRC, false, editInPlaceParent);
                            return;
                        }

                        if (ptype == "MelvaVex.FlowReport")
                        {
                            FlowReport FR = new FlowReport(report);
                            MainWindow.OpenWindowOrTab(reportName, FR, false, editInPlaceParent);
                            return;
                        }

                        if (ptype == "MelvaVex.FProfileEx3" || ptype == "MelvaVex.FProfileControl")
                        {
                            FProfileControl FPc = new FProfileControl(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            FPc.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.QueryMatrix")
                        {
                            QueryMatrix FPc = new QueryMatrix(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            FPc.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.CombinedProfile")
                        {
                            CombinedProfile FPc = new CombinedProfile(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            FPc.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.FAnalyzeControl")
                        {
                            FAnalyzeControl FPc = new FAnalyzeControl(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            FPc.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.IProfileControl")
                        {
                            IProfileControl IPc = new IProfileControl(report);
                            MainWindow.OpenWindowOrTab(reportName, IPc, false, editInPlaceParent);
                            IPc.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.MFProfile" || ptype == "MelvaVex.MFProfileControl")
                        {
                            MFProfileControl MFPc = new MFProfileControl(report);
                            MainWindow.OpenWindowOrTab(reportName, MFPc, false, editInPlaceParent);
                            MFPc.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.Venn" || ptype == "MelvaVex.VennControl")
                        {
                            VennControl FPc = new VennControl(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            return;
                        }

                        if (ptype == "MelvaVex.CorrelationControl")
                        {
                            CorrelationControl FPc = new CorrelationControl(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            return;
                        }

                        if (ptype == "MelvaVex.StatsControl")
                        {
                            StatsControl FPc = new StatsControl(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            FPc.AdoptStyle(style, indexInParent); // in the context of a flow
                            return;
                        }

                        if (ptype == "MelvaVex.AdvancedSearchControl")
                        {
                            AdvancedSearchControl FPc = new AdvancedSearchControl(report);
                            MainWindow.OpenWindowOrTab(reportName, FPc, false, editInPlaceParent);
                            return;
                        }


                        // Unmatched types open nothing, and the cursor is still reset.
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                }));
            });

            return true;
        }

        /// <summary>
        /// Builds the control for a report without placing it; unsupported types and any exception
        /// give null, and no style is applied. The types covered differ from
        /// OpenReportInWindowOrTab: PanelValueForm, FMultiProfile, EmbeddedTextControl,
        /// FMultiFieldStats, DashBoardTilesControl, QueryMatrix, CombinedProfile, StatsControl and
        /// AdvancedSearchControl are not handled here.
        /// </summary>
        public static UserControl GetReportAsContrl(Report report)
        {
            if (report == null) return null;
            UserControl uc = null;
            try
            {
                if (report.type == "MelvaVex.DataAuditControl")
                {
                    DataAuditControl dac = new DataAuditControl();
                    dac.Populate(false);
                    uc = dac;
                    return uc;
                }

                if (report.type == "MelvaVex.DJSpreadsheet")
                {
                    // Unlike the open path, the spreadsheet does not receive lastModel here.
                    DJSpreadsheet dac = new DJSpreadsheet(report);
                    uc = dac;
                    return uc;
                }

                // Unlike the other branches, this one also opens the control in a window or tab
                // before returning it.
                if (report.type == "MelvaVex.Scratch3Control")
                {
                    Scratch3Control s3 = new Scratch3Control();
                    MainWindow.OpenWindowOrTab(report.name, s3, false, null);
                    s3.InitializeWith(report);
                    uc = s3;
                    return uc;
                }

                // The record formatter types here are built empty and given the report through
                // SetReport rather than the constructor. They match on the raw type, not the
                // translated one.
                if (report.type == "MelvaVex.RecordFormatter")
                {
                    RecordFormatter RF = new RecordFormatter();
                    RF.SetReport(report);
                    uc = (RF);
                    return uc;
                }

                if (report.type == "MelvaVex.RecordFormatterFunnel")
                {
                    RecordFormatterFunnel RF = new RecordFormatterFunnel();
                    RF.SetReport(report);
                    uc = (RF);
                    return uc;
                }

                if (report.type == "MelvaVex.DynamicReportFormControl")
                {
                    DynamicReportFormControl RF = new DynamicReportFormControl();
                    RF.SetReport(report);
                    uc = (RF);
                    return uc;
                }

                string ptype = report.GetTranslatedType();
                if (ptype == "MelvaVex.DashBoardWindowEx" || ptype == "MelvaVex.DashBoardExControl" || ptype == "MelvaVex.DashBoardWindowExContrl")
                {
                    DashBoardExControl w = new DashBoardExControl(report);
                    uc = (w);
                    return uc;
                }
                if (ptype == "MelvaVex.FunnelFormControl")
                {
                    FunnelFormControlEx FFC = new FunnelFormControlEx(report);

                    uc = (FFC);
                    return uc;
                }
                if (ptype == "MelvaVex.FunnelFormControlEx")
                {
                    FunnelFormControlEx FFC = new FunnelFormControlEx(report);
                    uc = (FFC);
                    return uc;
                }
                if (ptype == "MelvaVex.OverlapFormControlEx")
                {
                    OverlapFormControlEx OFC = new OverlapFormControlEx(report);
                    uc = (OFC);
                    return uc;
                }
                if (ptype == "MelvaVex.AnalyseSegmentsFormControl")
                {
                    AnalyseSegmentsFormControl ASFC = new AnalyseSegmentsFormControl(report);

                    uc = ASFC;
                    return uc;
                }
                if (ptype == "MelvaVex.ConnectedReportControl")
                {
                    ConnectedReportControl CRC = new ConnectedReportControl(report);

                    uc = CRC;
                    return uc;
                }
                if (ptype == "MelvaVex.FlowReport")
                {
                    FlowReport FR = new FlowReport(report);

                    uc = (FR);
                    return uc;
                }

                if (ptype == "MelvaVex.FProfileEx3" || ptype == "MelvaVex.FProfileControl")
                {
                    FProfileControl FPc = new FProfileControl(report);

                    uc = FPc;
                    return uc;
                }

                if (ptype == "MelvaVex.IProfileControl")
                {
                    IProfileControl IPc = new IProfileControl(report);

                    uc = (IPc);
                    return uc;
                }

                if (ptype == "MelvaVex.FAnalyzeControl")
                {
                    FAnalyzeControl FPc = new FAnalyzeControl(report);

                    uc = FPc;
                    return uc;
                }

                if (ptype == "MelvaVex.MFProfile" || ptype == "MelvaVex.MFProfileControl")
                {
                    MFProfileControl MF = new MFProfileControl(report);

                    uc = MF;
                    return uc;
                }

                if (ptype == "MelvaVex.Venn" || ptype == "MelvaVex.VennControl")
                {
                    VennControl FPc = new VennControl(report);

                    uc = FPc;
                    return uc;
                }

                if (ptype == "MelvaVex.CorrelationControl")
                {
                    CorrelationControl CPc = new CorrelationControl(report);

                    uc = CPc;
                    return uc;
                }
            }
            catch { }
            return null;
        }


        /// <summary>
        /// The first value sent is the source report's name when both reports share an owner, and
        /// the source owner otherwise; the second is always the target's owner.
        /// </summary>
        internal static bool AddRelatedUser(Report sourceReport, Report targetReport, ref string error)
        {
            return API.AddRelatedUser((sourceReport.user == targetReport.user) ? sourceReport.name : sourceReport.user, targetReport.user, ref error);
        }
    }
}
