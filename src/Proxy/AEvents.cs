using System.Data;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Schedules a stored script to run at a time ("yyyy-MM-dd HH:mm:ss"), once or recurring
    /// (recurrence, how many times, until endDate).
    /// </summary>
    public class AEventSave : ABase
    {
        public string project;
        public string script;
        public string date;
        public string recurrence;
        public string repeat;
        public string endDate;

        public AEventSave(string _project, string _script, string _date)
        {
            project = _project;
            script = _script;
            date = _date;
        }

        public AEventSave(string _project, string _script, string _date, string _recurrence, string _repeat, string _endDate) : this(_project, _script, _date)
        {
            recurrence = _recurrence;
            repeat = _repeat;
            endDate = _endDate;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "EventSave" }, { "project", project }, { "script", script }, { "date", date } };
            if (recurrence != null)
            {
                request["recurrence"] = recurrence;
                request["repeat"] = repeat;
                request["endDate"] = endDate;
            }
            success = PostToServer();
            return this;
        }
    }

    /// <summary>
    /// Removes a scheduled event by its name.
    /// </summary>
    public class AEventDelete : ABase
    {
        public string name;

        public AEventDelete(string _name)
        {
            name = _name;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "EventDelete" }, { "name", name } };
            success = PostToServer();
            return this;
        }
    }

    /// <summary>
    /// Lists the scheduled events as a table (headers, then the cells row by row).
    /// </summary>
    public class AEventList : ABase
    {
        public System.Collections.Generic.List<string> headers;
        public System.Collections.Generic.List<string> data;
        public int rows;
        public int columns;

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "EventList" } };
            if (PostToServer())
            {
                headers = response.BsonAnyArrayToStringList("headers");
                data = response.BsonAnyArrayToStringList("data");
                if (headers != null && data != null)
                {
                    rows = response.GetAsInt("rows");
                    columns = response.GetAsInt("columns");
                    success = true;
                }
            }
            return this;
        }

        /// <summary>
        /// The events, one row each; empty when the list could not be read.
        /// </summary>
        public DataTable GetAsDataTable()
        {
            DataTable dt = new DataTable();
            if (!success)
                return dt;
            foreach (string h in headers)
            {
                dt.Columns.Add(BTools.UniqueLabel(dt.Columns, h));
            }
            for (int r = 0; r < rows; r++)
            {
                dt.Rows.Add(data.GetRange(r * columns, columns).ToArray());
            }
            return dt;
        }
    }
}
