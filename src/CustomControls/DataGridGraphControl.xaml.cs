/*
 * Shows a DataTableModel in a WPF DataGrid, rebuilding every column from the model's table
 * whenever the model or a column setting changes, and binding each column to the row's values by
 * position. Display settings (right alignment, the trend column, the frozen key column, and the
 * hot model's sorting, types and widths) live in fields that are read only by BuildColumns, so
 * setting a public field directly takes effect at the next rebuild. Grid mouse moves go to the
 * handlers the host registers, cell changes raise NF__SelectionChanged, and tool bar commands go
 * to the host's callback. The IEmbeddedDisplayControl members let a dashboard place, title, style,
 * reset and save the control; the saved state holds the title, the preferred chart and the
 * right-align column.
 */
using DJServer.BCommon;
using MelvaVex.BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The result grid of the analysis forms and dashboards: shows the DataTableModel it is given,
    /// one column per model column, under a title and a micro tool bar whose commands go to the
    /// host's callback.
    /// </summary>
    public partial class DataGridGraphControl : UserControl, IEmbeddedDisplayControl
    {
        /// <summary>
        /// Null until SetModel and again after ClearAll; BuildColumns and CopyDataToClipboard check
        /// for null before reading its table.
        /// </summary>
        private DataTableModel model;
        private Action<string> controlsCallback;
        /// <summary>
        /// Filled by AddMoveGridMoveHander; every grid mouse move calls each handler in the order
        /// it was added.
        /// </summary>
        private List<MouseEventHandler> moveHandlers = new List<MouseEventHandler>();
        /// <summary>
        /// Raised with this control as sender when the current cell changes and the grid is
        /// selectable.
        /// </summary>
        public EventHandler NF__SelectionChanged;

        // Settings a hot model carries with it; the host sets them before SetModel.
        public bool allowGridViewSort = true;
        /// <summary>
        /// Read only for a hot model: columns whose type is int, long, double, decimal or float are
        /// right-aligned.
        /// </summary>
        public bool useColumnTypesInModel = false;
        public bool firstColumnIsKey = false;
        public int filterableColumnsAtStart = -1;
        /// <summary>
        /// Applied as each column's MinWidth only for a hot model and only when above 0.
        /// </summary>
        public int minReducedColumnWidth = 0;
        /// <summary>
        /// Set by SetForHotModel and never cleared here; until then users can always sort and the
        /// type and width settings above are ignored.
        /// </summary>
        private bool hotModel = false;

        /// <summary>
        /// -1 turns right alignment off; 2 right-aligns column 2 and every column after it.
        /// </summary>
        private int rightAlignFrom = -1;
        /// <summary>
        /// The index wins when it is 0 or above; the name is used only while the index is negative
        /// and the name is not empty.
        /// </summary>
        private int trendColumnIndex = -1;
        private string trendColumnName = "";
        /// <summary>
        /// When false, any cell selection is undone as soon as it is made.
        /// </summary>
        private bool selectable = true;
        /// <summary>
        /// Only stored and saved by this control; no chart is drawn from it here.
        /// </summary>
        private string preferredChart = "";
        /// <summary>
        /// Recorded by HideMicroTooolBar so that SetAsUnconnectedGrid can pass the same value back.
        /// </summary>
        private bool inDashboard = false;

        /// <summary>
        /// Placement values the dashboard reads and writes through the interface; this control does
        /// not use them for its own layout.
        /// </summary>
        private int externalGridRow;
        private int externalGridColumn;
        private int externalGridRowSpan = 1;
        private int externalGridColumnSpan = 1;
        private int indexInParent = -1;
        private object ownerContainer;

        public DataGridGraphControl()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        public void SetControlsCallback(Action<string> callback)
        {
            controlsCallback = callback;
            toolBarControl.SetCallback(callback);
        }

        public void AddMoveGridMoveHander(MouseEventHandler handler)
        {
            moveHandlers.Add(handler);
        }

        /// <summary>
        /// A mouse move the host received over this control is handled as one over the grid.
        /// </summary>
        public void SentMouseMove(object sender, MouseEventArgs e)
        {
            foreach (MouseEventHandler handler in moveHandlers)
                handler(sender, e);
        }

        private void dgdProfileData_MouseMove(object sender, MouseEventArgs e)
        {
            SentMouseMove(sender, e);
        }

        private void dgdProfileData_CurrentCellChanged(object sender, EventArgs e)
        {
            // Clearing SelectedItem undoes the selection, and no NF__SelectionChanged is raised
            // for it.
            if (!selectable)
            {
                dgdProfileData.SelectedItem = null;
                return;
            }
            if (NF__SelectionChanged != null)
                NF__SelectionChanged(this, e);
        }

        /// <summary>
        /// The model's own settings (sorting, key column, column types, widths) are used.
        /// </summary>
        public void SetForHotModel()
        {
            // Does not rebuild: the hot-model settings take effect at the next SetModel or ReDraw.
            hotModel = true;
        }

        /// <summary>
        /// Query matrix layout: the first column holds the row labels and stays in view.
        /// </summary>
        public void SetQueryMatixMode()
        {
            firstColumnIsKey = true;
        }

        public void SetSelectable(bool v)
        {
            selectable = v;
        }

        public void RightAlignFromColumn(int column)
        {
            rightAlignFrom = column;
            // Unlike SetForHotModel, this setter rebuilds at once so the new alignment shows.
            BuildColumns();
        }

        /// <summary>
        /// The column at index (or, with a negative index, the one named name) shows the trend of
        /// its value as an arrow.
        /// </summary>
        public void SetTrendIconColumn(int index, string name)
        {
            trendColumnIndex = index;
            // A null name is stored as "", so the name test in BuildColumns needs no null check.
            trendColumnName = name ?? "";
            BuildColumns();
        }

        public void SetModel(DataTableModel _model)
        {
            model = _model;
            // Hides any "Not calculated" status left by ShowAsNotCalculated.
            lblStatus.Visibility = Visibility.Collapsed;
            BuildColumns();
        }

        public void ClearAll()
        {
            model = null;
            dgdProfileData.ItemsSource = null;
            dgdProfileData.Columns.Clear();
        }

        public void ReDraw()
        {
            BuildColumns();
        }

        public void _ReDraw()
        {
            ReDraw();
        }

        private void BuildColumns()
        {
            // All columns are rebuilt every time; with no model or no table, ItemsSource is also
            // cleared so no old rows remain.
            dgdProfileData.Columns.Clear();
            if (model == null)
            {
                dgdProfileData.ItemsSource = null;
                return;
            }
            DataTable table = model.GetDataTableExcel();
            if (table == null)
            {
                dgdProfileData.ItemsSource = null;
                return;
            }

            // A model that is not hot always allows sorting here, whatever allowGridViewSort
            // holds.
            dgdProfileData.CanUserSortColumns = hotModel ? allowGridViewSort : true;
            dgdProfileData.FrozenColumnCount = firstColumnIsKey ? 1 : 0;

            for (int i = 0; i < table.Columns.Count; i++)
            {
                DataColumn dc = table.Columns[i];
                // Binds by position into the row's value array, so cell i always shows table
                // column i whatever that column is named.
                Binding binding = new Binding("Row.ItemArray[" + i + "]");
                // Index 3 marks only column 3; index -1 with name "Change" marks the column named
                // "Change".
                bool isTrend = (trendColumnIndex >= 0 && i == trendColumnIndex) || (trendColumnIndex < 0 && trendColumnName != "" && dc.ColumnName == trendColumnName);
                if (isTrend)
                    binding.Converter = new TrendConverter();

                DataGridTextColumn column = new DataGridTextColumn();
                column.Header = dc.ColumnName;
                column.Binding = binding;
                // Sorting goes through the DataView by column name, while the cell itself shows
                // the value taken by position.
                column.SortMemberPath = dc.ColumnName;
                if (hotModel && minReducedColumnWidth > 0)
                    column.MinWidth = minReducedColumnWidth;

                bool numeric = dc.DataType == typeof(int) || dc.DataType == typeof(long) || dc.DataType == typeof(double) || dc.DataType == typeof(decimal) || dc.DataType == typeof(float);
                // With rightAlignFrom 1 in a three-column table, columns 1 and 2 are
                // right-aligned; a hot model that uses column types also right-aligns any numeric
                // column.
                if ((rightAlignFrom >= 0 && i >= rightAlignFrom) || (hotModel && useColumnTypesInModel && numeric))
                {
                    Style style = new Style(typeof(TextBlock));
                    style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                    column.ElementStyle = style;
                }
                dgdProfileData.Columns.Add(column);
            }
            // The DefaultView supplies the rows, so header sorting is applied to that view.
            dgdProfileData.ItemsSource = table.DefaultView;
        }

        public IList<GridViewCellInfo> GetSelectedCell()
        {
            List<GridViewCellInfo> cells = new List<GridViewCellInfo>();
            // Each WPF cell is turned into a Telerik GridViewCellInfo from its row item and
            // column.
            foreach (DataGridCellInfo cell in dgdProfileData.SelectedCells)
                cells.Add(new GridViewCellInfo(cell.Item, cell.Column));
            return cells;
        }

        /// <summary>
        /// The model's rows go to the clipboard as tab separated text, headers first.
        /// </summary>
        public void CopyDataToClipboard()
        {
            if (model == null)
                return;
            DataTable table = model.GetDataTableExcel();
            if (table == null)
                return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < table.Columns.Count; i++)
                sb.Append(i == 0 ? "" : "\t").Append(table.Columns[i].ColumnName);
            sb.AppendLine();
            foreach (DataRow row in table.Rows)
            {
                for (int i = 0; i < table.Columns.Count; i++)
                    sb.Append(i == 0 ? "" : "\t").Append(row[i]?.ToString());
                sb.AppendLine();
            }
            // Replaces whatever the clipboard held.
            Clipboard.SetText(sb.ToString());
        }

        public void HideMicroTooolBar(bool hide, bool inDash)
        {
            // Kept so that SetAsUnconnectedGrid can hide the tool bar without changing the
            // dashboard flag.
            inDashboard = inDash;
            toolBarControl.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        }

        public BsonDocument GetSerializedState()
        {
            BsonDocument state = new BsonDocument();
            // These three keys are exactly the ones SetSerializedState reads back; rightAlignFrom
            // is saved as an Int32, -1 when off.
            state["title"] = txtTitle.Text ?? "";
            state["preferredChart"] = preferredChart ?? "";
            state["rightAlignFrom"] = rightAlignFrom;
            return state;
        }

        public void SetSerializedState(BsonDocument state)
        {
            if (state == null)
                return;
            // Each key is applied only when it is present with the right type, so missing or
            // mistyped keys keep the current values; the rebuild at the end shows a restored
            // alignment.
            if (state.Contains("title") && state["title"].IsString)
                txtTitle.Text = state["title"].AsString;
            if (state.Contains("preferredChart") && state["preferredChart"].IsString)
                preferredChart = state["preferredChart"].AsString;
            if (state.Contains("rightAlignFrom") && state["rightAlignFrom"].IsInt32)
                rightAlignFrom = state["rightAlignFrom"].AsInt32;
            BuildColumns();
        }

        /// <summary>
        /// The grid's state is saved with the report definition under "controlState".
        /// </summary>
        public void WriteState(ref BsonDocument def)
        {
            // A null definition is ignored; an existing "controlState" is overwritten.
            if (def != null)
                def["controlState"] = GetSerializedState();
        }

        public void DeserializeState(BsonDocument def)
        {
            // A missing or non-document "controlState" leaves the control as it is.
            if (def != null && def.Contains("controlState") && def["controlState"].IsBsonDocument)
                SetSerializedState(def["controlState"].AsBsonDocument);
        }

        #region IEmbeddedDisplayControl

        /// <summary>
        /// Stored only for the host to read back.
        /// </summary>
        int IEmbeddedDisplayControl.IndexInParent { get => indexInParent; set => indexInParent = value; }
        int IEmbeddedDisplayControl.ExternalGridColumn { get => externalGridColumn; set => externalGridColumn = value; }
        int IEmbeddedDisplayControl.ExternalGridRow { get => externalGridRow; set => externalGridRow = value; }
        UserControl IEmbeddedDisplayControl.AsUserControl => this;
        int IEmbeddedDisplayControl.ExternalGridColumnSpan { get => externalGridColumnSpan; set => externalGridColumnSpan = value; }
        int IEmbeddedDisplayControl.ExternalGridRowSpan { get => externalGridRowSpan; set => externalGridRowSpan = value; }

        void IEmbeddedDisplayControl.PaletteUpdating()
        {
            UISystem.Style(this);
        }

        public void SetOwnerContainer(object owner)
        {
            ownerContainer = owner;
        }

        string IEmbeddedDisplayControl.GetTitle()
        {
            return txtTitle.Text;
        }

        void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name, string description)
        {
            txtTitle.Text = name;
            // An empty description removes the tooltip rather than showing an empty one.
            txtTitle.ToolTip = string.IsNullOrEmpty(description) ? null : description;
        }

        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            // The title is hidden but its text is kept and returned.
            txtTitle.Visibility = Visibility.Collapsed;
            return txtTitle.Text;
        }

        /// <summary>
        /// The grid has no zoomed view of its own; the host's zoom window shows the whole control.
        /// </summary>
        void IEmbeddedDisplayControl.EnableZoom(bool v)
        {
        }

        void IEmbeddedDisplayControl.EnableExports(bool v)
        {
            // Both export commands are shown or hidden together.
            toolBarControl.Show("ExportToExcel", v);
            toolBarControl.Show("AsTable", v);
        }

        void IEmbeddedDisplayControl.EnableGridAndGraph(bool v)
        {
            // Only the grid is hidden; the title and tool bar stay.
            dgdProfileData.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
        }

        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
            HideMicroTooolBar(v, inDash);
        }

        void IEmbeddedDisplayControl.MakeTitleReadOnly(bool v)
        {
            txtTitle.IsReadOnly = v;
        }

        DataTableModel IEmbeddedDisplayControl.GetModel()
        {
            return model;
        }

        void IEmbeddedDisplayControl.Reset()
        {
            // Clears the model and the columns; the title and saved settings are kept.
            ClearAll();
        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument config)
        {
            // Only preferredChart is restored from the reduced config; title and alignment are
            // left as they are.
            if (config != null && config.Contains("preferredChart") && config["preferredChart"].IsString)
                preferredChart = config["preferredChart"].AsString;
        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            return new BsonDocument { { "preferredChart", preferredChart ?? "" } };
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel _model, BsonDocument report)
        {
            SetModel(_model);
        }

        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
            preferredChart = v;
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {
            toolBarControl.Show("Settings", false);
        }

        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
            // Hides the tool bar while passing back the dashboard flag already recorded.
            HideMicroTooolBar(true, inDashboard);
        }

        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {
            // ClearAll empties the grid first; the next SetModel hides this status again.
            ClearAll();
            lblStatus.Content = "Not calculated";
            lblStatus.Visibility = Visibility.Visible;
        }

        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {
            // Brings back the grid that EnableGridAndGraph(false) hid.
            dgdProfileData.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Without a host callback the tool bar has nothing to send its commands to.
        /// </summary>
        void IEmbeddedDisplayControl.RemoveUnusedControls()
        {
            // The callback is set by SetControlsCallback; while it is null the whole tool bar is
            // collapsed.
            if (controlsCallback == null)
                toolBarControl.Visibility = Visibility.Collapsed;
        }

        void IEmbeddedDisplayControl.DisableGridSort()
        {
            allowGridViewSort = false;
            // Also applied to the grid now, because BuildColumns reads allowGridViewSort only for
            // a hot model.
            dgdProfileData.CanUserSortColumns = false;
        }

        void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling)
        {
            if (styling != null)
            {
                // A null styling leaves the current colours.
                Background = styling.background;
                Foreground = styling.foreground;
                txtTitle.Foreground = styling.foreground;
            }
        }

        #endregion

        /// <summary>
        /// Shows a trend value as an arrow: up for a rise, down for a fall, level otherwise.
        /// </summary>
        private class TrendConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                double d;
                if (value == null || !double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    return value;
                // "2.5" gives the up arrow, "-3" the down arrow and "0" the level one; text that
                // does not parse, such as "abc", is shown unchanged.
                return d > 0 ? "\u25B2" : (d < 0 ? "\u25BC" : "\u25BA");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // One-way binding only: edits in the cell are never written back to the row.
                return Binding.DoNothing;
            }
        }
    }
}
