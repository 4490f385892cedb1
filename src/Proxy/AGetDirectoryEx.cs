using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Lists a folder on the server: its files (with length and date when the server sends them)
    /// and its sub-folders.
    /// </summary>
    public class AGetDirectoryEx : ABase
    {
        public string baseDir;
        public string subDir;
        public List<string> fileList = new List<string>();
        public List<string> directorylist = new List<string>();
        public List<string> fileDate;
        public List<long> fileLength;

        public AGetDirectoryEx(string _baseDir, string _subDir)
        {
            baseDir = _baseDir;
            subDir = _subDir;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetDirectoryEx" }, { "baseFolder", baseDir ?? "" }, { "subFolder", subDir ?? "" } };
            if (PostToServer())
            {
                fileList = response.BsonStringArrayToList("files");
                directorylist = response.BsonStringArrayToList("directories");
                if (fileList != null && directorylist != null)
                {
                    fileDate = response.BsonAnyArrayToStringList("fileDates");
                    fileLength = response.BsonLongArrayToList("fileLengths");
                    success = true;
                }
            }
            return this;
        }

        /// <summary>
        /// True when the server sent a length and a date for every file.
        /// </summary>
        public bool HasLengthAndDate()
        {
            return fileDate != null && fileLength != null && fileDate.Count == fileList.Count && fileLength.Count == fileList.Count;
        }
    }
}
