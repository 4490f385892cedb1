using System;
using System.Collections.Generic;
using System.Data;
using MongoDB.Bson;
using MelvaVex;

namespace BCommon
{
    /// <summary>
    /// Reads and writes the BSON documents that the requests send and the server returns. Every
    /// reader returns its default ("" or null) for a missing key instead of throwing. The methods are
    /// extension methods, so both BMongoTools.GetString(doc, key) and doc.GetString(key) work.
    /// </summary>
    public static partial class BMongoTools
    {
        public static BsonDocument Serialize(this string arg)
        {
            return MongoTools.Serialize(arg);
        }

        /// <summary>
        /// As Serialize, and a text that does not parse adds a note to err.
        /// </summary>
        public static BsonDocument Serialize(this string arg, ref string err)
        {
            BsonDocument doc = arg == null ? null : MongoTools.Serialize(arg);
            if (doc == null)
            {
                err += "Invalid reply from server";
            }
            return doc;
        }

        /// <summary>
        /// As Serialize over arg's text; err is "" when it parses, else says it does not. (It takes
        /// an object, as C# cannot tell an out overload from the ref one above.)
        /// </summary>
        public static BsonDocument Serialize(object arg, out string err)
        {
            BsonDocument doc = arg == null ? null : MongoTools.Serialize(arg.ToString());
            err = doc == null ? "Invalid JSON" : "";
            return doc;
        }

        public static BsonArray SerializeArray(string arg)
        {
            return MongoTools.SerializeArray(arg);
        }

        /// <summary>
        /// The string under key; "" when missing or not a string.
        /// </summary>
        public static string GetString(this BsonDocument doc, string key)
        {
            return GetStringOrDefault(doc, key, "");
        }

        /// <summary>
        /// The value under key as text, whatever its BSON type; null when missing.
        /// </summary>
        public static string GetAsString(this BsonDocument doc, string key)
        {
            if (doc == null || !doc.Contains(key) || doc[key].IsBsonNull)
                return null;
            BsonValue v = doc[key];
            return v.IsString ? v.AsString : v.ToString();
        }

        public static string GetStringOrDefault(this BsonDocument doc, string key, string def)
        {
            if (doc != null && doc.Contains(key) && doc[key].IsString)
                return doc[key].AsString;
            return def;
        }

        public static bool GetBooleanOrFalse(this BsonDocument doc, string key)
        {
            return GetBooleanOrDefault(doc, key, false);
        }

        public static bool GetBooleanOrDefault(this BsonDocument doc, string key, bool def)
        {
            if (doc != null && doc.Contains(key) && doc[key].IsBoolean)
                return doc[key].AsBoolean;
            return def;
        }

        public static int GetIntegerOrDefault(this BsonDocument doc, string key, int def = 0)
        {
            if (doc != null && doc.Contains(key) && doc[key].IsNumeric)
                return doc[key].ToInt32();
            return def;
        }

        /// <summary>
        /// Any numeric value as an int (doubles are truncated); 0 when missing.
        /// </summary>
        public static int GetAsInt(this BsonDocument doc, string key)
        {
            return GetIntegerOrDefault(doc, key, 0);
        }

        public static double GetDoubleOrDefault(this BsonDocument doc, string key, double def)
        {
            if (doc != null && doc.Contains(key) && doc[key].IsNumeric)
                return doc[key].ToDouble();
            return def;
        }

        /// <summary>
        /// The value under key converted to the type of current; current when missing or not
        /// convertible.
        /// </summary>
        public static T GetOrDefault<T>(T current, BsonDocument doc, string key)
        {
            try
            {
                if (doc != null && doc.Contains(key) && !doc[key].IsBsonNull)
                {
                    object v = BsonTypeMapper.MapToDotNetValue(doc[key]);
                    if (v is T t)
                        return t;
                    return (T)Convert.ChangeType(v, typeof(T));
                }
            }
            catch
            {
            }
            return current;
        }

        public static BsonDocument GetDocumentOrNull(this BsonDocument doc, string key)
        {
            if (doc != null && doc.Contains(key) && doc[key].IsBsonDocument)
                return doc[key].AsBsonDocument;
            return null;
        }

        /// <summary>
        /// A null list gives an empty array, so the result can always be stored in a document.
        /// </summary>
        public static BsonArray ArrayToBSonArray<T>(this IEnumerable<T> list)
        {
            BsonArray arr = new BsonArray();
            if (list != null)
            {
                foreach (T item in list)
                {
                    arr.Add(item == null ? BsonNull.Value : BsonValue.Create(item));
                }
            }
            return arr;
        }

        /// <summary>
        /// Empty when the key is missing or not an array; non-string entries are skipped.
        /// </summary>
        public static List<string> BsonStringArrayToList(this BsonDocument doc, string key)
        {
            List<string> list = new List<string>();
            if (doc == null || !doc.Contains(key) || !doc[key].IsBsonArray)
                return list;
            foreach (BsonValue v in doc[key].AsBsonArray)
            {
                if (v.IsString)
                    list.Add(v.AsString);
            }
            return list;
        }

        /// <summary>
        /// Every entry as text, whatever its type; null when the key is missing.
        /// </summary>
        public static List<string> BsonAnyArrayToStringList(this BsonDocument doc, string key)
        {
            if (doc == null || !doc.Contains(key) || !doc[key].IsBsonArray)
                return null;
            List<string> list = new List<string>();
            foreach (BsonValue v in doc[key].AsBsonArray)
            {
                list.Add(v.IsString ? v.AsString : v.ToString());
            }
            return list;
        }

        public static List<long> BsonLongArrayToList(this BsonDocument doc, string key)
        {
            List<long> list = new List<long>();
            if (doc == null || !doc.Contains(key) || !doc[key].IsBsonArray)
                return list;
            foreach (BsonValue v in doc[key].AsBsonArray)
            {
                if (v.IsNumeric)
                    list.Add(v.ToInt64());
            }
            return list;
        }

        public static List<double> BsonDoubleArrayToList(this BsonDocument doc, string key)
        {
            if (doc == null || !doc.Contains(key) || !doc[key].IsBsonArray)
                return null;
            List<double> list = new List<double>();
            foreach (BsonValue v in doc[key].AsBsonArray)
            {
                if (v.IsNumeric)
                    list.Add(v.ToDouble());
            }
            return list;
        }

        /// <summary>
        /// An array of arrays (a grid of rows) as lists of text.
        /// </summary>
        public static List<List<string>> BsonStringArrayToListList(BsonArray arr)
        {
            List<List<string>> rows = new List<List<string>>();
            if (arr == null)
                return rows;
            foreach (BsonValue row in arr)
            {
                List<string> cells = new List<string>();
                if (row.IsBsonArray)
                {
                    foreach (BsonValue v in row.AsBsonArray)
                    {
                        cells.Add(v.IsString ? v.AsString : v.ToString());
                    }
                }
                rows.Add(cells);
            }
            return rows;
        }

        public static void RemoveIfPresent(this BsonDocument doc, string key)
        {
            if (doc != null && doc.Contains(key))
                doc.Remove(key);
        }

        public static void RemoveIfPresent(this BsonDocument doc, ref string[] keys)
        {
            if (keys == null)
                return;
            foreach (string key in keys)
            {
                RemoveIfPresent(doc, key);
            }
        }

        /// <summary>
        /// Sets key to value, whether or not it is there already.
        /// </summary>
        public static void Replace(this BsonDocument doc, string key, BsonValue value)
        {
            if (doc != null)
                doc[key] = value;
        }

        /// <summary>
        /// Sets key to value only when the document already holds key.
        /// </summary>
        public static void ReplaceIfPresent(this BsonDocument doc, string key, BsonValue value)
        {
            if (doc != null && doc.Contains(key))
                doc[key] = value;
        }

        /// <summary>
        /// Copies into to every key of from that to lacks; keys to already has are kept.
        /// </summary>
        public static void AddMissingKeys(BsonDocument from, BsonDocument to)
        {
            if (from == null || to == null)
                return;
            foreach (BsonElement e in from)
            {
                if (!to.Contains(e.Name))
                    to[e.Name] = e.Value;
            }
        }

        /// <summary>
        /// Sets key to value, or removes key when value is null.
        /// </summary>
        public static void SetOrRemove(this BsonDocument doc, string key, BsonValue value)
        {
            if (value == null)
                RemoveIfPresent(doc, key);
            else
                doc[key] = value;
        }

        public static BsonArray GetArrayOrEmpty(this BsonDocument doc, string key)
        {
            if (doc != null && doc.Contains(key) && doc[key].IsBsonArray)
                return doc[key].AsBsonArray;
            return new BsonArray();
        }

        public static BsonArray SerialzeAsArray<T>(this IEnumerable<T> list)
        {
            return ArrayToBSonArray(list);
        }

        /// <summary>
        /// The strings under key; empty when missing.
        /// </summary>
        public static List<string> DeserializeStringArray(this BsonDocument doc, string key)
        {
            return BsonStringArrayToList(doc, key);
        }

        public static List<BsonArray> DeserializeBsonArrayArray(this BsonDocument doc, string key)
        {
            List<BsonArray> list = new List<BsonArray>();
            foreach (BsonValue v in GetArrayOrEmpty(doc, key))
            {
                if (v.IsBsonArray)
                    list.Add(v.AsBsonArray);
            }
            return list;
        }

        public static List<BsonDocument> DeserializeBsonDocumentArray(this BsonDocument doc, string key)
        {
            List<BsonDocument> list = new List<BsonDocument>();
            foreach (BsonValue v in GetArrayOrEmpty(doc, key))
            {
                if (v.IsBsonDocument)
                    list.Add(v.AsBsonDocument);
            }
            return list;
        }

        /// <summary>
        /// A DataTable as { columns: [ { name, type } ], rows: [ [ values ] ] }; DBNull becomes
        /// null.
        /// </summary>
        public static BsonDocument SerialzeDataTable(DataTable table)
        {
            if (table == null)
                return null;
            BsonArray columns = new BsonArray();
            foreach (DataColumn c in table.Columns)
            {
                columns.Add(new BsonDocument { { "name", c.ColumnName }, { "type", c.DataType.FullName } });
            }
            BsonArray rows = new BsonArray();
            foreach (DataRow r in table.Rows)
            {
                BsonArray row = new BsonArray();
                foreach (object o in r.ItemArray)
                {
                    row.Add(o == null || o is DBNull ? BsonNull.Value : BsonTypeMapper.MapToBsonValue(o));
                }
                rows.Add(row);
            }
            return new BsonDocument { { "name", table.TableName ?? "" }, { "columns", columns }, { "rows", rows } };
        }

        /// <summary>
        /// Rebuilds the DataTable that SerialzeDataTable wrote under key; null when missing.
        /// </summary>
        public static DataTable DeserializeDataTable(BsonDocument doc, string key)
        {
            BsonDocument d = GetDocumentOrNull(doc, key);
            if (d == null)
                return null;
            try
            {
                DataTable table = new DataTable(GetStringOrDefault(d, "name", ""));
                foreach (BsonValue c in d["columns"].AsBsonArray)
                {
                    Type t = Type.GetType(GetStringOrDefault(c.AsBsonDocument, "type", "System.String")) ?? typeof(string);
                    table.Columns.Add(GetString(c.AsBsonDocument, "name"), t);
                }
                foreach (BsonValue r in d["rows"].AsBsonArray)
                {
                    BsonArray cells = r.AsBsonArray;
                    object[] values = new object[cells.Count];
                    for (int i = 0; i < cells.Count; i++)
                    {
                        values[i] = cells[i].IsBsonNull ? DBNull.Value : Convert.ChangeType(BsonTypeMapper.MapToDotNetValue(cells[i]), table.Columns[i].DataType);
                    }
                    table.Rows.Add(values);
                }
                return table;
            }
            catch
            {
            }
            return null;
        }
    }
}
