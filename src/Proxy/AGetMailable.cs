using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Lists who a script's messages can go to: names and types are parallel lists, each type
    /// the kind of its name ("slack", "gmeet", "mteams", or an email address).
    /// </summary>
    public class AGetMailable : ABase
    {
        public string project;
        public List<string> names = new List<string>();
        public List<string> types = new List<string>();

        public AGetMailable(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetMailable" }, { "project", project ?? "" } };
            if (PostToServer())
            {
                List<string> n = response.BsonStringArrayToList("names");
                List<string> t = response.BsonStringArrayToList("types");
                // Lists of different lengths are refused, so names and types stay matched by
                // index.
                if (n != null && t != null && n.Count == t.Count)
                {
                    names = n;
                    types = t;
                    success = true;
                }
            }
            return this;
        }
    }
}
