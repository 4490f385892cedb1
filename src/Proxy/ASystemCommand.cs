/*
 * Posts a named system command with a list of string parameters and counts it as successful only
 * when the server reports didRun as true.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using GallaRio.Comms;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex.Proxy
{

    class ASystemCommand : ABase
    {

        public string command;
        public List<string> param = new List<string>();

        /// <summary>
        /// This form stores the caller's list itself in param, replacing the list created by the
        /// field initializer.
        /// </summary>
        public ASystemCommand(string _command, List<string> _param)
        {
            command = _command;
            param = _param;
        }

        /// <summary>
        /// The single-parameter form appends to the list created by the field initializer, giving a
        /// one-element parameter array.
        /// </summary>
        public ASystemCommand(string _command, string _param)
        {
            command = _command;
            param.Add(_param);
        }

        public override ABase Execute()
        {

            request = new BsonDocument { { "method", "SystemCommand" }, { "command", command }, { "param", BMongoTools.ArrayToBSonArray(param) } };

            if (PostToServer())
            {
                // A successful post whose reply lacks didRun, or has it false, still leaves
                // success unset.
                if (BMongoTools.GetBooleanOrFalse(response, "didRun"))
                {
                    success = true;
                }
            }

            return this;
        }
    }
}
