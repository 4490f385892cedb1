/*
 * Contract for writing content into a ClosedXML workbook as a worksheet, starting at a given row.
 */
using ClosedXML.Excel;

namespace MelvaVex.BCommon
{
	public interface ISupportsExcelWorksheet
	{
		void CreateAsWorkSheet(XLWorkbook wb, int idx, string fname, int startRow);
	}
}
