/*
 * Asks the server whether a report with the given name and type exists in a project's
 * CUSTOMREPORTS collection, and stores the answer in exists.
 */
using MongoDB.Bson;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex.Proxy
{
    class ASystemRepotExists : ABase
    {

        public string project;
        public Report report;
        public bool exists;

        public ASystemRepotExists(string _project, Report _report)
        {
            project = _project;
            report = _report;
        }

        public override ABase Execute()
        {
            // With no report nothing is sent and exists stays false; a reply without an exists
            // field also reads as false.
            if (report != null)
            {
                request = new BsonDocument { { "method", "ExistsInCollection" } , { "project", project }, {"name", report.name },{ "type", report.type } ,{ "collection", "CUSTOMREPORTS" } };
                if (PostToServer())
                {
                    exists = BMongoTools.GetBooleanOrFalse(response, "exists");
                    success = true;
                }
            }
            return this;
        }
    }
}
