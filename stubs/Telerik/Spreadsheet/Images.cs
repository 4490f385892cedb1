// Stand-in for Telerik UI for WPF (spreadsheet pictures), which no package registry here serves.
// A floating image hands on to a ClosedXML picture placed at its cell when it is added to the
// worksheet's shapes.
using System.IO;
using ClosedXML.Excel;

namespace Telerik.Windows.Documents.Spreadsheet.Model.Shapes
{
    public class FloatingImage
    {
        public FloatingImage(Worksheet worksheet, CellIndex cellIndex, double offsetX, double offsetY)
        {
            CellIndex = cellIndex;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        internal CellIndex CellIndex { get; }

        internal double OffsetX { get; }

        internal double OffsetY { get; }

        public Telerik.Windows.Documents.Media.ImageSource ImageSource { get; set; }
    }

    public class ShapeCollection
    {
        private readonly Worksheet sheet;

        internal ShapeCollection(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// The picture goes on the sheet with its top left corner at the image's cell and offset.
        /// </summary>
        public void Add(FloatingImage image)
        {
            using (MemoryStream stream = new MemoryStream(image.ImageSource.Data))
            {
                sheet.XL.AddPicture(stream)
                    .MoveTo(sheet.XL.Cell(image.CellIndex.RowIndex + 1, image.CellIndex.ColumnIndex + 1), (int)image.OffsetX, (int)image.OffsetY);
            }
        }
    }
}

namespace Telerik.Windows.Documents.Media
{
    public class ImageSource
    {
        /// <summary>
        /// The stream is read at once, so it may be closed after.
        /// </summary>
        public ImageSource(Stream stream, string extension)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Data = copy.ToArray();
            }
            Extension = extension;
        }

        internal byte[] Data { get; }

        internal string Extension { get; }
    }
}
