/*
 * Sends a ScriptLS request and unpacks the reply's "scripts" array into four parallel lists, so
 * index i in projectName, name, description and dateCreated describes the same script. The open
 * project is added only when allProjects is false and a project is open. Success is set only when
 * the reply holds a scripts array, even an empty one.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Lists the stored scripts (ScriptLS): for each, its project, name, description and the date
    /// it was created, in four parallel lists.
    /// </summary>
    public class AScriptLS : ABase
    {
        public bool allProjects;
        public List<string> projectName = new List<string>();
        public List<string> name = new List<string>();
        public List<string> description = new List<string>();
        public List<string> dateCreated = new List<string>();

        /// <summary>
        /// With allProjects false, only the open project's scripts.
        /// </summary>
        public AScriptLS(bool _allProjects)
        {
            allProjects = _allProjects;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "ScriptLS" }, { "allProjects", allProjects } };
            // With allProjects true, or with no open project, no project key is sent.
            if (!allProjects && UISystem.activeproject != null)
                request["project"] = UISystem.activeproject;
            if (PostToServer())
            {
                if (response.Contains("scripts") && response["scripts"].IsBsonArray)
                {
                    foreach (BsonValue v in response["scripts"].AsBsonArray)
                    {
                        // A non-document entry is skipped in all four lists at once, which keeps
                        // their indexes aligned.
                        if (!v.IsBsonDocument)
                            continue;
                        BsonDocument d = v.AsBsonDocument;
                        projectName.Add(d.GetStringOrDefault("project", ""));
                        name.Add(d.GetStringOrDefault("name", ""));
                        description.Add(d.GetStringOrDefault("description", ""));
                        // A null result becomes "", so each list gets exactly one element per
                        // document.
                        dateCreated.Add(d.GetAsString("dateCreated") ?? "");
                    }
                    success = true;
                }
            }
            return this;
        }
    }
}
