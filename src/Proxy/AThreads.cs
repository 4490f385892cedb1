/*
 * Sends a "Threads" request to the server through the base class's PostToServer. When the reply
 * carries header and data arrays and both size fields, it copies them into the public fields and
 * marks the call as successful.
 */
using BCommon;
using MelvaVex;
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Policy;

namespace MelvaVex.Proxy
{
    internal class AThreads : ABase
    {
        public List<string> headers;
        public List<string> data;
        public int rows;
        public int columns;

        public AThreads() : base()
        {
        }

        public override ABase Execute()
        {
            request = new BsonDocument {
                { "method" , "Threads" }
            };
            if (PostToServer())
            {
                headers = BMongoTools.BsonStringArrayToList(response, "headers");
                data = BMongoTools.BsonStringArrayToList(response, "data");
                // A missing array reads as empty; the sizes decide whether the reply holds a table.
                if (headers != null && data != null)
                {
                    // Both size keys must be present. Otherwise the lists stay filled but success
                    // is not set, so callers should check success before using headers or data.
                    if (response.Contains("rows") && response.Contains("columns"))
                    {
                        // AsInt32 throws if the stored value is not a BSON 32-bit integer, and
                        // nothing here catches it.
                        rows = response["rows"].AsInt32;    
                        columns = response["columns"].AsInt32;    
                        success = true;
                    }
                }
            }
            return this;
        }
    }
}
