/*
 * Builds a two-variable correlation summary from a DataTableModel. The model overload of Calculate
 * picks a column layout and copies three string columns (independent value, dependent value,
 * weight) into a grid. The grid overload drops rows with any non-numeric cell and parses the rest
 * into IV, DV and CNT. The array overload then copies covariance, eigen data and the fitted line
 * from the model's precomputed covariance into fields and a display table. Serilaze and the
 * BsonDocument constructor round-trip part of the result, and every Calculate reports failure as
 * false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BCommon;
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;
using Telerik.Windows.Controls;

namespace MelvaVex.Models
{
    public class DJCorrelator
    {
        /// <summary>
        /// Usable row count; after the grid overload it counts only rows that passed the numeric
        /// check, so it can be smaller than IV.Length, whose unused trailing entries stay 0.
        /// </summary>
        public int rows;
        public double[] IV;
        public double[] DV;
        public double[] CNT;
        /// <summary>
        /// These statistics are copied from the model's Covariance, not computed from IV and DV.
        /// </summary>
        public double correlation;
        public double covariance;
        double variance_iv;
        double variance_dv;
        public double m;
        public double b;
        public double ev1x;
        public double ev1y;
        public double ev2x;
        public double ev2y;
        public double lamda1;
        public double lamda2;
        public double e1percent;
        public double e2percent;
        public DataTable dataTable;
        /// <summary>
        /// Labels from the third data column, kept in step with the rows that pass the numeric
        /// check; modelRow holds each kept row's index in the original grid.
        /// </summary>
        public List<string> clusters;
        public List<int> modelRow;
        public DataTableModel lastModel;
        public string title = "";

        public DJCorrelator() { }

        /// <summary>
        /// Reads back the keys Serilaze writes; correlation, eigen data and clusters are not
        /// stored, so they keep their defaults, as does every field when doc is null.
        /// </summary>
        public DJCorrelator(BsonDocument doc)
        {
            if (doc != null)
            {
                title = doc["title"].AsString;
                rows = doc["rows"].AsInt32;
                CNT = BMongoTools.BsonDoubleArrayToList(doc, "CNT").ToArray();
                DV = BMongoTools.BsonDoubleArrayToList(doc, "DV").ToArray();
                IV = BMongoTools.BsonDoubleArrayToList(doc, "IV").ToArray();
                m = doc["m"].AsDouble;
                b = doc["b"].AsDouble;
                dataTable = BMongoTools.DeserializeDataTable(doc, "dataTable");
            }
        }

        /// <summary>
        /// Returns true only when the first rows entries all parse; a parse failure or a list
        /// shorter than rows throws inside the try and yields false.
        /// </summary>
        bool AllNumeric(int rows, List<string> list)
        {
            try
            {
                for (int i = 0; i < rows; i++)
                    double.Parse(list[i]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only clears flags, so calling it once per column leaves a row true only when all its
        /// columns parse; parsing uses the current culture.
        /// </summary>
        void CheckNumeric(int rows, List<string> list, bool[] ok)
        {
            for (int i = 0; i < rows; i++)
            {
                if (!double.TryParse(list[i], out double v))
                    ok[i] = false;
            }
        }

        /// <summary>
        /// The first matching layout wins; a total row, when present, is dropped by trimming the
        /// last row, and any exception returns false.
        /// </summary>
        internal bool Calculate(DataTableModel model, bool normalizeX0, bool normalizeX1)
        {
            try
            {
                if ((model.fieldEntries != null) && (model.fieldEntries.Count >= 2))
                    title = model.fieldEntries[0].GetFieldName() + " x " + model.fieldEntries[1].GetFieldName();

                rows = 0;
                List<List<string>> grid;
                // Exactly three columns and one data column: the model grid is used as is, column
                // 0 as IV, 1 as DV, 2 as weight.
                if ((model.columns == 3) && (model.dataColumns == 1))
                {
                    rows = model.rows;
                    if (model.hasTotalRow)
                        rows--;
                    grid = model.grid;
                    return Calculate(model, rows, grid, null, normalizeX0, normalizeX1);
                }

                if ((model.columns >= 3) && (model.dataColumns == 2))
                {
                    rows = model.rows;
                    if (model.hasTotalRow)
                        rows--;
                    grid = new List<List<string>> { new List<string>(), new List<string>(), new List<string>() };
                    // Data columns are the last dataColumns columns: with 5 columns and 2 data
                    // columns, first is 3, so columns 3 and 4 become IV and DV, each weighted "1".
                    int first = model.columns - model.dataColumns;
                    for (int r = 0; r < rows; r++)
                    {
                        grid[0].Add(model.grid[first][r]);
                        grid[1].Add(model.grid[first + 1][r]);
                        grid[2].Add("1");
                    }
                    return Calculate(model, rows, grid, null, normalizeX0, normalizeX1);
                }

                if ((model.columns >= 4) && (model.dataColumns == 3))
                {
                    rows = model.rows;
                    if (model.hasTotalRow)
                        rows--;
                    grid = new List<List<string>> { new List<string>(), new List<string>(), new List<string>() };
                    int first = model.columns - model.dataColumns;
                    // As the two-column case, plus the third data column becomes each row's
                    // cluster label.
                    clusters = new List<string>();
                    for (int r = 0; r < rows; r++)
                    {
                        grid[0].Add(model.grid[first][r]);
                        grid[1].Add(model.grid[first + 1][r]);
                        grid[2].Add("1");
                        clusters.Add(model.grid[first + 2][r]);
                    }
                    return Calculate(model, rows, grid, clusters, normalizeX0, normalizeX1);
                }

                // Cross-tab fallback: column 0 holds row labels and each later column is a
                // category. Each numeric, non-zero cell becomes one observation, so "5" under
                // header B on row "r2" yields IV "B", DV "r2", weight "5".
                int modelRows = model.rows;
                int modelColumns = model.columns;
                // A trailing total column also implies a total row, so the last column and last
                // row are both dropped; the columns > 0 test keeps the index from being -1.
                if ((modelColumns > 0) && model.headerInfo[modelColumns - 1].isTotalColumn)
                {
                    modelRows--;
                    modelColumns--;
                }
                grid = new List<List<string>> { new List<string>(), new List<string>(), new List<string>() };
                for (int c = 1; c < modelColumns; c++)
                {
                    for (int r = 0; r < modelRows; r++)
                    {
                        double v = 0;
                        if (double.TryParse(model.grid[c][r], out v) && (v != 0))
                        {
                            grid[0].Add(model.headerInfo[c].name);
                            grid[1].Add(model.grid[0][r]);
                            grid[2].Add(model.grid[c][r]);
                        }
                    }
                }
                rows = grid[0].Count;
                return Calculate(model, rows, grid, null, normalizeX0, normalizeX1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when dtm and its covariance exist; the arrays are only stored. Matrix
        /// entry [0,0] is the IV variance, [1,1] the DV variance, [0,1] their covariance, and the
        /// first eigenvector is row 0.
        /// </summary>
        public bool Calculate(DataTableModel dtm, double[] _IV, double[] _DV, double[] _CNT, bool normalizeX0, bool normalizeX1)
        {
            try
            {
                lastModel = dtm;
                IV = _IV;
                DV = _DV;
                CNT = _CNT;
                int count = IV.Length;
                if ((dtm != null) && (dtm.covariance != null))
                {
                    DataTableModel.Covariance cv = dtm.covariance;
                    covariance = cv.covariance_matrix[0, 1];
                    variance_iv = cv.covariance_matrix[0, 0];
                    variance_dv = cv.covariance_matrix[1, 1];
                    correlation = cv.correlation;
                    ev1x = cv.eigenvectors[0, 0];
                    ev1y = cv.eigenvectors[0, 1];
                    ev2x = cv.eigenvectors[1, 0];
                    ev2y = cv.eigenvectors[1, 1];
                    lamda1 = cv.eigenvalues[0];
                    lamda2 = cv.eigenvalues[1];
                    e1percent = cv.contribution[0];
                    e2percent = cv.contribution[1];
                    m = cv.lgrad;
                    b = cv.lconst;

                    // Rebuilt on each success for display; "#.000" drops a leading zero, so 0.5
                    // shows as ".500".
                    dataTable = new DataTable();
                    dataTable.Columns.Add("Property");
                    dataTable.Columns.Add("Value 1");
                    dataTable.Columns.Add("Value 2");
                    dataTable.Rows.Add(new object[] { "correlation", correlation.ToString("#.000"), "" });
                    dataTable.Rows.Add(new object[] { "Y=", m.ToString("#.000") + "X", "+" + b.ToString("#.000") });
                    dataTable.Rows.Add(new object[] { "covariance_matrix", variance_iv.ToString("#.000"), covariance.ToString("#.000") });
                    dataTable.Rows.Add(new object[] { "", covariance.ToString("#.000"), variance_dv.ToString("#.000") });
                    dataTable.Rows.Add(new object[] { "eigenvectors", ev1x.ToString("#.000"), ev2x.ToString("#.000") });
                    dataTable.Rows.Add(new object[] { "", ev1y.ToString("#.000"), ev2y.ToString("#.000") });
                    dataTable.Rows.Add(new object[] { "eigenvalues", lamda1.ToString("#.000"), lamda2.ToString("#.000") });
                    dataTable.Rows.Add(new object[] { "contribution", e1percent.ToString("#.000"), e2percent.ToString("#.000") });
                    return true;
                }
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Writes the keys the BsonDocument constructor reads; the display table is added only when
        /// one exists.
        /// </summary>
        internal BsonDocument Serilaze()
        {
            BsonDocument doc = new BsonDocument();
            doc["title"] = title;
            doc["rows"] = rows;
            doc["CNT"] = BMongoTools.ArrayToBSonArray(CNT);
            doc["DV"] = BMongoTools.ArrayToBSonArray(DV);
            doc["IV"] = BMongoTools.ArrayToBSonArray(IV);
            doc["m"] = m;
            doc["b"] = b;
            if (dataTable != null)
                doc["dataTable"] = BMongoTools.SerialzeDataTable(dataTable);
            return doc;
        }

        /// <summary>
        /// Keeps rows where all three cells parse. With 3 rows and DV "n/a" on row 1, ok is
        /// [true,false,true], rows becomes 2, IV[0..1] hold rows 0 and 2 and IV[2] stays 0. A grid
        /// column shorter than _rows makes it return false.
        /// </summary>
        internal bool Calculate(DataTableModel dtm, int _rows, List<List<string>> _grid, List<string> _clusters, bool normalizeX0, bool normalizeX1)
        {
            try
            {
                lastModel = dtm;
                rows = _rows;
                IV = new double[rows];
                DV = new double[rows];
                CNT = new double[rows];

                bool[] ok = new bool[rows];
                Array.Fill(ok, true);
                CheckNumeric(rows, _grid[0], ok);
                CheckNumeric(rows, _grid[1], ok);
                CheckNumeric(rows, _grid[2], ok);

                List<List<string>> valid = new List<List<string>>();
                for (int i = 0; i < 3; i++)
                    valid.Add(new List<string>());

                // Without labels, clusters and modelRow keep earlier values. Replacing the field
                // leaves _clusters on the list passed in, so the field itself can be passed.
                if (_clusters != null)
                {
                    clusters = new List<string>();
                    modelRow = new List<int>();
                }
                for (int r = 0; r < rows; r++)
                {
                    if (ok[r])
                    {
                        valid[0].Add(_grid[0][r]);
                        valid[1].Add(_grid[1][r]);
                        valid[2].Add(_grid[2][r]);
                        if (_clusters != null)
                        {
                            clusters.Add(_clusters[r]);
                            modelRow.Add(r);
                        }
                    }
                }
                rows = valid[0].Count;
                for (int r = 0; r < rows; r++)
                {
                    IV[r] = double.Parse(valid[0][r]);
                    DV[r] = double.Parse(valid[1][r]);
                    CNT[r] = double.Parse(valid[2][r]);
                }
                return Calculate(dtm, IV, DV, CNT, normalizeX0, normalizeX1);
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Rescales d in place to weighted z-scores: mean is sum(d*c)/sum(c), deviation
        /// sqrt(sum(d*d*c)/sum(c) - mean^2). For d = [1,3], c = [1,1]: mean 2, deviation 1, result
        /// [-1,1]. A zero total or deviation gives NaN or infinity, not an exception.
        /// </summary>
        void Normalize(int rows, double[] d, double[] c)
        {
            try
            {
                double total = 0;
                double sum = 0;
                double sumSquares = 0;
                for (int i = 0; i < rows; i++)
                {
                    total += c[i];
                    sum += d[i] * c[i];
                    sumSquares += d[i] * d[i] * c[i];
                }
                double mean = sum / total;
                double deviation = Math.Sqrt(sumSquares / total - mean * mean);
                for (int i = 0; i < rows; i++)
                    d[i] = (d[i] - mean) / deviation;
            }
            catch
            { }
        }

        internal void ScatterPlot(DataTableModel dtm, RadCartesianChart chtScatter)
        {
            ChartFromModel.ScatterPlot(null, dtm, 0, this, chtScatter, true);
        }

        /// <summary>
        /// CompareTo negates the weight comparison, so sorting puts larger c first: weights 2 and 5
        /// sort as 5, 2; a non-IDVPair argument throws InvalidCastException.
        /// </summary>
        class IDVPair : IComparable
        {
            public double x;
            public double y;
            public double c;

            public int CompareTo(object obj)
            {
                return -c.CompareTo(((IDVPair)obj).c);
            }
        }
    }
}
