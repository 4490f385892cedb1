/*
 * Fetches a project's saved data sets and keeps each one as its raw BSON document. Execute posts
 * the request and fills dataSets from the reply's "dataSets" array.
 */
using System.Collections.Generic;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the project's saved data sets: each { table, name, user, dataSet, flags, package,
    /// template }.
    /// </summary>
    public class AGetDataSets : ABase
    {
        public string project;
        public List<BsonDocument> dataSets = new List<BsonDocument>();

        public AGetDataSets(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetDataSets" }, { "project", project } };
            if (PostToServer())
            {
                if (response.Contains("dataSets") && response["dataSets"].IsBsonArray)
                {
                    // Replaced only when the reply carries an array, so a failed call leaves the
                    // previous list.
                    dataSets = new List<BsonDocument>();
                    foreach (BsonValue v in response["dataSets"].AsBsonArray)
                    {
                        // Elements that are not documents are skipped and do not fail the call.
                        if (v.IsBsonDocument)
                            dataSets.Add(v.AsBsonDocument);
                    }
                    success = true;
                }
            }
            return this;
        }
    }
}
