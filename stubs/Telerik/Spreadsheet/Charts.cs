// Stand-in for Telerik UI for WPF (spreadsheet charts), which no package registry here serves.
// ClosedXML writes no charts: a chart shape holds what the program sets and is kept on its
// worksheet, but is not saved with the workbook.
using Telerik.Windows.Documents.Model.Drawing.Charts;

namespace Telerik.Windows.Documents.Spreadsheet.Model.Shapes
{
    public class FloatingChartShape
    {
        public FloatingChartShape(Worksheet worksheet, CellIndex cellIndex, CellRange chartDataRange, params ChartType[] chartTypes)
        {
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public DocumentChart Chart { get; } = new DocumentChart();
    }

    public class DocumentChart
    {
        public object Legend { get; set; }

        public object Title { get; set; }
    }
}

namespace Telerik.Windows.Documents.Model.Drawing.Charts
{
    public enum ChartType
    {
        Bar,
    }
}
