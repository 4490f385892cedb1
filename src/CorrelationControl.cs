using DJServer.BCommon;
using MelvaVex.Models;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Correlates two fields: the first two fields dropped on the field list are profiled
    /// together (GenProfile) over the data set, DJCorrelator reads the pairs and their counts from
    /// that model, and its figures (correlation, the line Y = mX + b, covariance, eigenvectors)
    /// are shown with the scatter plot of the pairs. The result is saved with the report.
    /// </summary>
    public class CorrelationControl : FieldListFormControl
    {
        /// <summary>
        /// A named data set of a chain (the gauge's and the funnel's entries).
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

        private DJCorrelator correlator = null;
        private readonly DataGrid dgFigures = new DataGrid { IsReadOnly = true, MinWidth = 220, Margin = new Thickness(2) };
        private readonly RadCartesianChart chtScatter = new RadCartesianChart { Width = 300, Height = 200, Margin = new Thickness(2) };

        public CorrelationControl() : this(null)
        {
        }

        public CorrelationControl(Report report) : base("Correlation", report)
        {
            setupPanel.Children.Add(dgFigures);
            setupPanel.Children.Add(chtScatter);
        }

        protected override ABase BuildCall(BsonDocument dataSet)
        {
            if (fields.Count < 2)
                return null;
            AGenProfile call = API.Profile(UISystem.activeproject, fields[0], 0, dataSet, false, 0, 0);
            call.AddFieldEntry(FieldEntry.Create(fields[1]));
            return call;
        }

        protected override DataTableModel ModelOf(ABase call)
        {
            return (call as AGenProfile).model;
        }

        protected override void ShowModel(DataTableModel model)
        {
            base.ShowModel(model);
            correlator = new DJCorrelator();
            correlator.Calculate(model, false, false);
            ShowCorrelation();
        }

        private void ShowCorrelation()
        {
            dgFigures.ItemsSource = correlator.dataTable?.DefaultView;
            correlator.ScatterPlot(correlator.lastModel, chtScatter);
        }

        protected override void WriteDefinition(BsonDocument def)
        {
            base.WriteDefinition(def);
            if (correlator != null)
                def["correlator"] = correlator.Serilaze();
        }

        protected override void ReadDefinition(BsonDocument def)
        {
            base.ReadDefinition(def);
            if (def.Contains("correlator") && def["correlator"].IsBsonDocument)
            {
                correlator = new DJCorrelator(def["correlator"].AsBsonDocument);
                ShowCorrelation();
            }
        }
    }
}
