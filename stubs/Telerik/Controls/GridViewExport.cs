// Stand-in for Telerik UI for WPF (grid export and column widths), which no package registry
// here serves.
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public enum ExportFormat
    {
        Csv,
        Html,
        ExcelML,
    }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }

        public bool ShowColumnHeaders { get; set; }
    }

    public enum GridViewLengthUnitType
    {
        Auto,
    }

    /// <summary>A column width; it converts to and from WPF's DataGridLength.</summary>
    public struct GridViewLength
    {
        private readonly DataGridLength length;

        public GridViewLength(double pixels)
        {
            length = new DataGridLength(pixels);
        }

        public GridViewLength(double value, GridViewLengthUnitType type)
        {
            length = new DataGridLength(value, type == GridViewLengthUnitType.Auto ? DataGridLengthUnitType.Auto : DataGridLengthUnitType.Pixel);
        }

        private GridViewLength(DataGridLength length)
        {
            this.length = length;
        }

        public static implicit operator DataGridLength(GridViewLength value)
        {
            return value.length;
        }

        public static implicit operator GridViewLength(DataGridLength value)
        {
            return new GridViewLength(value);
        }
    }
}
