/*
 * Hosts a query-matrix report as a WPF user control: a setup grid edits the row entries, column
 * headers and per-column countAt values, and a DataGridGraphControl shows the computed matrix.
 * State moves between the setup grid and this class's fields through
 * QueryMatrixSetupHelper.SetState and GetState. Calculate builds an AQueryMatrix from those
 * fields, the dropped data set and any secondary filter via GetProxyObject, runs it on a
 * background task and pushes the resulting model into the active grid on the dispatcher. Reports
 * are written by GetAsReport into a BsonDocument definition and restored by LoadFromDefinition
 * when ReportLoaded runs. In dashboards, GetNewControl or SetAlternateControl substitute another
 * grid that GetActiveControl then returns everywhere, and an external model bypasses the query
 * entirely.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using DJServer.BCommon;
using Telerik.Windows.Controls;
using MongoDB.Bson;
using MelvaVex.CustomControls;
using MelvaVex.BCommon;
using BCommon;

using RadioButton = System.Windows.Controls.RadioButton;
using MelvaVex.Proxy;
using System.Threading.Tasks;
using static MFProfileControl.ProcessItem;
using MFProfileControl;
using ClosedXML.Excel;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace MelvaVex
{
    public partial class QueryMatrix : UserControl, IFormControl, ReportRendering, ICanSerializeReport, ISupportsSecondaryFilter, IDataTableModelProvider, IEmbeddedDisplayControl, ISupportsExcelWorksheet, IProducesDataModelReturningAPICall, IGetSelectedTargetSet
    {
        /// <summary>
        /// Column headers of the matrix; refreshed from the setup grid by helper.GetState before
        /// every save, and passed to AQueryMatrix.
        /// </summary>
        public List<string> reportHeaders = new List<string>();
        /// <summary>
        /// Per-column table names, indexed by the selected cell's display index in DoDrag;
        /// LoadFromDefinition pads it with "" so there are at least as many entries as headers.
        /// </summary>
        public List<string> countAt = new List<string>();

        /// <summary>
        /// Row definitions; each entry is read for a "label" string plus "columns" and "dataSets"
        /// arrays, and GetSelectedTargetSet picks dataSets[column] of the row whose label matches.
        /// </summary>
        BsonArray reportEntries = new BsonArray();
        /// <summary>
        /// Passed by ref to the setup helper and serialized under "graphOptions", so the helper and
        /// the saved definition share one options object.
        /// </summary>
        AQueryMatrix.GraphOptions graphOptions = new AQueryMatrix.GraphOptions();

        Window ownerWindow;
        TabItemTool ownerTab;
        /// <summary>
        /// Model most recently shown or assigned; lastModel keeps the last model produced by a run
        /// and is what Excel export uses.
        /// </summary>
        DataTableModel resultDataModel;
        DataTableModel lastModel;
        String title = "Query Matrix";
        /// <summary>
        /// Serialized TargetSet that was dropped on the control; null means no restriction. It is
        /// ANDed into drag selections and sent as the query in GetProxyObject.
        /// </summary>
        BsonDocument dataSet;


        QueryMatrixSetupHelper helper;
        /// <summary>
        /// Position where the left button was first seen pressed during a move; 0.0 in x means no
        /// start point is recorded yet.
        /// </summary>
        double countbox_click_x;
        double countbox_click_y;
        Report report;
        List<string> tags;
        string description;
        /// <summary>
        /// When non-null, this grid replaces resultControl for every operation that goes through
        /// GetActiveControl.
        /// </summary>
        DataGridGraphControl alternateControl;
        PropPanelBase ppb = new PropPanelBase();
        ContextMenu gridMenu;
        /// <summary>
        /// Set by SetAsCalculatingExternally; makes the next Calculate run synchronously through
        /// CalculateExternally and is then cleared.
        /// </summary>
        bool isCalculatingExternally;
        public List<ProcessItem> processItems = new List<ProcessItem>();
        /// <summary>
        /// Array of the ProcessItem entries, rebuilt by MakePostProcessFromList; null when there
        /// are no items, in which case the "postProcess" key is not saved.
        /// </summary>
        public BsonArray postProcess;
        public ModelingControlHelperClass modelingControlHelperClass;

        object ownerContainer;
        /// <summary>
        /// When set, Calculate shows this model and skips the query; the report constructor seeds
        /// it from report.fixedModel.
        /// </summary>
        DataTableModel externalModel;
        BsonDocument alternateDataset;
        /// <summary>
        /// Only true during CalculateWithAlternateDataSet, when GetProxyObject uses
        /// alternateDataset instead of dataSet.
        /// </summary>
        bool useAlternateDataSet;
        bool reportHasLoaded;

        /// <summary>
        /// Filter supplied by a host through ISupportsSecondaryFilter; ANDed into both the query
        /// and drag selections.
        /// </summary>
        TargetSet secondFilter;

        /// <summary>
        /// Setup hides the setup grid, so calling mbDesign_Click afterwards toggles it back on: a
        /// newly created matrix opens in design mode with empty state.
        /// </summary>
        public QueryMatrix()
        {
            // The property panel is created before InitializeComponent and named after the runtime
            // type.
            ppb.Create(this.GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            Setup();

            mbDesign_Click(null, null);
        }

        /// <summary>
        /// Loading is deferred to the Loaded event so named elements exist and the grid is in the
        /// tree before the definition is applied and calculated.
        /// </summary>
        public QueryMatrix(Report _report)
        {
            ppb.Create(this.GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            Setup();

            report = _report;
            externalModel = report.fixedModel;
            Loaded += Report_Loaded;
        }

        void Report_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes the report load only once, even if the control is unloaded
            // and loaded again.
            Loaded -= Report_Loaded;
            ((ReportRendering)this).ReportLoaded(false);
            reportHasLoaded = true;
        }

        /// <summary>
        /// Prompts for name and tags, then saves through Report.Add; NameDescriptionDialog reports
        /// its result through static fields, which GetAsReport also reads for the report's initial
        /// name and description.
        /// </summary>
        void SaveReport()
        {
            NameDescriptionDialog dlg = new NameDescriptionDialog(IFCGetTitle(), null);
            dlg.Title = "Save Report";
            dlg.SetTags(tags);
            dlg.lblName.Content = "Name:";
            dlg.txtDescription.Text = ((IFormControl)this).WhatsThis();
            dlg.Owner = MainWindow.main;
            dlg.ShowDialog();
            if (NameDescriptionDialog.cancelled)
                return;

            try
            {
                // The name from the dialog overwrites whatever GetAsReport set, and the tags are
                // parsed from the dialog's text box.
                Report rpt = GetAsReport();
                rpt.name = NameDescriptionDialog.fileName;
                rpt.tags = BTools.ProcessTags(dlg.txtTags.Text);
                this.tags = rpt.tags;
                this.description = rpt.description;

                string warnings = "";
                // Report.Add fills warnings when it fails; the title and the report list change
                // only on success.
                if (Report.Add(rpt, ref warnings))
                {
                    IFCSetTitle(rpt.name);
                    MainWindow.RefreshReports();
                }
                else
                    MessageDialog.Show("Error Saving Report", warnings);
            }
            catch { }
        }


        /// <summary>
        /// Pulls the setup grid's current state into the fields first, so unsaved design edits are
        /// included; any exception returns null.
        /// </summary>
        Report GetAsReport()
        {
            try
            {
                helper.GetState(ref reportHeaders, ref reportEntries, ref countAt);

                Report rpt = new Report(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
                rpt.type = this.GetType().ToString();
                rpt.user = Login.GetUserName();

                BsonDocument definition = new BsonDocument();

                rpt.def = definition;

                // Definition keys written here are the ones LoadFromDefinition reads back; the
                // optional ones (postProcess, dataSet) are only written when non-null, and loading
                // checks Contains for them.
                definition["version"] = 1;
                definition["entries"] = reportEntries;
                definition["graphOptions"] = graphOptions.Serialize();
                definition["headers"] = BMongoTools.ArrayToBSonArray(reportHeaders);
                definition["countAt"] = BMongoTools.ArrayToBSonArray(countAt);
                if(postProcess != null)
                    definition["postProcess"] = postProcess;
                if (dataSet != null)
                    definition["dataSet"] = dataSet;
                definition["rowTotals"] = this.rowTotals;
                definition["favorInteger"] = this.favorInteger;
                definition["ignoreErrors"] = this.ignoreErrors;

                // The active grid adds its own display state to the same document, passed by ref.
                GetActiveControl().WriteState(ref definition);

                // Attaches the serialized API call for this control, then lets the modeling helper
                // add its settings.
                IProducesDataModelReturningAPICall.AttachSerializedAPI(definition, this, null);
                modelingControlHelperClass.SerializeReport(definition);

                return rpt;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Inverse of GetAsReport. Example: with 3 headers and 1 countAt value, two "" entries are
        /// appended so countAt has 3.
        /// </summary>
        void LoadFromDefinition(BsonDocument doc)
        {
            reportHeaders = BMongoTools.BsonStringArrayToList(doc,"headers");
            countAt= BMongoTools.BsonStringArrayToList(doc, "countAt");
            if (countAt.Count < reportHeaders.Count)
            {
                for (int i = countAt.Count; i < reportHeaders.Count; i++)
                    countAt.Add("");
            }
            // "entries" is required; a missing key makes the BsonDocument indexer throw, which
            // ReportLoaded catches.
            reportEntries = doc["entries"].AsBsonArray;

            if (doc.Contains("graphOptions"))
                graphOptions.Deserialize(doc["graphOptions"].AsBsonDocument);

            // A "dataSet" that is present but not a document is ignored and the current dataSet is
            // kept.
            if (doc.Contains("dataSet") && doc["dataSet"].IsBsonDocument)
                dataSet= doc["dataSet"].AsBsonDocument;

            if (doc.Contains("postProcess"))
            {
                postProcess = doc["postProcess"].AsBsonArray;
                if (postProcess != null)
                {
                    // Each item is built in its own try, so one malformed item is skipped without
                    // stopping the rest; items are appended to processItems.
                    foreach (BsonDocument d in postProcess)
                    {
                        try
                        {
                            processItems.Add(new ProcessItem(this, d["name"].AsString, d));
                        }
                        catch { }
                    }
                }
            }

            // Grid state is restored before the modeling helper and the boolean flags.
            GetActiveControl().DeserializeState(doc);
            modelingControlHelperClass.ReportLoaded(doc);
            rowTotals= BMongoTools.GetBooleanOrFalse(doc, "rowTotals");

            favorInteger = BMongoTools.GetBooleanOrFalse(doc, "favorInteger");
            ignoreErrors = BMongoTools.GetBooleanOrFalse(doc, "ignoreErrors");

            // Mirrors the loaded flags into the check boxes so the UI matches the fields.
            this.cbRowTotals.IsChecked = rowTotals;
            this.cbFavorInteger.IsChecked = favorInteger;
            this.cbIgnoreErrors.IsChecked = ignoreErrors;
        }

        /// <summary>
        /// Syncs from the setup grid before returning, so callers see edits not yet applied.
        /// </summary>
        internal List<string> GetLatestReportHeaders()
        {
            helper.GetState(ref reportHeaders, ref reportEntries, ref countAt);
            return reportHeaders;
        }
        internal void SetReport(Report _report)
        {
            report = _report;
        }
        public void IFCRedrawControl()
        {

        }

        /// <summary>
        /// Any filter change triggers a full recalculation.
        /// </summary>
        void FilterChanged()
        {
            Calculate();
        }

        bool IFormControl.AnswersWhatsThis()
        {
            return true;
        }

        int IFormControl.GetMinWidth()
        {
            return 0;
        }

        int IFormControl.GetMinHeight()
        {
            return 0;
        }

        public string IFCGetDescription()
        {
            return description;
        }

        public void IFCSetDescription(string d)
        {
            description = d;
        }
        /// <summary>
        /// Returns the user's description when one is set, otherwise a fixed caption.
        /// </summary>
        string IFormControl.WhatsThis()
        {
            if (description != null)
                return description;

            try
            {
                return "Query Matrix\t";
            }
            catch { }
            return "";
        }

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {

        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
            UserControl_MouseMove(sender, e);
        }

        /// <summary>
        /// Updates whichever host exists, preferring the window over the tab, and always updates
        /// the property panel.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            title = t;
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
            ppb.UpdateTitle(t);
        }

        /// <summary>
        /// Falls back from window title to tab label to report name, and finally to "".
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            else if (ownerTab != null)
                return ownerTab.GetLabel();
            else if (report != null)
                return report.name;
            return "";
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        // setup

        private void SetupAddRow_Click(object sender, RoutedEventArgs e)
        {
            helper.SetupAddRow_Click(sender, e);
        }

        private void SetupAddColumn_Click(object sender, RoutedEventArgs e)
        {
            helper.SetupAddColumn_Click(sender, e);
        }

        private DataTableModel GetModel()
        {
            return resultDataModel;

        }
        private void FormClosing(object sender, CancelEventArgs e)
        {
            MainWindow.main.Focus(); // needed to make last post event
        }

        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }
        /// <summary>
        /// Callback handed to the modeling helper; the argument is not used, and every request
        /// recalculates.
        /// </summary>
        public void ChooseWhatToCalculate(bool wasButtonRequest = false)
        {
            Calculate();
        }

        /// <summary>
        /// GetActiveControl here returns resultControl, since alternateControl is still null during
        /// construction.
        /// </summary>
        private void Setup()
        {
            // The modeling helper is bound to the result grid, a new empty Grid, the post-process
            // combo box and the recalculation callback.
            modelingControlHelperClass = ModelingControlHelperClass.Create(resultControl, new Grid(), cboPostProcess, ChooseWhatToCalculate);
            modelingControlHelperClass.UpdateSnippets();
            setupGrid.Visibility = Visibility.Hidden;
            ((IEmbeddedDisplayControl)GetActiveControl()).MakeTitleReadOnly(true);
            GetActiveControl().Drop += UserControl_Drop;

            helper = new QueryMatrixSetupHelper(this, dgSetup, txtQuery, btnDataSet, cbPlotAxis, ref graphOptions, cbAxisNumber, cbPlotType, cbDrawColumn); // after visibility

            GetActiveControl().SetControlsCallback(new Action<string>(ControlCallback));
            GetActiveControl().SetQueryMatixMode();
            GetActiveControl().MouseMove += UserControl_MouseMove;
            // Moves are hooked on the control and on its inner grid so drag detection also sees
            // moves over the grid body.
            GetActiveControl().AddMoveGridMoveHander(UserControl_MouseMove);

            GetActiveControl().PreviewMouseRightButtonDown += ResultGird_PreviewMouseRightButtonDown;

            MakeOtherOptionalVisibile(false);

        }

        /// <summary>
        /// Drag detection: the first move with the left button pressed records a start point; later
        /// moves start a drag once the distance exceeds BTools.MOUSEMOVEDRAGDISTANCE. Example:
        /// start (10,10), now (13,14) gives sqrt(9+16) = 5. Releasing the button clears the start
        /// point.
        /// </summary>
        void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Window w = sender as Window;
                // Zero is the "no start point" marker, so a press exactly at x = 0 is treated as
                // unset and recorded again on the next move.
                if (countbox_click_x == 0.0)
                {
                    countbox_click_x = e.GetPosition(w).X;
                    countbox_click_y = e.GetPosition(w).Y;

                }
                else
                {
                    double x = e.GetPosition(w).X;
                    double y = e.GetPosition(w).Y;
                    double d = Math.Sqrt(Math.Pow((double)(x - countbox_click_x), 2) + Math.Pow((double)(y - countbox_click_y), 2));
                    if (d < BTools.MOUSEMOVEDRAGDISTANCE)
                        return;

                    // Moves that begin on a Thumb, such as a column resize gripper or scroll bar,
                    // are not treated as drags.
                    if ((e.OriginalSource as FrameworkElement).GetType() == typeof(System.Windows.Controls.Primitives.Thumb))
                        return;

                    DoDrag();

                }
            }
            else
            {
                countbox_click_x = 0.0;
                countbox_click_y = 0.0;
            }
        }

        /// <summary>
        /// Basic users cannot drag. In container design mode only a Ctrl drag is allowed, and it
        /// drags the control itself; otherwise the selected cell's target set is dragged.
        /// </summary>
        void DoDrag()
        {
            if (Login.IsBasicUserOrWorkbookProject())
                return;

            if (BTools.InContainerDesignMode(ownerContainer))
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    GlobalDrag.SetDraggedObject(this);
                    BTools.DoDragDrop(this, this, DragDropEffects.Copy);
                }
                return;
            }

            // Receives the countAt index of the selected cell, or stays -1 when nothing usable is
            // selected.
            int dummy = -1;
            TargetSet ts = GetSelectedTargetSet(ref dummy);
            try 
            {
                // If second filter, formulate an AND
                if (secondFilter != null)
                {
                    // The second filter is added only when both sets resolve to the same table or
                    // the tables are joined in either direction; any exception here leaves ts as
                    // it was.
                    RTable table1 = UIStructure.database.FindTable(secondFilter.GetResoveTable());
                    RTable table2 = UIStructure.database.FindTable(ts.GetResoveTable());
                    if (table1 == table2 || UIStructure.database.FindP2FJoin(table1.name, table2.name) != null || UIStructure.database.FindP2FJoin(table2.name, table1.name) != null)
                    {
                        ts.AddTargetSet("and", secondFilter, false);
                    }
                }
            }
            catch { }
            try
            {            
                // With a non-empty countAt entry for the column, the dragged set becomes that
                // table row (under "or") ANDed with the cell's set.
                if (dummy != -1 && countAt[dummy] != "")
                {                   
                    TargetSet ts2 = new TargetSet();
                    ts2.AddTableRow("or", countAt[dummy]);
                    ts2.AddTargetSet("and", ts, false);
                    ts = ts2;
                }
            }
            catch { }

            if (ts != null)
            {
                BsonDocument d = ts.Serialize();
                // The set is dragged as a "Scratch" target set in serialized form.
                GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet("", "Scratch", d, false));
                BTools.DoDragDrop(this, this, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Every grid operation goes through here, so assigning alternateControl redirects them
        /// all.
        /// </summary>
        public DataGridGraphControl GetActiveControl()
        {
            if (alternateControl != null)
                return alternateControl;

            return resultControl;
        }

        /// <summary>
        /// Only a single selected cell yields a set. The row label comes from the row's first item,
        /// and the column index is DisplayIndex - 1 because display column 0 holds the label.
        /// Example: a cell at display index 3 in row "A" returns entry "A".dataSets[2] and sets
        /// countAtIdx to 3; a click on the label column returns null.
        /// </summary>
        TargetSet GetSelectedTargetSet(ref int countAtIdx)
        {
            countAtIdx = -1;
            try
            {
                IList<GridViewCellInfo> l = GetActiveControl().GetSelectedCell();
                if (l != null && l.Count == 1)
                {
                    GridViewCellInfo cell = l[0];
                    string label = ((System.Data.DataRowView)(cell.Item)).Row.ItemArray[0].ToString();

                    int grid2Col = l[0].Column.DisplayIndex - 1;
                    if (grid2Col < 0)
                        return null;

                    countAtIdx = cell.Column.DisplayIndex;

                    for (int i = 0; i < reportEntries.Count; i++)
                    {
                        BsonDocument entry = reportEntries[i].AsBsonDocument;
                        int nCols = entry["columns"].AsBsonArray.Count;
                        // Scanning stops with null at the first entry that has too few columns,
                        // even if a later entry would match the label.
                        if (grid2Col >= nCols)
                            return null;
                        if (entry["label"].AsString == label)
                        {
                            TargetSet ts = new TargetSet(entry["dataSets"].AsBsonArray[grid2Col].AsBsonDocument);
                            // Restricts the cell's set to the dropped data set when one is
                            // present.
                            if (dataSet != null)
                                ts.AddTargetSet("and", new TargetSet(dataSet));
                            // If second filter, formulate an AND
                            if (secondFilter != null)
                            {                              
                                ts.AddTargetSet("and", secondFilter, false);                                                               
                            }
                            return ts;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Builds a TargetSet from what was dropped, combined with "or"; an empty drop is ignored,
        /// otherwise it replaces dataSet and recalculates.
        /// </summary>
        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            TargetSet ts = new TargetSet();
            ts.DropWithLogic( "or");
            if (ts.IsEmpty())
                return;
            dataSet = ts.Serialize();
            Calculate();
        }

        // calculate
        private void Calculate()
        {
            DataGridGraphControl control = GetActiveControl();

            ppb.UpdateDataSet(dataSet);

            // Cleared so ExportToTable only works after this calculation has succeeded.
            lastMatrix = null;

            if (externalModel != null)
            {
                resultDataModel = externalModel;
                lastModel = resultDataModel;
                control.dgdProfileData.Columns.Clear();
                control.SetModel(resultDataModel);
                return;
            }
            // Read on the UI thread before the task starts, since the check box cannot be read
            // from the worker.
            bool noPostProcess = ppOff.IsChecked.Value;

            if (isCalculatingExternally)
            {
                CalculateExternally();
                // The flag is cleared after one synchronous calculation, so only the next
                // Calculate after SetAsCalculatingExternally is synchronous.
                isCalculatingExternally = false;
                return;
            }
            try
            {
                resultDataModel = null;
                // The control stays disabled until the dispatcher callback below re-enables it.
                IsEnabled = false;
                BTools.BusyThenWait2sForRendered();
                // The proxy is built synchronously from the current fields; switching
                // post-processing off removes its post step before execution.
                var qryMatrix = ((IProducesDataModelReturningAPICall)this).GetProxyObject() as AQueryMatrix;
                if (noPostProcess)
                    qryMatrix.RemovePost();
                // Execute runs on a worker thread; the model fields are set there and the grid is
                // only touched through Dispatcher.BeginInvoke.
                Task t1 = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        qryMatrix.Execute();

                        resultDataModel = qryMatrix.model;

                        lastModel = resultDataModel;
                        lastMatrix = qryMatrix;
                    }

                    catch
                    {
                        // When Execute throws, the control is re-enabled and the grid keeps its
                        // previous contents.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            IsEnabled = true;
                            BTools.WaitForRenderedThenDone();
                        }));
                        return;
                    }

                    // A null model throws into the catch, which shows the query's error text as a
                    // model; the finally re-enables the control on both paths, including after the
                    // early return.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (resultDataModel != null)
                            {
                                try
                                {
                                    control.dgdProfileData.Columns.Clear();
                                    control.SetModel(resultDataModel);
                                }
                                catch
                                {

                                }
                                return;
                            }
                            throw new Exception();
                        }
                        catch
                        {
                            DataTableModel model =DataTableModel.FromErrorString(qryMatrix.ReportErrors(""));
                            control.dgdProfileData.Columns.Clear();
                            control.SetModel(model);

                        }
                        finally
                        {
                            IsEnabled = true;
                            BTools.WaitForRenderedThenDone();
                        }
                    }));
                });

                if (isCalculatingExternally)
                {
                    t1.Wait();
                }
            }
            catch { }

        }

        /// <summary>
        /// The query object of the last successful run; ExportToTable reuses it with a target table
        /// name.
        /// </summary>
        AQueryMatrix lastMatrix;
        /// <summary>
        /// Synchronous version of Calculate on the calling thread. lastModel and lastMatrix are
        /// updated only when the model is set successfully, and on failure the grid is left
        /// unchanged with no error model shown.
        /// </summary>
        private void CalculateExternally()
        {
            QueryMatrix self = this;
            try
            {
                resultDataModel = null;
                IsEnabled = false;

                DataGridGraphControl control = GetActiveControl();
                var matrix = ((IProducesDataModelReturningAPICall)this).GetProxyObject() as AQueryMatrix;
                matrix.Execute();

                self.resultDataModel = matrix.model;

                try
                {
                    if (resultDataModel != null)
                    {
                        try
                        {
                            control.dgdProfileData.Columns.Clear();
                            control.SetModel(resultDataModel);

                            lastModel = resultDataModel;
                            lastMatrix = matrix;

                            // Right-aligns the value columns, starting after the label column.
                            control.RightAlignFromColumn(1);
                            return;
                        }
                        catch  {}
                    }
                }
                finally
                {
                    IsEnabled = true;
                }
            }
            catch { IsEnabled = true; }
        }

        private void CopyData_Click(object sender, RoutedEventArgs e)
        {
            GetActiveControl().CopyDataToClipboard();
        }
        private int indexInParent;
        /// <summary>
        /// The menu is built once and reused, so whether the Design Mode item appears depends on
        /// the engineering permission at the first right click.
        /// </summary>
        private void ResultGird_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (gridMenu == null)
            {
                gridMenu = new ContextMenu();
                gridMenu.Items.Add(MenuHelper.CreateMenu("Clear DataSet", ClearDataSet_Click));
                MenuItem m = MenuHelper.CreateMenu("Copy Raw Data", CopyData_Click);
                m.ToolTip = "Hold Shift for HTML format";
                gridMenu.Items.Add(m);
                if (Login.AllowsEngineering())
                    gridMenu.Items.Add(MenuHelper.CreateOrangeMenu("Design Mode", DesignMode_Click));
                Login.Scale(gridMenu);
            }
            gridMenu.PlacementTarget = sender as UIElement;
            gridMenu.IsOpen = true;
        }


        private void DesignMode_Click(object sender, RoutedEventArgs e)
        {
            mbDesign_Click(null, null);
        }

        private void ClearDataSet_Click(object sender, RoutedEventArgs e)
        {
            dataSet= null;
            Calculate();
        }

        /// <summary>
        /// Applies title, tags and description, loads the definition, pads countAt, pushes state
        /// into the setup grid and calculates. Failures in loading are swallowed and the method
        /// still returns true; isInWorkbook is not used.
        /// </summary>
        bool ReportRendering.ReportLoaded(bool isInWorkbook)
        {
            try
            {
                reportHasLoaded = true;
                if (report != null)
                {
                    try
                    {
                        if (report.name != null)
                            IFCSetTitle(report.name);
                        this.tags = report.tags;
                        this.description = report.description;
                        LoadFromDefinition(report.def);
                        // Pads countAt a second time, here up to the number of entries, after
                        // LoadFromDefinition's padding to the header count.
                        if (countAt.Count < reportHeaders.Count)
                        {
                            for (int i = countAt.Count; i < reportEntries.Count; i++)
                                countAt.Add("");
                        }
                        // The setup grid receives the loaded state so design mode shows it.
                        helper.SetState(reportHeaders, reportEntries, countAt);

                        Calculate();
                    }
                    catch { }
                }
                // Cleared after Calculate, so a SetAsCalculatingExternally issued before loading
                // makes the first calculation synchronous.
                isCalculatingExternally = false;
                return true;

            }
            catch { }

            return false;
        }

        /// <summary>
        /// Grid placement values stored for the hosting container; this control does not read them
        /// itself.
        /// </summary>
        int IEmbeddedDisplayControl.ExternalGridColumn { get => externalGridColumn; set => externalGridColumn= value; } 
        int IEmbeddedDisplayControl.ExternalGridRow { get => externalGridRow; set => externalGridRow = value;  }
        int IEmbeddedDisplayControl.ExternalGridColumnSpan { get => externalGridColumnSpan; set => externalGridColumnSpan = value; }
        int IEmbeddedDisplayControl.ExternalGridRowSpan { get => externalGridRowSpan; set => externalGridRowSpan = value; }
        UserControl IEmbeddedDisplayControl.AsUserControl { get => this; }
        internal int externalGridRow=0;
        internal int externalGridColumn=0;

        internal int externalGridRowSpan;
        internal int externalGridColumnSpan;
        /// <summary>
        /// Marks the next Calculate to run synchronously through CalculateExternally.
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
        /// Creates a new grid that becomes the active control, sharing resultControl's
        /// selection-changed handler and this control's drag detection.
        /// </summary>
        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            ownerContainer = owner;
            DataGridGraphControl c = new DataGridGraphControl();
            (c as IEmbeddedDisplayControl).SetOwnerContainer(owner);
            c.AddMoveGridMoveHander(UserControl_MouseMove);
            c.NF__SelectionChanged = resultControl.NF__SelectionChanged;
            alternateControl = c;
            return c;
        }

        /// <summary>
        /// Only a DataGridGraphControl is adopted; it gets the toolbar callback and query-matrix
        /// mode, and other types are ignored.
        /// </summary>
        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
            if (alternate is DataGridGraphControl)
            {
                alternateControl = alternate as DataGridGraphControl;
                alternateControl.SetControlsCallback(new Action<string>(ControlCallback));

                alternateControl.SetQueryMatixMode();
            }
        }
        void ReportRendering.SetExternalModel(DataTableModel model) // Single element dashboard set to defer model
        {
            externalModel = model;
        }

        /// <summary>
        /// Swaps in a data set for one calculation. The swap is enough because Calculate builds the
        /// proxy synchronously before starting its task, so the flags can be reset as soon as
        /// Calculate returns.
        /// </summary>
        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument dataSet)
        {
            alternateDataset = dataSet;
            useAlternateDataSet = true;
            try
            {
                Calculate();
            }
            catch { }
            alternateDataset = null;
            useAlternateDataSet = false;
        }

        int ICanSerializeReport.NumberOfReports()
        {
            return 1;
        }

        bool ICanSerializeReport.HasLoaded()
        {
            return reportHasLoaded;
        }
        /// <summary>
        /// The index and source control are not used; the name and description passed in replace
        /// those from GetAsReport.
        /// </summary>
        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, Object srcControl) // used for dashboard
        {
            Report rpt = GetAsReport();
            rpt.name = n;
            rpt.description = d;
            return rpt.Serialize();
        }

        void ICanSerializeReport.CloseWindow() // used for dashboard
        {
        }

        /// <summary>
        /// Stores the filter; recalculation is optional so a host can set several filters before
        /// calculating.
        /// </summary>
        void ISupportsSecondaryFilter.SetFilter(TargetSet ts, bool doCalculate)
        {
            secondFilter = ts;
            if (doCalculate)
                Calculate();
        }

        /// <summary>
        /// Clearing always recalculates.
        /// </summary>
        void ISupportsSecondaryFilter.ClearFilter()
        {
            secondFilter = null;
            Calculate();
        }

        List<IDataTableModelProvider.NamedModel> IDataTableModelProvider.GetAllDataTableModels()
        {
            return null; // cannot drag multiple
        }
        int IDataTableModelProvider.NumberOfModels()
        {
            return 1;
        }

        DataTableModel IDataTableModelProvider.GetDataTableModel()
        {
            return GetModel();
        }
        BsonDocument IDataTableModelProvider.GetDataSet()
        {
            return null; // can't
        }
        String IDataTableModelProvider.GetFormTitle()
        {
            return IFCGetTitle();
        }

        string IEmbeddedDisplayControl.GetTitle()
        {
            return "";
        }
        void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name, string description)
        {

        }

        void IEmbeddedDisplayControl.EnableZoom(bool v)
        {
            
        }
        void IEmbeddedDisplayControl.EnableExports(bool v)
        {
            
        }
        void IEmbeddedDisplayControl.EnableGridAndGraph(bool v)
        {
            
        }

        public bool inDashboard;
        /// <summary>
        /// inDashboard is recorded in every case; when v is true the third row of gmain is
        /// collapsed to zero height.
        /// </summary>
        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
            inDashboard = inDash;
            if (v)
            {
                try
                {
                    gmain.RowDefinitions[2].Height = new GridLength(0.0);
                }
                catch { }
            }
        }
        void IEmbeddedDisplayControl.MakeTitleReadOnly(bool doit)
        {

        }
        DataTableModel IEmbeddedDisplayControl.GetModel()
        {
            return GetModel();
        }
        BsonDocument IEmbeddedDisplayControl.GetSerializedState()
        {
            return GetActiveControl().GetSerializedState();
        }

        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument controlState)
        {
            GetActiveControl().SetSerializedState(controlState);
        }

        void IEmbeddedDisplayControl.Reset()
        {

        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument asBsonDocument)
        {

        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            return (this as IEmbeddedDisplayControl).GetSerializedState();
        }
        /// <summary>
        /// This overload stores and displays the model; the single-argument overload only stores it
        /// without touching the grid.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument report)
        {
            resultDataModel = model;
            try
            {
                GetActiveControl().dgdProfileData.Columns.Clear();
                GetActiveControl().SetModel(resultDataModel);
            }
            catch { }
        }
        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
            resultDataModel= model;
        }
        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {

        }
        internal void AdoptStyle(DashBoardExControl.FormStyling style, int indexInParent)
        {

        }
        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {

        }
        /// <summary>
        /// An unconnected grid is shown without the micro toolbar.
        /// </summary>
        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
            try
            {
                (this as IEmbeddedDisplayControl).HideMicroTooolBar(true, false);
            }
            catch { }
        }
        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {

        }
        void ISupportsExcelWorksheet.CreateAsWorkSheet(XLWorkbook wb, int idx, string fname, int startRow)
        {

        }

        string IProducesDataModelReturningAPICall.GetTitle()
        {
            return title;
        }

        /// <summary>
        /// Builds the query object from the current fields. With neither a data set nor a second
        /// filter the query is null; with only the filter, a copy of it is used; with both they are
        /// combined with "and".
        /// </summary>
        ABase IProducesDataModelReturningAPICall.GetProxyObject()
        {
            TargetSet ts = null;
            BsonDocument activeDataSet = useAlternateDataSet ? alternateDataset : dataSet;
            if (activeDataSet != null)
            {
                ts = new TargetSet(activeDataSet);
            }
          
            if (secondFilter != null)
            {
                if (ts == null)
                {
                    ts = new TargetSet(secondFilter.Serialize());
                }
                else
                    ts.AddTargetSet("and", secondFilter, false);
            }

            // Every setting that GetAsReport serializes is passed here, so a saved report and a
            // live run use the same inputs.
            return new AQueryMatrix(UISystem.activeproject, reportHeaders, ts != null ? ts.Serialize() : null, reportEntries, rowTotals, postProcess, graphOptions, modelingControlHelperClass, countAt, favorInteger, ignoreErrors); 
        }

        BsonDocument IProducesDataModelReturningAPICall.GetControlState()
        {
            return GetActiveControl().GetSerializedState();
        }
        string IProducesDataModelReturningAPICall.GetDataModelRenderingControlName()
        {
            return GetActiveControl().GetType().Name;
        }

        private void SaveAsReport_Click(object sender, RoutedEventArgs e)
        {
            SaveReport();
        }

        private void mbSaveReport_Click(object sender, MouseButtonEventArgs e)
        {
            SaveAsReport_Click(null, null);
        }

        /// <summary>
        /// Toggles between setup grid and result grid. Entering design mode pushes the fields into
        /// the setup grid; leaving pulls them back and recalculates only when GetState returns
        /// true.
        /// </summary>
        private void mbDesign_Click(object sender, MouseButtonEventArgs e)
        {
            if (setupGrid.Visibility == Visibility.Hidden)
            {
                setupGrid.Visibility = Visibility.Visible;
                GetActiveControl().Visibility = Visibility.Hidden;
                helper.SetState(reportHeaders, reportEntries, countAt);
            }
            else
            {
                setupGrid.Visibility = Visibility.Hidden;
                GetActiveControl().Visibility = Visibility.Visible;
                if (helper.GetState(ref reportHeaders, ref reportEntries, ref countAt))
                {
                    Calculate();
                }
            }
        }

        private void cbSetupTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {

        }
        void IEmbeddedDisplayControl.RemoveUnusedControls()
        {

        }
        public void AddTemplateDefinitions(BsonDocument def)
        {

        }

        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            return "";
        }

        void IEmbeddedDisplayControl.DisableGridSort()
        {

        }

        void IFormControl.PaletteUpdating()
        {
        }
        void IEmbeddedDisplayControl.PaletteUpdating()
        {
        }

        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return ppb;
        }

        void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling)
        {

        }

        int IEmbeddedDisplayControl.IndexInParent
        {
            get => indexInParent;
            set
            {
                indexInParent = value;
            }
        }
        void IEmbeddedDisplayControl.SetOwnerContainer(Object owner)
        {
            ownerContainer = owner;
        }
        /// <summary>
        /// Dispatches toolbar commands from the grid; unknown commands are ignored.
        /// </summary>
        public void ControlCallback(string cmd)
        {
            switch (cmd)
            {
                case "Help":
                    UISystem.OpenInlineHelp(GetType().Name);
                    break;
                case "ContentSave":
                    SaveAsReport_Click(null, null);
                    break;
                case "ExportToExcel":
                    miExportToExcel_Click(null, null);
                    break;
                case "ExportToTable":
                case "AsTable":
                    ExportToTable();
                    break;
                case "Settings":
                    mbDesign_Click(null, null);
                    break;

                case "Preview":

                    // Previews the report as GetAsReport would save it, without saving.
                    DashBoardExControl.PreviewReport(GetAsReport());
                    break;
            }
        }

        /// <summary>
        /// Reruns the last successful query with a target table so its result is written to a new
        /// table. Blank names are ignored, and the control stays disabled until
        /// ExportOnThreadComplete.
        /// </summary>
        private void ExportToTable()
        {
            if (lastMatrix != null)
            {
                SimpleDialog dlg = new SimpleDialog("");
                dlg.Title = "Enter Table Name";
                dlg.Owner = MainWindow.main;
                dlg.ShowDialog();
                if (SimpleDialog.cancelled)
                    return;

                string newtable = SimpleDialog.fileName.Trim();
                if (newtable.Trim() != "")
                {
                    IsEnabled = false;

                    lastMatrix.targetTable = newtable;
                    lastMatrix.ExecuteOnThread(ExportOnThreadComplete);
                }
            }
            else
                MessageDialog.Show("", "No Profile");

        }
        /// <summary>
        /// Always re-enables the control; success refreshes the tree and sets, failure shows the
        /// call's errors, and a null call only re-enables.
        /// </summary>
        void  ExportOnThreadComplete(ABase call)
        {
            IsEnabled = true;
            if (call != null)
            {
              if(call.Succeeded())
                {
                    MainWindow.RefreshTreeAndSets();
                    return;
                }
                MessageDialog.Show("", call.ReportErrors(""));
            }
        }

        /// <summary>
        /// Exports lastModel, the last model produced by a run, rather than resultDataModel.
        /// </summary>
        private void miExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            if (lastModel != null)
                BTools.ExportModelToExcel(lastModel);
        }

        private void dgSetup_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {

        }
        /// <summary>
        /// At most one pad is open; ClosingProcessGridPad clears this so the next click opens a new
        /// one.
        /// </summary>
        ProcessGridpad processGridpad;
        private void lblViewAll_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (processGridpad == null)
                {
                    List<ProcessItem> lpi = new List<ProcessItem>();
                    // The pad gets its own list containing only the ProcessItem elements, separate
                    // from processItems.
                    foreach (object o in processItems)
                    {
                        if(o is ProcessItem)
                        {
                            lpi.Add((o as ProcessItem));
                        }
                    }
                    processGridpad = new ProcessGridpad(this, lpi);
                    // The pad is sized to two thirds of the main window width and centered on
                    // screen.
                    processGridpad.Width = MainWindow.main.ActualWidth * 2.0 / 3.0;
                    MainWindow.Adopt(processGridpad);
                    processGridpad.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    processGridpad.Show();
                }
            }
            catch
            {

            }


        }
        internal void ClosingProcessGridPad()
        {
            processGridpad = null;
        }

        /// <summary>
        /// Rebuilds postProcess from the items' entries in list order; an empty list sets it to
        /// null so it is not saved.
        /// </summary>
        private void MakePostProcessFromList()
        {
            if (processItems.Count == 0)
            {
                postProcess = null;
                return;
            }

            BsonArray ba = new BsonArray();

            foreach (ProcessItem pi in processItems)
            {
                ba.Add(pi.entry);
            }

            postProcess = ba;
        }

        /// <summary>
        /// Replaces the items and rebuilds postProcess without recalculating.
        /// </summary>
        internal void UpdatePostProcessingFields(List<ProcessItem> newProcessItems)
        {
            processItems = newProcessItems;
            MakePostProcessFromList();
        }

        /// <summary>
        /// Toggles design mode, so leaving the setup grid runs the calculation.
        /// </summary>
        private void btnCalculate_Click(object sender, MouseButtonEventArgs e)
        {
            mbDesign_Click(null, null);
        }

        private void resultControl_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Opens the target set stored in txtQuery.Tag in a new window or tab; nothing happens when
        /// the tag holds no TargetSet.
        /// </summary>
        private void btnDataSet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TargetSet ts = this.txtQuery.Tag as TargetSet;
                if (ts != null)
                {

                    Scratch3Control c = new Scratch3Control(ts.Serialize(), true);
                    MainWindow.OpenWindowOrTab("Copy", c);
                }
            }
            catch { }
        }
        /// <summary>
        /// Flags saved in the definition and passed to AQueryMatrix; the check box handlers below
        /// keep them in step with the UI.
        /// </summary>
        bool rowTotals = false;
        bool favorInteger = false;
        bool ignoreErrors = false;
        private void cbRowTotals_Checked(object sender, RoutedEventArgs e)
        {
            rowTotals = cbRowTotals.IsChecked.Value;
        }

        private void cbFavorInteger_Checked(object sender, RoutedEventArgs e)
        {
            favorInteger = cbFavorInteger.IsChecked.Value;
        }

        private void cbIgnoreErrors_Checked(object sender, RoutedEventArgs e)
        {
            ignoreErrors= cbIgnoreErrors.IsChecked.Value;
        }

        /// <summary>
        /// The helper guard covers events raised before Setup has created the helper.
        /// </summary>
        private void dgSetup_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (helper != null)
                helper.DoubleClickCell(sender, e);
        }

        private void OrientationClick(object sender, RoutedEventArgs e)
        {
            if (helper != null)
                helper.OrientationClick(sender, e);
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (helper!= null)
                helper.DeleteRow_Click(sender, e);
        }

        private void DeleteColumn_Click(object sender, RoutedEventArgs e)
        {
            if (helper != null)
                helper.DeleteColumn_Click(sender, e);
        }
        /// <summary>
        /// Hidden keeps the panel's layout space, unlike Collapsed.
        /// </summary>
        internal void MakeOtherOptionalVisibile(bool v)
        {
            otherOptions.Visibility = v ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Discards the countAt index, so external callers get the cell's set without the countAt
        /// table row that DoDrag adds.
        /// </summary>
        TargetSet IGetSelectedTargetSet.GetSelection()
        {
            int dummy = -1;
            return GetSelectedTargetSet(ref dummy);
        }

        /// <summary>
        /// Forwards to the modeling helper so it can refresh after programmed data models change.
        /// </summary>
        internal void ProgramedDataModelsChanged()
        {
            modelingControlHelperClass.ProgrammedDataModelChanged();
        }

        private void cboPostProcess_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            modelingControlHelperClass.cboPostProcess_SelectionChanged(sender, e);
        }

        private void lblConfigureSecondProcess_MouseDown(object sender, MouseButtonEventArgs e)
        {
            modelingControlHelperClass.lblConfigureSecondProcess_MouseDown(sender, e);
        }

        //Grid
        public BitmapSource ImageToClipboard(Rect rect)
        {
            // Renders the requested region of gmain to the clipboard and reads it back as a
            // bitmap; any failure returns null.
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
