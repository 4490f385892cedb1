using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Builds an aggregate field on the primary table: function (sum, count, min ...) of a field
    /// (or, for count, a table) of the joined foreign table.
    /// </summary>
    class ABuildAggregate : ABase
    {
        public string project;
        public string targetTable;
        public string primaryTable;
        public string field;
        public string function;
        public string name;
        public TargetSet targetSet;
        public bool overwrite;

        public ABuildAggregate(string _project, string _targetTable, string _primaryTable, string _field, string _function, string _name, TargetSet _targetSet, bool _overwrite)
        {
            project = _project;
            targetTable = _targetTable;
            primaryTable = _primaryTable;
            field = _field;
            function = _function;
            name = _name;
            targetSet = _targetSet;
            overwrite = _overwrite;
        }

        public override ABase Execute()
        {
            // An empty target table means the primary table itself.
            request = new BsonDocument { { "method", "BuildAggregate" },
                { "project", project },
                { "targetTable", string.IsNullOrEmpty(targetTable) ? primaryTable : targetTable },
                { "function", function },
                { "name", name },
                { "overwrite", overwrite },
                { "p1", primaryTable },
                { "p2", field }
            };
            if (targetSet != null && !targetSet.IsEmpty())
                request["dataSet"] = targetSet.Serialize();

            if (PostToServer() && response.GetBooleanOrFalse("aggregated"))
            {
                success = true;
            }
            return this;
        }
    }
}
