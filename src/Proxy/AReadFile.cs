using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the first lines of a file on the server, with the encoding the server found.
    /// </summary>
    public class AReadFile : ABase
    {
        public string filename;
        public int lines;
        public string content = "";
        public string encoding = "";

        public AReadFile(string _filename, int _lines)
        {
            filename = _filename;
            lines = _lines;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "ReadFile" }, { "filename", filename }, { "lines", lines } };
            if (PostToServer())
            {
                content = response.GetStringOrDefault("content", null);
                encoding = response.GetStringOrDefault("encoding", "");
                // A reply without the file's text is no read.
                success = content != null;
            }
            return this;
        }
    }
}
