/*
 * Fills a WPF user control that shows a Venn diagram of two or three sets from a document of
 * counts. PopulateWith is the entry point: it stores the set names, turns each count into a
 * key/text entry and reads one base colour per set from the brushes. It then derives two lighter
 * shades of each colour and hands the entries to the three-set or two-set layout.
 */
namespace MelvaVex
{
    using MongoDB.Bson;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using static System.Net.Mime.MediaTypeNames;
    using Color = System.Windows.Media.Color;
    using Paint = System.Windows.Media.Brush;

    /// <summary>
    /// Interaction logic for VennSheet.xaml
    /// </summary>
    public partial class VennSheet :UserControl,IFormControl, MelvaVex.BCommon.IEmbeddedDisplayControl, MelvaVex.BCommon.ICanSerializeReport
    {
        /// <summary>
        /// One count of the Venn: the name of its element in the counts document ("A", "AB",
        /// "ABC" ... for the sets and their overlaps) and its value as text.
        /// </summary>
        internal class VennGridEntry
        {
            public string Key { get; set; }
            public string number { get; set; }
        }

        /// <summary>
        /// An empty CName is what selects the two-set layout in PopulateWith.
        /// </summary>
        private string AName = "";
        private string BName = "";
        private string CName = "";

        /// <summary>
        /// For each set, the plain colour is the brush colour, "2" is blended 20% toward white and
        /// "3" is blended 50% toward white.
        /// </summary>
        private Color colorA;
        private Color colorA2;
        private Color colorA3;
        private Color colorB;
        private Color colorB2;
        private Color colorB3;
        private Color colorC;
        private Color colorC2;
        private Color colorC3;

        public VennSheet()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Needs at least three set names and three brushes, and each of the first three brushes
        /// must be a SolidColorBrush, or the cast throws.
        /// </summary>
        internal void PopulateWith(BsonDocument counts, List<string> setNames, List<Brush> brushlist)
        {
            this.AName = setNames[0];
            this.BName = setNames[1];
            this.CName = setNames[2];

            List<VennGridEntry> entries = new();
            // Entries keep the document's element order, and every value becomes text through
            // ToString.
            foreach (BsonElement e in counts.Elements)
            {
                entries.Add(new VennGridEntry()
                {
                    Key = e.Name,
                    number = e.Value.ToString()
                });
            }

            SolidColorBrush color = (SolidColorBrush)brushlist[0];
            this.colorA = color.Color;
            SolidColorBrush color2 = (SolidColorBrush)brushlist[1];
            this.colorB = color2.Color;
            SolidColorBrush color3 = (SolidColorBrush)brushlist[2];
            this.colorC = color3.Color;

            this.colorA2 = LightenColor(this.colorA, 0.2f);
            this.colorA3 = LightenColor(this.colorA, 0.5f);

            this.colorB2 = LightenColor(this.colorB, 0.2f);
            this.colorB3 = LightenColor(this.colorB, 0.5f);

            this.colorC2 = LightenColor(this.colorC, 0.2f);
            this.colorC3 = LightenColor(this.colorC, 0.5f);

            // Only an empty third name gives two sets; any other name gives three.
            if (CName != "")
            {
                Populatefor3(entries);
            }
            else
            {
                Populatefor2(entries);
            }
        }

        /// <summary>
        /// Each channel moves toward 255 by the given fraction, for example R=100 at 0.2 gives
        /// 100+155*0.2=131, and alpha is kept.
        /// </summary>
        private static System.Windows.Media.Color LightenColor(System.Windows.Media.Color color, float amount)
        {
            // amount is between 0 (no change) and 1 (fully white)
            byte r = (byte)System.Math.Min(255, color.R + (255 - color.R) * amount);
            byte g = (byte)System.Math.Min(255, color.G + (255 - color.G) * amount);
            byte b = (byte)System.Math.Min(255, color.B + (255 - color.B) * amount);
            return System.Windows.Media.Color.FromArgb(color.A, r, g, b);
        }
    }
}
