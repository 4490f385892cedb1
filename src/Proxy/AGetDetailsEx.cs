using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the project's audit: its tables, fields, joins and data sets, each as a table of
    /// headers and cells (the cells row by row in one flat list).
    /// </summary>
    public class AGetDetailsEx : ABase
    {
        public class HDPair
        {
            public List<string> headers = new List<string>();
            public List<string> data = new List<string>();
            public int rows;
            public int columns;

            /// <summary>
            /// Null when the part is missing or incomplete.
            /// </summary>
            public static HDPair Create(BsonDocument doc)
            {
                if (doc == null)
                    return null;
                HDPair p = new HDPair();
                p.headers = doc.BsonAnyArrayToStringList("headers");
                p.data = doc.BsonAnyArrayToStringList("data");
                if (p.headers == null || p.data == null || !doc.Contains("rows") || !doc.Contains("columns"))
                    return null;
                p.rows = doc.GetAsInt("rows");
                p.columns = doc.GetAsInt("columns");
                return p;
            }
        }

        public string project;
        public string table;
        public HDPair tablePart;
        public HDPair fieldPart;
        public HDPair joinPart;
        public HDPair datasetPart;
        /// <summary>
        /// True when the server already corrected the discrete counts for nulls.
        /// </summary>
        public bool discreteAdjusted;

        /// <summary>
        /// A null table audits every table of the project.
        /// </summary>
        public AGetDetailsEx(string _project, RTable _table)
        {
            project = _project;
            table = _table?.name;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetDetailsEx" }, { "project", project } };
            if (!string.IsNullOrEmpty(table))
            {
                request["table"] = table;
            }
            if (PostToServer())
            {
                tablePart = HDPair.Create(response.GetDocumentOrNull("tablePart"));
                fieldPart = HDPair.Create(response.GetDocumentOrNull("fieldPart"));
                joinPart = HDPair.Create(response.GetDocumentOrNull("joinPart"));
                datasetPart = HDPair.Create(response.GetDocumentOrNull("datasetPart"));
                discreteAdjusted = response.GetBooleanOrFalse("discreteAdjusted");
                success = tablePart != null && fieldPart != null;
            }
            return this;
        }
    }
}
