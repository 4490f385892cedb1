// Stand-in for Telerik UI for WPF (spreadsheet model), which no package registry here serves. The
// model hands on to ClosedXML: a Workbook is an XLWorkbook, a Worksheet an IXLWorksheet, and the
// model's zero-based row and column indexes are ClosedXML's one-based ones less one.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ClosedXML.Excel;
using Telerik.Documents.Common.Model;
using Telerik.Windows.Documents.Spreadsheet.Model.Shapes;

namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    public class Workbook
    {
        /// <summary>
        /// A new workbook in this stub already holds one sheet named Sheet1, whereas Telerik's new
        /// Workbook starts with no worksheets until one is added.
        /// </summary>
        internal Workbook()
            : this(new XLWorkbook())
        {
            XL.AddWorksheet("Sheet1");
        }

        internal Workbook(XLWorkbook workbook)
        {
            XL = workbook;
            Worksheets = new WorksheetCollection(this);
        }

        internal XLWorkbook XL { get; }

        public WorksheetCollection Worksheets { get; }

        /// <summary>The first worksheet.</summary>
        internal Worksheet ActiveWorksheet
        {
            // Telerik's ActiveWorksheet can be set to any sheet. Here it is read-only and
            // internal, and it is always the first sheet, or null when there is none.
            get { return Worksheets.FirstOrDefault(); }
        }
    }

    /// <summary>
    /// Unlike Telerik's collection, this stub has no Add, Remove or Count, so the sheets are only
    /// those already in the wrapped XLWorkbook.
    /// </summary>
    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly Workbook workbook;
        private readonly Dictionary<IXLWorksheet, Worksheet> sheets = new Dictionary<IXLWorksheet, Worksheet>();

        internal WorksheetCollection(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public Worksheet this[int index]
        {
            get { return Wrap(workbook.XL.Worksheets.ElementAt(index)); }
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            return workbook.XL.Worksheets.Select(Wrap).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private Worksheet Wrap(IXLWorksheet sheet)
        {
            if (!sheets.TryGetValue(sheet, out Worksheet wrapped))
            {
                wrapped = new Worksheet(sheet);
                sheets[sheet] = wrapped;
            }
            return wrapped;
        }
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet sheet)
        {
            XL = sheet;
            Columns = new ColumnsAccess(this);
            Rows = new RowsAccess(this);
            Cells = new CellsAccess(this);
            Shapes = new ShapeCollection(this);
        }

        internal IXLWorksheet XL { get; }

        public ColumnsAccess Columns { get; }

        public RowsAccess Rows { get; }

        public CellsAccess Cells { get; }

        /// <summary>
        /// The charts placed on the sheet. ClosedXML writes no charts, so they are kept here but
        /// not saved with the workbook.
        /// </summary>
        public Collection<FloatingChartShape> Charts { get; } = new Collection<FloatingChartShape>();

        /// <summary>The pictures placed on the sheet, saved with the workbook.</summary>
        public ShapeCollection Shapes { get; }
    }

    public class ColumnsAccess
    {
        private readonly Worksheet sheet;

        internal ColumnsAccess(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public ColumnSelection this[int column]
        {
            get { return new ColumnSelection(sheet.XL.Column(column + 1)); }
        }
    }

    public class RowsAccess
    {
        private readonly Worksheet sheet;

        internal RowsAccess(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public RowSelection this[int row]
        {
            get { return new RowSelection(sheet.XL.Row(row + 1)); }
        }
    }

    public class CellsAccess
    {
        private readonly Worksheet sheet;

        internal CellsAccess(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public CellSelection this[int fromRow, int fromColumn, int toRow, int toColumn]
        {
            get { return new CellSelection(sheet.XL.Range(fromRow + 1, fromColumn + 1, toRow + 1, toColumn + 1)); }
        }

        public CellSelection this[CellRange range]
        {
            get { return this[range.FromIndex.RowIndex, range.FromIndex.ColumnIndex, range.ToIndex.RowIndex, range.ToIndex.ColumnIndex]; }
        }
    }

    public class ColumnSelection
    {
        private readonly IXLColumn column;

        internal ColumnSelection(IXLColumn column)
        {
            this.column = column;
        }

        public void SetWidth(ColumnWidth width)
        {
            // The model's width is in pixels; ClosedXML's is in characters of about seven pixels.
            column.Width = width.Value / 7.0;
        }
    }

    public class RowSelection
    {
        private readonly IXLRow row;

        internal RowSelection(IXLRow row)
        {
            this.row = row;
        }

        public void SetHeight(RowHeight height)
        {
            // The model's height is in pixels; ClosedXML's is in points.
            row.Height = height.Value * 0.75;
        }

        /// <summary>
        /// The argument is ignored and the row is always centred, which matches the only value this
        /// stub's enum has.
        /// </summary>
        public void SetHorizontalAlignment(RadHorizontalAlignment alignment)
        {
            row.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        public void SetVerticalAlignment(RadVerticalAlignment alignment)
        {
            row.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
    }

    public class CellSelection
    {
        private readonly IXLRange range;

        internal CellSelection(IXLRange range)
        {
            this.range = range;
        }

        public void SetValue(string value)
        {
            range.Value = value;
        }

        public void SetIsBold(bool isBold)
        {
            range.Style.Font.Bold = isBold;
        }

        /// <summary>
        /// Left, top, right and bottom go on the selection's outer edges, the inside borders
        /// between its rows and columns, the diagonals on every cell.
        /// </summary>
        public void SetBorders(CellBorders borders)
        {
            foreach (IXLCell cell in range.FirstColumn().Cells())
            {
                cell.Style.Border.SetLeftBorder(borders.Left.Style).Border.SetLeftBorderColor(borders.Left.Color.XL);
            }
            foreach (IXLCell cell in range.FirstRow().Cells())
            {
                cell.Style.Border.SetTopBorder(borders.Top.Style).Border.SetTopBorderColor(borders.Top.Color.XL);
            }
            foreach (IXLCell cell in range.LastColumn().Cells())
            {
                cell.Style.Border.SetRightBorder(borders.Right.Style).Border.SetRightBorderColor(borders.Right.Color.XL);
            }
            foreach (IXLCell cell in range.LastRow().Cells())
            {
                cell.Style.Border.SetBottomBorder(borders.Bottom.Style).Border.SetBottomBorderColor(borders.Bottom.Color.XL);
            }
            int rows = range.RowCount();
            int columns = range.ColumnCount();
            foreach (IXLCell cell in range.Cells())
            {
                int row = cell.Address.RowNumber - range.FirstRow().RowNumber();
                int column = cell.Address.ColumnNumber - range.FirstColumn().ColumnNumber();
                if (row < rows - 1)
                {
                    cell.Style.Border.SetBottomBorder(borders.InsideHorizontal.Style).Border.SetBottomBorderColor(borders.InsideHorizontal.Color.XL);
                }
                if (column < columns - 1)
                {
                    cell.Style.Border.SetRightBorder(borders.InsideVertical.Style).Border.SetRightBorderColor(borders.InsideVertical.Color.XL);
                }
                bool up = borders.DiagonalUp.Style != XLBorderStyleValues.None;
                bool down = borders.DiagonalDown.Style != XLBorderStyleValues.None;
                cell.Style.Border.DiagonalUp = up;
                cell.Style.Border.DiagonalDown = down;
                if (up || down)
                {
                    // ClosedXML keeps one diagonal style and colour per cell, unlike Telerik's
                    // separate up and down borders, so when both are set, DiagonalUp's style and
                    // colour serve both lines.
                    CellBorder diagonal = up ? borders.DiagonalUp : borders.DiagonalDown;
                    cell.Style.Border.SetDiagonalBorder(diagonal.Style).Border.SetDiagonalBorderColor(diagonal.Color.XL);
                }
            }
        }

        public void SetFill(PatternFill fill)
        {
            range.Style.Fill.SetPatternType(XLFillPatternValues.Solid);
            range.Style.Fill.SetBackgroundColor(XLColor.FromArgb(fill.PatternColor.A, fill.PatternColor.R, fill.PatternColor.G, fill.PatternColor.B));
        }
    }
}
