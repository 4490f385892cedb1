/*
 * Sends a "MultiGenProfile" request to a server and keeps the table model it returns. Build turns
 * the project, the profile list and an optional dataSet into one BSON document. Execute stores
 * that document as the request, posts it, and reads a "model" document from the response.
 * Serialize returns the same Build output, and Deserialize and Create read those keys back into an
 * instance.
 */
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    using MelvaVex.BCommon;
    using DJServer.BCommon;
    using System.Collections.Generic;

    internal class AMultiGenProfile : ABase, IDataModelProvider, IDataTableModelAPI, ICanSerializeAPI
    {
        public BsonDocument dataSet;
               public string project;
        public DataTableModel model;
        public List<AGenProfile> fieldEntries = new List<AGenProfile> ();

        public AMultiGenProfile(string _project, List<AGenProfile> fieldEntries, BsonDocument _dataSet)
        {
            this.project = _project;
            this.dataSet = _dataSet;
            // Passes the caller's list through the same BSON array conversion that Build uses,
            // then decodes it into the stored list.
            this.fieldEntries = BMongoTools.DeSerialzeGenProfileArray(BMongoTools.GenProfileArrayToBSonArray(fieldEntries));
        }

        public AMultiGenProfile()
        {
        }
        public override ABase Execute()
        {
            request = Build();
            if (PostToServer())
            {
                try
                {
                    // Success is set only when "model" exists and is a document; otherwise model
                    // keeps its earlier value and success is not changed here.
                    if (response.Contains("model") && response["model"].IsBsonDocument)
                    {
                        model = new DataTableModel(response["model"].AsBsonDocument, false);
                        success = true;
                    }
                }
                catch
                {
                }
            }
            return this;
        }
        private BsonDocument Build()
        {
            var q = new BsonDocument
            {
                {"method", "MultiGenProfile"},
                {"project", project },
                { "profiles", BMongoTools.GenProfileArrayToBSonArray(fieldEntries) }
            };
            // The key is left out when dataSet is null, and Deserialize reads it back through
            // GetDocumentOrNull.
            if (dataSet != null)
            {
                q["dataSet"] = dataSet;
            }
            return q;
        }

        public BsonDocument GetTargetSet()
        {
            return dataSet;
        }

        public DataTableModel GetModel()
        {
            return model;
        }

        public void SetTargetSet(BsonDocument doc)
        {
            dataSet = doc;
        }

        DataTableModel IDataTableModelAPI.GetDataTableModel()
        {
            return model;
        }

        BsonDocument ICanSerializeAPI.Serialize()
        {
            return Build();
        }

        internal bool Deserialize(BsonDocument doc)
        {
            try
            {
                if (doc != null)
                {
                    // AsString throws when "project" is missing or not a string; fields assigned
                    // before a throw stay changed and false is returned.
                    project = doc["project"].AsString;
                    dataSet = BMongoTools.GetDocumentOrNull(doc, "dataSet");
                    fieldEntries = BMongoTools.DeSerialzeGenProfileArray(doc, "profiles");
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        public static AMultiGenProfile Create(BsonDocument doc)
        {
            try
            {
                AMultiGenProfile e = new AMultiGenProfile();
                // The result of Deserialize is ignored, so a null or unreadable doc still yields
                // an instance, with whatever fields were set before the failure.
                e.Deserialize(doc);
                return e;
            }
            catch
            {
            }
            return null;
        }


    }
}
