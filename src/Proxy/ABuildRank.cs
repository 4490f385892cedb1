/*
 * Requests a rank baked field on ForeignTable, ranking by rankField of primaryTable, with
 * ascending, alwaysIncrement and overwrite sent as flags. The constructor chosen sets function:
 * without a key field it is "rank", and with one it is "rank2", which sends the key as p3. Execute
 * builds the request from the stored settings and adds the data set only when it is given and not
 * empty. It posts the request and sets success only when the response's 'aggregated' flag is true.
 */
using BCommon;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    class ABuildRank : ABase
    {
        public string project;       
        public string primaryTable;
        public string ForeignTable;
        public string rankField;
        public string name;
        public TargetSet targetSet;
        public string keyField;
        /// <summary>
        /// Only the constructors set this. Execute uses it both as the function name it sends and
        /// to decide whether p3 is added.
        /// </summary>
        public string function;
        public bool ascending;
        public bool overwrite;
        private bool alwaysIncrement;

        /// <summary>
        /// This constructor leaves keyField null, and it is never sent because function is "rank".
        /// </summary>
        public ABuildRank(string _project , string _primaryTable, string _ForeignTable, string _rankField, string _name, TargetSet _targetset, bool _ascending, bool _alwaysIncrement, bool _overwrite)
        {
            project = _project;
            primaryTable = _primaryTable;
            ForeignTable = _ForeignTable;
            name = _name;
            rankField = _rankField;
            targetSet = _targetset;
            function = "rank";
            ascending = _ascending;
            overwrite = _overwrite;
            alwaysIncrement = _alwaysIncrement;
        }

        public ABuildRank(string _project, string _primaryTable, string _ForeignTable, string _rankField, string _keyField, string _name, TargetSet _targetset, bool _ascending, bool _alwaysIncrement, bool _overwrite)
        {
            project = _project;
            primaryTable = _primaryTable;
            ForeignTable = _ForeignTable;
            name = _name;
            rankField = _rankField;
            targetSet = _targetset;
            keyField = _keyField;
            function = "rank2";
            ascending = _ascending;
            overwrite = _overwrite;
            alwaysIncrement = _alwaysIncrement;
        }
        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "BuildBakedField" },
                { "project", project },
                { "function", function },
                { "targetTable", ForeignTable },
                { "overwrite", overwrite },
                { "name", name },
                { "ascending", ascending },
                { "alwaysIncrement", alwaysIncrement },
                { "p1", primaryTable },
                { "p2", rankField },
            };
            // keyField is sent only for "rank2", so "rank" requests have no p3 key.
            if(function == "rank2")
                request["p3"] = keyField;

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
