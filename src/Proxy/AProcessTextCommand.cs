using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Sends a typed command line to the server for the open project; the reply's "result" holds
    /// the answer as one pipe-separated list.
    /// </summary>
    public class AProcessTextCommand : ABase
    {
        public string command;

        public AProcessTextCommand(string _command)
        {
            command = _command;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "ProcessTextCommand" }, { "command", command } };
            if (UISystem.activeproject != null)
            {
                request["project"] = UISystem.activeproject;
            }
            if (PostToServer())
            {
                success = response.Contains("result") && response["result"].IsString;
            }
            return this;
        }
    }
}
