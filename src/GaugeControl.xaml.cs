/*
 * Shows up to six gauges, one per field dropped into the data set list, each comparing a field's
 * statistics across the filtered base population with those of a dropped subset. Dropped fields
 * are appended to targetSets, which backs lstDataSets. SetupGauges lays out the panels, while
 * Calculate runs an AGaugeStats call on a task and hands each result index to LoadGauge. The
 * universe box filter, an optional secondary filter and droppedTargetSet all feed each
 * calculation, and a change to any of them or to the list triggers Calculate again. The same state
 * is written to and read back from a Report definition, and is exposed to hosts through the
 * report, serialization, model provider and API call interfaces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;

using DJServer.BCommon;
using MongoDB.Bson;
using Ookii.Dialogs.Wpf;

using static MelvaVex.GlobalDrag;


namespace MelvaVex
{
    public partial class GaugeControl : UserControl, IFormControl, ReportRendering, ICanSerializeReport, ISupportsSecondaryFilter , IDataTableModelProvider, IProducesDataModelReturningAPICall
    {
        #region GAUGE_MESSAGES_REQUIRED
        /// <summary>
        /// Description and redraw requests are accepted but do nothing, and IFCGetDescription
        /// returns a fixed text.
        /// </summary>
        public void IFCSetDescription(string d) { }
        public void IFCRedrawControl() { }
        #endregion
        #region WINDOW_AND_UI_MANAGEMENT
        /// <summary>
        /// Only one owner is consulted at a time: a window takes precedence over a tab in both
        /// IFCSetTitle and IFCGetTitle.
        /// </summary>
        private System.Windows.Window ownerWindow = null;
        private TabItemTool ownerTab = null;

        public void IFCSetOwner(System.Windows.Window w)
        {
            ownerWindow = w;
        } 
        
        public void IFCSetOwner(CustomControls.TabItemTool t)
        {
            ownerTab = t;
        }

        /// <summary>
        /// Last title passed to IFCSetTitle; IFCGetTitle falls back to it after the owners and the
        /// report name, and it is the title handed out through the API call interface.
        /// </summary>
        string title = "";

        public void IFCWindowClosing() { }
        public void IFCMouseMove(object sender, MouseEventArgs e) { }

        /// <summary>
        /// Stores the title, then shows it on the owner window if there is one, otherwise on the
        /// owner tab's label; with neither owner, only the stored field changes.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            title = t;
            if (ownerWindow != null)
            {                
                ownerWindow.Title = t;
                return;
            }

            if(ownerTab != null)
            {
                ownerTab.SetLabel(t);
            }
        }


        public string IFCGetDescription()
        {
            return "no description";
        }

        /// <summary>
        /// Resolves the title in a fixed order: window title, tab label, loaded report name, stored
        /// title, then the empty string. Once the control is hosted in a tab, the tab label
        /// therefore wins over the report name.
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
            {
                return ownerWindow.Title;
            }

            if (ownerTab != null)
            {
               return ownerTab.GetLabel();
            }

            if (report != null)
            {
                return report.name;
            }

            if (title != null)
                return title;

            return "";
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }
        
        #endregion
        /// <summary>
        /// Used for a new, empty gauge view; no definition is loaded, so targetSets starts empty
        /// and nothing is shown until a field is dropped.
        /// </summary>
        public GaugeControl()
        {
            InitializeComponent();
            UISystem.Style(this);
            Setup();
        }


        /// <summary>
        /// Opens a saved report. The definition is applied on the first Loaded event rather than
        /// here, and report must be set before that event fires because ReportLoaded reads
        /// report.def.
        /// </summary>
        public GaugeControl(Report _report)
        {
            InitializeComponent();
            UISystem.Style(this);
            Setup();
            
            report = _report;
            Loaded += Report_Loaded;
        }

        /// <summary>
        /// Unsubscribes first, so the definition is applied only once even if the Loaded event
        /// fires again. The cast is needed because ReportLoaded is an explicit interface
        /// implementation.
        /// </summary>
        void Report_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= Report_Loaded;
      
            ((ReportRendering)this).ReportLoaded(false);
            reportHasLoaded = true;
        }

        /// <summary>
        /// Binds lstDataSets directly to targetSets. A List raises no change notifications, so
        /// every edit to targetSets is followed by Items.Refresh to keep the list and the gauge
        /// indexes in step. Edits to the universe filter recalculate through FilterChanged.
        /// </summary>
        void Setup()
        {
            lstDataSets.ItemsSource = targetSets;
            universeBox.SetDataSet(null , false);
            universeBox.SetBaseFilterChanged(FilterChanged);

            // setup popup menus
            DSRemovePopup = FindResource("cmDSRemovePopup") as ContextMenu;
            Login.Scale(DSRemovePopup);

            // The clear-only menu is shown instead of the remove menu when the list has entries
            // but none is selected under the mouse.
            DSClearAllOnlyPopup = FindResource("cmDSClearOnlyPopup") as ContextMenu;
            Login.Scale(DSClearAllOnlyPopup);

        }

        #region INTERFACE_METHODS
        /// <summary>
        /// Builds the definition that ReportLoaded reads back: a version number, a "dataSets" array
        /// of entries each with "name" and, when present, "dataSet", and a "universe" document only
        /// when the universe filter is non-empty. Name and description come from the static fields
        /// of NameDescriptionDialog, so they reflect the last dialog shown; both callers shown
        /// overwrite the name afterwards. Any exception yields null.
        /// </summary>
        Report GetAsReport()
        {
            try
            {
                
                Report retV = new Report(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
                retV.type = this.GetType().ToString();
                retV.user = Login.GetUserName();
                retV.def = new BsonDocument();
                retV.def["version"] = 1;

                BsonArray dataSets = new BsonArray();
                foreach (CorrelationControl.DataSetsEntry dse in targetSets)
                {
                    BsonDocument dataSet = new BsonDocument();
                    dataSet["name"] = dse.name;
                    // An entry without a target set omits the key, and ReportLoaded reads that
                    // back as a null target set.
                    if (dse.targetSet != null)
                        dataSet["dataSet"] = dse.targetSet;
                    dataSets.Add(dataSet);
                }
                retV.def["dataSets"] = dataSets;

                TargetSet universe = universeBox.GetTargetSetOrNull();
                // An empty universe is left out, so on load ReportLoaded leaves the universe box
                // as Setup set it.
                if (universe != null && !universe.IsEmpty())
                {
                    retV.def["universe"] = universe.Serialize();
                }
             
     
                return retV;
            }
            catch { }
            return null;

        }
        #endregion



        #region GAUGE_FRAMEWORK
        private Report report;
        /// <summary>
        /// Subset dropped onto the gauge area. When set, each gauge shows range bands and a needle
        /// for this subset against the base statistics; when null, only base statistics are shown.
        /// </summary>
        private TargetSet droppedTargetSet = null;
        private DataTable dataTable = null;
        private int boxWhiskerRequirements;

        public List<string> keys = new List<string>();
        public List<string> values = new List<string>();
        public long rows = 0;

        private RField baseField = null;
        DataTableModel model = null;
        /// <summary>
        /// Set by SetAsCalculatingExternally, reported back by IsStillCalculatingExternally, and
        /// cleared by ReportLoaded.
        /// </summary>
        bool isCalculatingExternally = false;

        // needed for override interface
        object ownerContainer;
        /// <summary>
        /// Holds the model a host passes in through SetExternalModel.
        /// </summary>
        DataTableModel externalModel = null;

        /// <summary>
        /// The alternate dataset and its flag are set only for the duration of
        /// CalculateWithAlternateDataSet. While set, they replace the combined filter in
        /// GetProxyObject.
        /// </summary>
        BsonDocument alternateDataset = null;

        bool useAlternateDataSet = false;
        /// <summary>
        /// Reported by HasLoaded; set by both Report_Loaded and ReportLoaded, including when
        /// ReportLoaded fails partway.
        /// </summary>
        bool reportHasLoaded = false;

        /// <summary>
        /// Secondary filter from ISupportsSecondaryFilter, ANDed with the universe filter for
        /// calculation, export and the API call.
        /// </summary>
        TargetSet secondFilter = null;

        private ContextMenu DSRemovePopup;
        private ContextMenu DSClearAllOnlyPopup;

        /// <summary>
        /// Guards autoCalc_Checked: checking the box while this is true does not start a
        /// calculation.
        /// </summary>
        bool initializing = true;

        ContextMenu cmDeleteSegment = null; // might be outside the "TargetSet" range so need to delete directly
        /// <summary>
        /// Index into targetSets used by DeleteSegmentEntry; -1 means there is nothing to delete.
        /// </summary>
        int segmentToDelete;
        /// <summary>
        /// One entry per gauge, in display order: entry i feeds gauge i, so adding, removing or
        /// reordering entries changes which gauge shows which field.
        /// </summary>
        List<CorrelationControl.DataSetsEntry> targetSets = new List<CorrelationControl.DataSetsEntry>();

        /// <summary>
        /// Tags from the loaded report. They seed the save dialog and are replaced by the tags
        /// entered on each save.
        /// </summary>
        List<string> tags = null;

        /// <summary>
        /// Accent colour used for the hover state of the up and down labels.
        /// </summary>
        Color color = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#3591CF");
        SolidColorBrush whiteBrush = new SolidColorBrush();
        SolidColorBrush lightGrayBrush = new SolidColorBrush();

        /// <summary>
        /// Callback registered with the universe box in Setup, so any base filter edit
        /// recalculates.
        /// </summary>
        void FilterChanged()
        {
            Calculate(false);
        }

        void DroppedOnGrid(object sender, DragEventArgs e)
        {
            DoDrop();
        }

        /// <summary>
        /// Drops from this same control are ignored, so dragging its own combined set (see DoDrag)
        /// back onto itself cannot replace the subset. A drag carrying both a target set and a
        /// field is first converted with TranslateToDraggedValue. A TargetSet is then built from
        /// the drag with "or" logic, and only a non-empty result replaces droppedTargetSet; an
        /// empty drop keeps the previous subset and does not recalculate.
        /// </summary>
        void DoDrop() 
        {
            if (GetDraggedForm() == this)
                return;

            if(IsTargetSetAndField())
                TranslateToDraggedValue();

            TargetSet dropped = new TargetSet();
            dropped.DropWithLogic("or");
            if (!dropped.IsEmpty())
            {
                droppedTargetSet = dropped;
                Calculate(false);
            }
        }
        #endregion

        /// <summary>
        /// Dispatches toolbar commands by name; names other than the two handled here are ignored.
        /// </summary>
        private void controlcallback(string obj)
        {
            switch (obj)
            {
                case "ContentSave":
                    SaveReport();
                    break;
                case "ExportToExcel":
                    ToExcel();
                    break;


            }
        }

        /// <summary>
        /// Exports the current model to an .xlsx file chosen by the user. Nothing happens when
        /// there is no model, and an empty path from the save dialog ends the export without
        /// writing.
        /// </summary>
        void ToExcel()
        {
            DataTableModel model = GetModel();

            if (model != null)
            {
                string path = BTools.SaveLocatedFile("Export Excel File To", "Excel_Path", "Excel documents (.xlsx)|*.xlsx", ".xlsx");
                if (path == "")
                    return;

                BTools.ExcelWrite(model.GetDataTableExcel(), path, new int[] { 2 });
            }
        }

        DataTableModel GetModel()
        {
            return model;
        }

        /// <summary>
        /// Starts a drag carrying the filters up to and including position idx, where position 0 is
        /// the universe filter when one is set. With a universe and idx 2, idx becomes 1 and the
        /// payload is universe AND entry 0 AND entry 1; without a universe, idx 2 gives entries 0
        /// through 2. Each part is copied into a new TargetSet before being ANDed in.
        /// </summary>
        void DoDrag(int idx)
        {
            BsonDocument universe = null;
            // The universe is serialized here and rebuilt into a new TargetSet below, so the
            // payload does not hold the universe box's own object.
            if (!universeBox.IsEmpty())
            {
                universe = universeBox.targetSet.Serialize();
            }

            // create the merged target
            TargetSet tsd = new TargetSet();
            if (universe != null)
            {
                // add the universe filter set too
                tsd.AddTargetSet("and", new TargetSet(universe));
                idx--;
            }
            for (int n = 0; n <= idx; n++)
            {
                tsd.AddTargetSet("and", new TargetSet(targetSets[n].targetSet));
            }


            if (tsd != null)
            {                    // must use serialized version since the receiver should not share these object with multiple tsd's in use 
                BsonDocument _targetset = tsd.Serialize();
                if (_targetset != null)
                {
                    // The payload is registered with GlobalDrag, naming this control as the
                    // source, before DoDragDrop starts; that registration is how DoDrop recognises
                    // a drop from this same control.
                    SetDraggedObject(this, new DraggedTargetSet("", "Scratch", _targetset));
                    DragDrop.DoDragDrop(this, this, DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Returns focus to the main window when the hosting form closes.
        /// </summary>
        void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void lstDataSets_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // neat trick to automatically select the clicked item
            global::BCommon.BTools.SelectMousedOverListBoxItemContent(lstDataSets, e);


            // A selected entry gets the remove menu; entries with none selected get only the
            // clear-all menu; an empty list gets no menu at all.
            if (lstDataSets.SelectedValue != null)
            {
                DSRemovePopup.PlacementTarget = sender as ListView;
                DSRemovePopup.IsOpen = true;
            }
            else if (lstDataSets.Items.Count > 0)
            {
                DSClearAllOnlyPopup.PlacementTarget = sender as ListView;
                DSClearAllOnlyPopup.IsOpen = true;
            }

            var val = lstDataSets.SelectedValue;
        }

       

        private void lstDataSets_Drop(object sender, DragEventArgs e)
        {
            // Only six gauge panels exist, so a seventh field is refused before anything is added.
            if (lstDataSets.Items.Count >= 6)
            {
                MessageDialog.Show("", "Gauge field count limit exceeded");
                return;
            }

            // A drag carrying both a target set and a field is converted with
            // TranslateToDraggedField before the field check below.
            if (IsTargetSetAndField())
                TranslateToDraggedField();


            if (IsField())
            {
                e.Handled = true;
                var fld = AsField().FieldObject;
                GlobalDrag.DraggedField drag = AsField();
                if(drag != null)
                {
                    // The entry is named by the field's extended name and takes its target set
                    // from the drag.
                    targetSets.Add(new CorrelationControl.DataSetsEntry(drag.GetExtendedName(), drag.GrabTargetSet()));
                    // The refresh must come before SetupGauges, which reads the item count: after
                    // a third entry is added the count is 3, which reveals the third gauge.
                    lstDataSets.Items.Refresh();
                    SetupGauges(lstDataSets.Items.Count);
                    Calculate(false);
                }    
            }
        }

        /// <summary>
        /// Collects field names from the list items in display order, disables the control, shows a
        /// wait cursor, then runs AGaugeStats on a task after a half-second pause. The callback
        /// maps result index i to gauge i through LoadGauge. An exception while filling the gauges,
        /// such as a result array shorter than the list, stops filling at that gauge and is
        /// swallowed.
        /// </summary>
        private void Calculate(bool ignored = false)
        {
            List<string> fields = new List<string>();
            for (int i = 0; i < lstDataSets.Items.Count; i++)
            {
                fields.Add(lstDataSets.Items[i].ToString());
            }
           
            this.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.Sleep(500);
                // The universe filter, ANDed with any secondary filter, and the dropped subset are
                // passed on each run. A null droppedTargetSet means only the base statistics are
                // meaningful.
                AGaugeStats f = new AGaugeStats(UISystem.activeproject, fields, TargetSet.AndCopies(universeBox.targetSet, secondFilter), droppedTargetSet);
                f.ExecuteOnThread((_call) =>
                {
                    AGaugeStats call = (AGaugeStats)_call;
                    // The control is re-enabled before the result is checked, and the cursor is
                    // restored after the check, so a failed call still leaves the control usable.
                    this.IsEnabled = true;
                    if (call.Succeeded())
                    {
                        try
                        {
                            for (int i = 0; i < lstDataSets.Items.Count; i++)
                            {
                                // Every result array is indexed like the list, so these six values
                                // and call.fields[i] all belong to entry i.
                                double min = call.baseMin[i];
                                double max = call.baseMax[i];
                                double avg = call.baseAvg[i];
                                double tgt_min = call.targetMin[i];
                                double tgt_max = call.targetMax[i];
                                double tgt_avg = call.targetAvg[i];
                                LoadGauge(i, min, max, avg, tgt_min, tgt_max, tgt_avg, call.fields[i]);
                            }
                        }
                        catch { }
                    }
                    Mouse.OverrideCursor = null;
                });
            });
        }

        private void OldCalculate(bool ignored = false)
        {
            for (int i = 0; i < lstDataSets.Items.Count; i++)
            {
                GetStats(i, lstDataSets.Items[i].ToString());
            }
        }

        private void GetStats(int i, string fld)
        {

        }

        /// <summary>
        /// Lays out the six panels for a given count. A count of 0 hides every panel. Each other
        /// branch shows panels 1 through count and hides the rest, but makes visible only the gauge
        /// and two text blocks of the count-th panel, so the lower panels rely on earlier calls for
        /// their own elements; this is why ReportLoaded calls this method for every count from 1
        /// up. Counts above six match no branch and change nothing.
        /// </summary>
        private void SetupGauges(int gaugeCount)
        {
            if (gaugeCount == 0)
            {
                stkPanel1.Visibility = Visibility.Hidden;
                stkPanel2.Visibility = Visibility.Hidden;
                stkPanel3.Visibility = Visibility.Hidden;
                stkPanel4.Visibility = Visibility.Hidden;
                stkPanel6.Visibility = Visibility.Hidden;
                stkPanel5.Visibility = Visibility.Hidden;
                return;
            }
            if (gaugeCount == 1)
            {
                stkPanel3.SetValue(Grid.RowProperty, 0);
                stkPanel3.SetValue(Grid.ColumnProperty, 1);
                // One gauge: panel 1 spans all three columns and all three rows, and the middle
                // column shares space as a star column.
                colMiddle.Width = new GridLength(1, GridUnitType.Star);
                this.tlkGauge1.Visibility = Visibility.Visible;
                this.txtBlock1.Visibility = Visibility.Visible;
                this.txtBlock1a.Visibility = Visibility.Visible;
                this.stkPanel1.Visibility = Visibility.Visible;
                this.stkPanel2.Visibility = Visibility.Hidden;
                this.stkPanel3.Visibility = Visibility.Hidden;
                this.stkPanel4.Visibility = Visibility.Hidden;
                this.stkPanel6.Visibility = Visibility.Hidden;
                this.stkPanel5.Visibility = Visibility.Hidden;
                stkPanel1.SetValue(Grid.ColumnSpanProperty, 3);
                stkPanel1.SetValue(Grid.RowSpanProperty, 3);

                return;
            }
            if (gaugeCount == 2)
            {
                stkPanel3.SetValue(Grid.RowProperty, 0);
                stkPanel3.SetValue(Grid.ColumnProperty, 1);
                // Two gauges: the middle column narrows to a 20-pixel gap and both panels span two
                // rows.
                colMiddle.Width = new GridLength(20, GridUnitType.Pixel);
                this.tlkGauge2.Visibility = Visibility.Visible;
                this.txtBlock2.Visibility = Visibility.Visible;
                this.txtBlock2a.Visibility = Visibility.Visible;
                this.stkPanel1.Visibility = Visibility.Visible;
                this.stkPanel2.Visibility = Visibility.Visible;
                this.stkPanel3.Visibility = Visibility.Hidden;
                this.stkPanel4.Visibility = Visibility.Hidden;
                this.stkPanel6.Visibility = Visibility.Hidden;
                this.stkPanel5.Visibility = Visibility.Hidden;
                stkPanel1.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel1.SetValue(Grid.RowSpanProperty, 2);
                stkPanel2.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel2.SetValue(Grid.RowSpanProperty, 2);
                return;
            }
            if (gaugeCount == 3)
            {
                // Three gauges: panel 3 sits at row 0, column 1, the middle column returns to star
                // width, and all three panels span two rows.
                stkPanel3.SetValue(Grid.RowProperty, 0);
                stkPanel3.SetValue(Grid.ColumnProperty, 1);
                colMiddle.Width = new GridLength(1, GridUnitType.Star);
                this.tlkGauge3.Visibility = Visibility.Visible;
                this.txtBlock3.Visibility = Visibility.Visible;
                this.txtBlock3a.Visibility = Visibility.Visible;
                this.stkPanel1.Visibility = Visibility.Visible;
                this.stkPanel2.Visibility = Visibility.Visible;
                this.stkPanel3.Visibility = Visibility.Visible;
                this.stkPanel4.Visibility = Visibility.Hidden;
                this.stkPanel6.Visibility = Visibility.Hidden;
                this.stkPanel5.Visibility = Visibility.Hidden;
                stkPanel1.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel1.SetValue(Grid.RowSpanProperty, 2);
                stkPanel2.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel2.SetValue(Grid.RowSpanProperty, 2);
                stkPanel3.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel3.SetValue(Grid.RowSpanProperty, 2);

                return;
            }
            if (gaugeCount == 4)
            {
                // From four gauges on, panel 3 moves to row 1, column 0 and every panel takes a
                // single cell, giving a grid of smaller gauges.
                stkPanel3.SetValue(Grid.RowProperty, 1);
                stkPanel3.SetValue(Grid.ColumnProperty, 0);
                colMiddle.Width = new GridLength(20, GridUnitType.Pixel);
                this.tlkGauge4.Visibility = Visibility.Visible;
                this.txtBlock4.Visibility = Visibility.Visible;
                this.txtBlock4a.Visibility = Visibility.Visible;
                this.stkPanel1.Visibility = Visibility.Visible;
                this.stkPanel2.Visibility = Visibility.Visible;
                this.stkPanel3.Visibility = Visibility.Visible;
                this.stkPanel4.Visibility = Visibility.Visible;
                this.stkPanel6.Visibility = Visibility.Hidden;
                this.stkPanel5.Visibility = Visibility.Hidden;
                stkPanel1.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel1.SetValue(Grid.RowSpanProperty, 1);
                stkPanel2.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel2.SetValue(Grid.RowSpanProperty, 1);
                stkPanel3.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel3.SetValue(Grid.RowSpanProperty, 1);
                stkPanel4.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel4.SetValue(Grid.RowSpanProperty, 1);
                return;
            }
            if (gaugeCount == 5)
            {
                stkPanel3.SetValue(Grid.RowProperty, 1);
                stkPanel3.SetValue(Grid.ColumnProperty, 0);
                colMiddle.Width = new GridLength(1, GridUnitType.Star);
                this.tlkGauge5.Visibility = Visibility.Visible;
                this.txtBlock5.Visibility = Visibility.Visible;
                this.txtBlock5a.Visibility = Visibility.Visible;
                this.stkPanel1.Visibility = Visibility.Visible;
                this.stkPanel2.Visibility = Visibility.Visible;
                this.stkPanel3.Visibility = Visibility.Visible;
                this.stkPanel4.Visibility = Visibility.Visible;
                this.stkPanel5.Visibility = Visibility.Visible;
                this.stkPanel6.Visibility = Visibility.Hidden;
                stkPanel1.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel1.SetValue(Grid.RowSpanProperty, 1);
                stkPanel2.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel2.SetValue(Grid.RowSpanProperty, 1);
                stkPanel3.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel3.SetValue(Grid.RowSpanProperty, 1);
                stkPanel4.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel4.SetValue(Grid.RowSpanProperty, 1);
                stkPanel5.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel5.SetValue(Grid.RowSpanProperty, 1);
                return;
            }
            if (gaugeCount == 6)
            {
                stkPanel3.SetValue(Grid.RowProperty, 1);
                colMiddle.Width = new GridLength(1, GridUnitType.Star);
                stkPanel3.SetValue(Grid.ColumnProperty, 0);
                this.tlkGauge6.Visibility = Visibility.Visible;
                this.txtBlock6.Visibility = Visibility.Visible;
                this.txtBlock6a.Visibility = Visibility.Visible;
                this.stkPanel1.Visibility = Visibility.Visible;
                this.stkPanel2.Visibility = Visibility.Visible;
                this.stkPanel3.Visibility = Visibility.Visible;
                this.stkPanel4.Visibility = Visibility.Visible;
                this.stkPanel5.Visibility = Visibility.Visible;
                this.stkPanel6.Visibility = Visibility.Visible;
                stkPanel1.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel1.SetValue(Grid.RowSpanProperty, 1);
                stkPanel2.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel2.SetValue(Grid.RowSpanProperty, 1);
                stkPanel3.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel3.SetValue(Grid.RowSpanProperty, 1);
                stkPanel4.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel4.SetValue(Grid.RowSpanProperty, 1);
                stkPanel5.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel5.SetValue(Grid.RowSpanProperty, 1);
                stkPanel6.SetValue(Grid.ColumnSpanProperty, 1);
                stkPanel6.SetValue(Grid.RowSpanProperty, 1);
                return;
            }
        }

        /// <summary>
        /// Fills one gauge from one result; gaugeCount is the 0-based gauge index here. The scale
        /// runs from the base min to the base max. With a dropped subset, three bands split that
        /// scale at the subset's min and max, the needle shows the subset average and the marker
        /// shows the base average. For example, base 0 to 100 with subset 20 to 60 and averages 45
        /// (subset) and 50 (base) gives bands 0–20, 20–60 and 60–100, the needle at 45 and the
        /// marker at 50. Without a subset, the marker is hidden and the needle shows the base
        /// average.
        /// </summary>
        private void LoadGauge(int gaugeCount, double stats_min, double stats_max, double stats_avg, 
            double target_min, double target_max, double target_avg, string fld)
        {
            if (gaugeCount == 0)
            {
                this.scale1.Min = stats_min;
                this.scale1.Max = stats_max;
                if (droppedTargetSet != null)
                {
                    this.rangea1.Min = stats_min;
                    this.rangea1.Max = target_min;
                    this.rangeb1.Min = target_min;
                    this.rangeb1.Max = target_max;
                    this.rangec1.Min = target_max;
                    this.rangec1.Max = stats_max;
                    this.needle1.Value = target_avg;
                    this.marker1.Value = stats_avg;
                    this.marker1.Visibility = Visibility.Visible;
                    this.rangea1.Visibility = Visibility.Visible;
                    this.rangeb1.Visibility = Visibility.Visible;
                    this.rangec1.Visibility = Visibility.Visible;
                }
                else
                {
                    // Gauge 1 hides its bands and shows them again when a subset arrives. The
                    // other gauges instead collapse their bands to zero width.
                    this.rangea1.Visibility = Visibility.Hidden;
                    this.rangeb1.Visibility = Visibility.Hidden;
                    this.rangec1.Visibility = Visibility.Hidden;
                    this.marker1.Visibility = Visibility.Hidden;
                    this.needle1.Value = stats_avg;
                }
                txtBlock1.Text = fld;
                return;

            }
            if (gaugeCount == 1)
            {
                this.scale2.Min = stats_min;
                this.scale2.Max = stats_max;
                if (droppedTargetSet != null)
                {
                    this.rangea2.Min = stats_min;
                    this.rangea2.Max = target_min;
                    this.rangeb2.Min = target_min;
                    this.rangeb2.Max = target_max;
                    this.rangec2.Min = target_max;
                    this.rangec2.Max = stats_max;
                    this.needle2.Value = target_avg;
                    this.marker2.Value = stats_avg;
                    this.marker2.Visibility = Visibility.Visible;
                }
                else
                {
                    this.marker2.Visibility = Visibility.Hidden;
                    // Setting each Max to its Min collapses the band without touching visibility,
                    // so the next subset result only needs to set new bounds.
                    this.rangea2.Max = this.rangea2.Min;
                    this.rangeb2.Max = this.rangeb2.Min;
                    this.rangec2.Max = this.rangec2.Min;
                    this.needle2.Value = stats_avg;
                }
                txtBlock2.Text = fld;
                return;
            }
            if (gaugeCount == 2)
            {
                this.scale3.Min = stats_min;
                this.scale3.Max = stats_max;
                if (droppedTargetSet != null)
                {
                    this.rangea3.Min = stats_min;
                    this.rangea3.Max = target_min;
                    this.rangeb3.Min = target_min;
                    this.rangeb3.Max = target_max;
                    this.rangec3.Min = target_max;
                    this.rangec3.Max = stats_max;
                    this.needle3.Value = target_avg;
                    this.marker3.Value = stats_avg;
                    this.marker3.Visibility = Visibility.Visible;
                }
                else
                {
                    this.marker3.Visibility = Visibility.Hidden;
                    this.rangea3.Max = this.rangea3.Min;
                    this.rangeb3.Max = this.rangeb3.Min;
                    this.rangec3.Max = this.rangec3.Min;
                    this.needle3.Value = stats_avg;
                }
                txtBlock3.Text = fld;
                return;
            }
            if (gaugeCount == 3)
            {
                this.scale4.Min = stats_min;
                this.scale4.Max = stats_max;
                if (droppedTargetSet != null)
                {
                    this.rangea4.Min = stats_min;
                    this.rangea4.Max = target_min;
                    this.rangeb4.Min = target_min;
                    this.rangeb4.Max = target_max;
                    this.rangec4.Min = target_max;
                    this.rangec4.Max = stats_max;
                    this.needle4.Value = target_avg;
                    this.marker4.Value = stats_avg;
                    this.marker4.Visibility = Visibility.Visible;
                }
                else
                {
                    this.marker4.Visibility = Visibility.Hidden;
                    this.rangea4.Max = this.rangea4.Min;
                    this.rangeb4.Max = this.rangeb4.Min;
                    this.rangec4.Max = this.rangec4.Min;
                    this.needle4.Value = stats_avg;
                }
                txtBlock4.Text = fld;
                return;
            }
            if (gaugeCount == 4)
            {
                this.scale5.Min = stats_min;
                this.scale5.Max = stats_max;
                if (droppedTargetSet != null)
                {
                    this.rangea5.Min = stats_min;
                    this.rangea5.Max = target_min;
                    this.rangeb5.Min = target_min;
                    this.rangeb5.Max = target_max;
                    this.rangec5.Min = target_max;
                    this.rangec5.Max = stats_max;
                    this.needle5.Value = target_avg;
                    this.marker5.Value = stats_avg;
                    this.marker5.Visibility = Visibility.Visible;
                }
                else
                {
                    this.marker5.Visibility = Visibility.Hidden;
                    this.rangea5.Max = this.rangea5.Min;
                    this.rangeb5.Max = this.rangeb5.Min;
                    this.rangec5.Max = this.rangec5.Min;
                    this.needle5.Value = stats_avg;
                }
                txtBlock5.Text = fld;
                return;
            }
            if (gaugeCount == 5)
            {
                this.scale6.Min = stats_min;
                this.scale6.Max = stats_max;
                if (droppedTargetSet != null)
                {
                    this.rangea6.Min = stats_min;
                    this.rangea6.Max = target_min;
                    this.rangeb6.Min = target_min;
                    this.rangeb6.Max = target_max;
                    this.rangec6.Min = target_max;
                    this.rangec6.Max = stats_max;
                    this.needle6.Value = target_avg;
                    this.marker6.Value = stats_avg;
                    this.marker6.Visibility = Visibility.Visible;
                }
                else
                {
                    this.marker6.Visibility = Visibility.Hidden;
                    this.rangea6.Max = this.rangea6.Min;
                    this.rangeb6.Max = this.rangeb6.Min;
                    this.rangec6.Max = this.rangec6.Min;
                    this.needle6.Value = stats_avg;
                }
                txtBlock6.Text = fld;
                return;
            }
        }


        /// <summary>
        /// Manual run for when auto-calculate is off; the auto-calculate handlers disable and
        /// enable this button.
        /// </summary>
        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate(true);
        }

        /// <summary>
        /// Removes the selected entry and recalculates; with no selection the index is -1 and
        /// nothing is removed.
        /// </summary>
        private void miDSRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveListEntry("datasets", lstDataSets.SelectedIndex);
            Calculate(false);
        }

        private void miDSClearAll_Click(object sender, RoutedEventArgs e)
        {
            RemoveAllEntries("datasets");
            Calculate(false);
        }

        /// <summary>
        /// Empties targetSets, refreshes the list, recalculates, then hides every gauge panel
        /// through SetupGauges with a count of 0.
        /// </summary>
        private void RemoveAllEntries(string type)
        {
            targetSets.RemoveRange(0, targetSets.Count);
            lstDataSets.Items.Refresh();
            Calculate(false);
            SetupGauges(lstDataSets.Items.Count);
        }

        /// <summary>
        /// An index of -1 (no selection) is ignored. Otherwise the entry is removed, the entries
        /// after it move down one gauge position, and the layout is redone for the smaller count.
        /// </summary>
        private void RemoveListEntry(string type, int idx)
        {
            if (idx != -1)
            {
                targetSets.RemoveAt(idx);
                lstDataSets.Items.Refresh();
                SetupGauges(lstDataSets.Items.Count);
                Calculate(false);
            }
        }

        /// <summary>
        /// Checking auto-calculate disables the manual Run button, and recalculates unless the
        /// control is still initializing.
        /// </summary>
        private void autoCalc_Checked(object sender, RoutedEventArgs e)
        {
            btnRun.IsEnabled = false;
            if (!initializing)
            {
                Calculate();
            }
        }

        private void autoCalc_UnChecked(object sender, RoutedEventArgs e)
        {
            btnRun.IsEnabled = true;
        }

        /// <summary>
        /// Moves the selected entry up one place; the first entry or no selection does nothing.
        /// Because entry order is gauge order, the recalculation redraws the two swapped gauges.
        /// </summary>
        private void lblUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int index = lstDataSets.SelectedIndex;
            if (index > 0)
            {
                CorrelationControl.DataSetsEntry ds = targetSets[index];
                targetSets.RemoveAt(index);
                targetSets.Insert(index - 1, ds);
                lstDataSets.Items.Refresh();
                Calculate();
            }
        }

        /// <summary>
        /// Moves the selected entry down one place; the bounds check rejects the last entry and no
        /// selection (index -1).
        /// </summary>
        private void lblDown_MouseDown(object sender, MouseButtonEventArgs e)
        {

            int index = lstDataSets.SelectedIndex;
            if (index >= 0 && index < targetSets.Count - 1)
            {
                CorrelationControl.DataSetsEntry ds = targetSets[index];
                targetSets.RemoveAt(index);
                targetSets.Insert(index + 1, ds);
                lstDataSets.Items.Refresh();
                Calculate();
            }
        }

        /// <summary>
        /// Hover feedback: the label takes the accent colour on enter and returns to dark slate
        /// gray on leave; the down label below does the same.
        /// </summary>
        private void lblUp_MouseEnter(object sender, MouseEventArgs e)
        {
            lblUp.Foreground = new SolidColorBrush(color);
        }

        private void lblUp_MouseLeave(object sender, MouseEventArgs e)
        {
            lblUp.Foreground = new SolidColorBrush(Colors.DarkSlateGray);
        }

        private void lblDown_MouseEnter(object sender, MouseEventArgs e)
        {
            lblDown.Foreground = new SolidColorBrush(color);
        }

        private void lblDown_MouseLeave(object sender, MouseEventArgs e)
        {
            lblDown.Foreground = new SolidColorBrush(Colors.DarkSlateGray);
        }

        bool IFormControl.AnswersWhatsThis() { return true; }

        /// <summary>
        /// Builds a plain-text description: the universe filter first when it is non-empty, then
        /// each entry's name followed by its filter rendered with GetAsString(1). Any exception
        /// returns the empty string.
        /// </summary>
        string IFormControl.WhatsThis()
        {
            try
            {
                string retV = "Funnel Report\r\n\r\n";
                if (!universeBox.targetSet.IsEmpty())
                {
                    retV += "Universe:\r\n";
                    retV += universeBox.targetSet.GetAsString(1);
                }

                foreach (CorrelationControl.DataSetsEntry dse in targetSets)
                {
                    retV += "\r\n\r\n" + dse.name + ":\r\n";
                    TargetSet ts = new TargetSet(dse.targetSet);
                    retV += ts.GetAsString(1);
                }
                return retV;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Minimum host size of 900 by 600 reported to the container.
        /// </summary>
        int IFormControl.GetMinWidth() { return 900; }
        int IFormControl.GetMinHeight() { return 600; }

        private void lblSave_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SaveReport();
        }

       

        #region REPORT_RENDERING
        /// <summary>
        /// No alternate display control is used; the call is accepted and ignored.
        /// </summary>
        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
        }

        /// <summary>
        /// Rebuilds the entries and universe from report.def. Every entry must hold "name"; a
        /// missing "dataSet" loads as null. Otherwise the exception stops the load partway and the
        /// method returns false. reportHasLoaded is set first, so it is true even when loading fails.
        /// </summary>
        bool ReportRendering.ReportLoaded(bool IsInWorkbook = false)
        {
            // The gauges always calculate on a task, so a host never waits for them.
            isCalculatingExternally = false;
            try
            {
                reportHasLoaded = true;

                // load the series entries
                BsonDocument def = report.def;
                // Tags are kept so the save dialog can offer them again.
                tags = report.tags;

                var seriesArray = def["dataSets"].AsBsonArray;
                foreach (BsonDocument ts in seriesArray)
                {
                    // Entries are appended to whatever targetSets already holds. A missing "name"
                    // throws here and ends the load.
                    CorrelationControl.DataSetsEntry dse = new CorrelationControl.DataSetsEntry(ts["name"].AsString, ts.Contains("dataSet") ? ts["dataSet"].AsBsonDocument : null);
                    targetSets.Add(dse);
                }
                lstDataSets.Items.Refresh();
                // SetupGauges reveals only the last gauge of each count, so for three entries the
                // calls for 1, 2 and 3 in turn make all three gauges visible.
                for (int n = 1; n <= lstDataSets.Items.Count; n++)
                    SetupGauges(n);


                // load the universal filter set (if it exists)
                if (def.Contains("universe"))
                {
                    TargetSet universe = new TargetSet(def["universe"].AsBsonDocument);
                    universeBox.SetDataSet(universe, false);
                }


                // The filter expander is collapsed after loading, and the first calculation
                // starts.
                expander.IsExpanded = false;
                Calculate();

                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A host marks the control as calculating externally; the flag is only read back by
        /// IsStillCalculatingExternally and cleared by ReportLoaded.
        /// </summary>
        void ReportRendering.SetAsCalculatingExternally()
        {
            isCalculatingExternally = true;
        }

        bool ReportRendering.IsStillCalculatingExternally()
        {
            return isCalculatingExternally;
        }

        /// <summary>
        /// Records the owner and returns a new DataGridFunnelControl bound to that owner for the
        /// host to display.
        /// </summary>
        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            ownerContainer = owner;
            DataGridFunnelControl retV = new DataGridFunnelControl();
            retV.SetOwnerContainer(owner);
            return retV;
        }

        void ReportRendering.SetExternalModel(DataTableModel model)
        {
            externalModel = model;
        }

        /// <summary>
        /// Sets the alternate dataset and flag, calls Calculate, then clears both. Exceptions from
        /// Calculate are swallowed, so the flags are reset on both paths.
        /// </summary>
        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument dataSet)
        {
            alternateDataset = dataSet;
            useAlternateDataSet = true;
            try
            {
                Calculate(false);
            }
            catch { }

            alternateDataset = null;
            useAlternateDataSet = false;
        }

        /// <summary>
        /// The control serializes as a single report.
        /// </summary>
        int ICanSerializeReport.NumberOfReports()
        {
            return 1;

        }

        bool ICanSerializeReport.HasLoaded()
        {
            return reportHasLoaded;
        }


        /// <summary>
        /// Builds the definition with GetAsReport, then replaces its name and description with the
        /// host's values before serializing.
        /// </summary>
        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, object srcControl)
        {
            Report retV = GetAsReport();
            retV.name = n;
            retV.description = d;

            return retV.Serialize();
        }

        void ICanSerializeReport.CloseWindow()
        {
        }
        #endregion
        #region IMPLIMENT_SUPPORTS_SECONDARY_FILTER
        /// <summary>
        /// Stores the secondary filter and recalculates on each call. From then on it is ANDed with
        /// the universe filter.
        /// </summary>
        void ISupportsSecondaryFilter.SetFilter(TargetSet ts, bool doCalculate)
        {
            secondFilter = ts;
            Calculate(false);

        }

        /// <summary>
        /// Dropping the secondary filter leaves only the universe filter, and a recalculation
        /// follows.
        /// </summary>
        void ISupportsSecondaryFilter.ClearFilter()
        {
            secondFilter = null;
            Calculate(false);

        }
        #endregion

        int IDataTableModelProvider.NumberOfModels()
        {
            return 1;
        }

        List<IDataTableModelProvider.NamedModel> IDataTableModelProvider.GetAllDataTableModels()
        {
            return null;
        }
        /// <summary>
        /// Returns the same model that the Excel export uses.
        /// </summary>
        DataTableModel IDataTableModelProvider.GetDataTableModel()
        {
            return GetModel();

        }

        /// <summary>
        /// Combines every filter into one dataset for export. The universe and secondary filters,
        /// ANDed, form the first step, and each entry's target set is ANDed on top. With universe
        /// U, no secondary filter and entries A and B, the result is U AND A AND B. An empty result
        /// returns null rather than an empty document.
        /// </summary>
        BsonDocument IDataTableModelProvider.GetDataSet() // needed for export to wrokbooks
        {
            // since we can have muliple targetsets we must A-N-D them together
            TargetSet ts = TargetSet.AndCopies(universeBox.targetSet, secondFilter);

            TargetSet retV = new TargetSet();
            // add an AND step for the universe filter condition(s)
            if (ts != null)
            {
                retV.AddTargetSet("and", ts);
            }

            // and the final target sets on that
            foreach (CorrelationControl.DataSetsEntry dse in targetSets)
            {
                retV.AddTargetSet("and", new TargetSet(dse.targetSet));
            }

            if (retV != null && !retV.IsEmpty())
            {
                return retV.Serialize();
            }
            return null;
        }

        string IDataTableModelProvider.GetFormTitle()
        {
            return IFCGetTitle();
        }

  

        /// <summary>
        /// Removes targetSets[segmentToDelete] and recalculates. A value of -1 skips the removal,
        /// and an out-of-range index throws inside the try and is swallowed.
        /// </summary>
        private void DeleteSegmentEntry(object sender, RoutedEventArgs e)
        {
            try
            {
                if (segmentToDelete != -1)
                {
                    targetSets.RemoveAt(segmentToDelete);
                    lstDataSets.Items.Refresh();
                    Calculate(false);
                }
            }
            catch { }

        }


        /// <summary>
        /// Builds the API call for the host from the universe and secondary filters ANDed together,
        /// or from the alternate dataset in their place while CalculateWithAlternateDataSet runs.
        /// The filter is serialized and passed with all entries; a null combined filter is passed
        /// as null.
        /// </summary>
        ABase IProducesDataModelReturningAPICall.GetProxyObject()
        {

            TargetSet ts = TargetSet.AndCopies(universeBox.targetSet, secondFilter);

            if (useAlternateDataSet && alternateDataset != null)
            {
                ts = new TargetSet(alternateDataset);
            }

            return new AFunnel(UISystem.activeproject, ts != null ? ts.Serialize() : null, targetSets);
        }

        /// <summary>
        /// Always returns an empty state document.
        /// </summary>
        BsonDocument IProducesDataModelReturningAPICall.GetControlState()
        {
            var doc = new BsonDocument();
           
            return doc;
        }

        string IProducesDataModelReturningAPICall.GetDataModelRenderingControlName()
        {
            return "";
        }

        /// <summary>
        /// Returns the stored title, not the owner-derived one from IFCGetTitle.
        /// </summary>
        string IProducesDataModelReturningAPICall.GetTitle()
        {
            return title;
        }

        /// <summary>
        /// Hover highlight for toolbar icons; senders that are not PackIcons are ignored.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            var button = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (button != null)
            {
                button.Background = lightGrayBrush;
            }
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            var button = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (button != null)
            {
                button.Background = whiteBrush;
            }
        }

        /// <summary>
        /// Shows the name dialog seeded with the current title and tags, then saves through
        /// Report.Add. The name comes from the dialog's static fileName and the tags from its text
        /// box. The stored tags are replaced before the save, so they change even if Report.Add
        /// fails. On success the title is updated and the main window's report list refreshed; on
        /// failure Report.Add's message is shown. Cancelling saves nothing, and exceptions are
        /// swallowed.
        /// </summary>
        private void SaveReport()
        {
            NameDescriptionDialog nd = new NameDescriptionDialog(IFCGetTitle());
            nd.Title = "Save Report";
            nd.SetTags(tags);

            nd.lblName.Content = "Name:";
            nd.Owner = MainWindow.main;
            nd.ShowDialog();

            if (NameDescriptionDialog.cancelled)
                return;

            try
            {
                Report rep = GetAsReport();
                rep.name = NameDescriptionDialog.fileName;
                rep.tags = BTools.ProcessTags(nd.txtTags.Text);
                tags = rep.tags;

                string message = "";
                if (Report.Add(rep , ref message))
                {
                    IFCSetTitle(rep.name);
                    MainWindow.RefreshReports();
                }
                else
                {
                    MessageDialog.Show("Error Saving Report", message, MessageBoxButton.OK);
                }
            }
            catch { };
        }

        ContextMenu cmClearTargetset;

        /// <summary>
        /// Offers Clear DataSet only when a dropped subset exists; the menu is rebuilt on each
        /// right click.
        /// </summary>
        private void mainGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (droppedTargetSet != null)
            {
                cmClearTargetset = new ContextMenu();
                cmClearTargetset.Items.Add(MenuHelper.CreateMenu("Clear DataSet", ClearTargetSet_Click));
                Login.Scale(cmClearTargetset);

                cmClearTargetset.IsOpen = true;
            }
        }

        /// <summary>
        /// Clearing the subset returns the gauges to base statistics only: LoadGauge then hides the
        /// markers and bands and points each needle at the base average.
        /// </summary>
        private void ClearTargetSet_Click(object sender, RoutedEventArgs e)
        {
            droppedTargetSet = null;
            Calculate(false);
        }

        #region FORMCONTROL_IFACE
        public void AddTemplateDefinitions(BsonDocument def)
        {

        }

        void IFormControl.PaletteUpdating() { }

        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return null;
        }
        #endregion //FORMCONTROL_IFACE

        /// <summary>
        /// Copies the given region of gmain to the clipboard through BTools and returns the image
        /// read back from the clipboard; any failure returns null.
        /// </summary>
        public BitmapSource ImageToClipboard(Rect rect)
        {
            try
            {
                BTools.ImageToClipboard(gmain, false, rect);
                return Clipboard.GetImage();
            }
            catch { }
            return null;
        }
    }
}
