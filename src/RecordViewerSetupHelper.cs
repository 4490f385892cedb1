using MongoDB.Bson;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Edits the layout of a record view in its setup grid: the first grid row holds the column
    /// headers, every further row is one entry, one cell per column. With a trend column, the column
    /// whose header is the trend name is reported as the trend column.
    /// </summary>
    public class RecordViewerSetupHelper
    {
        private DataGrid grid;
        private bool withTrendColumn;
        private DataTable table = new DataTable();

        public RecordViewerSetupHelper(DataGrid _grid, bool _withTrendColumn)
        {
            grid = _grid;
            withTrendColumn = _withTrendColumn;
            grid.AutoGenerateColumns = true;
            grid.CanUserAddRows = false;
            grid.CanUserSortColumns = false;
            Bind();
        }

        private void Bind()
        {
            grid.ItemsSource = null;
            grid.ItemsSource = table.DefaultView;
        }

        public void SetupAddRow_Click(object sender, RoutedEventArgs e)
        {
            AddRow(false);
        }

        public void SetupAddColumn_Click(object sender, RoutedEventArgs e)
        {
            AddColumn(false);
        }

        /// <summary>
        /// Adds an entry row; the header row is made first when the grid is empty. With init set,
        /// nothing is added to a grid that already has an entry.
        /// </summary>
        public void AddRow(bool init)
        {
            if (table.Columns.Count == 0)
                table.Columns.Add("C1");
            if (table.Rows.Count == 0)
                table.Rows.Add(table.NewRow());
            if (init && table.Rows.Count > 1)
                return;
            DataRow row = table.NewRow();
            for (int c = 0; c < table.Columns.Count; c++)
                row[c] = "";
            table.Rows.Add(row);
            Bind();
        }

        /// <summary>
        /// Adds a column with a header of its own; with init set, nothing is added to a grid that
        /// already has one.
        /// </summary>
        public void AddColumn(bool init)
        {
            if (init && table.Columns.Count > 0)
                return;
            string name = "C" + (table.Columns.Count + 1);
            table.Columns.Add(name);
            if (table.Rows.Count == 0)
                table.Rows.Add(table.NewRow());
            table.Rows[0][name] = "Column " + table.Columns.Count;
            for (int r = 1; r < table.Rows.Count; r++)
                table.Rows[r][name] = "";
            Bind();
        }

        public void SetState(string reportTable, List<string> headers, BsonArray entries, int trendColumnIndex = -1)
        {
            table = new DataTable();
            int columns = headers != null ? headers.Count : 0;
            if (entries != null)
            {
                foreach (BsonValue entry in entries)
                {
                    if (entry.IsBsonArray && entry.AsBsonArray.Count > columns)
                        columns = entry.AsBsonArray.Count;
                }
            }
            for (int c = 0; c < columns; c++)
                table.Columns.Add("C" + (c + 1));

            DataRow headerRow = table.NewRow();
            for (int c = 0; c < columns; c++)
                headerRow[c] = headers != null && c < headers.Count ? headers[c] : "";
            table.Rows.Add(headerRow);

            if (entries != null)
            {
                foreach (BsonValue entry in entries)
                {
                    DataRow row = table.NewRow();
                    if (entry.IsBsonArray)
                    {
                        BsonArray cells = entry.AsBsonArray;
                        for (int c = 0; c < columns; c++)
                            row[c] = c < cells.Count ? cells[c].ToString() : "";
                    }
                    table.Rows.Add(row);
                }
            }
            Bind();
        }

        /// <summary>
        /// Reads the grid back; false when it holds no column or no entry, so there is nothing to
        /// calculate.
        /// </summary>
        public bool GetState(ref List<string> headers, ref BsonArray entries)
        {
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (table.Columns.Count == 0 || table.Rows.Count < 2)
                return false;

            List<string> newHeaders = new List<string>();
            for (int c = 0; c < table.Columns.Count; c++)
                newHeaders.Add(table.Rows[0][c]?.ToString() ?? "");

            BsonArray newEntries = new BsonArray();
            for (int r = 1; r < table.Rows.Count; r++)
            {
                BsonArray cells = new BsonArray();
                for (int c = 0; c < table.Columns.Count; c++)
                    cells.Add(table.Rows[r][c]?.ToString() ?? "");
                newEntries.Add(cells);
            }
            headers = newHeaders;
            entries = newEntries;
            return true;
        }

        public bool GetState(ref List<string> headers, ref BsonArray entries, ref int trendColumnIndex, ref string trendColumnName)
        {
            if (!GetState(ref headers, ref entries))
                return false;
            if (withTrendColumn)
                trendColumnIndex = headers.IndexOf(trendColumnName);
            return true;
        }
    }
}
