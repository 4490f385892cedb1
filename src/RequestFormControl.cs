using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelvaVex
{
    /// <summary>
    /// What the tools that send one server job have in common (multi profile, multi stats,
    /// overlap, Venn, segment analysis): a setup row the tool fills, a data set box, a Calculate
    /// button that runs the job off the UI thread, the grid and graph of the model it returns,
    /// and saving and loading as a report of the tool's type (the setup, the data set and the job
    /// under "serializedAPI").
    /// </summary>
    public abstract class RequestFormControl : HostedFormControl, ICanSerializeReport
    {
        protected readonly WrapPanel setupPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        protected readonly FilterTextBox dataSetBox = new FilterTextBox { MinHeight = 26 };
        protected readonly Button btnCalculate = new Button { Content = "Calculate", Margin = new Thickness(2) };
        protected readonly DataGridGraphControl resultControl = new DataGridGraphControl();
        protected DataTableModel resultModel = null;

        private Report report = null;
        private bool reportHasLoaded = false;

        protected RequestFormControl(string _title, Report _report) : base(_title, 500, 350)
        {
            report = _report;
            Grid grid = new Grid { Background = Brushes.White };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(setupPanel);
            DockPanel dataSetRow = new DockPanel { Margin = new Thickness(2) };
            Label dataSetLabel = new Label { Content = "Data set:", VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(dataSetLabel, Dock.Left);
            DockPanel.SetDock(btnCalculate, Dock.Right);
            dataSetRow.Children.Add(dataSetLabel);
            dataSetRow.Children.Add(btnCalculate);
            dataSetRow.Children.Add(dataSetBox);
            Grid.SetRow(dataSetRow, 1);
            grid.Children.Add(dataSetRow);
            Grid.SetRow(resultControl, 2);
            grid.Children.Add(resultControl);
            Content = grid;
            btnCalculate.Click += (s, e) => Calculate();
            // The result grid's tool bar: help, the Excel export and the model as a table; the tool saves itself.
            resultControl.toolBarControl.SetForModelViewer();
            resultControl.SetControlsCallback(cmd =>
            {
                if (cmd == "Help")
                    UISystem.OpenInlineHelp(GetType().Name);
                else if (cmd == "ExportToExcel")
                    global::BCommon.BTools.ExportModelToExcel(resultModel);
                else if (cmd == "AsTable")
                    ExportModelToTable(resultModel);
            });
            Loaded += Report_Loaded;
        }

        private void Report_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= Report_Loaded;
            UISystem.Style(this);
            if (report == null)
                return;
            try
            {
                if (report.name != null)
                    IFCSetTitle(report.name);
                description = report.description;
                ReadDefinition(report.def);
                dataSetBox.DeSeriaizeIfNotNull(report.def, "dataSet");
                resultControl.DeserializeState(report.def);
                ShowSetup();
                Calculate();
            }
            catch
            {
            }
            reportHasLoaded = true;
        }

        /// <summary>
        /// The job for the current setup over the data set (null for all records); null while the
        /// setup is not complete.
        /// </summary>
        protected abstract ABase BuildCall(BsonDocument dataSet);

        /// <summary>
        /// The model a finished job returned.
        /// </summary>
        protected abstract DataTableModel ModelOf(ABase call);

        protected abstract void WriteDefinition(BsonDocument def);

        protected abstract void ReadDefinition(BsonDocument def);

        /// <summary>
        /// Redraws the setup row after the setup changed.
        /// </summary>
        protected abstract void ShowSetup();

        /// <summary>
        /// The "model" of a job's reply; null when the reply has none.
        /// </summary>
        protected static DataTableModel ReplyModel(ABase call)
        {
            BsonDocument m = call.response != null && call.response.Contains("model") && call.response["model"].IsBsonDocument ? call.response["model"].AsBsonDocument : null;
            return m != null ? new DataTableModel(m, false) : null;
        }

        protected virtual void ShowModel(DataTableModel model)
        {
            resultControl.SetModel(model);
        }

        /// <summary>
        /// Runs the job off the UI thread and shows its model, or its errors.
        /// </summary>
        public void Calculate()
        {
            ABase call = BuildCall(dataSetBox.GetDocumentOrNull());
            if (call == null)
                return;
            btnCalculate.IsEnabled = false;
            RunOffUIThread(call, () =>
            {
                btnCalculate.IsEnabled = true;
                DataTableModel model = call.Succeeded() ? ModelOf(call) : null;
                resultModel = model;
                ShowModel(model ?? DataTableModel.FromErrorString(call.ReportErrors("")));
            });
        }

        protected override IEmbeddedDisplayControl StyledControl => resultControl;

        /// <summary>
        /// A data set dropped on the tool (a set, a table, a value ...); null when the drop holds
        /// none.
        /// </summary>
        protected static BsonDocument DroppedDataSet()
        {
            return GlobalDrag.SupportsTargetSet() ? GlobalDrag.GrabTargetSet() : null;
        }

        /// <summary>
        /// The fields of a drop ("table.field"); null when the drop holds none.
        /// </summary>
        protected static System.Collections.Generic.List<string> DroppedFields()
        {
            if (GlobalDrag.AsDraggedFieldList() != null)
                return GlobalDrag.AsFieldList();
            if (GlobalDrag.IsField() && GlobalDrag.AsField() != null)
                return new System.Collections.Generic.List<string> { GlobalDrag.AsField().GetExtendedName() };
            return null;
        }

        #region ICanSerializeReport

        public BsonDocument SerializeReport(int idx, string n, string d = "", object srcControl = null)
        {
            Report r = new Report(n, d);
            r.type = GetType().ToString();
            r.user = Login.GetUserName();
            BsonDocument def = new BsonDocument();
            r.def = def;
            def["version"] = 1;
            WriteDefinition(def);
            dataSetBox.SeriaizeIfNotNull(def, "dataSet");
            ABase call = BuildCall(dataSetBox.GetDocumentOrNull());
            BsonDocument serializedAPI = call is ICanSerializeAPI api ? api.Serialize() : call?.request;
            if (serializedAPI != null)
                def["serializedAPI"] = serializedAPI;
            resultControl.WriteState(ref def);
            return r.Serialize();
        }

        public int NumberOfReports()
        {
            return 1;
        }

        public bool HasLoaded()
        {
            return report == null || reportHasLoaded;
        }

        #endregion

        #region IFormControl

        public override string IFCGetDatasetAsText()
        {
            return dataSetBox.IsEmpty() ? "" : dataSetBox.targetSet.GetAsString(0);
        }

        #endregion
    }
}
