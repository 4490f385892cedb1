/*
 * Tests MongoTools parsing of JSON text into a BsonDocument or BsonArray, where malformed text
 * gives null rather than an exception, and the list readers, which give an empty list for a
 * missing key.
 */
using BCommon;
using MelvaVex;
using MongoDB.Bson;
using Xunit;

namespace MelvaVex.Tests
{
    public class MongoToolsTests
    {
        [Fact]
        public void SerializeReadsDocumentAndArray()
        {
            var doc = MongoTools.Serialize("{ \"method\" : \"GenProfile\", \"n\" : 3 }");
            Assert.Equal("GenProfile", doc["method"].AsString);
            Assert.Equal(3, doc["n"].AsInt32);

            var arr = MongoTools.SerializeArray("[1, \"a\"]");
            Assert.Equal(2, arr.Count);
            Assert.Equal("a", arr[1].AsString);
        }

        [Fact]
        public void MalformedTextGivesNull()
        {
            // Both inputs are cut off before they close, and each gives null instead of throwing.
            Assert.Null(MongoTools.Serialize("{ \"method\" : "));
            Assert.Null(MongoTools.SerializeArray("[1, 2"));
        }

        [Fact]
        public void MissingArrayReadsAsEmptyList()
        {
            var doc = new BsonDocument { { "urls", new BsonArray { "a" } } };
            Assert.Equal(new[] { "a" }, doc.BsonStringArrayToList("urls"));
            // "features" is not in the document, and both the string and long readers return empty
            // lists for it.
            Assert.Empty(doc.BsonStringArrayToList("features"));
            Assert.Empty(doc.BsonLongArrayToList("features"));
        }
    }
}
