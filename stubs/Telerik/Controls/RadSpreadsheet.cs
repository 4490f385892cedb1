// Stand-in for Telerik UI for WPF (RadSpreadsheet), which no package registry here serves. The
// control is a read-only WPF DataGrid that shows the cells of its workbook's active worksheet.
using System;
using System.Data;
using System.Windows.Controls;
using System.Windows.Threading;
using ClosedXML.Excel;
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Holds a workbook and shows its active worksheet (the first) from cell A1, one grid column
    /// per sheet column. Whoever takes the active worksheet to write to it gets the grid redrawn
    /// once the writing is done.
    /// </summary>
    public class RadSpreadsheet : DataGrid
    {
        private bool redrawPending;

        public RadSpreadsheet()
        {
            IsReadOnly = true;
            CanUserAddRows = false;
            AutoGenerateColumns = true;
        }

        public Workbook Workbook { get; } = new Workbook();

        public Worksheet ActiveWorksheet
        {
            get
            {
                if (!redrawPending)
                {
                    redrawPending = true;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)Redraw);
                }
                return Workbook.ActiveWorksheet;
            }
        }

        private void Redraw()
        {
            redrawPending = false;
            DataTable cells = new DataTable();
            IXLWorksheet sheet = Workbook.ActiveWorksheet?.XL;
            int rows = sheet?.LastRowUsed()?.RowNumber() ?? 0;
            int columns = sheet?.LastColumnUsed()?.ColumnNumber() ?? 0;
            if (rows > 0 && columns > 0)
            {
                for (int c = 1; c <= columns; c++)
                {
                    cells.Columns.Add(XLHelper.GetColumnLetterFromNumber(c));
                }
                for (int r = 1; r <= rows; r++)
                {
                    DataRow row = cells.NewRow();
                    for (int c = 1; c <= columns; c++)
                    {
                        row[c - 1] = sheet.Cell(r, c).GetFormattedString();
                    }
                    cells.Rows.Add(row);
                }
            }
            ItemsSource = cells.DefaultView;
        }
    }
}
