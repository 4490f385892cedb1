using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// Reports saved as "MelvaVex.CorrelationControl": the gauge view of a chain of data sets,
    /// shown by GaugeControl, which keeps its data sets as the entries declared here.
    /// </summary>
    public class CorrelationControl : GaugeControl
    {
        /// <summary>
        /// A named data set of the chain.
        /// </summary>
        public class DataSetsEntry
        {
            public string name;
            public BsonDocument targetSet;

            public DataSetsEntry(string _name, BsonDocument _targetSet)
            {
                name = _name;
                targetSet = _targetSet;
            }

            public override string ToString()
            {
                return name;
            }
        }

        public CorrelationControl() : base()
        {
        }

        public CorrelationControl(Report report) : base(report)
        {
        }
    }
}
