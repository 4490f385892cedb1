using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex
{
    /// <summary>
    /// The script steps the runner carries out itself, without a server call, and the log a run
    /// collects (a LogWrite step's text, the report lines of stored scripts). Process returns 0
    /// when the method is not one of them, 1 when it was carried out, 2 when it was and failed.
    /// </summary>
    public class NonAPIMethods
    {
        List<string> log = new List<string>();
        bool logging = true;

        public int Process(string prefix, string project, ScriptRunnerControl.ScriptEntry entry, BsonDocument request, string method, string lockCode, string instanceId, List<ScriptRunnerControl.Variable> variables)
        {
            switch (method)
            {
                case "LogWrite":
                    AddStoredResponse(request.GetStringOrDefault("text", ""));
                    entry.stime = "0";
                    entry.state = "Complete";
                    return 1;
                default:
                    return 0;
            }
        }

        public void AddStoredResponse(string line)
        {
            if (logging) log.Add(line);
        }

        public void AddStoredResponse(List<string> lines)
        {
            foreach (string line in lines) AddStoredResponse(line);
        }

        /// <summary>
        /// Lines added after this are dropped.
        /// </summary>
        public void StopLog()
        {
            logging = false;
        }

        public List<string> Report()
        {
            return new List<string>(log);
        }
    }
}
