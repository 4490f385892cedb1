/*
 * Shows a DataTableModel in the active worksheet of a Telerik spreadsheet and lets selected value
 * cells be dragged out as a TargetSet. SetUnconnectedPossiblyHotModel first clears the previous
 * view. It then writes bold column names in row 0 and the values from row 1 down, and records the
 * size of that block so ClearAll knows what to blank. Mouse moves from the sheet's preview event
 * and from the form host both go through SentMouseMove, which waits for the drag distance before
 * building the set. The IEmbeddedDisplayControl members keep placement values for the host and
 * route SetModel, Reset and ShowAsNotCalculated to the same show and clear paths.
 */
using DJServer.BCommon;
using MelvaVex.BCommon;
using MongoDB.Bson;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Shows a data table model as a worksheet: the column names in the first row, the model's
    /// rows below. Selected value cells can be dragged out as a data set: each cell is a condition
    /// "column = value", combined with the logic chosen in the filters logic combo.
    /// </summary>
    public partial class DJSpreadsheet : CustomControls.HostedFormControl, IEmbeddedDisplayControl
    {
        /// <summary>
        /// Assigned by the host. When it is null or has no string selected, SelectedCellsAsSet uses
        /// "and".
        /// </summary>
        public RadComboBox filtersLogicCombo;
        private DataTableModel model;
        private DataTable table;
        private Report openedReport;
        /// <summary>
        /// Counts include the header row. For example, 3 data rows and 4 columns give shownRows 4
        /// and shownColumns 4, so ClearAll blanks cells [0,0] to [3,3].
        /// </summary>
        private int shownRows = 0;
        private int shownColumns = 0;
        /// <summary>
        /// A value of 0 means no drag start has been recorded for the current press.
        /// </summary>
        private double dragStartX = 0;
        private double dragStartY = 0;

        private int externalGridRow;
        private int externalGridColumn;
        private int externalGridRowSpan = 1;
        private int externalGridColumnSpan = 1;
        /// <summary>
        /// Stays -1 until the host sets it through IndexInParent.
        /// </summary>
        private int indexInParent = -1;
        private object ownerContainer;
        PropPanelBase ppb = new PropPanelBase();

        public DJSpreadsheet() : base("Spreadsheet")
        {
            // The property panel is created under this type's name, "DJSpreadsheet".
            ppb.Create(GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
        }

        /// <summary>
        /// A saved spreadsheet report: its last model is set by the opener once the sheet is placed.
        /// </summary>
        public DJSpreadsheet(Report _report) : this()
        {
            openedReport = _report;
            if (openedReport != null && openedReport.name != null)
                title = openedReport.name;
        }

        /// <summary>
        /// Puts "and" and "or" in the filters logic combo handed in by the host, "and" chosen.
        /// </summary>
        public void Reconnect()
        {
            // With no combo there is nothing to fill.
            if (filtersLogicCombo == null)
                return;
            // Clearing first keeps repeated calls from adding duplicate items.
            filtersLogicCombo.Items.Clear();
            filtersLogicCombo.Items.Add("and");
            filtersLogicCombo.Items.Add("or");
            filtersLogicCombo.SelectedIndex = 0;
        }

        public void ClearAll()
        {
            Telerik.Windows.Documents.Spreadsheet.Model.Worksheet sheet = radSpreadsheet.ActiveWorksheet;
            // With nothing shown, shownRows - 1 would be -1 and give an invalid range. Only the
            // last written block is set to "".
            if (shownRows > 0 && shownColumns > 0)
                sheet.Cells[0, 0, shownRows - 1, shownColumns - 1].SetValue("");
            shownRows = 0;
            shownColumns = 0;
            // Dropping the table makes SelectedCellsAsSet return null and GetModel return null
            // until a new model is shown.
            model = null;
            table = null;
        }

        /// <summary>
        /// Shows the model; the sheet is not tied to a server request, so nothing recalculates it.
        /// </summary>
        public void SetUnconnectedPossiblyHotModel(DataTableModel _model)
        {
            // Clearing first stops cells of a larger earlier table from staying next to a smaller
            // new one.
            ClearAll();
            model = _model;
            table = model != null ? model.GetDataTableExcel() : null;
            // A null model, or a model that gives no table, leaves the sheet blank with both
            // counts at zero.
            if (table == null)
                return;

            Telerik.Windows.Documents.Spreadsheet.Model.Worksheet sheet = radSpreadsheet.ActiveWorksheet;
            for (int c = 0; c < table.Columns.Count; c++)
            {
                sheet.Cells[0, c, 0, c].SetValue(table.Columns[c].ColumnName);
                sheet.Cells[0, c, 0, c].SetIsBold(true);
            }
            for (int r = 0; r < table.Rows.Count; r++)
            {
                for (int c = 0; c < table.Columns.Count; c++)
                    sheet.Cells[r + 1, c, r + 1, c].SetValue(table.Rows[r][c]?.ToString() ?? "");
            }
            // The + 1 counts the header row.
            shownRows = table.Rows.Count + 1;
            shownColumns = table.Columns.Count;
        }

        private void radSpreadsheet_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            SentMouseMove(sender, e);
        }

        /// <summary>
        /// A drag over the selected value cells starts dragging them as a data set.
        /// </summary>
        public void SentMouseMove(object sender, MouseEventArgs e)
        {
            // Releasing the button resets the start, so the next press measures from a fresh
            // point.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                dragStartX = 0;
                return;
            }
            Point p = e.GetPosition(this);
            // The first move with the button down only records the start point.
            if (dragStartX == 0)
            {
                dragStartX = p.X;
                dragStartY = p.Y;
                return;
            }
            // This is the straight-line distance from the start. For example, start (10,10) and
            // now (13,14) give 5.
            double d = Math.Sqrt(Math.Pow(p.X - dragStartX, 2) + Math.Pow(p.Y - dragStartY, 2));
            if (d < global::BCommon.BTools.MOUSEMOVEDRAGDISTANCE)
                return;
            // Resetting here means a further move must record a new start before another drag can
            // begin.
            dragStartX = 0;

            TargetSet ts = SelectedCellsAsSet();
            if (ts == null)
                return;
            // The dragged set is registered globally before DoDragDrop starts the copy drag.
            GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet("", "Scratch", ts.Serialize(), false));
            global::BCommon.BTools.DoDragDrop(this, this, DragDropEffects.Copy);
        }

        private TargetSet SelectedCellsAsSet()
        {
            // With no table or no selection there is no set, and SentMouseMove starts no drag.
            if (table == null || radSpreadsheet.SelectedCells.Count == 0)
                return null;
            // Every condition in the set uses the same logic.
            string logic = filtersLogicCombo?.SelectedItem as string ?? "and";
            TargetSet ts = new TargetSet();
            foreach (DataGridCellInfo cell in radSpreadsheet.SelectedCells)
            {
                // One is subtracted because item 0 is the header row. Header cells give -1, and
                // items not found give -2, so both are skipped.
                int r = radSpreadsheet.Items.IndexOf(cell.Item) - 1;
                int c = cell.Column != null ? cell.Column.DisplayIndex : -1;
                // Cells outside the shown table are skipped, for example a cell to the right of
                // the last column.
                if (r < 0 || r >= table.Rows.Count || c < 0 || c >= table.Columns.Count)
                    continue;
                // Each cell adds the condition "column = value", with the value as displayed text.
                ts.AddFieldRow(logic, FieldEntry.Create(table.Columns[c].ColumnName), "=", table.Rows[r][c]?.ToString() ?? "");
            }
            // An empty set gives null, so no drag starts.
            return ts.IsEmpty() ? null : ts;
        }

        #region IFormControl

        public override void IFCMouseMove(object sender, MouseEventArgs e)
        {
            SentMouseMove(sender, e);
        }

        public override string IFCGetDescription()
        {
            // Without an opened report the description is "".
            return openedReport != null ? openedReport.description : "";
        }

        /// <summary>
        /// No-op: the description is not stored.
        /// </summary>
        public override void IFCSetDescription(string d)
        {
        }

        public override PropPanelBase GetPropertyPanel()
        {
            return ppb;
        }

        #endregion

        #region IEmbeddedDisplayControl

        /// <summary>
        /// These placement values are only held for the host, which reads and writes them.
        /// </summary>
        int IEmbeddedDisplayControl.IndexInParent { get => indexInParent; set => indexInParent = value; }
        int IEmbeddedDisplayControl.ExternalGridColumn { get => externalGridColumn; set => externalGridColumn = value; }
        int IEmbeddedDisplayControl.ExternalGridRow { get => externalGridRow; set => externalGridRow = value; }
        UserControl IEmbeddedDisplayControl.AsUserControl => this;
        int IEmbeddedDisplayControl.ExternalGridColumnSpan { get => externalGridColumnSpan; set => externalGridColumnSpan = value; }
        int IEmbeddedDisplayControl.ExternalGridRowSpan { get => externalGridRowSpan; set => externalGridRowSpan = value; }

        void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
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
            // An empty or null description removes the tooltip instead of showing an empty one.
            txtTitle.ToolTip = string.IsNullOrEmpty(description) ? null : description;
        }

        /// <summary>
        /// Hides the title and hands its text to the caller.
        /// </summary>
        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            txtTitle.Visibility = Visibility.Collapsed;
            return txtTitle.Text;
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

        void IEmbeddedDisplayControl.MakeTitleReadOnly(bool v)
        {
        }

        DataTableModel IEmbeddedDisplayControl.GetModel()
        {
            return model;
        }

        BsonDocument IEmbeddedDisplayControl.GetSerializedState()
        {
            // An empty document is returned, and SetSerializedState ignores what it gets, so no
            // sheet state is saved or restored.
            return new BsonDocument();
        }

        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument controlState)
        {
        }

        void IEmbeddedDisplayControl.Reset()
        {
            ClearAll();
        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument asBsonDocument)
        {
        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            // Returns null because there is no reduced config.
            return null;
        }

        /// <summary>
        /// The report document is ignored; both SetModel overloads only show the model.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel _model, BsonDocument _report)
        {
            SetUnconnectedPossiblyHotModel(_model);
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel _model)
        {
            SetUnconnectedPossiblyHotModel(_model);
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

        /// <summary>
        /// The not-calculated state shows as a blank sheet.
        /// </summary>
        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {
            ClearAll();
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

        void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling)
        {
            // A null styling leaves the look unchanged. Otherwise only the background and the
            // title colour are taken.
            if (styling != null)
            {
                Background = styling.background;
                txtTitle.Foreground = styling.foreground;
            }
        }

        #endregion
    }
}
