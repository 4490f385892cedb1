using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Asks the server for the user's working folder and data folder.
    /// </summary>
    class AGetPath : ABase
    {
        public string path = "";
        public string datapath = "";

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetPath" } };
            if (PostToServer())
            {
                path = response.GetStringOrDefault("path", "");
                datapath = response.GetStringOrDefault("datapath", "");
                success = true;
            }
            return this;
        }
    }
}
