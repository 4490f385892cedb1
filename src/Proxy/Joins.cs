
/*
 * Sends join-creation requests for a project to the server. One type joins a primary table field
 * to a foreign table field, and the other links two named entries through a third. Each Execute
 * builds a request dictionary and posts it through the base class. Only a reply with a true
 * "added" flag sets success and makes the project the active one in UISystem. Execute returns the
 * same instance so the caller can read success.
 */
namespace MelvaVex.Proxy
{
    internal class AAddJoinLayer : ABase
    {
        public string project;
        public string pfield;
        public string ffield;
        public string ptable;
        public string ftable;
        public TargetSet ts;

        public AAddJoinLayer(string _project, string _ptable, string _pfield, string _ftable, string _ffield, TargetSet _ts)
        {
            project = _project;
            pfield = _pfield;
            ptable = _ptable;
            ffield = _ffield;
            ftable = _ftable;
            ts = _ts;
        }

        public override ABase Execute()
        {
            request = new()
            {
                { "method", "AddJoinLayer" },
                { "project", project },
                { "primaryTable", ptable },
                { "primaryField", pfield },
                { "foreignTable", ftable },
                { "foreignField", ffield }
            };
            // The dataset is attached only for a non-null, non-empty target set; otherwise the key
            // is left out of the request entirely.
            if (ts != null && !ts.IsEmpty())
            {
                request["fDataSet"] = ts.Serialize();
            }

            if (PostToServer())
            {
                // Checking Contains first avoids indexing a missing key; a missing or false flag
                // leaves success and the active project unchanged.
                if (response.Contains("added") && response["added"].AsBoolean)
                {
                    UISystem.activeproject = project;
                    success = true;
                }
            }
            return this;
        }
    }

    internal class AAddMMJoin : ABase
    {
        public string project;
        public string first;
        public string second;
        public string pivoting;

        public AAddMMJoin(string _project, string _first, string _second, string _pivoting)
        {
            project = _project;
            first = _first;
            second = _second;
            pivoting = _pivoting;
        }

        public override ABase Execute()
        {
            request = new()
            {
                { "method", "AddMMJoin" },
                { "project", project },
                { "first", first },
                { "second", second },
                { "pivoting", pivoting }
            };

            if (PostToServer())
            {
                // Same rule as the join-layer request: the active project switches only after the
                // server confirms the join.
                if (response.Contains("added") && response["added"].AsBoolean)
                {
                    UISystem.activeproject = project;
                    success = true;
                }
            }
            return this;
        }
    }
}
