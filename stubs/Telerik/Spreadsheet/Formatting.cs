// Stand-in for Telerik UI for WPF (spreadsheet formatting), which no package registry here
// serves. Each value hands on to its ClosedXML counterpart.
using System.Windows.Media;
using ClosedXML.Excel;
using Telerik.Documents.Common.Model;

namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>A cell position, zero-based.</summary>
    public class CellIndex
    {
        public CellIndex(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        internal int RowIndex { get; }

        internal int ColumnIndex { get; }
    }

    /// <summary>The cells from one index to another, both included.</summary>
    public class CellRange
    {
        public CellRange(int fromRowIndex, int fromColumnIndex, int toRowIndex, int toColumnIndex)
        {
            FromIndex = new CellIndex(fromRowIndex, fromColumnIndex);
            ToIndex = new CellIndex(toRowIndex, toColumnIndex);
        }

        internal CellIndex FromIndex { get; }

        internal CellIndex ToIndex { get; }
    }

    public class ColumnWidth
    {
        /// <summary>
        /// This stub ignores isCustom, while Telerik's ColumnWidth keeps it as IsCustom.
        /// </summary>
        public ColumnWidth(double value, bool isCustom)
        {
            Value = value;
        }

        internal double Value { get; }
    }

    public class RowHeight
    {
        /// <summary>
        /// This stub ignores isCustom, while Telerik's RowHeight keeps it as IsCustom.
        /// </summary>
        public RowHeight(double value, bool isCustom)
        {
            Value = value;
        }

        internal double Value { get; }
    }

    public enum RadHorizontalAlignment
    {
        Center,
    }

    public enum RadVerticalAlignment
    {
        Center,
    }

    public enum CellBorderStyle
    {
        None,
        Medium,
    }

    public class CellBorder
    {
        public CellBorder(CellBorderStyle style, ThemableColor color)
        {
            Style = style == CellBorderStyle.Medium ? XLBorderStyleValues.Medium : XLBorderStyleValues.None;
            Color = color;
        }

        internal XLBorderStyleValues Style { get; }

        internal ThemableColor Color { get; }
    }

    public class CellBorders
    {
        public CellBorders(CellBorder left, CellBorder top, CellBorder right, CellBorder bottom,
            CellBorder insideHorizontal, CellBorder insideVertical, CellBorder diagonalUp, CellBorder diagonalDown)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
            InsideHorizontal = insideHorizontal;
            InsideVertical = insideVertical;
            DiagonalUp = diagonalUp;
            DiagonalDown = diagonalDown;
        }

        internal CellBorder Left { get; }

        internal CellBorder Top { get; }

        internal CellBorder Right { get; }

        internal CellBorder Bottom { get; }

        internal CellBorder InsideHorizontal { get; }

        internal CellBorder InsideVertical { get; }

        internal CellBorder DiagonalUp { get; }

        internal CellBorder DiagonalDown { get; }
    }

    public enum PatternType
    {
        Solid,
    }

    public class PatternFill
    {
        /// <summary>
        /// Only the pattern colour is kept, and the pattern type and background colour are dropped,
        /// unlike Telerik's PatternFill, which keeps all three.
        /// </summary>
        public PatternFill(PatternType patternType, Color patternColor, Color backgroundColor)
        {
            PatternColor = patternColor;
        }

        internal Color PatternColor { get; }
    }
}

namespace Telerik.Documents.Common.Model
{
    public class ThemableColor
    {
        public ThemableColor(Color color)
        {
            XL = XLColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        internal XLColor XL { get; }
    }
}
