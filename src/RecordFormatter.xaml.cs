/*
 * Runs a stored record layout (table name, header strings, an entries array and a trend column)
 * through an ATransposeView proxy and shows the resulting DataTableModel in a DataGridGraphControl
 * grid. A layout can come from a saved Report when the control loads, from pasted JSON, or from
 * the design grid edited through RecordViewerSetupHelper. A dropped target set, a dashboard's
 * secondary filter or a one-off alternate dataset changes which rows the proxy reads. Most paths
 * end in Calculate, which builds the proxy through GetProxyObject, runs it on a background task
 * and hands the model, or an error model, to the grid through the dispatcher. GetAsReport writes
 * the same fields back under the keys LoadFromDefinition reads, so the two must change together.
 */
using BCommon;
using ClosedXML.Excel;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using DJServer.BCommon;
using MaterialDesignThemes.Wpf;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for RecordFormatter.xaml
    /// </summary>
    /// 

    public partial class RecordFormatter : UserControl, IFormControl, ReportRendering,ICanSerializeReport, ISupportsSecondaryFilter, IDataTableModelProvider,IEmbeddedDisplayControl, ISupportsExcelWorksheet, IProducesDataModelReturningAPICall
    {
        /// <summary>
        /// Holds the last name passed to IFCSetTitle and is returned by
        /// IProducesDataModelReturningAPICall.GetTitle; IFCGetTitle does not read it and asks the
        /// owner instead.
        /// </summary>
        private String title = "Record Formatter";
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        /// <summary>
        /// The last model from a run or from an outside SetModel call, and the one that exports and
        /// model providers return. It is set to null at the start of every calculation, so a read
        /// during a run gets null.
        /// </summary>
        private DataTableModel resultDataModel = null;
        

        /// <summary>
        /// Only set by TestLoad_Click from pasted JSON, and cleared to null before the paste dialog
        /// opens.
        /// </summary>
        private BsonDocument formatterDefinition = null;
        /// <summary>
        /// Serialized target set from a drop or a loaded definition. When present it decides the
        /// rows in GetProxyObject, and GetAsReport saves it under "dataSet".
        /// </summary>
        private BsonDocument dataSet = null;
        /// <summary>
        /// While this is null or empty, Calculate shows a "No table selected" error model instead
        /// of running the proxy.
        /// </summary>
        private String reportTable = null;
        RecordViewerSetupHelper helper = null;

       
        private Report? report = null;
        private List<string>? tags = null;
        private string? description = null;

        /// <summary>
        /// Set through SetAlternateControl; when not null, Calculate and CalculateExternally draw
        /// into this grid instead of transposeControl.
        /// </summary>
        DataGridGraphControl? alternateControl = null;
        /// <summary>
        /// Set by SetAsCalculatingExternally. The next Calculate then runs synchronously through
        /// CalculateExternally and clears the flag, and ReportLoaded also clears it.
        /// </summary>
        bool isCalculatingExternally = false;

        public string IFCGetDescription()
        {
            return description;
        }

        public void IFCSetDescription(string d)
        {
            description = d;
        }

        public void IFCRedrawControl()
        {

        }
        
        /// <summary>
        /// InitializeComponent must run before Setup, because Setup uses the named XAML elements.
        /// </summary>
        public RecordFormatter()
        {
            ppb.Create(this.GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            Setup();
        }

        /// <summary>
        /// Applying the report is put off until the Loaded event, so the definition is loaded and
        /// calculated once the control is in the visual tree.
        /// </summary>
        public RecordFormatter(Report _report)
        {
            ppb.Create(this.GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            Setup();
            report = _report;
            this.Loaded += Report_Loaded;
        }

        private void Report_Loaded(object sender, RoutedEventArgs e)
        {

            // Detaching first means a later reload of the control into the tree does not load and
            // calculate the report again.
            this.Loaded -= Report_Loaded;
            (this as ReportRendering).ReportLoaded(false);
            reportHasLoaded = true;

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

        }

        /// <summary>
        /// Hides the design grid and sets up the embedded result grid with no toolbar, a read-only
        /// title and no selection. It also wires drops on that grid and the export callback, and
        /// binds the setup helper to dgSetup.
        /// </summary>
        private void Setup()
        {
            setupGrid.Visibility = Visibility.Hidden;

            transposeControl.HideMicroTooolBar(true, false);
            (transposeControl as IEmbeddedDisplayControl).MakeTitleReadOnly(true);
            transposeControl.SetSelectable(false);

            transposeControl.Drop += UserControl_Drop;
            transposePanel.SetCallback(TransposePanel_Click);
          
            helper = new RecordViewerSetupHelper(dgSetup, true);
        }

        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            // An empty target set leaves dataSet and the shown results unchanged; otherwise the
            // set replaces dataSet and a new run starts.
            TargetSet ts = new TargetSet();
            ts.DropWithLogic("or");
            if (ts.IsEmpty())
            {
                return;
            }
            dataSet = ts.Serialize();
            Calculate();

        }

        /// <summary>
        /// Nothing is saved if the dialog is cancelled. GetAsReport reads the name and description
        /// from NameDescriptionDialog's static fields, which the dialog has just filled. On success
        /// the title and the main report list are updated; on failure the message in res is shown.
        /// Any exception is swallowed, and nothing further is done.
        /// </summary>
        private void SaveReport()
        {
            NameDescriptionDialog d = new NameDescriptionDialog(IFCGetTitle(), null);
            d.Title = "Save Report";
            d.SetTags(tags);
            d.lblName.Content = "Name:";
            d.txtDescription.Text = (this as IFormControl).WhatsThis();
            d.Owner = MainWindow.main;
            d.ShowDialog();
            if (NameDescriptionDialog.cancelled)
            {
                return;
            }
            try
            {
                // GetAsReport returns null if building the definition fails, and nothing is saved.
                Report nr = GetAsReport();
                if (nr == null)
                {
                    MessageDialog.Show("Error Saving Report", "The report cannot be saved", MessageBoxButton.OK);
                    return;
                }
                nr.name = NameDescriptionDialog.fileName;
                nr.tags = BTools.ProcessTags(d.txtTags.Text);
                tags = nr.tags;
                description = nr.description;

                

                String res = "";
                if (Report.Add(nr, ref res))
                {
                    IFCSetTitle(nr.name);
                    MainWindow.RefreshReports();
                }
                else
                {
                    MessageDialog.Show("Error Saving Report", res, MessageBoxButton.OK);
                }
               
            }
            catch
            {

            }
        }


        /// <summary>
        /// Property panel created by both constructors with the class name; Calculate pushes each
        /// dataset to it and IFCSetTitle pushes each title.
        /// </summary>
        private PropPanelBase ppb = new PropPanelBase();
        /// <summary>
        /// Builds a version 1 definition holding the table, trend column, entries and headers.
        /// "dataSet" is written only when one is set, matching LoadFromDefinition, which reads it
        /// only when present.
        /// </summary>
        Report GetAsReport()
        {
            try
            {
                Report retval = new Report(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
                retval.type = this.GetType().ToString();
                retval.user = Login.GetUserName();
                BsonDocument def = new BsonDocument();
                retval.def = def;
                def["version"] = 1;
                def["table"] = reportTable;
                def["trendColumnIndex"] = trendColumnIndex;
                def["trendColumnName"] = trendColumnName;
                def["entries"] = reportEntries;
                def["headers"] = BMongoTools.ArrayToBSonArray(reportHeaders);
                if (dataSet != null)
                {
                    def["dataSet"] = dataSet;
                }
                return retval;
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// The owner window comes first, then the tab, then the report name; with none of these the
        /// result is an empty string.
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
            {
                return ownerWindow.Title;
            }
            else  if(ownerTab != null)
            {
                return ownerTab.GetLabel();
            }
            else if (report != null)
            {
                return report.name;
            }
            return "";
        }

        /// <summary>
        /// Updates the window title or the tab label, never both, and always updates the property
        /// panel.
        /// </summary>
        public void IFCSetTitle(string t)
        {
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

        internal void SetReport(Report _report)
        {
            report = _report;
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }


        private void SetupAddRow_Click(object sender, RoutedEventArgs e)
        {
            helper.SetupAddRow_Click(sender, e);
        }

        private void SetupAddColumn_Click(object sender, RoutedEventArgs e)
        {
            helper.SetupAddColumn_Click(sender, e);
        }


        /// <summary>
        /// The layout being run: -1 and "TREND" are the starting trend settings.
        /// LoadFromDefinition, the design grid and SetModel with a report all overwrite these four
        /// fields.
        /// </summary>
        private int trendColumnIndex = -1;
        private string trendColumnName = "TREND";
        private List<String> reportHeaders = new List<string>();
        private BsonArray reportEntries = new BsonArray();

        private void FilterChanged()
        {
            Calculate();
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        bool IFormControl.AnswersWhatsThis()
        {
            return true;
        }

        /// <summary>
        /// Also supplies the default description text in the save dialog; without a description it
        /// returns the fixed name followed by a tab.
        /// </summary>
        string IFormControl.WhatsThis()
        {
            if (description != null)
            {
                return description;
            }
            try
            {
                return "Record Formatter" + "\t";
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

        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
            // Only a DataGridGraphControl is taken; any other type leaves the earlier alternate in
            // place.
            if (alternate is DataGridGraphControl)
            {
                alternateControl = alternate as DataGridGraphControl;
            }
        }

        private Boolean reportHasLoaded = false;

        /// <summary>
        /// Applies the report's name, description and tags, loads its definition and calculates. A
        /// failure in any of these steps is swallowed and true is still returned. The isInWorkbook
        /// argument is not read.
        /// </summary>
        Boolean ReportRendering.ReportLoaded(bool isInWorkbook)
        {
            try
            {
                reportHasLoaded = true;
                if (report != null)
                {
                    try
                    {
                        if (report.name != null)
                        {
                            IFCSetTitle(report.name);
                        }
                        description = report.description;
                        tags = report.tags;
                        LoadFromDefinition(report.def);
                        
                        // If SetAsCalculatingExternally was called first, this runs synchronously
                        // through CalculateExternally.
                        Calculate();
                    }
                    catch
                    {

                    }
                    
                }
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
            isCalculatingExternally = true;
        }

        Boolean ReportRendering.IsStillCalculatingExternally()
        {
            return isCalculatingExternally;
        }

        /// <summary>
        /// The new grid is only linked to the owner here; it becomes the output target only when it
        /// is passed back through SetAlternateControl.
        /// </summary>
        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            ownerContainer = owner;
            DataGridGraphControl c = new DataGridGraphControl();
           
            (c as IEmbeddedDisplayControl).SetOwnerContainer(owner);
            return c;
        }

        DataTableModel externalModel = null;
        void ReportRendering.SetExternalModel(DataTableModel model)
        {
            externalModel = model;  
        }


        BsonDocument? alternateDataset = null;
        Boolean useAlternateDataSet = false;
        /// <summary>
        /// The alternate dataset is only recorded, together with its flag, for the length of one
        /// Calculate call, and both are reset even if Calculate throws. GetProxyObject reads
        /// them while Calculate builds the proxy, so the alternate dataset is used for that call.
        /// </summary>
        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument dataSet)
        {
            alternateDataset = dataSet;
            useAlternateDataSet = true;
            try
            {
                Calculate();
            }
            catch
            {

            }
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
        /// The idx and srcControl arguments are not read. The name and description given here
        /// replace the dialog values that GetAsReport used, and null is returned if the definition
        /// could not be built.
        /// </summary>
        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, Object srcControl)
        {
            Report r = GetAsReport();
            if (r == null) return null;
            r.name = n;
            r.description = d;
            
            return r.Serialize();
        }

        void ICanSerializeReport.CloseWindow()
        {
           
        }

        /// <summary>
        /// A secondary filter takes precedence over dataSet in GetProxyObject. Passing doCalculate
        /// false lets a caller set the filter now and run later; clearing the filter always
        /// recalculates.
        /// </summary>
        void ISupportsSecondaryFilter.SetFilter(TargetSet ts, Boolean doCalculate)
        {
            secondFilter = ts;
            if (doCalculate)
            {
                Calculate();
            }
        }

        void ISupportsSecondaryFilter.ClearFilter()
        {
            secondFilter = null;
           
            Calculate();
            
        }

        /// <summary>
        /// Returns null before the first run, during a run, and after a run whose proxy failed.
        /// </summary>
        DataTableModel? GetModel()
        {
            return resultDataModel;
        }

        List<IDataTableModelProvider.NamedModel> ? IDataTableModelProvider.GetAllDataTableModels()
        {
            return null;
        }

        int IDataTableModelProvider.NumberOfModels()
        {
            return 1;
        }

        DataTableModel? IDataTableModelProvider.GetDataTableModel()
        {
            return GetModel();
        }


       

        BsonDocument? IDataTableModelProvider.GetDataSet()
        {
            return null;
        }

        string IDataTableModelProvider.GetFormTitle()
        {
            return IFCGetTitle();
        }

        /// <summary>
        /// Placement of this control in a host grid, kept for the host; it defaults to a single
        /// cell at the top left.
        /// </summary>
        internal int externalGridRow = 0;
        internal int externalGridColumn = 0;
        internal int externalGridRowSpan = 1;
        internal int externalGridColumnSpan = 1;
        int IEmbeddedDisplayControl.ExternalGridColumn
        {
            get => externalGridColumn; set => externalGridColumn = value;
        }

        int IEmbeddedDisplayControl.ExternalGridRow
        {
            get => externalGridRow; set => externalGridRow = value;
        }

        UserControl IEmbeddedDisplayControl.AsUserControl
        {
            get => this;
        }

        int IEmbeddedDisplayControl.ExternalGridColumnSpan
        {
            get => externalGridColumnSpan; set => externalGridColumnSpan = value;
        }

        int IEmbeddedDisplayControl.ExternalGridRowSpan
        {
            get => externalGridRowSpan; set => externalGridRowSpan = value;
        }

      
        TargetSet? secondFilter = null;
       
        private void Calculate()
        {
           
            // The output grid is chosen once, so an alternate set while a run is in progress does
            // not redirect that run.
            DataGridGraphControl c = alternateControl != null ? alternateControl : transposeControl;
            // The property panel receives the dataset even when no table is selected and no run
            // follows.
            ppb.UpdateDataSet(dataSet);
            if (reportTable == null || reportTable == "")
            {
                // This local shadows the field, so the error model is only shown; resultDataModel
                // keeps whatever it held before.
                DataTableModel resultDataModel = DataTableModel.FromErrorString("No table selected");
                c.dgdProfileData.Columns.Clear();
                c.SetModel(resultDataModel);
                return;
            }
            if (isCalculatingExternally)
            {
                // Synchronous path for external callers. Clearing the flag afterwards makes the
                // next call run in the background again.
                CalculateExternally();
                isCalculatingExternally = false;
                return;
            }


            try
            {
                resultDataModel = null;
                // The proxy is built here, while any alternate dataset is still set, and is
                // executed off the UI thread.
                ATransposeView pv = (this as IProducesDataModelReturningAPICall).GetProxyObject() as ATransposeView;
                // Input is blocked until the dispatcher callback below re-enables it in its
                // finally block, whether the run worked or not.
                IsEnabled = false;
                // Touching the grid is only allowed inside the BeginInvoke callback below. If
                // Execute throws inside the task, the model stays null and the callback still runs.
                Task t = new Task(() =>
                {
                    try
                    {
                        pv.Execute();
                        resultDataModel = pv.model;
                    }
                    catch
                    {
                        resultDataModel = null;
                    }
                    // The callback runs later on the UI thread. Clearing the columns first lets
                    // the grid rebuild them for the new model. RightAlignFromColumn(1) leaves the
                    // first column as it is and right-aligns the rest.
                    this.Dispatcher.BeginInvoke(() =>
                     {
                         try
                         {
                             if (resultDataModel != null)
                             {
                                 try
                                 {
                                     
                                     c.dgdProfileData.Columns.Clear();
                                     c.SetModel(resultDataModel);
                                     c.SetTrendIconColumn(trendColumnIndex, trendColumnName);
                                     c.RightAlignFromColumn(1);

                                      
                                        return;
                                 }
                                 catch
                                 {
                                     return;
                                 }
                             }
                             // A null model is sent to the catch below, which shows the proxy's
                             // error text as an error model in the grid.
                             throw new Exception();
                         }
                         catch
                         {
                             DataTableModel resultDataModel = DataTableModel.FromErrorString(pv.ReportErrors());
                             c.dgdProfileData.Columns.Clear();
                             c.SetModel(resultDataModel);
                         }
                         finally
                         {
                             IsEnabled = true;
                         }

                     }, new object[0]);


                });
                t.Start();
                if (isCalculatingExternally)
                {
                    t.Wait();
                }

            }
            catch
            {

            }

        }

        /// <summary>
        /// Runs the same steps as Calculate but on the calling thread, blocking until the proxy is
        /// done. If the model is null, nothing is drawn and the grid keeps its old content. If
        /// Execute throws, the outer catch still re-enables the control.
        /// </summary>
        private void CalculateExternally()
        {
            try
            {
                resultDataModel = null;
                IsEnabled = false;
                DataGridGraphControl c = alternateControl != null ? alternateControl : transposeControl;
                ATransposeView pv = null;
                
                    pv = (this as IProducesDataModelReturningAPICall).GetProxyObject() as ATransposeView;

                    pv.Execute();
                    resultDataModel = pv.model;

                    try
                    {
                        if (resultDataModel != null)
                        {
                            try
                            {

                                c.dgdProfileData.Columns.Clear();
                                c.SetModel(resultDataModel);
                                c.SetTrendIconColumn(trendColumnIndex, trendColumnName);
                                c.RightAlignFromColumn(1);

                                return;
                            }
                            catch
                            {
                                return;
                            }
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        IsEnabled = true;
                    }

                
            }
            catch
            {
                IsEnabled = true;
            }

        }

        String IEmbeddedDisplayControl.GetTitle()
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
            transposePanel.EnableExports(v);
        }

        /// <summary>
        /// The transposed view's exports: T10 to a workbook, T11 to a Parquet file.
        /// </summary>
        private void TransposePanel_Click(object sender, MouseButtonEventArgs e)
        {
            // The sender's Name picks the format, and any other sender does nothing. Both exports
            // use resultDataModel as it stands, so during a run they get null.
            if ((sender as Label)?.Name == "T10")
                BTools.ExportModelToExcel(resultDataModel);
            else if ((sender as Label)?.Name == "T11")
                BTools.ExportModelToParquet(resultDataModel);
        }

        void IEmbeddedDisplayControl.EnableGridAndGraph(bool v)
        {

        }

        public Boolean inDashboard = false;
        /// <summary>
        /// Only true collapses the third row of gmain to zero height; false does not restore it.
        /// inDashboard is recorded in both cases.
        /// </summary>
        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
            inDashboard = inDash;
            try
            {
                if (v)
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

        /// <summary>
        /// Grid state is not kept, so SerializeReducedConfig also returns an empty document and
        /// SetSerializedState ignores its input.
        /// </summary>
        BsonDocument IEmbeddedDisplayControl.GetSerializedState()
        {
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

        /// <summary>
        /// Shows a model computed elsewhere without running the proxy. Trend settings come from the
        /// report's "def" with defaults -1 and "" rather than "TREND". The model always goes to
        /// transposeControl, even when an alternate is set.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument report)
        {
            
            resultDataModel = model;
            try
            {
                if (report != null)
                {
                    BsonDocument? def = BMongoTools.GetDocumentOrNull(report, "def");
                    if (def != null)
                    {
                        trendColumnIndex = BMongoTools.GetIntegerOrDefault(def, "trendColumnIndex", -1);
                        trendColumnName = BMongoTools.GetStringOrDefault(def, "trendColumnName", "");
                    }
                }
                transposeControl.dgdProfileData.Columns.Clear();
                transposeControl.SetModel(resultDataModel);
                transposeControl.SetTrendIconColumn(trendColumnIndex, trendColumnName);

            }
            catch
            {

            }
        }

        /// <summary>
        /// Same display steps, using the trend settings already held.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
            resultDataModel = model;
            transposeControl.dgdProfileData.Columns.Clear();
            transposeControl.SetModel(resultDataModel);
            transposeControl.SetTrendIconColumn(trendColumnIndex, trendColumnName);

        }

        

        Object ownerContainer = null;


        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
           
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {

        }

        

        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {

            // Unlike HideMicroTooolBar called directly, this always records inDashboard as false.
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
        /// Shared by the hover handlers below; senders that are not PackIcons are ignored.
        /// </summary>
        private SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
        private SolidColorBrush lightGrayBrush = new SolidColorBrush(Colors.LightGray);
      
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {

            PackIcon f = sender as PackIcon;
            if( f != null )
            {
                f.Background = lightGrayBrush;
            }
           
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
           

            PackIcon f = sender as PackIcon;
            if (f != null)
            {
                f.Background = whiteBrush;
            }
        }

        void ISupportsExcelWorksheet.CreateAsWorkSheet(XLWorkbook wb, int idx, string fname, int startRow)
        {
        }

        private void WriteToExcel(IXLWorksheet ws, String repName, String f1Name, String f2Name)
        {
            try
            {
            }
            catch
            {

            }
        }

        /// <summary>
        /// The pasted text is parsed into a BsonDocument, loaded and calculated. A parse failure
        /// leaves formatterDefinition null and the layout unchanged. A failure inside
        /// LoadFromDefinition can leave fields assigned before the failing key already replaced.
        /// </summary>
        private void TestLoad_Click(object sender, RoutedEventArgs e)
        {
            formatterDefinition = null;
            try
            {
                SimpleDialogML d = new SimpleDialogML("");
                d.Title = "Paste JSON";
                d.Owner = MainWindow.main;
                d.ShowDialog();
                if (SimpleDialogML.cancelled)
                {
                    return;
                }
                formatterDefinition = BMongoTools.Serialize(SimpleDialogML.fileName.Trim());
                LoadFromDefinition(formatterDefinition);
                Calculate();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Fields are assigned in order. "table" and "entries" are required: the BsonDocument
        /// indexer throws on a missing key, and AsString or AsBsonArray throw on a wrong type.
        /// Trend fields change only when trendColumnIndex is an Int32; for example, 3 with no
        /// trendColumnName gives index 3 and name "TREND". A definition without "dataSet" keeps the
        /// previous dataSet.
        /// </summary>
        private void LoadFromDefinition(BsonDocument doc)
        {
            reportTable = doc["table"].AsString;
            if (doc.Contains("trendColumnIndex") && doc["trendColumnIndex"].IsInt32)
            {
                trendColumnIndex = doc["trendColumnIndex"].AsInt32;
                trendColumnName = BMongoTools.GetStringOrDefault(doc, "trendColumnName", "TREND");
            }
            reportHeaders = BMongoTools.BsonStringArrayToList(doc, "headers");
            reportEntries = doc["entries"].AsBsonArray;
            if (doc.Contains("dataSet"))
            {
                dataSet = doc["dataSet"].AsBsonDocument;
            }
        }

        private void TestCalculate_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

     

        String IProducesDataModelReturningAPICall.GetTitle()
        {
            return title;
        }

        /// <summary>
        /// The target set is chosen by precedence: an alternate dataset from
        /// CalculateWithAlternateDataSet first, then the secondary filter from a dashboard,
        /// then the dataset from a drop or a saved definition, and last all rows of reportTable.
        /// The secondary filter is serialized and rebuilt so the proxy gets a separate copy.
        /// </summary>
        ABase IProducesDataModelReturningAPICall.GetProxyObject()
        {
            // Example: with no alternate and no filter but a dropped dataSet, that set is used;
            // with none of them, a one-row "or" set naming reportTable selects the whole table.
            TargetSet ts = null;
            if (useAlternateDataSet && alternateDataset != null)
            {
                ts = new TargetSet(alternateDataset);
            }
            else if (secondFilter != null)
            {
                ts = new TargetSet(secondFilter.Serialize());
            }
            else if (dataSet != null)
            {
                ts = new TargetSet(dataSet);

            }
            else
            {
                ts = new TargetSet();
                ts.AddTableRow("or", reportTable);
            }
            // The proxy receives the active project, the headers, the serialized target set, the
            // entries and the table name; Execute then fills its model.
            return new ATransposeView(UISystem.activeproject, reportHeaders, ts.Serialize(), reportEntries, reportTable);
        }

        BsonDocument IProducesDataModelReturningAPICall.GetControlState()
        {
            return transposeControl.GetSerializedState();
        }


        String IProducesDataModelReturningAPICall.GetDataModelRenderingControlName()
        {
            return transposeControl.GetType().Name;
        }

        private void SaveAsReport_Click(object sender, RoutedEventArgs e)
        {
            SaveReport();
        }

       

        private void mbLoadDefintion_Click(object sender, MouseButtonEventArgs e)
        {
            TestLoad_Click(null,null);
        }

        private void mbSaveReport_Click(object sender, MouseButtonEventArgs e)
        {
            SaveAsReport_Click(null,null);
        }

        /// <summary>
        /// Toggles between design and results. Opening fills the table list from the database's
        /// sorted tables, when a database is loaded, and hands the current layout to the helper.
        /// Closing reads the table from the combo's text, so typed text is accepted. The helper
        /// writes the edited layout back through the ref arguments, and a new run starts only when
        /// GetState returns true.
        /// </summary>
        private void mbDesign_Click(object sender, MouseButtonEventArgs e)
        {
            if (setupGrid.Visibility == Visibility.Hidden)
            {
                cbSetupTable.Items.Clear();
                if (UIStructure.database != null)
                {
                    foreach (RTable t in UIStructure.database.GetSortedTables())
                    {
                        cbSetupTable.Items.Add(t.name.ToString());
                    }
                    cbSetupTable.SelectedItem = reportTable;
                }

                helper.SetState(reportTable, reportHeaders, reportEntries, trendColumnIndex);
                BTools.ComboAcceptsTables(cbSetupTable);

                setupGrid.Visibility = Visibility.Visible;
                transposeControl.Visibility = Visibility.Hidden;

            }
            else
            {
                setupGrid.Visibility = Visibility.Hidden;
                transposeControl.Visibility = Visibility.Visible;

                // The table is replaced even when GetState returns false and no new run follows.
                reportTable = cbSetupTable.Text;

                if (helper.GetState(ref reportHeaders, ref reportEntries, ref trendColumnIndex, ref trendColumnName))
                {
                    Calculate();
                }


            }

        }

        private void cbSetupTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection keeps the previous table.
            if (cbSetupTable.SelectedItem != null)
            {
                reportTable = cbSetupTable.Text;
            }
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

        private int indexInParent = 0;
        int IEmbeddedDisplayControl.IndexInParent
        {
            get => indexInParent; set => indexInParent = value;
        }

        void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
        {
            ownerContainer = owner;
        }

        /// <summary>
        /// Renders gmain within rect onto the clipboard, replacing its contents, then reads the
        /// image back. It returns null if either step fails.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource ImageToClipboard(Rect rect)
        {
            try
            {
                BTools.ImageToClipboard(this.gmain, false, rect);
                return System.Windows.Clipboard.GetImage();
            }
            catch
            {

            }
            return null;
        }
    }
}
