/*
 * Fetches a project's saved reports and keeps the reply's "reports" array as it stands.
 */
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the open project's saved reports (its REPORTS collection) as documents.
    /// </summary>
    public class ALoadReports : ABase
    {
        public string project;
        public BsonArray loadedReports = new BsonArray();

        public ALoadReports(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "LoadReports" }, { "project", project } };
            if (PostToServer())
            {
                // Without the array the call fails and loadedReports keeps its earlier value,
                // empty at first.
                if (response.Contains("reports") && response["reports"].IsBsonArray)
                {
                    // The array is taken from the response, not copied element by element.
                    loadedReports = response["reports"].AsBsonArray;
                    success = true;
                }
            }
            return this;
        }
    }
}
