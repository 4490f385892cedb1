/*
 * Requests a "rank2" baked field named name on ForeignTable, ranking by rankField of primaryTable
 * with keyField as a third parameter. Execute builds the request, adds the data set only when it
 * is given and not empty, and posts it. It sets success only when the post succeeds and the
 * response's 'aggregated' flag is true.
 */
using BCommon;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    class ABuildDoubleRank : ABase
    {
        public string project; 
        public string primaryTable;
        public string ForeignTable;
        public string rankField;
        public string keyField;
        public string name;
        public TargetSet targetSet;

        public ABuildDoubleRank(string _project, string _primaryTable, string _ForeignTable, string _rankField, string _keyField, string _name, TargetSet _targetset)
        {
            project = _project;
            primaryTable = _primaryTable;
            ForeignTable = _ForeignTable;
            name = _name;
            rankField = _rankField;
            keyField = _keyField;
            targetSet = _targetset;
        }
        public override ABase Execute()
        {
            // The parameters go out by position: p1 is primaryTable, p2 is rankField and p3 is
            // keyField. The target table is ForeignTable, not primaryTable.
            request = new BsonDocument { { "method", "BuildBakedField" },
                { "project", project },
                { "function", "rank2" },
                { "targetTable", ForeignTable },
                { "name", name },
                { "p1", primaryTable },
                { "p2", rankField },
                { "p3", keyField },
            };
            if (targetSet != null && !targetSet.IsEmpty())
                request["dataSet"] = targetSet.Serialize();

            if (PostToServer() && BMongoTools.GetBooleanOrFalse(response, "aggregated"))
            {
                success = true;

            }
            return this;
        }



    }
}
