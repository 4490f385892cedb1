/*
 * A scratch pad for building a data set in the filter box, counting it on the server on request
 * and dragging it out from the count label. When a view field is set, each filter change clears
 * the values grid and starts a profile of that field over the current set on a worker task. The
 * result is applied back on the UI thread only if the same field is still being viewed. The last
 * listed values model is what the panel's export buttons write out.
 */
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// The scratch pad of a data set: the set is built in the filter box (dropped sets,
    /// functions), counted on request, and dragged out from its count. With a view field, the
    /// values of that field within the set are listed with their counts.
    /// </summary>
    public partial class Scratch3Control : HostedFormControl
    {
        /// <summary>
        /// Cap on the number of distinct values the profile returns for the view field.
        /// </summary>
        private static int MAX_VALUES = 256;
        /// <summary>
        /// Null means no value list is shown, and ShowValues returns at once.
        /// </summary>
        private RField viewField = null;
        /// <summary>
        /// The last listed values, which the export buttons read; it is cleared whenever a new
        /// listing starts.
        /// </summary>
        private DJServer.BCommon.DataTableModel valuesModel = null;
        /// <summary>
        /// Mouse position recorded while the left button is up; a drag starts only once the pointer
        /// has moved far enough from it.
        /// </summary>
        private Point dragStart;
        PropPanelBase ppb = new PropPanelBase();

        public Scratch3Control() : base("Scratch")
        {
            ppb.Create(GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            // Each filter change resets the count and relists the values.
            filter.SetBaseFilterChanged(FilterChanged);
            // The panel's buttons that the scratch pad has no job for are hidden.
            controlPanel.SetCallback(ControlPanel_Click);
            foreach (UIElement b in new UIElement[] { controlPanel.T1, controlPanel.Table, controlPanel.GridTable, controlPanel.Rotate, controlPanel.T10, controlPanel.ExportIntoTable })
                b.Visibility = Visibility.Collapsed;
        }

        private void ControlPanel_Click(object sender, MouseButtonEventArgs e)
        {
            // Dispatches on the clicked element's Name; any other name is ignored.
            switch ((sender as FrameworkElement)?.Name)
            {
                case "Refresh":
                    Count();
                    break;
                case "Export":
                    global::BCommon.BTools.ExportModelToParquet(valuesModel);
                    break;
                case "ExportIntoWorkbook":
                    global::BCommon.BTools.ExportModelToExcel(valuesModel);
                    break;
                case "Help":
                    UISystem.OpenInlineHelp(GetType().Name);
                    break;
            }
        }

        /// <summary>
        /// Starts with the given set; with countNow the set is counted as soon as it shows.
        /// </summary>
        public Scratch3Control(BsonDocument dataSet, bool countNow) : this()
        {
            if (dataSet != null)
                filter.SetDataSet(new TargetSet(dataSet), true);
            // The count runs on Loaded, after the set above is in the filter.
            if (countNow)
                Loaded += (s, e) => Count();
        }

        /// <summary>
        /// A saved scratch report: its "dataSet" and, when present, its view field.
        /// </summary>
        public void InitializeWith(Report report)
        {
            if (report == null || report.def == null)
                return;
            // Without a report name, the current title is kept.
            title = report.name ?? title;
            IFCSetTitle(title);
            if (report.def.Contains("dataSet") && report.def["dataSet"].IsBsonDocument)
                filter.SetDataSet(new TargetSet(report.def["dataSet"].AsBsonDocument), true);
            if (report.def.Contains("viewField") && report.def["viewField"].IsString)
            {
                RField f = UIStructure.GetFieldFromEntity(report.def["viewField"].AsString);
                // An entity that no longer resolves to a field leaves the view mode unchanged.
                if (f != null)
                    SetDataViewerMode(f);
            }
        }

        public TargetSet GetDataset()
        {
            // With no set in the filter, an empty TargetSet is returned, so callers never get
            // null.
            return filter.GetTargetSetOrNull() ?? new TargetSet();
        }

        /// <summary>
        /// Lists the values of the field within the set.
        /// </summary>
        public void SetDataViewerMode(RField field)
        {
            viewField = field;
            lblViewField.Content = field != null ? field.GetExtendedName() : "";
            ShowValues();
        }

        private void FilterChanged()
        {
            // The old count no longer matches the changed set, so it is shown as pending.
            lblCount.Content = "...";
            ShowValues();
        }

        private void btnCount_Click(object sender, RoutedEventArgs e)
        {
            Count();
        }

        private void Count()
        {
            // The set is captured here so the reply's counts are applied to the set that was sent.
            TargetSet ts = GetDataset();
            lblCount.Content = "...";
            btnCount.IsEnabled = false;
            API.CountDataSet(false, UISystem.activeproject, ts, (_call) =>
            {
                ACountDataSet call = (ACountDataSet)_call;
                if (call.Succeeded())
                {
                    ts.ApplyCounts(call);
                    List<long> totals = ts.GetOuterTotalsCounts();
                    // Shows the last of the outer totals. On failure the label stays "..." but the
                    // button is enabled again.
                    if (totals != null && totals.Count > 0)
                        lblCount.Content = BaseTargetSet.nformat(totals[totals.Count - 1]);
                }
                btnCount.IsEnabled = true;
            });
        }

        private void ShowValues()
        {
            // Clears the grid and model first, so stale values never stay next to a changed set or
            // field.
            dtgValues.ItemsSource = null;
            valuesModel = null;
            if (viewField == null)
                return;
            string entity = viewField.GetExtendedName();
            TargetSet ts = filter.GetTargetSetOrNull();
            // The set is serialized on the UI thread before the worker task reads it.
            BsonDocument set = ts != null ? ts.Serialize() : null;
            string project = UISystem.activeproject;
            Task.Factory.StartNew(() =>
            {
                AGenProfile profile = null;
                try
                {
                    profile = API.Profile(project, entity, 0, set, false, 0, MAX_VALUES);
                    profile.Execute();
                }
                catch
                {
                    // Any exception from the request ends with no values shown.
                    profile = null;
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Drops a reply for a field that is no longer viewed. For example, a request
                    // for A is started, then B is set; A's reply fails the name check and is
                    // ignored.
                    if (viewField == null || viewField.GetExtendedName() != entity)
                        return;
                    if (profile != null && profile.Succeeded() && profile.model != null)
                    {
                        valuesModel = profile.model;
                        dtgValues.ItemsSource = profile.model.GetDataTableExcel().DefaultView;
                    }
                }));
            });
        }

        private void lblViewField_Drop(object sender, DragEventArgs e)
        {
            if (GlobalDrag.IsField() && GlobalDrag.AsField() != null)
            {
                // Rebuilds the dropped field's "table.field" entity to look it up.
                RField f = UIStructure.GetFieldFromEntity(GlobalDrag.AsField().Table + "." + GlobalDrag.AsField().Field);
                if (f != null)
                    SetDataViewerMode(f);
            }
        }

        private void lblCount_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                dragStart = e.GetPosition(this);
                return;
            }
            Point p = e.GetPosition(this);
            // The drag starts once the X and Y moves together reach the threshold; a move of 3 and
            // 2 counts as 5.
            if (Math.Abs(p.X - dragStart.X) + Math.Abs(p.Y - dragStart.Y) < global::BCommon.BTools.MOUSEMOVEDRAGDISTANCE)
                return;
            // With no dragged object, the drop side takes the set from this control (GlobalDrag
            // reads it through GetDataset).
            GlobalDrag.SetDraggedObject(this, null);
            global::BCommon.BTools.DoDragDrop(this, this, DragDropEffects.Copy);
        }

        #region IFormControl

        /// <summary>
        /// Descriptions are ignored by the scratch pad.
        /// </summary>
        public override void IFCSetDescription(string d)
        {
        }

        public override string IFCGetDatasetAsText()
        {
            TargetSet ts = filter.GetTargetSetOrNull();
            return ts != null ? ts.GetAsString(0) : "";
        }

        public override PropPanelBase GetPropertyPanel()
        {
            return ppb;
        }

        #endregion
    }
}
