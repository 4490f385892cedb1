using System.Data;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the state of a running or finished script by its id: its status document (with the
    /// script's steps under "script"), its variables and the variables it was passed.
    /// </summary>
    public class AGetScriptStatus : ABase
    {
        public string scriptId;
        public BsonDocument status;
        public BsonDocument variables;
        public BsonDocument passedVariables;

        public AGetScriptStatus(string _scriptId)
        {
            scriptId = _scriptId;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetScriptStatus" }, { "scriptId", scriptId } };
            if (PostToServer())
            {
                status = response.GetDocumentOrNull("status");
                variables = response.GetDocumentOrNull("variables");
                passedVariables = response.GetDocumentOrNull("passedVariables");
                success = status != null;
            }
            return this;
        }
    }

    /// <summary>
    /// A stored script's run.
    /// </summary>
    public class AExecuteScript : ABase
    {
        /// <summary>
        /// A script status as a two-column table, one row per entry (the steps under "script"
        /// excepted), values as text.
        /// </summary>
        public static DataTable GetDataTable(BsonDocument status)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Name");
            dt.Columns.Add("Value");
            if (status != null)
            {
                foreach (BsonElement e in status)
                {
                    if (e.Name == "script")
                        continue;
                    dt.Rows.Add(e.Name, e.Value.IsString ? e.Value.AsString : e.Value.ToString());
                }
            }
            return dt;
        }
    }
}
