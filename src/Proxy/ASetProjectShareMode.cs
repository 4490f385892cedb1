/*
 * Posts a SetProjectShareMode request that carries the project under the key "name" along with the
 * mode string, and sets success when the post succeeds.
 */
using MongoDB.Bson;
using GallaRio.Comms;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex.Proxy
{
    class ASetProjectShareMode : ABase
    {

        public string project;
        public string mode;

        public ASetProjectShareMode(string _project, string _mode)
        {
            project = _project;
            mode = _mode;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "SetProjectShareMode" } , { "name", project }, {"mode", mode } };
            // A failed post leaves success as it was; it is not reset to false.
            if (PostToServer())
                success = true;

            return this;
        }
    }
}
