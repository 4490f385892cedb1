/*
 * Fetches statistics for one field of a project from the server and presents them as a two-row
 * table. Execute builds a Stats request from project, field and the optional target data set,
 * unless a request was already supplied. It then fills parallel keys and values lists and a row
 * count from the reply. GetStatistic reads one named statistic as a number, and GetModel turns the
 * lists into a DataTableModel. SetTargetSet clears the stored request, so the next Execute
 * rebuilds it with the new set.
 */
using BCommon;
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;

namespace MelvaVex.Proxy
{
    public class AStats : ABase, IDataModelProvider, ICanSerializeAPI, IDataTableModelAPI
    {
        public string project;
        public string field;
        public BsonDocument targetSet;

        public List<string> keys;
        public List<string> values;
        public long rows;

        public AStats(string _project, string _field, BsonDocument _targetSet, bool _hint)
        {
            project = _project;
            field = _field;
            targetSet = _targetSet;
        }


        /// <summary>
        /// Takes a ready-made request, which Execute uses as it is unless it is null or empty.
        /// </summary>
        public AStats(BsonDocument _request)
        {
            request = _request;
        }
        /// <summary>
        /// Adds the target set under dataSet only when one is set; any exception while building
        /// yields null.
        /// </summary>
        public BsonDocument Build()
        {
            try
            {
                BsonDocument q = new BsonDocument { { "method", "Stats" }, {"project",project }, { "field", field } };

                if (targetSet != null)
                {
                    q["dataSet"] = targetSet;
                }


                return q;
            }
            catch { }
            return null ;
        }

        public override ABase Execute()
        {
            try
            {
                if (request == null || request.ElementCount == 0)
                    request = Build();

                // Results are read only when the reply contains acquired. A missing keys, values
                // or rows entry, or a rows value that is not a 32-bit integer, throws. The
                // exception is swallowed and success is not set by this call.
                if (PostToServer() && response.Contains("acquired"))
                {
                    keys = BMongoTools.BsonStringArrayToList(response, "keys");
                    values = BMongoTools.BsonStringArrayToList(response, "values");
                    rows = response["rows"].AsInt32;
                    success = true;
                }
            }
            catch { }
            return this;
        }

        BsonDocument IDataModelProvider.GetTargetSet()
        {
            return targetSet;
        }

        /// <summary>
        /// Scans keys for the first entry equal to v whose matching value parses as a double and
        /// writes that number to minInclusive. It returns false when keys is null or nothing
        /// matches. A matching key whose value does not parse still sets minInclusive to 0, because
        /// TryParse writes its out value on failure, and the scan then continues.
        /// </summary>
        internal bool GetStatistic(string v, ref double minInclusive)
        {
            try
            {
                for (int n = 0; n < keys.Count; n++)
                {
                    if (keys[n] == v && double.TryParse(values[n],out minInclusive))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public static AStats Create(BsonDocument doc)
        {
            try
            {
                // Builds an instance for the active project with the field named in doc and no
                // target set; returns null when doc has no string field entry.
                return new AStats(UISystem.activeproject, doc["field"].AsString,null, false);
            }
            catch { }
            return null;
        }


    


        DataTableModel IDataModelProvider.GetModel()
        {
            try
            {
                DataTableModel model = new DataTableModel();
                DataTableModel.Header h_name = new DataTableModel.Header();
                h_name.type = "label";
                h_name.name = "Statistic";

                DataTableModel.Header h_value = new DataTableModel.Header();
                h_value.type = "label";
                h_value.name = "Value";

                model.headerInfo = new List<DataTableModel.Header>();
                model.headerInfo.Add(h_name);
                model.headerInfo.Add(h_value);

                // The grid has two rows, statistic names first and values second, so each
                // statistic is a column. For example, keys [min,max] and values [1,9] give grid
                // [[min,max],[1,9]] and rows = 2, the number of keys.
                List<List<string>> rows = new List<List<string>>();

                if (keys != null && values != null)
                {
                    List<string> _h = new List<string>();
                    List<string> _v = new List<string>();

                    for (int n = 0; n < keys.Count; n++)
                    {
                        _h.Add(keys[n]);
                        _v.Add(values[n]);
                    }

                    rows.Add(_h);
                    rows.Add(_v);
                }

                model.grid = rows;
                // When keys or values is null the grid is empty, so rows[0] throws and the method
                // returns null.
                model.rows = rows[0].Count;

                return model;
            }
            catch { }
            return null;
        }
        void IDataModelProvider.SetTargetSet(BsonDocument ts)
        {
            targetSet = ts;
            // Clearing the request forces Execute to call Build again, so the new target set is
            // sent.
            request = null;
        }

        BsonDocument ICanSerializeAPI.Serialize()
        {
            return Build();
        }

        DataTableModel IDataTableModelAPI.GetDataTableModel()
        {
            return (this as IDataModelProvider).GetModel();
        }
    }
}
