/*
 * Lets the user pick one of the active project's saved data table models, fetch it from the
 * server, and show it in a spreadsheet view, a grid view and an optional stored plot image. Each
 * server call runs on a pool thread, and its result is applied back on the UI thread through the
 * Dispatcher, with a busy state begun before the work and ended after it. Loading goes in order:
 * Loaded fetches the model list, a combo selection fetches one model, and
 * SetUnconnectedPossiblyHotModel pushes that model into both views and into currentModel. The
 * exports and both provider interfaces read currentModel. Refresh and delete reload the list, and
 * loadingModel or lastSelectedModel reselect a model by name afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BCommon;
using static MelvaVex.DashBoardExControl;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using DJServer.BCommon;
using MaterialDesignThemes.Wpf;
using MongoDB.Bson;
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace MelvaVex
{
    public partial class FDataTableModels : UserControl, IFormControl, IDataTableModelProvider, IEmbeddedDisplayControl, ISupportsExcelWorksheet
    {
        /// <summary>
        /// Set by IFCSetTitle, but IFCGetTitle reads the owner window or tab instead of this field.
        /// </summary>
        string title = "Record Formatter";
        PropPanelBase ppb = new PropPanelBase();
        Window ownerWindow;
        TabItemTool ownerTab;
        Report report;
        int indexInParent;
        object ownerContainer;
        RecordViewerSetupHelper helper;
        /// <summary>
        /// The defaults 0, 0, 1, 1 place the control in a single cell at the top-left of a host
        /// grid until the host sets these values through IEmbeddedDisplayControl.
        /// </summary>
        internal int externalGridRow = 0, externalGridColumn = 0, externalGridRowSpan = 1, externalGridColumnSpan = 1;
        public bool inDashboard = false;
        List<string> tags;

        /// <summary>
        /// Backs the combo box; index 0 is always a blank entry inserted after each list load.
        /// </summary>
        List<ModelEntry> modelEntries = new List<ModelEntry>();
        /// <summary>
        /// Ensures the SelectionChanged handler is attached only once, even though the list load
        /// runs again on refresh and delete.
        /// </summary>
        bool firstRun = true;
        /// <summary>
        /// The model every export and interface getter reads; it stays null until a model has been
        /// fully applied.
        /// </summary>
        DataTableModel currentModel = null;
        /// <summary>
        /// Name to reselect after a reload; it is cleared only when a matching entry is found.
        /// </summary>
        string lastSelectedModel = null;

        /// <summary>
        /// Name passed to the second constructor and selected once the first list arrives; "" means
        /// nothing is pending.
        /// </summary>
        string loadingModel = "";
        SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
        SolidColorBrush lightGrayBrush = new SolidColorBrush(Colors.LightGray);
        Brush originalBrush = new SolidColorBrush();

        public FDataTableModels()
        {
            // Starts a busy state that SheetView_Loaded ends once the spreadsheet has loaded.
            BTools.BusyThenWaitForRendered();
            ppb.Create(GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            // Captured before any hover handler touches the icon, so Icon_MouseLeave can restore
            // the original background.
            originalBrush = ExportToTable.Background;
            // The model list is requested only after the control is in the visual tree; the
            // handler detaches itself on first use.
            Loaded += InitializeOnLoaded;
            gridView.SetForHotModel();
            gridView.toolBarControl.SetForModelViewer();
            gridView.SetControlsCallback(toolbarCallback);
            sheetView.filtersLogicCombo = cboFiltersLogic;
            sheetView.Reconnect();
            sheetView.Loaded += SheetView_Loaded;
            if (!Login.IsAdmin())
                DeleteModel.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Same setup as the parameterless constructor, plus a model name to auto-select after the
        /// list first loads.
        /// </summary>
        public FDataTableModels(string model)
        {
            BTools.BusyThenWaitForRendered();
            ppb.Create(GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            originalBrush = ExportToTable.Background;
            Loaded += InitializeOnLoaded;
            gridView.SetForHotModel();
            gridView.toolBarControl.SetForModelViewer();
            gridView.SetControlsCallback(toolbarCallback);
            sheetView.filtersLogicCombo = cboFiltersLogic;
            sheetView.Reconnect();
            sheetView.Loaded += SheetView_Loaded;
            if (!Login.IsAdmin())
                DeleteModel.Visibility = Visibility.Collapsed;
            loadingModel = model;
        }
        private void SheetView_Loaded(object sender, RoutedEventArgs e)
        {
            BTools.WaitForRenderedThenDone();
        }

        void toolbarCallback(string cmd)
        {
        }

        void InitializeOnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing is harmless when refresh or delete call this method directly, because
            // the handler is already detached by then.
            Loaded -= InitializeOnLoaded;
            // Disabled so the user cannot select while the list is in flight; it is re-enabled
            // only if the response parses.
            cbModels.IsEnabled = false;

            try
            {
                // Exceptions from Execute are ignored here; if the response is then unusable,
                // reading it inside the Dispatcher callback throws, the catch there leaves the
                // combo empty and disabled, and the cursor override is still cleared.
                Task.Factory.StartNew(() =>
                {
                    ARaw cmd = new ARaw(new BsonDocument
                {
                    { "method","ListDataTableModels"},
                    { "project",UISystem.activeproject}
                });
                    try
                    {
                        cmd.Execute();
                    }
                    catch { }
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {

                            // Cleared before the new list is built so the combo never shows the
                            // old entries bound to a replaced list.
                            cbModels.ItemsSource = null;
                            modelEntries = new List<ModelEntry>();
                            foreach (BsonDocument i in cmd.response["models"].AsBsonArray)
                            {
                                modelEntries.Add(new ModelEntry
                                {
                                    name = i["name"].AsString,
                                    dateCreated = i["dateCreated"].AsString,
                                });
                            }
                            // The blank entry has a null name, so its ToString is null; selecting
                            // it sends the selection handler down its clear-both-views branch.
                            modelEntries.Insert(0, new ModelEntry
                            {
                            });
                            cbModels.ItemsSource = modelEntries;
                            cbModels.IsEnabled = true;
                            // Attached only after ItemsSource is set, so filling the list does not
                            // run a model fetch, but the programmatic selections below do.
                            if (firstRun) { cbModels.SelectionChanged += CbModels_SelectionChanged; firstRun = false; }
                            if (loadingModel != "")
                            {
                                // Pairs with WaitForRenderedThenDone at the end of the selection
                                // handler, which setting SelectedItem below fires.
                                BTools.BusyThenWaitForRendered();
                                foreach (ModelEntry i in cbModels.Items)
                                {
                                    if (i.name == loadingModel)
                                    {
                                        cbModels.SelectedItem = i;
                                        break;
                                    }
                                }
                                loadingModel = "";
                            }
                            // Restores the selection saved by lblRefresh_MouseDown, e.g. model
                            // "Sales" selected, refresh clicked, list reloaded, and "Sales" is
                            // selected again and fetched anew.
                            foreach (ModelEntry m in modelEntries)
                                if (lastSelectedModel != null && m.name == lastSelectedModel)
                                {
                                    cbModels.SelectedItem = m;
                                    lastSelectedModel = null;
                                    break;
                                }
                        }
                        catch { }
                        // Clears any cursor override, whether or not the list was applied.
                        Mouse.OverrideCursor = null;
                    }));
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches the chosen model by name on a pool thread, then applies it and its plot image on
        /// the UI thread.
        /// </summary>
        private void CbModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string name;
            try
            {
                // ModelEntry.ToString returns the name, so the blank entry yields null here.
                name = cbModels.SelectedItem == null ? null : cbModels.SelectedItem.ToString();
                // Blank or no selection empties both views but leaves currentModel and the image
                // as they were.
                if (name == null)
                {
                    sheetView.ClearAll();
                    gridView.ClearAll();
                    return;
                }
                try
                {
                    BTools.BusyThenWaitForRendered();
                    Task.Factory.StartNew(() =>
                    {
                        // The pause runs on the pool thread, so the UI thread stays free while the
                        // busy state is shown.
                        Thread.Sleep(100);
                        ARaw cmd = null;
                        try
                        {
                            cmd = new ARaw(new BsonDocument
                        {
                            { "method","GetDataTableModel"},
                            { "name",name},
                            { "project",UISystem.activeproject}
                        });
                            cmd.Execute();
                        }
                        catch { }
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                BsonDocument modelDoc = BMongoTools.GetDocumentOrNull(cmd.response, "model");
                                if (modelDoc != null)
                                {
                                    // A response without a "model" document leaves the views and
                                    // currentModel unchanged.
                                    DataTableModel model = new DataTableModel(modelDoc);
                                    SetUnconnectedPossiblyHotModel(model);
                                    try
                                    {
                                        // The plot image is stored as a base64 string under
                                        // "plotImageData" in the model's associated data; models
                                        // without it clear any image shown for the previous model.
                                        if (model != null && model.associatedData.Contains("plotImageData"))
                                        {
                                            // A malformed base64 string throws here, and the catch
                                            // below leaves the previous image in place.
                                            byte[] data = Convert.FromBase64String(BMongoTools.GetString(model.associatedData, "plotImageData"));
                                            BitmapImage image = new BitmapImage();
                                            MemoryStream mem = new MemoryStream(data);
                                            // StreamSource must be assigned between BeginInit and
                                            // EndInit for the bitmap to read from the in-memory
                                            // bytes.
                                            image.BeginInit();
                                            image.StreamSource = mem;
                                            image.EndInit();
                                            imageView.Source = image;
                                        }
                                        else
                                        {
                                            imageView.Source = null;
                                        }
                                    }
                                    catch
                                    {
                                    }

                                }
                            }
                            catch
                            {
                            }
                            BTools.WaitForRenderedThenDone();
                        }));
                    });

                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Prompts for a name and tags, then registers a report of this control's type with the
        /// report list and retitles the control on success.
        /// </summary>
        private void SaveReport()
        {
            NameDescriptionDialog dlg = new NameDescriptionDialog(IFCGetTitle());
            dlg.Title = "Save Report";
            dlg.SetTags(tags);
            dlg.lblName.Content = "Name:";
            dlg.Owner = MainWindow.main;
            dlg.ShowDialog();
            // The dialog reports its result through static members, so cancelled and fileName
            // reflect the dialog just closed.
            if (NameDescriptionDialog.cancelled)
                return;
            try
            {
                Report report = GetAsReport();
                report.name = NameDescriptionDialog.fileName;
                report.tags = BTools.ProcessTags(dlg.txtTags.Text);
                // Kept so the next save pre-fills the dialog with the same tags.
                tags = report.tags;
                string error = "";
                // Report.Add reports failure by returning false and filling error, which is then
                // shown to the user.
                if (Report.Add(report, ref error))
                {
                    IFCSetTitle(report.name);
                    MainWindow.RefreshReports();
                }
                else
                {
                    MessageDialog.Show("Error Saving Report", error);
                }
            }
            catch { }
        }
        /// <summary>
        /// Builds a report from the dialog's static name and description; the definition holds only
        /// version 1 and no model or view state. Any exception yields null.
        /// </summary>
        Report GetAsReport()
        {
            try
            {
                Report r = new Report(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
                r.type = GetType().ToString();
                r.user = Login.GetUserName();
                BsonDocument doc = new BsonDocument();
                r.def = doc;
                doc["version"] = (int)1;
                return r;
            }
            catch { }
            return null;
        }
        internal void SetReport(Report _report)
        {
            report = _report;
        }

        private void FilterChanged()
        {
            Calculate();
        }
        DataTableModel GetModel()
        {
            return currentModel;
        }
        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }
        /// <summary>
        /// Opts this control into the what's-this lookup, which returns the fixed caption from
        /// WhatsThis.
        /// </summary>
        bool IFormControl.AnswersWhatsThis()
        {
            return true;
        }
        string IFormControl.WhatsThis()
        {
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
        void IFormControl.PaletteUpdating()
        {
        }
        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return ppb;
        }
        /// <summary>
        /// Returns null, so callers reach the single counted model through GetDataTableModel, which
        /// is null until a model has been applied.
        /// </summary>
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
        /// <summary>
        /// These four properties only store and return the host-assigned grid placement in the
        /// externalGrid fields.
        /// </summary>
        int IEmbeddedDisplayControl.ExternalGridColumn { get => externalGridColumn; set => externalGridColumn = value; }
        int IEmbeddedDisplayControl.ExternalGridRow { get => externalGridRow; set => externalGridRow = value; }
        UserControl IEmbeddedDisplayControl.AsUserControl => this;
        int IEmbeddedDisplayControl.ExternalGridColumnSpan { get => externalGridColumnSpan; set => externalGridColumnSpan = value; }
        int IEmbeddedDisplayControl.ExternalGridRowSpan { get => externalGridRowSpan; set => externalGridRowSpan = value; }
        private void Calculate()
        {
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
        /// Records whether the control is hosted in a dashboard; when v is true it collapses the
        /// third row of gmain to zero height, and passing false does not restore it. A missing row
        /// index throws and is ignored.
        /// </summary>
        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
            inDashboard = inDash;
            try
            {
                if (v)
                    gmain.RowDefinitions[2].Height = new GridLength(0);
            }
            catch { }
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

        /// <summary>
        /// The reduced config is the same empty document as the full serialized state, so nothing
        /// about the selected model survives serialization.
        /// </summary>
        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            return ((IEmbeddedDisplayControl)this).GetSerializedState();
        }

        /// <summary>
        /// The report argument is ignored; only the model is applied.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model,BsonDocument report)
        {
            try
            {
                SetUnconnectedPossiblyHotModel(model);
            }
            catch { }
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
            SetUnconnectedPossiblyHotModel(model);
        }

        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {
        }

        /// <summary>
        /// Calls the explicit interface member through a cast, since explicit implementations are
        /// not reachable on this directly; it hides the toolbar row outside dashboard mode.
        /// </summary>
        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
            try
            {
                ((IEmbeddedDisplayControl)this).HideMicroTooolBar(true, false);
            }
            catch
            {
            }
        }

        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {
        }
        /// <summary>
        /// Plain hover pair: light gray on enter, white on leave.
        /// </summary>
        void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            PackIcon p = sender as PackIcon;
            if (p != null)
                p.Background = lightGrayBrush;
        }

        void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            PackIcon p = sender as PackIcon;
            if (p != null)
                p.Background = whiteBrush;
        }

        void ISupportsExcelWorksheet.CreateAsWorkSheet(ClosedXML.Excel.XLWorkbook wb, int idx, string fname, int startRow)
        {
        }

        void IEmbeddedDisplayControl.SetGridGraphVisibility() { }

        void IEmbeddedDisplayControl.RemoveUnusedControls() { }

        public void AddTemplateDefinitions(BsonDocument def)
        {
        }

        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            return "";
        }
        void IEmbeddedDisplayControl.DisableGridSort() { }

        void IEmbeddedDisplayControl.PaletteUpdating() { }

        public void IFCSetDescription(string d)
        {
        }

        /// <summary>
        /// Second hover pair: the app's normal label background on enter, the captured
        /// originalBrush on leave.
        /// </summary>
        private void Icon_MouseEnter(object sender, MouseEventArgs e)
        {
            PackIcon p = sender as PackIcon;
            if (p != null)
                p.Background = App.labelNormalBackground;
        }

        private void Icon_MouseLeave(object sender, MouseEventArgs e)
        {
            PackIcon p = sender as PackIcon;
            if (p != null)
                p.Background = originalBrush;
        }

        void IEmbeddedDisplayControl.AdoptStyle(ref FormStyling styling) { }

        int IEmbeddedDisplayControl.IndexInParent { get => indexInParent; set => indexInParent = value; }

        void IEmbeddedDisplayControl.SetOwnerContainer(Object owner)
        {
            ownerContainer = owner;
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
        /// <summary>
        /// Applies a model to both views. Settings come from the model's boolean settings and are
        /// assigned before gridView.SetModel runs. currentModel is nulled first and set again only
        /// after every step succeeds, so if any step throws, the caught exception leaves
        /// currentModel null rather than pointing at a half-applied model. A null model throws at
        /// the first GetBoolSetting call, after only the column width is set and before
        /// currentModel is touched.
        /// </summary>
        internal void SetUnconnectedPossiblyHotModel(DataTableModel model)
        {
            try
            {
                gridView.minReducedColumnWidth = 120;
                gridView.allowGridViewSort = model.GetBoolSetting("allowGridViewSort");
                gridView.useColumnTypesInModel = model.GetBoolSetting("useColumnTypesInModel");
                gridView.firstColumnIsKey = model.GetBoolSetting("firstColumnIsKey");
                gridView.dgdProfileData.IsFilteringAllowed = model.GetBoolSetting("IsFilteringAllowed");
                // -1 is assigned on every load, so no filterable-column count carries over from a
                // previous model.
                gridView.filterableColumnsAtStart = -1;
                currentModel = null;
                sheetView.ClearAll();
                sheetView.SetUnconnectedPossiblyHotModel(model);
                gridView.ClearAll();
                gridView.SetForHotModel();
                gridView.SetModel(model);
                currentModel = model;
            }
            catch
            {
            }
        }
        public void IFCMouseMove(object sender, MouseEventArgs e) { }

        /// <summary>
        /// The window title takes precedence over the tab label; the property panel is updated in
        /// either case.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            this.title = t;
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

        /// <summary>
        /// Reads the title back from the owner, not from the title field, so it returns "" when no
        /// owner has been set.
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            else if (ownerTab != null)
                return ownerTab.GetLabel();
            return "";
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

        private void UserControl_Drop(object sender, DragEventArgs e)
        {

        }

        /// <summary>
        /// Forwards drag gestures only while the left button is held; the sheet tab wins when
        /// selected, and if neither tab is selected nothing happens.
        /// </summary>
        private void dragIcon_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (SheetTab.IsSelected)
                {
                    sheetView.SentMouseMove(sender, e);
                    return;
                }
                if (gridTab.IsSelected)
                    gridView.SentMouseMove(sender, e);
            }
        }

        /// <summary>
        /// Asks for a table name and has the server write the current model into that table, then
        /// refreshes the main window's tree and sets.
        /// </summary>
        private void ExportToTable_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (currentModel != null)
            {
                SimpleDialog sd = new SimpleDialog("");
                sd.Title = "Enter Table Name";
                sd.Owner = MainWindow.main;
                // Turns on the dialog's space-translation setting before it is shown.
                sd.SetTranslateSpaces();
                sd.ShowDialog();
                if (SimpleDialog.cancelled)
                    return;
                string t = SimpleDialog.fileName;
                // A name that is blank after trimming, e.g. "   ", ends the click without any
                // request.
                t = t.Trim();
                if (t != "")
                {
                    // The whole control is disabled until the Dispatcher callback runs, and it is
                    // re-enabled even if the export command failed.
                    IsEnabled = false;
                    BTools.BusyThenWaitForRendered();
                    Task.Factory.StartNew(() =>
                    {
                        Thread.Sleep(100);
                        try
                        {
                          
                            ARaw cmd = new ARaw(new BsonDocument
                            {
                                { "method","ExportDataTableModelIntoTable"},
                                { "project",UISystem.activeproject},
                                                                { "table",t},
                                { "model",currentModel.Serialize()}
                            });
                            cmd.Execute();
                        }
                        catch { }

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                MainWindow.RefreshTreeAndSets();
                            }
                            catch
                            { }
                            IsEnabled = true;
                            BTools.WaitForRenderedThenDone();
                        }));
                    });
                }
            }
        }

        /// <summary>
        /// With the sheet tab selected, the spreadsheet control's contents are exported; otherwise
        /// the model itself is exported.
        /// </summary>
        private void ExportToExcel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (currentModel != null)
            {
                if (SheetTab.IsSelected)
                {
                    BTools.ExportModelToExcel(sheetView.radSpreadsheet, "", "", 0, 0);
                    return;
                }
                BTools.ExportModelToExcel(currentModel, "", "", 0, 0);
            }
        }

        private void ExportToParquet_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (currentModel != null)
            {
                BTools.ExportModelToParquet(currentModel);
            }
        }

        /// <summary>
        /// Saves the current name so the list reload reselects it; the blank entry saves null,
        /// which reselects nothing.
        /// </summary>
        private void lblRefresh_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string name = (cbModels.SelectedItem as ModelEntry)?.name;
            lastSelectedModel = name;
            // The null sender and arguments are never read by the method.
            InitializeOnLoaded(null,null);
        }

        private void DeleteModel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (cbModels.SelectedItem != null)
            {
                // The blank entry has a null name and returns here, so it cannot be deleted.
                string name = (cbModels.SelectedItem as ModelEntry).name;
                if (name == null)
                    return;
                // The drop request runs only when the confirmation returns OK.
                if (MessageDialog.Show("", "Are you sure you want to delete model?", "Delete Model") == MessageBoxResult.OK)
                {

                    ARaw cmd = new ARaw(new BsonDocument
                    {
                        { "method","DropDataTableModel"},
                        { "name",name},
                        { "project",UISystem.activeproject}
                    });
                    try
                    {
                        // Unlike the other server calls, this one runs on the UI thread; if it
                        // throws, the list is not reloaded.
                        cmd.Execute();
                        InitializeOnLoaded(null, null);
                    }
                    catch { }
                }
            }
        }


        /// <summary>
        /// Combo item for one saved model; ToString returns the name, which the combo displays and
        /// the selection handler sends to the server.
        /// </summary>
        class ModelEntry
        {
            public string name;
            public string dateCreated;
            public string Name { get => name; set => name = value; }
            public override string ToString()
            {
                return name;
            }
        };
    }
}
