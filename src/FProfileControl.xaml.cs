/*
 * Counts the values of one field, or crosstabs two or more, over a data set or all records, and
 * shows the result in a grid that may be supplied by a hosting dashboard. Drops and the options
 * dialog change the fields, data set and option fields, and most of them then call Calculate,
 * which builds a request through BuildCall, runs it and passes the outcome to ShowResult. A host
 * can reroute that flow: it can give a fixed model to show instead, a filter joined to the data
 * set, a one-off alternate data set, a replacement display control, or a flag that makes the next
 * run synchronous. SerializeReport and LoadFromDefinition write and read the same option keys, and
 * subclasses add their own through WriteDefinition and ReadDefinition. CramersV measures the
 * association in a two-field result table.
 */
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// A field profile: the values of the dropped fields (one field, or a crosstab of two or more)
    /// counted over the dropped data set, or over all records. The options dialog sets the limits,
    /// sorting and display settings; the result shows in the result grid. Saved as a report whose
    /// definition carries the fields, the data set, the options and the profile request.
    /// </summary>
    public partial class FProfileControl : HostedFormControl, ICanSerializeReport, ReportRendering, IEmbeddedDisplayControl, ISupportsSecondaryFilter
    {
        // Options (see ProfileOptions); the server takes the sorting, the row limit, the null
        // value and the percent column, the rest is kept with the report.
        public int limitRows = 0;
        public int limitColumns = 0;
        public int rowLimitMode = 0;
        public int columnLimitMode = 0;
        public int sortOn = 0;
        public int sortMode = 0;
        public int percent = 0;
        public bool zscore = false;
        public bool alwaysShowNull = false;
        public bool showEmptyOrNullRows = false;
        public bool showEmptyOrNullColumns = false;
        public bool hideTotals = false;
        public bool hideNullCategory = false;
        public bool showNullAsZero = false;
        public bool favorInteger = false;
        public string countAtTable = "";
        public int displayPrecision = 2;
        public bool extendedTotals = false;
        public int processOrder = 0;
        /// <summary>
        /// 1000 * 30 * 6 = 180000; in the shown code it is only saved with the report and read
        /// back, never put into the request.
        /// </summary>
        public int modelTimeout = 1000 * 30 * 6;

        /// <summary>
        /// Last value returned by CalculateCramersVNow; 0 until it runs or when it finds nothing to
        /// measure.
        /// </summary>
        public double cramersV = 0;

        /// <summary>
        /// Field names in drop order; lstFields is rebuilt from this list in the same order, so a
        /// list index is also an index here.
        /// </summary>
        protected List<string> fields = new List<string>();
        /// <summary>
        /// A serialized TargetSet; null means all records.
        /// </summary>
        protected BsonDocument dataSet = null;
        /// <summary>
        /// Only carried through the report definition in the shown code.
        /// </summary>
        protected int displayMode = 0;
        protected bool horizontalLegend = false;
        /// <summary>
        /// When true, ReportLoaded reads the definition but does not calculate.
        /// </summary>
        protected bool constructing = false;

        /// <summary>
        /// The report this control was opened on; its definition is read in ReportLoaded.
        /// </summary>
        private Report report = null;
        /// <summary>
        /// Kept from the loaded report and from each save, so a later save reuses them.
        /// </summary>
        private List<string> tags = null;
        /// <summary>
        /// The model last shown; exports and GetModel read it, and a failed run sets it to null.
        /// </summary>
        private DataTableModel resultModel = null;
        /// <summary>
        /// When set, Calculate shows this model and sends no request.
        /// </summary>
        private DataTableModel externalModel = null;
        /// <summary>
        /// A display supplied by a host; when set, results go here instead of resultControl.
        /// </summary>
        private DataGridGraphControl alternateControl = null;
        /// <summary>
        /// Non-null only while CalculateWithAlternateDataSet is running.
        /// </summary>
        private BsonDocument alternateDataSet = null;
        /// <summary>
        /// A dashboard filter joined to the data set in BuildCall.
        /// </summary>
        private TargetSet secondFilter = null;
        /// <summary>
        /// Makes Calculate run synchronously; ReportLoaded clears it.
        /// </summary>
        private bool isCalculatingExternally = false;
        /// <summary>
        /// Set at the start of ReportLoaded so the Loaded handler does not read the report a second
        /// time.
        /// </summary>
        private bool reportHasLoaded = false;
        private object ownerContainer = null;
        protected PropPanelBase ppb = new PropPanelBase();

        public FProfileControl() : base("Profile")
        {
            // The property panel is created under this type's name before the XAML is loaded.
            ppb.Create(GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            resultControl.SetQueryMatixMode();
            // Routes the result tool bar's commands to ControlCallback.
            resultControl.SetControlsCallback(ControlCallback);
            ShowFields();
        }

        public FProfileControl(Report _report) : this()
        {
            report = _report;
            // A report that carries a fixed model only ever displays that model.
            if (report != null)
                externalModel = report.fixedModel;
            // The report is read once the control raises Loaded, unless a host has already called
            // ReportLoaded.
            Loaded += Report_Loaded;
        }

        /// <summary>
        /// A profile of one field, over the data set when one is given.
        /// </summary>
        public FProfileControl(RField field, TargetSet ts) : this()
        {
            // Stored under its extended name, the same form Fields_Drop and the report use.
            if (field != null)
                fields.Add(field.GetExtendedName());
            if (ts != null)
                dataSet = ts.Serialize();
            ShowFields();
            // Runs Calculate whenever the control raises Loaded.
            Loaded += (s, e) => Calculate();
        }

        private void Report_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached first, so the report is read at most once through this path.
            Loaded -= Report_Loaded;
            if (!reportHasLoaded)
                ReportLoaded(false);
        }

        protected void ShowFields()
        {
            lstFields.Items.Clear();
            foreach (string f in fields)
                lstFields.Items.Add(f);
            lblDataSet.Content = dataSet == null ? "All records" : "Data set";
            // With a data set, the tooltip shows it as text; without one, it tells the user how to
            // drop or clear one.
            lblDataSet.ToolTip = dataSet == null ? "Drop a data set here; double click to clear" : new TargetSet(dataSet).GetAsString(0);
        }

        #region setup

        private void Fields_Drop(object sender, DragEventArgs e)
        {
            List<string> dropped = null;
            // A dragged field list takes priority; a single field becomes "Table.Field".
            if (GlobalDrag.AsDraggedFieldList() != null)
                dropped = GlobalDrag.AsFieldList();
            else if (GlobalDrag.IsField() && GlobalDrag.AsField() != null)
                dropped = new List<string> { GlobalDrag.AsField().Table + "." + GlobalDrag.AsField().Field };
            if (dropped == null)
                return;
            foreach (string f in dropped)
            {
                // A field that is already present is skipped, and the existing order is kept.
                if (!fields.Contains(f))
                    fields.Add(f);
            }
            ShowFields();
            Calculate();
        }

        private void RemoveField_Click(object sender, RoutedEventArgs e)
        {
            // This works because ShowFields lists the fields in order; no recalculation follows,
            // so the old result stays until the next Calculate.
            int i = lstFields.SelectedIndex;
            if (i < 0 || i >= fields.Count)
                return;
            fields.RemoveAt(i);
            ShowFields();
        }

        private void DataSet_Drop(object sender, DragEventArgs e)
        {
            TargetSet ts = new TargetSet();
            // Several dropped sets are joined with "or"; an empty drop leaves the current data set
            // unchanged.
            ts.DropWithLogic("or");
            if (ts.IsEmpty())
                return;
            dataSet = ts.Serialize();
            ShowFields();
            Calculate();
        }

        private void DataSet_Clear(object sender, MouseButtonEventArgs e)
        {
            // Clearing does not recalculate.
            dataSet = null;
            ShowFields();
        }

        private void Options_Click(object sender, RoutedEventArgs e)
        {
            // Recalculates only when the dialog reports a change.
            if (ShowOptions())
                Calculate();
        }

        /// <summary>
        /// Opens this profile's options dialog; true when the user changed the options.
        /// </summary>
        protected virtual bool ShowOptions()
        {
            // The dialog is given this control itself, whose public option fields hold the
            // settings.
            ProfileOptions dlg = new ProfileOptions(this);
            dlg.Owner = MainWindow.main;
            dlg.ShowDialog();
            return dlg.hasChanged;
        }

        private void Calculate_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        /// <summary>
        /// The result tool bar's commands.
        /// </summary>
        public void ControlCallback(string cmd)
        {
            switch (cmd)
            {
                case "Help":
                    UISystem.OpenInlineHelp(GetType().Name);
                    break;
                case "ContentSave":
                    // If SaveAsReport returns null, the earlier tags are kept.
                    tags = SaveAsReport(AsReport, tags)?.tags ?? tags;
                    break;
                case "ExportToExcel":
                    // Nothing is exported before a successful run.
                    if (resultModel != null)
                        global::BCommon.BTools.ExportModelToExcel(resultModel);
                    break;
                case "ExportToTable":
                case "AsTable":
                    ExportModelToTable(resultModel);
                    break;
                case "Settings":
                    Options_Click(null, null);
                    break;
                case "Preview":
                    // Previews the current state as a report without saving it.
                    DashBoardExControl.PreviewReport(AsReport(IFCGetTitle(), description));
                    break;
            }
        }

        private Report AsReport(string n, string d)
        {
            return new Report(SerializeReport(0, n, d));
        }

        #endregion

        #region calculation

        /// <summary>
        /// The profile request for the current fields, data set and options. A count-at table
        /// resolves the data set to that table.
        /// </summary>
        protected virtual AGenProfile BuildCall(BsonDocument useDataSet)
        {
            AGenProfile call = NewCall();
            call.project = UISystem.activeproject;
            call.name = title;
            foreach (string f in fields)
                call.AddFieldEntry(FieldEntry.Create(f));
            call.sortMode = sortMode;
            call.rowLimitMode = rowLimitMode;
            call.limitRows = limitRows;
            call.alwaysShowNull = alwaysShowNull;
            // Any positive percent setting turns the percent column on.
            call.profilePercentColumn = percent > 0;
            call.favorInteger = favorInteger;
            call.zscore = zscore;

            TargetSet ts = useDataSet != null ? new TargetSet(useDataSet) : null;
            // A dashboard's filter narrows the data set ("and"), or stands alone without one.
            if (secondFilter != null)
            {
                // With no data set, the filter alone becomes the target set; otherwise the data
                // set is narrowed with "and".
                if (ts == null)
                    ts = new TargetSet(secondFilter.Serialize());
                else
                    ts.AddTargetSet("and", secondFilter);
            }
            if (!string.IsNullOrEmpty(countAtTable))
            {
                // A table name that cannot be found is ignored.
                RTable table = UIStructure.FindTable(countAtTable);
                if (table != null)
                {
                    // With neither a data set nor a filter, an empty target set is still resolved
                    // to the table, so the count is taken at that table.
                    if (ts == null)
                        ts = new TargetSet();
                    ts.ResolveTo(table);
                }
            }
            // A null target set means all records.
            call.targetSet = ts != null ? ts.Serialize() : null;
            return call;
        }

        /// <summary>
        /// The request BuildCall fills: a GenProfile here.
        /// </summary>
        protected virtual AGenProfile NewCall()
        {
            // Subclasses return another request type here; BuildCall fills it the same way.
            return new AGenProfile();
        }

        public BsonDocument GetAPICall()
        {
            // Uses the stored data set, never the alternate one, but the dashboard filter and the
            // count-at table still apply; SerializeReport saves this request.
            return BuildCall(dataSet).Serialize();
        }

        private DataGridGraphControl ActiveControl()
        {
            return alternateControl != null ? alternateControl : resultControl;
        }

        /// <summary>
        /// Runs the profile off the UI thread and shows its model; a fixed model from the report is
        /// shown instead, and a run started by a host (SetAsCalculatingExternally) runs at once on
        /// the calling thread.
        /// </summary>
        public void Calculate()
        {
            // The control is chosen before the run, so the result lands there even if the
            // alternate control changes during the run.
            DataGridGraphControl control = ActiveControl();
            // The fixed model wins even when no fields are set.
            if (externalModel != null)
            {
                resultModel = externalModel;
                control.SetModel(resultModel);
                return;
            }
            // With no fields nothing runs, and the previous result stays on screen.
            if (fields.Count == 0)
                return;

            // The request is built here, before Calculate returns; CalculateWithAlternateDataSet
            // resets the alternate data set right after that return.
            AGenProfile call = BuildCall(alternateDataSet ?? dataSet);
            if (isCalculatingExternally)
            {
                // Executes on the calling thread, so the result is shown before Calculate returns.
                call.Execute();
                ShowResult(call, control);
                return;
            }

            // The control stays disabled until the callback has shown the result.
            IsEnabled = false;
            RunOffUIThread(call, () =>
            {
                ShowResult(call, control);
                IsEnabled = true;
            });
        }

        private void ShowResult(AGenProfile call, DataGridGraphControl control)
        {
            // On failure the error text is shown as a model, and resultModel is cleared so exports
            // skip it.
            if (call.Succeeded() && call.model != null)
            {
                resultModel = call.model;
                control.SetModel(resultModel);
            }
            else
            {
                resultModel = null;
                control.SetModel(DataTableModel.FromErrorString(call.ReportErrors("")));
            }
        }

        /// <summary>
        /// Cramér's V of the counts of a two-field profile: the profile runs now, on this thread,
        /// and its counts (totals left out) give sqrt(chi² / (n · (min(rows, columns) − 1))).
        /// 0 when there is no crosstab to measure.
        /// </summary>
        public double CalculateCramersVNow()
        {
            // Reset first, so a failed run returns 0.
            cramersV = 0;
            // Runs on this thread with the stored data set; the dashboard filter and count-at
            // table still apply.
            AGenProfile call = BuildCall(dataSet);
            call.Execute();
            if (!call.Succeeded() || call.model == null)
                return cramersV;
            // The new model is kept for exports but is not put on screen.
            resultModel = call.model;
            cramersV = CramersV(resultModel.GetDataTableExcel());
            return cramersV;
        }

        private static bool IsTotal(string label)
        {
            // Case-insensitive, so "TOTAL" and "total" also count as totals.
            return string.Equals(label, "Total", StringComparison.OrdinalIgnoreCase);
        }

        internal static double CramersV(DataTable table)
        {
            // At least a label column and two count columns are needed.
            if (table == null || table.Columns.Count < 3)
                return 0;
            List<int> columns = new List<int>();
            // Column 0 holds the row labels.
            for (int c = 1; c < table.Columns.Count; c++)
            {
                if (!IsTotal(table.Columns[c].ColumnName))
                    columns.Add(c);
            }
            List<double[]> counts = new List<double[]>();
            foreach (DataRow row in table.Rows)
            {
                if (IsTotal(row[0]?.ToString()))
                    continue;
                double[] line = new double[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    double d;
                    // An empty or unparsable cell counts as 0, because TryParse leaves d at 0 when
                    // it fails.
                    double.TryParse(row[columns[i]]?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d);
                    line[i] = d;
                }
                counts.Add(line);
            }
            int r = counts.Count;
            int k = columns.Count;
            // Example: counts [[10,0],[0,10]] give n = 20, row and column sums of 10, and expected
            // counts of 5, so chi² = 4 · 25 / 5 = 20 and V = sqrt(20 / (20 · 1)) = 1; counts
            // [[5,5],[5,5]] give chi² = 0 and V = 0.
            if (r < 2 || k < 2)
                return 0;

            double n = 0;
            double[] rowSums = new double[r];
            double[] columnSums = new double[k];
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < k; j++)
                {
                    rowSums[i] += counts[i][j];
                    columnSums[j] += counts[i][j];
                    n += counts[i][j];
                }
            }
            // An all-zero table would otherwise divide by zero.
            if (n <= 0)
                return 0;
            double chi2 = 0;
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < k; j++)
                {
                    double expected = rowSums[i] * columnSums[j] / n;
                    // A cell whose row or column sums to zero has no expected count and adds
                    // nothing.
                    if (expected > 0)
                        chi2 += Math.Pow(counts[i][j] - expected, 2) / expected;
                }
            }
            // min(r, k) − 1 is at least 1 because of the earlier check.
            return Math.Sqrt(chi2 / (n * (Math.Min(r, k) - 1)));
        }

        #endregion

        #region construction

        /// <summary>
        /// Built in code for a report: nothing is calculated when the control is shown.
        /// </summary>
        public void SetConstructingMode()
        {
            // Set this before the report is read; ReportLoaded checks it.
            constructing = true;
        }

        public void AddConstructedCrosstab(string rowField, string columnField)
        {
            // Replaces any fields with exactly two, the row field first; nothing is calculated.
            fields.Clear();
            fields.Add(rowField);
            fields.Add(columnField);
            ShowFields();
        }

        public void SetConstructedDisplayMode(int mode)
        {
            displayMode = mode;
        }

        public string GetTitle()
        {
            return title;
        }

        #endregion

        #region report

        internal override void AdoptStyle(DashBoardExControl.FormStyling style, int indexInParent)
        {
            // The style is handed to resultControl even when an alternate control is set, unlike
            // the members below that go through Shown.
            DashBoardExControl.FormStyling s = style;
            (resultControl as IEmbeddedDisplayControl).AdoptStyle(ref s);
            (this as IEmbeddedDisplayControl).IndexInParent = indexInParent;
        }

        /// <summary>
        /// Called last in SerializeReport, so a subclass can add keys or overwrite the base ones.
        /// </summary>
        protected virtual void WriteDefinition(BsonDocument def)
        {
        }

        protected virtual void ReadDefinition(BsonDocument def)
        {
        }

        public BsonDocument SerializeReport(int idx, string n, string d, object srcControl = null)
        {
            Report r = new Report(n, d);
            r.type = GetType().ToString();
            r.user = Login.GetUserName();
            if (tags != null)
                r.tags = tags;
            BsonDocument def = new BsonDocument();
            r.def = def;
            // LoadFromDefinition does not read this value.
            def["version"] = 1;
            BsonArray f = new BsonArray();
            foreach (string s in fields)
                f.Add(s);
            def["fields"] = f;
            if (dataSet != null)
                def["dataSet"] = dataSet;
            // These key names must match the ones LoadFromDefinition reads.
            def["options"] = new BsonDocument
            {
                { "limitRows", limitRows }, { "limitColumns", limitColumns },
                { "rowLimitMode", rowLimitMode }, { "columnLimitMode", columnLimitMode },
                { "sortOn", sortOn }, { "sortMode", sortMode }, { "percent", percent },
                { "zscore", zscore }, { "alwaysShowNull", alwaysShowNull },
                { "showEmptyOrNullRows", showEmptyOrNullRows }, { "showEmptyOrNullColumns", showEmptyOrNullColumns },
                { "hideTotals", hideTotals }, { "hideNullCategory", hideNullCategory },
                { "showNullAsZero", showNullAsZero }, { "favorInteger", favorInteger },
                { "countAtTable", countAtTable ?? "" }, { "displayPrecision", displayPrecision },
                { "extendedTotals", extendedTotals }, { "processOrder", processOrder },
                { "modelTimeout", modelTimeout }, { "displayMode", displayMode },
                { "horizontalLegend", horizontalLegend }
            };
            // Built through BuildCall, so it includes the current dashboard filter and count-at
            // table.
            def["serializedAPI"] = GetAPICall();
            resultControl.WriteState(ref def);
            WriteDefinition(def);
            return r.Serialize();
        }

        private void LoadFromDefinition(BsonDocument def)
        {
            // A new list, so fields from before the load do not carry over.
            fields = new List<string>();
            if (def.Contains("fields") && def["fields"].IsBsonArray)
            {
                foreach (BsonValue v in def["fields"].AsBsonArray)
                    fields.Add(v.ToString());
            }
            dataSet = def.Contains("dataSet") && def["dataSet"].IsBsonDocument ? def["dataSet"].AsBsonDocument : null;
            if (def.Contains("options") && def["options"].IsBsonDocument)
            {
                BsonDocument o = def["options"].AsBsonDocument;
                // Each missing key keeps the field's current value, so a definition that lacks an
                // option leaves it unchanged.
                limitRows = o.GetValue("limitRows", limitRows).ToInt32();
                limitColumns = o.GetValue("limitColumns", limitColumns).ToInt32();
                rowLimitMode = o.GetValue("rowLimitMode", rowLimitMode).ToInt32();
                columnLimitMode = o.GetValue("columnLimitMode", columnLimitMode).ToInt32();
                sortOn = o.GetValue("sortOn", sortOn).ToInt32();
                sortMode = o.GetValue("sortMode", sortMode).ToInt32();
                percent = o.GetValue("percent", percent).ToInt32();
                zscore = o.GetValue("zscore", zscore).ToBoolean();
                alwaysShowNull = o.GetValue("alwaysShowNull", alwaysShowNull).ToBoolean();
                showEmptyOrNullRows = o.GetValue("showEmptyOrNullRows", showEmptyOrNullRows).ToBoolean();
                showEmptyOrNullColumns = o.GetValue("showEmptyOrNullColumns", showEmptyOrNullColumns).ToBoolean();
                hideTotals = o.GetValue("hideTotals", hideTotals).ToBoolean();
                hideNullCategory = o.GetValue("hideNullCategory", hideNullCategory).ToBoolean();
                showNullAsZero = o.GetValue("showNullAsZero", showNullAsZero).ToBoolean();
                favorInteger = o.GetValue("favorInteger", favorInteger).ToBoolean();
                // A null countAtTable defaults to "".
                countAtTable = o.GetValue("countAtTable", countAtTable ?? "").ToString();
                displayPrecision = o.GetValue("displayPrecision", displayPrecision).ToInt32();
                extendedTotals = o.GetValue("extendedTotals", extendedTotals).ToBoolean();
                processOrder = o.GetValue("processOrder", processOrder).ToInt32();
                modelTimeout = o.GetValue("modelTimeout", modelTimeout).ToInt32();
                displayMode = o.GetValue("displayMode", displayMode).ToInt32();
                horizontalLegend = o.GetValue("horizontalLegend", horizontalLegend).ToBoolean();
            }
            resultControl.DeserializeState(def);
            // Subclass keys are read after the base keys and after the grid state.
            ReadDefinition(def);
            ShowFields();
        }

        /// <summary>
        /// Reads the report it was made with and calculates it; true once that was tried.
        /// </summary>
        public bool ReportLoaded(bool isInWorkbook = false)
        {
            // Set first, so the Loaded handler skips the read even if this call throws.
            reportHasLoaded = true;
            try
            {
                if (report != null)
                {
                    if (report.name != null)
                        IFCSetTitle(report.name);
                    description = report.description;
                    tags = report.tags;
                    LoadFromDefinition(report.def);
                    // If a host set the external flag, this run is synchronous, because the flag
                    // is cleared only afterwards.
                    if (!constructing)
                        Calculate();
                }
                // Cleared on both paths, so later runs go off the UI thread again.
                isCalculatingExternally = false;
                return true;
            }
            catch
            {
            }
            // Reached when reading or calculating throws; the exception is dropped and false is
            // returned.
            isCalculatingExternally = false;
            return false;
        }

        int ICanSerializeReport.NumberOfReports()
        {
            return 1;
        }

        bool ICanSerializeReport.HasLoaded()
        {
            // Without a report there is nothing to wait for.
            return report == null || reportHasLoaded;
        }

        #endregion

        #region ReportRendering

        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
            // An alternate of any other type is ignored.
            if (alternate is DataGridGraphControl)
            {
                alternateControl = alternate as DataGridGraphControl;
                alternateControl.SetControlsCallback(ControlCallback);
            }
        }

        bool ReportRendering.IsStillCalculatingExternally()
        {
            return isCalculatingExternally;
        }

        void ReportRendering.SetAsCalculatingExternally()
        {
            isCalculatingExternally = true;
        }

        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            // The new grid becomes the alternate control, so later results are shown in it.
            ownerContainer = owner;
            DataGridGraphControl c = new DataGridGraphControl();
            (c as IEmbeddedDisplayControl).SetOwnerContainer(owner);
            c.SetQueryMatixMode();
            alternateControl = c;
            return c;
        }

        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument _dataSet)
        {
            // The finally block resets the alternate data set even if Calculate throws; a
            // background run has already built its request by then.
            alternateDataSet = _dataSet;
            try
            {
                Calculate();
            }
            finally
            {
                alternateDataSet = null;
            }
        }

        void ReportRendering.SetExternalModel(DataTableModel model)
        {
            // Setting null lets Calculate send requests again.
            externalModel = model;
        }

        #endregion

        #region ISupportsSecondaryFilter

        void ISupportsSecondaryFilter.SetFilter(TargetSet ts, bool doCalculate)
        {
            secondFilter = ts;
            if (doCalculate)
                Calculate();
        }

        void ISupportsSecondaryFilter.ClearFilter()
        {
            // Always recalculates, unlike SetFilter.
            secondFilter = null;
            Calculate();
        }

        #endregion

        #region IFormControl

        public override string IFCGetDatasetAsText()
        {
            return dataSet == null ? "" : new TargetSet(dataSet).GetAsString(0);
        }

        public override PropPanelBase GetPropertyPanel()
        {
            return ppb;
        }

        #endregion

        #region IEmbeddedDisplayControl

        private IEmbeddedDisplayControl Shown
        {
            // Follows ActiveControl, so these members act on the alternate control once a host
            // supplies one.
            get { return ActiveControl(); }
        }

        int IEmbeddedDisplayControl.IndexInParent { get => Shown.IndexInParent; set => Shown.IndexInParent = value; }
        int IEmbeddedDisplayControl.ExternalGridColumn { get => Shown.ExternalGridColumn; set => Shown.ExternalGridColumn = value; }
        int IEmbeddedDisplayControl.ExternalGridRow { get => Shown.ExternalGridRow; set => Shown.ExternalGridRow = value; }
        /// <summary>
        /// Returns this control, not the shown grid.
        /// </summary>
        UserControl IEmbeddedDisplayControl.AsUserControl => this;
        int IEmbeddedDisplayControl.ExternalGridColumnSpan { get => Shown.ExternalGridColumnSpan; set => Shown.ExternalGridColumnSpan = value; }
        int IEmbeddedDisplayControl.ExternalGridRowSpan { get => Shown.ExternalGridRowSpan; set => Shown.ExternalGridRowSpan = value; }
        void IEmbeddedDisplayControl.SetOwnerContainer(object owner) { ownerContainer = owner; Shown.SetOwnerContainer(owner); }
        string IEmbeddedDisplayControl.GetTitle() { return title; }
        void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name, string d) { Shown.SetTitleAndDescriptionTip(name, d); }
        string IEmbeddedDisplayControl.ReturnAndHideTitlet() { return Shown.ReturnAndHideTitlet(); }
        void IEmbeddedDisplayControl.EnableZoom(bool v) { Shown.EnableZoom(v); }
        void IEmbeddedDisplayControl.EnableExports(bool v) { Shown.EnableExports(v); }
        void IEmbeddedDisplayControl.EnableGridAndGraph(bool v) { Shown.EnableGridAndGraph(v); }
        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash) { Shown.HideMicroTooolBar(v, inDash); }
        void IEmbeddedDisplayControl.MakeTitleReadOnly(bool v) { Shown.MakeTitleReadOnly(v); }
        /// <summary>
        /// Returns the last model, even when it was set while a different control was active.
        /// </summary>
        DataTableModel IEmbeddedDisplayControl.GetModel() { return resultModel; }
        BsonDocument IEmbeddedDisplayControl.GetSerializedState() { return Shown.GetSerializedState(); }
        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument state) { Shown.SetSerializedState(state); }
        void IEmbeddedDisplayControl.Reset() { resultModel = null; Shown.Reset(); }
        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument config) { Shown.DeserializeReducedConfig(config); }
        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig() { return Shown.SerializeReducedConfig(); }
        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument r) { resultModel = model; Shown.SetModel(model, r); }
        void IEmbeddedDisplayControl.SetModel(DataTableModel model) { resultModel = model; Shown.SetModel(model); }
        void IEmbeddedDisplayControl.SetPreferredChart(string v) { Shown.SetPreferredChart(v); }
        void IEmbeddedDisplayControl.RemoveGraphOptions() { Shown.RemoveGraphOptions(); }
        /// <summary>
        /// Also hides the fields and data set panel.
        /// </summary>
        void IEmbeddedDisplayControl.SetAsUnconnectedGrid() { setupPanel.Visibility = Visibility.Collapsed; Shown.SetAsUnconnectedGrid(); }
        void IEmbeddedDisplayControl.ShowAsNotCalculated() { Shown.ShowAsNotCalculated(); }
        void IEmbeddedDisplayControl.SetGridGraphVisibility() { Shown.SetGridGraphVisibility(); }
        void IEmbeddedDisplayControl.RemoveUnusedControls() { Shown.RemoveUnusedControls(); }
        void IEmbeddedDisplayControl.DisableGridSort() { Shown.DisableGridSort(); }
        void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling) { Shown.AdoptStyle(ref styling); }

        #endregion
    }
}
