using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads one kind of the server's system information (threads, memory, sessions ...) as a
    /// table: headers, then the cells row by row in one flat list; with a threadId, that thread's
    /// information alone (GetSysInfoForThread).
    /// </summary>
    public class AGetSysInfo : ABase
    {
        public string type;
        public string threadId;
        public List<string> headers;
        public List<string> data;
        public int rows;
        public int columns;

        public AGetSysInfo(string _type)
        {
            type = _type;
        }

        public override ABase Execute()
        {
            if (threadId != null)
                request = new BsonDocument { { "method", "GetSysInfoForThread" }, { "forThreadId", threadId } };
            else
                request = new BsonDocument { { "method", "GetSysInfo" }, { "type", type } };
            if (PostToServer())
            {
                headers = response.BsonAnyArrayToStringList("headers");
                data = response.BsonAnyArrayToStringList("data");
                if (headers != null && data != null && response.Contains("rows") && response.Contains("columns"))
                {
                    rows = response.GetAsInt("rows");
                    columns = response.GetAsInt("columns");
                    success = true;
                }
            }
            return this;
        }
    }
}
