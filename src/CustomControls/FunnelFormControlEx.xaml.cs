/*
 * Holds the funnel stages in targetSets, which is also the ItemsSource of the list; it is a plain
 * List, so each change is followed by Items.Refresh. Adding, removing and loading stages, changing
 * the universe and pressing Run all call Calculate. Calculate builds an AFunnel from the active
 * project, the serialized universe or null, and a copy of the stages, then runs it off the UI
 * thread. The resulting model, or an error model, goes to funnelControl. A report passed to the
 * second constructor is read on the first Loaded event and then calculated.
 */
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// A funnel report: the data sets dropped on the list are the stages, counted in order over
    /// the universe (all records when it is empty); the result shows as a funnel. A saved report
    /// keeps the stages under "dataSets" ({name, dataSet}) and the universe under "universe".
    /// </summary>
    public partial class FunnelFormControlEx : HostedFormControl
    {
        private Report report = null;
        /// <summary>
        /// List order is the stage order sent to the server.
        /// </summary>
        private List<CorrelationControl.DataSetsEntry> targetSets = new List<CorrelationControl.DataSetsEntry>();

        public FunnelFormControlEx() : base("Funnel", 600, 400)
        {
            InitializeComponent();
            UISystem.Style(this);
            lstDataSets.ItemsSource = targetSets;
            funnelControl.HideLeftTools();
            funnelControl.SetDisplayMode(1);
            // A change of universe recalculates straight away.
            universeBox.SetBaseFilterChanged(Calculate);
        }

        public FunnelFormControlEx(Report _report) : this()
        {
            report = _report;
            Loaded += Report_Loaded;
        }

        /// <summary>
        /// Loaded fires again each time the control is re-attached, so the report is read once.
        /// </summary>
        private void Report_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means a read that fails is not tried again.
            Loaded -= Report_Loaded;
            // A malformed definition, such as a missing "dataSets" or wrong value types, throws
            // and is swallowed; stages read before the throw stay, and Calculate is not reached.
            try
            {
                IFCSetTitle(report.name);
                description = report.description;
                BsonDocument def = report.def;
                // Each entry needs a "name" string and a "dataSet" document.
                foreach (BsonDocument ts in def["dataSets"].AsBsonArray)
                {
                    targetSets.Add(new CorrelationControl.DataSetsEntry(ts["name"].AsString, ts["dataSet"].AsBsonDocument));
                }
                lstDataSets.Items.Refresh();
                if (def.Contains("universe"))
                {
                    universeBox.SetDataSet(new TargetSet(def["universe"].AsBsonDocument), true);
                }
                // With no stages, Calculate returns without doing anything.
                Calculate();
            }
            catch { }
        }

        protected override IEmbeddedDisplayControl StyledControl => funnelControl;

        private void lstDataSets_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            BsonDocument set = GlobalDrag.GrabTargetSet();
            if (set == null)
                return;
            GlobalDrag.DraggedTargetSet dragged = GlobalDrag.AsTargetSet();
            // With no name from the drag, the stage is numbered after the current count: with two
            // stages, the new one is "Stage 3".
            string name = dragged != null && !string.IsNullOrEmpty(dragged.Name) ? dragged.Name : "Stage " + (targetSets.Count + 1);
            targetSets.Add(new CorrelationControl.DataSetsEntry(name, set));
            lstDataSets.Items.Refresh();
            Calculate();
        }

        private void miRemove_Click(object sender, RoutedEventArgs e)
        {
            int i = lstDataSets.SelectedIndex;
            if (i < 0 || i >= targetSets.Count)
                return;
            targetSets.RemoveAt(i);
            lstDataSets.Items.Refresh();
            Calculate();
        }

        private void miClearAll_Click(object sender, RoutedEventArgs e)
        {
            targetSets.Clear();
            lstDataSets.Items.Refresh();
            // The display is cleared directly, because Calculate returns early when there are no
            // stages.
            funnelControl.ClearAll();
        }

        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        private void Calculate()
        {
            // With no stages, the display keeps whatever it showed before.
            if (targetSets.Count == 0)
                return;
            TargetSet universe = universeBox.GetTargetSetOrNull();
            // The call gets a copy, so edits made on the UI thread while it runs don't change its
            // stages.
            AFunnel call = new AFunnel(UISystem.activeproject, universe != null ? universe.Serialize() : null, new List<CorrelationControl.DataSetsEntry>(targetSets));
            // The form stays disabled until the completion step, which RunOffUIThread schedules
            // even when Execute throws.
            IsEnabled = false;
            RunOffUIThread(call, () =>
            {
                IsEnabled = true;
                // A failure is shown inside the funnel as a model built from the call's error
                // text.
                if (call.Succeeded() && call.model != null)
                    funnelControl.SetModel(call.model, null);
                else
                    funnelControl.SetModel(DataTableModel.FromErrorString(call.ReportErrors("")), null);
            });
        }

        #region IFormControl

        public override string IFCGetDatasetAsText()
        {
            // An empty universe gives "".
            return universeBox.IsEmpty() ? "" : universeBox.targetSet.GetAsString(0);
        }

        #endregion
    }
}
