using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Asks the server to cancel the work running on a thread, by its threadId.
    /// </summary>
    class ARequestCancelForThread : ABase
    {
        public string threadId;

        public ARequestCancelForThread(string _threadId)
        {
            threadId = _threadId;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "RequestCancelForThread" }, { "cancelThreadId", threadId } };
            success = PostToServer();
            return this;
        }
    }
}
