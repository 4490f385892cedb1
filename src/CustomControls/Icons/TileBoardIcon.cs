using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelvaVex.Icons
{
    /// <summary>
    /// The tile board symbol: four rounded tiles in a two by two grid, painted with Fill and scaled
    /// to the space it is given.
    /// </summary>
    public class TileBoardIcon : Shape
    {
        private static readonly Geometry tiles = CreateTiles();

        public TileBoardIcon()
        {
            Stretch = Stretch.Uniform;
        }

        private static Geometry CreateTiles()
        {
            GeometryGroup group = new GeometryGroup();
            group.Children.Add(new RectangleGeometry(new Rect(0, 0, 10, 10), 1.5, 1.5));
            group.Children.Add(new RectangleGeometry(new Rect(12, 0, 10, 10), 1.5, 1.5));
            group.Children.Add(new RectangleGeometry(new Rect(0, 12, 10, 10), 1.5, 1.5));
            group.Children.Add(new RectangleGeometry(new Rect(12, 12, 10, 10), 1.5, 1.5));
            group.Freeze();
            return group;
        }

        protected override Geometry DefiningGeometry
        {
            get { return tiles; }
        }
    }
}
