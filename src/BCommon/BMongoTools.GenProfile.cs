/*
 * Converts lists of AGenProfile to and from BSON arrays. Writing stores each profile's Serialize
 * result in order. Reading passes each document element to AGenProfile.Create and keeps only the
 * non-null results. The key-based reader checks the key before delegating to the array reader. A
 * null list, a null array, or a missing or non-array key gives an empty result, never null.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MelvaVex.Proxy;

namespace BCommon
{
    /// <summary>
    /// The profile lists a multi-profile request sends and stores.
    /// </summary>
    public static partial class BMongoTools
    {
        public static BsonArray GenProfileArrayToBSonArray(List<AGenProfile> profiles)
        {
            BsonArray arr = new BsonArray();
            if (profiles != null)
            {
                foreach (AGenProfile p in profiles)
                {
                    arr.Add(p.Serialize());
                }
            }
            return arr;
        }

        public static List<AGenProfile> DeSerialzeGenProfileArray(BsonArray arr)
        {
            List<AGenProfile> list = new List<AGenProfile>();
            if (arr != null)
            {
                foreach (BsonValue v in arr)
                {
                    if (v.IsBsonDocument)
                    {
                        // Non-document elements are skipped and a null from Create is dropped, so
                        // the list can be shorter than the array: with three elements, one of them
                        // a string, at most two profiles come back.
                        AGenProfile p = AGenProfile.Create(v.AsBsonDocument);
                        if (p != null)
                            list.Add(p);
                    }
                }
            }
            return list;
        }

        public static List<AGenProfile> DeSerialzeGenProfileArray(BsonDocument doc, string key)
        {
            if (doc == null || !doc.Contains(key) || !doc[key].IsBsonArray)
                return new List<AGenProfile>();
            return DeSerialzeGenProfileArray(doc[key].AsBsonArray);
        }
    }
}
