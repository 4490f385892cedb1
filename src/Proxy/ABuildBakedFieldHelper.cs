/*
 * Asks the server to build a helper for a baked-field function and collects the code and decode
 * lists it returns. The constructor stores the settings, Build turns them into the request
 * document, and Execute calls Build, posts the request and copies the two lists only when the post
 * succeeds and the response's 'helped' flag is true.
 */
using BCommon;
using MongoDB.Bson;
using System.Collections.Generic;

namespace MelvaVex.Proxy
{
    public class ABuildBakedFieldHelper : ABase
    {
        public string project;
        public string function;
        public string[] p; 
        /// <summary>
        /// These start as empty lists, so they are empty rather than null when the server call
        /// fails.
        /// </summary>
        public List<string> codes = new List<string>();
        public List<string> decodes = new List<string>();
        public bool nullIsZero;
        public bool includeNull;
        public TargetSet targetSet;

        public ABuildBakedFieldHelper(string _project, string _function, string[] _p, TargetSet _targetset, bool _nullIsZero, bool _includeNull)
        {
            project = _project;
            function = _function;
            targetSet = _targetset;
            p = _p;
            nullIsZero = _nullIsZero;
            includeNull = _includeNull;
        }
        public ABuildBakedFieldHelper Build()
        {
            request = new BsonDocument { { "method", "BuildBakedFieldHelper" },
                { "project", project },
                { "function", function } 
            };
            // Each of the two flags is added only when true, so a false flag is left out of the
            // request instead of being sent as false.
            if (nullIsZero)
                request["nullIsZero"] = nullIsZero;

            if (includeNull)
                request["includeNull"] = includeNull;

            if(p != null)
                for (int i = 0; i < p.Length; ++i)
                {
                    // Empty entries are skipped but keep their position in the numbering: for p =
                    // {"a", "", "c"} the request gets p1 = "a" and p3 = "c", with no p2.
                    if(p[i] != "")
                        request["p" + (i+1).ToString()] = p[i];
                }

            if(targetSet != null && !targetSet.IsEmpty())
                request["dataSet"] = targetSet.Serialize();
            
            return this;
        }
        public override ABase Execute()
        {
            Build();
            if (PostToServer() && BMongoTools.GetBooleanOrFalse(response, "helped"))
            {
                codes = BMongoTools.BsonStringArrayToList(response, "codes");
                decodes = BMongoTools.BsonStringArrayToList(response, "decodes");
                success = true;
            }
            return this;
        }
    }
}
