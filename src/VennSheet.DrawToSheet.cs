using MelvaVex.BCommon;
using DJServer.BCommon;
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
        /// Lays out the overlap summary on the active worksheet only; it writes cells and never
        /// clears them, so values from an earlier run outside the new layout stay in place.
        /// </summary>
        internal void PopulateOverlap(DataTableModel model)
        {
            // fill sheet
            Worksheet sheet = radSpreadsheet.ActiveWorksheet;
            // The field count sets how many header columns and row blocks are drawn; with zero
            // fields only the fixed labels and formatting are written.
            int fields = model.fieldEntries.Count;

            FillCellText(new CellRange(2, 5, 2, 5), sheet, "Summary", true);
            FillCellText(new CellRange(2, 2, 2, 2), sheet, "Slices", true);
            FillCellText(new CellRange(3, 2, 3, 2), sheet, "Universe", true);
            FillCellText(new CellRange(4, 2, 4, 2), sheet, "Resolution Table", true);
            FillCellText(new CellRange(2, 4, 2, 4), sheet, "Quantities", true);
            // With three fields this label reads "3-Way".
            FillCellText(new CellRange(6, 2, 6, 2), sheet, fields.ToString() + "-Way", true);

            for (int i=0; i<fields;i++)
            {
                string entryName = model.fieldEntries[i].name;
                // Field headers start at column 6, one column per field, so the bordered and
                // filled area, which stops at column 8, covers three fields.
                FillCellText(new CellRange(2, 6+i, 2, 6+i), sheet, entryName, true);
                FillCellText(new CellRange(5, 6 + i, 5, 6 + i), sheet, model.fieldEntries[i].GetTableName(), true);

                // The result of this lookup is not used by anything below it.
                var validate = global::BCommon.BMongoTools.GetDocumentOrNull(model.associatedData, "model");

                // Each field gets a block of seven rows starting at row 7, so field 0 sits at row
                // 7, field 1 at row 14 and field 2 at row 21; the borders down to row 28 cover
                // four such blocks.
                FillCellText(new CellRange(7 + i * 7, 2, 7 + i * 7, 2), sheet, entryName, true);
                FillCellText(new CellRange(7 + i * 7, 3, 7 + i * 7, 3), sheet, "Population", true);

                FillCellText(new CellRange(8 + i * 7, 3, 8 + i * 7, 3), sheet, "No Overlap", false);
            }

            ThemableColor yellowColor = new ThemableColor(System.Windows.Media.Color.FromArgb(255, 155, 89, 182));
            // The grey and orange colours share the same value, so only the grey one is used for
            // borders.
            ThemableColor greyColor = new ThemableColor(System.Windows.Media.Color.FromArgb(255, 44, 62, 80));
            ThemableColor orangeColor = new ThemableColor(System.Windows.Media.Color.FromArgb(255, 44, 62, 80));

            sheet.Columns[2].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[3].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[4].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[5].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[6].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[7].SetWidth(new ColumnWidth(120, false));
            sheet.Columns[8].SetWidth(new ColumnWidth(120, false));

            // Row 2 holds the field names, so it is made taller and centred to fit the header
            // text.
            sheet.Rows[2].SetHeight(new RowHeight(60, true));
            sheet.Rows[2].SetHorizontalAlignment(RadHorizontalAlignment.Center);
            sheet.Rows[2].SetVerticalAlignment(RadVerticalAlignment.Center);


            CellBorders bordersLeftRightTopBottom = new CellBorders(
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.Medium, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor),
                    new CellBorder(CellBorderStyle.None, greyColor));

            // Borders are applied in sequence and overlapping ranges are overwritten, so the later
            // calls decide the borders for the cells they share.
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

            sheet.Cells[2, 2, 28, 4].SetBorders(bordersResolution);

            CellBorders bordersQuantities = new CellBorders(
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.Medium, greyColor),
                        new CellBorder(CellBorderStyle.None, yellowColor),
                        new CellBorder(CellBorderStyle.None, greyColor),
                        new CellBorder(CellBorderStyle.None, greyColor));

            // This goes last, so it sets the borders of the header rows 2 to 6.
            sheet.Cells[2, 2, 6, 8].SetBorders(bordersQuantities);

            // The fill has an alpha of 0x94, so it is partly transparent over the sheet
            // background.
            PatternFill pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromArgb(0x94, 0x94, 0x94, 0x94), Colors.Transparent);
            sheet.Cells[2, 2, 5, 5].SetFill(pf);
            sheet.Cells[1, 5, 1, 8].SetFill(pf);

            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0x00), Colors.Transparent);
            // Columns 6, 7 and 8 each get their own colour in rows 2 to 5, which are the header
            // cells of the first three fields.
            sheet.Cells[2, 6, 5, 6].SetFill(pf);

            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x00), Colors.Transparent);
            sheet.Cells[2, 7, 5, 7].SetFill(pf);

            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0x91, 0xD2, 0xFF), Colors.Transparent);
            sheet.Cells[2, 8, 5, 8].SetFill(pf);

            pf = new PatternFill(PatternType.Solid, System.Windows.Media.Color.FromRgb(0xFC, 0xF2, 0xC1), Colors.Transparent);
            sheet.Cells[6, 2, 6, 8].SetFill(pf);
        }

        void GetSheetFromServer()
        {

        }

      

        #endregion
    }
}
