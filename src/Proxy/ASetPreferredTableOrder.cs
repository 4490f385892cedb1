/*
 * Sends a project's table names to the server, in list order, as a SetUnsortedTableOrder request
 * and records whether the post succeeded.
 */
using MongoDB.Bson;
using BCommon;
using System.Collections.Generic;
using MelvaVex.Proxy;
using GallaRio;

namespace MelvaVex.Proxy
{
    class ASetPreferredTableOrder : ABase
    {

        public string project;
        public List<string> tableNames;

        public ASetPreferredTableOrder(string _project, List<string> _tableNames)
        {
            project = _project;
            tableNames = _tableNames;
        }

        public override ABase Execute()
        {
            // The list is converted to a BSON array, so the server receives the names in the same
            // order as tableNames.
            request = new BsonDocument { { "method", "SetUnsortedTableOrder" } , { "project", project }, { "tables", BMongoTools.ArrayToBSonArray(tableNames) } };

            if (PostToServer())
                success = true;
            else
            {
                success = false;
                return this;
            }
            return this;
        }
    }
}
