using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
	public static partial class SystemMetadata
	{
		/// <summary>
		/// Reads the metadata from the server; what a failed call leaves out keeps its earlier
		/// value.
		/// </summary>
		public static void Init()
		{
			ARaw call = new ARaw(new BsonDocument("method", "GetSystemMetadata"));
			call.Execute();
			if (!call.Succeeded() || call.response == null)
			{
				return;
			}
			BsonDocument doc = call.response;
			if (doc.Contains("stdNull") && doc["stdNull"].IsString)
			{
				STDNULL = doc["stdNull"].AsString;
			}
			if (doc.Contains("sankeyLimit") && doc["sankeyLimit"].IsNumeric)
			{
				SankeyLimit = doc["sankeyLimit"].ToInt32();
			}
			ImportFileFormats = GetTextList(doc, "importFileFormats");
			ImportDateFormats = GetTextList(doc, "importDateFormats");
			ImportDateTimeFormats = GetTextList(doc, "importDateTimeFormats");
			ValidAggregateFunctions = GetTextList(doc, "validAggregateFunctions");
			PanelFormats = GetTextList(doc, "panelFormats");
			MethodsThatSupportSample = GetTextList(doc, "methodsThatSupportSample");
			IntrinsicQueryFunction = GetTextList(doc, "intrinsicQueryFunctions");
			if (doc.Contains("fieldDataFormats") && doc["fieldDataFormats"].IsBsonDocument)
			{
				fieldDataFormats = new FieldDataFormats(doc["fieldDataFormats"].AsBsonDocument);
			}
			if (doc.Contains("limitedFieldDataFormats") && doc["limitedFieldDataFormats"].IsBsonDocument)
			{
				limitedFieldDataFormats = new FieldDataFormats(doc["limitedFieldDataFormats"].AsBsonDocument);
			}
			scriptPlugins.Clear();
			if (doc.Contains("scriptPlugins") && doc["scriptPlugins"].IsBsonArray)
			{
				foreach (BsonValue v in doc["scriptPlugins"].AsBsonArray)
				{
					scriptPlugins.Add(new ScriptPlugin(v.AsBsonDocument));
				}
			}
			functions.Clear();
			if (doc.Contains("functions") && doc["functions"].IsBsonArray)
			{
				foreach (BsonValue v in doc["functions"].AsBsonArray)
				{
					functions.Add(new FList(v.AsBsonDocument));
				}
			}
			if (doc.Contains("toolTips") && doc["toolTips"].IsBsonDocument)
			{
				toolTips = doc["toolTips"].AsBsonDocument;
			}
		}

		/// <summary>
		/// The field engineering submenu. Its entries are handled by the audit control that asks
		/// for it; built without one, it is the constant menu of the main window, whose entries
		/// act on the explorer's selected field.
		/// </summary>
		public static MenuItem MakeFieldEngineeringMenu(DataAuditControl owner)
		{
			MenuItem menu = new MenuItem { Header = "Engineering" };
			foreach (string header in new string[] { "Decode", "Banding" })
			{
				MenuItem item = new MenuItem { Header = header };
				if (owner != null)
				{
					item.Click += owner.EngineeringMenuClick;
				}
				else
				{
					item.Click += (s, e) => MainWindow.main?.FieldEngineeringMenuClick(s, e);
				}
				menu.Items.Add(item);
			}
			return menu;
		}

		/// <summary>
		/// The field functions, grouped as the server groups them; picking one opens the baked
		/// field editor on it.
		/// </summary>
		public static MenuItem MakeFieldFunctionMenu()
		{
			MenuItem menu = new MenuItem { Header = "Functions" };
			foreach (FList f in functions)
			{
				ItemsControl parent = menu;
				if (f.group != "")
				{
					MenuItem group = null;
					foreach (object o in menu.Items)
					{
						if (o is MenuItem mi && (mi.Header as string) == f.group)
						{
							group = mi;
						}
					}
					if (group == null)
					{
						group = new MenuItem { Header = f.group };
						menu.Items.Add(group);
					}
					parent = group;
				}
				MenuItem item = new MenuItem { Header = f.name, Tag = f, ToolTip = f.description != "" ? f.description : null };
				item.Click += FunctionMenu_Click;
				parent.Items.Add(item);
			}
			return menu;
		}

		private static void FunctionMenu_Click(object sender, RoutedEventArgs e)
		{
			FList f = (sender as MenuItem)?.Tag as FList;
			if (f != null)
			{
				AddBakedFieldEx sdf = new AddBakedFieldEx()
				{
					WindowStartupLocation = WindowStartupLocation.CenterScreen,
					Owner = MainWindow.main
				};
				sdf.Show();
				sdf.mnuFunctionSearch(f);
			}
		}

		/// <summary>
		/// Gives the menu's entries the tool tips the server holds for the method, keyed by the
		/// entries' headers, at every depth.
		/// </summary>
		public static void ApplyToolTips(string method, ItemsControl cm)
		{
			if (method == null || cm == null || !toolTips.Contains(method) || !toolTips[method].IsBsonDocument)
			{
				return;
			}
			ApplyToolTipsTo(toolTips[method].AsBsonDocument, cm);
		}

		private static void ApplyToolTipsTo(BsonDocument tips, ItemsControl parent)
		{
			foreach (object o in parent.Items)
			{
				if (o is MenuItem mi)
				{
					string header = mi.Header as string;
					if (header != null && tips.Contains(header) && tips[header].IsString)
					{
						mi.ToolTip = tips[header].AsString;
					}
					ApplyToolTipsTo(tips, mi);
				}
			}
		}
	}
}
