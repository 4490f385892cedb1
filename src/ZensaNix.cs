using Telerik.Windows.Documents.Spreadsheet.Model;
using System.Collections.Generic;

namespace MelvaVex
{
    /// <summary>
    /// A workbook view for exports: the sheet of VennSheet (and its recorded report drops), filled
    /// with a data audit or with pictures of a dashboard's tiles.
    /// </summary>
    public partial class ZensaNix : VennSheet
    {
        private static readonly string[] auditColumns = { "Table", "Field", "Description", "Type", "Discrete", "% Discrete", "Nulls", "% Nulls", "Enhanced", "DataType", "Size", "FieldType", "Sorted", "Min", "Max", "Width", "AvgWidth", "MaxWidth", "Method" };

        /// <summary>
        /// Loads the sheet's markup; a second load (from a VennSheet constructor that does it too)
        /// does nothing.
        /// </summary>
        public ZensaNix()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        /// <summary>
        /// Writes the audit rows the audit shows (after its filters), one field a row, under a bold
        /// header row, in the columns of the audit grid.
        /// </summary>
        internal void PopulateWith(DataAuditControl audit)
        {
            Worksheet sheet = radSpreadsheet.ActiveWorksheet;
            for (int c = 0; c < auditColumns.Length; c++)
            {
                sheet.Cells[0, c, 0, c].SetValue(auditColumns[c]);
                sheet.Cells[0, c, 0, c].SetIsBold(true);
            }
            List<DataAuditControl.AuditInfo> rows = audit.GetAuditInfo();
            if (rows == null)
                return;
            for (int r = 0; r < rows.Count; r++)
            {
                DataAuditControl.AuditInfo a = rows[r];
                if (a == null)
                    continue;
                object[] values = { a.Table, a.Field, a.Description, a.Type, a.Discrete, a.PercentDiscrete, a.Nulls, a.NullsPercent, a.Enhanced, a.DataType, a.Size, a.FieldType, a.Sorted, a.Min, a.Max, a.Width, a.AvgWidth, a.MaxWidth, a.Method };
                for (int c = 0; c < values.Length; c++)
                    sheet.Cells[r + 1, c, r + 1, c].SetValue(values[c]?.ToString() ?? "");
            }
        }
    }
}
