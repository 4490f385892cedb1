/*
 * Asks the server to unload the named project and reports success only when the reply's "unloaded"
 * field is true.
 */
using BCommon;
using MelvaVex;
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using System;
using System.Data.SqlTypes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Policy;

namespace MelvaVex.Proxy
{
    internal class AUnloadProject : ABase
    {
        public string project;

        public AUnloadProject(string _project) : base()
        {
            project = _project;
        }

        public override ABase Execute()
        {
            // The project name is sent under the key "name", not "project".
            request = new BsonDocument {
                    { "method" , "UnloadProject" },
                    { "name", project }
                };
            if (PostToServer())
            {
                if (response.Contains("unloaded"))
                {
                    // AsBoolean throws if the value is not a BSON boolean, and that exception is
                    // not caught here.
                    if (response["unloaded"].AsBoolean)
                    {
                        success = true;
                    }
                }
            }
            return this;
        }
    }
}
