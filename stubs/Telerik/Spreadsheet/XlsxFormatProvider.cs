// Stand-in for Telerik UI for WPF (xlsx format provider), which no package registry here serves.
// Reading and writing hand on to ClosedXML.
using System.IO;
using ClosedXML.Excel;
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx
{
    public class XlsxFormatProvider
    {
        public Workbook Import(byte[] input)
        {
            return new Workbook(new XLWorkbook(new MemoryStream(input)));
        }

        public void Export(Workbook workbook, Stream output)
        {
            workbook.XL.SaveAs(output);
        }
    }
}
