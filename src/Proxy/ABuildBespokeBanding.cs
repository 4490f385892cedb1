/*
 * Requests a "numberband" baked field on one field of a table, either from explicit bands or from
 * a band count. The constructor chosen fixes the mode through auto. The first constructor takes
 * label, low and high lists. The second takes a band count and the named flag and sets the lists
 * to null. Execute builds the request for that mode, adds the data set when one is given, and
 * posts it. It sets success only when the post succeeds and the response's 'aggregated' flag is
 * true.
 */
using BCommon;
using MongoDB.Bson;
using System.Collections.Generic;

namespace MelvaVex.Proxy
{
    class ABuildBespokeBanding : ABase
    {
        public string targetTable;
        public string targetField;
        public string name;
        /// <summary>
        /// These are sent as three separate arrays in manual mode. They are null in auto mode,
        /// where they are never sent.
        /// </summary>
        public List<string> labels;
        public List<string> lows;
        public List<string> highs;
        private TargetSet ts;
        public bool overwrite;
        public bool auto;
        public bool named;
        public int bands;

        public ABuildBespokeBanding(string _name, string _targetTable, string _targetField, List<string> _labels, List<string> _lows, List<string> _highs, TargetSet _ts, bool _overwrite)
        {
            targetTable = _targetTable;
            name = _name;
            labels = _labels;
            lows = _lows;
            highs = _highs;
            targetField = _targetField;
            ts = _ts;
            overwrite = _overwrite;
            auto = false;
        }

        public ABuildBespokeBanding(string _name, string _targetTable, string _targetField, int _bands, bool _named, TargetSet _ts, bool _overwrite)
        {
            targetTable = _targetTable;
            name = _name;
            labels = null;
            lows = null;
            highs = null;
            targetField = _targetField;
            ts = _ts;
            overwrite = _overwrite;
            auto = true;
            named = _named;
            bands = _bands;
        }

        public override ABase Execute()
        {
            // Auto mode sends auto, bands and named and no label, low or high arrays. Manual mode
            // sends the three arrays and none of those three keys. In both modes the project is
            // read from UISystem.activeproject when Execute runs, not stored in the object.
            if (auto)
            {
                request = new BsonDocument {
                {"method", "BuildBakedField"},
                {"project", UISystem.activeproject},
                {"targetTable",  targetTable},
                {"p1", targetField},
                {"overwrite", overwrite},
                {"name", name},
                {"auto",  true},
                {"bands",  bands},
                {"named", named},
                {"function", "numberband"}};
            }
            else
            {
                request = new BsonDocument {
                {"method", "BuildBakedField"},
                {"project", UISystem.activeproject},
                {"targetTable",  targetTable},
                {"p1", targetField},
                {"overwrite", overwrite},
                {"name", name},
                {"function", "numberband"},
                {"label", BMongoTools.ArrayToBSonArray(labels)},
                {"low", BMongoTools.ArrayToBSonArray(lows)},
                {"high", BMongoTools.ArrayToBSonArray(highs)}};
            }
            // Unlike the builders that test IsEmpty, this one sends the data set whenever it is
            // non-null, even when it is empty.
            if (ts != null)
                request["dataSet"] = ts.Serialize();
          

            if (PostToServer() && BMongoTools.GetBooleanOrFalse(response, "aggregated"))
            {
                success = true;

            }
            return this;

           
        }


    }
}
