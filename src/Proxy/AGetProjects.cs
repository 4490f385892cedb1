/*
 * Fetches the projects list and builds one ProjectEntry per reply element. From those entries it
 * fills two views: projectlist, the names in the server's order, and sortedList, the entries
 * ordered by name. Both lists are replaced only when the reply carries a "projects" array.
 */
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Lists the projects the user can open: projectlist holds the names, sortedList the entries
    /// ordered by name.
    /// </summary>
    public class AGetProjects : ABase
    {
        public class ProjectEntry
        {
            public string name = "";
            public string description = "";
            public string date = "";
            public string state = "";
        }

        public List<string> projectlist = new List<string>();
        public List<ProjectEntry> sortedList = new List<ProjectEntry>();

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetProjects" } };
            if (PostToServer())
            {
                if (response.Contains("projects") && response["projects"].IsBsonArray)
                {
                    List<ProjectEntry> entries = new List<ProjectEntry>();
                    foreach (BsonValue v in response["projects"].AsBsonArray)
                    {
                        ProjectEntry e = new ProjectEntry();
                        // An element may be a bare name string or a document with name,
                        // description, date and state.
                        if (v.IsString)
                        {
                            e.name = v.AsString;
                        }
                        else if (v.IsBsonDocument)
                        {
                            BsonDocument d = v.AsBsonDocument;
                            e.name = d.GetStringOrDefault("name", "");
                            e.description = d.GetStringOrDefault("description", "");
                            // A missing date becomes "" rather than null.
                            e.date = d.GetAsString("date") ?? "";
                            e.state = d.GetStringOrDefault("state", "");
                        }
                        // Elements of any other type are still added, with empty fields, so both
                        // lists keep one entry per array element.
                        entries.Add(e);
                    }
                    projectlist = entries.Select(e => e.name).ToList();
                    // Case-insensitive ordinal ordering, so "beta" and "Alpha" sort as "Alpha",
                    // "beta". OrderBy is stable, so names that differ only in case keep the
                    // server's order.
                    sortedList = entries.OrderBy(e => e.name, System.StringComparer.OrdinalIgnoreCase).ToList();
                    success = true;
                }
            }
            return this;
        }
    }
}
