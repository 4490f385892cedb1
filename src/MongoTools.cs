/*
 * Parses a JSON string into a BSON document or array, and returns null instead of throwing when
 * the text does not parse.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MelvaVex
{
    internal class MongoTools
    {
        public static BsonDocument Serialize(string arg)
        {
            try
            {
                return BsonSerializer.Deserialize<BsonDocument>(arg);
            }
            catch
            {
                // Any parse exception is swallowed, so callers must test the result for null.
                return null;
            }
        }

        internal static BsonArray SerializeArray(string arg)
        {
            try
            {
                return BsonSerializer.Deserialize<BsonArray>(arg);
            }
            catch
            {
                return null;
            }
        }
    }
}
