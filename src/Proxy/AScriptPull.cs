using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Pulls a stored script: from a project's scripts, or (gitLike false) from the realm's
    /// versioned store, optionally one version (getVersion; 0 or -1 for the latest). With
    /// JustCheckExists only its existence and version are asked for.
    /// </summary>
    public class AScriptPull : ABase
    {
        public string project;
        public string name;
        public bool fromProject;
        public string realm;
        public int getVersion;
        public BsonArray script;
        public int pulledVersion;
        bool checkOnly;

        public AScriptPull(string _project, string _name, bool _fromProject)
        {
            project = _project;
            name = _name;
            fromProject = _fromProject;
        }

        public void JustCheckExists()
        {
            checkOnly = true;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "ScriptPull" }, { "project", project ?? "" }, { "name", name }, { "fromProject", fromProject } };
            if (realm != null)
                request["realm"] = realm;
            if (getVersion > 0)
                request["version"] = getVersion;
            if (checkOnly)
                request["checkOnly"] = true;
            if (PostToServer())
            {
                pulledVersion = response.GetIntegerOrDefault("version", 0);
                if (checkOnly)
                {
                    success = response.GetBooleanOrFalse("exists");
                }
                else if (response.Contains("script") && response["script"].IsBsonArray)
                {
                    script = response["script"].AsBsonArray;
                    success = true;
                }
            }
            return this;
        }

        /// <summary>
        /// The project the script was stored from; "" when the server did not say.
        /// </summary>
        public string GetReturnedProject()
        {
            return response.GetStringOrDefault("project", "");
        }
    }
}
