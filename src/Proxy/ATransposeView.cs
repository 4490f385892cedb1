/*
 * Builds a "TransposeView" request from a project, a table, a header list and an optional entries
 * array and data set. It posts the request and turns the flat cell list in the reply into a
 * column-major DataTableModel. The document that Build produces is used both by Execute and by the
 * serialization interface. Create rebuilds an instance from such a document through Deserialize,
 * so the keys written by Build and the keys read by Deserialize must stay in step.
 */
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using DJServer.BCommon;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Json;
using MongoDB.Bson;

namespace MelvaVex.Proxy
{
    internal class ATransposeView : ABase, ICanSerializeAPI, IDataTableModelAPI
    {
        public string project;
        public List<string> headers;
        public BsonDocument dataSet;
        public BsonArray entries;
        public string table;
        public int rows = 0;
        public int cols = 0;
        public List<string> data = new List<string>();
        public List<string> columnHeaders = new List<string>();
        public DataTableModel model;

        public ATransposeView(string _project, List<string> _headers, BsonDocument _dataSet, BsonArray _entries, string _table)
        {
            project = _project;
            headers = _headers;
            dataSet = _dataSet;
            entries = _entries;
            table = _table;
        }

        public ATransposeView() : base()
        {
        }

        /// <summary>
        /// "project" and "table" are required, and the BsonDocument indexer throws when either is
        /// missing; Create then returns null. "entries" and "dataSet" are optional and stay null if
        /// absent.
        /// </summary>
        private void Deserialize(BsonDocument doc)
        {
            project = doc["project"].AsString;
            table = doc["table"].AsString;
            headers = BMongoTools.BsonStringArrayToList(doc, "headers");
            if (doc.Contains("entries"))
            {
                entries = doc["entries"].AsBsonArray;
            }
            if (doc.Contains("dataSet")) 
            {
                dataSet = doc["dataSet"].AsBsonDocument;
            }
        }

        /// <summary>
        /// Entries and data set are written only when set, which mirrors the optional reads in
        /// Deserialize. Any exception while building yields an empty document with no "method" key.
        /// </summary>
        private BsonDocument Build()
        {
            try
            {
                BsonDocument doc = new BsonDocument {
                    { "method", "TransposeView" },
                    { "project", project },
                    { "table", table },
                    { "headers", BMongoTools.ArrayToBSonArray(headers) }
                };
                if (entries is not null)
                {
                    doc["entries"] = entries;
                }
                if (dataSet is not null)
                {
                    doc["dataSet"] = dataSet;
                }
                return doc;
            }
            catch
            {
            }
            return new BsonDocument();
        }

        public override ABase Execute()
        {
            request = Build();
            if (PostToServer())
            {
                // Nothing is parsed unless the reply flags "transposed" as true; otherwise the
                // method returns without setting success.
                if (BMongoTools.GetBooleanOrFalse(response, "transposed"))
                {
                    try
                    {
                        rows = BMongoTools.GetAsInt(response, "rows");
                        cols = BMongoTools.GetAsInt(response, "columns");
                        data = BMongoTools.BsonStringArrayToList(response, "data");
                        columnHeaders = BMongoTools.BsonStringArrayToList(response, "columnHeaders");
                        model = new DataTableModel
                        {
                            headerInfo = new List<DataTableModel.Header>()
                        };
                        foreach (string  header in columnHeaders)
                        {
                            model.headerInfo.Add(new()
                            {
                                name = header,
                                type = "label",
                                dataType = "string"
                            });
                        }
                        // The grid holds one inner list per column, so grid[c] is a column, not a
                        // row.
                        model.grid = new List<List<string>>();
                        for (int i = 0; i < cols; i++)
                        {
                            model.grid.Add(new List<string>());
                        }
                        // Data is read row by row, with index equal to r * cols + c. For example,
                        // with rows 2, cols 3 and data [a,b,c,d,e,f], the result is grid[0]=[a,d],
                        // grid[1]=[b,e] and grid[2]=[c,f].
                        int index = 0;
                        for (int r = 0; r < rows; r++)
                        {
                            for (int c = 0; c < cols; c++)
                            {
                                // If data holds fewer than rows * cols items, this indexer throws.
                                // The catch below swallows the exception and success stays unset.
                                model.grid[c].Add(data[index]);
                                index++;
                            }
                        }
                        // This count equals rows. When cols is 0, grid[0] throws and the call ends
                        // in the catch.
                        model.rows = model.grid[0].Count;
                        success = true;
                        return this;
                    }
                    catch
                    {
                    }
                }
            }
            return this;
        }

        BsonDocument ICanSerializeAPI.Serialize()
        { 
            return Build();
        }

        internal static ABase Create(BsonDocument doc)
        {
            try
            {
                ATransposeView tv = new();
                tv.Deserialize(doc);
                return tv;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns whatever model Execute last assigned, and null before any transposed reply.
        /// </summary>
        DataTableModel IDataTableModelAPI.GetDataTableModel() => model;
    }
}
