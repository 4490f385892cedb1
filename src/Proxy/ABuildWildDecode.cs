/*
 * Requests a "wilddecode" baked field that decodes targetField through code and decode lists, with
 * regex sent as a flag. Build writes the request and returns it. Execute posts the request and
 * sets success when the response's 'aggregated' flag is true. CopyEdits rebuilds the request to
 * copy its editable keys into a document the caller passes in.
 */
using BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;

namespace MelvaVex.Proxy
{
    class ABuildWildDecode : ABase
    {
        public string targetTable;
        public string targetField;
        public string name;
        public List<string> codes;
        public List<string> decodes;
        private TargetSet ts;
        public bool overwrite;
        public bool regex;

        public ABuildWildDecode(string _name, string _targetTable, string _targetField, List<string> _codes, List<string> _decodes, TargetSet _ts, bool _overwrite, bool _regex)
        {
            targetTable = _targetTable;
            name = _name;
            codes = _codes;
            decodes = _decodes;
            targetField = _targetField;
            ts = _ts;
            overwrite = _overwrite;
            regex = _regex;
        }

        /// <summary>
        /// Build returns the request document and also stores it in request, where CopyEdits and
        /// Execute both read it.
        /// </summary>
        public MongoDB.Bson.BsonDocument Build()
        {
            request = new BsonDocument {
                {"method", "BuildBakedField"},
                {"project", UISystem.activeproject},
                {"targetTable",  targetTable},
                {"overwrite", overwrite},
                {"regex", regex},
                {"p1", targetField},
                {"name", name},
                {"function", "wilddecode"},
                {"codes", BMongoTools.ArrayToBSonArray(codes)},
                {"decodes", BMongoTools.ArrayToBSonArray(decodes)}
            };
            // The data set is added only when it is given and not empty, and CopyEdits follows
            // that same rule.
            if (ts != null && !ts.IsEmpty())
                request["dataSet"] = ts.Serialize();
            
            return request;
        }


        /// <summary>
        /// Replaces name, targetTable, p1, codes, decodes and regex in bson. It keeps the dataSet
        /// key in step with the request: the key is copied when the request has it and removed
        /// otherwise, so an earlier data set does not stay in bson once this builder has none.
        /// </summary>
        internal void CopyEdits(ref BsonDocument bson)
        {
            Build();
            if (request != null)
            {
                bson["name"] = request["name"];
                bson["targetTable"] = request["targetTable"];
                bson["p1"] = request["p1"];
                bson["codes"] = request["codes"];
                bson["decodes"] = request["decodes"];
                bson["decodes"] = request["decodes"];
                bson["regex"] = request["regex"];
                if (request.Contains("dataSet"))
                    bson["dataSet"] = request["dataSet"];
                else
                    bson.Remove("dataSet");

            }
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
