/*
 * Combines several saved sub-reports, held as entries in reportEntries, into one query-matrix grid
 * and displays it in a DataGridGraphControl, which is either the built-in resultControl or an
 * alternate control supplied by a dashboard. The entry list is edited in a setup grid through
 * CombinedProfileHelper, and toggling design mode moves that state between the grid and
 * reportEntries. Calculate builds an ACombinedProfile proxy from the UI settings and the active
 * filters, runs it on a worker task and posts the result model back to the dispatcher, or runs it
 * inline when flagged as calculating externally. GetAsReport and LoadFromDefinition write and read
 * the same definition keys, so saved reports round-trip. Dragging a selected cell turns it into a
 * TargetSet filter that other controls can use.
 */
using BCommon;
using ClosedXML.Excel;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using DJServer.BCommon;
using MFProfileControl;
using MongoDB.Bson;
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace MelvaVex
{
    public partial class CombinedProfile : UserControl, IFormControl, ReportRendering, ICanSerializeReport,
        ISupportsSecondaryFilter, IDataTableModelProvider, IEmbeddedDisplayControl, ISupportsExcelWorksheet,
        IProducesDataModelReturningAPICall, IGetSelectedTargetSet
    {
        // implement IFormControl
        public void IFCSetDescription(string d)
        {
            description = d;
        }

        public void IFCRedrawControl()
        {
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
        /// The window title takes priority over the tab label, and only one of them is updated. The
        /// property panel title is updated whichever owner is set, so it also changes when the
        /// control has no owner at all.
        /// </summary>
        public void IFCSetTitle(String t)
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

        public String IFCGetDescription()
        {
            return description;
        }

        /// <summary>
        /// Reads the title back from wherever it is shown, in this order: owner window, owner tab,
        /// loaded report name, then an empty string. The title field set by IFCSetTitle is not
        /// consulted here.
        /// </summary>
        public String IFCGetTitle()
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

            return "";
        }

        public String IFCGetDatasetAsText()
        {
            return "";
        }


        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private string title = "Combined Profile";
        /// <summary>
        /// Model most recently computed or assigned. Calculate sets it to null at the start of each
        /// run, so GetModel returns null while a background run is still executing.
        /// </summary>
        private DataTableModel resultDataModel = null;
        /// <summary>
        /// Serialized TargetSet acting as the primary filter. It is set by a drop, by a loaded
        /// definition or by nothing, and it is cleared from the grid menu.
        /// </summary>
        BsonDocument dataSet = null;
        string description = null;

        PropPanelBase ppb = new PropPanelBase();
        CombinedProfileHelper helper;

        /// <summary>
        /// Mouse position where the left button press was first seen, relative to the sender. A
        /// value of 0 in x means no press has been recorded yet.
        /// </summary>
        double countbox_click_x = 0;
        double countbox_click_y = 0;

        Report report = null;

        List<string> tags = null;

        /// <summary>
        /// Sub-report entries, each read with a "name" string and a "form" document. The helper
        /// fills it from the setup grid and shows it again, and it is saved under "entries".
        /// </summary>
        BsonArray reportEntries = null;

        /// <summary>
        /// When set, GetActiveControl returns this instead of resultControl, so every display call
        /// goes to the dashboard-supplied grid.
        /// </summary>
        DataGridGraphControl alternateControl = null;
        ContextMenu gridMenu = null;
        /// <summary>
        /// One-shot flag. When true, the next Calculate runs synchronously through
        /// CalculateExternally and then clears the flag.
        /// </summary>
        bool isCalculatingExternally = false;

        object ownerContainer = null;

        /// <summary>
        /// A fixed model that short-circuits calculation. While it is non-null, Calculate only
        /// displays it.
        /// </summary>
        DataTableModel externalModel = null;

        /// <summary>
        /// Filter used in place of dataSet, but only while CalculateWithAlternateDataSet is
        /// running.
        /// </summary>
        BsonDocument alternateDataset = null;
        bool useAlternateDataSet = false;

        bool reportHasLoaded = false;

        /// <summary>
        /// Second filter from the ISupportsSecondaryFilter caller. It is and-joined to the primary
        /// filter and to drag selections.
        /// </summary>
        TargetSet secondFilter = null;
        internal int externalGridRow = 0;
        internal int externalGridColumn = 0;
        internal int externalGridRowSpan = 0;
        internal int externalGridColumnSpan = 0;

        public bool inDashboard = false;
        int indexInParent = 0;

        /// <summary>
        /// Last successful model, used by Excel export. Unlike resultDataModel it is not nulled
        /// when a run starts, so a failed run leaves the previous result exportable.
        /// </summary>
        DataTableModel lastModel = null;

        ProcessGridpad? processGridpad = null;

        /// <summary>
        /// Post-process steps as objects. MakePostProcessFromList rebuilds postProcess from them so
        /// the two stay in step after edits in the process pad.
        /// </summary>
        public List<ProcessItem> processItems = new List<ProcessItem>();

        public BsonArray? postProcess = null;

        public ModelingControlHelperClass modelingControlHelperClass;

        /// <summary>
        /// A control created without a report opens straight into design mode. Setup leaves the
        /// setup grid hidden, and the call to mbDesign_Click toggles it visible with an empty entry
        /// list.
        /// </summary>
        public CombinedProfile()
        {
            ppb.Create(GetType().Name);

            InitializeComponent();
            UISystem.Style(this);
            Setup();
            mbDesign_Click(null, null);
        }

        /// <summary>
        /// Loading is deferred to the Loaded event so the definition is applied once the control is
        /// in the visual tree. A report carrying a fixedModel makes every later Calculate show that
        /// model instead of computing.
        /// </summary>
        public CombinedProfile(Report _report)
        {
            ppb.Create(GetType().Name);

            InitializeComponent();
            UISystem.Style(this);
            Setup();
            report = _report;

            externalModel = report.fixedModel;

            Loaded += Report_Loaded;
        }

        private void Report_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, because WPF raises Loaded again each time the control is
            // re-attached and the report must be applied only once.
            Loaded -= Report_Loaded;

            (this as ReportRendering).ReportLoaded(false);

            reportHasLoaded = true;
        }

        private void SetupAddRow_Click(object sender, RoutedEventArgs e)
        {
            helper.SetupAddRow_Click(sender, e);
        }

        /// <summary>
        /// The helper and the hooks are attached to whatever GetActiveControl returns at this
        /// moment, which is always resultControl because no alternate exists yet. A grid attached
        /// later through SetAlternateControl receives only the callback and query-matrix mode, not
        /// the drop, mouse-move or right-click handlers.
        /// </summary>
        private void Setup()
        {
            // The helper class receives Calculate as its callback, so changes made through the
            // post-process combo can trigger a recalculation.
            modelingControlHelperClass = ModelingControlHelperClass.Create(resultControl, new Grid(), cboPostProcess, Calculate);

            modelingControlHelperClass.UpdateSnippets();

            setupGrid.Visibility = Visibility.Hidden;
            (GetActiveControl() as IEmbeddedDisplayControl).MakeTitleReadOnly(true);
            GetActiveControl().Drop += UserControl_Drop;
            helper = new CombinedProfileHelper(this, dgSetup, btnDataSet, dropTip);
            GetActiveControl().SetControlsCallback(ControlCallback);
            GetActiveControl().SetQueryMatixMode();
            GetActiveControl().MouseMove += UserControl_MouseMove;
            GetActiveControl().AddMoveGridMoveHander(UserControl_MouseMove);
            GetActiveControl().PreviewMouseRightButtonDown += ResultGird_PreviewMouseRightButtonDown;

            MakeOtherOptionalVisibile(false);
        }

        /// <summary>
        /// Asks for a name and tags, then builds a fresh Report from the current state and adds it
        /// to the report store. The name comes from the static NameDescriptionDialog.fileName after
        /// the dialog closes, and the window title and report list are refreshed only when
        /// Report.Add succeeds. Any exception ends the save without a message.
        /// </summary>
        private void SaveReport()
        {
            string rname = IFCGetTitle();
            string desc = IFCGetDescription();
            NameDescriptionDialog x = new NameDescriptionDialog(rname, desc);
            x.Title = "Save Report";
            x.SetTags(tags);
            x.lblName.Content = "Name:";
            // The description box is prefilled with WhatsThis, which gives the stored description
            // or the default label.
            x.txtDescription.Text = (this as IFormControl).WhatsThis();
            x.Owner = MainWindow.main;
            x.ShowDialog();
            if (NameDescriptionDialog.cancelled)
            {
                return;
            }

            try
            {
                // This local report is a new object; the report field holding the originally
                // loaded report is left unchanged.
                Report report = GetAsReport();
                report.name = NameDescriptionDialog.fileName;
                report.tags = BTools.ProcessTags(x.txtTags.Text);
                tags = report.tags;
                description = report.description;
                string err = "";
                if (Report.Add(report, ref err))
                {
                    IFCSetTitle(report.name);
                    MainWindow.RefreshReports();
                }
                else
                {
                    MessageDialog.Show("Error Saving Report", err);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Produces the definition document that LoadFromDefinition reads back. helper.GetState
        /// runs first so that unsaved edits in the setup grid reach reportEntries before they are
        /// written. "postProcess" and "dataSet" are written only when set, which lets a load fall
        /// back to its defaults. Any exception yields null.
        /// </summary>
        private Report GetAsReport()
        {
            try
            {
                helper.GetState(ref reportEntries);
                Report report = new Report(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
                report.type = GetType().ToString();
                report.user = Login.GetUserName();

                var def = new BsonDocument();
                report.def = def;
                def["version"] = 1;
                def["entries"] = reportEntries;
                def["columnLabel"] = txtColumnLabel.Text.Trim();
                def["combinationMode"] = cbCombinationMode.Text;
                def["excludeFirstRow"] = cbExludeFirstRow.IsChecked.Value;
                def["reverseAxis"] = cbReverseAxis.IsChecked.Value;
                def["favorInteger"] = cbFavorInteger.IsChecked.Value;

                if (postProcess != null)
                {
                    def["postProcess"] = postProcess;
                }

                if (dataSet != null)
                {
                    def["dataSet"] = dataSet;
                }

                // The display control writes its own state into the same def, and
                // LoadFromDefinition later hands the whole document back to DeserializeState.
                GetActiveControl().WriteState(ref def);

                // The serialized proxy call is attached as well, built through GetProxyObject from
                // the same UI state saved above.
                IProducesDataModelReturningAPICall.AttachSerializedAPI(def, this);

                modelingControlHelperClass.SerializeReport(def);

                return report;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Applies a saved definition to the UI fields. "entries" must exist, because the
        /// BsonDocument indexer throws on a missing key. Missing optional keys fall back to
        /// "Segment", "first" or false. A "dataSet" value that is not a document is ignored and the
        /// current dataSet is kept.
        /// </summary>
        private void LoadFromDefinition(BsonDocument doc)
        {
            reportEntries = doc["entries"].AsBsonArray;
            if (doc.Contains("dataSet"))
            {
                if (doc["dataSet"].IsBsonDocument)
                {
                    dataSet = doc["dataSet"].AsBsonDocument;
                }
            }

            txtColumnLabel.Text = doc.GetStringOrDefault("columnLabel","Segment");
            cbExludeFirstRow.IsChecked = doc.GetBooleanOrFalse("excludeFirstRow");
            cbReverseAxis.IsChecked = doc.GetBooleanOrFalse("reverseAxis");
            cbFavorInteger.IsChecked = doc.GetBooleanOrFalse("favorInteger");
            cbCombinationMode.Text = doc.GetStringOrDefault("combinationMode","first");

            // set up post process if any and add to control list
            if (doc.Contains("postProcess"))
            {
                postProcess = doc["postProcess"].AsBsonArray;
                if (postProcess != null)
                {
                    // Items are appended to processItems, not replacing it. An entry without a
                    // string "name" is skipped here but stays in the postProcess array.
                    foreach (BsonDocument ppentry in postProcess)
                    {
                        try
                        {
                            processItems.Add(new ProcessItem(this, ppentry["name"].AsString, ppentry));
                        }
                        catch
                        {
                        }
                    }
                }  
            }

            
            // Display state and modelling settings are restored last, after the fields that
            // Calculate reads have been set.
            GetActiveControl().DeserializeState(doc);
            modelingControlHelperClass.ReportLoaded(doc);
        }

        internal void SetReport(Report _report)
        {
            report = _report;
        }

        private void FilterChanged()
        {
            Calculate(false);
        }

        DataTableModel GetModel()
        {
            return resultDataModel;
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate(false);
        }

        bool IFormControl.AnswersWhatsThis()
        {
            return true;
        }

        String IFormControl.WhatsThis()
        {
            try
            {
                if (description != null)
                {
                    return description;
                }

                return "Combined Profile\t";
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

        /// <summary>
        /// Only a DataGridGraphControl is accepted; any other implementation leaves the built-in
        /// grid active.
        /// </summary>
        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
            if (alternate is DataGridGraphControl)
            {
                alternateControl = alternate as DataGridGraphControl;
                alternateControl.SetControlsCallback(ControlCallback);
                alternateControl.SetQueryMatixMode();
            }
        }
        public DataGridGraphControl GetActiveControl()
        {
            if (alternateControl == null)
            {
                return resultControl;
            }
            else
            {
                return alternateControl;
            }
        }

        private void CopyData_Click(object sender, RoutedEventArgs e)
        {
            GetActiveControl().CopyDataToClipboard();
        }

        /// <summary>
        /// The context menu is built on the first right-click and then reused, so the engineering
        /// check for the Design Mode item is made only once.
        /// </summary>
        private void ResultGird_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (gridMenu == null)
            {
                gridMenu = new ContextMenu();

                gridMenu.Items.Add(MenuHelper.CreateMenu("Clear DataSet", ClearDataSet_Click));

                var copyDataItem = MenuHelper.CreateMenu("Copy Raw Data", CopyData_Click);
                copyDataItem.ToolTip = "Hold Shift for HTML format";
                gridMenu.Items.Add(copyDataItem);

                if (Login.AllowsEngineering())
                {
                    gridMenu.Items.Add(MenuHelper.CreateOrangeMenu("Design Mode", DesignMode_Click));
                }

                Login.Scale(gridMenu);
            }

            gridMenu.PlacementTarget = sender as UIElement;
            gridMenu.IsOpen = true;
        }

        private void DesignMode_Click(object sender, RoutedEventArgs e)
        {
            mbDesign_Click(null, null);
        }

        /// <summary>
        /// Only the primary filter is cleared; a secondary filter stays in force for the
        /// recalculation.
        /// </summary>
        private void ClearDataSet_Click(object sender, RoutedEventArgs e)
        {
            dataSet = null;
            Calculate(false);
        }

        /// <summary>
        /// The order matters here. LoadFromDefinition fills reportEntries and the option fields,
        /// helper.SetState shows them in the setup grid, and Calculate then uses them. Because
        /// Calculate runs synchronously when SetAsCalculatingExternally was called beforehand, the
        /// flag reset that follows happens after that run. A failure inside the load is swallowed
        /// and true is still returned.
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
                        {
                            IFCSetTitle(report.name);
                        }
                        tags = report.tags;
                        description = report.description;

                        LoadFromDefinition(report.def);
                        helper.SetState(reportEntries);
                        Calculate(false);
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
        bool ReportRendering.IsStillCalculatingExternally()
        {
            return isCalculatingExternally;
        }

        /// <summary>
        /// Creates the grid a dashboard will host and makes it the active control immediately. It
        /// shares the selection handler of resultControl, and mouse moves on it feed the drag
        /// logic.
        /// </summary>
        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            ownerContainer = owner;

            var g = new DataGridGraphControl();
            (g as IEmbeddedDisplayControl).SetOwnerContainer(owner);
            g.AddMoveGridMoveHander(UserControl_MouseMove);
            g.NF__SelectionChanged = resultControl.NF__SelectionChanged;
            alternateControl = g;
            return g;
        }

        void ReportRendering.SetExternalModel(DataTableModel model)
        {
            externalModel = model;
        }

        /// <summary>
        /// The alternate dataset is only held for the length of this call and is reset afterwards
        /// even if Calculate throws. GetProxyObject reads it in place of the saved data set.
        /// </summary>
        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument dataSet)
        {
            alternateDataset = dataSet;
            useAlternateDataSet = true;

            try
            {
                // Runs through the normal path, so GetProxyObject picks up the alternate dataset
                // while the flags are set.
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
        /// idx and srcControl are not used. The report is rebuilt from the current state and only
        /// its name and description are overridden.
        /// </summary>
        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, object srcControl)
        {
            // get general info
            Report report = GetAsReport();
            report.name = n;
            report.description = d;
            return report.Serialize();
        }

        void ICanSerializeReport.CloseWindow()
        {
        }

        /// <summary>
        /// The filter is replaced, not combined with the previous one, and recalculation is
        /// optional so a caller can set several filters before a single run.
        /// </summary>
        void ISupportsSecondaryFilter.SetFilter(TargetSet ts, bool doCalculate)
        {
            secondFilter = ts;
            if (doCalculate)
            {
                Calculate(false);
            }
        }

        void ISupportsSecondaryFilter.ClearFilter()
        {
            secondFilter = null;
            Calculate(false);
        }

        List<IDataTableModelProvider.NamedModel>? IDataTableModelProvider.GetAllDataTableModels()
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

        BsonDocument? IDataTableModelProvider.GetDataSet()
        {
            return null;
        }

        string IDataTableModelProvider.GetFormTitle()
        {
            return IFCGetTitle();
        }

        int IEmbeddedDisplayControl.ExternalGridColumn
        {
            get
            {
                return externalGridColumn;
            }

            set
            {
                externalGridColumn = value;
            }
        }

        int IEmbeddedDisplayControl.ExternalGridRow
        {
            get
            {
                return externalGridRow;
            }

            set
            {
                externalGridRow = value;
            }
        }

        UserControl IEmbeddedDisplayControl.AsUserControl
        {
            get
            {
                return this;
            }
        }

        int IEmbeddedDisplayControl.ExternalGridColumnSpan
        {
            get
            {
                return externalGridColumnSpan;
            }

            set
            {
                externalGridColumnSpan = value;
            }
        }

        int IEmbeddedDisplayControl.ExternalGridRowSpan
        {
            get
            {
                return externalGridRowSpan;
            }

            set
            {
                externalGridRowSpan = value;
            }
        }

        /// <summary>
        /// Has three paths. A fixed external model is displayed and nothing is computed. The
        /// external flag runs CalculateExternally synchronously and clears the flag. Otherwise the
        /// proxy runs on a worker task and its result is applied on the dispatcher.
        /// </summary>
        public void Calculate(bool a = false)
        {
            var control = GetActiveControl();

            // The property panel always receives the saved dataSet, even during an
            // alternate-dataset run.
            ppb.UpdateDataSet(dataSet);

            // are we connected to external model
            if (externalModel != null)
            {
                resultDataModel = externalModel;
                lastModel = resultDataModel;
                control.dgdProfileData.Columns.Clear();
                control.SetModel(resultDataModel);
                return;
            }

            // The checkbox is read on the UI thread before any work starts, because WPF controls
            // cannot be read from the worker task.
            var ppoff = ppOff.IsChecked.Value;

            if (isCalculatingExternally)
            {
                CalculateExternally();
                isCalculatingExternally = false;
                return;
            }

            try
            {
                resultDataModel = null;
                // The control stays disabled until one of the dispatcher callbacks below
                // re-enables it, on success and on failure alike.
                IsEnabled = false;

                BTools.BusyThenWait2sForRendered();

                // The proxy is built here on the UI thread because GetProxyObject reads text boxes
                // and checkboxes.
                ACombinedProfile api = (this as IProducesDataModelReturningAPICall).GetProxyObject() as ACombinedProfile;

                if (ppoff)
                {
                    // With post-processing switched off, the steps are stripped from this proxy
                    // only; postProcess itself keeps them for saving.
                    api.RemovePost();
                }

                // Execute and the model hand-off run off the UI thread. If Execute throws, the
                // grid keeps its previous content and only the enabled state and busy indicator
                // are restored.
                Task t = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        api.Execute();
                        resultDataModel = api.model;
                        lastModel = resultDataModel;
                    }
                    catch
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            IsEnabled = true;
                            BTools.WaitForRenderedThenDone();
                        }));

                        return;
                    }

                    // Grid updates are marshalled back to the dispatcher, because the model is
                    // produced on the worker thread.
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
                                 }
                                 else
                                 {
                                     // A null model is thrown into the catch below so that the
                                     // errors from the proxy are shown in the grid instead.
                                     throw(new Exception());
                                 }
                             }
                             catch
                             {
                                // The error text from the proxy is turned into a one-off model
                                // that replaces the grid content. This model is not stored in
                                // resultDataModel or lastModel.
                                DataTableModel emodel = DataTableModel.FromErrorString(api.ReportErrors());
                                control.dgdProfileData.Columns.Clear();
                                control.SetModel(emodel);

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
                    t.Wait();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the proxy inline on the calling thread with no busy indicator. If the proxy is not
        /// an ACombinedProfile, the method returns early and the finally still re-enables the
        /// control. If Execute throws, resultDataModel stays null and the grid is left as it was.
        /// On success, columns from index 1 onward are right-aligned.
        /// </summary>
        private void CalculateExternally()
        {
            try
            {
                resultDataModel = null;
                IsEnabled = false;
                var control = GetActiveControl();

                var api = (this as IProducesDataModelReturningAPICall).GetProxyObject() as ACombinedProfile;
                if (api == null)
                {
                    return;
                }

                api.Execute();
                resultDataModel = api.model;

                try
                {
                        if (resultDataModel != null)
                        {
                            try
                            {
                                control.dgdProfileData.Columns.Clear();
                                control.SetModel(resultDataModel);
                                lastModel = resultDataModel;
                                control.RightAlignFromColumn(1);
                            }
                            catch
                            {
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
            }
            finally
            {
                IsEnabled = true;
            }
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

        /// <summary>
        /// inDashboard is recorded whatever v is. When v is true the third row of gmain is
        /// collapsed to zero height; false leaves the layout as it is.
        /// </summary>
        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v,bool inDash)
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

        BsonDocument IEmbeddedDisplayControl.GetSerializedState()
        {
            return GetActiveControl().GetSerializedState();
        }

        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument controlState)
        {
            var control = GetActiveControl();
            control.SetSerializedState(controlState);
        }

        void IEmbeddedDisplayControl.Reset()
        {
        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument asBsonDocument)
        {
        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            // not supported - control serialization will be used
            return (this as IEmbeddedDisplayControl).GetSerializedState();
        }

        /// <summary>
        /// Stores the model and displays it. The report document is not read.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument report)
        {
            resultDataModel = model;

            var control = GetActiveControl();
            try
            {
                control.dgdProfileData.Columns.Clear();
                control.SetModel(resultDataModel);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Stores the model without touching the grid, so it shows only after a later display call.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
            resultDataModel = model;

        }

        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
        }


        internal void AdoptStyle(DashBoardExControl.FormStyling style,int indexInParent)
        {
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions() { }

        /// <summary>
        /// Hides the toolbar row and marks the control as not in a dashboard.
        /// </summary>
        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
            try
            {
                (this as IEmbeddedDisplayControl).HideMicroTooolBar(true,false);
            }
            catch
            {
            }    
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
        /// Builds the calculation proxy from the current UI state. The filter passed on is the
        /// saved data set (or the alternate one while it is in use) alone, the secondary filter
        /// alone, or both joined with "and"; when neither is set it is null and the calculation
        /// runs unfiltered.
        /// </summary>
        ABase IProducesDataModelReturningAPICall.GetProxyObject()
        {
            TargetSet set = null;
            // When useAlternateDataSet is true the saved dataSet is ignored even if
            // alternateDataset is null. In that case only the secondary filter, if any, applies.
            BsonDocument activeDataSet = useAlternateDataSet ? alternateDataset : dataSet;
            if (activeDataSet != null)
            {
                set = new TargetSet(activeDataSet);
            }
            if (secondFilter != null)
            {
                if (set == null)
                {
                    set = new TargetSet(secondFilter.Serialize());
                }
                else
                {
                    set.AddTargetSet("and", secondFilter);
                }
            }

            // The option values are read straight from the UI controls, which is why this must be
            // called on the UI thread.
            return new ACombinedProfile(UISystem.activeproject,
                                                            set != null? set.Serialize():null,
                                                            reportEntries,
                                                            postProcess,
                                                            modelingControlHelperClass,
                                                            txtColumnLabel.Text.Trim(),
                                                            cbExludeFirstRow.IsChecked.Value,
                                                            cbCombinationMode.Text,
                                                            cbReverseAxis.IsChecked.Value,
                                                            cbFavorInteger.IsChecked.Value);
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
        /// Toggles between the setup grid and the result grid. Opening it loads reportEntries into
        /// the setup grid. Closing it copies the grid back into reportEntries.
        /// </summary>
        private void mbDesign_Click(object sender, MouseButtonEventArgs e)
        {
            if (setupGrid.Visibility == Visibility.Hidden)
            {
                setupGrid.Visibility = Visibility.Visible;
                GetActiveControl().Visibility = Visibility.Hidden;

                helper.SetState(reportEntries);
            }
            else
            {
                setupGrid.Visibility = Visibility.Hidden;
                GetActiveControl().Visibility = Visibility.Visible;

                // only if there has been a change which is the only way is set to true
                if (helper.GetState(ref reportEntries))
                {
                    Calculate(false);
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
            // DO NOTHING
        }
        void IFormControl.PaletteUpdating() { }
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

        /// <summary>
        /// Handles toolbar commands sent by the display grid by name; unknown command strings are
        /// ignored. "Settings" toggles design mode, and "Preview" builds a fresh report from the
        /// current state.
        /// </summary>
        public void ControlCallback(String cmd)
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
                case "Settings":
                    mbDesign_Click(null, null);
                    break;
                case "Preview":
                    DashBoardExControl.PreviewReport(GetAsReport());
                    break;
            }
        }

        /// <summary>
        /// Exports lastModel, the last successful result, so nothing happens before the first
        /// successful run.
        /// </summary>
        private void miExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            if (lastModel != null)
            {
                BTools.ExportModelToExcel(lastModel, "", "", 1, 1);
            }
        }

        private void dgSetup_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
        }

        /// <summary>
        /// Only one process pad is open at a time. It receives a separate copy of the items list,
        /// and its edits come back through UpdatePostProcessingFields. The pad clears the reference
        /// through ClosingProcessGridPad, so the next click opens a new one.
        /// </summary>
        private void lblViewAll_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (processGridpad == null)
                {
                    List<ProcessItem> iList = new List<ProcessItem>();
                    foreach (var c in processItems)
                    {
                        if (c is ProcessItem)
                        {
                            iList.Add(c);
                        }
                    }
                    processGridpad = new ProcessGridpad(this, iList);
                    processGridpad.Width = MainWindow.main.ActualWidth * 2 / 3;
                    MainWindow.Adopt(processGridpad);
                    processGridpad.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    processGridpad.Show();
                }
            }
            catch { }
        }

        internal void ClosingProcessGridPad()
        {
            processGridpad = null;
        }

        /// <summary>
        /// Keeps the serialized steps in step with processItems. For example, three items give a
        /// three-entry BsonArray of their entry documents, while an empty list gives null, so
        /// GetAsReport then writes no "postProcess" key.
        /// </summary>
        private void MakePostProcessFromList()
        {
            if (processItems.Count == 0)
            {
                postProcess = null;
            }
            else
            {
                BsonArray ba = new BsonArray();
                foreach (var pi in processItems)
                {
                    ba.Add(pi.entry);
                }
                postProcess = ba;
            }
        }

        internal void UpdatePostProcessingFields(List<ProcessItem> newProcessItems)
        {
            processItems = newProcessItems;
            MakePostProcessFromList();
        }

        private void btnCalculate_Click(object sender, MouseButtonEventArgs e)
        {
            mbDesign_Click(null, null);
        }

        private void resultControl_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
           
        }

        /// <summary>
        /// A drop whose target set comes out empty is ignored and the current filter stays.
        /// Otherwise the dropped set, combined with "or", replaces dataSet outright and a
        /// recalculation starts.
        /// </summary>
        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            TargetSet ts = new TargetSet();
            ts.DropWithLogic("or");
            if (ts.IsEmpty())
            {
                return;
            }

            dataSet = ts.Serialize();

            Calculate(false);
        }

        private void btnDataSet_Click(object sender, RoutedEventArgs e)
        {
        }

        private void dgSetup_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (helper != null)
            {
                helper.DoubleClickCell(sender, e);
            }
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (helper != null)
            {
                helper.DeleteRow_Click(sender, e);
            }
        }

        private void UpRow_Click(object sender, RoutedEventArgs e)
        {
            if (helper != null)
            {
                helper.UpRow_Click(sender, e);
            }
        }

        private void DownRow_Click(object sender, RoutedEventArgs e)
        {
            if (helper != null)
            {
                helper.DownRow_Click(sender, e);
            }
        }

        /// <summary>
        /// Starts a drag only after the pointer has moved far enough from where the press was first
        /// seen. For example, a press at (100,100) followed by a move to (103,104) is 5 units away,
        /// and the drag starts only if 5 is at least MOUSEMOVEDRAGDISTANCE. Releasing the button
        /// resets the recorded point to 0.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Window w = sender as Window;
                if (countbox_click_x == 0)
                {
                    countbox_click_x = e.GetPosition(w).X;
                    countbox_click_y = e.GetPosition(w).Y;
                    return;
                }
                double x = e.GetPosition(w).X;
                double y = e.GetPosition(w).Y;
                if (Math.Sqrt(Math.Pow(x - countbox_click_x, 2) + Math.Pow(y - countbox_click_y, 2)) < BTools.MOUSEMOVEDRAGDISTANCE)
                {
                    return;
                }
                // Moves that originate on a Thumb, such as a splitter or a scrollbar, are left to
                // that element instead of starting a drag.
                if ((e.OriginalSource as FrameworkElement).GetType() == typeof(System.Windows.Controls.Primitives.Thumb))
                {
                    return;
                }

                DoDrag();
            }
            else
            {
                countbox_click_x = 0;
                countbox_click_y = 0;
            }
        }

        /// <summary>
        /// Basic users and workbook projects never drag. In container design mode, only a Ctrl-drag
        /// moves the whole control. Otherwise the selected cell becomes a filter set, and nothing
        /// is dragged when no set can be made.
        /// </summary>
        private void DoDrag()
        {
            if (Login.IsBasicUserOrWorkbookProject())
            {
                return;
            }

            if (BTools.InContainerDesignMode(ownerContainer))
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    GlobalDrag.SetDraggedObject(this, null, null);
                    BTools.DoDragDrop(this, this, DragDropEffects.Copy);
                }
                return;
            }

            int countAtIdx = -1;
            TargetSet set = GetSelectedTargetSet(ref countAtIdx);

            try
            {
                // The second filter is and-joined only when both sets resolve to the same table or
                // the tables are joined in either direction. Any lookup failure just skips the
                // join.
                if (secondFilter != null)
                {
                    RTable t2 = UIStructure.database.FindTable(secondFilter.GetResoveTable());
                    RTable t1 = UIStructure.database.FindTable(set.GetResoveTable());

                    if (t2 == t1 ||
                        UIStructure.database.FindP2FJoin(t2.name, t1.name) != null || UIStructure.database.FindP2FJoin(t1.name, t2.name) != null)
                    {
                        set.AddTargetSet("and", secondFilter);
                    }
                }
            }
            catch
            {
            }

            if (set != null)
            {
                // The set is offered under the "Scratch" label as a copy operation through the
                // global drag holder.
                var ob = set.Serialize();

                GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet("", "Scratch", ob), null);
                BTools.DoDragDrop(this, this, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Gets the selected targetset based on the currently selected cell so one can use it to furthere constrain
        /// another control
        /// </summary>
        private TargetSet GetSelectedTargetSet(ref int countAtIdx)
        {
            // The out value stays -1 on every path.
            countAtIdx = -1;

            try
            {
                var cells = GetActiveControl().GetSelectedCell();

                // A selection is used only when exactly one cell is selected; none or several
                // cells give null.
                if (cells != null && cells.Count == 1)
                {

                    GridViewCellInfo info = cells[0];
                    // The value in the row's first column is matched against the entry names, and
                    // the header of the clicked column becomes the value to filter on.
                    string colname = (info.Item as DataRowView).Row.ItemArray[0].ToString();
                    string row = info.Column.Header.ToString();
                    int colidx = info.Column.DisplayIndex;

                    int found = -1;
                    // The first entry with a matching name wins; if there is no match, the result
                    // is null.
                    for (int i = 0; i < reportEntries.Count; i++)
                    {
                        if (reportEntries[i]["name"].AsString == colname)
                        {
                            found = i;
                            break;
                        }
                    }
                    if (found == -1)
                    {
                        return null;
                    }

                    BsonDocument sreport = new Report(reportEntries[found]["form"].AsBsonDocument).def;
                    BsonArray reportFields = sreport["fields"].AsBsonArray;
                    BsonDocument reportDataSet = null;
                    if (sreport.Contains("dataSet"))
                    {
                        reportDataSet = sreport["dataSet"].AsBsonDocument;
                    }

                    // Only sub-reports with exactly one field produce a set. For example, an entry
                    // whose form has fields [{name:"State"}] and whose clicked column header is
                    // "TX" gives State = "TX". That set is and-joined with the sub-report's own
                    // dataSet, this control's dataSet and the secondary filter, each added only if
                    // present.
                    if (reportFields.Count == 1)
                    {
                        TargetSet ts = new TargetSet();
                        ts.AddFieldRow("or", FieldEntry.Create(reportFields[0].AsBsonDocument["name"].AsString), "=", row);
                        if (reportDataSet != null)
                        {
                            ts.AddTargetSet("and", new TargetSet(reportDataSet));
                        }
                        if (dataSet != null)
                        {
                            ts.AddTargetSet("and", new TargetSet(dataSet));
                        }
                        if (secondFilter != null)
                        {
                            ts.AddTargetSet("and", new TargetSet(secondFilter.Serialize()));
                        }

                        return ts;
                    }

                }

            }
            catch
            {
            }

            return null;
        }
        internal void MakeOtherOptionalVisibile(bool v)
        {
        }

        TargetSet IGetSelectedTargetSet.GetSelection()
        {
            int countAtIdx = -1;
            return GetSelectedTargetSet(ref countAtIdx);
        }

        /// <summary>
        /// Passes changes in the programmed data models on to the helper class, which also holds
        /// the post-process combo.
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

        /// <summary>
        /// The setup helper decides how an updated or saved child form affects the entry list.
        /// </summary>
        internal void ChildUpdated(IFormControl control, bool saved)
        {
            helper.ChildUpdated(control, saved);
        }

        private void dtgSetup_Drop(object sender, DragEventArgs e)
        {
            helper.dgSetup_Drop(sender, e);
        }

        /// <summary>
        /// Renders gmain within rect to the clipboard and returns the image read back from it. It
        /// returns null if either step throws.
        /// </summary>
        public BitmapSource ImageToClipboard(Rect rect)
        {
            try
            {
                BTools.ImageToClipboard(gmain,false, rect);
                return Clipboard.GetImage();
            }
            catch
            {
            }
            return null;
        }
    }
}
