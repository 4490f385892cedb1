using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelvaVex
{
    /// <summary>
    /// A Venn of two or three data sets: the sets drawn as overlapping circles, and their overlap
    /// counted as the overlap tool counts it.
    /// </summary>
    public class VennControl : OverlapFormControlEx
    {
        private static readonly Color[] colors = { Colors.SteelBlue, Colors.IndianRed, Colors.SeaGreen };
        private readonly Canvas diagram = new Canvas { Width = 260, Height = 200, Margin = new Thickness(4) };

        public VennControl() : this(null)
        {
        }

        public VennControl(Report report) : base("Venn", report)
        {
            maxSets = 3;
            controlPanel.SetButtonVisibility("AsVenn", Visibility.Collapsed);
            setupPanel.Children.Add(diagram);
        }

        protected override void ShowSetup()
        {
            base.ShowSetup();
            diagram.Children.Clear();
            // Circle centres: two sets side by side, a third below between them.
            Point[] centres = { new Point(95, 80), new Point(165, 80), new Point(130, 130) };
            for (int i = 0; i < sets.Count && i < 3; i++)
            {
                Ellipse circle = new Ellipse
                {
                    Width = 120,
                    Height = 120,
                    Fill = new SolidColorBrush(Color.FromArgb(80, colors[i].R, colors[i].G, colors[i].B)),
                    Stroke = new SolidColorBrush(colors[i])
                };
                Canvas.SetLeft(circle, centres[i].X - 60);
                Canvas.SetTop(circle, centres[i].Y - 60);
                diagram.Children.Add(circle);
                TextBlock name = new TextBlock { Text = sets[i].name, Foreground = new SolidColorBrush(colors[i]), FontWeight = FontWeights.Bold };
                Canvas.SetLeft(name, i == 0 ? 0 : (i == 1 ? 190 : 100));
                Canvas.SetTop(name, i == 2 ? 185 : 0);
                diagram.Children.Add(name);
            }
        }
    }
}
