/*
 * Computes and shows the statistics of one field through an AStats request, over the data set in
 * the data set box or over all records when none is set. The field comes from the constructor,
 * from a saved report's "serializedAPI", or from a field dropped on the control. Calculate runs on
 * load, when the base filter changes, on a drop and on the button. It does nothing until a field
 * is set, then runs the call off the UI thread and shows either its model or an error model in
 * resultControl. AsReport writes the same request that the Report constructor reads back.
 */
using BCommon;
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// The statistics of one field (count, minimum, maximum, mean ...) over the data set, or over
    /// all records. A saved report keeps the request under "serializedAPI" (its field and data set).
    /// </summary>
    public partial class StatsControl : HostedFormControl
    {
        /// <summary>
        /// The field the request is for; while it is null or empty, Calculate returns without
        /// sending anything.
        /// </summary>
        private string field = null;
        private Report report = null;

        public StatsControl(RField _field, TargetSet ts) : base("Stats")
        {
            InitializeComponent();
            UISystem.Style(this);
            if (_field != null)
                field = _field.GetExtendedName();
            lblField.Content = field ?? "";
            if (ts != null)
                dataSetBox.SetDataSet(ts, true);
            dataSetBox.SetBaseFilterChanged(Calculate);
            resultControl.toolBarControl.Show("Settings", false);
            resultControl.SetControlsCallback(ControlCallback);
            // Calculating on Loaded rather than here lets the Report constructor, which runs after
            // this one, set the field and data set first.
            Loaded += (s, e) => Calculate();
        }

        /// <summary>
        /// Chains with nulls, so nothing is set until it is read from the report; a null report
        /// leaves an empty control.
        /// </summary>
        public StatsControl(Report _report) : this(null, null)
        {
            report = _report;
            if (report == null)
                return;
            IFCSetTitle(report.name);
            description = report.description;
            BsonDocument api = report.def.GetDocumentOrNull("serializedAPI");
            if (api != null)
            {
                field = api.GetString("field");
                lblField.Content = field ?? "";
                BsonDocument set = api.GetDocumentOrNull("dataSet");
                if (set != null)
                    dataSetBox.SetDataSet(new TargetSet(set), true);
            }
        }

        protected override IEmbeddedDisplayControl StyledControl => resultControl;

        private void Field_Drop(object sender, DragEventArgs e)
        {
            // Any other drag is left unhandled, and the field stays as it was.
            if (!GlobalDrag.IsField() || GlobalDrag.AsField() == null)
                return;
            e.Handled = true;
            field = GlobalDrag.AsField().Table + "." + GlobalDrag.AsField().Field;
            lblField.Content = field;
            Calculate();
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
            // The model is null until a result is shown; only the Excel export checks for that.
            DataTableModel model = ((IEmbeddedDisplayControl)resultControl).GetModel();
            switch (cmd)
            {
                case "Help":
                    UISystem.OpenInlineHelp(GetType().Name);
                    break;
                case "ContentSave":
                    // AsReport is passed as a method, not called here.
                    SaveAsReport(AsReport, null);
                    break;
                case "ExportToExcel":
                    if (model != null)
                        BTools.ExportModelToExcel(model);
                    break;
                case "ExportToTable":
                case "AsTable":
                    ExportModelToTable(model);
                    break;
                case "Preview":
                    DashBoardExControl.PreviewReport(AsReport(IFCGetTitle(), description));
                    break;
            }
        }

        /// <summary>
        /// A report of this control: the Stats request (its field and data set) under
        /// "serializedAPI", as the (Report) constructor reads it.
        /// </summary>
        private Report AsReport(string n, string d)
        {
            Report r = new Report(n, d);
            r.type = GetType().ToString();
            r.user = Login.GetUserName();
            r.def = new BsonDocument { { "version", 1 }, { "serializedAPI", ((ICanSerializeAPI)new AStats(UISystem.activeproject, field, dataSetBox.GetDocumentOrNull(), false)).Serialize() } };
            return r;
        }

        private void Calculate()
        {
            if (string.IsNullOrEmpty(field))
                return;
            AStats call = new AStats(UISystem.activeproject, field, dataSetBox.GetDocumentOrNull(), false);
            // The button stays disabled until the completion callback, so it cannot start a second
            // request while one runs.
            btnCalculate.IsEnabled = false;
            RunOffUIThread(call, () =>
            {
                btnCalculate.IsEnabled = true;
                if (call.Succeeded())
                    resultControl.SetModel(((IDataModelProvider)call).GetModel());
                else
                    resultControl.SetModel(DataTableModel.FromErrorString(call.ReportErrors("")));
            });
        }

        #region IFormControl

        public override string IFCGetDatasetAsText()
        {
            // An empty box gives ""; otherwise the set is listed one row per line with no indent.
            return dataSetBox.IsEmpty() ? "" : dataSetBox.targetSet.GetAsString(0);
        }

        #endregion
    }
}
