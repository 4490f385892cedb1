/*
 * Requests an "exceldecode" baked field that decodes targetField of targetTable using a code
 * column and a decode column of a worksheet in a workbook, starting from a given row. The
 * constructor copies every setting. Execute sends them all in one request and adds the data set
 * only when it is given and not empty. It sets success only when the post succeeds and the
 * response's 'aggregated' flag is true.
 */
using BCommon;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    class ABuildExcelDecode : ABase
    {
        public string targetTable;
        public string targetField;
        public TargetSet targetSet;
        public string name;
        public bool overwrite;
        public string collection;
        public bool forceString;
        public bool wild;
        public bool regex; 

        /// <summary>
        /// The constructor overwrites each of these initial values, so they never reach a request;
        /// a null argument replaces them with null.
        /// </summary>
        public string workbook = "";
        public string worksheet = "";
        public string codeColumn = "A";
        public string decodeColumn = "B";
        public int row = 1;

        public ABuildExcelDecode(
            string _name,
            string _targetTable,
            string _targetField,
            string _wb, string _ws, 
            string _codeColumn, string _decodeColumn, int _row, 
            TargetSet _targetSet,
            bool _overwrite,
            bool _forceString,
            bool _wild, 
            bool _regex)
        {
            targetTable = _targetTable;
            name = _name;
            workbook = _wb;
            worksheet = _ws;
            targetField = _targetField;
            targetSet = _targetSet;
            overwrite = _overwrite;
            codeColumn = _codeColumn;
            decodeColumn = _decodeColumn;
            forceString = _forceString;
            row = _row;          
            wild = _wild;
            regex = _regex;
  

        }
        public override ABase Execute()
        {
            // The project is read from UISystem.activeproject when Execute runs, and targetField
            // is sent under the key p1.
            request = new BsonDocument {
                {"method", "BuildBakedField"},
                {"project", UISystem.activeproject},
                {"targetTable",  targetTable},
                {"p1", targetField},
                {"overwrite", overwrite},
                {"name", name},
                {"function", "exceldecode"},
                {"forceString", forceString},
                {"workbook", workbook},
                {"worksheet", worksheet},
                {"codeColumn", codeColumn },
                {"decodeColumn", decodeColumn },
                {"wild", wild},
                {"regex", regex },
                {"row", row }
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
