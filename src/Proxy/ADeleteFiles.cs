/*
 * Sends one DeleteFiles request listing the file names; success is just whether PostToServer
 * succeeded, and no field of the reply is checked.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Deletes files on the server, named relative to folder.
    /// </summary>
    public class ADeleteFiles : ABase
    {
        public string project;
        public string folder;
        public List<string> filenames;

        public ADeleteFiles(string _project, string _folder, List<string> _filenames)
        {
            project = _project;
            folder = _folder;
            filenames = _filenames;
        }

        public override ABase Execute()
        {
            // A null folder is sent as an empty string, and project is added only when it is set.
            request = new BsonDocument { { "method", "DeleteFiles" }, { "folder", folder ?? "" }, { "files", filenames.ArrayToBSonArray() } };
            if (project != null)
                request["project"] = project;
            success = PostToServer();
            return this;
        }
    }
}
