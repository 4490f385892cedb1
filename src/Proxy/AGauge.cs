/*
 * Holds two server requests that compare data sets. AGaugeStats sends the field list, with the
 * universe as dataSet and the target as targetDataSet, each only when set. It succeeds only when
 * all six statistics lists come back. AFunnel sends the named sets in order inside dataSets, with
 * the base set added only when given, and succeeds when the reply holds a model document, which it
 * wraps in a DataTableModel.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;
using DJServer.BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// For each field, its minimum, maximum and average over the universe (base) and over the
    /// target data set, in lists in the order of fields.
    /// </summary>
    public class AGaugeStats : ABase
    {
        public string project;
        public List<string> fields;
        public TargetSet universe;
        public TargetSet target;
        public List<double> baseMin, baseMax, baseAvg, targetMin, targetMax, targetAvg;

        public AGaugeStats(string _project, List<string> _fields, TargetSet _universe, TargetSet _target)
        {
            project = _project;
            fields = _fields;
            universe = _universe;
            target = _target;
        }

        public override ABase Execute()
        {
            // The fields array fixes the order that the six reply lists follow.
            request = new BsonDocument { { "method", "GaugeStats" }, { "project", project }, { "fields", fields.ArrayToBSonArray() } };
            if (universe != null)
                request["dataSet"] = universe.Serialize();
            if (target != null)
                request["targetDataSet"] = target.Serialize();
            if (PostToServer())
            {
                baseMin = response.BsonDoubleArrayToList("baseMin");
                baseMax = response.BsonDoubleArrayToList("baseMax");
                baseAvg = response.BsonDoubleArrayToList("baseAvg");
                targetMin = response.BsonDoubleArrayToList("targetMin");
                targetMax = response.BsonDoubleArrayToList("targetMax");
                targetAvg = response.BsonDoubleArrayToList("targetAvg");
                // If any one list is missing, the others stay filled but success remains false, so
                // callers should check Succeeded before indexing them.
                success = baseMin != null && baseMax != null && baseAvg != null && targetMin != null && targetMax != null && targetAvg != null;
            }
            return this;
        }
    }

    /// <summary>
    /// A funnel: how many records of the base data set fall in each named data set, in order.
    /// </summary>
    public class AFunnel : ABase
    {
        public string project;
        public BsonDocument dataSet;
        public List<CorrelationControl.DataSetsEntry> targetSets;
        public DataTableModel model;

        public AFunnel(string _project, BsonDocument _dataSet, List<CorrelationControl.DataSetsEntry> _targetSets)
        {
            project = _project;
            dataSet = _dataSet;
            targetSets = _targetSets;
        }

        public override ABase Execute()
        {
            BsonArray sets = new BsonArray();
            foreach (CorrelationControl.DataSetsEntry e in targetSets)
            {
                // A null name is sent as an empty string, and a null set as BSON null, so every
                // entry keeps its position in the funnel.
                sets.Add(new BsonDocument { { "name", e.name ?? "" }, { "dataSet", (BsonValue)e.targetSet ?? BsonNull.Value } });
            }
            request = new BsonDocument { { "method", "Funnel" }, { "project", project }, { "dataSets", sets } };
            // Without a base set the key is left out of the request.
            if (dataSet != null)
                request["dataSet"] = dataSet;
            if (PostToServer())
            {
                BsonDocument m = response.GetDocumentOrNull("model");
                // A reply without a model leaves success false even though the post worked.
                if (m != null)
                {
                    model = new DataTableModel(m, false);
                    success = true;
                }
            }
            return this;
        }
    }
}
