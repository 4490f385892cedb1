/*
 * Stores one keyed BSON value as per-user metadata on a project by posting a
 * SetUserProjectMetadata request.
 */
using MongoDB.Bson;
using GallaRio.Comms;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex.Proxy
{
    class ASetUserProjectMetadata : ABase
    {

        public string project;
        public string key;
        public BsonDocument value;

        public ASetUserProjectMetadata(string _project, string _key, BsonDocument _value)
        {
            key = _key;
            project = _project;
            value = _value;
        }

        public override ABase Execute()
        {
            // If key, project or value is null, nothing is sent and the object returns with
            // success unchanged.
            if (key != null && project != null && value != null)
            {
                request = new BsonDocument { { "method", "SetUserProjectMetadata" }, { "key", key } , { "value", value }, { "project", project } };

                if (PostToServer())
                {
                    success = true;
                }
            }
            return this;
        }
    }
}
