/*
 * Builds an "Overlap" request for a server and keeps the table model that comes back. Build turns
 * the public fields into a BSON request document, and Serialize returns the same document. Execute
 * posts that document through the inherited PostToServer and parses response["model"] into a
 * DataTableModel. Create and Deserialize do the reverse: they fill the fields from a document
 * shaped like Build's output. The interface members expose that document, the target dataSet and
 * the parsed model.
 */
using System.Collections.Generic;
using BCommon;
using DJClasses;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    internal class AOverlap : ABase, BCommon.ICanSerializeAPI, MelvaVex.BCommon.IDataModelProvider, MelvaVex.BCommon.IDataTableModelAPI
    {
        public BsonDocument dataSet;
        public List<NonUIOverlapSetsEntry> dataSets;

        public string project;
        public List<string> names;
        public int sortMode;
        public string resolveTable;
        public DJServer.BCommon.DataTableModel model;

        public int countMode = 0;
        public bool index = false;

        public MongoDB.Bson.BsonDocument baseSet;
        public string datasetCollection = "";
        public bool hideEmptySetRow = false;
        public MongoDB.Bson.BsonDocument plotter;

        public AOverlap()
        {
        }

        public override ABase Execute()
        {
            request = Build();
            if (this.PostToServer())
            {
                try
                {
                    // If reading or parsing "model" throws, the exception is swallowed, success is
                    // not set to true here, and model keeps its previous value.
                    model = new DJServer.BCommon.DataTableModel(response["model"].AsBsonDocument, false);
                    success = true;
                }
                catch { }
            }

            return this;
        }

        public MongoDB.Bson.BsonDocument Build()
        {
            var doc = new BsonDocument
            {
                { "method", "Overlap" },
                { "project", project }
            };

            if (dataSet != null)
            {
                doc["dataSet"] = dataSet;
            }

            if (baseSet != null)
            {
                doc["baseSet"] = baseSet;
            }

            // Names and target sets go into two parallel arrays in list order, so entry i of
            // "names" belongs to entry i of "dataSets". Deserialize depends on this pairing.
            // dataSets must be non-null before Build is called.
            var setArray = new BsonArray();
            var nameArray = new BsonArray();

            foreach (var entry in dataSets)
            {
                setArray.Add(entry.targetSet);
                nameArray.Add(entry.name);
            }

            doc["dataSets"] = setArray;
            doc["names"] = nameArray;

            // These three values are always written, even when they are zero or false, so a reader
            // always finds them.
            doc["sortMode"] = sortMode; 
            doc["countMode"] = countMode; 
            doc["index"] = index;

            if (resolveTable != null)
            {
                doc["table"] = resolveTable;
            }

            if (plotter != null)
            {
                doc["plotter"] = plotter;
            }

            // Only a non-empty collection name adds the nested "foreach" document. The default ""
            // means no "foreach" key is written.
            if (datasetCollection != "")
            {
                doc["foreach"] = new BsonDocument("dataSetCollection", datasetCollection);
            }

            doc["hideEmptySetRow"] = hideEmptySetRow;

            return doc;
        }

        void Deserialize(MongoDB.Bson.BsonDocument doc)
        {
            project = doc["project"].AsString;

            if (doc.Contains("dataSet"))
            {
                dataSet = doc["dataSet"].AsBsonDocument;
            }

            if (doc.Contains("baseSet"))
            {
                baseSet = doc["baseSet"].AsBsonDocument;
            }


            // dataSets is reset to an empty list even when the arrays are absent, so a Build after
            // Create can still iterate it.
            dataSets = new List<NonUIOverlapSetsEntry>();
            if (doc.Contains("dataSets") && doc.Contains("names"))
            {
                var setArray = doc["dataSets"].AsBsonArray;
                names = BMongoTools.BsonStringArrayToList(doc, "names");
                // sortMode is read only inside this branch. A document with both arrays but no
                // "sortMode" gets 2. A document missing either array leaves sortMode at its field
                // value, 0 on a fresh instance.
                sortMode = BMongoTools.GetIntegerOrDefault(doc, "sortMode", 2);

                // The names count drives the loop. If "dataSets" has fewer items than "names",
                // setArray[i] throws, and Create then returns null.
                for (var i = 0; i < names.Count; ++i)
                {
                    var name = names[i];
                    var entry = new NonUIOverlapSetsEntry(name, setArray[i].AsBsonDocument);
                    dataSets.Add(entry);
                }
            }

            if (doc.Contains("table"))
            {
                resolveTable = doc["table"].AsString;
            }

            countMode = BMongoTools.GetAsInt(doc, "countMode");

            index = BMongoTools.GetBooleanOrFalse(doc, "index");


            plotter = BMongoTools.GetDocumentOrNull(doc, "plotter");
            datasetCollection = BMongoTools.GetString(BMongoTools.GetDocumentOrNull(doc, "foreach"), "dataSetCollection");

            hideEmptySetRow = BMongoTools.GetBooleanOrFalse(doc, "hideEmptySetRow");
        }

        internal DJServer.BCommon.DataTableModel GetModel()
        {
            return model;
        }

        // from ICanSerializeAPI
        BsonDocument BCommon.ICanSerializeAPI.Serialize()
        {
            return Build();
        }

        #region IDataModelProvider

        MongoDB.Bson.BsonDocument MelvaVex.BCommon.IDataModelProvider.GetTargetSet()
        {
            return dataSet;
        }

        DJServer.BCommon.DataTableModel MelvaVex.BCommon.IDataModelProvider.GetModel()
        {
            return model;
        }

        /// <summary>
        /// Replacing dataSet changes the "dataSet" entry in the next Build, but not a request that
        /// has already been built.
        /// </summary>
        void MelvaVex.BCommon.IDataModelProvider.SetTargetSet(MongoDB.Bson.BsonDocument doc)
        {
            dataSet = doc;
        }

        #endregion

        #region IDataTableModelAPI
        DJServer.BCommon.DataTableModel MelvaVex.BCommon.IDataTableModelAPI.GetDataTableModel()
        {
            return this.GetModel();
        }
        #endregion IDataTableModelAPI

        /// <summary>
        /// Any exception during Deserialize makes Create return null instead of throwing. For
        /// example, a document without a string "project" fails at the first read.
        /// </summary>
        internal static AOverlap Create(BsonDocument doc)
        {
            try
            {
                var item = new AOverlap();
                item.Deserialize(doc);
                return item;
            }
            catch { }
            return null;
        }
    }
}
