/*
 * Describes a combined-profile request for the server and turns the reply into a table model. The
 * main constructor fills the settings from live inputs. Create instead builds an empty instance
 * and fills it through Deserialize from a stored document. Both paths feed Build, which writes the
 * settings into a request document with method CombinedProfile. Execute stores that document in
 * request, posts it and, on success, reads the returned model; both Serialize entry points return
 * Build's output.
 */
using BCommon;
using MongoDB.Bson;
using MelvaVex.BCommon;
using DJServer.BCommon;

namespace MelvaVex.Proxy
{
    public class ACombinedProfile : ABase, ICanSerializeAPI, IDataTableModelAPI
    {
        public string project;
        public string columnLabel = "Segment";
        public BsonDocument? dataSet;
        public BsonArray? entries;
        private BsonArray? postProcess;
        public BsonDocument? secondaryProcess;
        public bool exludeFirstRow;
        public string combinationMode;
        public bool reverseAxis;
        public bool favorInteger;
        public DataTableModel? model;

        /// <summary>
        /// Each entry is rebuilt from its string form through BMongoTools.Serialize before the form
        /// key is dropped. A null _modelling leaves secondaryProcess null, and Build then omits
        /// that key.
        /// </summary>
        public ACombinedProfile(string _project, BsonDocument _dataSet, BsonArray _entries, BsonArray _postProcess, ModelingControlHelperClass _modelling, string _columnLabel, bool _exludeFirstRow, string _combinationMode, bool _reverseAxis, bool _favorInteger)
        {
            project = _project;
            dataSet = _dataSet;
            // copy each entry without its form
            entries = new BsonArray();            
            foreach(var _tmp in _entries)
            {
                var _doc = BMongoTools.Serialize(_tmp.ToString());
                if (_doc.Contains("form")) _doc.Remove("form");
                entries.Add(_doc);
            }
            exludeFirstRow = _exludeFirstRow;
            reverseAxis = _reverseAxis;
            combinationMode = _combinationMode;
            favorInteger = _favorInteger;
            postProcess = _postProcess;
            if (_modelling != null)
            {
                secondaryProcess = _modelling.SerializeModelProcess();
            }
            columnLabel = _columnLabel;
        }

        public ACombinedProfile()
        {

        }

        public void Deserialize(BsonDocument doc)
        {
            // project is required: a missing key or a non-string value throws, and Create turns
            // that into a null result.
            project = doc["project"].AsString;
            // Missing keys fall back to defaults, so a document without combinationMode yields
            // first and one without columnLabel yields Segment.
            columnLabel = BMongoTools.GetStringOrDefault(doc, "columnLabel", "Segment");
            combinationMode = BMongoTools.GetStringOrDefault(doc, "combinationMode", "first");
            // Either spelling of the key sets the flag, so documents written by Build, which uses
            // excludeFirstRow, load as well as ones using exludeFirstRow.
            exludeFirstRow = BMongoTools.GetBooleanOrFalse(doc, "excludeFirstRow") || BMongoTools.GetBooleanOrFalse(doc, "exludeFirstRow");
            reverseAxis = BMongoTools.GetBooleanOrFalse(doc, "reverseAxis");
            favorInteger = BMongoTools.GetBooleanOrFalse(doc, "favorInteger");
            if (doc.Contains("entries")) entries = doc["entries"].AsBsonArray;
            if (doc.Contains("dataSet")) dataSet = doc["dataSet"].AsBsonDocument;
            // A postProcess value that is not an array is ignored and leaves the field as it was.
            if (doc.Contains("postProcess") && doc["postProcess"].IsBsonArray) postProcess = doc["postProcess"].AsBsonArray;
        }

        public BsonDocument Build()
        {
            // Any exception while assembling the document is swallowed, and an empty document is
            // returned instead.
            try
            {
                var _doc = new MongoDB.Bson.BsonDocument
                    {
                        { "method", "CombinedProfile" },
                        { "project", project },
                        { "columnLabel", columnLabel },
                        { "combinationMode", combinationMode },
                        { "excludeFirstRow", exludeFirstRow },
                        { "reverseAxis", reverseAxis },
                        { "favorInteger", favorInteger }
                    };
                // Optional parts that are unset are left out of the document rather than written
                // as null values.
                if (entries != null)
                    _doc["entries"] = entries;
                if (dataSet != null)
                    _doc["dataSet"] = dataSet;
                if (postProcess != null)
                    _doc["postProcess"] = postProcess;
                if (secondaryProcess != null)
                    _doc["secondaryProcess"] = secondaryProcess;
                return _doc;
            }
            catch
            {
            }
            return new BsonDocument();
        }

        public override ABase Execute()
        {
            request = Build();
            if (PostToServer())
            {
                try
                {
                    // A reply without a model document throws here. The catch leaves success
                    // unchanged and the instance is still returned, so callers must check success.
                    model = new DataTableModel(response["model"].AsBsonDocument, false);
                    success = true;
                    return this;
                }
                catch
                {
                }
            }
            return this;
        }

        internal static ABase? Create(BsonDocument doc)
        {
            try
            {
                var _profile = new ACombinedProfile();
                _profile.Deserialize(doc);
                return _profile;
            }
            catch
            {
            }
            return null;
        }

        BsonDocument ICanSerializeAPI.Serialize()
        {
            return Build();
        }

        DataTableModel? IDataTableModelAPI.GetDataTableModel()
        {
            return model;
        }

        /// <summary>
        /// Clearing postProcess makes later Build and Serialize calls omit the postProcess key.
        /// </summary>
        internal void RemovePost()
        {
            postProcess = null;
        }

        internal BsonDocument Serialize()
        {
            return Build();
        }
    }
}
