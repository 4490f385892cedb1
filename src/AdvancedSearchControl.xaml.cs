/*
 * Runs a metadata search against the active project and shows the results in the gAudit grid. It
 * also carries a second path that turns audit responses into per-field rows. DoSearch takes the
 * checkbox states and the comma-separated terms, sends a "Search" command, and binds the returned
 * DataTableModel to gAudit. That model becomes currentModel, which the context menu, row dragging,
 * the row counter and segment collection all read. Saved searches go through the same command with
 * saveAs and are listed and deleted with ListSearches and DeleteSearch. ProcessAudit fills
 * auditInfo and foundTables, which GetAuditInfo and GetDataModel expose. The Report constructor
 * restores a search on the first Loaded event, and GetAsReport writes the same keys back out.
 */
using BCommon;
using ClosedXML.Excel;
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MaterialDesignThemes.Wpf;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AdvancedSearchControl.xaml
    /// </summary>
    public partial class AdvancedSearchControl : UserControl, IFormControl,
		IEmbeddedDisplayControl, ISupportsExcelWorksheet, IProducesDataModelReturningAPICall,
		IDataTableModelProvider,ICanSerializeReport

	{
        /// <summary>
        /// The hosting window or tab, set through the IFCSetOwner overloads. Title reads and writes
        /// go to the window when one is set, otherwise to the tab.
        /// </summary>
        Window ownerWindow;
        TabItemTool ownerTab = null;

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
        public void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }
        public void IFCWindowClosing()
        {
        }
        /// <summary>
        /// If both hosts were set the window wins. If neither was set the title is dropped without
        /// error.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

	
		public string IFCGetDescription()
        {
            return "no description";
        }

        

        /// <summary>
        /// Reads the title from the same host IFCSetTitle writes to, and falls back to "Advanced
        /// Search" when no host has been set.
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return "Advanced Search";
        }
        public string IFCGetDatasetAsText()
        {
            return "";
        }


        public void IFCMouseMove(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// When the grid shows exactly as many items as auditInfo holds, the stored list itself is
        /// returned, so the caller shares it with the control. Otherwise a new list is built from
        /// gAudit.Items, which reflects the grid's current filtering. For example, 40 audit rows
        /// with a filter that leaves 12 visible returns a 12-entry list. Items that are not
        /// AuditInfo enter that list as null through the as cast.
        /// </summary>
        public List<AuditInfo> GetAuditInfo()
        {
            if (auditInfo != null)
            {
                if (auditInfo.Count == gAudit.Items.Count)
                {
                    return auditInfo;
                }
                List<AuditInfo> visible = new List<AuditInfo>();
                foreach (object c in gAudit.Items)
                {
                    visible.Add(c as AuditInfo);
                }
                return visible;
            }
            return null;
        }

        public bool bIncTables = true;

        public bool bIncJoins = true;

		/// <summary>
		/// Matches any run of whitespace. ReplaceWhitespace uses it to build DataTable column
		/// names, so "Avg  Width" becomes "AvgWidth".
		/// </summary>
		private static readonly Regex sWhitespace = new Regex(@"\s+");

        private CustomProfileSorter customSorterTables = new CustomProfileSorter();
        /// <summary>
        /// Per-field audit rows rebuilt by ProcessAudit and read by GetAuditInfo and GetDataModel.
        /// ProcessAudit clears it first, so rows never accumulate across calls.
        /// </summary>
        List<AuditInfo> auditInfo = new List<AuditInfo>();
        /// <summary>
        /// Created with this class's name in both constructors and handed out by
        /// IFormControl.GetPropertyPanel.
        /// </summary>
        private PropPanelBase ppb = new PropPanelBase();
        /// <summary>
        /// Per-table record counts taken from an audit response. ProcessAudit uses them as the
        /// denominators for the discrete and null percentages.
        /// </summary>
        FoundTables foundTables = new FoundTables();
        


        /// <summary>
        /// Overwritten by both FillGridFromHDPair variants with the last pair's headers and its
        /// flat row-major cell data.
        /// </summary>
        public List<string> headers;
        public List<string> data;
        public List<string> keys;
        public List<string> values;
        public long rows;

        public bool isAdminSystem;

        /// <summary>
        /// One table name per filled row, taken from the text before the first '.' of column 0. It
        /// is rebuilt only when populateField is true.
        /// </summary>
        private List<string> tables = new List<string>();
        /// <summary>
        /// Placement values kept for the embedding interfaces. The spans start at 1 and the others
        /// start at 0.
        /// </summary>
        private int externalGridColumn;
        private int externalGridRow;
        private bool unconnected;
        int externalGridColumnSpan = 1;
        int externalGridRowSpan = 1;
        GridLength orgRightHandLength = new GridLength(-1);
        /// <summary>
        /// Filled together and in the same order by GetSearches. The names feed the pickers, and
        /// the SearchItem objects supply the settings restored by OpenSearch.
        /// </summary>
        private List<string> SavedSearchNames;
        List<SearchItem> SavedSearches;
        /// <summary>
        /// Set only by the Report constructor and applied once, by AdvancedSearchControl_Loaded1.
        /// </summary>
        private Report initialReport;
        private DataTable statsdt = null;
        private int indexInParent;
        private object ownerContainer;
        public RField lastRightClickField;
        /// <summary>
        /// The last search result that had at least one row and one column. It stays null until
        /// such a result arrives. The context menu, dragging, UpdateCount, AddSelectedSegments and
        /// the model provider all depend on it.
        /// </summary>
        private DataTableModel currentModel;
        private Style RotatedHeaderCell;
        private bool tried;
        /// <summary>
        /// Name of the last opened or saved search, used to prefill the save dialog.
        /// </summary>
        private string currentName;
        /// <summary>
        /// Metadata column names picked in SelectMetaData. When non-null they are sent as
        /// metaDataColumns on normal searches and written into serialized reports.
        /// </summary>
        private List<object> selectedMeataData;

        /// <summary>
        /// Columns are trimmed before any handler is attached. This constructor hooks the plain
        /// Loaded handler, so the search panel is styled on every load.
        /// </summary>
        public AdvancedSearchControl()
        {
            InitializeComponent();
            UISystem.Style(this);
            AdjustColumns();
            ppb.Create(GetType().Name);
            SavedSearches = new List<SearchItem>();
            SavedSearchNames = new List<string>();
            gAudit.PreviewMouseRightButtonDown += gAudit_PreviewMouseRightButtonDown;
            gAudit.PreviewMouseMove += gAudit_MouseMove;
            gAudit.AutoGeneratingColumn += gAudit_AutoGeneratingColumn;
            gAudit.SelectionChanged += gAudit_SelectionChanged;
            gAudit.SearchPanelVisibilityChanged += dtgScriptRad_SearchPanelVisibilityChanged;
            gAudit.Searched += DtgScriptRad_Searched;
            this.Loaded += AdvancedSearchControl_Loaded;
            this.PreviewKeyDown += AdvancedSearchControl_PreviewKeyDown;
        }
    

 

        /// <summary>
        /// Shows the search panel, then waits 200 ms on a worker thread so the UI thread stays
        /// free. It returns to the dispatcher because WPF elements can only be touched on their own
        /// thread. Any exception while styling is swallowed, so a failure never interrupts loading.
        /// </summary>
        private void AdvancedSearchControl_Loaded(object sender, RoutedEventArgs e)
        {
            gAudit.ShowSearchPanel = true;
            Task.Factory.StartNew((Action)(() =>
            {
                Thread.Sleep(200);
                base.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // ChildrenOfType walks the visual tree. If the panel is not built yet this
                        // gives null and nothing is styled.
                        var searchPanel = gAudit.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
                        if (searchPanel != null)
                        {
                            searchPanel.Background = new SolidColorBrush(Colors.LightGray);
                            searchPanel.Foreground = new SolidColorBrush(Colors.Black);
                            var textBox = searchPanel.ChildrenOfType<TextBox>().FirstOrDefault();
                            if (textBox != null)
                            {
                                // Widens the search box to at least 1000 device-independent pixels
                                // and hands it to FocusOn. FocusOn adds its own delay before
                                // taking focus.
                                textBox.MinWidth = 1000;
                                FocusOn(textBox);
                            }
                        }
                    }
                    catch { }
                }));
            }));
        }

     
        /// <summary>
        /// Acts only when the search text has just been cleared and a row is still selected. It
        /// records the scroll viewer's vertical offset, calls ScrollIntoView for the selection,
        /// then sets the offset back to the recorded value. Without a scroll viewer it only calls
        /// ScrollIntoView.
        /// </summary>
        private void DtgScriptRad_Searched(object sender, GridViewSearchedEventArgs e)
        {
            if (e.SearchText == "" && gAudit.SelectedItem != null)
            {
                var gridViewScrollViewer = gAudit.FindChildByType<GridViewScrollViewer>();
                if (gridViewScrollViewer != null)
                {
                    double verticalOffset = gridViewScrollViewer.ContentVerticalOffset;
                    gAudit.ScrollIntoView(gAudit.SelectedItem);
                    gridViewScrollViewer.ScrollToVerticalOffset(verticalOffset);
                }
                else
                {
                    gAudit.ScrollIntoView(gAudit.SelectedItem);
                }
            }
        }
        /// <summary>
        /// Hiding the panel runs Telerik's ClearSearchValue command against it, so hidden search
        /// text stops filtering rows. Showing the panel applies the same styling and focus as the
        /// Loaded handler. Controls_Click and ClearFilters toggle visibility off and on so that
        /// both branches run.
        /// </summary>
        private void dtgScriptRad_SearchPanelVisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            if (e.NewVisibility == Visibility.Collapsed)
            {
                var command = Telerik.Windows.Controls.GridView.SearchPanel.GridViewSearchPanelCommands.ClearSearchValue as RoutedUICommand;
                var searchPanel = gAudit.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
                if (searchPanel != null)
                {
                    command.Execute(null, searchPanel);
                }
            }
            else
            {
                var searchPanel = gAudit.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
                if (searchPanel != null)
                {
                    searchPanel.Background = new SolidColorBrush(Colors.LightGray);
                    searchPanel.Foreground = new SolidColorBrush(Colors.Black);
                    var textBox = searchPanel.ChildrenOfType<TextBox>().FirstOrDefault();
                    if (textBox != null)
                    {
                        textBox.MinWidth = 1000;
                        FocusOn(textBox);
                    }
                }
            }
        }
        /// <summary>
        /// Null boxes are ignored. After a 200 ms wait off the UI thread, the box is focused on the
        /// dispatcher and the caret goes to the end of the text. For example, with "abc" the caret
        /// index becomes 3. Errors are swallowed.
        /// </summary>
        private void FocusOn(TextBox z)
        {
            if (z != null)
            {
                Task.Factory.StartNew((Action)(() =>
                {
                    Thread.Sleep(200);
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            z.Focus();
                            z.CaretIndex = z.Text.Length;
                        }
                        catch
                        {
                        }
                    }));
                }));
            }
        }

        /// <summary>
        /// Used when a saved report is opened. The report is kept in initialReport and applied by
        /// the one-shot Loaded handler below.
        /// </summary>
        public AdvancedSearchControl(Report _report)
        {
            InitializeComponent();
            UISystem.Style(this);
            AdjustColumns();
            // Registering with handledEventsToo true lets gAudit_MouseMove receive MouseMove even
            // after the grid marks the event handled. This is in addition to the PreviewMouseMove
            // hookup further down.
            gAudit.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(this.gAudit_MouseMove), true);
            initialReport = _report;
            ppb.Create(GetType().Name);
            SavedSearches = new List<SearchItem>();
            SavedSearchNames = new List<string>();
            gAudit.PreviewMouseRightButtonDown += gAudit_PreviewMouseRightButtonDown;
            gAudit.PreviewMouseMove += gAudit_MouseMove;
            gAudit.AutoGeneratingColumn += gAudit_AutoGeneratingColumn;
            gAudit.SelectionChanged += gAudit_SelectionChanged;
            gAudit.SearchPanelVisibilityChanged += dtgScriptRad_SearchPanelVisibilityChanged;
            gAudit.Searched += DtgScriptRad_Searched;
            this.PreviewKeyDown += AdvancedSearchControl_PreviewKeyDown;
            this.Loaded += AdvancedSearchControl_Loaded1;
        }

        /// <summary>
        /// Does the normal Loaded work, then unsubscribes itself, because WPF can raise Loaded
        /// again when the element is re-attached. Only this handler was attached in this
        /// constructor, so later Loaded events do nothing. The report definition is read with the
        /// same keys GetAsReport writes, including the capital D in "searchMetaData".
        /// </summary>
        private void AdvancedSearchControl_Loaded1(object sender, RoutedEventArgs e)
        {
            AdvancedSearchControl_Loaded(sender, e);
            Loaded -= AdvancedSearchControl_Loaded1;
            if (initialReport != null)
            {
                try
                {
                    BsonDocument def = initialReport.def;
                    SearchItem s = new SearchItem
                    {
                        name = BMongoTools.GetString(def, "name"),
                        searchDiscrete = BMongoTools.GetBooleanOrFalse(def, "searchDiscrete"),
                        searchNames = BMongoTools.GetBooleanOrFalse(def, "searchNames"),
                        searchMetadata = BMongoTools.GetBooleanOrFalse(def, "searchMetaData"),
                        allIsUniverse = BMongoTools.GetBooleanOrFalse(def, "allIsUniverse"),
                        searchDescriptions = BMongoTools.GetBooleanOrFalse(def, "searchDescriptions"),
                        all = BMongoTools.BsonAnyArrayToStringList(def, "all"),
                        any = BMongoTools.BsonAnyArrayToStringList(def, "any")
                    };
                    cbDiscrete.IsChecked = s.searchDiscrete;
                    cbNames.IsChecked = s.searchNames;
                    cbUniverse.IsChecked = s.allIsUniverse;
                    cbMetaData.IsChecked = s.searchMetadata;
                    cbDescriptions.IsChecked = s.searchDescriptions;
                    cbUniverse.IsChecked = s.allIsUniverse;
                    // Lists are joined with commas so GetSearchString can split them back. For
                    // example, ["a","b"] becomes "a,b", and a null list becomes an empty box.
                    txtSearchAll.Text = string.Join(",", s.all ?? new List<string>());
                    txtSearchText.Text = string.Join(",", s.any ?? new List<string>());
                    // An empty save name makes DoSearch run a normal asynchronous search that
                    // fills the grid.
                    DoSearch("");
                }
                catch { }
            }
        }

        /// <summary>
        /// When Login.SCALE equals 1, removes five columns by header text. This acts on the columns
        /// already present at construction time.
        /// </summary>
        private void AdjustColumns()
        {
            if (Login.SCALE == 1)
            {
                RemoveColumnWithHeader(gAudit, "DataType");
                RemoveColumnWithHeader(gAudit, "Size");
                RemoveColumnWithHeader(gAudit, "FieldType");
                RemoveColumnWithHeader(gAudit, "Min");
                RemoveColumnWithHeader(gAudit, "Max");
            }
        }

        /// <summary>
        /// Compares each column's header text with v and removes the first match. The return right
        /// after Remove matters because continuing a foreach over a modified collection throws. A
        /// column with a null header throws inside the loop, and the catch ends the search.
        /// </summary>
        private void RemoveColumnWithHeader(RadGridView grid, string v)
        {
            try
            {

                if (grid != null && grid.Columns != null)
                {
                    foreach (Telerik.Windows.Controls.GridViewColumn cw in grid.Columns)
                    {
                        if (cw.Header.ToString() == v)
                        {
                            grid.Columns.Remove(cw);
                            return;
                        }
                    }
                }
            }
            catch { }
        }

       
		/// <summary>
		/// Dispatches on the clicked Label's Tag. Tags that match no case are ignored.
		/// </summary>
		private void ControlCallback(object sender, MouseButtonEventArgs evt)
        {
			if (sender is System.Windows.Controls.Label l && l.Tag != null)
			{
				switch (l.Tag.ToString())
				{
					case "Help":
						UISystem.OpenInlineHelp(GetType().Name);
						break;


					case "ExportToTable":
					case "AsTable":

						ExportToTable();
						break;


					case "CopyToClipboard":
						CopyDataToClipboard();
						break;

					case "Grouping":
						// Column grouping and the group panel are flipped together so they stay in
						// step.
						gAudit.CanUserGroupColumns = !gAudit.CanUserGroupColumns;
						gAudit.ShowGroupPanel = !gAudit.ShowGroupPanel;
						break;


					case "SpreadSheet":


						// The wait cursor is cleared inside the dispatched callback after the
						// try/catch. It is reset whether or not opening the spreadsheet throws.
						Mouse.OverrideCursor = Cursors.Wait;
						Task.Factory.StartNew((Action)(() =>
						{
							Thread.Sleep(500);
							Dispatcher.BeginInvoke((Action)(() =>
							{
								try
								{
									
									var z = new DJSpreadsheet();
									MainWindow.OpenWindowOrTab("Audit", z, unconnected);
								}

								catch
								{

								}
								Mouse.OverrideCursor = null;
							}));
						}));
						break;
				}

			}
		}

		/// <summary>
		/// Exports gAudit with column headers into memory and places the bytes on the clipboard as
		/// UTF-8 text. Holding Left Shift at the moment of the call selects HTML; otherwise the
		/// export is CSV. Any failure leaves the clipboard unchanged and shows nothing.
		/// </summary>
		public void CopyDataToClipboard()
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				gAudit.Export(ms,
					new GridViewExportOptions()
					{

						ShowColumnHeaders = true,
						Format = Keyboard.IsKeyDown(Key.LeftShift) ? ExportFormat.Html : ExportFormat.Csv
					});
				Clipboard.SetDataObject(Encoding.UTF8.GetString(ms.ToArray()));
			}
			catch
			{

			}
		}
		private void FormClosing(object sender, CancelEventArgs e)
        {

        }
        /// <summary>
        /// Returns the live instance rather than a copy. A later ProcessAudit empties and refills
        /// what the caller holds.
        /// </summary>
        internal FoundTables GetTableInfo()
        {
            return foundTables;
        }




        /// <summary>
        /// Rebuilds auditInfo and foundTables from an audit response with two flat, row-major
        /// parts. Cell (i, j) sits at data[i * columns + j]. Any parse error ends the whole loop
        /// through the outer catch. Rows added before the error stay in auditInfo, and the grid is
        /// still rebound and shown.
        /// </summary>
        private void ProcessAudit(AGetDetailsEx call)
        {
            auditInfo.Clear();
            foundTables.Clear();
			
			try
			{
				var p = call.tablePart;
				for (int i = 0; i < p.rows; i++)
				{
					// Table columns are used by position: 0 name, 1 field count, 2 record count, 4
					// package, 5 home; column 3 is not read. For example, with 6 columns, row 2
					// starts at index 12 and its record count is data[14].
					foundTables.Add(p.data[i * p.columns], int.Parse(p.data[i * p.columns + 1]), long.Parse(p.data[i * p.columns + 2]),p.data[i * p.columns + 4], p.data[i * p.columns + 5]);
				}

				var q = call.fieldPart;
				var qh = q.headers;
				for (int i = 0; i < q.rows; i++)
				{
					AuditInfo audit = new();
					for(int j=0;j<q.columns;j++)
                    {
						string h = qh[j];
						string d = q.data[i * q.columns + j];
						switch (h)
						{
							case "name":

								// Splits "table.field" at the dots, so "cust.age" gives Table
								// "cust" and Field "age". A name with no dot throws at index 1 and
								// stops processing.
								audit.Table = d.Split('.')[0];
								audit.Field = d.Split('.')[1];


								break;
							case "discrete":
								audit.Discrete = long.Parse(d);
								break;
							case "nulls":

								audit.Nulls = long.Parse(d);
								break;
							case "enhanced":

								audit.Enhanced = d;
								break;

							case "dtype":
								audit.DataType = d;
								break;
							case "size":
								audit.Size = d;
								break;

							case "ftype":
								audit.FieldType = d;
								break;
							case "avgWidth":
								audit.AvgWidth = double.Parse(d);
								break;
							case "description":
								audit.Description = d;
								break;
							case "maxWidth":
								audit.MaxWidth = int.Parse(d);
								break;
							case "sorted":
								audit.Sorted = d;
								break;
							case "min":
								audit.Min = d;
								break;
							case "max":
								audit.Max = d;
								break;

							case "width":
								audit.Width = int.Parse(d);
								break;
							case "method":
								audit.Method = d;
								break;
						}
					}
					// Builds the lookup key for the readable type. CONTINUOUS fields leave out the
					// size but keep the trailing separator, giving "CONTINUOUS|dtype|". All others
					// give "ftype|dtype|size".
					string definition = "";
					if (audit.FieldType == "CONTINUOUS")
					{
						definition = audit.FieldType + "|" + audit.DataType + "|";

					}
					else
					{
						definition = audit.FieldType + "|" + audit.DataType + "|" + audit.Size;
					}
					audit.Type = SystemMetadata.fieldDataFormats.GetDefinitionDescriptionFromDefinition(definition);

                    // Applied only when the response says the counts are not adjusted yet. The
                    // value -1 is passed through untouched. Otherwise one is subtracted when the
                    // field has nulls and two when it has none. For example, 10 with 3 nulls
                    // becomes 9, and 10 with 0 nulls becomes 8.
                    if (!call.discreteAdjusted)
					{
                        if (audit.Discrete != -1)
                        {
                            if (audit.Nulls > 0)
                                audit.Discrete -= 1;
                            else
                                audit.Discrete -= 2;

                        }
					}
					// Percentages are taken against the table's record count and stay 0 when the
					// table is not in foundTables. For example, Discrete 25 of 1000 records gives
					// 2.5, and 50 nulls gives 5.0. A count of 0 records with a positive numerator
					// gives Infinity, because this is double division.
					long recs = foundTables.Recs( audit.Table);
					audit.PercentDiscrete = 0;
					audit.NullsPercent = 0;
					if (recs != -1)
					{
						if (audit.Discrete > 0)
						{
							audit.PercentDiscrete = audit.Discrete * 100.0 / recs;
						}
						if (audit.Nulls > 0)
						{
							audit.NullsPercent = audit.Nulls * 100.0 / recs;
						}

					}

					auditInfo.Add(audit);
                }
			}
			catch
			{

			}
			gAudit.Rebind();
            gAudit.Visibility = Visibility.Visible;



        }

		/// <summary>
		/// Builds an all-string DataTable from a header/data pair and stores the pair in headers
		/// and data. Cells that parse as double are reformatted through BaseTargetSet.nformat. The
		/// same row array is reused for every row, which works because DataRowCollection.Add copies
		/// the values into a new row. When a WPF DataGrid is given, it is bound to a view of the
		/// table.
		/// </summary>
		private DataTable FillGridFromHDPair(AGetDetailsEx.HDPair pairInfo, System.Windows.Controls.DataGrid grid, bool populateField)
		{
			DataTable dt = new DataTable();
			this.headers = pairInfo.headers;
			this.data = pairInfo.data;
			int columns = pairInfo.columns;

			int rows = pairInfo.rows;
			for (int j = 0; j < columns; j++)
				dt.Columns.Add(this.headers[j]);

			// The table list is cleared and refilled only when populateField is set, so it always
			// matches the rows of this call.
			if (populateField)
			{
				this.tables.Clear();
			}

			var row = new object[columns];

			for (int i = 0; i < rows; i++)
			{
				for (int j = 0; j < columns; j++)
				{

					if (double.TryParse(this.data[i * columns + j], out _))
					{
						row[j] = BaseTargetSet.nformat(this.data[i * columns + j]);
					}
					else
					{
						row[j] = this.data[i * columns + j];
					}
				}
				dt.Rows.Add(row);
				if (populateField)
				{
					tables.Add(row[0].ToString().Split('.')[0]);
				}
			}

			if (grid != null)
			{
				grid.ItemsSource = new ListCollectionView(dt.DefaultView);
			}
			return dt;
		}

		/// <summary>
		/// Makes two passes so the column types are known before any row is added. A column becomes
		/// double unless some cell that is not SystemMetadata.STDNULL fails to parse. For example,
		/// {"1", STDNULL, "2"} stays numeric, while {"1", "x"} stays string. Any exception makes
		/// the method return null.
		/// </summary>
		private DataTable FillGridFromHDPairExcel(AGetDetailsEx.HDPair pairInfo, bool populateField)
		{
			try
			{
				DataTable dt = new();
				this.headers = pairInfo.headers;
				this.data = pairInfo.data;
				int columns = pairInfo.columns;

				int rows = pairInfo.rows;
				for (int j = 0; j < columns; j++)
					dt.Columns.Add(ReplaceWhitespace(this.headers[j], ""));

				if (populateField)
				{
					this.tables.Clear();
				}

				var isString = new bool[columns];
				for (int i = 0; i < rows; i++)
				{
					for (int j = 0; j < columns; j++)
					{
						if (this.data[i * columns + j] != SystemMetadata.STDNULL && !double.TryParse(this.data[i * columns + j], out _))
						{
							isString[j] = true;
						}
					}
				}
				for (int j = 0; j < columns; j++)
				{
					if (!isString[j])
					{
						dt.Columns[j].DataType = typeof(double);

					}
				}
				var row = new object[columns];

				for (int i = 0; i < rows; i++)
				{
					for (int j = 0; j < columns; j++)
					{
						// STDNULL cells become null in every column. Numeric columns hold parsed
						// doubles, and string columns keep the raw text of cells that fail to
						// parse.
						if (this.data[i * columns + j] == SystemMetadata.STDNULL)
						{
							row[j] = null;
						}
						else
						{
							if (double.TryParse(this.data[i * columns + j], out double x))
							{
								row[j] = x;
							}
							else if (isString[j])
                            {
								row[j] = this.data[i * columns + j];
							}
                            else
                            {
								row[j] = null;
							}
						}


					}
					dt.Rows.Add(row);
					if (populateField)
					{
						tables.Add(row[0].ToString().Split('.')[0]);
					}
				}

				return dt;
			}
			catch
			{

			}
			return null;
		}

		public static string ReplaceWhitespace(string input, string replacement)
		{
			return sWhitespace.Replace(input, replacement);
		}
		/// <summary>
		/// Asks for a table name, prefilling "audit" only when a database is open and has no table
		/// by that name. Cancelling the dialog ends here. NameDialog reports its result through
		/// static members, which are read right after ShowDialog returns.
		/// </summary>
		private void ExportToTable()
        {
			
			NameDialog z = new NameDialog(false);
			z.Title = "Table Name";
			z.lblName.Content = "Name:";
			if (UIStructure.database != null)
			{
				if (UIStructure.database.FindTable("audit") == null)
				{
					z.SetText("audit");
				}
			}


			z.Owner = MainWindow.main;
			z.ShowDialog();
			if (NameDialog.cancelled)
				return;
			
			try
			{
				var name = NameDialog.fileName.Trim();
				// The trimmed name goes into an "Audit" command for the active project, and the
				// busy state is set before the asynchronous call starts.
				ARaw call = new(new BsonDocument { { "method", "Audit" }, { "tableName", name }, { "project", UISystem.activeproject } });
				BTools.BusyThenWaitForRendered();
				call.ExecuteOnThread((_call) =>
				{
                    
                    // The busy state is cleared first on every completion. The tree refresh and
                    // the dashboard only follow a successful call.
                    BTools.WaitForRenderedThenDone();
                    if (((ARaw)_call).Succeeded())
						{
							MainWindow.RefreshTreeAndSets();

                        BTools.WaitForRendered();

                        BsonDocument audit = BTools.FindPrefab("DataAuditDashboard");
                        if (audit != (BsonDocument)null)
                        {
                            try
                            {
                                // Replaces every "%AUDIT%" in the prefab's text with the new table
                                // name before parsing it back into a report. Errors opening it are
                                // swallowed.
                                Report.OpenReportInWindowOrTable(new Report(BMongoTools.Serialize(audit.ToString().Replace("%AUDIT%", name))), null, null);
                            }
                            catch
                            {

                            }
                        }
                    }
				});
			}
			catch
			{

			}
           
        }

        /// <summary>
        /// Sets built-in number format id 3 on the column's cells; a null worksheet is ignored.
        /// Column numbers in ClosedXML start at 1.
        /// </summary>
        public static void SetColumnAsIntegerFormat(IXLWorksheet ws, int v)
        {
            if (ws != null)
            {
                foreach (var c in ws.Column(v).Cells())
                {
                    c.Style.NumberFormat.SetNumberFormatId(3);
                }
            }
        }
        /// <summary>
        /// Same as the integer helper but with built-in number format id 4.
        /// </summary>
        public static void SetColumnAsDecimalFormat(IXLWorksheet ws, int v)
        {
            if (ws != null)
            {
                foreach (var c in ws.Column(v).Cells())
                {
                    c.Style.NumberFormat.SetNumberFormatId(4);
                }
            }
        }
        bool IFormControl.AnswersWhatsThis()
        {
            return false;
        }

        string IFormControl.WhatsThis()
        {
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
        /// Fills grdGrid with one Property/Value row per gAudit column, pairing each column header
        /// with the row value at the same index. This relies on the grid columns being in the same
        /// order as the row's ItemArray. A selection that is not a DataRowView leaves only the two
        /// header columns. An index error is caught, and grdGrid then keeps its old source.
        /// </summary>
        private void gAudit_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            try
            {
                // This local table shadows the statsdt field, so the field is not changed here.
                DataTable statsdt = new DataTable();
                statsdt.Columns.Add("Property");
                statsdt.Columns.Add("Value");
                if (gAudit.SelectedItem is DataRowView)
                {
                    object[] vals = (gAudit.SelectedItem as DataRowView).Row.ItemArray;


                    for (int i = 0; i < gAudit.Columns.Count; i++)
                    {
                        statsdt.Rows.Add(new object[] { gAudit.Columns[i].Header.ToString(), vals[i] });
                    }
                }
                grdGrid.ItemsSource = statsdt.DefaultView;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Wraps the serialized auditInfo rows in a BsonArray under "auditInfo" in the model's
        /// associated data. The model's own rows and columns are left as newly constructed.
        /// </summary>
        public DataTableModel GetDataModel()
        {
            DataTableModel m = new();
            BsonDocument assoc = new();
			if (auditInfo != null)
			{
                BsonArray s = new BsonArray();
                foreach (var i in auditInfo)
				{
					s.Add(i.Serialize());
				}
				assoc["auditInfo"] = s;

			}
			m.associatedData = assoc;
            return m;
        }

        /// <summary>
        /// Produces a report whose type string is "MelvaVex.DataAuditControl", with an empty
        /// definition and the current user.
        /// </summary>
        internal BsonDocument SerializeAsReport(int v1, string nm, string dsc)
        {
            Report r = new Report(nm, dsc)
            {
                type = "MelvaVex.DataAuditControl",
                def = new BsonDocument(),
                user = Login.GetUserName()
            };
            return r.Serialize();
        }

        /// <summary>
        /// Plain backing-field storage for the four placement values; nothing here validates them.
        /// </summary>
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

        UserControl IEmbeddedDisplayControl.AsUserControl
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// The embedded title is fixed and independent of the host title used by IFCGetTitle.
        /// </summary>
        string IEmbeddedDisplayControl.GetTitle()
        {
            return "Data audit";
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

        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
        }

        void IEmbeddedDisplayControl.MakeTitleReadOnly(bool doit)
        {
        }

        /// <summary>
        /// Returns the audit-based model from GetDataModel.
        /// IDataTableModelProvider.GetDataTableModel instead returns currentModel from the last
        /// search.
        /// </summary>
        DataTableModel IEmbeddedDisplayControl.GetModel()
        {

            return GetDataModel();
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

		BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
		{
			return new BsonDocument();
		}

		void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument report)
        {
          
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {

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
        /// Gets or creates the worksheet at idx and fits its column widths to the cells already in
        /// it.
        /// </summary>
        void ISupportsExcelWorksheet.CreateAsWorkSheet(XLWorkbook wb, int idx, string fname, int startRow)
        {
            bool isNew = false;
            BTools.GetOrMakeWorksheet(wb, idx, fname, ref isNew).Columns().AdjustToContents();

        }


        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {
        }

		void IEmbeddedDisplayControl.RemoveUnusedControls()
		{
			
		}

		string IEmbeddedDisplayControl.ReturnAndHideTitlet()
		{
			return "";
		}

        void IEmbeddedDisplayControl.DisableGridSort()
        {
           
        }
        void IEmbeddedDisplayControl.PaletteUpdating()
        {
          
        }
        void IFormControl.PaletteUpdating()
        {

        }

        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return ppb;
        }

		void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling)
		{
		}
		/// <summary>
		/// Storage for the position the embedding container assigns.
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
        
        void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
        {
            ownerContainer = owner;
        }



        /// <summary>
        /// One row per audited field, bound to the grid. The header names removed in AdjustColumns
        /// ("DataType", "Size", "FieldType", "Min", "Max") match property names here.
        /// </summary>
        public class AuditInfo
        {

            public string Table { get; set; }
            public string Field { get; set; }
            public long Discrete { get; set; }
            public double PercentDiscrete { get; set; }
			public long Nulls { get; set; }
            public double NullsPercent { get; set; }
            public string Enhanced { get; set; }
            public string Type { get; set; }
            public string DataType { get; set; }
            public string Size { get; set; }
            public string FieldType { get; set; }
            public string Sorted { get; set; }
            public string Min { get; set; }
            public string Max { get; set; }
            public int Width { get; set; }
            public string Description { get; set; }
            public double AvgWidth { get; set; }
            public int MaxWidth { get; set; }
            public string Method { get; set; }

			/// <summary>
			/// Reverses the split done in ProcessAudit, so Table "cust" with Field "age" gives
			/// "cust.age".
			/// </summary>
			internal string GetExtendedName()
			{
                return Table + "." + Field;
			}

            /// <summary>
            /// Writes each property under a key equal to its name. These are the documents
            /// GetDataModel stores under "auditInfo".
            /// </summary>
            internal BsonDocument Serialize()
			{
                BsonDocument results = new BsonDocument();
                results["Table"] = Table;
                results["Field"] = Field;
                results["Discrete"] = Discrete;
                results["PercentDiscrete"] = PercentDiscrete;
                results["Nulls"] = Nulls;
                results["NullsPercent"] = NullsPercent;
                results["Enhanced"] = Enhanced;
                results["Type"] = Type;
                results["DataType"] = DataType;
                results["Size"] = Size;
                results["FieldType"] = FieldType;
                results["Min"] = Min;
                results["Max"] = Max;
                results["Width"] = Width;
                results["AvgWidth"] = AvgWidth;
                results["Description"] = Description;
                results["MaxWidth"] = MaxWidth;
                results["Method"] = Method;
                return results;
			}

            /// <summary>
            /// Reads the same keys Serialize writes, passing each property's current value as the
            /// default. AvgWidth instead uses -1 as its default. An exception stops the remaining
            /// assignments, and values already set stay changed.
            /// </summary>
            internal void Deserialize(BsonDocument doc)
			{
                try
				{
                    Table = BMongoTools.GetOrDefault(Table, doc, "Table");
                    Field = BMongoTools.GetOrDefault(Field, doc, "Field");
                    Discrete = BMongoTools.GetOrDefault(Discrete, doc, "Discrete");
                    PercentDiscrete = BMongoTools.GetOrDefault(PercentDiscrete, doc, "PercentDiscrete");
                    Nulls = BMongoTools.GetOrDefault(Nulls, doc, "Nulls");
                    NullsPercent = BMongoTools.GetOrDefault(NullsPercent, doc, "NullsPercent");
                    Enhanced = BMongoTools.GetOrDefault(Enhanced, doc, "Enhanced");
                    Type = BMongoTools.GetOrDefault(Type, doc, "Type");
                    DataType = BMongoTools.GetOrDefault(DataType, doc, "DataType");
                    Size = BMongoTools.GetOrDefault(Size, doc, "Size");
                    FieldType = BMongoTools.GetOrDefault(FieldType, doc, "FieldType");
                    Min = BMongoTools.GetOrDefault(Min, doc, "Min");
                    Max = BMongoTools.GetOrDefault(Max, doc, "Max");
                    Width = BMongoTools.GetOrDefault(Width, doc, "Width");
                    MaxWidth = BMongoTools.GetOrDefault(MaxWidth, doc, "MaxWidth");
                    AvgWidth = BMongoTools.GetDoubleOrDefault(doc, "AvgWidth", -1 );
                    Method = BMongoTools.GetOrDefault(Method, doc, "Method");
                    Description = BMongoTools.GetOrDefault(Description, doc, "Description");
				}
				catch
				{

				}
			}

		}

        /// <summary>
        /// Stores tables as five parallel lists, where index i in each list belongs to the same
        /// table. Add and Clear must touch all the lists to keep them aligned. The index accessors
        /// throw outside 0 to Size()-1.
        /// </summary>
        public class FoundTables
        {
            public void Add(string n, int f, long r, string p, string h)
            {
                name.Add(n);
                records.Add(r);
                fields.Add(f);
                package.Add(p);
                home.Add(h);
            }
            /// <summary>
            /// Finds the first table whose name matches exactly and returns its record count, or -1
            /// when none matches. ProcessAudit treats -1 as meaning no percentages.
            /// </summary>
            public long Recs(string n)
            {
                int rc = name.IndexOf(n);
                if (rc != -1)
                {
                    return records[rc];
                }
                return -1;
            }

            internal void Clear()
            {
                name.Clear();
                records.Clear();
                fields.Clear();
                home.Clear();
                package.Clear();
            }

            internal int Fields(int r)
            {
                return fields[r];
            }

            internal long Records(int r)
            {
                return records[r];
            }

            internal string Table(int r)
            {
                return name[r];
            }

            internal string Home(int r)
            {
                return home[r];
            }

            internal string Package(int r)
            {
                return package[r];
            }

            internal int Size()
            {
                return name.Count;
            }

            private List<string> name = new List<string>();
            private List<int> fields = new List<int>();
            private List<long> records = new List<long>();
            private List<string> package = new List<string>();
            private List<string> home = new List<string>();
        }

        /// <summary>
        /// Moves the selection to the row under the mouse first, so the menu acts on that row. The
        /// menu appears only once a search model exists and a row is selected, and it is rebuilt on
        /// every right-click.
        /// </summary>
        private void gAudit_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            BTools.SetSelectionToMouse(gAudit, sender, e);
            if (currentModel != null && gAudit.SelectedItem != null)
            {
                try
                {
                    ContextMenu cmenu = new();
                    cmenu.Items.Add(MenuHelper.CreateMenu("Navigate To (Ctrl-A)", NavigateTo));
                    cmenu.Items.Add(MenuHelper.CreateMenu("Copy All", CopyAll));
                    cmenu.Items.Add(MenuHelper.CreateMenu("Clear Filters", ClearFilters));
                    Login.Scale(cmenu);
                    cmenu.PlacementTarget = sender as UIElement;
                    cmenu.IsOpen = true;
                }
                catch
                {
                }
            }
        }

        private void CopyAll(object sender, RoutedEventArgs e)
        {
            CopyDataToClipboard();
        }

        private void ProcessRightClick(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Disables the control and shows a wait cursor, then after 100 ms works on the dispatcher.
        /// Both are restored after the two try blocks, so a failure cannot leave the control
        /// disabled.
        /// </summary>
        private void NavigateTo(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;
            Task.Factory.StartNew((Action)(() =>
            {
                Thread.Sleep(100);
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        object d = gAudit.SelectedItem;
                        if (d != null)
                        {
                            try
                            {
                                // Column 0 holds the result type. "fvalue" and "field" rows
                                // navigate to column1.column2, "dataset" rows use column 2, and
                                // "segment" rows pass columns 2 and 3. A selection that is not a
                                // DataRowView throws, and the catch absorbs it.
                                var vals = (d as DataRowView).Row.ItemArray;
                                var t = vals[0].ToString();
                                if (t == "fvalue" || t == "field")
                                {
                                    string tab = vals[1].ToString();
                                    string fie = vals[2].ToString();
                                    MainWindow.NavagetTo(tab + "." + fie);
                                }
                                else if (t == "dataset")
                                {
                                    MainWindow.NavagetToDataset(vals[2].ToString());
                                }
                                else if (t == "segment")
                                {
                                    MainWindow.NavagetToSegment(vals[2].ToString(), vals[3].ToString());
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    catch
                    { }
                    Mouse.OverrideCursor = null;
                    IsEnabled = true;
                }));
            }));
        }

        /// <summary>
        /// A dropped field selects, focuses and scrolls to the first AuditInfo row with the same
        /// table and field name, then stops. When no row matches, the dropped object is checked as
        /// a table. In that case every grid filter is replaced by one Table equals name filter.
        /// </summary>
        private void gAudit_Drop(object sender, DragEventArgs e)
        {
            var uif = GlobalDrag.AsField();
            if (uif != null)
            {
                RField rc = uif.FieldObject;
                if (rc != null)
                {
                    foreach (var d in gAudit.Items)
                    {
                        if (d is AuditInfo)
                        {
                            AuditInfo dd = d as AuditInfo;
                            if (dd.Table == rc.table.name && dd.Field == rc.name)
                            {
                                gAudit.SelectedItem = d;
                                gAudit.Focus();
                                gAudit.ScrollIntoView(gAudit.SelectedItem);
                                return;
                            }
                        }
                    }
                }
            }
            GlobalDrag.DraggedTable? ut = GlobalDrag.AsTable();
            if (ut != null)
            {
                var z = ut.TableObject;
                if (z != null)
                {
                    gAudit.FilterDescriptors.Clear();
                    FilterDescriptor dcnd = new FilterDescriptor("Table", FilterOperator.IsEqualTo, z.name);
                    gAudit.FilterDescriptors.Add(dcnd);
                }
            }

        }

        private void cbWild_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void cbMeta_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void cbMeta_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// "words" reads the any-terms box and "all" reads the all-terms box; any other type gives
        /// an empty list. Terms are split on commas, trimmed, and blanks dropped, so " a, ,b ,,"
        /// becomes ["a","b"].
        /// </summary>
        private  List<string> GetSearchString(string type)
        {
            string? allstr = type switch
            {
                "words" => txtSearchText.Text,
                "all" => txtSearchAll.Text,
                _ => string.Empty,
            };
            if (string.IsNullOrWhiteSpace(allstr))
                return new List<string>();
            return allstr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
        }

        /// <summary>
        /// Has two modes. A non-empty saveName sends the command with saveAs on the calling thread,
        /// returns the server's success flag, and leaves the grid alone. An empty saveName runs the
        /// search on a worker thread and returns true once it has started, so false only means the
        /// command could not be built. An unset checkbox makes .Value throw, which also returns
        /// false.
        /// </summary>
        private bool DoSearch(string saveName)
		{
			lblRowCount.Content = "";
			try
            {
                List<string> anyList = GetSearchString("words");
                List<string> allList = GetSearchString("all");
                bool discrete = cbDiscrete.IsChecked.Value;
                bool descriptions = cbDescriptions.IsChecked.Value;
                bool metadata = cbMetaData.IsChecked.Value;
                bool searchnames = cbNames.IsChecked.Value;
                bool universe = cbUniverse.IsChecked.Value;

                BsonDocument cmd = new BsonDocument { { "method", "Search" }, { "project", UISystem.activeproject }, { "searchDiscrete", discrete }, { "searchNames", searchnames }, { "searchMetaData", metadata }, { "searchDescriptions", descriptions }, { "allIsUniverse", universe } };
                cmd["all"] = BMongoTools.ArrayToBSonArray(allList);
                cmd["any"] = BMongoTools.ArrayToBSonArray(anyList);
                if (saveName != "")
                {
                    cmd["saveAs"] = saveName;
                    ARaw r = new(cmd);
					try
                    {
                        r.Execute();
                    }
                    catch { }
                    return r.success;
                }
                else
                {
                    // Metadata column choices go only with normal searches, not with saves.
                    if (selectedMeataData != null)
                    {
                        cmd["metaDataColumns"] = BMongoTools.ArrayToBSonArray(selectedMeataData);
                    }
                    // Disabled and busy until the dispatched callback runs. That callback restores
                    // both on every path, and the no-match branch restores them itself before its
                    // early return.
                    IsEnabled = false;
                    BTools.BusyThenWaitForRendered();
                    Task.Factory.StartNew((Action)(() =>
                    {
                        ARaw r = new ARaw(cmd);
                        Thread.Sleep(100);
						try
						{
                            r.Execute();
						}
						catch
						{ 
						}
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
							try
							{
                                if (r.Succeeded())
								{
									bool good = false;
									DataTableModel m =null;
									try
									{
										if (r.response != (BsonDocument)null)
										{
											if (r.response.Contains("model"))
											{
												// Only a model with at least one row and one column
												// replaces currentModel. Otherwise the grid shows a
												// single "No Matches" row while currentModel keeps
												// the previous result.
												m = new DataTableModel(r.response["model"].AsBsonDocument, false);
												if (m.rows > 0 && m.columns > 0)
												{
													currentModel = m;
													gAudit.ItemsSource = m.GetDataTable(false).DefaultView;
													good = true;
                                                    UpdateCount();
                                                }
                                                else
                                                {
                                                    IsEnabled = true;
                                                    BTools.WaitForRenderedThenDone();
                                                    try
													{
                                                        DataTable dt = new();
                                                        dt.Columns.Add("Result");
                                                        dt.Rows.Add("No Matches");
                                                        lblRowCount.Content = "0 rows";
                                                        gAudit.ItemsSource = dt.DefaultView;  
                                                    }
                                                    catch
													{
                                                        
                                                    }
                                                    return;
                                                }
											}
										}
									}
									catch
									{
                                    }
                                    // Reached when the call succeeded but no usable model was
                                    // bound, or after a model was bound.
                                    gAudit.Rebind();
                                }
							}
							catch
							{
							}
							IsEnabled = true;
							BTools.WaitForRenderedThenDone();
						}));
                    }));
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
       
		/// <summary>
		/// Clears both grids before searching. The error dialog appears only when DoSearch fails
		/// synchronously; a server-side failure shows nothing.
		/// </summary>
		private void btnSearch_Click(object sender, RoutedEventArgs e)
		{
			gAudit.ItemsSource = null;
			grdGrid.ItemsSource = null;
			if (!DoSearch(""))
			{
				MessageDialog.Show("Search Error");

			}


		}

		private void gAudit_AutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
		{
			if (e.Column.Header.ToString() == "value")
			{
				e.Column.Width = new Telerik.Windows.Controls.GridViewLength(600);
			}
		}

		/// <summary>
		/// Starts a drag only while the left button is held over a result whose model form is
		/// "SearchResult". It climbs the visual tree from the event source until it reaches a grid
		/// cell or a column header. If it reaches the root instead, the pointer was not over a cell
		/// and nothing is dragged. The dragged row is the selected item, not the cell under the
		/// pointer.
		/// </summary>
		private void gAudit_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed && currentModel != null && currentModel.form == "SearchResult")
			{
				DependencyObject dep = (DependencyObject)e.OriginalSource;

				while ((dep != null) &&
					  !(dep is Telerik.Windows.Controls.GridView.GridViewCell) &&
					  !(dep is System.Windows.Controls.Primitives.DataGridColumnHeader))
				{
					dep = VisualTreeHelper.GetParent(dep);
					if (dep is Telerik.Windows.Controls.GridView.GridViewCell)
					{
						break;
					}
				}
				if (dep == null)
				{
					return;
				}
				var d = gAudit.SelectedItem;
				if (d != null)
				{
					try
					{
						var vals = (d as DataRowView).Row.ItemArray;
						var t = vals[0].ToString();
						// "fvalue" and "dataset" rows become a target set with one "or" row
						// matching column1.column2 equal to column 3.
						if (t == "fvalue" || t=="dataset")
						{
							string tab = vals[1].ToString();
							string fie = vals[2].ToString();
							string val = vals[3].ToString();
							TargetSet ts = new TargetSet();
							ts.AddFieldRow("or", FieldEntry.Create(tab + "." + fie), "=", val);
							GlobalDrag.DraggedTargetSet dt = new("", "Search Result", ts.Serialize(),false);
                            GlobalDrag.SetDraggedObject(this, dt);
							
                            BTools.DoDragDrop(this, this, System.Windows.DragDropEffects.Copy);
						}
						else if (t == "field")
						{
							string tab = vals[1].ToString();
							string fie = vals[2].ToString();
                            GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedField(tab, fie));
                            BTools.DoDragDrop(this, this, System.Windows.DragDropEffects.Copy);
						}
						else if (t == "segment")
						{
							// A segment row becomes a target set named after column 3, containing
							// one segment group that holds the id from column 2.
							TargetSet ts = new TargetSet();
							SSegments s = new SSegments();
							s.ids.Add(new List<string>());
							var id = vals[2].ToString();
							var nm = vals[3].ToString();
							ts.setName = nm;
							s.ids[0].Add(id);
							ts.AddSegments("or",s);
                            GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet(ts));
                            BTools.DoDragDrop(this, this, System.Windows.DragDropEffects.Copy);
						}
					}
					catch
					{

					}
				}
			}

		}

		/// <summary>
		/// Opens currentModel in a spreadsheet window centred on the screen.
		/// </summary>
		private void OpenModelAsSheet(object sender, RoutedEventArgs e)
		{
			try
			{
				DJSpreadsheet cntl = new();									
				cntl.SetUnconnectedPossiblyHotModel(currentModel);
				AnyWindow wnd = new AnyWindow(cntl as UserControl);
				MainWindow.Adopt(wnd);
				
				
				wnd.Title = "Search Results";
				
				wnd.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				wnd.Show();
			}
			catch
			{

			}
		}
        #region CustomControls
        /// <summary>
        /// Shared static brushes for the icon hover highlight: light gray on enter, white on leave.
        /// </summary>
        private static readonly SolidColorBrush whiteBrush = new SolidColorBrush(System.Windows.Media.Colors.White);
        private static readonly SolidColorBrush lightGrayBrush = new SolidColorBrush(System.Windows.Media.Colors.LightGray);

        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            var icon = sender as PackIcon;
            if (icon != null)
            {
                icon.Background = lightGrayBrush;
            }
        }
        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            var icon = sender as PackIcon;
            if (icon != null)
            {
                icon.Background = whiteBrush;
            }
        }
        /// <summary>
        /// Dispatches on the clicked Label's Tag. For "Filters", turning the search panel off and
        /// on fires the visibility handler twice: once to clear the search text and once to restyle
        /// and refocus the box.
        /// </summary>
        private void Controls_Click(object sender, MouseButtonEventArgs e)
		{
            if (sender is System.Windows.Controls.Label l && l.Tag != null)
			{
                switch (l.Tag.ToString())
				{
                    case "Filters":
                        gAudit.FilterDescriptors.Clear();
                        gAudit.ShowSearchPanel = false;
                        gAudit.ShowSearchPanel = true;
                        break;
                    case "NavigateTo":
                        NavigateTo(null, null);
                        break;
                    case "Search":
                        btnSearch_Click(null, null);
                        break;
                    case "MetaData":
                        SelectMetaData();
                        break;
                    case "Save":
                        SaveSearch();
                        break;
                    case "Open":
                        OpenSearch();
                        break;
                    case "CopyToClipboard":
                        CopyDataToClipboard();
                        break;
                    case "Manage":
                        ManageSearches();
                        break;
                }
            }
        }
        
        /// <summary>
        /// Refreshes the saved list from the server before showing it. Selecting a name restores
        /// its settings by case-insensitive match and runs the search. A name that is not found
        /// makes s null, and the resulting exception is shown as a message. Deleting removes the
        /// chosen names and reopens the picker with a fresh list.
        /// </summary>
        private void OpenSearch()
        {
            GetSearches();
            PopupSelector openSel = new PopupSelector(SavedSearchNames, true);
            openSel.Title = "Select Saved Search";

            openSel.Owner = MainWindow.main;

            openSel.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            openSel.ShowDialog();

            try
            {
                if (openSel.ActionTaken == PopupSelector.PopupAction.Select)
                {
                    string selectedSearch = openSel.SelectedValue;
                    if (selectedSearch == null) return;
                    currentName = selectedSearch;
                    SearchItem s = SavedSearches.FirstOrDefault<SearchItem>((q) => { return q.name.Equals(selectedSearch, StringComparison.OrdinalIgnoreCase); });
                    cbDiscrete.IsChecked = s.searchDiscrete;
                    cbNames.IsChecked = s.searchNames;
                    cbUniverse.IsChecked = s.allIsUniverse;
                    cbMetaData.IsChecked = s.searchMetadata;
                    cbDescriptions.IsChecked = s.searchDescriptions;
                    cbUniverse.IsChecked = s.allIsUniverse;
                    txtSearchAll.Text = string.Join(",", s.all ?? new List<string>());
                    txtSearchText.Text = string.Join(",", s.any ?? new List<string>());
                    DoSearch("");
                }
                else if (openSel.ActionTaken == PopupSelector.PopupAction.Delete)
                {
                    DeleteSearch(openSel.SelectedValues);
                    OpenSearch();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Refreshes the names, lets the user tick some, and deletes those.
        /// </summary>
        private void ManageSearches()
        {
            GetSearches();           
            var names = PopupCheckList.SelectFromStringValues(SavedSearchNames);
            DeleteSearch(names);
        }
        /// <summary>
        /// Runs synchronously. Both lists are cleared first and then filled in the same order. An
        /// exception partway through leaves the entries read so far.
        /// </summary>
        private void GetSearches()
        {
            SavedSearches.Clear();
            SavedSearchNames.Clear();
            ARaw call = new ARaw(new BsonDocument { { "method", "ListSearches" }, { "project", UISystem.activeproject } });
            call.Execute();
            if (call.response != (BsonDocument)null)
            {
                try
                {
                    if (call.response.Contains("searches"))
                    {
                        foreach (var s in call.response["searches"].AsBsonArray)
                        {
                            SavedSearches.Add(new SearchItem
                            {
                                name = BMongoTools.GetString(s.AsBsonDocument, "name"),
                                searchDiscrete = BMongoTools.GetBooleanOrFalse(s.AsBsonDocument, "searchDiscrete"),
                                searchNames = BMongoTools.GetBooleanOrFalse(s.AsBsonDocument, "searchNames"),
                                searchMetadata = BMongoTools.GetBooleanOrFalse(s.AsBsonDocument, "searchMetaData"),
                                allIsUniverse = BMongoTools.GetBooleanOrFalse(s.AsBsonDocument, "allIsUniverse"),
                                searchDescriptions = BMongoTools.GetBooleanOrFalse(s.AsBsonDocument, "searchDescriptions"),
                                all = BMongoTools.BsonAnyArrayToStringList(s.AsBsonDocument, "all"),
                                any = BMongoTools.BsonAnyArrayToStringList(s.AsBsonDocument, "any")
                            });
                            SavedSearchNames.Add(BMongoTools.GetString(s.AsBsonDocument, "name"));
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Prefills the dialog with the current name. It then saves through DoSearch with the
        /// trimmed name, which runs synchronously. On success it remembers the name and reloads the
        /// saved list.
        /// </summary>
        private void SaveSearch()
        {
            NameDialog save = new NameDialog();
            save.SetTranslateSpaces();

         
            save.Title = "Save Search";
            if (currentName != "")
            {
                save.txtName.Text = currentName;
            }
            save.lblName.Content = "Search Name:";
            save.Owner = MainWindow.main;

            save.ShowDialog();
            if (NameDialog.cancelled)
                return;

            string saveName = NameDialog.fileName.Trim();
            if (!DoSearch(saveName))
            {
                MessageDialog.Show("Error saving Search");
                return;
            }
            MessageDialog.Show("Search Saved");
            currentName = saveName;
            GetSearches();
        }

        /// <summary>
        /// Sends all names in one "DeleteSearch" command. Server errors are shown and give false;
        /// an exception shows a generic message and also gives false.
        /// </summary>
        private bool DeleteSearch(List<string> names)
        {
            BsonDocument cmd = new BsonDocument { { "method", "DeleteSearch" }, { "project", UISystem.activeproject } };
            cmd["names"] = BMongoTools.ArrayToBSonArray(names);
            ARaw r = new ARaw(cmd);
            try
            {
                r.Execute();
                if (r.errors.Count != 0)
                {
                    MessageDialog.Show("", r.ReportErrors(), MessageBoxButton.OK);
                    return false;
                }
                return true;
            }
            catch
            {
                MessageDialog.Show("Error deleting saved searches");
                return false;
            }
        }
        /// <summary>
        /// Splits the server's "|"-separated result and keeps the parts at indexes 3, 5, 7 and so
        /// on; eight parts give indexes 3, 5 and 7. The selection is replaced only when the picker
        /// returns non-null, so cancelling keeps the earlier choice.
        /// </summary>
        private void SelectMetaData()
        {
            ARaw call = new ARaw(new BsonDocument { { "method", "ProcessTextCommand" }, { "command", "metadata" }, { "project", UISystem.activeproject } });
            call.Execute();
            if (call.response != (BsonDocument)null)
            {
                try
                {
                    var f = call.response["result"].AsString.Split('|');
                    var cols = new List<string>();
                    for (int i = 3; i < f.Length; i = i + 2)
                    {
                        cols.Add(f[i]); 
                    }
                    var sel = PopupCheckList.SelectFromFieldValues(cols,selectedMeataData);
                    if (sel!=null)
                    {
                        selectedMeataData = sel;
                    }

                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Same reset as the "Filters" tag: removes all column filters and toggles the search panel
        /// so its text is cleared.
        /// </summary>
        private void ClearFilters(object sender, RoutedEventArgs e)
        {
            gAudit.FilterDescriptors.Clear();
            gAudit.ShowSearchPanel = false;
            gAudit.ShowSearchPanel = true;
        }

        /// <summary>
        /// Pressing Enter in the search box runs a normal search.
        /// </summary>
        private void txtSearchText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                btnSearch_Click(sender, e);
            }
        }

        /// <summary>
        /// Ctrl+A is caught on key up with either Ctrl key held, and navigates to the selected row.
        /// </summary>
        private void gAudit_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.A)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    NavigateTo(sender, e);
                }
            }
        }

		/// <summary>
		/// Ctrl+S anywhere in the control runs the search.
		/// </summary>
		private void AdvancedSearchControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.S)
			{
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
				{
					btnSearch_Click(sender, e);
				}
			}
		}

		/// <summary>
		/// Walks every row of currentModel.grid, which is indexed as grid[column][row], and appends
		/// each "segment" row using column 2 as its id and column 3 as its name. If any id is
		/// already present it returns false at once, but entries appended before that stay in the
		/// list. It returns false when no model exists or parsing fails, and true when all segment
		/// rows were added.
		/// </summary>
		internal bool AddSelectedSegments(object sender, DragEventArgs e, ref List<AnalyseSegmentsFormControl.SegmentListEntry> iSegments)
		{
			try
			{

				if (currentModel != null)
				{
					List<List<string>> grid = currentModel.grid;
					for (int i = 0; i < currentModel.rows; i++)
					{
						if (grid[0][i] == "segment")
						{
							int aid = int.Parse(grid[2][i]);
							foreach (AnalyseSegmentsFormControl.SegmentListEntry sle in iSegments)
							{
								if (sle.Id == aid)
									return false;
							}
							AnalyseSegmentsFormControl.SegmentListEntry sleNew = new();
							sleNew.Id = aid;
							sleNew.Name = grid[3][i];
							iSegments.Add(sleNew);
						}
					}
					return true;


				}
			}
			catch

			{ }
			return false;
		}
		#endregion

        /// <summary>
        /// Renders resultGrid within rect onto the clipboard, then reads the clipboard image back
        /// as the return value. Any failure returns null.
        /// </summary>
        BitmapSource IProducesDataModelReturningAPICall.ImageToClipboard(Rect rect)
        {
            try
            {
                BTools.ImageToClipboard(resultGrid, false, rect);
                return Clipboard.GetImage();
            }
            catch
            {
            }
            return null;
        }

		/// <summary>
		/// Builds the same "Search" command DoSearch would send, without metaDataColumns or saveAs,
		/// and returns it unexecuted. Any failure returns null.
		/// </summary>
		ABase IProducesDataModelReturningAPICall.GetProxyObject()
        {
            try
            {
                List<string> anyList = GetSearchString("words");
                List<string> allList = GetSearchString("all");
                bool discrete = cbDiscrete.IsChecked.Value;
                bool descriptions = cbDescriptions.IsChecked.Value;
                bool metadata = cbMetaData.IsChecked.Value;
                bool searchnames = cbNames.IsChecked.Value;
                bool universe = cbUniverse.IsChecked.Value;

                BsonDocument cmd = new BsonDocument { { "method", "Search" }, { "project", UISystem.activeproject }, { "searchDiscrete", discrete }, { "searchNames", searchnames }, { "searchMetaData", metadata }, { "searchDescriptions", descriptions }, { "allIsUniverse", universe } };
                cmd["all"] = BMongoTools.ArrayToBSonArray(allList);
                cmd["any"] = BMongoTools.ArrayToBSonArray(anyList);
                return new ARaw(cmd);
            }
            catch
            {
            }
            return null;
        }

        BsonDocument IProducesDataModelReturningAPICall.GetControlState()
        {
            return new BsonDocument();
        }

        string IProducesDataModelReturningAPICall.GetDataModelRenderingControlName()
        {
            return GetType().Name;
        }

        string IProducesDataModelReturningAPICall.GetTitle()
        {
            return "Search";
        }

        void IProducesDataModelReturningAPICall.AddTemplateDefinitions(BsonDocument def)
        {
            
        }
		/// <summary>
		/// Reports zero models even though GetDataTableModel returns currentModel, which is null
		/// until a search fills it.
		/// </summary>
		int IDataTableModelProvider.NumberOfModels()
		{
			return 0;
		}
        DataTableModel IDataTableModelProvider.GetDataTableModel()
        {
            return currentModel;
        }
        List<IDataTableModelProvider.NamedModel> IDataTableModelProvider.GetAllDataTableModels()
        {
            return new List<IDataTableModelProvider.NamedModel>();
        }
        string IDataTableModelProvider.GetFormTitle()
        {
            return IFCGetTitle();
        }
        BsonDocument IDataTableModelProvider.GetDataSet()
        {
            return new BsonDocument();
        }

        int ICanSerializeReport.NumberOfReports()
        {
            return 1;
        }

        /// <summary>
        /// Builds the report from the current inputs, then replaces its name and description with
        /// the ones passed in.
        /// </summary>
        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, object srcControl)
        {
            Report r = GetAsReport();
            r.name = n;
            r.description = d;
            return r.Serialize();
        }
        /// <summary>
        /// The report starts with the name and description held in NameDescriptionDialog's static
        /// fields and the control's full type name. The definition uses the same keys as the Search
        /// command, which AdvancedSearchControl_Loaded1 reads back. Any failure returns null.
        /// </summary>
        private Report GetAsReport()
        {
            Report r = new Report(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
            r.type = GetType().ToString();
            r.user = Login.GetUserName();
            try
            {
                List<string> anyList = GetSearchString("words");
                List<string> allList = GetSearchString("all");
                bool discrete = cbDiscrete.IsChecked.Value;
                bool descriptions = cbDescriptions.IsChecked.Value;
                bool metadata = cbMetaData.IsChecked.Value;
                bool searchnames = cbNames.IsChecked.Value;
                bool universe = cbUniverse.IsChecked.Value;

                BsonDocument def = new BsonDocument { { "method", "Search" }, { "project", UISystem.activeproject }, { "searchDiscrete", discrete }, { "searchNames", searchnames }, { "searchMetaData", metadata }, { "searchDescriptions", descriptions }, { "allIsUniverse", universe } };
                def["all"] = BMongoTools.ArrayToBSonArray(allList);
                def["any"] = BMongoTools.ArrayToBSonArray(anyList);
                r.def = def;
                // Added after def is assigned to r.def. This still reaches the report because both
                // refer to the same document.
                def["version"] = 1;
                if (selectedMeataData != null)
                {
                    def["metaDataColumns"] = BMongoTools.ArrayToBSonArray(selectedMeataData);
                }
                return r;
            }
            catch
            {
            }
            return null;
        }

        void ICanSerializeReport.CloseWindow()
        {
        }

        bool ICanSerializeReport.HasLoaded()
        {
            return true;
        }

        private void gAudit_Filtered(object sender, Telerik.Windows.Controls.GridView.GridViewFilteredEventArgs e)
        {
            UpdateCount();
        }

        /// <summary>
        /// Counts every row in currentModel's table, not the rows left after grid filtering, and
        /// formats it with thousands separators, so 12345 shows as "12,345 rows". A null model
        /// throws, and the label then shows "0 rows".
        /// </summary>
        private void UpdateCount()
        {
			try
			{
                lblRowCount.Content = currentModel.GetDataTable(false).Rows.Count.ToString("#,##0") + " rows";
			}
			catch
			{
                lblRowCount.Content = "0 rows";
            }
        }
    }
}
