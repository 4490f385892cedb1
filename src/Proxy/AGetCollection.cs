/*
 * Fetches one stored collection of a project and turns each document in the reply's entries array
 * into a CollectionEntry. Serialise turns those entries back into an array of name, type and
 * definition documents. Success needs the reply to hold an entries array. Items that are not
 * documents are skipped, and a missing name or type becomes an empty string.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the entries of one of the project's stored collections (REPORTS, CUSTOMREPORTS,
    /// ProjectSettings ...), each a name, a type and its definition.
    /// </summary>
    public class AGetCollection : ABase
    {
        public class CollectionEntry
        {
            public string name = "";
            public string type = "";
            /// <summary>
            /// This can be null when the stored entry has none; Serialize then leaves the key out
            /// instead of writing null.
            /// </summary>
            public BsonDocument definition;

            public BsonDocument Serialize()
            {
                BsonDocument doc = new BsonDocument { { "name", name }, { "type", type } };
                if (definition != null)
                    doc["definition"] = definition;
                return doc;
            }
        }

        public string project;
        public string collection;
        public List<CollectionEntry> entries = new List<CollectionEntry>();

        public AGetCollection(string _project, string _collection)
        {
            project = _project;
            collection = _collection;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetCollection" }, { "project", project }, { "collection", collection } };
            if (PostToServer())
            {
                if (response.Contains("entries") && response["entries"].IsBsonArray)
                {
                    // The list is replaced rather than appended to, so running the call again does
                    // not duplicate earlier entries.
                    entries = new List<CollectionEntry>();
                    foreach (BsonValue v in response["entries"].AsBsonArray)
                    {
                        if (!v.IsBsonDocument)
                            continue;
                        BsonDocument d = v.AsBsonDocument;
                        entries.Add(new CollectionEntry
                        {
                            name = d.GetStringOrDefault("name", ""),
                            type = d.GetStringOrDefault("type", ""),
                            definition = d.GetDocumentOrNull("definition")
                        });
                    }
                    // An empty entries array still counts as success.
                    success = true;
                }
            }
            return this;
        }

        /// <summary>
        /// The collection's entries as an array, as they came from the server.
        /// </summary>
        public static BsonArray Serialise(AGetCollection call)
        {
            // If Execute has not succeeded, this returns what the list already held: empty on a
            // new call, or the earlier results after a failed rerun.
            BsonArray arr = new BsonArray();
            foreach (CollectionEntry e in call.entries)
            {
                arr.Add(e.Serialize());
            }
            return arr;
        }
    }
}
