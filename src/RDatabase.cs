using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Linq;

namespace MelvaVex
{
	/// <summary>
	/// The structure of the open project as the server describes it: its tables with their fields
	/// and saved data sets, the joins between tables, and the template names. The statics hold
	/// project settings that OpenProject reads.
	/// </summary>
	public class RDatabase
	{
		public static string categoryProperty;
		public static bool organiseReportsByPackage;
		public static string alternateFieldNameSuffix;
		public static string secondDegreeSearchProperty;
		public static List<string> fieldPropertyNames = new List<string>();

		public string name = "";
		public List<RTable> tables = new List<RTable>();
		public List<RJoin> joins = new List<RJoin>();
		public List<string> templates = new List<string>();

		public RDatabase()
		{
		}

		/// <summary>
		/// Reads { name, tables: [ ... ], joins: [ { primary, foreign } ], templates: [ names ] }.
		/// </summary>
		public RDatabase(BsonDocument doc)
		{
			name = RTable.GetText(doc, "name");
			if (doc.Contains("tables") && doc["tables"].IsBsonArray)
			{
				foreach (BsonValue t in doc["tables"].AsBsonArray)
				{
					tables.Add(new RTable(t.AsBsonDocument));
				}
			}
			if (doc.Contains("joins") && doc["joins"].IsBsonArray)
			{
				foreach (BsonValue j in doc["joins"].AsBsonArray)
				{
					joins.Add(new RJoin(j.AsBsonDocument));
				}
			}
			templates = RTable.GetTextList(doc, "templates");
		}

		public RTable FindTable(string table)
		{
			foreach (RTable t in tables)
			{
				if (t.name == table)
				{
					return t;
				}
			}
			return null;
		}

		/// <summary>
		/// Tables in the order the structure gives them (the order Order Tables sets). Tables the
		/// structure marks hidden are left out unless includeHidden is set.
		/// </summary>
		public List<RTable> GetSortedTables(bool includeHidden = false)
		{
			return tables.Where(t => includeHidden || !t.hidden).ToList();
		}

		public string[] GetArrayOfTableNames()
		{
			return GetSortedTables().Select(t => t.name).ToArray();
		}

		public string[] GetArrayOfTemplateNames()
		{
			return templates.ToArray();
		}

		/// <summary>
		/// The join with primary on the primary side and foreign on the foreign side, or null.
		/// </summary>
		public RJoin FindP2FJoin(string primary, string foreign)
		{
			foreach (RJoin j in joins)
			{
				if (j.primary == primary && j.foreign == foreign)
				{
					return j;
				}
			}
			return null;
		}

		public RJoin FindP2FJoin(RTable primary, RTable foreign)
		{
			if (primary == null || foreign == null)
			{
				return null;
			}
			return FindP2FJoin(primary.name, foreign.name);
		}

		/// <summary>
		/// The join with foreign on the foreign side and primary on the primary side, or null.
		/// </summary>
		public RJoin FindF2PJoin(RTable foreign, RTable primary)
		{
			if (primary == null || foreign == null)
			{
				return null;
			}
			return FindP2FJoin(primary.name, foreign.name);
		}

		/// <summary>
		/// Records a saved data set under its table, replacing one of the same name. A table that
		/// is not in the structure is ignored.
		/// </summary>
		public void AddDataSet(string table, string name, BsonDocument definition)
		{
			RTable t = FindTable(table);
			if (t != null)
			{
				t.datasets.RemoveAll(d => d.name == name);
				t.datasets.Add(new RDataSet(t, name, definition));
			}
		}

		public override string ToString()
		{
			return name;
		}
	}

	public class RTable
	{
		public string name = "";
		public string description = "";
		public long records;
		public string package = "";
		public string createdTime = "";
		public string creatorMethod = "";
		public bool injected;
		public BsonDocument injectedSource;
		public BsonDocument sourceDoc;
		public BsonArray loadInfo;
		public BsonArray loadLogs;
		public bool hidden;
		public List<RField> fields = new List<RField>();
		public List<RField> datasets = new List<RField>();

		public RTable(string _name)
		{
			name = _name;
		}

		/// <summary>
		/// Reads { name, description, records, package, createdTime, creatorMethod, injected,
		/// injectedSource, sourceDoc, loadInfo, loadLogs, hidden, fields: [ ... ], datasets: [ {
		/// name, definition } ] }.
		/// </summary>
		public RTable(BsonDocument doc)
		{
			name = GetText(doc, "name");
			description = GetText(doc, "description");
			records = doc.Contains("records") && doc["records"].IsNumeric ? doc["records"].ToInt64() : 0;
			package = GetText(doc, "package");
			createdTime = GetText(doc, "createdTime");
			creatorMethod = GetText(doc, "creatorMethod");
			injected = doc.Contains("injected") && doc["injected"].ToBoolean();
			injectedSource = GetDocument(doc, "injectedSource");
			sourceDoc = GetDocument(doc, "sourceDoc");
			loadInfo = doc.Contains("loadInfo") && doc["loadInfo"].IsBsonArray ? doc["loadInfo"].AsBsonArray : null;
			loadLogs = doc.Contains("loadLogs") && doc["loadLogs"].IsBsonArray ? doc["loadLogs"].AsBsonArray : null;
			hidden = doc.Contains("hidden") && doc["hidden"].ToBoolean();
			if (doc.Contains("fields") && doc["fields"].IsBsonArray)
			{
				foreach (BsonValue f in doc["fields"].AsBsonArray)
				{
					fields.Add(new RField(this, f.AsBsonDocument));
				}
			}
			if (doc.Contains("datasets") && doc["datasets"].IsBsonArray)
			{
				foreach (BsonValue d in doc["datasets"].AsBsonArray)
				{
					datasets.Add(new RDataSet(this, GetText(d.AsBsonDocument, "name"), GetDocument(d.AsBsonDocument, "definition")));
				}
			}
		}

		internal static string GetText(BsonDocument doc, string key)
		{
			return doc.Contains(key) && doc[key].IsString ? doc[key].AsString : "";
		}

		internal static BsonDocument GetDocument(BsonDocument doc, string key)
		{
			return doc.Contains(key) && doc[key].IsBsonDocument ? doc[key].AsBsonDocument : null;
		}

		internal static List<string> GetTextList(BsonDocument doc, string key)
		{
			List<string> l = new List<string>();
			if (doc.Contains(key) && doc[key].IsBsonArray)
			{
				foreach (BsonValue v in doc[key].AsBsonArray)
				{
					l.Add(v.IsString ? v.AsString : v.ToString());
				}
			}
			return l;
		}

		public RField FindField(string field)
		{
			foreach (RField f in fields)
			{
				if (f.name == field)
				{
					return f;
				}
			}
			return null;
		}

		/// <summary>
		/// A field of that name, else a saved data set of that name, else null.
		/// </summary>
		public RField FindFieldOrDataSet(string field)
		{
			RField f = FindField(field);
			if (f == null)
			{
				f = datasets.FirstOrDefault(d => d.name == field);
			}
			return f;
		}

		/// <summary>
		/// Fields in name order. Fields the structure marks hidden are left out unless
		/// includeHidden is set.
		/// </summary>
		public List<RField> GetSortedFields(bool includeHidden = false)
		{
			return fields.Where(f => includeHidden || !f.hidden).OrderBy(f => f.name, System.StringComparer.OrdinalIgnoreCase).ToList();
		}

		public override string ToString()
		{
			return name;
		}
	}

	public class RField
	{
		public string name = "";
		public RTable table;
		public string type = "";
		public string dataType = "";
		public string description = "";
		public List<string> discrete;
		public bool flag;
		public long unique;
		public string iconName = "";
		public bool hidden;
		public AGetFieldCreator creatorAPI;
		private Dictionary<int, AGenProfile> valueProfiles = new Dictionary<int, AGenProfile>();

		public RField(RTable _table, string _name)
		{
			table = _table;
			name = _name;
		}

		/// <summary>
		/// Reads { name, type, dataType, description, discrete: [ values ], flag, unique, iconName,
		/// hidden }.
		/// </summary>
		public RField(RTable _table, BsonDocument doc)
		{
			table = _table;
			name = RTable.GetText(doc, "name");
			type = RTable.GetText(doc, "type");
			dataType = RTable.GetText(doc, "dataType");
			description = RTable.GetText(doc, "description");
			if (doc.Contains("discrete") && doc["discrete"].IsBsonArray)
			{
				discrete = RTable.GetTextList(doc, "discrete");
			}
			flag = doc.Contains("flag") && doc["flag"].ToBoolean();
			unique = doc.Contains("unique") && doc["unique"].IsNumeric ? doc["unique"].ToInt64() : 0;
			iconName = RTable.GetText(doc, "iconName");
			hidden = doc.Contains("hidden") && doc["hidden"].ToBoolean();
		}

		/// <summary>
		/// "table.field", or the bare name for a field with no table.
		/// </summary>
		public string GetExtendedName()
		{
			if (table != null && table.name != "")
			{
				return table.name + "." + name;
			}
			return name;
		}

		public string GetName()
		{
			return name;
		}

		/// <summary>
		/// Asks the server for the request that created this field; the answer stays in
		/// creatorAPI.
		/// </summary>
		public void GetFieldCreator()
		{
			creatorAPI = new AGetFieldCreator(UISystem.activeproject, GetExtendedName());
			creatorAPI.Execute();
		}

		public AGenProfile GetBasicValueProfile(int level)
		{
			valueProfiles.TryGetValue(level, out AGenProfile profile);
			return profile;
		}

		public void SetBaseValueProfile(AGenProfile profile, int level)
		{
			valueProfiles[level] = profile;
		}

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// A saved data set, listed with its table's fields; definition is the data set document.
	/// </summary>
	public class RDataSet : RField
	{
		public BsonDocument definition;

		public RDataSet(RTable _table, string _name, BsonDocument _definition) : base(_table, _name)
		{
			definition = _definition;
		}
	}

	/// <summary>
	/// A join from the primary table to the foreign table.
	/// </summary>
	public class RJoin
	{
		public string primary = "";
		public string foreign = "";

		public RJoin(BsonDocument doc)
		{
			primary = RTable.GetText(doc, "primary");
			foreign = RTable.GetText(doc, "foreign");
		}
	}
}
