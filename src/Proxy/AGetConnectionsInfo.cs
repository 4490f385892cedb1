/*
 * Asks the server for its data connections and keeps each document of the reply's connections
 * array, unparsed, inside an RDBConnectionDetail.
 */
using System.Collections.Generic;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Lists the database connections the server knows (GetDataConnectionsInfo).
    /// </summary>
    public class AGetConnectionsInfo : ABase
    {
        public class RDBConnectionDetail
        {
            public BsonDocument detail;
        }

        public List<RDBConnectionDetail> connections = new List<RDBConnectionDetail>();

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetDataConnectionsInfo" } };
            if (PostToServer())
            {
                if (response.Contains("connections") && response["connections"].IsBsonArray)
                {
                    // The list is replaced on each run, so earlier results are not repeated.
                    connections = new List<RDBConnectionDetail>();
                    foreach (BsonValue v in response["connections"].AsBsonArray)
                    {
                        if (v.IsBsonDocument)
                            connections.Add(new RDBConnectionDetail { detail = v.AsBsonDocument });
                    }
                    // The array only has to be present; an empty one still counts as success, and
                    // items that are not documents are dropped.
                    success = true;
                }
            }
            return this;
        }
    }
}
