/*
 * Sends a CancelScript request for one script id. Execute calls Build first and sets success to
 * the result of PostToServer, without reading the response.
 */
using BCommon;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex.Proxy
{
    class ACancelScript : ABase
    {
        public string scriptId;


        public ACancelScript(string _scriptId) 
        {
            scriptId = _scriptId;
        }       
       

        public ABase Build()
        {
            request = new MongoDB.Bson.BsonDocument { { "method", "CancelScript" },
                 { "scriptId", scriptId },
            };
            return this;
        }


        public override ABase Execute()
        {
            Build();
            success = PostToServer();
            return this;

        }

    }
}
