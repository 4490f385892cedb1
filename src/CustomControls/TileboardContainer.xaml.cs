/*
 * Builds a dashboard of tiles inside a Telerik tile view from a report definition and a model that
 * carries one data set per tile. SetModel reads the definition's entries into dashboardEntries,
 * SetupFromEntries adds a placeholder tile for each entry, and CalculateEntry then replaces each
 * placeholder with a control rendered from that entry's report type and fed the data set at the
 * same position. After that, the tile whose Content is entry.control is looked up by reference, so
 * entry.control and the tile content have to stay in step. Most interface members do nothing here,
 * while Excel export and palette updates pass through to the entry controls.
 */
using static MelvaVex.DashBoardExControl;
using MelvaVex.BCommon;
using DJServer;
using DJServer.BCommon;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    public partial class TileboardContainer : UserControl, IEmbeddedDisplayControl, ISupportsExcelWorksheet
    {
        private Action<string>? controlsCallback;
        private SolidColorBrush whiteBrush = new SolidColorBrush();
        private SolidColorBrush lightGrayBrush = new SolidColorBrush();
        /// <summary>
        /// Filled once by SetModel; its order is the order of the tiles and the position used to
        /// pick each entry's data set.
        /// </summary>
        private List<DashboardEntry> dashboardEntries = new List<DashboardEntry>();
        /// <summary>
        /// Overwritten by the definition's "version" value, which defaults to 0 when missing; any
        /// value below 2 stops the load.
        /// </summary>
        private int thisVersion = 2;
        private Report? constructedReport;

        /// <summary>
        /// With this constructor constructedReport stays null.
        /// </summary>
        public TileboardContainer()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        public TileboardContainer(Report _report)
        {
            InitializeComponent();
            UISystem.Style(this);
            this.constructedReport = _report;
        }

        private void SetData(System.Data.DataTable? dt, BsonDocument report)
        {
        }

        public void SetModel(DataTableModel _model, BsonDocument? _report = null)
        {
        }

        internal void HideMicroTooolBar(bool doit, bool inDash)
        {
        }

        void IEmbeddedDisplayControl.MakeTitleReadOnly(bool doit)
        {
        }

        internal void RemoveGraphOptions()
        {
        }

        internal DataTableModel? GetModel()
        {
            return null;
        }

        public bool ToolbarHidder()
        {
            return false;
        }

        /// <summary>
        /// Gives the same constant title as the interface GetTitle below.
        /// </summary>
        public string GetTitle()
        {
            return "Empty Slot";
        }

        internal void SetTitleAndDescriptionTip(string txt, string description)
        {
        }

        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            return "";
        }

        internal void EnableZoom(bool v)
        {
        }

        internal void EnableExports(bool v)
        {
        }

        internal void ClearCharts()
        {
        }

        /// <summary>
        /// These grid placement values are read and written through the explicit interface
        /// properties below, so a host that positions controls in a grid can place this container
        /// too.
        /// </summary>
        private int indexInParent;
        internal int externalGridRow;
        internal int externalGridColumn;
        internal int externalGridRowSpan;
        internal int externalGridColumnSpan;
        internal bool isInWorkbook;

        /// <summary>
        /// Explicit interface members can be reached only through an IEmbeddedDisplayControl
        /// reference, not on the class itself.
        /// </summary>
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

        private object? ownerContainer = null;

        string IEmbeddedDisplayControl.GetTitle()
        {
            return "Empty Slot";
        }

        void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name, string description)
        {
            SetTitleAndDescriptionTip(name, description);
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

        void IEmbeddedDisplayControl.EnableZoom(bool v)
        {
            EnableZoom(v);
        }

        void IEmbeddedDisplayControl.EnableExports(bool v)
        {
            EnableExports(v);
        }

        void IEmbeddedDisplayControl.EnableGridAndGraph(bool v)
        {
        }

        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
            HideMicroTooolBar(v, inDash);
        }

        DataTableModel? IEmbeddedDisplayControl.GetModel()
        {
            return GetModel();
        }

        BsonDocument? IEmbeddedDisplayControl.GetSerializedState()
        {
            return null;
        }

        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument state)
        {
        }

        void IEmbeddedDisplayControl.Reset()
        {
        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument? asBsonDocument)
        {
        }

        /// <summary>
        /// Returns an empty document rather than null, so callers always get a config to store.
        /// </summary>
        BsonDocument? IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            return new BsonDocument();
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
        }

        /// <summary>
        /// The first guard makes this a one-time load: once any entry exists, later calls return at
        /// once, even with a different model or report.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument? report)
        {
            if (dashboardEntries.Count != 0)
            {
                return;
            }
            if (report == null || model == null)
            {
                return;
            }
            if (model.associatedData == null)
            {
                return;
            }
            // Without a "models" array nothing is loaded and no error is raised.
            if (model.associatedData.Contains("models") && model.associatedData["models"].IsBsonArray)
            {
                Report r = new Report(report);
                BsonArray segs = model.associatedData["models"].AsBsonArray;
                try
                {
                    BsonDocument config = r.def;
                    // For example, a definition with no "version" field gives 0, so the method
                    // returns before any entry is read.
                    thisVersion = global::BCommon.BMongoTools.GetIntegerOrDefault(config, "version", 0);
                    if (thisVersion < 2)
                    {
                        return;
                    }
                    if (!config.Contains("entries") || !config["entries"].IsBsonArray)
                    {
                        return; // there has to be some actuall content                        
                    }
                    // Entries that DashboardEntry.Create rejects are skipped, so position i counts
                    // only the accepted entries when it is paired with segs[i].
                    foreach (BsonValue v in config["entries"].AsBsonArray)
                    {
                        DashboardEntry? e = DashboardEntry.Create(v.AsBsonDocument);
                        if (e != null)
                        {
                            dashboardEntries.Add(e);
                        }
                    }
                    dashBoardTitle.Text = r.name;
                    SetupFromEntries();
                    // This call is paired with WaitForRenderedThenDone in the finally block, so
                    // the closing call runs even if a calculation throws.
                    global::BCommon.BTools.BusyThenWaitForRendered();
                    try
                    {
                        // An element of segs that is not a document gives a null model. If segs
                        // has fewer elements than there are entries, the indexer throws and the
                        // outer catch ends the loop, leaving the remaining tiles as placeholders.
                        for (int i = 0; i < dashboardEntries.Count; i++)
                        {
                            DashboardEntry e = dashboardEntries[i];
                            CalculateEntry(e, segs[i] as BsonDocument);
                        }
                    }
                    finally
                    {
                        global::BCommon.BTools.WaitForRenderedThenDone();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each entry gets an empty placeholder that carries the entry's grid placement and is
        /// stored in entry.control, because CalculateEntry finds the tile to replace by this exact
        /// instance.
        /// </summary>
        private void SetupFromEntries()
        {
            foreach (DashboardEntry e in dashboardEntries)
            {
                DataGridEmptyControl c = new DataGridEmptyControl("");
                c.externalGridRow = e.row;
                c.externalGridColumn = e.column;
                c.externalGridRowSpan = e.rowSpan;
                c.externalGridColumnSpan = e.columnSpan;
                c.HideMicroTooolBar(true, false);
                c.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                c.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                e.control = c;
                Add(c);
                c.AllowDrop = true;

                // The handler redraws only graph controls, so for a placeholder it has no effect.
                c.SizeChanged += Control_SizeChanged;
            }
        }

        /// <summary>
        /// Tiles are appended in call order, so the tile index follows the entry order.
        /// </summary>
        private void Add(UserControl uc)
        {
            Telerik.Windows.Controls.RadTileViewItem tvi = new Telerik.Windows.Controls.RadTileViewItem();
            tvi.TileStateChanged += Tvi_TileStateChanged;
            tvi.Background = whiteBrush;
            tvi.Content = uc;
            rtv.Items.Add(tvi);
        }

        /// <summary>
        /// Any state other than Minimized gets the large header style. FindResource throws when the
        /// style key cannot be resolved.
        /// </summary>
        private void Tvi_TileStateChanged(object? sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            Telerik.Windows.Controls.RadTileViewItem? tvi = sender as Telerik.Windows.Controls.RadTileViewItem;
            if (tvi != null)
            {
                if (tvi.TileState != Telerik.Windows.Controls.TileViewItemState.Minimized)
                {
                    tvi.HeaderStyle = this.FindResource("TileViewItemHeaderStyleLarge") as Style;
                }
                else
                {
                    tvi.HeaderStyle = this.FindResource("TileViewItemHeaderStyleSmall") as Style;
                }
            }
        }

        /// <summary>
        /// Searches by reference equality on tile Content and returns -1 when no tile matches. The
        /// index counts every item, including ones that are not tiles; for example, a match in the
        /// third item gives 2.
        /// </summary>
        private int GetControlIndex(UserControl uc)
        {
            int ret = -1;
            int inx = 0;
            foreach (Object o in rtv.Items)
            {
                if (o is Telerik.Windows.Controls.RadTileViewItem)
                {
                    if ((o as Telerik.Windows.Controls.RadTileViewItem)!.Content == uc)
                    {
                        ret = inx;
                        break;
                    }
                }
                inx++;
            }
            return ret;
        }

        /// <summary>
        /// Type names with exactly three dot-separated parts are skipped and the placeholder stays:
        /// "A.B.C" splits into 3 parts and is skipped, while "A.B" or "A.B.C.D" is instantiated.
        /// Any exception ends only this entry's calculation.
        /// </summary>
        private void CalculateEntry(DashboardEntry entry, BsonDocument? bmodel)
        {
            try
            {
                Report rep = new Report(entry.report);
                string? nt = rep.GetTranslatedType();
                if (nt != null)
                {
                    if (nt.Split('.').Length != 3)
                    {
                        // The Report is passed as the only constructor argument. If Type.GetType
                        // finds no type, CreateInstance throws and the catch below absorbs it.
                        object? o = Activator.CreateInstance(Type.GetType(nt)!, new object?[] { rep });
                        if (o != null)
                        {
                            ReportRendering? rr = o as ReportRendering;
                            if (rr != null)
                            {
                                // A window from an earlier calculation of this entry is closed
                                // before it is replaced.
                                if (entry.window != null)
                                {
                                    entry.window.CloseWindow();
                                }
                                // This is null when the rendering does not implement
                                // ICanSerializeReport.
                                entry.window = rr as ICanSerializeReport;
                                IEmbeddedDisplayControl ctl = rr.GetNewControl(this);
                                ctl.ExternalGridRow = entry.control.ExternalGridRow; // forced if we do a lay-out in DashBoard
                                ctl.ExternalGridColumn = entry.control.ExternalGridColumn;
                                ctl.ExternalGridRowSpan = entry.control.ExternalGridRowSpan;
                                ctl.ExternalGridColumnSpan = entry.control.ExternalGridColumnSpan;
                                UserControl uc = ctl.AsUserControl;
                                uc.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                                uc.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                                // The index must be found while entry.control still refers to the
                                // placeholder; after the reassignment below, the search would look
                                // for the new control, which no tile holds yet.
                                int iix = GetControlIndex(entry.control.AsUserControl);
                                (rtv.Items[iix] as Telerik.Windows.Controls.RadTileViewItem)!.Content = uc;
                                uc.AllowDrop = true;
                                uc.SizeChanged += Control_SizeChanged;
                                entry.control = ctl;

                                // Kept aside before clearing, so the new control still receives
                                // its stored state.
                                var savedState = entry.controlState;
                                entry.controlState = null;
                                // The control, then the model, then the load call are applied in
                                // this order, and the saved state is applied only after all three.
                                rr.SetAlternateControl(entry.control);
                                rr.SetExternalModel(new DataTableModel(bmodel!, false));
                                rr.ReportLoaded(isInWorkbook);
                                entry.control.SetSerializedState(savedState);

                                // A stored tile title takes precedence over the report name, and
                                // the description always comes from the report.
                                if (entry.controlTitle != null)
                                {
                                    entry.control.SetTitleAndDescriptionTip(entry.controlTitle, rep.description);
                                }
                                else
                                {
                                    entry.control.SetTitleAndDescriptionTip(rep.name, rep.description);
                                }

                                ctl.HideMicroTooolBar(true, false);
                                ctl.HideMicroTooolBar(true, false);
                                (rtv.Items[iix] as Telerik.Windows.Controls.RadTileViewItem)!.Header = ctl.ReturnAndHideTitlet();
                                // The header style is set here with the same rule as
                                // Tvi_TileStateChanged, because that handler runs only when the
                                // tile state changes later.
                                if ((rtv.Items[iix] as Telerik.Windows.Controls.RadTileViewItem)!.TileState != Telerik.Windows.Controls.TileViewItemState.Minimized)
                                {
                                    (rtv.Items[iix] as Telerik.Windows.Controls.RadTileViewItem)!.HeaderStyle = this.FindResource("TileViewItemHeaderStyleLarge") as Style;
                                }
                                else
                                {
                                    (rtv.Items[iix] as Telerik.Windows.Controls.RadTileViewItem)!.HeaderStyle = this.FindResource("TileViewItemHeaderStyleSmall") as Style;
                                }
                            }
                            else
                            {
                                // A created object that is not a ReportRendering is closed if it
                                // is a Window; any other object is dropped.
                                Window? w = o as Window;
                                if (w != null)
                                {
                                    w.Close();
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DataGridGraphControl? gcc = sender as DataGridGraphControl;
            if (gcc != null)
            {
                gcc.ReDraw();
            }            
        }

        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {
        }

        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
        }

        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {
        }

        /// <summary>
        /// Writes every entry that has a control and a model into one worksheet, side by side. The
        /// title goes in row max(startRow, 1) and the data starts on the row below. The next block
        /// begins dt.columns + 5 columns further right: with startRow 0 and a first model of 3
        /// columns, the title lands in A1, the data starts at row 2, and the next block starts in
        /// column 9. Entries with no control or model take up no columns.
        /// </summary>
        void ISupportsExcelWorksheet.CreateAsWorkSheet(ClosedXML.Excel.XLWorkbook wb, int idx, string fname, int startRow)
        {
            bool isNew = false;
            ClosedXML.Excel.IXLWorksheet ws = global::BCommon.BTools.GetOrMakeWorksheet(wb, idx, fname, ref isNew);
            int currtCol = 1;
            foreach (DashboardEntry e in dashboardEntries)
            {
                IEmbeddedDisplayControl? de = e.control;
                if (de != null)
                {
                    DataTableModel? dt = de.GetModel();
                    if (dt != null)
                    {
                        int currtRow = Math.Max(startRow, 1);
                        ws.Cell(currtRow, currtCol).Value = de.GetTitle();
                        currtRow++;

                        global::BCommon.BTools.WriteDataModelToWorksheet(ws, currtRow, currtCol, dt);
                        currtCol += dt.columns + 5;
                    }
                }
            }
            // Column widths are adjusted once, after every block has been written.
            ws.Columns().AdjustToContents();
        }

        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {
        }

        void IEmbeddedDisplayControl.RemoveUnusedControls()
        {
        }

        void IEmbeddedDisplayControl.DisableGridSort()
        {
        }

        /// <summary>
        /// Every entry's control is notified, and that includes placeholders that were never
        /// replaced.
        /// </summary>
        void IEmbeddedDisplayControl.PaletteUpdating()
        {
            foreach (DashboardEntry entry in dashboardEntries)
            {
                entry.control.PaletteUpdating();
            }
        }

        void IEmbeddedDisplayControl.AdoptStyle(ref FormStyling styling)
        {
        }

        void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
        {
            ownerContainer = owner;
        }
    }
}
