/*
 * Fetches the recorded requests for a project, wrapping each returned document in a Record. The
 * records keep the order of the reply's "recording" array.
 */
using System.Collections.Generic;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the requests recorded for a project (what its users saved and built), oldest first.
    /// </summary>
    public class AGetRecording : ABase
    {
        public class Record
        {
            public BsonDocument value;
        }

        public string project;
        public List<Record> records = new List<Record>();

        public AGetRecording(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetRecording" }, { "project", project } };
            if (PostToServer())
            {
                if (response.Contains("recording") && response["recording"].IsBsonArray)
                {
                    // Replaced only when the reply holds an array; otherwise the earlier records
                    // stay.
                    records = new List<Record>();
                    foreach (BsonValue v in response["recording"].AsBsonArray)
                    {
                        // Non-document elements are dropped, so the count can be lower than the
                        // array length.
                        if (v.IsBsonDocument)
                            records.Add(new Record { value = v.AsBsonDocument });
                    }
                    success = true;
                }
            }
            return this;
        }
    }
}
