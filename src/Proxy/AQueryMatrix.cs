using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;
using DJServer.BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Runs a query matrix: each entry a row of the result, each header a column, over a data
    /// set, with optional row totals and post processing; with a targetTable the result is also
    /// written to that table.
    /// </summary>
    public class AQueryMatrix : ABase
    {
        /// <summary>
        /// How each result column is drawn: { header: { draw, plotAxis, axisNumber, plotType } }.
        /// </summary>
        public class GraphOptions
        {
            public BsonDocument columns = new BsonDocument();

            public BsonDocument Serialize()
            {
                return new BsonDocument { { "columns", columns } };
            }

            public void Deserialize(BsonDocument doc)
            {
                columns = BMongoTools.GetDocumentOrNull(doc, "columns") ?? new BsonDocument();
            }
        }

        public string project;
        public List<string> headers;
        public BsonDocument dataSet;
        public BsonArray entries;
        public bool rowTotals;
        public BsonArray postProcess;
        public GraphOptions graphOptions;
        public BsonDocument secondaryProcess;
        public List<string> countAt;
        public bool favorInteger;
        public bool ignoreErrors;
        public string targetTable;
        public DataTableModel model;

        public AQueryMatrix(string _project, List<string> _headers, BsonDocument _dataSet, BsonArray _entries, bool _rowTotals, BsonArray _postProcess, GraphOptions _graphOptions,
            ModelingControlHelperClass _modelling, List<string> _countAt, bool _favorInteger, bool _ignoreErrors)
        {
            project = _project;
            headers = _headers;
            dataSet = _dataSet;
            entries = _entries;
            rowTotals = _rowTotals;
            postProcess = _postProcess;
            graphOptions = _graphOptions;
            // Without a modelling helper no secondary process is sent.
            if (_modelling != null)
            {
                secondaryProcess = _modelling.SerializeModelProcess();
            }
            countAt = _countAt;
            favorInteger = _favorInteger;
            ignoreErrors = _ignoreErrors;
        }

        /// <summary>
        /// Runs the matrix without its post processing.
        /// </summary>
        public void RemovePost()
        {
            postProcess = null;
            secondaryProcess = null;
        }

        public BsonDocument Build()
        {
            BsonDocument doc = new BsonDocument
            {
                { "method", "QueryMatrix" },
                { "project", project },
                { "headers", headers.ArrayToBSonArray() },
                { "entries", entries ?? new BsonArray() },
                { "rowTotals", rowTotals },
                { "countAt", countAt.ArrayToBSonArray() },
                { "favorInteger", favorInteger },
                { "ignoreErrors", ignoreErrors }
            };
            if (dataSet != null)
                doc["dataSet"] = dataSet;
            if (postProcess != null)
                doc["postProcess"] = postProcess;
            if (secondaryProcess != null)
                doc["secondaryProcess"] = secondaryProcess;
            if (graphOptions != null)
                doc["graphOptions"] = graphOptions.Serialize();
            if (!string.IsNullOrEmpty(targetTable))
                doc["targetTable"] = targetTable;
            return doc;
        }

        public override ABase Execute()
        {
            request = Build();
            if (PostToServer())
            {
                BsonDocument m = response.GetDocumentOrNull("model");
                if (m != null)
                    model = new DataTableModel(m, false);
                // An export to a table returns no model.
                success = m != null || !string.IsNullOrEmpty(targetTable);
            }
            return this;
        }
    }
}
