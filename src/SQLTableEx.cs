using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// Edits an RDBImporter step (a table imported from a relational database) as its JSON, in the
    /// CreateTable editor. The edited step is left in combined; it stays null when cancelled.
    /// </summary>
    public class SQLTableEx : CreateTable
    {
        public BsonDocument combined => create;

        public SQLTableEx(ScriptRunnerControl.ScriptEntry entry) : base(entry)
        {
            Title = "SQL Table Import";
        }
    }
}
