/*
 * Turns a stored report definition into a runnable form. SetReport reads the request and the
 * filters, builds a label and a combo box for each filter, and then either shows the report's
 * fixed model or calculates at once. Calculate copies the stored request, adds the dropped data
 * set and the current filter choices, runs it through ARaw off the UI thread, and shows the
 * reply's model, or an error model when the call fails or the reply has none. Filter choices, data
 * set changes, a saved child and the Run button all lead back to Calculate. ShowModel switches
 * between the single result grid and a stack of chart grids, and the last model shown is the one
 * the IDataTableModelProvider members hand out.
 */
using BCommon;
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// A report laid out by its definition: the request stored under "serializedAPI", and the
    /// filters under "filters" ({labelText, values, currentSelectedValue}), each shown as a label
    /// and a choice of its values. Running sends the request with the chosen filter values and the
    /// data set dropped on the form; the reply's model shows in the grid. The form can be dragged
    /// by its title onto a report book.
    /// </summary>
    public partial class DynamicReportFormControl : HostedFormControl, IDataTableModelProvider
    {
        /// <summary>
        /// Null until SetReport; while null, Serialize returns null and the title cannot be
        /// dragged.
        /// </summary>
        private Report report = null;
        /// <summary>
        /// Null when the definition has no "serializedAPI"; Calculate then does nothing.
        /// </summary>
        private BsonDocument serializedAPI = null;
        /// <summary>
        /// Deep copies of the definition's filter documents; the combo boxes write choices into
        /// these copies, so Serialize saves the choices while report.def stays as it was.
        /// </summary>
        private List<BsonDocument> filters = new List<BsonDocument>();
        /// <summary>
        /// The last model shown, error models included.
        /// </summary>
        private DataTableModel resultModel = null;

        public DynamicReportFormControl() : base("Report")
        {
            InitializeComponent();
            UISystem.Style(this);
            // Any change of the data set box recalculates.
            dataSetBox.SetBaseFilterChanged(Calculate);
        }

        public DynamicReportFormControl(Report _report) : this()
        {
            SetReport(_report);
        }

        public void SetReport(Report _report)
        {
            report = _report;
            // A null report returns before anything is cleared, so the previous filters, request
            // and result stay on the form.
            if (report == null)
                return;
            IFCSetTitle(report.name);
            description = report.description;
            serializedAPI = report.def.GetDocumentOrNull("serializedAPI");
            filters = new List<BsonDocument>();
            filterPanel.Children.Clear();
            if (report.def.Contains("filters") && report.def["filters"].IsBsonArray)
            {
                foreach (BsonValue v in report.def["filters"].AsBsonArray)
                {
                    if (v.IsBsonDocument)
                        AddFilter(v.AsBsonDocument.DeepClone().AsBsonDocument);
                }
            }
            // A fixed model is shown as it is, with no server call.
            if (report.fixedModel != null)
                ShowModel(report.fixedModel);
            else
                Calculate();
        }

        private void AddFilter(BsonDocument filter)
        {
            filters.Add(filter);
            filterPanel.Children.Add(new Label { Content = filter.GetStringOrDefault("labelText", ""), VerticalAlignment = VerticalAlignment.Center });
            ComboBox cb = new ComboBox { MinWidth = 120, Margin = new Thickness(2) };
            foreach (string s in filter.BsonAnyArrayToStringList("values") ?? new List<string>())
                cb.Items.Add(s);
            // Set before the SelectionChanged handler is attached, so this initial choice does not
            // start a calculation; a stored value not among the items leaves nothing selected.
            if (filter.Contains("currentSelectedValue"))
                cb.SelectedItem = filter.GetAsString("currentSelectedValue");
            cb.SelectionChanged += (s, e) =>
            {
                // A cleared selection is stored as ""; every change recalculates.
                filter["currentSelectedValue"] = cb.SelectedItem as string ?? "";
                Calculate();
            };
            filterPanel.Children.Add(cb);
        }

        /// <summary>
        /// The report's name, which is the name of the dynamic report type it was made from; null
        /// when there is no report.
        /// </summary>
        public string GetReportClassName()
        {
            return report != null ? report.name : null;
        }

        /// <summary>
        /// The report as shown now: its type name, its definition and the current filter choices.
        /// </summary>
        public BsonDocument Serialize()
        {
            if (report == null)
                return null;
            // The report's own serialization, with its filters replaced by the live copies that
            // carry the current choices.
            BsonDocument doc = report.Serialize();
            BsonArray arr = new BsonArray();
            foreach (BsonDocument f in filters)
                arr.Add(f);
            doc["filters"] = arr;
            return doc;
        }

        internal void ChildUpdated(IFormControl control, bool saved)
        {
            // Only a child that was saved triggers a new calculation.
            if (saved)
                Calculate();
        }

        /// <summary>
        /// A drop on a stats tile inside this form is taken as a drop on the form.
        /// </summary>
        internal void TileDropWorkAround(DataGridMStatsPanel msp, DragEventArgs e)
        {
            gmain_Drop(msp, e);
        }

        private void gmain_Drop(object sender, DragEventArgs e)
        {
            // Only a dragged target set is accepted; any other drop returns without marking the
            // event handled.
            BsonDocument set = GlobalDrag.GrabTargetSet();
            if (set == null)
                return;
            // Marked handled so that containers above this form do not also act on the drop.
            e.Handled = true;
            dataSetBox.SetDataSet(new TargetSet(set));
        }

        private void lblTitle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || report == null)
                return;
            // This form is recorded as the dragged object before the drag starts, so a drop target
            // elsewhere can find it.
            GlobalDrag.SetDraggedObject(this, null);
            BTools.DoDragDrop(lblTitle, this, DragDropEffects.Copy);
        }

        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        private void Calculate()
        {
            if (serializedAPI == null)
                return;
            // Cloned so that the data set and filters added below never become part of the stored
            // request.
            BsonDocument request = serializedAPI.DeepClone().AsBsonDocument;
            if (!dataSetBox.IsEmpty())
                request["dataSet"] = dataSetBox.targetSet.Serialize();
            BsonArray arr = new BsonArray();
            foreach (BsonDocument f in filters)
                arr.Add(new BsonDocument { { "labelText", f.GetStringOrDefault("labelText", "") }, { "currentSelectedValue", f.Contains("currentSelectedValue") ? f["currentSelectedValue"] : "" } });
            request["filters"] = arr;

            ARaw call = new ARaw(request);
            // Disabled while the call is running and enabled again in the completion callback.
            btnRun.IsEnabled = false;
            RunOffUIThread(call, () =>
            {
                btnRun.IsEnabled = true;
                // A failed call shows its reported errors; a successful reply without "model"
                // shows "No model in the reply".
                BsonDocument m = call.Succeeded() ? call.response.GetDocumentOrNull("model") : null;
                if (m != null)
                    ShowModel(new DataTableModel(m, false));
                else
                    ShowModel(DataTableModel.FromErrorString(call.Succeeded() ? "No model in the reply" : call.ReportErrors("")));
            });
        }

        /// <summary>
        /// A model whose associated data holds "models" carries one chart model per entry of the
        /// definition's "dynamicReport" ("entries", or "controls"): each shows under its title.
        /// Any other model shows in the one grid.
        /// </summary>
        private void ShowModel(DataTableModel model)
        {
            resultModel = model;
            chartsPanel.Children.Clear();
            // A "models" array in the model's associated data selects the chart layout; anything
            // else shows in the single grid.
            BsonArray chartModels = model.associatedData != null && model.associatedData.Contains("models") && model.associatedData["models"].IsBsonArray
                ? model.associatedData["models"].AsBsonArray : null;
            if (chartModels == null)
            {
                chartsViewer.Visibility = Visibility.Collapsed;
                resultControl.Visibility = Visibility.Visible;
                resultControl.SetModel(model);
                return;
            }
            BsonDocument reportDef = report != null ? report.def.GetDocumentOrNull("dynamicReport") : null;
            // "entries" is used before "controls"; the titles are matched to the chart models by
            // position.
            BsonArray entries = reportDef == null ? null
                : reportDef.Contains("entries") ? reportDef["entries"].AsBsonArray
                : reportDef.Contains("controls") ? reportDef["controls"].AsBsonArray : null;
            for (int i = 0; i < chartModels.Count; i++)
            {
                // A missing entry list, or one shorter than the models, gives an empty header for
                // the extra charts.
                string chartTitle = entries != null && i < entries.Count && entries[i].IsBsonDocument ? entries[i].AsBsonDocument.GetStringOrDefault("title", "") : "";
                DataGridGraphControl chart = new DataGridGraphControl { MinHeight = 250 };
                // Each chart gets a fresh grid control of at least 250 pixels, built from that
                // entry's model document.
                chart.SetModel(new DataTableModel(chartModels[i].AsBsonDocument, false));
                chartsPanel.Children.Add(new GroupBox { Header = chartTitle, Content = chart, Margin = new Thickness(2) });
            }
            resultControl.Visibility = Visibility.Collapsed;
            chartsViewer.Visibility = Visibility.Visible;
        }

        #region IDataTableModelProvider

        int IDataTableModelProvider.NumberOfModels()
        {
            // Only ever one model or none.
            return resultModel != null ? 1 : 0;
        }

        DataTableModel IDataTableModelProvider.GetDataTableModel()
        {
            return resultModel;
        }

        List<IDataTableModelProvider.NamedModel> IDataTableModelProvider.GetAllDataTableModels()
        {
            List<IDataTableModelProvider.NamedModel> models = new List<IDataTableModelProvider.NamedModel>();
            if (resultModel != null)
                models.Add(new IDataTableModelProvider.NamedModel(IFCGetTitle(), resultModel, dataSetBox.GetDocumentOrNull()));
            return models;
        }

        string IDataTableModelProvider.GetFormTitle()
        {
            return IFCGetTitle();
        }

        BsonDocument IDataTableModelProvider.GetDataSet()
        {
            return dataSetBox.GetDocumentOrNull();
        }

        #endregion

        #region IFormControl

        public override void IFCSetTitle(string t)
        {
            lblTitle.Content = t;
            // The label is updated first, then the base class records the title.
            base.IFCSetTitle(t);
        }

        public override string IFCGetDatasetAsText()
        {
            // Empty text when no data set has been dropped; otherwise the data set's text form.
            return dataSetBox.IsEmpty() ? "" : dataSetBox.targetSet.GetAsString(0);
        }

        #endregion
    }
}
