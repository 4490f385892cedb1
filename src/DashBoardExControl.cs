using BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// The dashboard as saved reports of type "MelvaVex.DashBoardExControl" name it: a tile board of
    /// report entries, laid out and run by DashBoardTilesControl, whose saved form ("entries") it shares.
    /// Also holds the entry type of the boards; the styling it hands to embedded controls is in
    /// DashBoardExControl.FormStyling.cs.
    /// </summary>
    public partial class DashBoardExControl : DashBoardTilesControl
    {
        /// <summary>
        /// Report types that can't be placed in a dashboard tile: the sized boards. A tiles
        /// dashboard can, and shows in its tile through a TileboardContainer.
        /// </summary>
        public static readonly string[] BadDashboardTypes = new string[]
        {
            "MelvaVex.DashBoardWindowEx",
            "MelvaVex.DashBoardWindowExContrl",
            "MelvaVex.DashBoardExControl"
        };

        /// <summary>
        /// Tile backgrounds of a board whose palette is cycled, tile after tile.
        /// </summary>
        private static readonly Color[] cycledBackgrounds = new Color[]
        {
            Color.FromRgb(0xE3, 0xF2, 0xFD), Color.FromRgb(0xE8, 0xF5, 0xE9), Color.FromRgb(0xFF, 0xF3, 0xE0),
            Color.FromRgb(0xF3, 0xE5, 0xF5), Color.FromRgb(0xFC, 0xE4, 0xEC), Color.FromRgb(0xE0, 0xF7, 0xFA)
        };

        private int sizeIndex;
        private bool constructing = false;
        private bool cycledPalette = false;

        /// <summary>
        /// A new board of empty tiles, sizeDefinition ("3x3") columns by rows; sizeIndex is the
        /// number of that size among the board sizes.
        /// </summary>
        public DashBoardExControl(int _sizeIndex, string _sizeDefinition) : base()
        {
            sizeIndex = _sizeIndex;
            sizeDefinition = _sizeDefinition;
            int columns = GetColumns();
            rtv.ColumnsCount = columns;
            while (dashboardEntries.Count < columns * GetRows())
                AddControl();
            DesignMode_Click(null, null);
        }

        public DashBoardExControl(Report report) : base(report)
        {
            sizeIndex = BMongoTools.GetAsInt(report.def, "sizeIndex");
            sizeDefinition = BMongoTools.GetString(report.def, "sizeDefinition");
            cycledPalette = BMongoTools.GetBooleanOrFalse(report.def, "cyclePalette");
            rtv.ColumnsCount = GetColumns();
            Loaded += DashBoardExControl_Loaded;
        }

        private int GetColumns()
        {
            int columns;
            if (sizeDefinition != null && int.TryParse(sizeDefinition.Split('x')[0], out columns) && columns > 0)
                return columns;
            return 2;
        }

        private int GetRows()
        {
            int rows;
            string[] parts = sizeDefinition != null ? sizeDefinition.Split('x') : new string[0];
            if (parts.Length > 1 && int.TryParse(parts[1], out rows) && rows > 0)
                return rows;
            return GetColumns();
        }

        /// <summary>
        /// Runs after the board's own load has calculated its tiles: a cycled palette gives each
        /// tile its own background.
        /// </summary>
        private void DashBoardExControl_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= DashBoardExControl_Loaded;
            if (!cycledPalette)
                return;
            for (int i = 0; i < dashboardEntries.Count; i++)
            {
                if (dashboardEntries[i].control == null)
                    continue;
                FormStyling styling = new FormStyling();
                styling.background = new SolidColorBrush(cycledBackgrounds[i % cycledBackgrounds.Length]);
                dashboardEntries[i].control.AdoptStyle(ref styling);
            }
        }

        /// <summary>
        /// The board is built in code to be saved as a report: reports placed in it are not
        /// calculated.
        /// </summary>
        public void SetConstructingMode()
        {
            constructing = true;
        }

        /// <summary>
        /// Adds a row of empty tiles.
        /// </summary>
        public void AddConstructingRow()
        {
            for (int i = 0; i < GetColumns(); i++)
                AddControl();
            DesignMode_Click(null, null);
        }

        /// <summary>
        /// Places the report in the tile at pos; the tile shows it under the report's name.
        /// </summary>
        public void AddConstructingReport(int pos, Report report)
        {
            DashboardEntry entry = dashboardEntries[pos];
            entry.report = report.Serialize();
            if (!constructing)
                CalculateEntry(entry);
        }

        public void SetConstructedCycledPalette()
        {
            cycledPalette = true;
        }

        public BsonDocument SerializeReport(int idx, string n, string d, object srcControl = null)
        {
            return ((ICanSerializeReport)this).SerializeReport(idx, n, d, srcControl);
        }

        /// <summary>
        /// The board's size and palette mode are saved with its tiles.
        /// </summary>
        protected override Report GetReport(string filename, string description)
        {
            Report r = base.GetReport(filename, description);
            r.def["sizeIndex"] = sizeIndex;
            if (sizeDefinition != null)
                r.def["sizeDefinition"] = sizeDefinition;
            if (cycledPalette)
                r.def["cyclePalette"] = true;
            return r;
        }

        /// <summary>
        /// Opens the report on its own, as it shows when it is placed in a dashboard.
        /// </summary>
        public static void PreviewReport(Report report)
        {
            if (report != null)
                Report.OpenReportInWindowOrTable(report);
        }

        /// <summary>
        /// One tile of a board: the report it shows, the control that renders it, the renderer's
        /// saved state and title, and its place in the grid.
        /// </summary>
        public class DashboardEntry
        {
            public BsonDocument report;
            public IEmbeddedDisplayControl control;
            public ICanSerializeReport window;
            public BsonDocument controlState;
            public string controlTitle;
            public RadTileViewItem rtvi;
            public int row;
            public int column;
            public int rowSpan = 1;
            public int columnSpan = 1;

            /// <summary>
            /// Reads an entry as Serialize writes it; a document that is not one gives null.
            /// </summary>
            public static DashboardEntry Create(BsonDocument doc)
            {
                if (doc == null)
                    return null;
                DashboardEntry entry = new DashboardEntry();
                if (doc.Contains("report") && doc["report"].IsBsonDocument)
                    entry.report = doc["report"].AsBsonDocument;
                if (doc.Contains("controlState") && doc["controlState"].IsBsonDocument)
                    entry.controlState = doc["controlState"].AsBsonDocument;
                if (doc.Contains("controlTitle") && doc["controlTitle"].IsString)
                    entry.controlTitle = doc["controlTitle"].AsString;
                entry.row = doc.GetValue("row", 0).ToInt32();
                entry.column = doc.GetValue("column", 0).ToInt32();
                entry.rowSpan = doc.GetValue("rowSpan", 1).ToInt32();
                entry.columnSpan = doc.GetValue("columnSpan", 1).ToInt32();
                return entry;
            }

            /// <summary>
            /// The renderer's current state and title are taken from a tile that shows a report;
            /// an empty slot keeps only its place, and a report not yet shown keeps what it has.
            /// </summary>
            public BsonDocument Serialize()
            {
                if (report != null && control != null && !(control is DataGridEmptyControl))
                {
                    controlState = control.GetSerializedState();
                    controlTitle = control.GetTitle();
                }
                if (control != null)
                {
                    row = control.ExternalGridRow;
                    column = control.ExternalGridColumn;
                    rowSpan = control.ExternalGridRowSpan;
                    columnSpan = control.ExternalGridColumnSpan;
                }

                BsonDocument doc = new BsonDocument();
                if (report != null)
                    doc["report"] = report;
                if (controlState != null)
                    doc["controlState"] = controlState;
                if (controlTitle != null)
                    doc["controlTitle"] = controlTitle;
                doc["row"] = row;
                doc["column"] = column;
                doc["rowSpan"] = rowSpan;
                doc["columnSpan"] = columnSpan;
                return doc;
            }
        }
    }
}
