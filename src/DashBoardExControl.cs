using MelvaVex.BCommon;
using MongoDB.Bson;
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
        /// Report types that can't be placed in a dashboard tile: the boards themselves.
        /// </summary>
        public static readonly string[] BadDashboardTypes = new string[]
        {
            "MelvaVex.DashBoardWindowEx",
            "MelvaVex.DashBoardWindowExContrl",
            "MelvaVex.DashBoardExControl",
            "MelvaVex.DashBoardTilesControl"
        };

        public DashBoardExControl(Report report) : base(report)
        {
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
            /// an empty slot keeps only its place.
            /// </summary>
            public BsonDocument Serialize()
            {
                if (report != null && control != null)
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
