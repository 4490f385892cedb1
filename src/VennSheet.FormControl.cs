/*
 * Gives VennSheet its host wiring and a record type for placed reports. RecordedReport holds a
 * report document together with its worksheet, row, column and size. It round-trips through
 * BsonDocument and can be listed as a DataTable, one row per record. The IFormControl members keep
 * the title and description and pass title changes to whichever owner is set, a window or a tab.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Controls;
using BCommon;
using MongoDB.Bson;

namespace MelvaVex
{

    /// <summary>
    /// Interaction logic for VennSheet.xaml
    /// </summary>
    public partial class VennSheet : UserControl, IFormControl
    {
        /// <summary>
        /// Records one report placed on a sheet: its document, the worksheet index, row and column,
        /// its size and an identifier.
        /// </summary>
        public class RecordedReport
        {
            public RecordedReport()
            {
                // New records are version 2; the BsonDocument constructor keeps whatever version
                // was stored.
                version = 2;
            }

            /// <summary>
            /// "report", "rowIndex", "columnIndex" and "worksheetIndex" must be present with the
            /// right types. Type, name and uid fall back to defaults, and a record without a uid
            /// gets a fresh one each time it is loaded.
            /// </summary>
            public RecordedReport(BsonDocument doc)
            {
                version = doc.GetAsInt("version");
                report = doc["report"].AsBsonDocument;
                rowIndex = doc["rowIndex"].AsInt32;
                columnIndex = doc["columnIndex"].AsInt32;
                worksheetIndex = doc["worksheetIndex"].AsInt32;
                type = doc.GetStringOrDefault("type", "Report");
                name = doc.GetStringOrDefault("name", "");
                uid = doc.GetStringOrDefault("uid", ObjectId.GenerateNewId().ToString());
                width = doc.GetAsInt("width");
                height = doc.GetAsInt("height");
            }

            /// <summary>
            /// A null list, or any exception while building the table, gives an empty table with no
            /// columns.
            /// </summary>
            internal static DataTable GetDataTable(List<RecordedReport> recordedReportDrops)
            {
                try
                {
                    if (recordedReportDrops != null)
                    {
                        DataTable ret = new DataTable();
                        // Only Index is typed as int; the other columns default to strings, so the
                        // numbers are stored as text. Index is the record's position in the list,
                        // not a stored value.
                        ret.Columns.Add("Index",typeof(int));
                        ret.Columns.Add("Name");
                        ret.Columns.Add("Worksheet");
                        ret.Columns.Add("Row");
                        ret.Columns.Add("Column");
                        ret.Columns.Add("Type");
                        ret.Columns.Add("Width");
                        ret.Columns.Add("Height");
                        int index = 0;
                        foreach (RecordedReport r in recordedReportDrops)
                        {
                            ret.Rows.Add(index, r.name, r.worksheetIndex, r.rowIndex, r.columnIndex, r.type,r.width,r.height);
                            index++;
                        }

                        return ret;
                    }
                }
                catch { }
                return new DataTable();
            }

            /// <summary>
            /// Writes every key the BsonDocument constructor reads, so Serialize followed by that
            /// constructor gives back the same field values.
            /// </summary>
            internal BsonDocument Serialize()
            {
                return new BsonDocument
                {
                    {"uid", uid },
                    {"report",report },
                    {"version",version},
                    {"rowIndex",rowIndex},
                    {"type",type},
                    {"name",name},
                    {"columnIndex",columnIndex},
                    {"worksheetIndex",worksheetIndex},
                    {"width",width},
                    {"height",height}
                };
            }

            public int version;
            public BsonDocument report;
            public int rowIndex;
            public int columnIndex;
            public int worksheetIndex;
            public int width;
            public int height;
            /// <summary>
            /// Every new record gets its own identifier unless a stored uid replaces it.
            /// </summary>
            public string uid = ObjectId.GenerateNewId().ToString();
            public string type = "Report";
            public string name = "";
        }

        #region IFormControl

        private System.Windows.Window ownerWindow = null;
        private CustomControls.TabItemTool ownerTab = null;
        /// <summary>
        /// Used as the title until a host or caller sets another.
        /// </summary>
        private string title = "Venn";
        private string description = "";

        public void PaletteUpdating()
        {
            UISystem.Style(this);
        }

        public void IFCSetOwner(System.Windows.Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(CustomControls.TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {
        }

        public void IFCMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        public void IFCRedrawControl()
        {
        }

        public void IFCSetTitle(string t)
        {
            // The title is stored and then shown by the owner window if there is one, otherwise by
            // the owner tab.
            title = t;
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetTitle()
        {
            // The owner's current title comes first, then the tab label, and only then the stored
            // field. The returned title can differ from the field if the host renamed it.
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return title;
        }

        public string IFCGetDescription()
        {
            return description;
        }

        public void IFCSetDescription(string d)
        {
            description = d;
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        public bool AnswersWhatsThis()
        {
            return false;
        }

        public string WhatsThis()
        {
            return "";
        }

        public int GetMinWidth()
        {
            // The minimum size this control asks its host for is 400 by 300.
            return 400;
        }

        public int GetMinHeight()
        {
            return 300;
        }

        public PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        #endregion
    }
}
