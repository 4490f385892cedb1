using MelvaVex;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data;

namespace DJServer.BCommon
{
	/// <summary>
	/// The table a request returns under "model". grid holds one list per column, so grid[c][r] is
	/// the cell at column c, row r. The last dataColumns columns hold the figures, the ones before
	/// them the labels; with hasTotalRow the last row holds the totals.
	/// </summary>
	public class DataTableModel
	{
		public List<List<string>> grid = new List<List<string>>();
		public int rows;
		public int columns;
		public int dataColumns;
		public bool hasTotalRow;
		public List<Header> headerInfo = new List<Header>();
		public List<FieldEntry> fieldEntries;
		public BsonDocument associatedData = new BsonDocument();
		public Covariance covariance;
		public BsonDocument pivot;
		public string form = "";
		BsonDocument settings;

		/// <summary>
		/// One column's heading: its name, its kind ("label" or a figure), its data type, and
		/// whether it is a total column.
		/// </summary>
		public class Header
		{
			public string name = "";
			public string type = "";
			public string dataType = "";
			public bool isTotalColumn;

			public Header()
			{
			}

			public Header(BsonDocument doc)
			{
				name = GetText(doc, "name");
				type = GetText(doc, "type");
				dataType = GetText(doc, "dataType");
				isTotalColumn = doc.Contains("isTotalColumn") && doc["isTotalColumn"].ToBoolean();
			}

			public BsonDocument Serialize()
			{
				return new BsonDocument { { "name", name }, { "type", type }, { "dataType", dataType }, { "isTotalColumn", isTotalColumn } };
			}
		}

		/// <summary>
		/// The covariance of two columns as the server computed it, with the principal axes and the
		/// regression line y = lgrad * x + lconst.
		/// </summary>
		public class Covariance
		{
			public double[,] covariance_matrix = new double[2, 2];
			public double correlation;
			public double[,] eigenvectors = new double[2, 2];
			public double[] eigenvalues = new double[2];
			public double[] contribution = new double[2];
			public double lgrad;
			public double lconst;

			public Covariance(BsonDocument doc)
			{
				covariance_matrix = ReadMatrix(doc, "covariance_matrix");
				eigenvectors = ReadMatrix(doc, "eigenvectors");
				eigenvalues = ReadVector(doc, "eigenvalues");
				contribution = ReadVector(doc, "contribution");
				correlation = doc.Contains("correlation") ? doc["correlation"].ToDouble() : 0;
				lgrad = doc.Contains("lgrad") ? doc["lgrad"].ToDouble() : 0;
				lconst = doc.Contains("lconst") ? doc["lconst"].ToDouble() : 0;
			}

			static double[] ReadVector(BsonDocument doc, string key)
			{
				double[] v = new double[2];
				if (doc.Contains(key) && doc[key].IsBsonArray)
				{
					BsonArray a = doc[key].AsBsonArray;
					v = new double[a.Count];
					for (int i = 0; i < a.Count; i++)
					{
						v[i] = a[i].ToDouble();
					}
				}
				return v;
			}

			/// <summary>
			/// Reads an array of rows, so m[i, j] is element j of row i.
			/// </summary>
			static double[,] ReadMatrix(BsonDocument doc, string key)
			{
				double[,] m = new double[2, 2];
				if (doc.Contains(key) && doc[key].IsBsonArray)
				{
					BsonArray a = doc[key].AsBsonArray;
					int n = a.Count;
					int k = n > 0 ? a[0].AsBsonArray.Count : 0;
					m = new double[n, k];
					for (int i = 0; i < n; i++)
					{
						for (int j = 0; j < k; j++)
						{
							m[i, j] = a[i].AsBsonArray[j].ToDouble();
						}
					}
				}
				return m;
			}

			public BsonDocument Serialize()
			{
				return new BsonDocument
				{
					{ "covariance_matrix", WriteMatrix(covariance_matrix) },
					{ "eigenvectors", WriteMatrix(eigenvectors) },
					{ "eigenvalues", new BsonArray(eigenvalues) },
					{ "contribution", new BsonArray(contribution) },
					{ "correlation", correlation },
					{ "lgrad", lgrad },
					{ "lconst", lconst },
				};
			}

			static BsonArray WriteMatrix(double[,] m)
			{
				BsonArray a = new BsonArray();
				for (int i = 0; i < m.GetLength(0); i++)
				{
					BsonArray row = new BsonArray();
					for (int j = 0; j < m.GetLength(1); j++)
					{
						row.Add(m[i, j]);
					}
					a.Add(row);
				}
				return a;
			}
		}

		public DataTableModel()
		{
		}

		/// <summary>
		/// Reads a model document. With copy set the model keeps a copy of the document's parts, so
		/// changes to its associatedData do not reach the document.
		/// </summary>
		public DataTableModel(BsonDocument doc, bool copy = false)
		{
			if (copy)
			{
				doc = doc.DeepClone().AsBsonDocument;
			}
			if (doc.Contains("grid") && doc["grid"].IsBsonArray)
			{
				foreach (BsonValue col in doc["grid"].AsBsonArray)
				{
					List<string> l = new List<string>();
					foreach (BsonValue v in col.AsBsonArray)
					{
						l.Add(v.IsString ? v.AsString : (v.IsBsonNull ? "" : v.ToString()));
					}
					grid.Add(l);
				}
			}
			columns = doc.Contains("columns") ? doc["columns"].ToInt32() : grid.Count;
			rows = doc.Contains("rows") ? doc["rows"].ToInt32() : (grid.Count > 0 ? grid[0].Count : 0);
			dataColumns = doc.Contains("dataColumns") ? doc["dataColumns"].ToInt32() : 0;
			hasTotalRow = doc.Contains("hasTotalRow") && doc["hasTotalRow"].ToBoolean();
			if (doc.Contains("headerInfo") && doc["headerInfo"].IsBsonArray)
			{
				foreach (BsonValue h in doc["headerInfo"].AsBsonArray)
				{
					headerInfo.Add(new Header(h.AsBsonDocument));
				}
			}
			if (doc.Contains("fieldEntries") && doc["fieldEntries"].IsBsonArray)
			{
				fieldEntries = new List<FieldEntry>();
				foreach (BsonValue f in doc["fieldEntries"].AsBsonArray)
				{
					fieldEntries.Add(new FieldEntry(f.AsBsonDocument));
				}
			}
			if (doc.Contains("associatedData") && doc["associatedData"].IsBsonDocument)
			{
				associatedData = doc["associatedData"].AsBsonDocument;
			}
			if (doc.Contains("covariance") && doc["covariance"].IsBsonDocument)
			{
				covariance = new Covariance(doc["covariance"].AsBsonDocument);
			}
			if (doc.Contains("pivot") && doc["pivot"].IsBsonDocument)
			{
				pivot = doc["pivot"].AsBsonDocument;
			}
			form = GetText(doc, "form");
			if (doc.Contains("settings") && doc["settings"].IsBsonDocument)
			{
				settings = doc["settings"].AsBsonDocument;
			}
		}

		static string GetText(BsonDocument doc, string key)
		{
			return doc.Contains(key) && doc[key].IsString ? doc[key].AsString : "";
		}

		public BsonDocument Serialize()
		{
			BsonDocument doc = new BsonDocument();
			BsonArray g = new BsonArray();
			foreach (List<string> col in grid)
			{
				g.Add(new BsonArray(col));
			}
			doc["grid"] = g;
			doc["rows"] = rows;
			doc["columns"] = columns;
			doc["dataColumns"] = dataColumns;
			doc["hasTotalRow"] = hasTotalRow;
			BsonArray h = new BsonArray();
			foreach (Header header in headerInfo)
			{
				h.Add(header.Serialize());
			}
			doc["headerInfo"] = h;
			if (fieldEntries != null)
			{
				BsonArray f = new BsonArray();
				foreach (FieldEntry fe in fieldEntries)
				{
					f.Add(fe.Serialize());
				}
				doc["fieldEntries"] = f;
			}
			if (associatedData != null)
			{
				doc["associatedData"] = associatedData;
			}
			if (covariance != null)
			{
				doc["covariance"] = covariance.Serialize();
			}
			if (pivot != null)
			{
				doc["pivot"] = pivot;
			}
			if (form != "")
			{
				doc["form"] = form;
			}
			if (settings != null)
			{
				doc["settings"] = settings;
			}
			return doc;
		}

		/// <summary>
		/// A one-column model listing the lines of an error report.
		/// </summary>
		public static DataTableModel FromErrorString(string errors)
		{
			DataTableModel model = new DataTableModel();
			model.headerInfo.Add(new Header { name = "Errors", type = "label", dataType = "string" });
			List<string> lines = new List<string>();
			foreach (string l in (errors ?? "").Split('\n'))
			{
				if (l.Trim() != "")
				{
					lines.Add(l.TrimEnd('\r'));
				}
			}
			model.grid.Add(lines);
			model.columns = 1;
			model.rows = lines.Count;
			return model;
		}

		/// <summary>
		/// A display setting the server sent with the model; false when it sent none.
		/// </summary>
		public bool GetBoolSetting(string name)
		{
			return settings != null && settings.Contains(name) && settings[name].ToBoolean();
		}

		/// <summary>
		/// The grid as a DataTable for a worksheet, with the total row.
		/// </summary>
		public DataTable GetDataTableExcel()
		{
			return GetDataTable(true);
		}

		/// <summary>
		/// The grid as a DataTable: one column per grid column, named from headerInfo where it has
		/// a name. The total row is left out unless includeTotalRow is set.
		/// </summary>
		public DataTable GetDataTable(bool includeTotalRow)
		{
			DataTable dt = new DataTable();
			for (int c = 0; c < grid.Count; c++)
			{
				string n = c < headerInfo.Count && headerInfo[c].name != "" ? headerInfo[c].name : "Column " + (c + 1);
				while (dt.Columns.Contains(n))
				{
					n += " ";
				}
				dt.Columns.Add(n);
			}
			int nrows = grid.Count > 0 ? grid[0].Count : 0;
			if (hasTotalRow && !includeTotalRow && nrows > 0)
			{
				nrows--;
			}
			for (int r = 0; r < nrows; r++)
			{
				object[] row = new object[grid.Count];
				for (int c = 0; c < grid.Count; c++)
				{
					row[c] = r < grid[c].Count ? grid[c][r] : "";
				}
				dt.Rows.Add(row);
			}
			return dt;
		}
	}
}
