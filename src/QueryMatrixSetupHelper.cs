/*
 * Edits a query matrix layout held in three parallel structures: headers, countAt (one table name
 * per header, "" for none) and entries. Each entry holds a label plus a columns array and a
 * dataSets array with one slot per header. Every edit, drop or move changes these structures, sets
 * changed and calls Show, which rebuilds the whole grid from them. GetState then hands copies back
 * only if something changed. The selected cell is kept as a row index and a grid display index,
 * where column 0 is the label, so the header index is always selectedColumn - 1.
 */
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Edits the layout of a query matrix in its setup grid: one row per entry, its label first,
    /// then one cell per header holding the data set counted there. A data set dropped on a cell
    /// becomes that cell's set; the selected cell's set is shown in the query text. The graph
    /// settings of the selected column are edited with the plot controls and kept in the graph
    /// options by the column's header.
    /// </summary>
    internal class QueryMatrixSetupHelper
    {
        private const string LABEL = "Label";
        private QueryMatrix owner;
        private DataGrid grid;
        private TextBlock txtQuery;
        private Button btnDataSet;
        private CheckBox cbPlotAxis;
        private ComboBox cbAxisNumber;
        private ComboBox cbPlotType;
        private CheckBox cbDrawColumn;
        /// <summary>
        /// Per-column graph settings are keyed by the header text in columns. Renaming or deleting
        /// a header must therefore move or drop its key, as DoubleClickCell and DeleteColumn_Click
        /// do.
        /// </summary>
        private AQueryMatrix.GraphOptions graphOptions;

        private List<string> headers = new List<string>();
        private List<string> countAt = new List<string>();
        private List<BsonDocument> entries = new List<BsonDocument>();
        /// <summary>
        /// Set by every edit and cleared by SetState and a successful GetState; GetState returns
        /// nothing unless it is true.
        /// </summary>
        private bool changed = false;
        /// <summary>
        /// True while Show or ShowGraphOptions refills controls, so the selection and option
        /// handlers ignore the events this raises.
        /// </summary>
        private bool showing = false;
        private int selectedRow = -1;
        /// <summary>
        /// A grid display index: 0 is the label column, -1 means no cell is selected.
        /// </summary>
        private int selectedColumn = -1;

        public QueryMatrixSetupHelper(QueryMatrix _owner, DataGrid _grid, TextBlock _txtQuery, Button _btnDataSet, CheckBox _cbPlotAxis, ref AQueryMatrix.GraphOptions _graphOptions, ComboBox _cbAxisNumber, ComboBox _cbPlotType, CheckBox _cbDrawColumn)
        {
            owner = _owner;
            grid = _grid;
            txtQuery = _txtQuery;
            btnDataSet = _btnDataSet;
            cbPlotAxis = _cbPlotAxis;
            graphOptions = _graphOptions;
            cbAxisNumber = _cbAxisNumber;
            cbPlotType = _cbPlotType;
            cbDrawColumn = _cbDrawColumn;

            // Show builds the columns itself. Sorting is off so that grid row positions keep
            // matching entries indices, which the edit, drop and selection handlers rely on.
            grid.AutoGenerateColumns = false;
            grid.CanUserAddRows = false;
            grid.CanUserSortColumns = false;
            // Single-cell selection lets selectedRow and selectedColumn describe exactly one cell.
            grid.SelectionUnit = DataGridSelectionUnit.Cell;
            grid.SelectionMode = DataGridSelectionMode.Single;
            grid.AllowDrop = true;
            grid.Drop += Grid_Drop;
            grid.SelectedCellsChanged += Grid_SelectedCellsChanged;
            grid.CellEditEnding += Grid_CellEditEnding;
            grid.BeginningEdit += Grid_BeginningEdit;

            cbAxisNumber.Items.Add("1");
            cbAxisNumber.Items.Add("2");
            cbPlotType.Items.Add("Bar");
            cbPlotType.Items.Add("Line");
            cbPlotType.Items.Add("Area");
            cbPlotAxis.Click += GraphOption_Changed;
            cbDrawColumn.Click += GraphOption_Changed;
            cbAxisNumber.SelectionChanged += GraphOption_Changed;
            cbPlotType.SelectionChanged += GraphOption_Changed;

            btnDataSet.IsEnabled = false;
            // With no headers yet, this shows only the Label column.
            Show();
        }

        public void SetState(List<string> _headers, BsonArray _entries, List<string> _countAt)
        {
            headers = _headers != null ? new List<string>(_headers) : new List<string>();
            countAt = _countAt != null ? new List<string>(_countAt) : new List<string>();
            // Pads countAt to one slot per header: three headers with countAt ["T"] become ["T",
            // "", ""].
            while (countAt.Count < headers.Count)
                countAt.Add("");
            entries.Clear();
            if (_entries != null)
            {
                foreach (BsonValue v in _entries)
                {
                    if (v.IsBsonDocument)
                        entries.Add(v.AsBsonDocument);
                }
            }
            changed = false;
            Show();
        }

        /// <summary>
        /// Hands back the layout only when it was changed since SetState; returns whether it was.
        /// </summary>
        public bool GetState(ref List<string> _headers, ref BsonArray _entries, ref List<string> _countAt)
        {
            // Commits any open cell edit first so that Grid_CellEditEnding can set changed before
            // it is checked.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (!changed)
                return false;
            _headers = new List<string>(headers);
            _countAt = new List<string>(countAt);
            _entries = new BsonArray(entries);
            // A second call with no edits in between returns false.
            changed = false;
            return true;
        }

        private void Show()
        {
            // Replacing the columns and ItemsSource raises SelectedCellsChanged. With showing set,
            // that handler returns early, so selectedRow and selectedColumn survive the rebuild;
            // moves depend on this to keep the moved item selected.
            showing = true;
            DataTable table = new DataTable();
            table.Columns.Add(LABEL);
            for (int c = 0; c < headers.Count; c++)
                table.Columns.Add("C" + c);
            foreach (BsonDocument entry in entries)
            {
                DataRow row = table.NewRow();
                row[0] = entry.GetValue("label", "").ToString();
                // An entry without a columns array shows empty cells, as do any slots past the
                // array's end.
                BsonArray columns = entry.Contains("columns") ? entry["columns"].AsBsonArray : new BsonArray();
                for (int c = 0; c < headers.Count; c++)
                    row[c + 1] = c < columns.Count ? columns[c].ToString() : "";
                table.Rows.Add(row);
            }

            // Headers are the user's text, so the columns are made here rather than from the
            // table's column names.
            grid.Columns.Clear();
            // Runs headers.Count + 1 times: display index 0 is the label, and index c shows header
            // c - 1.
            for (int c = 0; c <= headers.Count; c++)
            {
                DataGridTextColumn column = new DataGridTextColumn();
                // Example: header "Sales" counted at "Orders" shows as "Sales @Orders"; with no
                // table it shows as plain "Sales".
                column.Header = c == 0 ? LABEL : headers[c - 1] + (countAt[c - 1] != "" ? " @" + countAt[c - 1] : "");
                // The binding goes by position, so header text never enters a binding path. Being
                // one-way, typed text is not written into the table; Grid_CellEditEnding stores it
                // in entries, and the next Show displays it.
                column.Binding = new Binding("Row.ItemArray[" + c + "]") { Mode = BindingMode.OneWay };
                grid.Columns.Add(column);
            }
            grid.ItemsSource = table.DefaultView;
            showing = false;
        }

        private static BsonDocument NewEntry(string label, int columns)
        {
            BsonArray texts = new BsonArray();
            BsonArray sets = new BsonArray();
            for (int c = 0; c < columns; c++)
            {
                texts.Add("");
                // Each new slot gets an empty text and an empty serialized TargetSet, so both
                // arrays match headers in length.
                sets.Add(new TargetSet().Serialize());
            }
            return new BsonDocument { { "label", label }, { "columns", texts }, { "dataSets", sets } };
        }

        public void SetupAddRow_Click(object sender, RoutedEventArgs e)
        {
            // The default label counts from the current number of entries: with two rows, the new
            // one is "Row 3".
            entries.Add(NewEntry("Row " + (entries.Count + 1), headers.Count));
            changed = true;
            Show();
        }

        public void SetupAddColumn_Click(object sender, RoutedEventArgs e)
        {
            headers.Add("Column " + (headers.Count + 1));
            countAt.Add("");
            // Every entry gains an empty text and an empty set, so the per-column arrays stay
            // aligned with headers.
            foreach (BsonDocument entry in entries)
            {
                entry["columns"].AsBsonArray.Add("");
                entry["dataSets"].AsBsonArray.Add(new TargetSet().Serialize());
            }
            changed = true;
            Show();
        }

        public void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (selectedRow < 0 || selectedRow >= entries.Count)
                return;
            entries.RemoveAt(selectedRow);
            selectedRow = -1;
            changed = true;
            Show();
        }

        public void DeleteColumn_Click(object sender, RoutedEventArgs e)
        {
            // With the label column or no cell selected, c is below zero and nothing is deleted.
            int c = selectedColumn - 1;
            if (c < 0 || c >= headers.Count)
                return;
            // The graph options are removed by the header's text, so this must happen before the
            // header itself is removed.
            graphOptions?.columns.Remove(headers[c]);
            headers.RemoveAt(c);
            countAt.RemoveAt(c);
            foreach (BsonDocument entry in entries)
            {
                entry["columns"].AsBsonArray.RemoveAt(c);
                entry["dataSets"].AsBsonArray.RemoveAt(c);
            }
            selectedColumn = -1;
            changed = true;
            Show();
        }

        /// <summary>
        /// The buttons' tool tips name the move: up and down move the selected row, left and right
        /// the selected column.
        /// </summary>
        public void OrientationClick(object sender, RoutedEventArgs e)
        {
            // Any other tool tip, or a sender that is not a button, reaches the final else and
            // changes nothing.
            string move = (sender as Button)?.ToolTip as string ?? "";
            if (move == "Move Up" || move == "Move Down")
            {
                // Example: with selectedRow 2, "Move Up" gives to = 1; rows 2 and 1 swap and the
                // selection follows to row 1.
                int to = selectedRow + (move == "Move Up" ? -1 : 1);
                if (selectedRow < 0 || selectedRow >= entries.Count || to < 0 || to >= entries.Count)
                    return;
                BsonDocument entry = entries[selectedRow];
                entries[selectedRow] = entries[to];
                entries[to] = entry;
                selectedRow = to;
            }
            else if (move == "Move Left" || move == "Move Right")
            {
                int c = selectedColumn - 1;
                // Example: selectedColumn 1 is header 0; "Move Right" gives to = 1, swaps headers
                // 0 and 1 with their countAt, texts and sets, and selectedColumn becomes 2.
                int to = c + (move == "Move Left" ? -1 : 1);
                if (c < 0 || c >= headers.Count || to < 0 || to >= headers.Count)
                    return;
                Swap(headers, c, to);
                Swap(countAt, c, to);
                foreach (BsonDocument entry in entries)
                {
                    Swap(entry["columns"].AsBsonArray, c, to);
                    Swap(entry["dataSets"].AsBsonArray, c, to);
                }
                selectedColumn = to + 1;
            }
            else
                return;
            changed = true;
            Show();
        }

        private static void Swap<T>(IList<T> list, int a, int b)
        {
            T t = list[a];
            list[a] = list[b];
            list[b] = t;
        }

        /// <summary>
        /// A double click on a column header renames that column; on a cell it starts editing the
        /// label, or the text shown for the cell's data set.
        /// </summary>
        public void DoubleClickCell(object sender, MouseButtonEventArgs e)
        {
            DataGridColumnHeader header = FindParent<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
            if (header != null)
            {
                // The label header has display index 0, so c is -1 and it cannot be renamed.
                int c = header.Column != null ? header.Column.DisplayIndex - 1 : -1;
                if (c < 0 || c >= headers.Count)
                    return;
                string name = Microsoft.VisualBasic.Interaction.InputBox("Column name", "Query Matrix", headers[c]);
                // A cancelled InputBox returns "", so a blank answer leaves the name unchanged.
                if (name.Trim() == "")
                    return;
                // Moves the column's graph settings to the new name so they stay with the renamed
                // column.
                if (graphOptions != null && graphOptions.columns.Contains(headers[c]))
                {
                    BsonValue options = graphOptions.columns[headers[c]];
                    graphOptions.columns.Remove(headers[c]);
                    graphOptions.columns[name.Trim()] = options;
                }
                headers[c] = name.Trim();
                changed = true;
                Show();
                return;
            }
            // Grid_BeginningEdit also refuses an edit when no cell is selected.
            if (selectedRow >= 0 && selectedColumn >= 0)
                grid.BeginEdit();
        }

        private static T FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            // Walks up the visual tree from the clicked element, which may itself match, and
            // returns null at the root.
            while (d != null && !(d is T))
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            return d as T;
        }

        private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (selectedRow < 0 || selectedColumn < 0)
                e.Cancel = true;
        }

        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            TextBox box = e.EditingElement as TextBox;
            int r = e.Row.GetIndex();
            int c = e.Column.DisplayIndex;
            if (box == null || r < 0 || r >= entries.Count)
                return;
            // Only the shown text changes; the cell's stored data set in dataSets is left as it
            // was.
            if (c == 0)
                entries[r]["label"] = box.Text;
            else if (c - 1 < headers.Count)
                entries[r]["columns"].AsBsonArray[c - 1] = box.Text;
            changed = true;
        }

        private void Grid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (showing)
                return;
            selectedRow = -1;
            selectedColumn = -1;
            // Any selection other than exactly one cell leaves both indices at -1.
            if (grid.SelectedCells.Count == 1)
            {
                DataGridCellInfo cell = grid.SelectedCells[0];
                // Because sorting is off, the item's position in the grid is its index in entries.
                selectedRow = grid.Items.IndexOf(cell.Item);
                selectedColumn = cell.Column != null ? cell.Column.DisplayIndex : -1;
            }
            ShowSelectedSet();
            ShowGraphOptions();
        }

        private TargetSet SelectedSet()
        {
            int c = selectedColumn - 1;
            if (selectedRow < 0 || selectedRow >= entries.Count || c < 0 || c >= headers.Count)
                return null;
            BsonArray sets = entries[selectedRow]["dataSets"].AsBsonArray;
            // A missing slot or one that is not a document counts as no set.
            return c < sets.Count && sets[c].IsBsonDocument ? new TargetSet(sets[c].AsBsonDocument) : null;
        }

        private void ShowSelectedSet()
        {
            TargetSet ts = SelectedSet();
            // Tag carries the set itself alongside its text.
            txtQuery.Tag = ts;
            txtQuery.Text = ts != null ? ts.GetAsString(0) : "";
            // The data set button works only for a selected cell whose set has something in it.
            btnDataSet.IsEnabled = ts != null && !ts.IsEmpty();
        }

        /// <summary>
        /// A table dropped on a column header is where that column counts; the sets dropped on a
        /// cell, combined with "or", become that cell's data set.
        /// </summary>
        private void Grid_Drop(object sender, DragEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            DataGridColumnHeader header = FindParent<DataGridColumnHeader>(source);
            if (header != null)
            {
                // The label header gives -1, and a drop that is not a table is ignored.
                int hc = header.Column != null ? header.Column.DisplayIndex - 1 : -1;
                GlobalDrag.DraggedTable table = GlobalDrag.AsTable();
                if (hc < 0 || hc >= headers.Count || table == null)
                    return;
                // The header then shows the table after "@", for example "Sales @Orders".
                countAt[hc] = table.Table;
                changed = true;
                Show();
                return;
            }

            DataGridCell cell = FindParent<DataGridCell>(source);
            if (cell == null)
                return;
            DataGridRow row = DataGridRow.GetRowContainingElement(cell);
            int r = row != null ? row.GetIndex() : -1;
            int c = cell.Column.DisplayIndex - 1;
            if (r < 0 || r >= entries.Count || c < 0 || c >= headers.Count)
                return;

            TargetSet ts = new TargetSet();
            // Fills the set from the current drag, combining the dragged sets with "or". If
            // nothing usable was dragged the set stays empty and the cell is left unchanged.
            ts.DropWithLogic("or");
            if (ts.IsEmpty())
                return;
            // The set and its short name are stored together, so the cell's text describes its new
            // set.
            entries[r]["dataSets"].AsBsonArray[c] = ts.Serialize();
            entries[r]["columns"].AsBsonArray[c] = ts.GetPossibleSimpleName();
            changed = true;
            Show();
        }

        private BsonDocument SelectedColumnOptions()
        {
            int c = selectedColumn - 1;
            if (graphOptions == null || c < 0 || c >= headers.Count)
                return null;
            string key = headers[c];
            if (!graphOptions.columns.Contains(key))
                graphOptions.columns[key] = new BsonDocument { { "draw", true }, { "plotAxis", false }, { "axisNumber", 1 }, { "plotType", "Bar" } };
            return graphOptions.columns[key].AsBsonDocument;
        }

        private void ShowGraphOptions()
        {
            BsonDocument options = SelectedColumnOptions();
            // Setting the controls raises their change events; showing keeps GraphOption_Changed
            // from writing those values straight back.
            showing = true;
            // With no data column selected, all four plot controls are disabled.
            cbDrawColumn.IsEnabled = cbPlotAxis.IsEnabled = cbAxisNumber.IsEnabled = cbPlotType.IsEnabled = options != null;
            if (options != null)
            {
                cbDrawColumn.IsChecked = options["draw"].ToBoolean();
                cbPlotAxis.IsChecked = options["plotAxis"].ToBoolean();
                // The axis is stored as a number but listed as text, so 2 selects the item "2".
                cbAxisNumber.SelectedItem = options["axisNumber"].ToInt32().ToString();
                cbPlotType.SelectedItem = options["plotType"].ToString();
            }
            showing = false;
        }

        private void GraphOption_Changed(object sender, RoutedEventArgs e)
        {
            if (showing)
                return;
            BsonDocument options = SelectedColumnOptions();
            if (options == null)
                return;
            // All four settings are written from the controls together, whichever control raised
            // the event.
            options["draw"] = cbDrawColumn.IsChecked == true;
            options["plotAxis"] = cbPlotAxis.IsChecked == true;
            // With no axis chosen it counts as axis 1, and with no plot type as Bar.
            options["axisNumber"] = int.Parse(cbAxisNumber.SelectedItem as string ?? "1");
            options["plotType"] = cbPlotType.SelectedItem as string ?? "Bar";
            changed = true;
        }
    }
}
