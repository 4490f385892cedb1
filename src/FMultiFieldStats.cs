using DJServer.BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// The statistics of several fields side by side (count, minimum, maximum, mean ...) over the
    /// data set (or all records), in one MultiFieldStats job. Fields are dropped on the field
    /// list.
    /// </summary>
    public class FMultiFieldStats : FieldListFormControl
    {
        public FMultiFieldStats() : this(null)
        {
        }

        public FMultiFieldStats(Report report) : base("Multi Stats", report)
        {
        }

        protected override ABase BuildCall(BsonDocument dataSet)
        {
            if (fields.Count == 0)
                return null;
            BsonDocument request = new BsonDocument { { "method", "MultiFieldStats" }, { "project", UISystem.activeproject ?? "" }, { "fields", new BsonArray(fields) } };
            if (dataSet != null)
                request["dataSet"] = dataSet;
            return new ARaw(request);
        }

        protected override DataTableModel ModelOf(ABase call)
        {
            return ReplyModel(call);
        }
    }
}
