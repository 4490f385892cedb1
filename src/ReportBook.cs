/*
 * Holds a book of report entries and converts it to and from BSON in three forms. The file form
 * keeps definitions, models and the template stream. The definition form keeps only type names,
 * model names and filters. The server-build form is the file form without the template stream.
 * DropReport takes a dynamic report being dragged, asks the user for a name and appends its
 * filters, model and name to the entry for its report type. ExporToExcel lays out the selected
 * model's chart models side by side on a worksheet, titled from the stored definition.
 */
using BCommon;
using ClosedXML.Excel;
using MelvaVex.BCommon;
using DJServer.BCommon;
using DocumentFormat.OpenXml.Spreadsheet;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MelvaVex
{
	/// <summary>
	/// One entry per report type name. Position i in modelNames, filters, models and dtms describes
	/// the same dropped report.
	/// </summary>
	public class ReportBookEntry
	{
		/// <summary>
		/// Chooses which position ExporToExcel writes. It must be a valid index into both dtms and
		/// modelNames.
		/// </summary>
		public int CurrentSelectedIndex { get; internal set; }
		public List<String> modelNames = new List<string>();
		public String reportTypeName;
		/// <summary>
		/// Each array holds one document per filter, with labelText and currentSelectedValue, as
		/// DropReport builds it.
		/// </summary>
		public List<BsonArray> filters = new List<BsonArray>();
		public List<BsonDocument> models = new List<BsonDocument>();
		/// <summary>
		/// Table models are never serialized. Deserialize rebuilds them from models.
		/// </summary>
		public List<DJServer.BCommon.DataTableModel> dtms = new List<DJServer.BCommon.DataTableModel>();
		public BsonDocument definition;

		/// <summary>
		/// Writes definition and models with the names and filters. Deserialize reads these back
		/// and rebuilds dtms from models.
		/// </summary>
		internal BsonDocument SerializeForFile()
		{
			BsonDocument b = new BsonDocument();
			b["definition"] = definition;
			b["reportTypeName"] = reportTypeName;
			b["modelNames"] = modelNames.SerialzeAsArray();
			b["filters"] = filters.SerialzeAsArray();
			b["models"] = models.SerialzeAsArray();
			return b;
		}
		/// <summary>
		/// Leaves out definition and models, so only the type, names and filters travel.
		/// </summary>
		internal BsonDocument SerializeAsDefinition()
		{
			BsonDocument b = new BsonDocument();
			b["reportTypeName"] = reportTypeName;
			b["modelNames"] = modelNames.SerialzeAsArray();
			b["filters"] = filters.SerialzeAsArray();

			return b;
		}
		/// <summary>
		/// The reportTypeName and definition keys must be present, because indexing a missing key
		/// throws. dtms is appended to, not cleared.
		/// </summary>
		internal void Deserialize(BsonDocument doc)
		{
			reportTypeName = doc["reportTypeName"].AsString;
			definition = doc["definition"].AsBsonDocument;
			modelNames = doc.DeserializeStringArray("modelNames");
			filters = doc.DeserializeBsonArrayArray("filters");
			models = doc.DeserializeBsonDocumentArray("models");
			foreach (BsonDocument md in models)
			{
				dtms.Add(new DJServer.BCommon.DataTableModel(md, false));
			}
		}
		/// <summary>
		/// Reads only the keys that SerializeAsDefinition writes.
		/// </summary>
		internal void DeserializeAdDefintion(BsonDocument doc)
		{
			reportTypeName = doc["reportTypeName"].AsString;
			modelNames = doc.DeserializeStringArray("modelNames");
			filters = doc.DeserializeBsonArrayArray("filters");
			foreach (BsonDocument md in models)
			{
				dtms.Add(new DJServer.BCommon.DataTableModel(md, false));
			}
		}
		/// <summary>
		/// Takes the definition from the collection entry, or clears it when ce is null. Returns
		/// true only when a definition is now held.
		/// </summary>
		internal bool GetOrUpdateDefinition(MelvaVex.Proxy.AGetCollection.CollectionEntry ce)
		{
			if (ce != null)
				definition = ce.definition;
			else
				definition = null;
			return definition != null;
		}
		/// <summary>
		/// Writes the selected model name at the start row, then each chart model's title on the
		/// next row with its data below. xlRowOffset is raised to at least 1 because ClosedXML rows
		/// start at 1. For example, an offset of 0 puts the name on row 1, titles on row 2 and data
		/// from row 3.
		/// </summary>
		internal void ExporToExcel(IXLWorksheet ws, int xlRowOffset)
		{
			int ws_column = 1;
			// The chart models come from the associatedData "models" array of the selected table
			// model, not from the models list.
			BsonArray chartModels = dtms[CurrentSelectedIndex].associatedData["models"].AsBsonArray;
			int rowOffset = Math.Max(xlRowOffset, 1);
			ws.Cell(rowOffset, 1).SetValue(modelNames[CurrentSelectedIndex]);
			++rowOffset;

			int index = 0;
			foreach (BsonDocument chartModelDoc in chartModels)
			{
				// The title for chart index is looked up in the definition's entries array, or in
				// controls when entries is absent. That array must have an element at index, or
				// the lookup throws.
				BsonDocument reportDef = definition["dynamicReport"].AsBsonDocument;
				String title;
				if (reportDef.Contains("entries"))
					title = reportDef["entries"].AsBsonArray[index]["title"].AsString;
				else
					title = reportDef["controls"].AsBsonArray[index]["title"].AsString;
				DJServer.BCommon.DataTableModel chartModel = new DJServer.BCommon.DataTableModel(chartModelDoc, false);
				int ws_row = rowOffset;
				ws.Cell(ws_row, ws_column).SetValue(title);
				++ws_row;
				ws.WriteDataModelToWorksheet(ws_row, ws_column, chartModel);
				// The next block starts after this model's columns plus five spare columns. For
				// example, 3 columns starting at column 1 put the next title at column 9.
				ws_column += chartModel.columns + 5;
				++index;
			}

			// Excel rejects some sheet names, such as names over 31 characters or names already in
			// the workbook. Any exception leaves the sheet name unchanged.
			try
			{
				ws.Name = reportTypeName;
			}
			catch { }
		}
	}

	public class ReportBook
	{
		public List<ReportBookEntry> entries = new List<ReportBookEntry>();
		public String reportBookName = "ReportBook";
		public String xlTemplateName = "";
		/// <summary>
		/// Written only by SerializeForFile and read only by Deserialize.
		/// </summary>
		public String xlTemplateStream = "";
		/// <summary>
		/// First worksheet row passed to the entry export.
		/// </summary>
		public int xlRowOffset;

		/// <summary>
		/// Any exception during serialization returns null instead of a document, so callers must
		/// check for null.
		/// </summary>
		internal BsonDocument SerializeForFile()
		{
			try
			{
				BsonDocument b = new BsonDocument();
				BsonArray bsonEntries = new BsonArray();
				foreach (ReportBookEntry e in entries)
				{
					bsonEntries.Add(e.SerializeForFile());
				}
				b["entries"] = bsonEntries;
				b["reportBookName"] = reportBookName;
				b["xlTemplateName"] = xlTemplateName;
				b["xlRowOffset"] = xlRowOffset;
				b["xlTemplateStream"] = xlTemplateStream;
				return b;
			}
			catch { }
			return null;
		}
		/// <summary>
		/// Same as the file form but without xlTemplateStream. Entries still carry their
		/// definitions and models.
		/// </summary>
		internal BsonDocument SerializeForBuiltOnServer()
		{
			try
			{
				BsonDocument b = new BsonDocument();
				BsonArray bsonEntries = new BsonArray();
				foreach (ReportBookEntry e in entries)
				{
					bsonEntries.Add(e.SerializeForFile());
				}
				b["entries"] = bsonEntries;
				b["reportBookName"] = reportBookName;
				b["xlTemplateName"] = xlTemplateName;
				b["xlRowOffset"] = xlRowOffset;
				return b;
			}
			catch { }
			return null;
		}

		internal BsonDocument SerializeAsDefinition()
		{
			try
			{
				BsonDocument b = new BsonDocument();
				BsonArray bsonEntries = new BsonArray();
				foreach (ReportBookEntry e in entries)
				{
					bsonEntries.Add(e.SerializeAsDefinition());
				}
				b["entries"] = bsonEntries;
				b["reportBookName"] = reportBookName;
				b["xlTemplateName"] = xlTemplateName;
				b["xlRowOffset"] = xlRowOffset;
				return b;
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Replaces all entries. Missing name and template keys fall back to defaults, but the
		/// entries key must be present.
		/// </summary>
		internal void Deserialize(BsonDocument doc)
		{
			entries.Clear();
			BsonArray bsonEntries = doc["entries"].AsBsonArray;
			foreach (BsonDocument e in bsonEntries)
			{
				ReportBookEntry entry = new ReportBookEntry();
				entry.Deserialize(e);
				entries.Add(entry);
			}
			reportBookName = doc.GetStringOrDefault("reportBookName", "ReportBook");
			xlTemplateName = doc.GetStringOrDefault("xlTemplateName", "");
			xlTemplateStream = doc.GetStringOrDefault("xlTemplateStream", "");
			xlRowOffset = doc.GetAsInt("xlRowOffset");

		}
		internal void DeserializeAsDefinition(BsonDocument doc)
		{
			entries.Clear();
			BsonArray bsonEntries = doc["entries"].AsBsonArray;
			foreach (BsonDocument e in bsonEntries)
			{
				ReportBookEntry entry = new ReportBookEntry();
				entry.DeserializeAdDefintion(e);
				entries.Add(entry);
			}
			reportBookName = doc.GetStringOrDefault("reportBookName", "ReportBook");
			xlTemplateName = doc.GetStringOrDefault("xlTemplateName", "");
			xlRowOffset = doc.GetAsInt("xlRowOffset");

		}
		/// <summary>
		/// Reads what SerializeForBuiltOnServer writes. xlTemplateStream keeps its current value.
		/// </summary>
		internal void DeserializeForBuildOnServer(BsonDocument doc)
		{
			entries.Clear();
			BsonArray bsonEntries = doc["entries"].AsBsonArray;
			foreach (BsonDocument e in bsonEntries)
			{
				ReportBookEntry entry = new ReportBookEntry();
				entry.Deserialize(e);
				entries.Add(entry);
			}
			reportBookName = doc.GetStringOrDefault("reportBookName", "ReportBook");
			xlTemplateName = doc.GetStringOrDefault("xlTemplateName", "");
			xlRowOffset = doc.GetAsInt("xlRowOffset");

		}
		/// <summary>
		/// Returns an empty string on success and also when the name dialog is cancelled, otherwise
		/// an error message. rbe is set only on success.
		/// </summary>
		public string DropReport(ref ReportBookEntry rbe)
		{
			if ((GlobalDrag.GetDraggedForm() as DynamicReportFormControl) != null)
			{
				DynamicReportFormControl producer = (GlobalDrag.GetDraggedForm() as DynamicReportFormControl);

				if (producer == null)
					return "cannot find report";

				BsonDocument bdoc = producer.Serialize();
				if (bdoc == null)
					return "cannot serialize report";

				String reportTypeName = producer.GetReportClassName();

				if (reportTypeName == null)
					return "report type not allowed";

				// The report type must match a dynamic report collection entry, because its
				// definition is stored on the entry.
				MelvaVex.Proxy.AGetCollection.CollectionEntry ce = FindDynamicReportReport(reportTypeName);
				if (ce == null)
					return "report type not found";

				SimpleDialog sd = new SimpleDialog("")
				{
					Title = "Name",
					Owner = MainWindow.main
				};
				sd.ShowDialog();

				if (SimpleDialog.cancelled)
					return "";

				// The dialog reports through static fields, which are read after ShowDialog
				// returns.
				String modelName = SimpleDialog.fileName.Trim();

				// Reports of the same type share one entry, and each drop appends to that entry's
				// lists.
				ReportBookEntry rbEntry = FindExisting(reportTypeName);
				if (rbEntry == null)
				{
					rbEntry = new ReportBookEntry();
					entries.Add(rbEntry);
				}
				rbEntry.reportTypeName = reportTypeName;
				try
				{
					// Only labelText and currentSelectedValue are kept from each filter. A missing
					// selected value is stored as an empty string.
					BsonArray arr = new BsonArray();
					foreach (BsonDocument filt in bdoc["filters"].AsBsonArray)
					{
						BsonDocument f = new BsonDocument();
						f["labelText"] = filt["labelText"].AsString;
						if (filt.Contains("currentSelectedValue"))
							f["currentSelectedValue"] = filt["currentSelectedValue"];
						else
							f["currentSelectedValue"] = "";
						arr.Add(f);
					}
					rbEntry.filters.Add(arr);
					// The name is added only once its filters are read, so a failure in the
					// filter loop leaves the parallel lists in step.
					rbEntry.modelNames.Add(modelName);
				}
				catch (Exception e)
				{
					return "error adding report " + e.Message;
				}
				DJServer.BCommon.DataTableModel dpm = ((IDataTableModelProvider)producer).GetDataTableModel();
				rbEntry.models.Add(dpm.Serialize());
				rbEntry.dtms.Add(dpm);
				// Each drop overwrites the entry's definition with the current collection
				// definition.
				rbEntry.definition = ce.definition;
				rbe = rbEntry;
				return "";
			}
			return "cannot accept a report of this type";
		}

		/// <summary>
		/// Returns the first entry with this type name, or null.
		/// </summary>
		private ReportBookEntry FindExisting(string reportTypeName)
		{
			foreach (ReportBookEntry e in entries)
			{
				if (e.reportTypeName == reportTypeName)
					return e;
			}
			return null;
		}
		/// <summary>
		/// Splits each entry type on dots and skips entries whose first part is ColumnTranspose. A
		/// match needs exactly two parts, the second being DynamicReportFormControl, and a name
		/// equal to reportTypeName. For example, a type "Sales.DynamicReportFormControl" named
		/// "Sales" matches "Sales". Returns null when nothing matches.
		/// </summary>
		public MelvaVex.Proxy.AGetCollection.CollectionEntry FindDynamicReportReport(String reportTypeName)
		{
			List<MelvaVex.Proxy.AGetCollection.CollectionEntry> ces = MainWindow.GetDynamicReportCollectionEntries();
			foreach (MelvaVex.Proxy.AGetCollection.CollectionEntry ce in ces)
			{
				String[] names = ce.type.Split(".");
				if (names.Length == 2 &&
					names[0] == "ColumnTranspose")
					continue;
				if (names.Length == 2 &&
					names[1] == "DynamicReportFormControl" &&
					ce.name == reportTypeName)
					return ce;
			}
			return null;
		}
	}
}
