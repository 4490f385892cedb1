/*
 * Asks the server for one project's data set collections and turns the reply into
 * DatasetCollection objects, each a name and a list of named data sets. Execute posts the request.
 * When the reply holds a "collections" array, it passes each document element to
 * DatasetCollection.Create and keeps those that come back non-null. The caller reads the result
 * through GetDataSetCollections once Execute has run.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the project's data set collections: each a name and its named data sets, stored as
    /// { name, dataSets: [ { name, dataSet } ] }.
    /// </summary>
    public class AGetDataSetCollections : ABase
    {
        public class DatasetEntry
        {
            public string name = "";
            public BsonDocument dataSet;
        }

        public class DatasetCollection
        {
            public string name = "";
            public List<DatasetEntry> entries = new List<DatasetEntry>();

            /// <summary>
            /// Null when doc is not a collection.
            /// </summary>
            public static DatasetCollection Create(BsonDocument doc)
            {
                // Any malformed part throws inside this block, and the catch turns that into a
                // null return, so one bad entry drops the whole collection. For example, a missing
                // "dataSets" key, a value that is not an array, a non-document element, or an
                // entry without a document "dataSet".
                try
                {
                    DatasetCollection c = new DatasetCollection();
                    c.name = doc.GetStringOrDefault("name", "");
                    foreach (BsonValue v in doc["dataSets"].AsBsonArray)
                    {
                        BsonDocument d = v.AsBsonDocument;
                        c.entries.Add(new DatasetEntry { name = d.GetStringOrDefault("name", ""), dataSet = d["dataSet"].AsBsonDocument });
                    }
                    return c;
                }
                catch
                {
                }
                return null;
            }
        }

        public string project;
        /// <summary>
        /// Private, so it is read only through GetDataSetCollections; it starts empty, so that call
        /// never returns null.
        /// </summary>
        List<DatasetCollection> collections = new List<DatasetCollection>();

        public AGetDataSetCollections(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetDataSetCollections" }, { "project", project } };
            if (PostToServer())
            {
                if (response.Contains("collections") && response["collections"].IsBsonArray)
                {
                    // The list is replaced only when the reply has the array; otherwise the
                    // earlier list stays.
                    collections = new List<DatasetCollection>();
                    foreach (BsonValue v in response["collections"].AsBsonArray)
                    {
                        // Non-document elements and collections that Create rejects are skipped
                        // without failing the call.
                        DatasetCollection c = v.IsBsonDocument ? DatasetCollection.Create(v.AsBsonDocument) : null;
                        if (c != null)
                            collections.Add(c);
                    }
                    // Success is set even when every element was dropped and the list is empty.
                    success = true;
                }
            }
            return this;
        }

        public List<DatasetCollection> GetDataSetCollections()
        {
            // Returns the held list itself, so changes by the caller show here too.
            return collections;
        }
    }
}
