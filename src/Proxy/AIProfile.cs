using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// An index profile (IProfile): a GenProfile request under its own method, with the index
    /// profile's settings (show empty or null rows, composite, exclude nulls from the combined
    /// totals). The reply is read as GenProfile's ("model").
    /// </summary>
    public class AIProfile : AGenProfile
    {
        public bool showEmptyOrNullRows;
        public bool composite;
        public bool excludeNullsFromCombinedTotals;

        public override BsonDocument Serialize()
        {
            BsonDocument doc = base.Serialize();
            doc["method"] = "IProfile";
            doc["showEmptyOrNullRows"] = showEmptyOrNullRows;
            doc["composite"] = composite;
            doc["excludeNullsFromCombinedTotals"] = excludeNullsFromCombinedTotals;
            return doc;
        }
    }
}
