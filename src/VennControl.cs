using DJServer.BCommon;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelvaVex
{
    /// <summary>
    /// A Venn of two or three data sets: their overlap counted as the overlap tool counts it, and
    /// drawn on a VennSheet from the counts of the result.
    /// </summary>
    public class VennControl : OverlapFormControlEx
    {
        private static readonly Color[] colors = { Colors.SteelBlue, Colors.IndianRed, Colors.SeaGreen };
        private VennSheet sheet = null;

        public VennControl() : this(null)
        {
        }

        public VennControl(Report report) : base("Venn", report)
        {
            maxSets = 3;
            controlPanel.SetButtonVisibility("AsVenn", Visibility.Collapsed);
        }

        /// <summary>
        /// Each row of the overlap holds "1" in the column of each set it lies in, then its count;
        /// the rows give the counts keyed by their sets ("A", "AB", "ABC" ...) that the sheet
        /// draws, on a new sheet in the result grid's place. Without such counts the grid shows.
        /// </summary>
        protected override void ShowModel(DataTableModel model)
        {
            base.ShowModel(model);
            Grid grid = (Grid)Content;
            if (sheet != null)
                grid.Children.Remove(sheet);
            sheet = null;
            int n = sets.Count;
            BsonDocument counts = new BsonDocument();
            if (model != null && (n == 2 || n == 3) && model.grid.Count > n)
            {
                int rows = model.grid[n].Count - (model.hasTotalRow ? 1 : 0);
                for (int r = 0; r < rows; r++)
                {
                    string key = "";
                    for (int c = 0; c < n; c++)
                    {
                        if (r < model.grid[c].Count && model.grid[c][r] == "1")
                            key += "ABC"[c];
                    }
                    if (key != "")
                        counts[key] = model.grid[n][r];
                }
            }
            resultControl.Visibility = counts.ElementCount > 0 ? Visibility.Collapsed : Visibility.Visible;
            if (counts.ElementCount == 0)
                return;
            sheet = new VennSheet();
            Grid.SetRow(sheet, 2);
            grid.Children.Add(sheet);
            List<string> names = new List<string> { sets[0].name, sets[1].name, n == 3 ? sets[2].name : "" };
            sheet.PopulateWith(counts, names, colors.Select(c => (Brush)new SolidColorBrush(c)).ToList());
        }
    }
}
