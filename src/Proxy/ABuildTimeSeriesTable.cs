/*
 * Asks the server to create a time-series table in targetTable from a bin, a key and optional
 * lists of accumulators and values. Build writes the request, and Execute calls Build and posts
 * it. Only when the post succeeds does Execute set success, taking it from the response's
 * 'created' flag.
 */
using BCommon;
using System.Collections.Generic;

namespace MelvaVex.Proxy
{
    public class ABuildTimeSeriesTable : ABase
    {
        public class AccumPair
        {
            string field;
            string value;
        }
        public string project;
        public string targetTable;

        public string bin;
        public string key;
        public List<string> accums;
        public List<string> values;
        public ABuildTimeSeriesTable(string _project, string _bin, 
            string _key, List < string > _accums, string _targetTable, List < string > _values)
        {
            project = _project;
            targetTable = _targetTable;
            bin = _bin;
            key = _key;
            accums = _accums;
            values = _values;
        }

        public ABuildTimeSeriesTable Build()
        {
            
            request = new MongoDB.Bson.BsonDocument { { "method", "CreateTimeSeriesTable" },
                { "project", project },
                { "bin", bin },
                { "key", key },
                { "targetTable", targetTable } };
            // A null list leaves its key out of the request instead of sending an empty array.
            if(accums != null)
                request["accums"] = BMongoTools.ArrayToBSonArray(accums);
            if(values != null)
                request["values"] = BMongoTools.ArrayToBSonArray(values);

            return this;

        }

        public override ABase Execute()
        {
            Build();
            if (PostToServer())
            {
                // success is assigned only after a successful post, and it then takes the flag's
                // value directly.
                success = BMongoTools.GetBooleanOrFalse(response, "created");
               
            }
            return this;
        }
    }
}
