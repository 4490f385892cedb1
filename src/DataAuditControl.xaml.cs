/*
 * Shows a project audit in a WPF user control: one row per field with distinct-value and null
 * counts, percentages, type and width details, plus side grids for tables, joins and data sets.
 * Populate fetches the details through an AGetDetailsEx call, Complete turns each part into a
 * DataTable, and ProcessAudit builds the AuditInfo rows that gAudit shows through the shared
 * auditInfo list, which must be refilled and then rebound. Selecting a row drives the profile
 * panel and the stats grid, and a right-click opens a menu of viewers, inspection scripts and
 * admin commands. The same data can be exported to an Excel workbook with optional per-field
 * profile sheets and charts, saved and restored through GetDataModel and SetModel, or dragged out
 * as a field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MongoDB.Bson;
using MelvaVex;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using BCommon;
using ClosedXML.Excel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using System.Windows.Data;
using DJServer.BCommon;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for DataAuditControl.xaml
    /// </summary>
	public partial class DataAuditControl : UserControl, IFormControl, IEmbeddedDisplayControl, ISupportsExcelWorksheet
	{
		/// <summary>
		/// Title target: IFCSetTitle and IFCGetTitle use the window when it is set and only fall
		/// back to the tab when it is not.
		/// </summary>
		Window ownerWindow = null;
		TabItemTool ownerTab = null;

        /// <summary>
        /// Set on every call of FillGridFromHDPair or FillGridFromHDPairExcel, so they hold the
        /// headers and flat cell list of whichever part was converted most recently, not the field
        /// part in particular.
        /// </summary>
        public List<string> headers;
		public List<string> data;
		public List<string> keys;
		/// <summary>
		/// Last stats result, written by the CalculateStats callback; rows is the count of
		/// key/value pairs to read from keys and values.
		/// </summary>
		public List<string> values;
		public long rows;

		public bool isAdminSystem = false;

        // drag data
        double drag_x;
		double drag_y;

		/// <summary>
		/// Created in the constructor with this class's type name and handed out by
		/// IFormControl.GetPropertyPanel.
		/// </summary>
		PropPanelBase ppb = new PropPanelBase();

        /// <summary>
        /// Field part as converted by Complete; it is stored in and restored from the data model
        /// but not bound to a grid here.
        /// </summary>
        DataTable dtEx = new DataTable();
		/// <summary>
		/// Table part: column 1 holds a field count and column 2 a record count per table, which
		/// Export totals on the Tables sheet.
		/// </summary>
		DataTable dtTablePart = new DataTable();
        DataTable dtTablePartEx = new DataTable();
        DataTable dtJoinPart = new DataTable();
		DataTable dtDataSetPartEx = new DataTable();

		/// <summary>
		/// Per-table record counts rebuilt by ProcessAudit on each load so field percentages can be
		/// computed; shared out through GetTableInfo.
		/// </summary>
		FoundTables foundTables = new FoundTables();

        /// <summary>
        /// Table prefix of the first column of each converted row, cleared and refilled only when a
        /// conversion is called with populateField set.
        /// </summary>
        private List<string> tables = new List<string>();

        int indexInParent;
        object ownerContainer;

        /// <summary>
        /// Matches any run of whitespace; built once and reused by ReplaceWhitespace.
        /// </summary>
        private static readonly Regex sWhitespace = new Regex(@"\s+");

        /// <summary>
        /// Five parallel lists in which index i of each list describes the same table; Add appends
        /// to every list and Clear empties every list, so the counts stay equal and Size can use
        /// the name list alone.
        /// </summary>
        public class FoundTables
        {
			private List<string> name = new List<string>();
			private List<int> fields = new List<int>();
			private List<long> records = new List<long>();
            private List<string> package = new List<string>();
            private List<string> home = new List<string>();
            
            public void Add(string n, int f, long r, string p, string h)
            {
				name.Add(n);
				records.Add(r);
				fields.Add(f);
				package.Add(p);
				home.Add(h);
			}
			/// <summary>
			/// Linear search by table name; with duplicate names the first entry wins, and -1 for
			/// an unknown name tells ProcessAudit to leave the percentages at 0.
			/// </summary>
			public long Recs(string n)
			{
				int x = name.IndexOf(n);
				if (x != -1)
					return records[x];
				return -1;
			}

			internal void Clear()
			{
				name.Clear();
				records.Clear();
				fields.Clear();
				home.Clear();
				package.Clear();
			}

			/// <summary>
			/// Positional getters over the parallel lists; a position outside 0 to Size()-1 throws
			/// from the list indexer.
			/// </summary>
			internal int Fields(int r)
			{
				return fields[r];
			}
			internal long Records(int r)
			{
				return records[r];
			}
			internal string Table(int r)
			{
				return name[r];
			}

			internal string Home(int r)
			{
				return home[r];
			}
			internal string Package(int r)
			{
				return package[r];
			}

			internal int Size()
			{
				return name.Count;
			}
		}

		public void IFCSetDescription(string d) { }
		public void IFCRedrawControl() { }
        public void IFCSetOwner(Window w) { ownerWindow = w; }
		public void IFCSetOwner(TabItemTool t) { ownerTab = t; }
		public void IFCWindowClosing() { }

		/// <summary>
		/// Writes the title to the owning window if there is one, otherwise to the tab label; with
		/// neither set the call does nothing.
		/// </summary>
		public void IFCSetTitle(string t)
		{
			if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

		public string IFCGetDescription()
		{
			return "no description";
		}

		/// <summary>
		/// Reads the title from the same owner IFCSetTitle writes to, so a title set with no owner
		/// is not remembered and "Data Audit" comes back.
		/// </summary>
		public string IFCGetTitle()
		{
			if (ownerWindow != null)
				return ownerWindow.Title;
            else if (ownerTab != null)
                return ownerTab.GetLabel();

            return "Data Audit";
		}

		public string IFCGetDatasetAsText() { return ""; }

        public void IFCMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Backing list bound directly as gAudit.ItemsSource; every change to it needs
        /// gAudit.Rebind before the grid shows it.
        /// </summary>
        private List<AuditInfo> auditInfo = new List<AuditInfo>();
        public bool bIncTables = true;
        public bool bIncJoins = true;
        CustomProfileSorter customSorterTables = new CustomProfileSorter();

        /// <summary>
        /// Returns the backing list itself when the grid shows as many items as the list holds;
        /// when the counts differ, as under an active filter, it returns a new list of the grid's
        /// current items in grid order instead.
        /// </summary>
        public List<AuditInfo> GetAuditInfo()
        {
            if (auditInfo != null)
            {
                if (auditInfo.Count==gAudit.Items.Count)
                    return auditInfo;

                List<AuditInfo> auditInfo2 = new List<AuditInfo>();
                foreach (object o in gAudit.Items)
                {
                    auditInfo2.Add(o as AuditInfo);
                }
                return auditInfo2;
            }
            return null;
        }

        /// <summary>
        /// One field's audit row; the grid binds these properties. A Discrete of -1 is left
        /// unadjusted by ProcessAudit and makes gAudit_SelectionChanged skip the profile and stats.
        /// </summary>
        public class AuditInfo
        {
            public string Table { get; set; }
            public string Field { get; set; }
            public long Discrete { get; set; }
            public double PercentDiscrete { get; set; }
            public long Nulls { get; set; }
            public double NullsPercent { get; set; }
            public string Enhanced { get; set; }
            public string Type { get; set; }
            public string DataType { get; set; }
            public string Size { get; set; }
            public string FieldType { get; set; }
            public string Sorted { get; set; }
            public string Min { get; set; }
            public string Max { get; set; }
            public int Width { get; set; }
            public string Description { get; set; }
            public double AvgWidth { get; set; }
            public int MaxWidth { get; set; }
            public string Method { get; set; }

            /// <summary>
            /// Joins table and field with a dot, for example "Sales" and "Region" give
            /// "Sales.Region"; CalculateProfile splits this back apart.
            /// </summary>
            internal string GetExtendedName()
            {
                return Table + "." + Field;
            }

            /// <summary>
            /// Writes every property except Sorted and Type under keys equal to the property names;
            /// Deserialize reads the same keys, so a restored row keeps its previous Sorted and
            /// Type values.
            /// </summary>
            internal BsonDocument Serialize()
            {
                BsonDocument doc = new BsonDocument();

                doc["Table"]=Table;
                doc["Field"] = Field;
                doc["Discrete"] = Discrete;
                doc["PercentDiscrete"] = PercentDiscrete;
                doc["Nulls"] = Nulls;
                doc["NullsPercent"] = NullsPercent;
                doc["Enhanced"] = Enhanced;
                doc["Type"] = Type;
                doc["DataType"] = DataType;
                doc["Size"] = Size;
                doc["FieldType"] = FieldType;
                doc["Min"] = Min;
                doc["Max"] = Max;
                doc["Width"] = Width;
                doc["AvgWidth"] = AvgWidth;
                doc["Description"] = Description;
                doc["MaxWidth"] = MaxWidth;
                doc["Method"] = Method;
                return doc;
            }

            /// <summary>
            /// Each property passes its current value as the fallback to GetOrDefault, while
            /// AvgWidth falls back to -1. An exception stops at that key: properties read before it
            /// keep their new values, later ones their old ones, and the error is swallowed.
            /// </summary>
            internal void Deserialize(BsonDocument doc)
            {
                try
                {
                    Table = BMongoTools.GetOrDefault(Table, doc, "Table");
                    Field = BMongoTools.GetOrDefault(Field, doc, "Field");
                    Discrete = BMongoTools.GetOrDefault(Discrete, doc, "Discrete");
                    PercentDiscrete = BMongoTools.GetOrDefault(PercentDiscrete, doc, "PercentDiscrete");
                    Nulls = BMongoTools.GetOrDefault(Nulls, doc, "Nulls");
                    NullsPercent = BMongoTools.GetOrDefault(NullsPercent, doc, "NullsPercent");
                    Enhanced = BMongoTools.GetOrDefault(Enhanced, doc, "Enhanced");
                    Type = BMongoTools.GetOrDefault(Type, doc, "Type");
                    DataType = BMongoTools.GetOrDefault(DataType, doc, "DataType");
                    Size = BMongoTools.GetOrDefault(Size, doc, "Size");
                    FieldType = BMongoTools.GetOrDefault(FieldType, doc, "FieldType");
                    Min = BMongoTools.GetOrDefault(Min, doc, "Min");
                    Max = BMongoTools.GetOrDefault(Max, doc, "Max");
                    Width = BMongoTools.GetOrDefault(Width, doc, "Width");
                    MaxWidth = BMongoTools.GetOrDefault(MaxWidth, doc, "MaxWidth");
                    AvgWidth = BMongoTools.GetDoubleOrDefault(doc, "AvgWidth", -1);
                    Method = BMongoTools.GetOrDefault(Method, doc, "Method");
                    Description = BMongoTools.GetOrDefault(Description, doc, "Description");
                }
                catch { }
            }
        }

        /// <summary>
        /// Hands out the live FoundTables object, which the next ProcessAudit clears and refills.
        /// </summary>
        internal FoundTables GetTableInfo()
        {
            return foundTables;
        }
        
        /// <summary>
        /// Builds the audit rows from a finished AGetDetailsEx call: first the per-table record
        /// counts, then one AuditInfo per field row. Any parse or index failure ends the loop in
        /// the catch, keeping the rows already added, and the grid is rebound and shown either way.
        /// A null tablePart throws at once, so no rows are added.
        /// </summary>
        private void ProcessAudit(AGetDetailsEx call)
        {
            auditInfo.Clear();
            foundTables.Clear();

            try
            {
                // The table part is a flat, row-major cell list: cell (i, c) sits at i * columns +
                // c.
                AGetDetailsEx.HDPair td = call.tablePart;
                int rows2 = td.rows;
                for (int i = 0; i < rows2; i++)
                {
                    // Example with 6 columns and i = 2: cells 12 to 17 are read, name from 12,
                    // field count from 13, record count from 14, package from 16 and home from 17;
                    // cell 15 is not used.
                    foundTables.Add(td.data[i * td.columns], Int32.Parse(td.data[i * td.columns + 1]), Int64.Parse(td.data[i * td.columns + 2]), td.data[i * td.columns + 4], td.data[i * td.columns + 5]);
                }


                AGetDetailsEx.HDPair pair = call.fieldPart;
                List<string> h1 = pair.headers;

                // Each cell is routed by its column header, so column order does not matter and
                // headers not listed below are ignored.
                for (int r = 0; r < pair.rows; r++)
                {
                    AuditInfo ai = new AuditInfo();
                    for (int col = 0; col < pair.columns; col++)
                    {
                        string column = h1[col];
                        string field = pair.data[r * pair.columns + col];

                        switch (column)
                        {
                            case "name":
                                // The name is "Table.Field"; for "Sales.Region" Table becomes
                                // "Sales" and Field "Region", and a name with no dot throws from
                                // the index [1].
                                ai.Table = field.Split('.')[0];
                                ai.Field = field.Split('.')[1];
                                break;
                            case "discrete":
                                // Int64.Parse throws on non-numeric text, which ends the whole
                                // loop through the outer catch.
                                ai.Discrete = Int64.Parse(field);
                                break;
                            case "nulls":
                                ai.Nulls = Int64.Parse(field);
                                break;
                            case "enhanced":
                                ai.Enhanced = field;
                                break;
                            case "dtype":
                                ai.DataType = field;
                                break;
                            case "size":
                                ai.Size = field;
                                break;
                            case "ftype":
                                ai.FieldType = field;
                                break;
                            case "avgWidth":
                                ai.AvgWidth = Double.Parse(field);
                                break;
                            case "description":
                                ai.Description = field;
                                break;

                            case "maxWidth":
                                ai.MaxWidth = Int32.Parse(field);
                                break;
                            case "sorted":
                                ai.Sorted = field;
                                break;
                            case "min":
                                ai.Min = field;
                                break;
                            case "max":
                                ai.Max = field;
                                break;
                            case "width":
                                ai.Width = Int32.Parse(field);
                                break;
                            case "method":
                                ai.Method = field;
                                break;
                        }
                    }

                    // Key looked up in the field data formats: "FieldType|DataType|Size", for
                    // example "DISCRETE|INTEGER|4", but continuous fields drop the size and keep
                    // the trailing pipe, giving "CONTINUOUS|DOUBLE|". The right-click menu builds
                    // the same key.
                    string t = "";
                    if (ai.FieldType == "CONTINUOUS")
                        t = ai.FieldType + "|" + ai.DataType + "|";
                    else
                        t = ai.FieldType + "|" + ai.DataType + "|" + ai.Size;

                    ai.Type = SystemMetadata.fieldDataFormats.GetDefinitionDescriptionFromDefinition(t);
                    
                    // Unless the server already adjusted them, counts are reduced by 1 when the
                    // field has nulls and by 2 otherwise: Discrete 12 with 5 nulls becomes 11,
                    // Discrete 12 with no nulls becomes 10. A Discrete of -1 is kept as is.
                    if (!call.discreteAdjusted)
                    {
                        if (ai.Discrete != -1)
                        {
                            if (ai.Nulls > 0)
                                ai.Discrete -= 1;
                            else
                                ai.Discrete -= 2;
                        }
                    }

                    // Percentages are against the table's record count: Discrete 10 and 5 nulls in
                    // a 200-record table give 5.0 and 2.5. They stay 0 when the table is unknown
                    // or the count is not positive.
                    long drecords = foundTables.Recs(ai.Table);
                    ai.PercentDiscrete = 0;
                    ai.NullsPercent = 0;
                    if (drecords != -1)
                    {
                        if (ai.Discrete > 0)
                        {
                            ai.PercentDiscrete = ((double)ai.Discrete * 100 / (double)drecords);
                        }
                        if (ai.Nulls > 0)
                        {
                            ai.NullsPercent = ((double)ai.Nulls * 100 / (double)drecords);
                        }
                    }


                    auditInfo.Add(ai);
                }

            }
            catch
            {
            }

            // Runs after the catch as well, so the grid always shows whatever rows were built; it
            // starts hidden in the constructor and is made visible here.
            gAudit.Rebind();
            gAudit.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Converts a flat header/data pair into a DataTable of string columns and, when a grid is
        /// given, binds it through a ListCollectionView. Numeric-looking text is passed through
        /// BaseTargetSet.nformat and other text is kept as is.
        /// </summary>
        private DataTable FillGridFromHDPair(AGetDetailsEx.HDPair pairInfo, DataGrid grid, bool populateField)
        {
            DataTable dtEx = new DataTable();

            headers = pairInfo.headers;
            data = pairInfo.data;
            int columns = pairInfo.columns;
            int rows = pairInfo.rows;

            // Column names come straight from the headers, so two equal headers make DataTable
            // throw a DuplicateNameException.
            for (int col = 0; col < columns; col++)
                dtEx.Columns.Add(headers[col]);

            if (populateField)
                tables.Clear();

            // One buffer is reused for every row; Rows.Add copies its values into the new row.
            object[] values2 = new object[columns];
            for (int r = 0; r < rows; r++)
            {
                for (int col = 0; col < columns; col++)
                {
                    double value;
                    if (Double.TryParse(data[r * columns + col], out value))
                        values2[col] = BaseTargetSet.nformat(data[r * columns + col]);
                    else
                        values2[col] = data[r * columns + col];
                }
                dtEx.Rows.Add(values2);
                if (populateField)
                    tables.Add(values2[0].ToString().Split('.')[0]);
            }

            if (grid != null)
                grid.ItemsSource = new ListCollectionView(dtEx.DefaultView);
            return dtEx;
        }

        /// <summary>
        /// Excel-oriented conversion: headers lose their whitespace, all-numeric columns become
        /// double columns, and STDNULL cells become DBNull. Any exception returns null, which
        /// Complete stores in the matching table field.
        /// </summary>
        private DataTable FillGridFromHDPairExcel(AGetDetailsEx.HDPair pairInfo, bool populateField)
        {
            try
            {
                DataTable dtEx = new DataTable();

                headers = pairInfo.headers;
                data = pairInfo.data;
                int columns = pairInfo.columns;
                int rows = pairInfo.rows;

                for (int col = 0; col < columns; col++)
                    dtEx.Columns.Add(ReplaceWhitespace(headers[col], ""));

                if (populateField)
                    tables.Clear();

                // First pass: a column is marked as text as soon as one non-null cell fails to
                // parse as a double.
                bool[] foundString = new bool[columns];
                for (int r = 0; r < rows; r++)
                {
                    for (int col = 0; col < columns; col++)
                    {
                        if (data[r * columns + col] != SystemMetadata.STDNULL)
                        {
                            double value;
                            if (!Double.TryParse(data[r * columns + col], out value))
                            {
                                foundString[col] = true;
                            }
                        }
                    }
                }
                //set type; if nothing else found
                for (int col = 0; col < columns; col++)
                {
                    // A column with no text cell, including one holding only STDNULL, is typed
                    // double: "3", STDNULL, "4.5" gives a double column, while "3", "abc" stays a
                    // string column.
                    if (foundString[col] == false)
                    {
                        dtEx.Columns[col].DataType = typeof(double);
                    }
                }

                object[] values2 = new object[columns];
                for (int r = 0; r < rows; r++)
                {
                    for (int col = 0; col < columns; col++)
                    {
                        // Second pass: STDNULL cells become null and numeric text is stored as a
                        // double, so numbers keep their numeric value in the new row.
                        if(data[r * columns + col] == SystemMetadata.STDNULL)
                            values2[col] = null;
                        else
                        {
                            double value;
                            if (Double.TryParse(data[r * columns + col], out value))
                                values2[col] = value;
                            else
                            { 
                                if(foundString[col])
                                    values2[col] = data[r * columns + col];
                                else
                                    values2[col] = null;
                            }
                        }
                    }
                    dtEx.Rows.Add(values2);
                    if (populateField)
                        tables.Add(values2[0].ToString().Split('.')[0]);
                }

                return dtEx;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Sends the selected row's table and field to the profile panel. Nothing happens when the
        /// control is unconnected, nothing is selected or the selection is not an AuditInfo, and
        /// errors are swallowed.
        /// </summary>
        private void CalculateProfile()
        {
            if (unconnected)
                return;

            try
            {
                if (gAudit.SelectedItem == null)
                    return;
                string nn;

                var d = (gAudit.SelectedItem as AuditInfo);
                if(d!=null)
                    nn=d.GetExtendedName();
                else 
                    return;

                // Splits "Table.Field" back into its two parts; only the first two parts are
                // passed on.
                string[] p = nn.Split(".");
                gcontrol.SelectionChangedEvent(p[0],p[1]);
            }
            catch
            {
            }
        }
               
        /// <summary>
        /// Clears the stats grid, then asks the server for statistics on one field and fills the
        /// grid with a two-column Keys/Values table in the callback. The result is also kept in
        /// keys, values, rows and statsdt. Does nothing when the control is unconnected.
        /// </summary>
        private void CalculateStats(string field, BsonDocument targetSet)
        {
            if (unconnected)
                return;

            dtgStats.ItemsSource = null;
            dtgStats.Items.Clear();

            API.Stats(true,UISystem.activeproject, field, targetSet, (_call) =>
            {
                AStats call = (AStats)_call;

                if (call.Succeeded())
                {

                    if (call.Succeeded())
                    {
                        keys=call.keys;
                        values = call.values;
                        rows = call.rows;
                        DataTable dtt=new DataTable();
                        dtt.Columns.Add("Keys");
                        dtt.Columns.Add("Values");
                        // Reads the first rows entries of keys and values, so both lists must hold
                        // at least rows items.
                        for (int ix = 0; ix < rows; ix++)
                        {
                            object[] dd = new object[2];
                            dd[0] = keys[ix];
                            dd[1] = values[ix];
                            dtt.Rows.Add(dd);
                        }
                        dtgStats.ItemsSource = dtt.DefaultView;

                        statsdt=dtt;
                    }
                    else
                    {
                        MessageDialog.Show(this.Name.ToString(), "Error generating stats", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            });
        }

        /// <summary>
        /// Removes or replaces every whitespace run, for example "Avg  Width" with "" gives
        /// "AvgWidth".
        /// </summary>
        public static string ReplaceWhitespace(string input, string replacement)
        {
            return sWhitespace.Replace(input, replacement);
        }

        private DataTable statsdt = null;
        
		/// <summary>
		/// Placement of this control in a hosting grid, stored only for the host to read back;
		/// defaults are row 0, column 0 and a span of 1.
		/// </summary>
		int externalGridColumn = 0;
		int IEmbeddedDisplayControl.ExternalGridColumn
		{
			get
			{
				return externalGridColumn;
			}
			set
			{
				externalGridColumn = value;
			}
		}
        int externalGridRow = 0;
        int IEmbeddedDisplayControl.ExternalGridRow
        {
            get
            {
                return externalGridRow;
            }
            set
            {
                externalGridRow = value;
            }
        }

		int externalGridColumnSpan = 1;
		int IEmbeddedDisplayControl.ExternalGridColumnSpan
        {
            get
			{
				return externalGridColumnSpan;
			}
			set
			{
				externalGridColumnSpan = value;
			}
		}

		int externalGridRowSpan = 1;
		int IEmbeddedDisplayControl.ExternalGridRowSpan
		{
			get
			{
				return externalGridRowSpan;
			}
			set
			{
				externalGridRowSpan = value;
			}
		}
		UserControl IEmbeddedDisplayControl.AsUserControl
		{
			get
			{
				return this;
			}
		}
		string IEmbeddedDisplayControl.GetTitle()
		{
			return "Data audit";
		}
        void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name, string description)
        {
        }

        void IEmbeddedDisplayControl.EnableZoom(bool v)
        {
        }

		void IEmbeddedDisplayControl.EnableExports(bool v)
		{
		}

		void IEmbeddedDisplayControl.EnableGridAndGraph(bool v)
		{
		}

		void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
		{
		}

		void IEmbeddedDisplayControl.MakeTitleReadOnly(bool doit)
        {
        }

		/// <summary>
		/// Packs the control's state into a DataTableModel: each non-null DataTable under its own
		/// field name, plus the audit rows as a BSON array under "auditInfo". SetModel reads the
		/// same keys.
		/// </summary>
		public DataTableModel GetDataModel()
		{
			DataTableModel d = new DataTableModel();

            BsonDocument asd = new BsonDocument();

            if (dtTablePart != null)
                asd["dtTablePart"] = BMongoTools.SerialzeDataTable(dtTablePart);

            if (dtTablePartEx != null)
                asd["dtTablePartEx"] = BMongoTools.SerialzeDataTable(dtTablePartEx);

            if (dtEx != null)
                asd["dtEx"] = BMongoTools.SerialzeDataTable(dtEx);

            if (dtJoinPart != null)
                asd["dtJoinPart"] = BMongoTools.SerialzeDataTable(dtJoinPart);

            if (dtDataSetPartEx != null)
                asd["dtDataSetPartEx"] = BMongoTools.SerialzeDataTable(dtDataSetPartEx);

            // Serializes the full backing list, not only the rows a grid filter leaves visible.
            if (auditInfo != null)
            {
                BsonArray ba = new BsonArray();
                foreach (AuditInfo a in auditInfo)
                    ba.Add(a.Serialize());

                asd["auditInfo"] = ba;
            }


            d.associatedData = asd;
			return d;
		}

        DataTableModel IEmbeddedDisplayControl.GetModel()
        {
            return GetDataModel();
        }

		/// <summary>
		/// Builds a report that records only this control's type name and the current user, with an
		/// empty definition document.
		/// </summary>
		internal BsonDocument SerializeAsReport(int v1, string nm, string dsc)
		{
            Report r = new Report(nm, dsc);
            r.type = "MelvaVex.DataAuditControl";
            r.def = new BsonDocument();
            r.user = Login.GetUserName();

            return r.Serialize();
		}
		BsonDocument IEmbeddedDisplayControl.GetSerializedState()
		{
			return new BsonDocument();
		}

		void IEmbeddedDisplayControl.SetSerializedState(BsonDocument controlState)
		{
		}

		void IEmbeddedDisplayControl.Reset()
        {
        }

		void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument asBsonDocument)
        {
        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            return new BsonDocument();
        }

        /// <summary>
        /// Restores what GetDataModel saved, key by key, so a missing key leaves the current value
        /// untouched. The table, join and data set grids are rebound to the restored tables, while
        /// dtEx and dtTablePartEx are only stored. Any error is swallowed, leaving whatever was
        /// restored before it.
        /// </summary>
        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument report)
        {

            try
            {
                if (model != null)
                {
                    BsonDocument bd = model.associatedData;

                    if (bd.Contains("dtTablePart"))
                    {
                        dtTablePart = BMongoTools.DeserializeDataTable(bd, "dtTablePart");
                        dtgTableDetails.ItemsSource = dtTablePart.DefaultView;
                        dtgTableDetails.Items.Refresh();
                    }
                    if (bd.Contains("dtJoinPart"))
                    {
                        dtJoinPart = BMongoTools.DeserializeDataTable(bd, "dtJoinPart");
                        dtgJoinDetails.ItemsSource = dtJoinPart.DefaultView;
                        dtgJoinDetails.Items.Refresh();
                    }
                    if (bd.Contains("dtEx"))
                    {
                        dtEx = BMongoTools.DeserializeDataTable(bd, "dtEx");
                    }
                    if (bd.Contains("dtTablePartEx"))
                    {
                        dtTablePartEx = BMongoTools.DeserializeDataTable(bd, "dtTablePartEx");
                    }
                    if (bd.Contains("dtDataSetPartEx"))
                    {
                        dtDataSetPartEx = BMongoTools.DeserializeDataTable(bd, "dtDataSetPartEx");
                        dtgDatsSetDetails.ItemsSource = dtDataSetPartEx.DefaultView;
                        dtgDatsSetDetails.Items.Refresh();
                    }


                // Refills the same auditInfo list rather than replacing it, so the grid, still
                // bound to this list, only needs Rebind; the grid is then made visible.
                if (bd.Contains("auditInfo"))
                    {
                        BsonArray ba = bd["auditInfo"].AsBsonArray;
                        auditInfo.Clear();

                        foreach (BsonDocument doc in ba)
                        {
                            AuditInfo aa = new AuditInfo();
                            aa.Deserialize(doc);
                            auditInfo.Add(aa);
                        }

                        gAudit.Rebind();
                        gAudit.Visibility = Visibility.Visible;
                    }
                }
                
            }
            catch
            {
            }
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
		{
		}

		void IEmbeddedDisplayControl.SetPreferredChart(string v)
		{
		}
		void IEmbeddedDisplayControl.RemoveGraphOptions()
        {
        }

        /// <summary>
        /// Set once by SetAsUnconnectedGrid and never cleared here; while true, Populate,
        /// CalculateProfile and CalculateStats return at once and Export writes no Index sheet.
        /// </summary>
        private bool unconnected = false;
        /// <summary>
        /// Marks the control as unconnected, passes this on to the tool bar control, and collapses
        /// grid columns 1 and 2 to zero width when the layout grid has at least three columns.
        /// </summary>
        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
            unconnected = true;
            control.SetAsUnconnectedGrid();

            if (agrid.ColumnDefinitions.Count >= 3)
            {
                agrid.ColumnDefinitions[1].Width = new GridLength(0);
                agrid.ColumnDefinitions[2].Width = new GridLength(0);
            }

        }

        void IEmbeddedDisplayControl.ShowAsNotCalculated()
		{
		}

        /// <summary>
        /// Gets or creates the worksheet for this control at the given index and name and sizes its
        /// columns to their contents.
        /// </summary>
        void ISupportsExcelWorksheet.CreateAsWorkSheet(XLWorkbook wb, int idx, string fname, int startRow)
        {
            bool findest = false;
            var ws = BTools.GetOrMakeWorksheet(wb, idx, fname, ref findest);

            ws.Columns().AdjustToContents();
        }

        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {
        }

        void IEmbeddedDisplayControl.RemoveUnusedControls()
        {
        }

        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            return "";
        }

        void IEmbeddedDisplayControl.DisableGridSort()
        {
        }

        void IEmbeddedDisplayControl.PaletteUpdating()
        {
        }

        void IFormControl.PaletteUpdating()
        {
        }

        PropPanelBase IFormControl.GetPropertyPanel()
		{
            return ppb;
		}

		void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling)
        {
        }

        int IEmbeddedDisplayControl.IndexInParent
        {
            get
            {
                return indexInParent;
            }
            set
            {
                indexInParent = value;
            }
        }

        void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
        {
            ownerContainer = owner;
        }

		/// <summary>
		/// InitializeComponent must run first because every later step uses elements from the XAML.
		/// </summary>
		public DataAuditControl()
		{
			InitializeComponent();

            UISystem.Style(this);

            // Drops some detail columns at scale 1.0 before the grid is first shown.
            AdjustColumns();

			ppb.Create(this.GetType().Name);

            gAudit.CanUserGroupColumns = false;
            gAudit.ShowGroupPanel = false;
            gAudit.Visibility = Visibility.Hidden;
            // The grid is bound to the list object itself; ProcessAudit and SetModel only clear
            // and refill it, so this binding stays valid.
            gAudit.ItemsSource = auditInfo;

            // Tool bar label clicks are routed to ControlCallback, which dispatches on each
            // label's Tag.
            control.SetCallback(ControlCallback);

            // Passing true makes the handler run even for mouse-move events the grid has already
            // marked handled, so drags can start over grid rows.
            gAudit.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(gAudit_MouseMove), true);
        }

        /// <summary>
        /// Starts a drag of the selected row once the left button has moved far enough from where
        /// it was first seen pressed. The first move with the button down only records the start
        /// point, and releasing the button resets it.
        /// </summary>
        private void gAudit_MouseMove(object sender, MouseEventArgs e)
        {
            if(e.LeftButton==MouseButtonState.Pressed)
            {
                Window w = sender as Window;

                // A start X of exactly 0 counts as no start yet, so a press recorded at X = 0 is
                // recorded again on the next move.
                if(drag_x==0)
                { 
                    drag_x = e.GetPosition(w).X;
                    drag_y = e.GetPosition(w).Y;
                    return;
                }
                
                double x = e.GetPosition(w).X;
                double y = e.GetPosition(w).Y;
                // Distance from the start point: from (100, 100) to (103, 104) it is 5, and the
                // drag starts only once this reaches BTools.MOUSEMOVEDRAGDISTANCE.
                if(Math.Sqrt(Math.Pow(x-drag_x,2) + Math.Pow(y - drag_y, 2)) < BTools.MOUSEMOVEDRAGDISTANCE)
                    return;

                // Moves that begin on a Thumb, such as a column resize grip, never start a drag;
                // the as-cast result is used directly, so the original source must be a
                // FrameworkElement.
                if((e.OriginalSource as FrameworkElement).GetType()==typeof(System.Windows.Controls.Primitives.Thumb))
                    return;

                DoDrag();
            }
            else
            {
                drag_x = 0;
                drag_y = 0;
            }
        }
        /// <summary>
        /// Basic users and workbook projects cannot drag. The global drag object is cleared first,
        /// so nothing earlier is left behind when no row qualifies, and a field is dragged only
        /// when the selected row has both a table and a field name.
        /// </summary>
        private void DoDrag()
        {
            if(Login.IsBasicUserOrWorkbookProject())
                return;

            GlobalDrag.SetDraggedObject(this, null, null);
            AuditInfo row = (gAudit.SelectedItem as AuditInfo);

            if (row != null)
            {
                if(row.Field!="" && row.Table!="")
                { 
                    GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedField(row.Table, row.Field), null);
                    BTools.DoDragDrop(this, this, DragDropEffects.Copy);
				}
            }
        }

        /// <summary>
        /// Same setup as the parameterless constructor; the report argument is not read here.
        /// </summary>
        public DataAuditControl(Report report)
        {
            InitializeComponent();

            UISystem.Style(this);

            AdjustColumns();

            ppb.Create(this.GetType().Name);

            gAudit.CanUserGroupColumns = false;
            gAudit.ShowGroupPanel = false;
            gAudit.Visibility = Visibility.Hidden;
            gAudit.ItemsSource = auditInfo;

            control.SetCallback(ControlCallback);

            gAudit.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(gAudit_MouseMove), true);

        }

        /// <summary>
        /// At a login scale of exactly 1.0 the DataType, Size, FieldType, Min and Max columns are
        /// removed from the audit grid; at any other scale they stay.
        /// </summary>
        private void AdjustColumns()
        {
            if (Login.SCALE == 1.0)
            {
                RemoveColumnWithHeader(gAudit, "DataType");
                RemoveColumnWithHeader(gAudit, "Size");
                RemoveColumnWithHeader(gAudit, "FieldType");
                RemoveColumnWithHeader(gAudit, "Min");
                RemoveColumnWithHeader(gAudit, "Max");
            }
        }

        /// <summary>
        /// Removes the first column whose header text equals v; a missing grid, no match, or a
        /// column with a null header leaves the grid unchanged, the last through the swallowed
        /// exception.
        /// </summary>
        private void RemoveColumnWithHeader(RadGridView grid, string v)
        {
            try
            {
                if (grid != null)
                {
                    if (grid.Columns != null)
                    {
                        foreach (Telerik.Windows.Controls.GridViewColumn column in grid.Columns)
                        {
                            if (column.Header.ToString() == v)
                            {
                                grid.Columns.Remove(column);
                                // Returning right after Remove matters: continuing the foreach
                                // over a collection that was just changed would throw.
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles clicks on the tool bar labels; the label's Tag names the action, and a sender
        /// that is not a Label or has no Tag is ignored.
        /// </summary>
        private void ControlCallback(object sender, MouseButtonEventArgs evt)
        {
            Label l = sender as Label;
            if (l != null)
            {
                if (l.Tag != null)
                {
                    switch (l.Tag.ToString())
                    {
                        case "Help":
                            UISystem.OpenInlineHelp(this.GetType().Name);
                            break;
                        case "export":
                            Export();
                            break;
                        case "ExportToTable":
                        case "AsTable":
                            ExportToTable();
                            break;
                        case "refresh":
                            Populate();
                            break;
                        case "Filters":
                            // Clears filters and grouping only on the audit grid and the data set
                            // grid, not on the table and join grids.
                            gAudit.FilterDescriptors.Clear();
                            gAudit.GroupDescriptors.Clear();
                            dtgDatsSetDetails.FilterDescriptors.Clear();
                            dtgDatsSetDetails.GroupDescriptors.Clear();
                            break;
                        case "CopyToClipboard":
                            CopyDataToClipboard();
                            break;
                        case "Grouping":
                            // Toggles both settings together so the group panel is shown exactly
                            // when users may group columns.
                            gAudit.CanUserGroupColumns = !gAudit.CanUserGroupColumns;
                            gAudit.ShowGroupPanel = !gAudit.ShowGroupPanel;
                            break;
                        case "SpreadSheet":

                            // Setting the wait cursor and then sleeping 500 ms on a worker before
                            // queueing the work back onto the UI thread leaves the UI thread free
                            // in between, so the cursor can be drawn before the spreadsheet window
                            // is built.
                            Mouse.OverrideCursor = Cursors.Wait;

                            Task.Factory.StartNew(() =>
                            {
                                Thread.Sleep(500);

                                this.Dispatcher.BeginInvoke((System.Action)(() =>
                                {
                                    try
                                    {
                                        ZensaNix ss = new ZensaNix();
                                        MainWindow.OpenWindowOrTab("Audit", ss, unconnected, null, false);
                                        // The spreadsheet is filled from this control after its
                                        // window or tab is open; the wait cursor is cleared even
                                        // if this fails.
                                        ss.PopulateWith(this);
                                    }
                                    catch
                                    {
                                    }
                                    Mouse.OverrideCursor = null;
                                }));
                            });
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the grid of the selected tab to the clipboard as text: all fields, data sets,
        /// joins, or otherwise the table details. Holding Left Shift at the time picks ExcelML
        /// instead of CSV. Errors are swallowed and leave the clipboard unchanged.
        /// </summary>
        public void CopyDataToClipboard()
        {
            try
            {
                MemoryStream memStream = new MemoryStream();

                if (tbAll.IsSelected)
                    gAudit.Export(memStream, new Telerik.Windows.Controls.GridViewExportOptions()
                    {
                        ShowColumnHeaders = true,
                        Format = (Keyboard.IsKeyDown(Key.LeftShift) ? ExportFormat.ExcelML : ExportFormat.Csv)
                    });
                else if (tbDataSets.IsSelected)
                    dtgDatsSetDetails.Export(memStream, new Telerik.Windows.Controls.GridViewExportOptions()
                    {
                        ShowColumnHeaders = true,
                        Format = (Keyboard.IsKeyDown(Key.LeftShift) ? ExportFormat.ExcelML : ExportFormat.Csv)
                    });
                else if (tbJoins.IsSelected)
                    dtgJoinDetails.Export(memStream, new Telerik.Windows.Controls.GridViewExportOptions()
                    {
                        ShowColumnHeaders = true,
                        Format = (Keyboard.IsKeyDown(Key.LeftShift) ? ExportFormat.ExcelML : ExportFormat.Csv)
                    });
                else
                    dtgTableDetails.Export(memStream, new Telerik.Windows.Controls.GridViewExportOptions()
                    {
                        ShowColumnHeaders = true,
                        Format = (Keyboard.IsKeyDown(Key.LeftShift) ? ExportFormat.ExcelML : ExportFormat.Csv)
                    });

                
                // The exported bytes are decoded as UTF-8 and placed on the clipboard as a string.
                Clipboard.SetDataObject(Encoding.UTF8.GetString(memStream.ToArray()));
            }
            catch
            {
            }
        }


        /// <summary>
        /// Sets the table filter and reloads. The filter stays in filterTable, so later reloads
        /// through RefreshAudit or the refresh button use the same table.
        /// </summary>
        public void PopulateFromTable(RTable table, bool noThread = false)
        {
            filterTable = table;
            Populate(noThread);
        }

        /// <summary>
        /// Table passed to AGetDetailsEx to limit the details; null unless PopulateFromTable has
        /// set it.
        /// </summary>
        private RTable filterTable = null;

        /// <summary>
        /// Gives focus back to the main window when the hosting window closes.
        /// </summary>
        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }
        
		/// <summary>
		/// Reloads the audit from the server for the active project and filterTable. With noThread
		/// the call runs synchronously on the caller's thread and a failed call changes nothing
		/// further; otherwise it runs through the API with a busy indicator and reports failures in
		/// a dialog.
		/// </summary>
		public void Populate(bool noThread=false)
        {
            if (unconnected)
                return; 

            // The old rows are cleared and the grid rebound before the request, so stale rows
            // disappear even if the request fails.
            auditInfo.Clear();
            gAudit.Rebind();

            if (noThread)
            {
                AGetDetailsEx call = new AGetDetailsEx(UISystem.activeproject, filterTable);
                call.Execute();
                if (call.Succeeded())
                    Complete(call);
                return;
            }

            // Paired with WaitForRenderedThenDone in the callback, which runs on both the success
            // and the failure path.
            global::BCommon.BTools.BusyThenWaitForRendered();

            API.GetDetailsEx(UISystem.activeproject, filterTable, (_call) =>
            {
                AGetDetailsEx call = (AGetDetailsEx)_call;
                if (call.Succeeded())
                {
                    Complete(call);
                }
                else
                {
                    // A null active project gets its own message, since the project was unloaded
                    // while the request ran.
                    if (UISystem.activeproject == null)
                        MessageDialog.Show("", "Error getting project details - 'Project Unloaded'");
                    else
                        MessageDialog.Show("", "Error getting project details. " + call.ReportErrors(""));
                }

                global::BCommon.BTools.WaitForRenderedThenDone();
            });

        }

        /// <summary>
        /// Converts each part of the details into a DataTable, binds the table, join and data set
        /// grids, and then builds the audit rows. Parts that are null keep their earlier tables and
        /// grid contents.
        /// </summary>
        private void Complete(AGetDetailsEx call)
		{
            // Converting the field part with populateField set refills the tables list with the
            // table prefix of each field row.
            dtEx = FillGridFromHDPairExcel(call.fieldPart, true);

			if (call.tablePart != null)
			{
                dtTablePart = FillGridFromHDPairExcel(call.tablePart, false);

                dtgTableDetails.ItemsSource =  dtTablePart;
                dtgTableDetails.Rebind();
			}

            if (call.joinPart != null)
            {
                dtJoinPart = FillGridFromHDPairExcel(call.joinPart, false);
                dtgJoinDetails.ItemsSource = dtJoinPart;
                dtgJoinDetails.Rebind();
            }

            if (call.datasetPart != null)
            {
                dtDataSetPartEx = FillGridFromHDPairExcel(call.datasetPart, false);
                dtgDatsSetDetails.ItemsSource = dtDataSetPartEx;
                dtgDatsSetDetails.Rebind();
            }

			// Runs last; it reads call.tablePart again itself to build the per-table record counts
			// used for the percentages.
			ProcessAudit(call);
        }



		/// <summary>
		/// Asks for a table name and has the server write the audit into a new table, then opens
		/// the "DataAuditDashboard" prefab pointed at that table. Cancelling the dialog does
		/// nothing, and errors are swallowed.
		/// </summary>
		private void ExportToTable()
		{
            NameDialog inp = new NameDialog(false);
            inp.Title = "Table Name";
            inp.lblName.Content = "Name:";

            // "audit" is offered as the default name only while no table with that name exists.
            if (UIStructure.database != null)
                if (UIStructure.database.FindTable("audit") == null)
                    inp.SetText("audit");

            inp.Owner = MainWindow.main;
            inp.ShowDialog();

            // The dialog's result is read from static fields of NameDialog after the modal
            // ShowDialog returns.
            if (NameDialog.cancelled)
                return;

            try
            {
                string newTableName = NameDialog.fileName.Trim();
                // Server request: method "Audit" with the trimmed new table name and the active
                // project.
                ARaw asset = new ARaw(new BsonDocument { { "method", "Audit" }, { "tableName", newTableName }, { "project", UISystem.activeproject } });

                BTools.BusyThenWaitForRendered();

                asset.ExecuteOnThread((_call) =>
                {
                    // The busy indicator ends as the callback starts, whatever the outcome;
                    // failures show no message.
                    BTools.WaitForRenderedThenDone();
                    ARaw call = (ARaw)_call;
                    if (call.Succeeded())
                    {
                        // The tree is refreshed and rendering awaited so the new table is known
                        // before the dashboard that uses it opens.
                        MainWindow.RefreshTreeAndSets();
                        BTools.WaitForRendered();

                        BsonDocument doc = BTools.FindPrefab("DataAuditDashboard");
                        if (doc != null)
                        {
                            try
                            {
                                // Every "%AUDIT%" in the prefab's JSON text is replaced with the
                                // new name, for example "audit2", before it is parsed into a
                                // report; a missing prefab skips this step.
                                string json = doc.ToString().Replace("%AUDIT%", newTableName);
                                Report.OpenReportInWindowOrTable(new Report(BMongoTools.Serialize(json)), null, null);
                            }
                            catch
                            {

                            }
                        }

                    }
                });
            }
            catch
            {
            }

        }

        /// <summary>
        /// Exports the audit to an .xlsx file chosen by the user. The workbook is built on a worker
        /// thread with ClosedXML: Index (when connected), Database, Tables, Joins, DataSets, and
        /// one sheet per profiled field. It may then be reopened with the Telerik spreadsheet model
        /// to add bar charts, and the user is offered to open the file.
        /// </summary>
        private void Export()
		{
            string filename = BTools.SaveLocatedFile("Export", "Excel_Path", "Excel documents (.xlsx)|*.xlsx", ".xlsx", null);
            // An empty name means the save dialog was cancelled.
            if (filename == "")
            {
                return;
            }
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
            // The checkbox is read here on the UI thread, as the worker cannot touch WPF controls.
            bool exportProfiles = control.cbExportProfiles.IsChecked.Value;
            List<object> visibleRows = gAudit.Items.Cast<object>().ToList();
            Task.Factory.StartNew(() =>
            {
                // A 500 ms pause on the worker lets the wait cursor show before the long export
                // starts.
                Thread.Sleep(500);

                try
                {
                    var wb = new XLWorkbook();
                    IXLWorksheet wsGen = null;

                    // The Index sheet holds the project name in bold A1 and, later, the profile
                    // links; with no Index sheet, profiles are not exported.
                    if (!unconnected)
                    {
                        wsGen = wb.Worksheets.Add("Index");
                        wsGen.Cell("A1").Value = UISystem.activeproject.ToString();
                        wsGen.Range("A1:A1").Style.Font.Bold = true;
                    }

                    // Local table for the Database sheet; it hides the dtEx field of the same name
                    // inside this task.
                    DataTable dtEx = new DataTable();
                    dtEx.Columns.Add("Table");
                    dtEx.Columns.Add("Field");
                    dtEx.Columns.Add("Description");
                    dtEx.Columns.Add("Discrete", typeof(long));
                    dtEx.Columns.Add("Nulls", typeof(long));
                    dtEx.Columns.Add("Enhanced", typeof(long));
                    dtEx.Columns.Add("DataType");
                    dtEx.Columns.Add("Size");
                    dtEx.Columns.Add("FieldType");
                    dtEx.Columns.Add("Sorted");
                    dtEx.Columns.Add("Min");
                    dtEx.Columns.Add("Max");
                    dtEx.Columns.Add("Width", typeof(long));
                    dtEx.Columns.Add("AvgWidth", typeof(double));
                    dtEx.Columns.Add("MaxWidth", typeof(long));
                    dtEx.Columns.Add("Method");

                    // Only the rows the grid currently shows are exported, in the grid's current
                    // order, so active filters apply. The rows are taken from the grid on the UI
                    // thread before the task starts.
                    int max = visibleRows.Count;


                    for (int c = 0; c < max; c++)
                    {
                        object[] row = new object[dtEx.Columns.Count];
                        int i=0;


                        // Items that are not AuditInfo rows are skipped, so they leave no empty
                        // row in the sheet.
                        var d = (visibleRows[c] as AuditInfo);
                        if (d != null)
                        {
                            row[i++] = d.Table;
                            row[i++] = d.Field;
                            row[i++] = d.Description;
                            row[i++] = d.Discrete;
                            row[i++] = d.Nulls;
                            row[i++] = d.Enhanced;
                            row[i++] = d.DataType;
                            row[i++] = d.Size;
                            row[i++] = d.FieldType;
                            row[i++] = d.Sorted;
                            row[i++] = d.Min;
                            row[i++] = d.Max;
                            row[i++] = d.Width;
                            row[i++] = d.AvgWidth;
                            row[i++] = d.MaxWidth;
                            row[i++] = d.Method;

                            dtEx.Rows.Add(row);
                        }
                    }

                    var wsEx = wb.Worksheets.Add(dtEx, "Database");

                    // ClosedXML column numbers start at 1, so these format the 3rd, 4th, 5th and
                    // 12th columns of the Database sheet.
                    SetColumnAsIntegerFormat(wsEx, 3);
                    SetColumnAsIntegerFormat(wsEx, 4);
                    SetColumnAsIntegerFormat(wsEx, 5);
                    SetColumnAsIntegerFormat(wsEx, 12);

                    wsEx.Columns().AdjustToContents(10, 50);

                    // Tables sheet from dtTablePart, followed by totals two rows below the data. A
                    // row whose count text does not parse as a whole number skips every total
                    // through the catch.
                    wsEx = wb.Worksheets.Add(dtTablePart, "Tables");
					try
					{
						int rows = dtTablePart.Rows.Count;
                        long tot1 = 0;
                        long tot2 = 0;
                        long tot3 = 0;

						for (int rr = 0; rr < rows; rr++)
						{
							// Item 1 is the table's field count and item 2 its record count, the
							// same order ProcessAudit reads them in.
							long retval1 = Int64.Parse(dtTablePart.Rows[rr].ItemArray[1].ToString());
							long retval2 = Int64.Parse(dtTablePart.Rows[rr].ItemArray[2].ToString());
                            tot2 += retval1;
                            tot1 += retval2;
							tot3 += (retval1* retval2);
						}
						// Header is row 1 and data rows are 2 to rows+1, so totals go in row
						// rows+3 after one blank row. Example with tables of (5 fields, 100
						// records) and (3, 40): B shows 8, C shows 140, and "Data Cells" is 5*100
						// + 3*40 = 620.
						wsEx.Cell("A" + (rows + 3).ToString()).Value = "Total";
						wsEx.Cell("B" + (rows + 3).ToString()).Value = tot2;
						wsEx.Cell("C" + (rows + 3).ToString()).Value = tot1;
						wsEx.Cell("A" + (rows + 4).ToString()).Value = "Data Cells";
						wsEx.Cell("C" + (rows + 4).ToString()).Value = tot3;
					}
					catch
					{

					}

                    SetColumnAsIntegerFormat(wsEx, 2);
                    SetColumnAsIntegerFormat(wsEx, 3);
                    wsEx.Columns().AdjustToContents();

                    wsEx = wb.Worksheets.Add(dtJoinPart, "Joins");
                    wsEx.Columns().AdjustToContents();

                    // The DataSets sheet gets an integer format on column 3 and a decimal format
                    // on column 4.
                    wsEx = wb.Worksheets.Add(dtDataSetPartEx, "DataSets");
                    SetColumnAsIntegerFormat(wsEx, 3);
                    SetColumnAsDecimalFormat(wsEx, 4);
                    wsEx.Columns().AdjustToContents();

                    // Row count of each profile sheet, in the order the sheets were added; it
                    // stays null unless profiles were exported.
                    List<int> listOfSizes = null;
                    if (wsGen != null)
                    {
                        try
                        {
                            if(exportProfiles)
                                listOfSizes = ExportProfiles(wsGen, wb, 1024, 8192);
                        }
                        catch
                        {
                        }
                        wsGen.Columns().AdjustToContents();
                    }

                    wb.SaveAs(filename);


                    try
                    {
						// The saved file is reread into the Telerik spreadsheet model so charts
						// can be added; any failure here leaves the file as ClosedXML saved it.
						var src = System.IO.File.ReadAllBytes(filename);
                        Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx.XlsxFormatProvider formatProvider = new Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx.XlsxFormatProvider();
                        Telerik.Windows.Documents.Spreadsheet.Model.Workbook workbook = formatProvider.Import(src);

                        // The first five sheets are Index, Database, Tables, Joins and DataSets,
                        // so sheet z + 5 is the profile whose row count is listOfSizes[z]; this
                        // pairing holds because listOfSizes is only filled when the Index sheet
                        // exists.
                        int charts = workbook.Worksheets.Count()-5;
					
                        if (charts>0)
					    {
                            if (listOfSizes != null)
                            {
                                for (int z = 0; z < charts; z++)
                                {
                                    // Only profiles with fewer than 1024 rows get a chart.
                                    if (listOfSizes[z] < 1024)
                                    { 
                                        var o=workbook.Worksheets[z + 5];

                                        // Bar chart over columns 0 and 1 from row 0 down to the
                                        // profile's row count, anchored at row 0, column 4, and
                                        // sized 960 by 540 with no legend or title.
                                        Telerik.Windows.Documents.Spreadsheet.Model.Shapes.FloatingChartShape chart1 = new Telerik.Windows.Documents.Spreadsheet.Model.Shapes.FloatingChartShape(o, new Telerik.Windows.Documents.Spreadsheet.Model.CellIndex(0, 4), new Telerik.Windows.Documents.Spreadsheet.Model.CellRange(0, 0, listOfSizes[z], 1 ),
									        new Telerik.Windows.Documents.Model.Drawing.Charts.ChartType[]
									        {
												Telerik.Windows.Documents.Model.Drawing.Charts.ChartType.Bar });


                                        chart1.Width = 960;
										chart1.Height = 540;
										chart1.Chart.Legend = null;
                                        chart1.Chart.Title = null;

										o.Charts.Add(chart1);
                                    }
								}

								// FileMode.Create replaces the ClosedXML file with the charted
								// workbook; this only happens when profile sizes were collected.
								using (System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create))
								{
									formatProvider.Export(workbook, stream);
								}
							}
						}
				
			        
                    }
                    catch 
                    {

                    }




                    // The open prompt goes back to the UI thread; a yes opens the file with its
                    // default application through the shell.
                    if (System.IO.File.Exists(filename))
                        {
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                try
                                {
                                    MessageBoxResult x = MessageDialog.Show("", "View File?", "Open");

                                    if (x == MessageBoxResult.OK)
                                    {
                                        Process fileopener = new Process(); ;
                                        fileopener.StartInfo.UseShellExecute = true;
                                        fileopener.StartInfo.FileName = filename;
                                        fileopener.Start();
                                    }
                                }
                                catch
                                {
                                }
                                
                                Mouse.OverrideCursor = null;
                            }));
                        }
				}
				catch
				{
				}

                // Queued on every path, including failures, so the wait cursor is always cleared.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Mouse.OverrideCursor = null;
                }));
            });




        }

        /// <summary>
        /// Reloads asynchronously with the current filterTable.
        /// </summary>
        internal void RefreshAudit()
        {
            Populate(false);
        }

        /// <summary>
        /// Gives every cell of 1-based column v, including the header, built-in number format id 3;
        /// a null worksheet is ignored, which ExportProfiles needs when a profile failed.
        /// </summary>
        public static void SetColumnAsIntegerFormat(IXLWorksheet ws, int v)
        {
            if (ws != null)
            {
                foreach (var c in ws.Column(v).Cells())
                    c.Style.NumberFormat.SetNumberFormatId(3);
            }
        }
        /// <summary>
        /// Same as SetColumnAsIntegerFormat, with built-in number format id 4.
        /// </summary>
        public static void SetColumnAsDecimalFormat(IXLWorksheet ws, int v)
        {
            if (ws != null)
            {
                foreach (var c in ws.Column(v).Cells())
                    c.Style.NumberFormat.SetNumberFormatId(4);
            }
        }

        /// <summary>
        /// Adds one worksheet per discrete field with between 1 and maxRowsConsidered-1 distinct
        /// values, each holding a profile of at most maxExportedRows rows, and links it both ways
        /// with the Index sheet. Returns the row count of each profile sheet added, or null when
        /// there is no database or workbook.
        /// </summary>
        private List<int> ExportProfiles(IXLWorksheet wsGen, XLWorkbook wb, int maxExportedRows, int maxRowsConsidered)
        {
            List<int> listOfRows = null;
            // Starts below the project name: the "Profiles" heading lands in row 4, row 5 is left
            // blank, and the first link goes in row 6.
            int row = 3;

            wsGen.Cell(++row, 1).Value = "Profiles";
            wsGen.Cell(row, 1).Style.Font.Bold = true;
            wsGen.Cell(row, 1).Style.Font.Underline = XLFontUnderlineValues.Single;
            row++;

            RDatabase db = UIStructure.database;
            if (db != null)
            {
                if (wb != null)
                {
                    listOfRows = new List<int>();

                    foreach (RTable table in db.tables)
                    {
                        foreach (RField field in table.fields)
                        {
                            if (field.type == "discrete")
                            {
                                if (field.unique > 0 && field.unique < maxRowsConsidered)
                                {
                                    //create data
                                    AGenProfile call = new AGenProfile();
                                    call.project = UISystem.activeproject;
                                    call.AddFieldEntry(FieldEntry.Create(field.GetExtendedName()));
                                    call.sortMode = 4;
                                    call.alwaysShowNull = true;
                                    call.limitRows = maxExportedRows;
                                    call.profilePercentColumn = true;
                                    // Runs synchronously, one field after another; Export calls
                                    // this on its worker thread.
                                    call.Execute();

                                    IXLWorksheet ws = null;
                                    if (call.success)
                                    {
                                        try
                                        {
                                            // Sheet name from the extended name with dots turned
                                            // into underscores and cut to 30 characters, under
                                            // Excel's 31-character limit; for example
                                            // "Sales.Region" gives "Sales_Region".
                                            string workSheetName = field.GetExtendedName().Replace('.', '_');
                                            workSheetName = workSheetName.Substring(0, Math.Min(30, workSheetName.Length));
                                            ws = wb.Worksheets.Add(call.model.GetDataTableExcel(),workSheetName); 
                                        }
                                        catch
                                        {
                                            // If that name is rejected, for instance because two
                                            // long names cut to the same 30 characters, the field
                                            // name is tried, then "Sheet " plus the current sheet
                                            // count.
                                            try
                                            {
                                                ws = wb.Worksheets.Add(call.model.GetDataTableExcel(), field.GetName());
                                            }
                                            catch
                                            {
                                                ws = wb.Worksheets.Add(call.model.GetDataTableExcel(), "Sheet " + wb.Worksheets.Count().ToString());
                                            }
                                        }
                                        listOfRows.Add(call.model.rows);
                                    }


                                    // Called even when the profile failed and ws is null; both
                                    // format helpers ignore a null sheet.
                                    SetColumnAsIntegerFormat(ws, 2);
                                    SetColumnAsDecimalFormat(ws, 3);
                                    if (ws != null)
                                    {
                                        wsGen.Cell(++row, 1).Value = field.GetExtendedName();
                                        // Sheet names are quoted in the link target because they
                                        // may contain spaces or other characters.
                                        wsGen.Cell(row, 1).SetHyperlink(new XLHyperlink("'" + ws.Name + "'!A1"));

                                        ws.Cell(1, 4).Value = "Home";
                                        // D1 of the profile sheet links back to the Index row that
                                        // links to it.
                                        ws.Cell(1, 4).SetHyperlink(new XLHyperlink("'" + wsGen.Name + "'!A" + (row).ToString()));
						                ws.Columns().AdjustToContents();
					                }
                                }
                            }
                        }
                    }
                }
            }
            return listOfRows;
        }

		bool IFormControl.AnswersWhatsThis()
		{
			return false;
		}
		string IFormControl.WhatsThis()
		{
			return "";
		}
		int IFormControl.GetMinWidth()
		{
			return 0;
		}
		/// <summary>
		/// Selecting a row clears the stats grid and then refreshes the profile panel and stats for
		/// that field. For a row whose Discrete is -1 the profile panel is cleared instead and no
		/// stats are fetched.
		/// </summary>
		private void gAudit_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
		{
            dtgStats.ItemsSource = null;

            if (gAudit.SelectedItem == null)
                return;

            var d = (gAudit.SelectedItem as AuditInfo);
            if (d != null)
            {
                if (d.Discrete == -1)
                {
                    gcontrol.SelectionChangedEvent("", "");
                    return;
                }

                CalculateProfile();
                CalculateStats(d.GetExtendedName(), null);
            }
        }

		int IFormControl.GetMinHeight()
		{
			return 0;
		}

		/// <summary>
		/// Builds and opens the context menu for the row under the mouse. The menu only opens when
		/// the row's "Table.Field" resolves to a known field, which is kept in lastRightClickField
		/// for the handlers.
		/// </summary>
		private void gAudit_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			ContextMenu cm = new ContextMenu();

            lastRightClickField = null;

			// The row under the mouse is selected first, so the menu always acts on the row that
			// was clicked.
			BTools.SetSelectionToMouse(gAudit, sender, e);

            AuditInfo info = (gAudit.SelectedItem as AuditInfo);
            if (info != null)
            {
                string fullname = info.Table + "." + info.Field;
                lastRightClickField = UIStructure.GetFieldFromEntity(fullname);

                if (lastRightClickField != null)
                {
                    cm.Items.Add(MenuHelper.CreateMenu("Navigate To...", ProcessRightClick, "NAVIGATE"));
                    cm.Items.Add(MenuHelper.CreateMenu("View", ProcessRightClick, "VIEW"));



                    // Profile is offered for discrete fields with 1 to 249999 distinct values;
                    // Stats for discrete fields of type INTEGER, DOUBLE or LONGINTEGER.
                    if (info.FieldType == "DISCRETE") 
                    { 
                        if(info.Discrete>0 && info.Discrete<250000) 
                            cm.Items.Add(MenuHelper.CreateMenu("Profile", ProcessRightClick, "PROFILE"));

                        if (info.DataType == "INTEGER" || info.DataType == "DOUBLE" || info.DataType=="LONGINTEGER" )
    					    cm.Items.Add(MenuHelper.CreateMenu("Stats", ProcessRightClick, "STATS"));
                    }


                    try
                    {
                        // A custom viewer is a named script keyed "table-field" with all spaces
                        // removed, for example "Sales Data" and "Net Amount" give
                        // "SalesData-NetAmount"; the item's Tag is the script itself.
                        var ss = SystemMetadata.GetNamedScript((lastRightClickField.table.name + "-" + lastRightClickField.name).Replace(" ", ""));
                        if (ss != null)
                            cm.Items.Add(MenuHelper.CreateMenu(ss.menu != "" ? ss.menu : "Custom View", ProcessRightClick, ss));
                    }
                    catch
                    {

                    }

                    if (SystemMetadata.limitedFieldDataFormats != null)
                    {
                        if (SystemMetadata.limitedFieldDataFormats.PreviousFieldDataFormats != null)
                        {
                            foreach(string def in SystemMetadata.limitedFieldDataFormats.PreviousFieldDataFormats.definitions)
                            {
                                // Script name from a format definition: "CONTINUOUS|DOUBLE|"
                                // becomes "CONTINUOUS|DOUBLE||INSPECT", then
                                // "CONTINUOUS_DOUBLE__INSPECT", then "CONTINUOUS_DOUBLE_INSPECT".
                                // It is used only when the definition equals the row's key, built
                                // as in ProcessAudit.
                                string h = (def + "|INSPECT").Replace("|", "_").Replace("__", "_");
                                string j = info.FieldType + "|" + info.DataType + "|" + info.Size;
                                if (info.FieldType == "CONTINUOUS")
                                    j = info.FieldType + "|" + info.DataType + "|";
                                if (j == def)
                                {
                                    SystemMetadata.ScriptPlugin ss = SystemMetadata.GetNamedScript(h);
                                    if (ss != null)
                                        cm.Items.Add(MenuHelper.CreateMenu(ss.menu != "" ? ss.menu : "Inspect", ProcessRightClick, ss));
                                }
                            }
                        }
                    }


                    if (SystemMetadata.limitedFieldDataFormats != null)
                    {
                        foreach (string description in SystemMetadata.limitedFieldDataFormats.descriptions)
                        {
                            // Script name from a format description, for example "String
                            // Continuous" gives "String_Continuous_INSPECT"; it applies when the
                            // description equals the row's Type.
                            string h = (description + " INSPECT").Replace(" ", "_");
                            if (info.Type == description)
                            {
                                SystemMetadata.ScriptPlugin ss = SystemMetadata.GetNamedScript(h);
                                if (ss != null)
                                    cm.Items.Add(MenuHelper.CreateMenu(ss.menu!=""?ss.menu:"Inspect", ProcessRightClick, ss));
                            }
                        }
                    }


                    // The Advanced submenu is only added for logins that allow advanced audit
                    // options.
                    if (Login.AllowsAdvancedAuditOptions())
                    {
                        try
                        {
                            MenuItem childConfig = MenuHelper.CreateOrangeMenu("Advanced...");
                            childConfig.Items.Add(MenuHelper.CreateMenu("Verify All Variable Length Strings", VerifyVariableLengthStrings));
                            childConfig.Items.Add(MenuHelper.CreateMenu("Verify Field", VerifyThisField));
                            childConfig.Items.Add(MenuHelper.CreateMenu("Count Discrete", CountDiscreteThisField));
                            cm.Items.Add(childConfig);
                        }
						catch
						{
						}
					}

                    if (Login.AllowsEngineering())
                    {
                        MenuItem childStyling = SystemMetadata.MakeFieldEngineeringMenu(this);
                        cm.Items.Add(childStyling);
                    }



                    // The finished menu is scaled to the login scale before it is shown.
                    Login.Scale(cm);

					cm.PlacementTarget = sender as System.Windows.UIElement;
					cm.IsOpen = true;
				}
            }
        }

        /// <summary>
        /// Handles engineering menu items by their header text for the selected row's field:
        /// "Decode" opens DInline and "Banding" opens AddCustomBanded titled with the field's full
        /// name. Any other header or an unknown field opens nothing, and the window is shown
        /// non-modally and adopted by the main window.
        /// </summary>
        internal void EngineeringMenuClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string header = ((sender as MenuItem).Header).ToString();

                AuditInfo info = (gAudit.SelectedItem as AuditInfo);
                if (info != null)
                {
                    string fullname = info.Table + "." + info.Field;
                    RField field = UIStructure.GetFieldFromEntity(fullname);
                    Window ndlg=null;

                    if (field != null)
                    {
                        switch (header)
                        {
                            case "Decode":
                                ndlg = new DInline();
                                (ndlg as DInline).SetStartup(field);
                                break;
                            case "Banding":
                                ndlg = new AddCustomBanded();
                                (ndlg as AddCustomBanded).SetStartup("", field);
                                ndlg.Title = "Banded " + fullname;
                                break;
                        }
                    }

                    if (ndlg != null)
                    {
                        MainWindow.Adopt(ndlg);
                        ndlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        ndlg.Show();
                    }
                    
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs "verify [Table.Field]" for the field chosen by the last right-click.
        /// </summary>
        private void VerifyThisField(object sender, RoutedEventArgs e)
        {
            MainWindow.RunAsProcessCommand("verify [" + lastRightClickField.GetExtendedName() + "]");
        }

        /// <summary>
        /// Runs "countdiscrete [Table.Field]" for the field chosen by the last right-click.
        /// </summary>
        private void CountDiscreteThisField(object sender, RoutedEventArgs e)
        {
            MainWindow.RunAsProcessCommand("countdiscrete [" + lastRightClickField.GetExtendedName() + "]");
        }

        /// <summary>
        /// Queues a "verify" text command for every field in the full audit list, filtered or not,
        /// whose Type is "STRING CONTINUOUS" and whose Width is -1, and opens a runner only if at
        /// least one was found.
        /// </summary>
        private void VerifyVariableLengthStrings(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonArray ba = new BsonArray();
                foreach (AuditInfo info in auditInfo)
                {
                    if (info.Type == "STRING CONTINUOUS" && info.Width == -1)
                    {
                        ba.Add(new BsonDocument()
                        {
                            { "method", "ProcessTextCommand" },
                            { "command", "verify [" + info.Table + "." + info.Field + "]" }
                        });
                    }
                }

                if (ba.Count > 0)
                    MainWindow.OpenWindowOrTab("Runner", new RunnerControl(ba), false, null, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Field resolved by the most recent right-click; the menu handlers act on it, and it is
        /// null when the clicked row did not resolve.
        /// </summary>
        public RField lastRightClickField = null;

		/// <summary>
		/// Menu items carry either a ScriptPlugin, which runs as an inspector, or a command string
		/// compared without regard to case. Nothing happens when no field was resolved, and errors
		/// are swallowed.
		/// </summary>
		private void ProcessRightClick(object sender, RoutedEventArgs e)
		{
            try
            {
                if (lastRightClickField != null)
                {
                    if ((sender as MenuItem).Tag is SystemMetadata.ScriptPlugin)
                    {
                        SystemMetadata.ScriptPlugin pi = ((sender as MenuItem).Tag as SystemMetadata.ScriptPlugin);
                        RunInspector(pi);
                        return;
                    }

                    string type = ((sender as MenuItem).Tag as string).ToUpper();
                    switch (type)
                    {
                        case "NAVIGATE":
                            MainWindow.NavagetTo(lastRightClickField.GetExtendedName());
                            break;

                        case "VIEW":
                            Scratch3Control scc = new Scratch3Control();
                            scc.SetDataViewerMode(lastRightClickField);
                            MainWindow.OpenWindowOrTab("Scratch", scc, false, null, false);
                            break;

                        case "PROFILE":
                            MainWindow.OpenWindowOrTab("Profile " + lastRightClickField.name, new FProfileControl(lastRightClickField, null), false,null,false);
						    break;

                        case "STATS":
                            MainWindow.OpenWindowOrTab("Stats " + lastRightClickField.name, new StatsControl(lastRightClickField, null), false, null, false);
						    break;
                    }

                }
            }
            catch
            {
            }
		}



        /// <summary>
        /// Runs an inspection script for lastRightClickField on a worker thread while the control
        /// is disabled under a wait cursor, then opens its report on the UI thread. Every path,
        /// including an exception, queues the cursor reset and re-enables the control.
        /// </summary>
        private void RunInspector(SystemMetadata.ScriptPlugin pi)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            this.IsEnabled = false;

            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(250);

                try
                {
                    // %TableName%, %FieldName% and %PROJECT% are replaced in both the report
                    // reference and the script JSON; the replacements do not depend on each other,
                    // so their order does not matter.
                    string open = pi.open;
                    open = open.Replace("%TableName%", lastRightClickField.table.name);
                    open = open.Replace("%FieldName%", lastRightClickField.name);
                    open = open.Replace("%PROJECT%", UISystem.activeproject);

                    string json = pi.jsonAsString;
                    json = json.Replace("%PROJECT%", UISystem.activeproject);
                    json = json.Replace("%TableName%", lastRightClickField.table.name);
                    json = json.Replace("%FieldName%", lastRightClickField.name);

                    // Each run gets a fresh scriptId GUID, and "quiet" is set for the script run.
                    ARaw call = new ARaw(new BsonDocument
                    {
                        { "method", "ExecuteScript" },
                        { "quiet", true },
                        { "targetProject", UISystem.activeproject },
                        { "scriptId", Guid.NewGuid().ToString() },
                        { "script", BMongoTools.SerializeArray(json)}
                    });

                    // If the open text parses as a BSON document it is a full report definition:
                    // the script always runs and that report is opened.
                    BsonDocument opendoc = BMongoTools.Serialize(open);
                    if (opendoc != null)
                    {
						call.Execute();
                        Report rep = new Report(opendoc);

                        if (rep != null)
                        {
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
								try
								{
									MainWindow.OpenReport(rep);
								}
								catch
								{
								}

							    Mouse.OverrideCursor = null;
                                this.IsEnabled = true;
                            }));
                        }
                    }
                    else
                    {
                        // Otherwise the text is a report name: the script only runs when no report
                        // of that name exists yet, then the reports are refreshed and the named
                        // one opened.
                        if (MainWindow.FindReport(open) == null)
                            call.Execute();

                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                 MainWindow.RefreshReports();
                                 MainWindow.OpenNamedReport(open);
                            }
                            catch
							{
							}

                            Mouse.OverrideCursor = null;
                            this.IsEnabled = true;
                        }));
                    }
                }
                catch
                {
                    this.Dispatcher.BeginInvoke((Action)(() => {
                        Mouse.OverrideCursor = null;
                        this.IsEnabled = true;
                    }));
                }
            });
        }

        /// <summary>
        /// A dropped field selects, focuses and scrolls to its row among the grid's current items,
        /// so a row hidden by a filter is not found. A dropped table replaces all grid filters with
        /// Table equal to that table's name. A matching field returns before the table check.
        /// </summary>
        private void gAudit_Drop(object sender, DragEventArgs e)
        {
            var a = GlobalDrag.AsField();
            if (a != null)
            {
                RField field = a.FieldObject;
                if (field != null)
                { 
                    foreach (object o in gAudit.Items)
                    {
                        var c = o as AuditInfo;
                        if (c != null)
                        {
                            if (c.Table == field.table.name && c.Field == field.name)
                            {
                                gAudit.SelectedItem = o;
                                gAudit.Focus();
                                gAudit.ScrollIntoView(gAudit.SelectedItem);

                                return;
                            }
                        }
                    }
                }
            }

            var d = GlobalDrag.AsTable();
            if (d != null)
            {
                RTable table = d.TableObject;
                if (table != null)
                {
                    gAudit.FilterDescriptors.Clear();
                    FilterDescriptor fd = new FilterDescriptor("Table", FilterOperator.IsEqualTo, table.name);
                    gAudit.FilterDescriptors.Add(fd);
                }
            }
        }

        /// <summary>
        /// Width of the right-hand column as first seen; -1 means it has not been captured yet.
        /// </summary>
        GridLength orgRightHandLength = new GridLength(-1);

        /// <summary>
        /// Hides the right-hand column for every tab except the all-fields tab and restores the
        /// captured width on return. The width is captured on the first change while it is still
        /// unknown, and captured again later if that first reading was 0.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (orgRightHandLength.Value <= 0)
            {
                orgRightHandLength = new GridLength(rightHandColumn.ActualWidth);
            }

            if(!tbAll.IsSelected)
            {
                rightHandColumn.Width = new GridLength(0);
            }
            else 
            { 
                if(orgRightHandLength.Value>0)
                    rightHandColumn.Width = orgRightHandLength;
            }
        }
    }
}
