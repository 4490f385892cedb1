/*
 * Builds a ScriptPush request from the fields and sets success from PostToServer alone; nothing in
 * the reply is read. A null project, description or script is sent as "", "" or an empty array, so
 * those keys are always present. Realm is added only when set, and commit, status and visibility
 * only when gitLike is true.
 */
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Stores a script: into a project's scripts, or (gitLike) as a new version in the realm's
    /// store with a commit comment, a status and a visibility.
    /// </summary>
    public class AScriptPush : ABase
    {
        public bool overwrite;
        public string project;
        public string name;
        public string description;
        public BsonArray script;
        public string realm;
        public bool gitLike;
        /// <summary>
        /// Set these after construction and before Execute; they are sent only for a gitLike push.
        /// </summary>
        public string commit = "";
        public string status = "";
        public string visibility = "";

        public AScriptPush(bool _overwrite, string _project, string _name, string _description, BsonArray _script, string _realm, bool _gitLike)
        {
            overwrite = _overwrite;
            project = _project;
            name = _name;
            description = _description;
            script = _script;
            realm = _realm;
            gitLike = _gitLike;
        }

        public override ABase Execute()
        {
            request = new BsonDocument {
                { "method", "ScriptPush" },
                { "project", project ?? "" },
                { "name", name },
                { "description", description ?? "" },
                { "script", script ?? new BsonArray() },
                { "overwrite", overwrite },
                { "gitLike", gitLike } };
            if (realm != null)
                request["realm"] = realm;
            if (gitLike)
            {
                request["commit"] = commit ?? "";
                request["status"] = status ?? "";
                request["visibility"] = visibility ?? "";
            }
            success = PostToServer();
            return this;
        }
    }
}
