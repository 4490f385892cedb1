/*
 * Requests an "inlinedecode" baked field that maps values of targetField to decodes, taken either
 * from code and decode lists held here or from a named collection. The first constructor takes the
 * lists and leaves collection null. The second takes a collection name and leaves the lists null.
 * Execute picks the source by testing collection and adds the data set only when it is given and
 * not empty. It then posts the request and sets success only when the response's 'aggregated' flag
 * is true.
 */
using BCommon;
using MongoDB.Bson;
using System.Collections.Generic;

namespace MelvaVex.Proxy
{
    class ABuildInlineDecode : ABase
    {
        public string targetTable;
        public string targetField;
        public string name;
        /// <summary>
        /// These are the code and decode lists from the first constructor, sent as two separate
        /// arrays. They stay null when the collection constructor is used.
        /// </summary>
        public List<string> codes;
        public List<string> decodes;
        private TargetSet targetSet;
        public bool overwrite;
        public string collection;
        public bool forceString;
        public string defaultDecode;


        public ABuildInlineDecode(string _name, string _targetTable, string _targetField, List<string> _codes, List<string> _decodes, TargetSet _targetSet, bool _overwrite, bool _forceString, string _defaultDecode)
        {
            targetTable = _targetTable;
            name = _name;
            codes = _codes;
            decodes = _decodes;
            targetField = _targetField;
            targetSet = _targetSet;         
            overwrite = _overwrite;
            forceString = _forceString;
            defaultDecode = _defaultDecode;

        }
        public ABuildInlineDecode(string _name, string _targetTable, string _targetField, string _collection, TargetSet _targetSet, bool _overwrite, bool _forceString, string _defaultDecode)
        {
            targetTable = _targetTable;
            name = _name;           
            targetField = _targetField;
            targetSet = _targetSet;
            overwrite = _overwrite;
            collection = _collection;
            forceString = _forceString;
            defaultDecode = _defaultDecode;
        }
        public override ABase Execute()
        {
            request = new BsonDocument {
                {"method", "BuildBakedField"},
                {"project", UISystem.activeproject},
                {"targetTable",  targetTable},
                {"p1", targetField},
                {"defaultDecode", defaultDecode },
                {"overwrite", overwrite},
                {"forceString", forceString},
                {"name", name},
                { "function", "inlinedecode" },

            };
            // A non-null collection takes precedence, and the code and decode lists are then not
            // sent. The first constructor leaves collection null, so with it the lists are always
            // sent.
            if (collection != null)
            {
                request["collection"] = collection;
            }
            else
            {
                request["codes"] = BMongoTools.ArrayToBSonArray(codes);
                request["decodes"] = BMongoTools.ArrayToBSonArray(decodes);
            }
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
