using System.IO;
using Telerik.Windows.Documents.Spreadsheet.Model;
using Telerik.Windows.Documents.Spreadsheet.Model.Shapes;

namespace MelvaVex
{
    public partial class ZensaNix
    {
        private const int cellsPerTileRow = 20;
        private const int cellsPerTileColumn = 8;

        /// <summary>
        /// Places the picture in the file on the sheet, at the block of cells that stands for the
        /// given dashboard grid row and column. The file is read at once, so it may be deleted after.
        /// </summary>
        internal void AddImage(string file, int row, int column)
        {
            Worksheet sheet = radSpreadsheet.ActiveWorksheet;
            FloatingImage image = new FloatingImage(sheet, new CellIndex(row * cellsPerTileRow, column * cellsPerTileColumn), 0, 0);
            using (FileStream stream = File.OpenRead(file))
            {
                image.ImageSource = new Telerik.Windows.Documents.Media.ImageSource(stream, "jpg");
            }
            sheet.Shapes.Add(image);
        }
    }
}
