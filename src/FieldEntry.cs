using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// A table or "table.field" name, serialized as { name }.
    /// </summary>
    public class FieldEntry
    {
        public string name = "";

        public static FieldEntry Create(string extendedName)
        {
            return new FieldEntry { name = extendedName ?? "" };
        }

        public FieldEntry()
        {
        }

        public FieldEntry(BsonDocument doc)
        {
            name = doc.Contains("name") && doc["name"].IsString ? doc["name"].AsString : "";
        }

        public BsonDocument Serialize()
        {
            return new BsonDocument("name", name);
        }

        /// <summary>
        /// The text before the first '.', or the whole name when there is none.
        /// </summary>
        public string GetTableName()
        {
            int i = name.IndexOf('.');
            return i < 0 ? name : name.Substring(0, i);
        }

        /// <summary>
        /// The text after the first '.', or "" for a bare table name.
        /// </summary>
        public string GetFieldName()
        {
            int i = name.IndexOf('.');
            return i < 0 ? "" : name.Substring(i + 1);
        }
    }
}
