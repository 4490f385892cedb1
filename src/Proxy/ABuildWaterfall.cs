/*
 * Requests a "datasetdecode" baked field from an ordered list of waterfall sets, each of which
 * pairs a value name with a data set. Build turns the sets into two arrays, values and datasets,
 * that match by position. Execute posts that request and sets success when the response's
 * 'aggregated' flag is true. CopyEdits rebuilds the request only to copy its editable keys into a
 * document the caller passes in.
 */
using BCommon;
using MongoDB.Bson;
using System.Collections.Generic;

namespace MelvaVex.Proxy
{
    class ABuildWaterfall : ABase
    {
        public string targetTable;
        public string name;

        public List<WaterfallSet> sets;
        public bool hits;
        public bool prefix;
        public bool overwrite;

        public ABuildWaterfall( string _name, string _targetTable, List<WaterfallSet> _sets, bool _hits, bool _prefix, bool _overwrite)
        {
            targetTable = _targetTable;
            name = _name;
            
            sets = _sets;
            hits = _hits;
            prefix = _prefix;
            overwrite = _overwrite;
        }

        /// <summary>
        /// Replaces name, targetTable, hits, prefix, values and datasets in bson and leaves every
        /// other key in bson untouched. The method and overwrite keys are not copied.
        /// </summary>
        internal void CopyEdits(ref BsonDocument bson)
        {
            Build();
            if (request != null)
            {               
                bson["name"] = request["name"];
                bson["targetTable"] = request["targetTable"];
                bson["hits"] = request["hits"];
                bson["prefix"] = request["prefix"];
                bson["values"] = request["values"];
                bson["datasets"] = request["datasets"];
            }
        }

        public BsonDocument Build()
        {
            request = new BsonDocument { { "method", "BuildBakedField" },
                { "project", UISystem.activeproject },
                { "targetTable", targetTable },
                { "overwrite", overwrite },
                { "name", name },
                { "function", "datasetdecode" },
                { "hits", hits },
                { "prefix", prefix },
            };

            BsonArray valueArray = new BsonArray();
            BsonArray dataSetArray = new BsonArray();
            // Position i of values names the set whose serialized detail is at position i of
            // datasets. For sets A then B, values is [A, B] and datasets holds A's detail followed
            // by B's.
            foreach (var wItem in sets)
            {
                valueArray.Add(wItem.name);
                dataSetArray.Add(wItem.detail.Serialize());
            }
            request["values"] = valueArray;
            request["datasets"] = dataSetArray;
            return request;
        }

        public override ABase Execute()
        {
            Build();
            if (PostToServer() && BMongoTools.GetBooleanOrFalse(response, "aggregated"))
            {
                success = true;

            }
            return this;
        }
    }
}
