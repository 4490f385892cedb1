/*
 * Hosts a record formatting view: the user picks a table, headers and entries in a setup grid, or
 * drops a target set on the display, and a Proxy.ATransposeView computes a DataTableModel that a
 * DataGridFunnelControl shows. The design lives in a few fields (reportTable, reportHeaders,
 * funnelEntries, dataSet, funnelControlState). GetAsReport writes them into a report definition
 * and LoadFromDefinition reads the same keys back. Calculate builds the proxy from those fields
 * and runs it on a background task, then hands the model back to the UI thread; it runs
 * synchronously instead when a host has flagged external calculation. Hosts drive the control
 * through interfaces for report rendering, serialization, secondary filtering and embedding, and
 * many of those members are empty or return fixed values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DJServer.BCommon;
using MongoDB.Bson;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using Telerik.Windows.Controls;

using Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;
using ClosedXML.Excel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Documents;



using System.Linq;
using System.CodeDom.Compiler;
using System.Windows.Media.TextFormatting;
using System.Windows.Markup;

using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for RecordFormatterFunnel.xaml
    /// </summary>
    public partial class RecordFormatterFunnel : UserControl, IFormControl, ICanSerializeReport, ISupportsSecondaryFilter, ReportRendering, IProducesDataModelReturningAPICall, IDataTableModelProvider, IEmbeddedDisplayControl, ISupportsExcelWorksheet

    {
        /// <summary>
        /// The title and label setters and getters prefer a standalone window, then a tab, so at
        /// most one of these two is consulted.
        /// </summary>
        Window ownerWindow;
        CustomControls.TabItemTool ownerTab;
        DataTableModel resultDataModel = null;
        List<string> reportHeaders = new List<string>();
        /// <summary>
        /// Headers, entries and table are the design passed to the proxy on each calculation and
        /// persisted under "headers", "entries" and "table".
        /// </summary>
        BsonArray funnelEntries = new BsonArray();
        /// <summary>
        /// Layout state of the funnel control; it is reapplied to the display after every
        /// successful calculation, so a saved layout survives recalculation.
        /// </summary>
        BsonDocument funnelControlState = null;
        BsonDocument formatterDefinition = null;
        /// <summary>
        /// Serialized target set from a drop or a loaded definition; GetProxyObject uses it unless
        /// an alternate data set or a secondary filter takes precedence.
        /// </summary>
        BsonDocument dataSet = null;
        string reportTable = null;
        /// <summary>
        /// Default title, so IFCGetTitle has a value before any window, tab or report supplies one.
        /// </summary>
        string title = "Record Formatter Funnel";
        Report report = null;
        List<string> tags = null;

        public void IFCSetDescription(string d)
        {
        }

        public void IFCRedrawControl()
        {
        }

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(CustomControls.TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {
        }

        public void IFCMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        public void IFCSetTitle(string t)
        {
            // The title is stored locally, pushed to whichever owner exists, and always passed to
            // the property panel, so the panel stays in step even with no owner.
            title = t;
            if (ownerWindow != null)
            {
                ownerWindow.Title = t;
            }
            else if (ownerTab != null)
            {
                ownerTab.SetLabel(t);
            }
            ppb.UpdateTitle(t);
        }

        public string IFCGetDescription()
        {
            return "no description";
        }

        public string IFCGetTitle()
        {
            // Order of precedence: window title, then tab label, then report name, then the stored
            // title. The empty string comes back only if the title was set to null and nothing
            // else is available.
            if (ownerWindow != null)
            {
                return ownerWindow.Title;
            }
            else if (ownerTab != null)
            {
                return ownerTab.GetLabel();
            }
            else if (report != null)
            {
                return report.name;
            }
            else if (title != null)
            {
                return title;
            }
            return "";
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        /// <summary>
        /// Created in both constructors with the class name before InitializeComponent runs.
        /// </summary>
        private PropPanelBase ppb = new PropPanelBase();

        public RecordFormatterFunnel()
        {
            ppb.Create(GetType().Name);
            this.InitializeComponent();
            UISystem.Style(this);
            // Setup hides the setup grid, so the DesignView call that follows takes its "show
            // setup" branch and opens a new control in design mode with the table list filled.
            Setup();
            DesignView();
            // Seeds the setup helper with a first row and column so a new design is not empty; the
            // report constructor skips this because its design comes from the saved definition.
            helper.AddRow(true);
            helper.AddColumn(true);
        }

        public RecordFormatterFunnel(Report _report)
        {
            ppb.Create(GetType().Name);
            this.InitializeComponent();
            UISystem.Style(this);
            Setup();
            this.report = _report;
            // Loading the report is deferred until the control is in the visual tree; the handler
            // unsubscribes itself so the load runs only once.
            this.Loaded += Report_Loaded;
        }

        public void AddTemplateDefinitions(BsonDocument def)
        {
        }

        private void Report_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= Report_Loaded;
            ((ReportRendering)this).ReportLoaded(false);
            reportHasLoaded = true;
        }

        RecordViewerSetupHelper helper;

        void SetupAddRow_Click(object sender, RoutedEventArgs e)
        {
            helper.SetupAddRow_Click(sender, e);
        }

        void SetupAddColumn_Click(object sender, RoutedEventArgs e)
        {
            helper.SetupAddColumn_Click(sender, e);
        }

        void Setup()
        {
            // The setup grid starts hidden, and the funnel display is made non-selectable and
            // given this control's command callback and drop handler.
            setupGrid.Visibility = Visibility.Hidden;
            funnelControl.HideLeftTools();
            funnelControl.SetControlsCallback(this.ControlCallback);
            funnelControl.SetSelectable(false);
            funnelControl.Drop += UserControl_Drop;

            // The helper owns the setup data grid; DesignView moves table, headers and entries in
            // and out of it through SetState and GetState.
            helper = new RecordViewerSetupHelper(dgSetup, false);
        }

        void ControlCallback(string cmd)
        {
        }

        void UserControl_Drop(object sender, DragEventArgs e)
        {
            // The dropped items are combined with "or" logic. An empty result leaves the current
            // data set and view untouched; otherwise the serialized set replaces dataSet and the
            // display switches from setup to results.
            TargetSet ts = new TargetSet();
            ts.DropWithLogic("or");
            if (ts.IsEmpty()) return;
            dataSet = ts.Serialize();
            setupGrid.Visibility = Visibility.Hidden;
            funnelControl.Visibility = Visibility.Visible;
            Calculate();
            funnelControl.SetDisplayMode(1);
            this.setupGrid.Visibility = Visibility.Hidden;
            funnelControl.Visibility = Visibility.Visible;
        }

        void SaveReport()
        {
            // The dialog reports its result through static members (cancelled, fileName,
            // description), and GetAsReport reads those statics too, so the dialog must run first.
            NameDescriptionDialog d = new NameDescriptionDialog(IFCGetTitle(), null);
            d.Title = "Save Report";
            d.SetTags(tags);
            d.lblName.Content = "Name:";
            d.Owner = MainWindow.main;
            d.ShowDialog();
            if (NameDescriptionDialog.cancelled)
            {
                return;
            }

            try
            {
                // A null report means building the definition threw; the user is told instead of
                // saving a partial definition.
                Report r = GetAsReport();
                if (r == null)
                {
                    MessageDialog.Show("Error Saving Report", "The report cannot be saved", MessageBoxButton.OK);
                    return;
                }
                r.name = NameDescriptionDialog.fileName;
                // Tags are normalized from the dialog text and kept so the next save dialog starts
                // with them.
                r.tags = global::BCommon.BTools.ProcessTags(d.txtTags.Text);
                tags = r.tags;
                string error = "";
                // Report.Add returns false with a message in error; only on success does the
                // control take the new name as its title and refresh the report list.
                if (Report.Add(r, ref error))
                {
                    IFCSetTitle(r.name);
                    MainWindow.RefreshReports();
                }
                else
                {
                    MessageDialog.Show("Error Saving Report", error, MessageBoxButton.OK);
                }
            }
            catch
            {
            }
        }

        Report GetAsReport()
        {
            try
            {
                Report r = new Report(NameDescriptionDialog.fileName, NameDescriptionDialog.description)
                {
                    type = GetType().ToString(),
                    user = Login.GetUserName()
                };
                BsonDocument def = new BsonDocument();
                r.def = def;
                // Definition layout, version 1: table, entries and headers are always written;
                // controlState and dataSet only when present. LoadFromDefinition reads the same
                // keys.
                def["version"] = 1;
                def["table"] = reportTable;
                def["entries"] = funnelEntries;
                def["headers"] = global::BCommon.BMongoTools.ArrayToBSonArray(reportHeaders);
                // Reading the live layout also refreshes the cached funnelControlState, so later
                // calculations reapply what was just saved.
                funnelControlState = funnelControl.GetSerializedState();
                if (funnelControlState != null)
                {
                    def["controlState"] = funnelControlState;
                }
                if (dataSet != null)
                {
                    def["dataSet"] = dataSet;
                }
                return r;
            }
            catch
            {
            }
            return null;
        }

        internal void SetReport(Report _report)
        {
            report = _report;
        }

        void FilterChanged()
        {
            Calculate();
        }

        DataTableModel GetModel()
        {
            return resultDataModel;
        }

        void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        bool IFormControl.AnswersWhatsThis()
        {
            return true;
        }

        string IFormControl.WhatsThis()
        {
            try
            {
                string s = "Record Formatter - Funnel" + "\t";

                return s;
            }
            catch
            {
            }
            return "";
        }

        int IFormControl.GetMinWidth()
        {
            return 0;
        }

        int IFormControl.GetMinHeight()
        {
            return 0;
        }

        bool isCalculatingExternally = false;
        object ownerContainer;
        DataTableModel externalModel = null;
        BsonDocument alternateDataset = null;
        bool useAlternateDataSet = false;
        DataGridFunnelControl alternateControl = null;

        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
            // Only a DataGridFunnelControl is accepted; any other type is ignored and the previous
            // alternate, if any, stays in use.
            if (alternate is DataGridFunnelControl)
            {
                alternateControl = alternate as DataGridFunnelControl;
            }
        }

        bool ReportRendering.ReportLoaded(bool isInWorkbook)
        {
            // isInWorkbook is not used. Failures inside the report load are swallowed and still
            // return true, so a host sees the load as finished even if the definition was bad.
            try
            {
                reportHasLoaded = true;
                if (report != null)
                {
                    try
                    {
                        if (report.name != null) IFCSetTitle(report.name);

                        tags = report.tags;
                        LoadFromDefinition(report.def);
                        Calculate();
                    }
                    catch
                    {
                    }
                }
                // Cleared after the load so that a later user-driven Calculate runs in the
                // background again.
                isCalculatingExternally = false;
                return true;
            }
            catch
            {
            }
            return false;
        }

        void ReportRendering.SetAsCalculatingExternally()
        {
            // One-shot flag: the next Calculate runs synchronously through CalculateExternally and
            // then clears it.
            isCalculatingExternally = true;
        }

        bool ReportRendering.IsStillCalculatingExternally()
        {
            return isCalculatingExternally;
        }

        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            // The new control is only created and given the owner; Calculate renders into it only
            // after it is passed to SetAlternateControl.
            ownerContainer = owner;
            DataGridFunnelControl ctrl = new DataGridFunnelControl();
            ((IEmbeddedDisplayControl)ctrl).SetOwnerContainer(owner);
            return ctrl;
        }

        void ReportRendering.SetExternalModel(DataTableModel model)
        {
            externalModel = model;
        }

        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument dataSet)
        {
            // Sets the highest-precedence data set source in GetProxyObject for just this one
            // calculation.
            alternateDataset = dataSet;
            useAlternateDataSet = true;

            try
            {
                Calculate();
            }
            catch
            {
            }
            // Cleared even when Calculate threw, so later calculations fall back to the secondary
            // filter, saved dataSet or table.
            alternateDataset = null;
            useAlternateDataSet = false;
        }

        bool reportHasLoaded = false;

        /// <summary>
        /// Exactly one report is exposed; SerializeReport ignores idx and srcControl accordingly.
        /// </summary>
        int ICanSerializeReport.NumberOfReports()
        {
            return 1;
        }

        bool ICanSerializeReport.HasLoaded()
        {
            return reportHasLoaded;
        }

        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, object srcControl)
        {
            Report r = GetAsReport();
            if (r == null) return null;
            // The supplied name and description override the ones GetAsReport read from the save
            // dialog's statics.
            r.name = n; r.description = d;
            return r.Serialize();
        }

        void ICanSerializeReport.CloseWindow()
        {
        }

        TargetSet secondFilter = null;

        void ISupportsSecondaryFilter.SetFilter(TargetSet ts, bool doCalculate)
        {
            // The secondary filter outranks the saved dataSet in GetProxyObject; doCalculate lets
            // a caller set the filter without recalculating straight away.
            secondFilter = ts;
            if (doCalculate)
            {
                Calculate();
            }
        }

        void ISupportsSecondaryFilter.ClearFilter()
        {
            // Clearing always recalculates, so the view returns to the saved dataSet or the whole
            // table.
            secondFilter = null;
            Calculate();
        }

        List<IDataTableModelProvider.NamedModel> IDataTableModelProvider.GetAllDataTableModels()
        {
            return null;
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
            return null;
        }

        string IDataTableModelProvider.GetFormTitle()
        {
            return IFCGetTitle();
        }

        private void Calculate()
        {
            // A host that set the flag needs the model ready when this call returns, so the
            // synchronous path runs instead of the background task.
            if (isCalculatingExternally)
            {
                CalculateExternally();
                isCalculatingExternally = false;
                return;
            }

            try
            {
                // The old model is dropped and the control disabled until the background work
                // finishes; both finally blocks re-enable it on every outcome.
                resultDataModel = null;
                IsEnabled = false;
                DataGridFunnelControl control;
                // The target is chosen once, so the background result goes to the control that was
                // current when the calculation started.
                control = alternateControl != null ? alternateControl : funnelControl;
                // The proxy is built here, while any alternate data set is still set.
                MelvaVex.Proxy.ATransposeView tv = (this as IProducesDataModelReturningAPICall).GetProxyObject() as Proxy.ATransposeView;
                var task = Task.Factory.StartNew(() =>
                {
                    // Execute runs off the UI thread; every touch of the display control is sent
                    // back through Dispatcher.BeginInvoke.
                    tv.Execute();
                    resultDataModel = tv.model;

                    if (resultDataModel != null)
                    {
                        this.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            try
                            {
                                // resultDataModel is a shared field, so it is tested again on the
                                // UI thread before use; a null here shows the proxy's errors
                                // instead.
                                if (resultDataModel != null)
                                {
                                    // Order on the async path: display mode, then the saved
                                    // layout, then the model.
                                    control.SetDisplayMode(1);
                                    control.SetSerializedState(funnelControlState);
                                    control.SetModel(resultDataModel, null);
                                }
                                else
                                {
                                    ShowError(tv);
                                }
                            }
                            catch
                            {
                                ShowError(tv);
                            }
                            finally
                            {
                                this.IsEnabled = true;
                            }
                        }));
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            try
                            {
                                ShowError(tv);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                this.IsEnabled = true;
                            }
                        }));
                    }
                });

                if (isCalculatingExternally)
                {
                    task.Wait();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An error model is built from the proxy's error text and shown in place of results, in
        /// the alternate control when one is set.
        /// </summary>
        private void ShowError(Proxy.ATransposeView tv)
        {
            DataTableModel model = DataTableModel.FromErrorString(tv.ReportErrors(""));
            (alternateControl != null ? alternateControl : funnelControl).SetModel(model, null);
        }

        /// <summary>
        /// Synchronous twin of the background path for hosts that wait on the result. It applies
        /// layout, model and display mode in that order. A null model leaves the display unchanged
        /// instead of showing errors.
        /// </summary>
        void CalculateExternally()
        {
            try
            {
                resultDataModel = null;
                IsEnabled = false;
                MelvaVex.Proxy.ATransposeView tv = (this as IProducesDataModelReturningAPICall).GetProxyObject() as Proxy.ATransposeView;
                tv.Execute();
                resultDataModel = tv.model;
                try
                {
                    if (resultDataModel != null)
                    {
                        try
                        {
                            (alternateControl != null ? alternateControl : funnelControl).SetSerializedState(funnelControlState);
                            (alternateControl != null ? alternateControl : funnelControl).SetModel(resultDataModel, null);
                            (alternateControl != null ? alternateControl : funnelControl).SetDisplayMode(1);
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    IsEnabled = true;
                }
            }
            catch
            {
            }
        }

        int IEmbeddedDisplayControl.ExternalGridColumn
        {
            get { return externalGridColumn; }
            set { externalGridColumn = value; }
        }

        int IEmbeddedDisplayControl.ExternalGridRow
        {
            get { return externalGridRow; }
            set { externalGridRow = value; }
        }
        UserControl IEmbeddedDisplayControl.AsUserControl
        { get { return this; } }

        int IEmbeddedDisplayControl.ExternalGridColumnSpan
        {
            get { return externalGridColumnSpan; }
            set { externalGridColumnSpan = value; }
        }

        int IEmbeddedDisplayControl.ExternalGridRowSpan
        {
            get { return externalGridRowSpan; }
            set { externalGridRowSpan = value; }
        }

        /// <summary>
        /// Grid placement a host assigns through the IEmbeddedDisplayControl properties; this
        /// control only stores the values, and all default to 0.
        /// </summary>
        internal int externalGridRow = 0;
        internal int externalGridColumn = 0;
        internal int externalGridRowSpan = 0;
        internal int externalGridColumnSpan = 0;

        void IEmbeddedDisplayControl.RemoveUnusedControls()
        { }

        string IEmbeddedDisplayControl.GetTitle()
        {
            return "";
        }

        void IEmbeddedDisplayControl.DisableGridSort()
        {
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

        /// <summary>
        /// Recorded by HideMicroTooolBar; not read elsewhere in this class.
        /// </summary>
        public bool inDashboard = false;

        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
            inDashboard = inDash;
            try
            {
                // True collapses the third row of gmain to zero height; false leaves the row as it
                // is rather than restoring it. A missing row throws inside the try and is ignored.
                if (v == true)
                {
                    gmain.RowDefinitions[2].Height = new GridLength(0);
                }
            }
            catch
            {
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
            // The embedded state is always an empty document, and SerializeReducedConfig returns
            // the same.
            return new BsonDocument();
        }

        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument controlState)
        {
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

        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument report)
        {
            // The supplied model is kept so GetModel returns it. If the report document has a
            // "def", its control state replaces the cached layout; without "def" the previous
            // layout stays.
            resultDataModel = model;
            try
            {
                if (report != null)
                {
                    BsonDocument def = global::BCommon.BMongoTools.GetDocumentOrNull(report, "def");
                    if (def != null)
                    {
                        funnelControlState = global::BCommon.BMongoTools.GetDocumentOrNull(def, "controlState");
                    }
                }
                // This path always renders into funnelControl, never an alternate control,
                // applying layout, model, then display mode.
                funnelControl.SetSerializedState(funnelControlState);
                funnelControl.SetModel(resultDataModel, null);
                funnelControl.SetDisplayMode(1);
            }
            catch
            {
            }
        }
        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
            funnelControl.SetSerializedState(funnelControlState);
            funnelControl.SetModel(resultDataModel, null);
            funnelControl.SetDisplayMode(1);
        }

        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {
        }

        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
            // An unconnected grid is shown with the micro toolbar row collapsed and inDashboard
            // set to false.
            try
            {
                (this as IEmbeddedDisplayControl).HideMicroTooolBar(true, false);
            }
            catch
            {
            }
        }

        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {
        }

        /// <summary>
        /// One pair of brushes is shared by every icon's hover handlers.
        /// </summary>
        SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
        SolidColorBrush lightGrayBrush = new SolidColorBrush(Colors.LightGray);

        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            PackIcon i = sender as PackIcon;
            if (i != null)
            {
                i.Background = lightGrayBrush;
            }
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            PackIcon i = sender as PackIcon;
            if (i != null)
            {
                i.Background = whiteBrush;
            }
        }

        void ISupportsExcelWorksheet.CreateAsWorkSheet(XLWorkbook wb, int idx, string fname, int startRow)
        {
        }

        private void WriteToExcel(IXLWorksheet ws, string repName, string f1Name, string f2Name)
        {
        }

        private void TestLoad_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first, so a cancelled dialog or a failed parse leaves no stale pasted
            // definition.
            formatterDefinition = null;
            try
            {
                SimpleDialogML d = new SimpleDialogML("")
                {
                    Title = "Paste JSON",
                    Owner = MainWindow.main
                };
                d.ShowDialog();
                if (SimpleDialogML.cancelled)
                {
                    return;
                }

                // Pasted JSON is trimmed and parsed into a BsonDocument, then loaded by the same
                // routine as saved reports, so it must use the same keys.
                formatterDefinition = global::BCommon.BMongoTools.Serialize(SimpleDialogML.fileName.Trim());
                LoadFromDefinition(formatterDefinition);
                Calculate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null doc leaves the current setup unchanged. "table", "headers" and "entries" are read
        /// without a presence check; an absent key makes the BsonDocument indexer throw, and the
        /// callers swallow that. A missing "dataSet" keeps whatever dataSet was already held; a
        /// missing "controlState" (not written when the state was null at save) leaves none.
        /// </summary>
        private void LoadFromDefinition(BsonDocument doc)
        {
            if (doc != null)
            {
                reportTable = doc["table"].AsString;
                reportHeaders = global::BCommon.BMongoTools.BsonStringArrayToList(doc, "headers");
                funnelEntries = doc["entries"].AsBsonArray;
                if (doc.Contains("dataSet"))
                {
                    // A missing "dataSet" key keeps the data set already held, so a pasted
                    // definition without one reuses the current target set.
                    dataSet = doc["dataSet"].AsBsonDocument;
                }
                funnelControlState = doc.Contains("controlState") ? doc["controlState"].AsBsonDocument : null;
            }
        }

        private void TestCalculate_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        string IProducesDataModelReturningAPICall.GetTitle()
        {
            return title;
        }

        /// <summary>
        /// Data set precedence: an alternate data set from CalculateWithAlternateDataSet wins over
        /// the secondary filter, that wins over the saved dataSet, and that wins over the whole of
        /// reportTable. In the fallback, the table is added as a single "or" row.
        /// </summary>
        Proxy.ABase IProducesDataModelReturningAPICall.GetProxyObject()
        {
            // This local shadows the dataSet field, and this.dataSet refers to the saved set.
            TargetSet dataSet = null;
            if (useAlternateDataSet && alternateDataset != null)
            {
                dataSet = new TargetSet(alternateDataset);
            }
            else if (secondFilter != null)
            {
                dataSet = new TargetSet(secondFilter.Serialize());
            }
            else if (this.dataSet != null)
            {
                dataSet = new TargetSet(this.dataSet);
            }
            else
            {
                dataSet = new TargetSet();
                dataSet.AddTableRow("or", reportTable);
            }
            // Each call builds a new proxy from the active project and the current design;
            // Calculate and CalculateExternally call this right before Execute.
            return new Proxy.ATransposeView(UISystem.activeproject, reportHeaders, dataSet.Serialize(), funnelEntries, reportTable);
        }

        BsonDocument IProducesDataModelReturningAPICall.GetControlState()
        {
            // Returns the funnel control's live layout, not the cached funnelControlState field.
            return funnelControl.GetSerializedState();
        }

        string IProducesDataModelReturningAPICall.GetDataModelRenderingControlName()
        {
            return funnelControl.GetType().Name;
        }

        private void SaveAsReport_Click(object sender, RoutedEventArgs e)
        {
            SaveReport();
        }


        void mbLoadDefintion_Click(object sender, MouseButtonEventArgs e)
        {
            TestLoad_Click(null, null);
        }

        void mbSaveReport_Click(object sender, MouseButtonEventArgs e)
        {
            SaveAsReport_Click(null, null);
        }

        void mbDesign_Click(object sender, MouseButtonEventArgs e)
        {
            DesignView();
        }

        void DesignView()
        {
            // DesignView toggles between setup and results, using the setup grid's visibility as
            // the current mode.
            if (setupGrid.Visibility == Visibility.Hidden)
            {
                // The table list is rebuilt each time setup opens, sorted, and only when a
                // database is loaded; the current table is then preselected.
                cbSetupTable.Items.Clear();
                if (UIStructure.database != null)
                {
                    foreach (RTable t in UIStructure.database.GetSortedTables(false))
                    {
                        cbSetupTable.Items.Add(t.name.ToString());
                    }
                    cbSetupTable.SelectedItem = reportTable;
                }
                helper.SetState(reportTable, reportHeaders, funnelEntries);
                global::BCommon.BTools.ComboAcceptsTables(cbSetupTable);
                setupGrid.Visibility = Visibility.Visible;
                funnelControl.Visibility = Visibility.Hidden;
            }
            else
            {
                setupGrid.Visibility = Visibility.Hidden;
                funnelControl.Visibility = Visibility.Visible;
                // Leaving setup takes the table from the combo's text and reads headers and
                // entries back from the helper by reference; Calculate runs only when GetState
                // returns true.
                reportTable = cbSetupTable.Text;
                if (helper.GetState(ref reportHeaders, ref funnelEntries))
                {
                    Calculate();
                }
            }
        }
        private void cbSetupTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection keeps the previous table; otherwise the combo's text becomes the
            // table.
            if (cbSetupTable.SelectedItem != null)
            {
                reportTable = cbSetupTable.Text;
            }
        }

        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {
        }

        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            return "";
        }

        void IFormControl.PaletteUpdating() { }
        void IEmbeddedDisplayControl.PaletteUpdating() { }

        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return ppb;
        }

        void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling) { }

        int indexInParent = 0;

        int IEmbeddedDisplayControl.IndexInParent
        {
            get
            {
                return indexInParent;
            }
            set
            {
                indexInParent = value;
            }
        }

        void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
        {
            ownerContainer = owner;
        }


        public System.Windows.Media.Imaging.BitmapSource ImageToClipboard(Rect rect)
        {
            try
            {
                // gmain, limited to rect, is copied to the clipboard and read straight back; any
                // failure returns null.
                global::BCommon.BTools.ImageToClipboard(gmain, false, rect);
                return Clipboard.GetImage();
            }
            catch
            {
            }
            return null;
        }
    }
}
