using MongoDB.Bson;
using System.Collections.Generic;

namespace MelvaVex
{
	/// <summary>
	/// The server's lists of formats, functions and script plugins, read once at sign-in by Init
	/// (in SystemMetadata.Menus.cs, with the menus built from them).
	/// </summary>
	public static partial class SystemMetadata
	{
		/// <summary>
		/// The text the server puts in a cell that holds no value.
		/// </summary>
		public static string STDNULL = "";
		/// <summary>
		/// The most cells (rows times fields) a Sankey diagram is drawn from.
		/// </summary>
		public static int SankeyLimit = 10000;
		public static List<string> ImportFileFormats = new List<string>();
		public static List<string> ImportDateFormats = new List<string>();
		public static List<string> ImportDateTimeFormats = new List<string>();
		public static List<string> ValidAggregateFunctions = new List<string>();
		public static List<string> PanelFormats = new List<string>();
		public static List<string> MethodsThatSupportSample = new List<string>();
		public static List<string> IntrinsicQueryFunction = new List<string>();
		public static List<ScriptPlugin> scriptPlugins = new List<ScriptPlugin>();
		public static List<FList> functions = new List<FList>();
		public static FieldDataFormats fieldDataFormats = new FieldDataFormats();
		public static FieldDataFormats limitedFieldDataFormats = new FieldDataFormats();
		public static BsonDocument toolTips = new BsonDocument();

		/// <summary>
		/// The plugin of that name, or null.
		/// </summary>
		public static ScriptPlugin GetNamedScript(string name)
		{
			foreach (ScriptPlugin p in scriptPlugins)
			{
				if (p.name == name)
				{
					return p;
				}
			}
			return null;
		}

		internal static List<string> GetTextList(BsonDocument doc, string key)
		{
			List<string> l = new List<string>();
			if (doc != null && doc.Contains(key) && doc[key].IsBsonArray)
			{
				foreach (BsonValue v in doc[key].AsBsonArray)
				{
					l.Add(v.IsString ? v.AsString : v.ToString());
				}
			}
			return l;
		}

		internal static string GetText(BsonDocument doc, string key)
		{
			return doc.Contains(key) && doc[key].IsString ? doc[key].AsString : "";
		}

		/// <summary>
		/// The field data formats: definitions and descriptions are parallel lists, so the
		/// description at index i names the definition at index i. PreviousFieldDataFormats holds
		/// the formats of the version before, or null.
		/// </summary>
		public class FieldDataFormats
		{
			public List<string> definitions = new List<string>();
			public List<string> descriptions = new List<string>();
			public FieldDataFormats PreviousFieldDataFormats;

			public FieldDataFormats()
			{
			}

			public FieldDataFormats(BsonDocument doc)
			{
				definitions = GetTextList(doc, "definitions");
				descriptions = GetTextList(doc, "descriptions");
				if (doc.Contains("previous") && doc["previous"].IsBsonDocument)
				{
					PreviousFieldDataFormats = new FieldDataFormats(doc["previous"].AsBsonDocument);
				}
			}

			/// <summary>
			/// The description of a definition, looked up in these formats and then in the
			/// previous ones; a definition found in neither is returned as it is.
			/// </summary>
			public string GetDefinitionDescriptionFromDefinition(string definition)
			{
				int i = definitions.IndexOf(definition);
				if (i != -1 && i < descriptions.Count)
				{
					return descriptions[i];
				}
				if (PreviousFieldDataFormats != null)
				{
					return PreviousFieldDataFormats.GetDefinitionDescriptionFromDefinition(definition);
				}
				return definition;
			}

			/// <summary>
			/// The definition a description names, matched without regard to case; a description
			/// found nowhere is returned as it is.
			/// </summary>
			public string GetDefinitionFromDescription(string description)
			{
				for (int i = 0; i < descriptions.Count && i < definitions.Count; i++)
				{
					if (string.Equals(descriptions[i], description, System.StringComparison.OrdinalIgnoreCase))
					{
						return definitions[i];
					}
				}
				if (PreviousFieldDataFormats != null)
				{
					return PreviousFieldDataFormats.GetDefinitionFromDescription(description);
				}
				return description;
			}
		}

		/// <summary>
		/// A script the server offers as a menu entry: classification picks the menu
		/// ("engineering", "analytics", else modelling), menuGroup an optional submenu, menu the
		/// entry's text where it differs from the name. open names or holds the report to open
		/// after the script, jsonAsString is the script.
		/// </summary>
		public class ScriptPlugin
		{
			public string name = "";
			public string classification = "";
			public string menuGroup = "";
			public string menu = "";
			public string open = "";
			public string jsonAsString = "";

			public ScriptPlugin(BsonDocument doc)
			{
				name = GetText(doc, "name");
				classification = GetText(doc, "classification");
				menuGroup = GetText(doc, "menuGroup");
				menu = GetText(doc, "menu");
				open = GetText(doc, "open");
				if (doc.Contains("script"))
				{
					jsonAsString = doc["script"].IsString ? doc["script"].AsString : doc["script"].ToJson();
				}
			}

			public override string ToString()
			{
				return name;
			}
		}

		/// <summary>
		/// A field function the server offers, with its group and description.
		/// </summary>
		public class FList
		{
			public string name = "";
			public string group = "";
			public string description = "";

			public FList(BsonDocument doc)
			{
				name = GetText(doc, "name");
				group = GetText(doc, "group");
				description = GetText(doc, "description");
			}

			public override string ToString()
			{
				return name;
			}
		}
	}
}
