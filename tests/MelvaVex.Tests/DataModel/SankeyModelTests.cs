using System.Collections.Generic;
using System.Linq;
using DJServer.BCommon;
using MelvaVex.Models;
using MongoDB.Bson;
using Xunit;

namespace MelvaVex.Tests
{
    public class SankeyModelTests
    {
        // A model as a request returns it: one grid list per column, the fields first and the
        // figure last.
        static DataTableModel Model(string[][] grid, int fields, bool hasTotalRow = false, bool pivot = false)
        {
            var doc = new BsonDocument
            {
                { "grid", new BsonArray(grid.Select(c => new BsonArray(c))) },
                { "hasTotalRow", hasTotalRow },
                { "fieldEntries", new BsonArray(Enumerable.Range(0, fields).Select(i => new BsonDocument("name", "t.f" + i))) },
            };
            if (pivot)
                doc["pivot"] = new BsonDocument("name", "t.p");
            return new DataTableModel(doc, false);
        }

        static string Links(List<SKTriplet> triplets)
        {
            return string.Join(" ", triplets.Select(t => t.a + ">" + t.b + "=" + t.v));
        }

        [Fact]
        public void RowsBecomeLinksBetweenNeighbouringFields()
        {
            var model = Model(new[]
            {
                new[] { "A", "A", "B" },
                new[] { "X", "Y", "X" },
                new[] { "1", "2", "3" },
            }, 2);

            Assert.Equal("1:A>2:X=1 1:A>2:Y=2 1:B>2:X=3", Links(new SankeyModel(model).GetTriplets()));
        }

        [Fact]
        public void RepeatedPairsAreSummedAndEachFieldPairKeepsItsColumns()
        {
            var model = Model(new[]
            {
                new[] { "A", "A", "A" },
                new[] { "X", "X", "Y" },
                new[] { "X", "X", "X" },
                new[] { "1", "2", "x" },
            }, 3);

            // The third row's figure is not a number, so it adds no link.
            Assert.Equal("1:A>2:X=3 2:X>3:X=3", Links(new SankeyModel(model).GetTriplets()));
        }

        [Fact]
        public void TotalRowIsLeftOut()
        {
            var model = Model(new[]
            {
                new[] { "A", "Total" },
                new[] { "X", "" },
                new[] { "5", "5" },
            }, 2, hasTotalRow: true);

            Assert.Equal("1:A>2:X=5", Links(new SankeyModel(model).GetTriplets()));
        }

        [Fact]
        public void PivotedOrFieldlessModelsGiveNull()
        {
            var grid = new[] { new[] { "A" }, new[] { "X" }, new[] { "1" } };
            Assert.Null(new SankeyModel(Model(grid, 2, pivot: true)).GetTriplets());
            Assert.Null(new SankeyModel(new DataTableModel(new BsonDocument("grid", new BsonArray()), false)).GetTriplets());
        }

        [Fact]
        public void TooManyCellsGiveAnEmptyList()
        {
            int limit = SystemMetadata.SankeyLimit;
            try
            {
                SystemMetadata.SankeyLimit = 3;
                var model = Model(new[]
                {
                    new[] { "A", "B" },
                    new[] { "X", "Y" },
                    new[] { "1", "2" },
                }, 2);
                Assert.Empty(new SankeyModel(model).GetTriplets());
            }
            finally
            {
                SystemMetadata.SankeyLimit = limit;
            }
        }
    }
}
