using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Asks the server to drop (delete) a project; the comms clear it when it is the open one.
    /// </summary>
    class ADropProject : ABase
    {
        public string project;

        public ADropProject(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "DropProject" }, { "name", project } };
            if (PostToServer() && response.GetBooleanOrFalse("dropped"))
            {
                success = true;
            }
            return this;
        }
    }
}
