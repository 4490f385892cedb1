/*
 * Draws onto the control's active spreadsheet in one of two ways. SetModel calls PopulateOverlap,
 * which lays out a fixed, styled header grid with a block of rows for each field entry of a data
 * model. Populatefor2 and Populatefor3 call DrawVenn, which paints two or three circles cell by
 * cell, writes a count into each region and lists all counts in a table beside the diagram.
 * DrawVenn keeps its entries in vennEntries, and GetSerializedState reads them together with the
 * set names and colours. SerializeReport wraps that state in a report, and SetSerializedState
 * hands a saved state to PopulateWith.
 */
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Documents.Common.Model;
using Telerik.Windows.Documents.Spreadsheet.Model;
using Worksheet = Telerik.Windows.Documents.Spreadsheet.Model.Worksheet;
using CellBorders = Telerik.Windows.Documents.Spreadsheet.Model.CellBorders;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for VennSheet.xaml
    /// </summary>
    public partial class VennSheet : UserControl, IEmbeddedDisplayControl, ICanSerializeReport
    {
        #region Sheet Payload

        /// <summary>
        /// Writes the text into the cells of the range, in bold or not.
        /// </summary>
        private void FillCellText(CellRange range, Worksheet sheet, string text, bool bold)
        {
            // Both calls act on the whole range, so a range of several cells would get the same
            // text in each cell; every caller here passes a single cell, with the from and to row
            // equal and the from and to column equal.
            sheet.Cells[range].SetValue(text);
            sheet.Cells[range].SetIsBold(bold);
        }

        /// <summary>
        /// Writes fixed labels and one block per field entry of the model into the active sheet,
        /// then sets widths, borders and fills over fixed ranges. CellRange and Cells[...] take the
        /// from row, from column, to row and to column, all zero-based.
        /// </summary>
        internal void PopulateOverlap(DataTableModel model)
        {
            // fill sheet
            Worksheet sheet = radSpreadsheet.ActiveWorksheet;
            // The count drives both the loop and the "N-Way" label, so a model with no field
            // entries gets only the fixed labels and "0-Way".
            int fields = model.fieldEntries.Count;

            FillCellText(new CellRange(2, 5, 2, 5), sheet, "Summary", true);
            FillCellText(new CellRange(2, 2, 2, 2), sheet, "Slices", true);
            FillCellText(new CellRange(3, 2, 3, 2), sheet, "Universe", true);
            FillCellText(new CellRange(4, 2, 4, 2), sheet, "Resolution Table", true);
            FillCellText(new CellRange(2, 4, 2, 4), sheet, "Quantities", true);
            FillCellText(new CellRange(6, 2, 6, 2), sheet, fields.ToString() + "-Way", true);

            // Entry i has its name in row 2 and its table name in row 5, both in column 6+i. Only
            // columns 6 to 8 get widths and fills below, so a fourth entry or later lands in
            // unstyled columns.
            for (int i=0; i<fields;i++)
            {
                string entryName = model.fieldEntries[i].name;
                FillCellText(new CellRange(2, 6+i, 2, 6+i), sheet, entryName, true);
                FillCellText(new CellRange(5, 6 + i, 5, 6 + i), sheet, model.fieldEntries[i].GetTableName(), true);

                var validate = global::BCommon.BMongoTools.GetDocumentOrNull(model.associatedData, "model");

                // Entry i's block starts at row 7+7i: its name sits in column 2, with labels in
                // column 3 on that row and the next. For i=0 that is rows 7 and 8; for i=2 it is
                // rows 21 and 22.
                FillCellText(new CellRange(7 + i * 7, 2, 7 + i * 7, 2), sheet, entryName, true);
                FillCellText(new CellRange(7 + i * 7, 3, 7 + i * 7, 3), sheet, "Population", true);

                FillCellText(new CellRange(8 + i * 7, 3, 8 + i * 7, 3), sheet, "No Overlap", false);
            }

            // These are the colours handed to the three border sets below; every medium edge there
            // uses greyColor.
            ThemableColor yellowColor = new ThemableColor(System.Windows.Media.Color.FromArgb(255, 155, 89, 182));
            ThemableColor greyColor = new ThemableColor(System.Windows.Media.Color.FromArgb(255, 44, 62, 80));
            ThemableColor orangeColor = new ThemableColor(System.Windows.Media.Color.FromArgb(255, 44, 62, 80));

            // Columns 2 to 8 are the span that the labels, borders and fills below cover.
            sheet.Columns[2].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[3].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[4].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[5].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[6].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[7].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[8].SetWidth(new ColumnWidth(120, false));

            // Row 2 holds the header labels, so it is made taller and its text centred.
            sheet.Rows[2].SetHeight(new RowHeight(60, true));
            sheet.Rows[2].SetHorizontalAlignment(RadHorizontalAlignment.Center);
            sheet.Rows[2].SetVerticalAlignment(RadVerticalAlignment.Center);


            // CellBorders takes the left, top, right, bottom, inside horizontal, inside vertical,
            // diagonal up and diagonal down borders in that order. Here the four outer edges are
            // medium and there are no inner or diagonal lines.
            CellBorders bordersLeftRightTopBottom = new CellBorders(
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor));

            // This puts a medium frame around rows 1 to 28 in columns 5 to 8.
            sheet.Cells[1, 5, 28, 8].SetBorders(bordersLeftRightTopBottom);

            CellBorders bordersResolution = new CellBorders(
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.None, yellowColor),
                        new CellBorder(CellBorderStyle.None, yellowColor),
                        new CellBorder(CellBorderStyle.None, greyColor),
                        new CellBorder(CellBorderStyle.None, greyColor));

            // This puts a medium frame around rows 2 to 28 in columns 2 to 4.
            sheet.Cells[2, 2, 28, 4].SetBorders(bordersResolution);

            // The fifth border, inside horizontal, is also medium, so lines are drawn between the
            // rows of the range as well as around it.
            CellBorders bordersQuantities = new CellBorders(
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.None, yellowColor),
                        new CellBorder(CellBorderStyle.None, greyColor),
                        new CellBorder(CellBorderStyle.None, greyColor));

            // The frame covers rows 2 to 6 across columns 2 to 8, which overlaps both earlier
            // ranges.
            sheet.Cells[2, 2, 6, 8].SetBorders(bordersQuantities);

            // The first fill is partly transparent. It covers the label block (rows 2 to 5,
            // columns 2 to 5) and row 1 above the entry columns.
            PatternFill pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromArgb(0x94, 0x94, 0x94, 0x94), Colors.Transparent);
            sheet.Cells[2, 2, 5, 5].SetFill(pf);
            sheet.Cells[1, 5, 1, 8].SetFill(pf);

            // Each of columns 6, 7 and 8 gets its own solid colour for rows 2 to 5, the rows that
            // hold an entry's name and table name.
            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0x00), Colors.Transparent);
            sheet.Cells[2, 6, 5, 6].SetFill(pf);

            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x00), Colors.Transparent);
            sheet.Cells[2, 7, 5, 7].SetFill(pf);

            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0x91, 0xD2, 0xFF), Colors.Transparent);
            sheet.Cells[2, 8, 5, 8].SetFill(pf);

            // Row 6, which holds the "N-Way" label, is filled across columns 2 to 8.
            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0xFC, 0xF2, 0xC1), Colors.Transparent);
            sheet.Cells[6, 2, 6, 8].SetFill(pf);
        }

        void GetSheetFromServer()
        {

        }

        // The circles of the diagram, in cells: centres (row, column) of A, B and C, and the
        // radius. The diagram's cells are made square, so the circles come out round.
        private const int vennSize = 23;
        private const int vennCellSize = 20;
        private const double vennRadius = 6;
        private static readonly double[,] vennCentres = { { 9, 8 }, { 9, 15 }, { 15, 11.5 } };
        // Where each set's name goes: above the circles of A and B, below the circle of C.
        private static readonly int[,] vennNameCells = { { 1, 2 }, { 1, 15 }, { 22, 9 } };

        /// <summary>
        /// Holds the entries last drawn by DrawVenn. GetSerializedState reads them, so its counts
        /// are empty until a Venn has been drawn.
        /// </summary>
        private List<VennGridEntry> vennEntries = new List<VennGridEntry>();

        /// <summary>
        /// Only circles A and B are tested. Cells inside C's circle alone stay unfilled, and
        /// entries keyed with C get no place in the diagram, though the table still lists them.
        /// </summary>
        private void Populatefor2(List<VennGridEntry> entries)
        {
            DrawVenn(entries, 2);
        }

        /// <summary>
        /// Tests all three circles, so the regions run from "A" to "ABC".
        /// </summary>
        private void Populatefor3(List<VennGridEntry> entries)
        {
            DrawVenn(entries, 3);
        }

        /// <summary>
        /// Draws the circles of the first sets (2 or 3) on the active worksheet, one cell a point:
        /// a cell inside circles takes the colour of the nearest of their centres, the full colour
        /// inside one set, the lighter shade inside two and the lightest inside three. Each region
        /// (the cells inside the same sets) shows in its middle cell the count whose key names
        /// those sets ("A", "AB", "ABC" ...); the set names stand by their circles, and every
        /// count is listed, one row each, to the right of the diagram.
        /// </summary>
        private void DrawVenn(List<VennGridEntry> entries, int sets)
        {
            // The list is stored before drawing, so the serialized state always matches the last
            // diagram drawn.
            vennEntries = entries;
            Worksheet sheet = radSpreadsheet.ActiveWorksheet;
            // Set letters are appended in this order, so a cell inside A and C gets the key "AC"
            // and never "CA". Entry keys must follow the same order to find their region.
            string[] letters = { "A", "B", "C" };
            string[] names = { AName, BName, CName };
            // For each set, index 0 is the colour for cells inside one circle, 1 for two and 2 for
            // three; the index is picked with key.Length - 1.
            System.Windows.Media.Color[][] shades =
            {
                new[] { colorA, colorA2, colorA3 },
                new[] { colorB, colorB2, colorB3 },
                new[] { colorC, colorC2, colorC3 }
            };

            Dictionary<string, List<int[]>> regions = new Dictionary<string, List<int[]>>();
            // Row r and column r get the same custom size, so the vennSize by vennSize grid is
            // made of square cells.
            for (int r = 0; r < vennSize; r++)
            {
                sheet.Columns[r].SetWidth(new ColumnWidth(vennCellSize, true));
                sheet.Rows[r].SetHeight(new RowHeight(vennCellSize, true));
                for (int c = 0; c < vennSize; c++)
                {
                    string key = "";
                    int nearest = -1;
                    double nearestDistance = 0;
                    for (int s = 0; s < sets; s++)
                    {
                        // Each cell is measured from its centre (r+0.5, c+0.5). For r=9, c=11 the
                        // centre is (9.5, 11.5). The distance to A is √(0.25+12.25) ≈ 3.54, to B
                        // the same, and to C 5.5. All are within the radius of 6, so the key is
                        // "ABC" and the cell takes A's lightest shade.
                        double dr = r + 0.5 - vennCentres[s, 0];
                        double dc = c + 0.5 - vennCentres[s, 1];
                        double d = Math.Sqrt(dr * dr + dc * dc);
                        if (d <= vennRadius)
                        {
                            key += letters[s];
                            // The comparison is strict, so a tie keeps the earlier set. That is
                            // why the cell in the example above takes A's colour rather than B's.
                            if (nearest < 0 || d < nearestDistance)
                            {
                                nearest = s;
                                nearestDistance = d;
                            }
                        }
                    }
                    // A cell outside every circle gets no fill and joins no region.
                    if (nearest < 0)
                        continue;

                    sheet.Cells[r, c, r, c].SetFill(new PatternFill(PatternType.Solid, shades[nearest][key.Length - 1], Colors.Transparent));
                    // Cells are gathered by key, in row-major order, so each region is the set of
                    // cells that lie inside exactly the same circles.
                    if (!regions.ContainsKey(key))
                        regions[key] = new List<int[]>();
                    regions[key].Add(new[] { r, c });
                }
            }

            for (int s = 0; s < sets; s++)
            {
                // The name cells lie outside every circle; (1, 2), for instance, is about 9.3 from
                // A's centre. This keeps the names clear of the filled cells.
                FillCellText(new CellRange(vennNameCells[s, 0], vennNameCells[s, 1], vennNameCells[s, 0], vennNameCells[s, 1]), sheet, letters[s] + ": " + names[s], true);
            }

            foreach (VennGridEntry entry in entries)
            {
                // An entry whose key has no cells, such as any key with C in a two-set diagram or
                // one whose letters are out of order, is left out of the diagram.
                if (!regions.ContainsKey(entry.Key))
                    continue;
                List<int[]> cells = regions[entry.Key];
                // The label goes in the region cell nearest the region's mean row and column. A
                // curved region whose mean falls outside it therefore still shows its count inside
                // itself. On a tie, First keeps the earliest cell in row-major order.
                double mr = cells.Average(x => x[0]);
                double mc = cells.Average(x => x[1]);
                int[] middle = cells.OrderBy(x => (x[0] - mr) * (x[0] - mr) + (x[1] - mc) * (x[1] - mc)).First();
                FillCellText(new CellRange(middle[0], middle[1], middle[0], middle[1]), sheet, entry.number, true);
            }

            // The table starts in the column just right of the grid (24), with headers in row 1
            // and entry i in row 2+i. It follows list order and includes the entries not placed in
            // the diagram.
            int tableColumn = vennSize + 1;
            FillCellText(new CellRange(1, tableColumn, 1, tableColumn), sheet, "Set", true);
            FillCellText(new CellRange(1, tableColumn + 1, 1, tableColumn + 1), sheet, "Count", true);
            for (int i = 0; i < entries.Count; i++)
            {
                FillCellText(new CellRange(2 + i, tableColumn, 2 + i, tableColumn), sheet, entries[i].Key, false);
                FillCellText(new CellRange(2 + i, tableColumn + 1, 2 + i, tableColumn + 1), sheet, entries[i].number, false);
            }
        }

        #endregion

        #region IEmbeddedDisplayControl

        /// <summary>
        /// Set by either SetModel overload and cleared by Reset; GetModel returns it.
        /// </summary>
        private DataTableModel model;
        private int externalGridRow;
        private int externalGridColumn;
        private int externalGridRowSpan = 1;
        private int externalGridColumnSpan = 1;
        private int indexInParent = -1;
        private object ownerContainer;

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
            return title;
        }

        void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name, string description)
        {
            // These are the same title and description fields that the IFormControl methods read
            // and write.
            title = name;
            this.description = description;
        }

        /// <summary>
        /// The sheet shows no title of its own, so there is nothing to hide.
        /// </summary>
        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            return title;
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

        /// <summary>
        /// The Venn on the sheet: the set names, their colours and the counts.
        /// </summary>
        BsonDocument IEmbeddedDisplayControl.GetSerializedState()
        {
            // Counts are keyed by each entry's Key, so a repeated key keeps the last entry's
            // number. Only the full shade of each set is stored, as Color.ToString text, which
            // ColorConverter reads back in SetSerializedState.
            BsonDocument counts = new BsonDocument();
            foreach (VennGridEntry e in vennEntries)
                counts[e.Key] = e.number;
            return new BsonDocument
            {
                { "names", new BsonArray { AName, BName, CName } },
                { "colors", new BsonArray { colorA.ToString(), colorB.ToString(), colorC.ToString() } },
                { "counts", counts }
            };
        }

        /// <summary>
        /// Draws the Venn of a state that GetSerializedState wrote; a state without counts draws
        /// nothing.
        /// </summary>
        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument controlState)
        {
            // A null state or one without counts leaves the sheet as it is. Any other state must
            // also carry "names" and "colors".
            if (controlState == null || !controlState.Contains("counts"))
                return;
            List<string> names = controlState["names"].AsBsonArray.Select(v => v.AsString).ToList();
            // Each colour string is parsed back into a Color and wrapped in a solid brush, keeping
            // the order A, B, C.
            List<Brush> brushes = controlState["colors"].AsBsonArray.Select(v => (Brush)new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(v.AsString))).ToList();
            PopulateWith(controlState["counts"].AsBsonDocument, names, brushes);
        }

        void IEmbeddedDisplayControl.Reset()
        {
            // Only the model reference is cleared; the cells already drawn on the sheet stay as
            // they are.
            model = null;
        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument asBsonDocument)
        {
        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            return null;
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel _model, BsonDocument report)
        {
            // The report argument is not read. Both overloads rebuild the header grid from the
            // model on the active sheet.
            model = _model;
            PopulateOverlap(model);
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel _model)
        {
            model = _model;
            PopulateOverlap(model);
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
            // A null styling leaves the current background in place.
            if (styling != null)
                Background = styling.background;
        }

        #endregion

        #region ICanSerializeReport

        int ICanSerializeReport.NumberOfReports()
        {
            // The sheet always offers exactly one report.
            return 1;
        }

        /// <summary>
        /// A report of the sheet's type holding the Venn's state.
        /// </summary>
        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, object srcControl)
        {
            Report r = new Report(n, d);
            // The type is the runtime type's full name, and def holds the same document that
            // GetSerializedState returns.
            r.type = GetType().ToString();
            r.user = Login.GetUserName();
            r.def = ((IEmbeddedDisplayControl)this).GetSerializedState();
            return r.Serialize();
        }

        void ICanSerializeReport.CloseWindow()
        {
            // Only a control hosted in a window closes here; one hosted in a tab is left open.
            if (ownerWindow != null)
                ownerWindow.Close();
        }

        /// <summary>
        /// The sheet loads nothing after it is made.
        /// </summary>
        bool ICanSerializeReport.HasLoaded()
        {
            return true;
        }

        #endregion
    }
}
