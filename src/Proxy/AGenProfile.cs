/*
 * Holds a profile's settings and converts them to and from the GenProfile request document.
 * Execute posts whatever Serialize produces; when the reply carries a model, it wraps it as a
 * DataTableModel and marks success. Create reads the same keys back from a stored document.
 * Options missing from that document fall back to 0, false or an empty string, and a missing
 * dataSet leaves targetSet null, so the whole table is profiled.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;
using DJServer.BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Profiles one or more fields (GenProfile): the server returns a model whose first grid
    /// column holds the values and the others the counts, or with measures, each measure's
    /// function of its field (a sum ...). A pivot field crosstabs the values; countAtTable counts
    /// at that table. The request document is also how a profile is stored (Serialize / Create).
    /// </summary>
    public class AGenProfile : ABase
    {
        public string project;
        public string name = "";
        public List<FieldEntry> fieldEntries = new List<FieldEntry>();
        public BsonDocument targetSet;
        public int sortMode;
        public int rowLimitMode;
        public int limitRows;
        public bool alwaysShowNull;
        public bool profilePercentColumn;
        public string pivot = "";
        /// <summary>
        /// This is passed through as a raw array; Serialize writes it unchanged and Create reads it
        /// back unchanged.
        /// </summary>
        public BsonArray measures;
        public string countAtTable = "";
        public bool favorInteger;
        public bool zscore;
        public DataTableModel model;

        public AGenProfile()
        {
        }

        public void AddFieldEntry(FieldEntry entry)
        {
            fieldEntries.Add(entry);
        }

        public override ABase Execute()
        {
            // The request is rebuilt on every call, so changes to the settings since the last run
            // are sent.
            request = Serialize();
            if (PostToServer())
            {
                BsonDocument m = response.GetDocumentOrNull("model");
                if (m != null)
                {
                    model = new DataTableModel(m, false);
                    success = true;
                }
            }
            return this;
        }

        public virtual BsonDocument Serialize()
        {
            BsonArray fields = new BsonArray();
            foreach (FieldEntry f in fieldEntries)
            {
                fields.Add(f.Serialize());
            }
            // Every scalar option is always written, so a stored profile carries all of them;
            // pivot, measures and countAtTable are written only when set.
            BsonDocument doc = new BsonDocument
            {
                { "method", "GenProfile" },
                { "project", project ?? "" },
                { "name", name ?? "" },
                { "fields", fields },
                { "sortMode", sortMode },
                { "rowLimitMode", rowLimitMode },
                { "limitRows", limitRows },
                { "alwaysShowNull", alwaysShowNull },
                { "profilePercentColumn", profilePercentColumn },
                { "favorInteger", favorInteger },
                { "zscore", zscore }
            };
            if (!string.IsNullOrEmpty(pivot))
            {
                // The pivot is held as a field name and expanded here into a full field entry
                // document.
                doc["pivot"] = FieldEntry.Create(pivot).Serialize();
            }
            if (measures != null)
            {
                doc["measures"] = measures;
            }
            if (!string.IsNullOrEmpty(countAtTable))
            {
                doc["countAtTable"] = countAtTable;
            }
            // No target set means the whole table: the key is left out.
            if (targetSet != null)
            {
                doc["dataSet"] = targetSet;
            }
            return doc;
        }

        public static AGenProfile Create(BsonDocument doc)
        {
            if (doc == null)
                return null;
            AGenProfile p = new AGenProfile();
            // The stored method key is not read back; Serialize writes it again as GenProfile.
            p.project = doc.GetString("project");
            p.name = doc.GetStringOrDefault("name", "");
            if (doc.Contains("fields") && doc["fields"].IsBsonArray)
            {
                foreach (BsonValue v in doc["fields"].AsBsonArray)
                {
                    // Items of fields that are not documents are skipped rather than failing the
                    // load.
                    if (v.IsBsonDocument)
                        p.fieldEntries.Add(new FieldEntry(v.AsBsonDocument));
                }
            }
            p.targetSet = doc.GetDocumentOrNull("dataSet");
            p.sortMode = doc.GetIntegerOrDefault("sortMode", 0);
            p.rowLimitMode = doc.GetIntegerOrDefault("rowLimitMode", 0);
            p.limitRows = doc.GetIntegerOrDefault("limitRows", 0);
            p.alwaysShowNull = doc.GetBooleanOrFalse("alwaysShowNull");
            p.profilePercentColumn = doc.GetBooleanOrFalse("profilePercentColumn");
            p.favorInteger = doc.GetBooleanOrFalse("favorInteger");
            p.zscore = doc.GetBooleanOrFalse("zscore");
            BsonDocument pv = doc.GetDocumentOrNull("pivot");
            // Only the name of the stored pivot entry is kept, and the next Serialize rebuilds the
            // entry from that name through FieldEntry.Create.
            p.pivot = pv != null ? new FieldEntry(pv).name : "";
            if (doc.Contains("measures") && doc["measures"].IsBsonArray)
                p.measures = doc["measures"].AsBsonArray;
            p.countAtTable = doc.GetStringOrDefault("countAtTable", "");
            return p;
        }
    }
}
