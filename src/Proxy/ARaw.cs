using System.Collections.Generic;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Sends a request document as given (a script step, a window's ad hoc call). Each instance
    /// carries its own threadId, so a running step can be found and cancelled on the server.
    /// </summary>
    public class ARaw : ABase
    {
        public string threadId = ObjectId.GenerateNewId().ToString();

        public ARaw(BsonDocument _request)
        {
            request = _request;
        }

        public override ABase Execute()
        {
            if (request == null)
                return this;
            request["threadId"] = threadId;
            success = PostToServer();
            return this;
        }

        /// <summary>
        /// Replaces the errors with one line, for a step that failed before it was sent.
        /// </summary>
        public void ResetErrorsTo(string error)
        {
            errors = new List<string> { error };
        }
    }
}
