/*
 * Shows a dashboard as a Telerik tile view, one tile per entry in dashboardEntries. Each entry
 * holds a saved report, the control shown in its tile, the renderer built from that report (its
 * window), and its tile item. A dashboard loaded from a Report gets "EMPTY SLOT" tiles first, and
 * then CalculateEntry builds a renderer for each one from its type name and swaps the renderer's
 * control into the tile. Design mode lets the user drop reports onto tiles and rename, edit, add,
 * remove or template them. Run mode pushes a dropped or named filter to every tile that accepts
 * one. GetReport writes the entries back to BSON, Export writes each tile's model into an Excel
 * sheet, and the ReportRendering members let the whole board sit as one tile inside another board.
 */
using BCommon;
using ClosedXML.Excel;
using MelvaVex;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using DJServer.BCommon;
using MaterialDesignThemes.Wpf;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace MelvaVex
{
    public partial class DashBoardTilesControl : UserControl, IFormControl, IDataTableModelProvider, ICanSerializeReport, ReportRendering
    {
        /// <summary>
        /// Only one owner is normally set. IFCSetTitle and IFCGetTitle prefer the window and fall
        /// back to the tab.
        /// </summary>
        Window ownerWindow;
        TabItemTool ownerTab;
        /// <summary>
        /// Entry order matters: GetDroppedIndex, editingIndex, DropAtIndex, GetDataTableModel and
        /// Export all work by position in this list. AddControl and Add append to both this list
        /// and rtv.Items. CalculateEntry still finds a tile by searching for its control rather
        /// than assuming the two positions match.
        /// </summary>
        protected List<DashBoardExControl.DashboardEntry> dashboardEntries = new List<DashBoardExControl.DashboardEntry>();
        ContextMenu mnuRightClick = null;
        protected string sizeDefinition = null;
        bool setTo = false;
        /// <summary>
        /// Excel position passed to BTools.WriteDataModelToWorksheet, and raised to at least 1
        /// there. It is restored from "xlOffset", taken from ExcelDialog.GetOffset, and set to 1 by
        /// TemplateClear_Click.
        /// </summary>
        int xlOffset = 0;
        object mouseOverControl = null;
        /// <summary>
        /// Position of the entry that Edit_Click opened in an editor. ChildUpdated drops the saved
        /// result back at this position.
        /// </summary>
        int editingIndex = -1;
        /// <summary>
        /// True from the Report constructor until DashBoard_Loaded finishes. While true,
        /// cboNamedFilters_SelectionChanged ignores the changes caused by filling the combo and
        /// setting its mode.
        /// </summary>
        bool loading = false;
        /// <summary>
        /// Null for a blank dashboard made with the parameterless constructor. ReportLoaded checks
        /// it to decide whether there is anything to build.
        /// </summary>
        Report dashboardReport = null;
        /// <summary>
        /// White is the tile background and the icon colour when the mouse is not over it; light
        /// gray is the icon hover colour.
        /// </summary>
        SolidColorBrush whiteBrush = new SolidColorBrush();
        SolidColorBrush lightGrayBrush = new SolidColorBrush();
        /// <summary>
        /// Tags from the loaded report. Save_Click shows them in its dialog and replaces them with
        /// what the user typed.
        /// </summary>
        List<string> tags = null;
        /// <summary>
        /// Changed only through SetDesignMode. It picks the context menu, the tile borders, and
        /// whether Control_Drop replaces reports.
        /// </summary>
        bool inDesignMode = false;

        public void IFCSetDescription(String d)
        {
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

        /// <summary>
        /// Closes the renderer that CalculateEntry created for each tile. Entries that never got a
        /// renderer have a null window and are skipped.
        /// </summary>
        public void IFCWindowClosing()
        {
            foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
            {
                if (entry.window != null)
                {
                    entry.window.CloseWindow();
                }
            }
        }

        /// <summary>
        /// Sends the host's mouse moves through the same handler the tile controls use, which finds
        /// the tile under the mouse and passes the event to its renderer.
        /// </summary>
        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
            UserControl_MouseMove(sender, e);
        }

        /// <summary>
        /// With neither owner set, the title is dropped; IFCGetTitle then returns "".
        /// </summary>
        public void IFCSetTitle(String t)
        {
            if (ownerWindow != null)
            {
                ownerWindow.Title = t;
            }
            else if (ownerTab != null)
            {
                ownerTab.SetLabel(t);
            }
        }

        public string IFCGetDescription()
        {
            return "no description";
        }

        public string IFCGetTitle()
        {
            if (ownerWindow != null)
            {
                return ownerWindow.Title;
            }
            else if (ownerTab != null)
            {
                return ownerTab.GetLabel();
            }

            return "";
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        /// <summary>
        /// Property panel returned by GetPropertyPanel. It is created from the type name before
        /// InitializeComponent in both constructors, and later gets the applied filter and the
        /// title text.
        /// </summary>
        PropPanelBase ppb = new PropPanelBase();

        /// <summary>
        /// Builds a blank dashboard: Setup adds one empty slot, and DesignMode_Click puts the board
        /// in design mode so reports can be dropped on it. No Loaded handler is attached, and
        /// loading stays false.
        /// </summary>
        public DashBoardTilesControl()
        {
            ppb.Create(GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            // The handler is attached in code. The loading and ignoreNamedFilterChange flags
            // decide when its changes count.
            cboNamedFilters.SelectionChanged += cboNamedFilters_SelectionChanged;
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
            Setup();
            DesignMode_Click(null, null);

            // Basic users lose the mode toggle and save buttons. gmain_PreviewMouseRightButtonDown
            // also returns early for them, so they get no context menu.
            if (Login.IsBasicUser())
            {
                btnToggle.Visibility = Visibility.Hidden;
                btnSave.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// An empty xlTemplate means there is no template: Export then starts a new workbook, and
        /// GetReport leaves out the key.
        /// </summary>
        string xlTemplate = "";
        string xlSheet = "Sheet1";
        bool scrolling = true;
        /// <summary>
        /// Both thicknesses are equal. Design mode adds the accent brush and run mode clears it, so
        /// only the border colour differs between modes.
        /// </summary>
        Thickness designThickness = new Thickness(2, 2, 2, 2);
        Thickness runThickness = new Thickness(2, 2, 2, 2);

        /// <summary>
        /// Tiles are not built here. DashBoard_Loaded builds them once the control is loaded, and
        /// loading stays true until then. Setup and DesignMode_Click are not called, so
        /// inDesignMode stays false and CalculateEntry sets tiles up in run mode.
        /// </summary>
        public DashBoardTilesControl(Report _dashboardReport)
        {
            loading = true;
            ppb.Create(GetType().Name);
            dashboardReport = _dashboardReport;
            InitializeComponent();
            UISystem.Style(this);
            cboNamedFilters.SelectionChanged += cboNamedFilters_SelectionChanged;
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
            this.Loaded += DashBoard_Loaded;

            if (Login.IsBasicUser())
            {
                btnToggle.Visibility = Visibility.Hidden;
                btnSave.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Named filter sets listed in cboNamedFilters. The selection handler looks them up by
        /// name, and GetReport saves them under "sets" only when the list is not empty.
        /// </summary>
        public List<TSet> sets = new List<TSet>();

        /// <summary>
        /// A named TargetSet that round-trips through BSON under the keys "name" and "detail".
        /// ToString returns the name, which is the text the combo shows and hands back as a
        /// selection.
        /// </summary>
        public class TSet
        {
            public TSet()
            {
            }

            /// <summary>
            /// Both keys must exist with the right BSON types, or the indexer or cast throws.
            /// DashBoard_Loaded catches that and stops reading any further sets.
            /// </summary>
            public TSet(BsonDocument doc)
            {
                name = doc["name"].AsString;
                detail = new TargetSet(doc["detail"].AsBsonDocument);
            }

            public string name { get; set; }
            public TargetSet detail { get; set; }

            public override string ToString()
            {
                return name;
            }

            internal BsonDocument Serialize()
            {
                BsonDocument doc = new BsonDocument();
                doc["name"] = name;
                doc["detail"] = detail.Serialize();
                return doc;
            }
        }

        /// <summary>
        /// Reads the saved definition in a fixed order: version, applied filter, entries, Excel
        /// settings, named sets, title, empty slots, and finally each tile's calculation.
        /// ReportLoaded also calls it directly with null arguments when the board is embedded in
        /// another one. The finally block removes the handler, so a later Loaded event does not
        /// build the tiles twice.
        /// </summary>
        private void DashBoard_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonDocument doc = dashboardReport.def;
                tags = dashboardReport.tags;

                // A missing "version" reads as 0, so any definition below version 2 loads no
                // tiles. This return skips the reset at the end, and loading stays true.
                int version = BMongoTools.GetIntegerOrDefault(doc, "version", 0);
                if (version < 2)
                {
                    return;
                }

                // A malformed "appliedFilter" is ignored on its own, and loading goes on without a
                // filter.
                try
                {
                    if (doc.Contains("appliedFilter") && doc["appliedFilter"].IsBsonDocument)
                    {
                        appliedFilter = new TargetSet(doc["appliedFilter"].AsBsonDocument);
                        ppb.UpdateDataSet(appliedFilter);
                    }
                }
                catch
                {
                }

                // Without an "entries" array, the else branch returns with no tiles built.
                if (doc.Contains("entries") && doc["entries"].IsBsonArray)
                {
                    foreach (var item in doc["entries"].AsBsonArray)
                    {
                        // A null from Create, or an item that is not a document, is skipped. Later
                        // entries then move up one position.
                        DashBoardExControl.DashboardEntry dbe = DashBoardExControl.DashboardEntry.Create(item as BsonDocument);
                        if (dbe != null)
                        {
                            dashboardEntries.Add(dbe);
                        }
                    }

                    xlTemplate = BMongoTools.GetString(doc, "xlTemplate");
                    xlOffset = BMongoTools.GetAsInt(doc, "xlOffset");
                    xlSheet = BMongoTools.GetStringOrDefault(doc, "xlSheet", "Sheet1");

                    if (doc.Contains("sets") && doc["sets"].IsBsonArray)
                    {
                        // This local shadows the field. The field is cleared here and refilled
                        // from the array.
                        BsonArray sets = doc["sets"].AsBsonArray;
                        this.sets.Clear();

                        try
                        {
                            foreach (var item2 in sets)
                            {
                                TSet ts = new TSet(item2 as BsonDocument);
                                // Sets whose detail is empty are not kept, so they never appear in
                                // the combo.
                                if (!ts.detail.IsEmpty())
                                {
                                    this.sets.Add(new TSet(item2 as BsonDocument));
                                }
                            }

                            // These assignments happen while loading is still true, so the
                            // selection handler ignores any change they cause.
                            cboNamedFilters.ItemsSource = this.sets;
                            cboNamedFilters.Rebind();
                            // Only the value 1 switches the combo to single select. 0, a missing
                            // key, or any other value leaves it in its default mode.
                            NamedFilterMode = BMongoTools.GetAsInt(doc, "NamedFilterMode");
                            if (NamedFilterMode == 1)
                            {
                                cboNamedFilters.SetSingleSelect();
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The local array is out of scope here, so this checks the field: the combo is
                    // shown only when at least one usable set was loaded.
                    if (sets.Count > 0)
                    {
                        cboNamedFilters.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        cboNamedFilters.Visibility = Visibility.Hidden;
                    }

                    dashBoardTitle.Text = dashboardReport.name;
                    // Every entry first gets an empty-slot tile. CalculateEntry finds the tile
                    // through that entry's control, so the slots must exist before any
                    // calculation.
                    SetupFromEntries();

                    // Entries are calculated one at a time in list order, each one between
                    // BusyThenWaitForRendered and WaitForRenderedThenDone.
                    foreach (var entry in dashboardEntries)
                    {
                        BTools.BusyThenWaitForRendered();
                        CalculateEntry(entry);
                        BTools.WaitForRenderedThenDone();
                    }

                    loading = false;
                }
                else
                {
                    return;
                }
            }
            catch
            {
            }
            finally
            {
                Loaded -= DashBoard_Loaded;
            }
            loading = false;
        }

        /// <summary>
        /// Replaces an entry's tile content with a live report. It builds a Report from the entry's
        /// stored BSON and instantiates the renderer named by its translated type, passing the
        /// report. A type name with exactly three dot-separated parts, such as "A.B.C", or a null
        /// name, leaves the tile as it is. A name like "MelvaVex.PanelValueForm", with two parts,
        /// goes ahead.
        /// </summary>
        protected void CalculateEntry(DashBoardExControl.DashboardEntry entry)
        {
            try
            {
                Report r = new Report(entry.report);

                string transType = r.GetTranslatedType();
                if (transType != null && transType.Split('.').Length != 3)
                {
                    // If Type.GetType cannot resolve the name it returns null, and CreateInstance
                    // then throws. The outer catch swallows that, and the tile keeps its current
                    // control.
                    object o = Activator.CreateInstance(Type.GetType(transType), new object[] { r });
                    if (o != null)
                    {
                        ReportRendering rr = o as ReportRendering;
                        if (rr != null)
                        {
                            // A tile that already had a renderer, for example when a new report is
                            // dropped on it, has the old one closed before it is replaced.
                            if (entry.window != null)
                            {
                                entry.window.CloseWindow();
                            }

                            entry.window = rr as ICanSerializeReport;

                            // The renderer's new control takes the grid row, column and spans of
                            // the control it replaces.
                            IEmbeddedDisplayControl emc = rr.GetNewControl(this);
                            emc.ExternalGridRow = entry.control.ExternalGridRow;
                            emc.ExternalGridColumn = entry.control.ExternalGridColumn;
                            emc.ExternalGridRowSpan = entry.control.ExternalGridRowSpan;
                            emc.ExternalGridColumnSpan = entry.control.ExternalGridColumnSpan;

                            UserControl uc = emc.AsUserControl;
                            uc.HorizontalAlignment = HorizontalAlignment.Stretch;
                            uc.VerticalAlignment = VerticalAlignment.Stretch;

                            // The tile is found by the old control, so this lookup has to come
                            // before entry.control is reassigned below. If no tile holds that
                            // control, the index is -1, the indexer throws, and the catch ends the
                            // method.
                            int i = GetControlIndex(entry.control.AsUserControl);
                            RadTileViewItem tvi = rtv.Items[i] as RadTileViewItem;
                            tvi.Content = uc;

                            // Uses the same header-style rule as Tvi_TileStateChanged, so a
                            // minimized tile gets the small header.
                            if (tvi.TileState != TileViewItemState.Minimized)
                            {
                                tvi.HeaderStyle = this.FindResource("TileViewItemHeaderStyleLarge") as Style;
                            }
                            else
                            {
                                tvi.HeaderStyle = this.FindResource("TileViewItemHeaderStyleSmall") as Style;
                            }

                            // Hooks up the same drop, mouse and size handlers as the empty slots,
                            // so design-mode drops and graph redraws keep working on filled tiles.
                            uc.AllowDrop = true;
                            uc.Drop += Control_Drop;
                            uc.MouseMove += UserControl_MouseMove;
                            uc.SizeChanged += Control_SizeChanged;

                            // Saved control state is applied once and then cleared, so a later
                            // recalculation of this entry starts without it.
                            emc.SetSerializedState(entry.controlState);
                            entry.control = emc;
                            entry.controlState = null;

                            // When this board is itself being calculated by a host, each child
                            // renderer is flagged before and after SetAlternateControl. It is then
                            // waited on below.
                            if (isCalculatingExternally)
                            {
                                rr.SetAsCalculatingExternally();
                            }

                            rr.SetAlternateControl(entry.control);

                            if (isCalculatingExternally)
                            {
                                rr.SetAsCalculatingExternally();
                            }

                            // The board-wide filter is set before ReportLoaded with false as the
                            // second argument. ApplyGlobalFilter passes true when it refilters
                            // renderers that are already loaded.
                            if (appliedFilter != null)
                            {
                                ISupportsSecondaryFilter isf = rr as ISupportsSecondaryFilter;
                                if (isf != null)
                                {
                                    isf.SetFilter(appliedFilter, false);
                                }
                            }

                            rr.ReportLoaded(false);

                            // Spins on this thread until the renderer clears its flag. This
                            // class's own ReportLoaded clears it before returning, so a nested
                            // board of this type ends the loop at once.
                            if (isCalculatingExternally)
                            {
                                while (rr.IsStillCalculatingExternally())
                                {
                                }
                            }

                            // A custom tile title, when present, overrides the report name. The
                            // description always comes from the report.
                            if (entry.controlTitle != null)
                            {
                                entry.control.SetTitleAndDescriptionTip(entry.controlTitle, r.description);
                            }
                            else
                            {
                                entry.control.SetTitleAndDescriptionTip(r.name, r.description);
                            }

                            // In design mode the title stays editable, the tile gets the accent
                            // border, and grid and graph switching is turned off, matching what
                            // SetDesignMode(true) does to other tiles.
                            if (inDesignMode)
                            {
                                emc.HideMicroTooolBar(true, false);
                                emc.MakeTitleReadOnly(false);
                                uc.BorderBrush = Application.Current.TryFindResource("SecondaryAccentBrush") as Brush;
                                uc.BorderThickness = designThickness;
                                emc.EnableGridAndGraph(false);
                            }
                            else
                            {
                                emc.HideMicroTooolBar(true, false);
                                emc.MakeTitleReadOnly(true);
                            }

                            (rtv.Items[i] as RadTileViewItem).Header = emc.ReturnAndHideTitlet();
                        }
                        else
                        {
                            // An instance that is not a ReportRendering but is a Window gets
                            // closed, and nothing is attached to the tile.
                            Window w = o as Window;
                            if (w != null)
                            {
                                w.Close();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear search by reference for the tile item whose content is the given control; returns
        /// -1 when none matches. The count includes items that are not RadTileViewItem, so the
        /// result can be used directly with rtv.Items.
        /// </summary>
        private int GetControlIndex(UserControl uc)
        {
            int i = -1;

            int c = 0;
            foreach (var v in rtv.Items)
            {
                if (v is RadTileViewItem && (v as RadTileViewItem).Content == uc)
                {
                    i = c;
                    break;
                }

                c++;
            }

            return i;
        }

        /// <summary>
        /// The menu is rebuilt on every right-click, so its items follow the current mode, whether
        /// a template is set, and the tile in selectedEntry.
        /// </summary>
        private void MakeMenu()
        {
            setTo = inDesignMode;

            mnuRightClick = new ContextMenu();

            if (inDesignMode)
            {
                mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.ContentSave, "Save", Save_Click));
                mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.Rename, "Rename", Rename_Click));
                mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.Edit, "Edit Report", Edit_Click));
                mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.ExitToApp, "Open Copy", Open_Click));
                mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.Add, "Add Tile", AddTile_Click));
                mnuRightClick.Items.Add(new Separator());
                mnuRightClick.Items.Add(MenuHelper.CreateRedMenu(PackIconKind.Delete, "Delete Tile", RemoveTile_Click));
                MenuItem tMenu = new MenuItem();
                tMenu.Header = "Template";
                tMenu.Icon = new PackIcon();
                (tMenu.Icon as PackIcon).Kind = PackIconKind.ExportVariant;
                tMenu.Items.Add(MenuHelper.CreateMenu("Set", TemplateSet_Click));

                // Download is offered only when a template id is stored.
                if (xlTemplate != null && xlTemplate != "")
                {
                    tMenu.Items.Add(MenuHelper.CreateMenu("Download", TemplateDownload_Click));
                }

                tMenu.Items.Add(MenuHelper.CreateMenu("Clear", TemplateClear_Click));
                mnuRightClick.Items.Add(tMenu);
                mnuRightClick.Items.Add(new Separator());
                mnuRightClick.Items.Add(MenuHelper.CreateGreenMenu(PackIconKind.Play, "Run Mode", RunMode_Click));
            }
            else
            {
                mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.FilterRemove, "Clear Filter", ClearFilter_Click));
                mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.ExitToApp, "Open Copy", Open_Click));
                // Export is offered only when experimental features are on.
                if (App.ExperimentalFeatures())
                {
                    mnuRightClick.Items.Add(MenuHelper.CreateMenu("Export", Print_Click));
                }

                // Describe is offered only when the clicked tile's renderer is an IFormControl
                // that answers WhatsThis.
                if (selectedEntry != null && selectedEntry.window is IFormControl)
                {
                    IFormControl ifc = selectedEntry.window as IFormControl;
                    if (ifc.AnswersWhatsThis())
                    {
                        mnuRightClick.Items.Add(MenuHelper.CreateMenu(PackIconKind.Information, "Describe?", Describe_Click));
                    }
                }

                mnuRightClick.Items.Add(new Separator());
                mnuRightClick.Items.Add(MenuHelper.CreateOrangeMenu(PackIconKind.PencilOutline, "Design Mode", DesignMode_Click));
            }

            Login.Scale(mnuRightClick);
        }

        /// <summary>
        /// Brings back the defaults except the offset, which becomes 1; Export would raise a
        /// smaller value to 1 anyway.
        /// </summary>
        private void TemplateClear_Click(object sender, RoutedEventArgs e)
        {
            xlTemplate = "";
            xlSheet = "Sheet1";
            xlOffset = 1;
        }

        private void TemplateDownload_Click(object sender, RoutedEventArgs e)
        {
            BTools.DownloadTemplate(xlTemplate);
        }

        /// <summary>
        /// The offset is taken from the dialog even when no file is chosen, and an empty template
        /// path ends here with only that value changed. When a template already exists and the user
        /// does not confirm overwriting, xlTemplate is cleared before the push below, so TemplateId
        /// receives an empty id instead of the current one.
        /// </summary>
        private void TemplateSet_Click(object sender, RoutedEventArgs e)
        {
            var s = new ExcelDialog();
            s.Title = "Select Template";
            s.Owner = MainWindow.main;
            s.ShowDialog();
            xlOffset = s.GetOffset();

            if (s.xlTemplate == "")
            {
                MessageDialog.Show("Row Only Set");
                return;
            }

            if (ExcelDialog.cancelled == true && File.Exists(s.xlTemplate))
            {
                return;
            }

            if (xlTemplate != null && xlTemplate != "")
            {
                if (MessageDialog.Show("", "Overwrite Existing Template?", "Overwrite?", "No") != MessageBoxResult.OK)
                {
                    xlTemplate = "";
                }
            }

            // The push returns the stored template id. An empty result leaves no template and
            // shows no message.
            xlTemplate = BTools.OpenAndPushExcelTemplate(this, s.xlTemplate, BTools.TemplateId(xlTemplate, s.xlTemplate));
            xlSheet = s.GetSheet();
            if (xlTemplate != "")
            {
                MessageDialog.Show("Template Set");
            }
        }

        /// <summary>
        /// Opens the selected renderer's WhatsThis text in a Notepad dialog. Empty text, or a
        /// renderer that does not answer, shows nothing.
        /// </summary>
        private void Describe_Click(object sender, RoutedEventArgs e)
        {
            if (selectedEntry != null && selectedEntry.window is IFormControl)
            {
                var ifc = selectedEntry.window as IFormControl;
                if (ifc.AnswersWhatsThis() == true)
                {
                    string desc = ifc.WhatsThis();

                    if (desc != "")
                    {
                        var nb = new Notepad(desc);
                        nb.Owner = MainWindow.main;
                        nb.Title = "Content";
                        nb.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the span on the first entry whose control is this instance, matched by reference.
        /// If no entry matches, nothing happens.
        /// </summary>
        private void SetColumnSpanOfOwner(IEmbeddedDisplayControl selectedControl, int cs)
        {
            foreach (var dbEntry in dashboardEntries)
            {
                if (dbEntry.control == selectedControl)
                {
                    dbEntry.columnSpan = cs;
                    return;
                }
            }
        }

        /// <summary>
        /// Same reference match as SetColumnSpanOfOwner, but for the row span.
        /// </summary>
        private void SetRowSpanOfOwner(IEmbeddedDisplayControl selectedControl, int rs)
        {
            foreach (var dbEntry in dashboardEntries)
            {
                if (dbEntry.control == selectedControl)
                {
                    dbEntry.rowSpan = rs;
                    return;
                }
            }
        }

        /// <summary>
        /// DesignMode_Click runs again so the new slot gets the same editable title and design
        /// border as the others.
        /// </summary>
        private void AddTile_Click(object sender, RoutedEventArgs e)
        {
            AddControl();
            DesignMode_Click(null, null);
        }

        /// <summary>
        /// Opens a separate copy of the tile's stored report. The tile and its entry are not
        /// changed.
        /// </summary>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (selectedEntry != null)
            {
                if (selectedEntry.report != null)
                {
                    Report.OpenReportInWindowOrTable(new Report(selectedEntry.report), null, null, 0);
                }
            }
        }

        /// <summary>
        /// Panel value reports cannot be edited from here. In design mode the entry's position is
        /// kept in editingIndex, the report opens with this board as owner, and the board is
        /// disabled until the editor calls ChildUpdated.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (selectedEntry != null)
            {
                if (selectedEntry.report != null)
                {
                    Report r = new Report(selectedEntry.report);

                    if (r.type == "MelvaVex.PanelValueForm")
                    {
                        return;
                    }

                    if (inDesignMode)
                    {
                        editingIndex = dashboardEntries.IndexOf(selectedEntry);
                        Report.OpenReportInWindowOrTable(r, this, null, 0);
                        IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Needs design mode, an entry still in the list, and a confirmation. The entry and its
        /// tile item are removed, and a failure removing the tile is ignored.
        /// </summary>
        private void RemoveTile_Click(object sender, RoutedEventArgs e)
        {
            if (selectedEntry != null)
            {
                if (inDesignMode && (dashboardEntries.IndexOf(selectedEntry) != -1))
                {
                    if (MessageDialog.ShowRed("", "Are you sure you want to delete tile?", "Delete") != MessageBoxResult.OK)
                    {
                        return;
                    }

                    dashboardEntries.Remove(selectedEntry);

                    try
                    {
                        rtv.Items.Remove(selectedEntry.rtvi);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The dialog's result is read from the static SimpleDialog.fileName. A null or blank
        /// result leaves the name as it is. Otherwise the trimmed name goes into the stored
        /// report's "name", the tile header (as plain text) and the control's title.
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (selectedEntry != null)
            {
                if (selectedEntry.report != null)
                {
                    Report r = new Report(selectedEntry.report);
                    if (inDesignMode)
                    {
                        if (selectedEntry.control != null)
                        {
                            var edc = selectedEntry.control;
                            var snd = new SimpleDialog(r.name);
                            snd.Title = "Rename Tile";
                            snd.Owner = MainWindow.main;
                            snd.ShowDialog();
                            string fileName = SimpleDialog.fileName;

                            if (fileName != null && fileName.Trim() != "")
                            {
                                r.name = fileName.Trim();
                                selectedEntry.report["name"] = r.name;
                                (selectedEntry.rtvi).Header = r.name;
                                edc.SetTitleAndDescriptionTip(r.name, "");
                                edc.ReturnAndHideTitlet();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called back by the editor that Edit_Click opened. The edited control is made the global
        /// drag form, which DropAtIndex reads through GlobalDrag.GetForm. The board is enabled
        /// again either way, but the tile is replaced, without the replace prompt, only when the
        /// edit was saved.
        /// </summary>
        internal void ChildUpdated(IFormControl control, bool saved)
        {
            GlobalDrag.draggedForm = control;
            this.IsEnabled = true;

            if (saved)
            {
                DropAtIndex(editingIndex, true);
            }
        }

        /// <summary>
        /// Each UserControl child of gmain whose content is a Grid is rendered at 96 dpi, 32 pixels
        /// taller than the grid, to a JPEG. The image goes to the ZensaNix window with the child's
        /// grid row and column, and the file is then deleted. The file name uses Ticks / 10000, the
        /// current time in milliseconds, and the same path is reused for every child in turn.
        /// </summary>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            string fn = BTools.GetHomeFolder() + "tmp_" + (DateTime.Now.Ticks / 10000).ToString();
            Grid g = gmain;
            var s = new ZensaNix();

            MainWindow.OpenWindowOrTab("Export", s, true, null, false);

            for (int i = 0; i < g.Children.Count; i++)
            {
                UserControl u = g.Children[i] as UserControl;
                if (u != null)
                {
                    Grid sub = u.Content as Grid;
                    if (sub != null)
                    {
                        System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((Int32)sub.ActualWidth, (Int32)(sub.ActualHeight + 32), 96, 96, PixelFormats.Pbgra32);
                        renderTargetBitmap.Render(sub);
                        using (FileStream stream = new FileStream(fn, FileMode.Create))
                        {
                            System.Windows.Media.Imaging.JpegBitmapEncoder encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTargetBitmap));
                            encoder.Save(stream);
                        }
                        s.AddImage(fn, Grid.GetRow(u), Grid.GetColumn(u));
                        File.Delete(fn);
                    }
                }
            }
        }

        private void SetupFromEntries()
        {
            int maxRow = 0;
            int maxCol = 0;

            foreach (var entry in dashboardEntries)
            {
                maxRow = Math.Max(maxRow, entry.row + entry.rowSpan);
                maxCol = Math.Max(maxCol, entry.column + entry.columnSpan);
            }

            // Gives every loaded entry a read-only "EMPTY SLOT" control and a tile, in list order,
            // replacing any control Create set. CalculateEntry later swaps these for the real
            // renderers.
            foreach (var entry in dashboardEntries)
            {
                var gec = new DataGridEmptyControl("EMPTY SLOT");
                gec.HideMicroTooolBar(true, false);
                ((IEmbeddedDisplayControl)gec).MakeTitleReadOnly(true);
                gec.HorizontalAlignment = HorizontalAlignment.Stretch;
                gec.VerticalAlignment = VerticalAlignment.Stretch;
                entry.control = gec;

                Add(entry, gec);

                gec.AllowDrop = true;
                gec.Drop += Control_Drop;
                gec.MouseMove += UserControl_MouseMove;
                gec.SizeChanged += Control_SizeChanged;
            }
        }

        /// <summary>
        /// Used only for a blank board: one empty slot is added, and each entry's control has zoom
        /// and exports turned off.
        /// </summary>
        private void Setup()
        {
            AddControl();

            foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
            {
                if (entry.control != null)
                {
                    entry.control.EnableZoom(false);
                    entry.control.EnableExports(false);
                }
            }
        }

        /// <summary>
        /// The dialog's results come from static fields on NameDescriptionDialog. On success the
        /// tab or window title becomes the saved name and the report list is refreshed. A false
        /// from Report.Add shows an error, and an exception shows a message box instead.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            NameDescriptionDialog ndd = new NameDescriptionDialog(IFCGetTitle());
            ndd.Title = "Save Report";
            ndd.SetTags(tags);
            ndd.Owner = MainWindow.main;
            ndd.lblName.Content = "Name:";
            ndd.ShowDialog();
            if (NameDescriptionDialog.cancelled == true)
            {
                return;
            }

            try
            {
                Report r = GetReport(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
                r.tags = BTools.ProcessTags(ndd.txtTags.Text);
                tags = r.tags;

                string errorMessage = "";
                if (Report.Add(r, ref errorMessage))
                {
                    IFCSetTitle(r.name);
                    MainWindow.RefreshReports();
                }
                else
                {
                    MessageDialog.Show("Error Saving Report");
                }
            }
            catch
            {
                MessageBox.Show("Dashboard can not be saved at this point");
            }
        }

        /// <summary>
        /// Builds the saved definition that DashBoard_Loaded reads back, with version 2 so that the
        /// load check passes. The report type is the runtime type of this control. Entries whose
        /// renderer has finished loading are first re-serialized from the live renderer under their
        /// stored name and description, so the current state is saved. Other entries keep their
        /// stored report, and an entry that serializes to null is left out.
        /// </summary>
        protected virtual Report GetReport(string filename, string description)
        {
            Report r = new Report(filename, description);

            r.type = this.GetType().ToString();
            r.user = Login.GetUserName();
            r.def = new BsonDocument();

            r.def["version"] = 2;

            BsonArray entries = new BsonArray();
            foreach (var edc in dashboardEntries)
            {
                if (edc.report != null && edc.window != null && edc.window.HasLoaded())
                {
                    edc.report = edc.window.SerializeReport(0, BMongoTools.GetString(edc.report, "name"), BMongoTools.GetString(edc.report, "description"), null);
                }

                BsonDocument doc = edc.Serialize();
                if (doc != null)
                {
                    entries.Add(doc);
                }
            }

            r.def["entries"] = entries;

            // The template key is written only when a template is set, but offset and sheet are
            // always written.
            if (xlTemplate != "")
            {
                r.def["xlTemplate"] = xlTemplate;
            }

            r.def["xlOffset"] = xlOffset;
            r.def["xlSheet"] = xlSheet;

            if (appliedFilter != null)
            {
                r.def["appliedFilter"] = appliedFilter.Serialize();
            }

            // Named sets and the select mode are saved only when sets exist, so an empty list
            // loads back in the default mode.
            if (sets.Count > 0)
            {
                BsonArray setsB = new BsonArray();
                foreach (var set in this.sets)
                {
                    setsB.Add(set.Serialize());
                }

                r.def["sets"] = setsB;
                r.def["NamedFilterMode"] = NamedFilterMode;
            }

            return r;
        }

        /// <summary>
        /// Appends a new entry with no report and no renderer, backed by a read-only "EMPTY SLOT"
        /// control, and gives it a tile with the usual drop, mouse and size handlers.
        /// </summary>
        protected void AddControl()
        {
            DashBoardExControl.DashboardEntry dbe = new DashBoardExControl.DashboardEntry();
            IEmbeddedDisplayControl edc = new DataGridEmptyControl("EMPTY SLOT");
            dbe.control = edc;
            edc.HideMicroTooolBar(true, false);
            edc.MakeTitleReadOnly(true);

            UserControl uc = edc.AsUserControl;
            uc.HorizontalAlignment = HorizontalAlignment.Stretch;
            uc.VerticalAlignment = VerticalAlignment.Stretch;

            dashboardEntries.Add(dbe);
            Add(dbe, uc);

            uc.AllowDrop = true;
            uc.Drop += Control_Drop;
            uc.MouseMove += UserControl_MouseMove;
            uc.SizeChanged += Control_SizeChanged;
        }

        /// <summary>
        /// Links the entry to its new tile through rtvi, which Rename_Click and RemoveTile_Click
        /// use. The header is the title element taken from the control when it is an
        /// IEmbeddedDisplayControl.
        /// </summary>
        private void Add(DashBoardExControl.DashboardEntry dbe, UserControl uc)
        {
            RadTileViewItem rTvi = new RadTileViewItem();

            dbe.rtvi = rTvi;

            rTvi.Background = whiteBrush;
            rTvi.Content = uc;
            rTvi.Drop += Tvi_Drop;
            rTvi.SizeChanged += Tvi_SizeChanged;
            rTvi.TileStateChanged += Tvi_TileStateChanged;

            if (uc is IEmbeddedDisplayControl)
            {
                IEmbeddedDisplayControl edc = uc as IEmbeddedDisplayControl;
                rTvi.Header = edc.ReturnAndHideTitlet();
            }

            rtv.Items.Add(rTvi);
        }

        /// <summary>
        /// Minimized tiles get the small header style, and every other state gets the large one.
        /// </summary>
        private void Tvi_TileStateChanged(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            RadTileViewItem tvi = sender as RadTileViewItem;
            if (tvi != null)
            {
                if (tvi.TileState != TileViewItemState.Minimized)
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
        /// Only graph content is redrawn when a tile's size changes. Other content ignores it.
        /// </summary>
        private void Tvi_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RadTileViewItem tvi = sender as RadTileViewItem;
            if (tvi != null)
            {
                object content = tvi.Content;
                if (content != null)
                {
                    DataGridGraphControl dgc = content as DataGridGraphControl;
                    if (dgc != null)
                    {
                        dgc._ReDraw();
                    }
                }
            }
        }

        /// <summary>
        /// Hands tile-level drops to TileDropForwarder. TileDropWorkAround is this class's entry
        /// point for routing such a drop by mode.
        /// </summary>
        private void Tvi_Drop(object sender, DragEventArgs e)
        {
            Proxy.AMultiStats.MStatEntry.TileDropForwarder(sender, e);
        }

        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DataGridGraphControl dgc = sender as DataGridGraphControl;
            if (dgc != null)
            {
                dgc.ReDraw();
            }
        }

        /// <summary>
        /// Records the sender, finds the tile under the mouse, and forwards the event to that
        /// tile's renderer when it is an IFormControl. Any exception from the renderer is ignored.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            mouseOverControl = sender;

            int i = GetDroppedIndex(sender, false);
            if (i != -1)
            {
                try
                {
                    IFormControl ifc = dashboardEntries[i].window as IFormControl;
                    if (ifc != null)
                    {
                        ifc.IFCMouseMove(sender, e);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Design mode makes the board title editable, gives every tile the accent border, turns
        /// grid and graph switching off, and always shows the named-filter combo so sets can be
        /// dropped onto it. Run mode undoes the border, turns switching on, and shows the combo
        /// only when sets exist.
        /// </summary>
        private void SetDesignMode(bool v)
        {
            inDesignMode = v;

            if (inDesignMode)
            {
                dashBoardTitle.IsReadOnly = false;
                foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
                {
                    UserControl uc = entry.control.AsUserControl;
                    if (uc != null)
                    {
                        uc.BorderBrush = Application.Current.TryFindResource("SecondaryAccentBrush") as Brush;
                        uc.BorderThickness = designThickness;
                        entry.control.EnableGridAndGraph(false);
                    }
                }

                cboNamedFilters.Visibility = Visibility.Visible;
            }
            else
            {
                dashBoardTitle.IsReadOnly = true;
                foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
                {
                    UserControl uc = entry.control.AsUserControl;
                    if (uc != null)
                    {
                        uc.BorderBrush = null;
                        uc.BorderThickness = runThickness;
                        entry.control.EnableGridAndGraph(true);
                    }
                }

                if (sets.Count > 0)
                {
                    cboNamedFilters.Visibility = Visibility.Visible;
                }
                else
                {
                    cboNamedFilters.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Makes every tile title editable before entering design mode. Both constructors' paths
        /// and AddTile_Click reach this with null arguments.
        /// </summary>
        protected void DesignMode_Click(object sender, RoutedEventArgs e)
        {
            foreach (var entry in dashboardEntries)
            {
                IEmbeddedDisplayControl edc = entry.control;
                if (edc != null)
                {
                    edc.HideMicroTooolBar(true, false);
                    edc.MakeTitleReadOnly(false);
                }
            }

            SetDesignMode(true);
        }

        /// <summary>
        /// Makes every tile title read-only before entering run mode.
        /// </summary>
        private void RunMode_Click(object sender, RoutedEventArgs e)
        {
            foreach (var entry in dashboardEntries)
            {
                IEmbeddedDisplayControl edc = entry.control;
                if (edc != null)
                {
                    edc.HideMicroTooolBar(true, false);
                    edc.MakeTitleReadOnly(true);
                }
            }

            SetDesignMode(false);
        }

        /// <summary>
        /// Finds the target tile in three passes: the tile whose control is under the mouse, then
        /// the tile whose control is the sender, then the tile whose control is the sender's parent
        /// user control. For example, a drop on an inner element of the third tile while the mouse
        /// is over it returns 2 from the first pass. If no pass matches, the result is -1.
        /// </summary>
        private int GetDroppedIndex(object sender, bool loadCheck)
        {
            for (int i = 0; i < dashboardEntries.Count; i++)
            {
                if ((dashboardEntries[i].control as UserControl).IsMouseOver == true)
                {
                    return i;
                }
            }

            if (sender != null)
            {
                for (int i = 0; i < dashboardEntries.Count; i++)
                {
                    if (dashboardEntries[i].control == sender)
                    {
                        return i;
                    }
                }
            }

            UserControl puc = BTools.GetParentUserControl(sender);
            if (puc != null)
            {
                for (int i = 0; i < dashboardEntries.Count; i++)
                {
                    if (dashboardEntries[i].control == puc)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// In design mode a drop on a tile replaces that tile's report; in run mode it is treated
        /// as a filter dropped on the whole board.
        /// </summary>
        internal void TileDropWorkAround(object sender, DragEventArgs e)
        {
            if (inDesignMode)
            {
                Control_Drop(sender, e);
                return;
            }

            gmain_Drop(sender, e);
        }

        /// <summary>
        /// Acts only in design mode. Marking the event handled keeps it from reaching later
        /// handlers on the route that do not ask for handled events. A form dropped back onto the
        /// tile that already shows it is ignored.
        /// </summary>
        private void Control_Drop(object sender, DragEventArgs e)
        {
            if (inDesignMode)
            {
                if (e != null)
                {
                    e.Handled = true;
                }

                int droppedIntIndex = GetDroppedIndex(sender, true);
                if (droppedIntIndex == -1)
                {
                    return;
                }

                if (dashboardEntries[droppedIntIndex].window == GlobalDrag.draggedForm)
                {
                    return;
                }

                DropAtIndex(droppedIntIndex);
            }
        }

        /// <summary>
        /// Builds a Report from the dragged form, serialized at this position under its title or
        /// "new", or else from a dragged report. Forms that are DashBoardExControl and types in
        /// BadDashboardTypes are refused. An occupied tile asks before it is replaced unless noAsk
        /// is set. The tile's control is then reset and titled, the report is stored, and
        /// CalculateEntry swaps in the live control.
        /// </summary>
        private void DropAtIndex(int droppedIntIndex, bool noAsk = false)
        {
            Report r = null;
            try
            {
                ICanSerializeReport obj = GlobalDrag.GetForm() as ICanSerializeReport;
                IFormControl ifc = obj as IFormControl;
                if (ifc is DashBoardExControl)
                {
                    MessageDialog.Show("", "Cannot accept a report of this type here");
                    return;
                }


                if (obj != null)
                {
                    BsonDocument doc = obj.SerializeReport(droppedIntIndex, ifc != null ? ifc.IFCGetTitle() : "new", "", null);
                    if (doc != null)
                    {
                        r = new Report(doc);
                    }
                }
                else
                {
                    if (GlobalDrag.IsReport())
                    {
                        r = GlobalDrag.GetReport();
                    }
                }
            }
            catch
            {
                // Any failure while reading the drag data gives a null report, which is reported
                // as not a valid dashboard object.
                r = null;
            }

            if (r == null)
            {
                MessageDialog.Show("", "Not a valid Dashboard object");
                return;
            }

            foreach (string badType in DashBoardExControl.BadDashboardTypes)
            {
                if (r.type == badType)
                {
                    MessageDialog.Show("", "Cannot accept a report of this type here");
                    return;
                }
            }

            if (((dashboardEntries[droppedIntIndex].window != null) && (noAsk == false))
                && (MessageDialog.Show("", "Are you sure you want to replace report?", "Replace") != MessageBoxResult.OK))
            {
                return;
            }

            foreach (string badType in DashBoardExControl.BadDashboardTypes)
            {
                if (r.type == badType)
                {
                    MessageDialog.Show("", "Cannot accept a report of this type here");
                    return;
                }
            }

            // The stored report is what CalculateEntry rebuilds from, so it must be assigned
            // before the call.
            dashboardEntries[droppedIntIndex].control.Reset();
            dashboardEntries[droppedIntIndex].control.SetTitleAndDescriptionTip(r.name, r.description);
            dashboardEntries[droppedIntIndex].report = r.Serialize();
            CalculateEntry(dashboardEntries[droppedIntIndex]);
        }

        /// <summary>
        /// The tile under the mouse at the last right-click, or null when the click missed every
        /// tile. The context menu handlers act on it.
        /// </summary>
        DashBoardExControl.DashboardEntry selectedEntry = null;

        /// <summary>
        /// selectedEntry is cleared first, so a click outside any tile leaves the menu handlers
        /// with nothing to act on. For basic users no menu opens.
        /// </summary>
        private void gmain_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            selectedEntry = null;

            if (Login.IsBasicUser())
            {
                return;
            }

            for (int i = 0; i < dashboardEntries.Count; i++)
            {
                if (dashboardEntries[i].control != null)
                {
                    if ((dashboardEntries[i].control.AsUserControl).IsMouseOver == true)
                    {
                        selectedEntry = dashboardEntries[i];
                        break;
                    }
                }
            }

            MakeMenu();
            mnuRightClick.PlacementTarget = (sender as ListBox);
            mnuRightClick.IsOpen = true;
        }

        /// <summary>
        /// Board-wide filter set by a drop, by the named sets, or when loading; null means none.
        /// CalculateEntry applies it to each new tile, and GetReport saves it.
        /// </summary>
        TargetSet appliedFilter = null;
        /// <summary>
        /// Set by ReportLoaded, and returned as HasLoaded, which a host's GetReport checks before
        /// re-serializing this board.
        /// </summary>
        bool reportHasLoaded = false;

        /// <summary>
        /// A drop of a form that is already on the board is swallowed. Otherwise the named-set
        /// selection is cleared under the ignore flag, so its handler does not also apply a filter,
        /// and the filter is rebuilt from the drop. The previous filter is replaced even when the
        /// drop gives none; in that case the event stays unhandled and no tile is refiltered.
        /// </summary>
        private void gmain_Drop(object sender, DragEventArgs e)
        {
            foreach (var entry in dashboardEntries)
            {
                if (entry.window == GlobalDrag.draggedForm)
                {
                    e.Handled = true;
                    return;
                }
            }

            try
            {
                ignoreNamedFilterChange = true;
                cboNamedFilters.ClearSelections();
                appliedFilter = BTools.MakeTargetSetFromDropOrNull();
                ppb.UpdateDataSet(appliedFilter);
            }
            finally
            {
                ignoreNamedFilterChange = false;
            }

            if (TargetSet.EmptyOrNull(appliedFilter))
            {
                e.Handled = false;
                return;
            }

            ApplyGlobalFilter();
            e.Handled = true;
        }

        /// <summary>
        /// Shows the wait cursor. A worker thread then waits 500 ms, leaving the UI thread free
        /// during that time, before queuing the refilter back onto it. Each renderer that supports
        /// secondary filters gets the current filter with true. An exception stops the loop
        /// silently, and the cursor is restored after rendering.
        /// </summary>
        private void ApplyGlobalFilter()
        {
            Mouse.OverrideCursor = Cursors.Wait;

            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(500);

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
                        {
                            ISupportsSecondaryFilter isf = entry.window as ISupportsSecondaryFilter;
                            if (isf != null)
                            {
                                isf.SetFilter(appliedFilter, true);
                            }
                        }
                    }
                    catch
                    {
                    }

                    BTools.WaitForRendered();
                    Mouse.OverrideCursor = null;
                }));
            });
        }

        /// <summary>
        /// Drops the board filter and clears the named-set selection without triggering its
        /// handler. It then uses the same delayed pattern as ApplyGlobalFilter, but calls
        /// ClearFilter on each renderer.
        /// </summary>
        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            appliedFilter = null;
            ppb.UpdateDataSet(appliedFilter);

            ignoreNamedFilterChange = true;
            cboNamedFilters.ClearSelections();
            ignoreNamedFilterChange = false;

            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(500);

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
                    {
                        ISupportsSecondaryFilter isf = entry.window as ISupportsSecondaryFilter;
                        if (isf != null)
                        {
                            isf.ClearFilter();
                        }
                    }

                    BTools.WaitForRendered();
                    Mouse.OverrideCursor = null;
                }));
            });
        }

        bool IFormControl.AnswersWhatsThis()
        {
            return true;
        }

        /// <summary>
        /// Returns the board title and a blank line, then the applied filter's text or a tabbed "No
        /// Applied Filter" line, then each tile's own WhatsThis text after a line break, for tiles
        /// whose renderer answers. Any exception returns "".
        /// </summary>
        string IFormControl.WhatsThis()
        {
            try
            {
                string s = (dashBoardTitle.Text + "\r\n\r\n");
                if (appliedFilter != null)
                {
                    s = s + "Applied Filter\r\n";
                    s = s + appliedFilter.GetAsString(1);
                }
                else
                {
                    s = s + "\tNo Applied Filter\r\n";
                }

                foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
                {
                    if (entry != null)
                    {
                        IFormControl ifc = entry.window as IFormControl;
                        if (ifc != null && ifc.AnswersWhatsThis() == true)
                        {
                            s = s + "\r\n" + ifc.WhatsThis();
                        }
                    }
                }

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

        /// <summary>
        /// The board reports one combined model; GetAllDataTableModels returns null.
        /// </summary>
        int IDataTableModelProvider.NumberOfModels()
        {
            return 1;
        }

        List<IDataTableModelProvider.NamedModel> IDataTableModelProvider.GetAllDataTableModels()
        {
            return null;
        }

        /// <summary>
        /// Returns one model whose associated data holds a "models" array with one serialized model
        /// per entry, in list order. An entry with no control or no model adds an empty model, so
        /// position i always matches entry i. For example, three tiles where the second has no
        /// model give [m0, empty, m2].
        /// </summary>
        DataTableModel IDataTableModelProvider.GetDataTableModel()
        {
            DataTableModel dtm = new DataTableModel();
            BsonDocument assoc = new BsonDocument();

            BsonArray models = new BsonArray();

            for (int i = 0; i < dashboardEntries.Count; i++)
            {
                if (dashboardEntries[i].control != null)
                {
                    DataTableModel m = dashboardEntries[i].control.GetModel();
                    if (m != null)
                    {
                        models.Add(m.Serialize());
                    }
                    else
                    {
                        models.Add(new DataTableModel().Serialize());
                    }
                }
                else
                {
                    models.Add(new DataTableModel().Serialize());
                }
            }


            assoc["models"] = models;

            dtm.associatedData = assoc;
            return dtm;
        }

        BsonDocument IDataTableModelProvider.GetDataSet()
        {
            return null;
        }

        string IDataTableModelProvider.GetFormTitle()
        {
            return this.IFCGetTitle();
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
        /// Ignores the index and source control and saves the whole board, through GetReport, under
        /// the given name and description.
        /// </summary>
        BsonDocument ICanSerializeReport.SerializeReport(int i, string n, string d, object srcControl)
        {
            return GetReport(n, d).Serialize();
        }

        void ICanSerializeReport.CloseWindow()
        {
        }

        /// <summary>
        /// Only a TileboardContainer is kept as the host control; any other control leaves
        /// alternateControl unchanged.
        /// </summary>
        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
            if (alternate is CustomControls.TileboardContainer)
            {
                alternateControl = alternate as CustomControls.TileboardContainer;
            }
        }

        /// <summary>
        /// When embedded as a tile of another board, this builds its own content through
        /// DashBoard_Loaded, waiting for each of its tiles, hands their models to the
        /// TileboardContainer that shows it, and then clears the external flag. That ends the
        /// host's wait in CalculateEntry.
        /// </summary>
        bool ReportRendering.ReportLoaded(bool IsInWorkbook = false)
        {
            // Set before anything is built, so HasLoaded is true from here on, even when there is
            // no stored report.
            reportHasLoaded = true;
            if (dashboardReport != null)
            {
                // Its own tiles then calculate on this thread, so their models are ready below.
                isCalculatingExternally = true;
                DashBoard_Loaded(null, null);
                // The container receives the combined model together with this board's own saved
                // report. Without a container, only the tiles are built.
                if (alternateControl != null)
                    ((IEmbeddedDisplayControl)alternateControl).SetModel(((IDataTableModelProvider)this).GetDataTableModel(), dashboardReport.Serialize());
                isCalculatingExternally = false;
                return true;
            }

            // With no stored report, the flag is still cleared, so a host's waiting loop in
            // CalculateEntry ends.
            isCalculatingExternally = false;
            return false;
        }

        CustomControls.TileboardContainer alternateControl = null;
        /// <summary>
        /// When true, CalculateEntry flags each child renderer and waits for it.
        /// IsStillCalculatingExternally reports the value to a host that waits on this board.
        /// </summary>
        bool isCalculatingExternally = false;

        bool ReportRendering.IsStillCalculatingExternally()
        {
            return isCalculatingExternally;
        }

        void ReportRendering.SetAsCalculatingExternally()
        {
            isCalculatingExternally = true;
        }

        object ownerContainer = null;

        /// <summary>
        /// Each call makes a new TileboardContainer tied to the given owner. This is the control a
        /// host board places in its tile.
        /// </summary>
        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            ownerContainer = owner;
            CustomControls.TileboardContainer tbc = new CustomControls.TileboardContainer();
            ((IEmbeddedDisplayControl)tbc).SetOwnerContainer(owner);
            return tbc;
        }

        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument dataSet)
        {
        }

        void ReportRendering.SetExternalModel(DataTableModel dataTableModel)
        {
        }

        /// <summary>
        /// Hover highlight for the header icons, paired with icon_MouseLeave, which puts the white
        /// background back.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            PackIcon pi = sender as PackIcon;

            if (pi != null)
            {
                pi.Background = lightGrayBrush;
            }
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            PackIcon pi = sender as PackIcon;

            if (pi != null)
            {
                pi.Background = whiteBrush;
            }
        }

        /// <summary>
        /// Acts on the clicked label's Tag, and the match is case-sensitive: "Filters", "Toggle",
        /// "Save", "export" and "Help". Any other tag, or a sender that is not a label with a
        /// string tag, does nothing.
        /// </summary>
        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            Label l = sender as Label;
            if (l != null)
            {
                if (l.Tag is String)
                {
                    string s = l.Tag as string;

                    switch (s)
                    {
                        case "Filters":
                            ClearFilter_Click(null, null);
                            break;

                        case "Toggle":
                            if (inDesignMode)
                            {
                                RunMode_Click(null, null);
                            }
                            else
                            {
                                DesignMode_Click(null, null);
                            }

                            break;

                        case "Save":
                            Save_Click(null, null);
                            break;

                        case "export":
                            Export();
                            break;

                        case "Help":
                            UISystem.OpenInlineHelp(GetType().Name);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike GetReport, this writes all three keys even when no template is set.
        /// </summary>
        public void AddTemplateDefinitions(BsonDocument def)
        {
            def["xlTemplate"] = xlTemplate;
            def["xlOffset"] = xlOffset;
            def["xlSheet"] = xlSheet;
        }

        /// <summary>
        /// Collects, in list order, the tile renderers that implement
        /// IProducesDataModelReturningAPICall. Tiles without one are skipped.
        /// </summary>
        public List<MelvaVex.BCommon.IProducesDataModelReturningAPICall> GetIProducesDataModelReturningAPICallList()
        {
            List<MelvaVex.BCommon.IProducesDataModelReturningAPICall> reps = new List<MelvaVex.BCommon.IProducesDataModelReturningAPICall>();

            foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
            {
                IProducesDataModelReturningAPICall pd = entry.window as IProducesDataModelReturningAPICall;
                if (pd != null)
                {
                    reps.Add(pd);
                }
            }

            return reps;
        }

        /// <summary>
        /// The user picks a path, and an empty path cancels. The stored template is fetched as hex
        /// text and turned into bytes for ClosedXML. Without a template, a new workbook is used. A
        /// fetch error or zero bytes leaves no workbook, which is reported as a bad configuration.
        /// Every failure after the path is chosen ends in the catch with its message shown.
        /// </summary>
        private void Export()
        {
            try
            {
                string path = BTools.SaveLocatedFile("Export ", "Excel_Path", "Excel documents (.xlsx)|*.xlsx", ".xlsx");
                if (path == "")
                {
                    return;
                }

                var svcTemplate = xlTemplate;

                XLWorkbook wb = null;
                MemoryStream ms = null;
                string error = "";


                if (svcTemplate != null && svcTemplate != "")
                {
                    string template = BTools.PullTemplateAsFile(svcTemplate, ref error);
                    if (error == "")
                    {
                        ms = new MemoryStream();
                        byte[] bytes = DescNotepad.HexStringToBytes(template);
                        if (bytes.Length > 0)
                        {
                            ms.Write(bytes, 0, bytes.Length);
                            ms.Flush();
                            ms.Seek(0, SeekOrigin.Begin);
                            wb = new XLWorkbook(ms);
                        }
                    }
                }
                else
                {
                    wb = new XLWorkbook();
                }


                if (wb == null)
                {
                    MessageDialog.Show("Bad Configuration: " + error);
                    return;
                }

                bool found = false;
                IXLWorksheet ws = null;
                try
                {
                    // ClosedXML throws when the named sheet is absent. A new sheet is then added,
                    // and found stays false.
                    ws = wb.Worksheet(xlSheet);
                    found = true;
                }
                catch
                {
                }

                if (ws == null) { ws = wb.AddWorksheet(xlSheet); }

                // Every tile's model is written with the first position at max(xlOffset, 1). The
                // second position starts at 1 and grows by the model's column count plus 5, so a
                // three-column model moves it from 1 to 9. Tiles without a model do not move it.
                int offset = 1;

                for (int i = 0; i < dashboardEntries.Count; i++)
                {
                    if (dashboardEntries[i] != null && dashboardEntries[i].control != null)
                    {
                        DataTableModel dtm = dashboardEntries[i].control.GetModel();
                        if (dtm != null)
                        {
                            BTools.WriteDataModelToWorksheet(ws, Math.Max(xlOffset,1), offset, dtm);
                            offset += dtm.columns + 5;
                        }
                    }
                }

                // Column widths are fitted only on a sheet this method added, so a template's own
                // widths stay as they are.
                if (found == false) { ws.Columns().AdjustToContents(); }
                wb.SaveAs(path);
                if (ms != null)
                {
                    ms.Close();
                }

                // After saving, the user may open the file with its default program through the
                // shell.
                if (File.Exists(path) && (MessageDialog.Show("", "View File?", "Open") == MessageBoxResult.OK))
                {
                    var psi = new ProcessStartInfo()
                    {
                        UseShellExecute = true,
                        FileName = path
                    };

                    Process.Start(psi);
                }
            }
            catch (Exception ee)
            {
                MessageDialog.Show("Export Failed - " + ee.Message);
            }
        }

        /// <summary>
        /// Ignored while loading and during programmatic clears. Otherwise the filter is rebuilt
        /// from scratch out of the selected names, each matched to the first set with that name;
        /// unknown names and empty sets add nothing. For example, selecting A and B gives a copy of
        /// A joined with B by "or", and the tooltip "A,B". With nothing selected, the filter and
        /// tooltip become null, and ApplyGlobalFilter still passes null to every renderer.
        /// </summary>
        private void cboNamedFilters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loading && !ignoreNamedFilterChange)
            {
                List<string> selectedItems = cboNamedFilters.SelectedItem;
                appliedFilter = null;
                ppb.UpdateDataSet(appliedFilter);

                string tooltip = null;

                if (selectedItems.Count > 0)
                {
                    foreach (string selectedItem in selectedItems)
                    {
                        TSet target = null;
                        foreach (var set in sets)
                        {
                            if (set.name == selectedItem)
                            {
                                target = set;
                                break;
                            }
                        }

                        // Several selected sets are joined with "or". The base is a copy of the
                        // first set's detail, so AddTargetSet leaves the stored set unchanged.
                        if (target != null && !target.detail.IsEmpty())
                        {
                            if (appliedFilter == null)
                            {
                                appliedFilter = new TargetSet(target.detail.Serialize());
                                tooltip = target.name;
                            }
                            else
                            {
                                appliedFilter.AddTargetSet("or", target.detail, false);
                                tooltip = tooltip + "," + target.name;
                            }
                        }
                    }

                    ppb.UpdateDataSet(appliedFilter);
                }

                cboNamedFilters.ToolTip = tooltip;
                ApplyGlobalFilter();
            }
        }

        /// <summary>
        /// Dropping a target collection replaces every named set, after a confirmation, keeping at
        /// most the first 100 entries. A collection that fails to convert is ignored. Sets with
        /// empty details are kept here, unlike when loading, and the select mode is unchanged. The
        /// drop is marked handled in every case.
        /// </summary>
        private void cboNamedFilters_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (GlobalDrag.draggedObject is GlobalDrag.DraggedTargetCollection)
                {
                    var drd = GlobalDrag.draggedObject as GlobalDrag.DraggedTargetCollection;
                    Proxy.AGetDataSetCollections.DatasetCollection dsc = Proxy.AGetDataSetCollections.DatasetCollection.Create(drd.collection);
                    if (dsc == null) { return; }

                    if (MessageDialog.Show("", "Are you sure you want to replace entire collection?", "Replace") != MessageBoxResult.OK) { return; }

                    sets.Clear();

                    foreach (var v in dsc.entries)
                    {
                        if (sets.Count >= 100)
                        {
                            break;
                        }

                        sets.Add(new TSet() { name = v.name, detail = new TargetSet(v.dataSet) });
                    }

                    cboNamedFilters.ItemsSource = sets;
                    cboNamedFilters.Rebind();
                }
            }
            catch
            {
            }

            e.Handled = true;
        }

        /// <summary>
        /// Built on first use and reused. It opens only in design mode.
        /// </summary>
        ContextMenu cmNamedFilter = null;

        private void cboNamedFilters_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (cmNamedFilter == null)
            {
                cmNamedFilter = new ContextMenu();
                cmNamedFilter.Items.Add(MenuHelper.CreateMenu("Single Select Mode", NamedFilter_SingleSelectMode));
                cmNamedFilter.Items.Add(MenuHelper.CreateMenu("Multi Select Mode", NamedFilter_MultiSelectMode));
                Login.Scale(cmNamedFilter);
            }

            if (inDesignMode)
            {
                cmNamedFilter.PlacementTarget = (sender as UIElement);
                cmNamedFilter.IsOpen = true;
            }
        }

        /// <summary>
        /// Switches the combo to multi select only when it is not already in that mode. GetReport
        /// saves the mode only if sets exist.
        /// </summary>
        private void NamedFilter_MultiSelectMode(object sender, RoutedEventArgs e)
        {
            if (NamedFilterMode != 0)
            {
                NamedFilterMode = 0;
                cboNamedFilters.SetMultiSelect();
            }
        }

        private void NamedFilter_SingleSelectMode(object sender, RoutedEventArgs e)
        {
            if (NamedFilterMode != 1)
            {
                NamedFilterMode = 1;
                cboNamedFilters.SetSingleSelect();
            }
        }

        /// <summary>
        /// Set around programmatic changes to the combo's selection, so
        /// cboNamedFilters_SelectionChanged does not apply a filter for them.
        /// </summary>
        bool ignoreNamedFilterChange = false;
        /// <summary>
        /// 0 means multi select and 1 means single select, the two values the mode menu sets.
        /// </summary>
        int NamedFilterMode = 0;

        /// <summary>
        /// When this board is embedded, only the host container is told about the palette change.
        /// Otherwise each tile's control is told.
        /// </summary>
        void IFormControl.PaletteUpdating()
        {
            if (alternateControl != null)
            {
                ((IEmbeddedDisplayControl)alternateControl).PaletteUpdating();
            }
            else
            {
                foreach (DashBoardExControl.DashboardEntry entry in dashboardEntries)
                {
                    if (entry.control != null)
                    {
                        entry.control.PaletteUpdating();
                    }
                }
            }
        }

        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return ppb;
        }

        /// <summary>
        /// Keeps the property panel's title in step with every edit to the board title.
        /// </summary>
        private void dashBoardTitle_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ppb.UpdateTitle(dashBoardTitle.Text);
        }
    }
}
