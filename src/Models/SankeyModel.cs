/*
 * Turns a table model into weighted source-to-target links for a Sankey diagram. GetTriplets walks
 * each pair of adjacent field columns and, for every row, adds a link from the left cell to the
 * right cell to a TripletSet, weighted by the column just past the last field. TripletSet merges
 * links with the same endpoints by summing their weights. The merged links are then copied into
 * one flat list.
 */
using System.Collections.Generic;
using DJServer.BCommon;

namespace MelvaVex.Models
{
    public class SKTriplet
    {
        public string a;
        public string b;
        public double v;
        internal SKTriplet Copy()
        {
            return new SKTriplet() { a = this.a, b = this.b, v = this.v };
        }
    }

    public class TripletSet
    {
        public List<SKTriplet> triplets = new List<SKTriplet>();

        /// <summary>
        /// Values that don't parse as a double are dropped; a repeated pair accumulates, so adding
        /// ("x","y","2") then ("x","y","3") leaves one triplet with v 5.
        /// </summary>
        internal void Add(string a, string b, string sv)
        {
            double v;
            if (double.TryParse(sv, out v))
            {
                foreach (SKTriplet item in triplets)
                {
                    if (item.a == a && item.b == b)
                    {
                        item.v += v;
                        return;
                    }
                }
                var trip = new SKTriplet();
                trip.a = a;
                trip.b = b;
                trip.v = v;
                triplets.Add(trip);
            }
        }
    }

    public class SankeyModel
    {
        DataTableModel model;//records,fields
        public SankeyModel(DataTableModel dtm)
        {
            model = dtm;
        }

        public List<SKTriplet> GetTriplets()
        {
            try
            {
                List<SKTriplet> triplets = new List<SKTriplet>();
                if (model != null)
                {
                    if (model.pivot != null)
                        return null;
                    if (model.fieldEntries == null)
                        return null;

                    int fcnt = model.fieldEntries.Count;
                    // An empty grid makes this index throw, and the catch then returns null.
                    int rcnt = model.grid[0].Count;
                    // Dropping one from the count leaves the grid's last row out of the loop.
                    if (model.hasTotalRow)
                        rcnt--;
                    if (rcnt * fcnt > SystemMetadata.SankeyLimit)
                        return triplets;

                    List<TripletSet> tsets = new List<TripletSet>();
                    // With n fields there are n-1 column pairs, so a single field yields no links.
                    for (int f = 0; f < fcnt - 1; f++)
                    {
                        var ts = new TripletSet();
                        for (int r = 0; r < rcnt; r++)
                        {
                            string a = model.grid[f][r];
                            string b = model.grid[f + 1][r];
                            string v = model.grid[fcnt][r];
                            // The 1-based column prefix keeps equal labels in different columns
                            // apart, as "1:East" and "2:East".
                            ts.Add((f + 1).ToString() + ":" + a, (f + 2).ToString() + ":" + b, v);
                        }
                        tsets.Add(ts);
                    }


                    foreach (var ts in tsets)
                    {
                        foreach (SKTriplet item in ts.triplets)
                        {
                            triplets.Add(item.Copy());
                        }
                    }

                    return triplets;
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
