/*
 * Lets the user build a panel of statistic tiles, calculate it over a data set and save it as a
 * report. It also draws a stored panel as a dashboard tile. One MMStats object holds the tiles,
 * grid size, data set and answers; the editing buttons change its entries and ShowTiles redraws
 * it. Calculate and ReportLoaded fill it in off the UI thread and redraw on the dispatcher. For a
 * dashboard, GetNewControl must run before ReportLoaded, because it creates the panel that
 * ReportLoaded draws into. Saving serializes mmstats into a new or updated report.
 */
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Threading.Tasks;
using System.Windows;
using static MelvaVex.Proxy.AMultiStats;

namespace MelvaVex
{
    /// <summary>
    /// A panel of value tiles made by hand: each tile is one statistic of a field (count, avg,
    /// sum ...) with its label and format, calculated in one MultiStats job over the data set.
    /// Saved as a report whose definition holds the panel (under "definition") and the job.
    /// </summary>
    public partial class PanelValueForm : Window, ReportRendering, ICanSerializeReport
    {
        /// <summary>
        /// The report the form was opened with; null for a new panel, in which case saving always
        /// adds a report.
        /// </summary>
        private readonly Report report;
        private readonly bool calculateOnLoad;
        private MMStats mmstats;

        /// <summary>
        /// With _calculateOnLoad the panel of the report is calculated as soon as it shows.
        /// </summary>
        public PanelValueForm(Report _report, bool _calculateOnLoad)
        {
            InitializeComponent();
            UISystem.Style(this);
            report = _report;
            calculateOnLoad = _calculateOnLoad;
            // A report's stored panel is read into MMStats; without a report the panel starts
            // empty.
            mmstats = report != null ? new MMStats(report) : new MMStats();
            if (report != null && !string.IsNullOrEmpty(report.name))
                Title = report.name;
            if (mmstats.dataSet != null)
                dataSetBox.SetDataSet(mmstats.dataSet, true);
            // A stored column count below 1 is shown as 1.
            txtColumns.Text = Math.Max(1, mmstats.columns).ToString();
            ShowTiles();
        }

        /// <summary>
        /// The panel of a dashboard tile: the window is not shown, its tiles are drawn in the
        /// control that GetNewControl hands the dashboard.
        /// </summary>
        public PanelValueForm(Report _report) : this(_report, false)
        {
        }

        private DataGridMStatsPanel tilePanel;

        IEmbeddedDisplayControl ReportRendering.GetNewControl(object owner)
        {
            DataGridGraphControl c = new DataGridGraphControl();
            c.SetOwnerContainer(owner);
            c.dgdProfileData.Visibility = Visibility.Collapsed;
            // Kept so that ReportLoaded can draw into it; until this runs, ReportLoaded does
            // nothing.
            tilePanel = new DataGridMStatsPanel();
            // The tiles go in row 1 of the control's main grid, with the profile data grid hidden.
            System.Windows.Controls.Grid.SetRow(tilePanel, 1);
            c.gmain.Children.Add(tilePanel);
            return c;
        }

        /// <summary>
        /// Calculates the stored panel off the UI thread and draws its tiles in the tile's panel.
        /// </summary>
        bool ReportRendering.ReportLoaded(bool IsInWorkbook)
        {
            // Returns false when nothing can be loaded: there is no tile panel yet, or there are
            // no tiles to calculate.
            if (tilePanel == null || mmstats.entries.Count == 0)
                return false;
            // The tiles are drawn once before the answers arrive and again after.
            mmstats.Render(tilePanel, tilePanel.gmain);
            Task.Factory.StartNew(() =>
            {
                try
                {
                    mmstats.Calculate(null);
                }
                catch { }
                // This runs even when Calculate threw, so the tiles are drawn with whatever
                // mmstats then holds.
                Dispatcher.BeginInvoke(new Action(() => mmstats.Render(tilePanel, tilePanel.gmain)));
            });
            return true;
        }

        void ReportRendering.SetAlternateControl(IEmbeddedDisplayControl alternate) { }
        bool ReportRendering.IsStillCalculatingExternally() { return false; }
        void ReportRendering.SetAsCalculatingExternally() { }
        void ReportRendering.CalculateWithAlternateDataSet(BsonDocument dataSet) { }
        void ReportRendering.SetExternalModel(DataTableModel dataTableModel) { }

        int ICanSerializeReport.NumberOfReports() { return 1; }

        BsonDocument ICanSerializeReport.SerializeReport(int idx, string n, string d, object srcControl)
        {
            // Hands back the stored report as it is, whatever index, name or description is asked
            // for.
            return report.Serialize();
        }

        void ICanSerializeReport.CloseWindow() { Close(); }

        /// <summary>
        /// The tile cannot change the panel, so a dashboard keeps the report it stored.
        /// </summary>
        bool ICanSerializeReport.HasLoaded() { return false; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (calculateOnLoad)
                Calculate();
        }

        private void ShowTiles()
        {
            cbTiles.Items.Clear();
            // The combo is rebuilt in entry order, so its index is the entry index that edit and
            // remove use.
            foreach (MStatEntry entry in mmstats.entries)
                cbTiles.Items.Add(entry.label);
            int columns;
            // A positive whole number in the box wins; anything else keeps the current count,
            // raised to 1 if needed.
            mmstats.columns = int.TryParse(txtColumns.Text.Trim(), out columns) && columns > 0 ? columns : Math.Max(1, mmstats.columns);
            // Rows round up: 7 tiles in 3 columns give (7 + 2) / 3 = 3 rows.
            mmstats.rows = (mmstats.entries.Count + mmstats.columns - 1) / mmstats.columns;
            mmstats.Render(statsPanel, statsPanel.gmain);
        }

        private bool EditTile(MStatEntry entry)
        {
            PanelTileOptions options = new PanelTileOptions(entry) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            options.ShowDialog();
            // True unless the dialog reports that it was cancelled.
            return !options.cancelled;
        }

        private void btnAddTile_Click(object sender, RoutedEventArgs e)
        {
            // The new tile counts, uses the panel's global format and is named after its position,
            // e.g. "Tile 3" when two tiles exist. It is added only if the dialog is not cancelled.
            MStatEntry entry = new MStatEntry { value = "count", format = mmstats.globalFormat, label = "Tile " + (mmstats.entries.Count + 1).ToString() };
            if (EditTile(entry))
            {
                mmstats.Add(entry);
                ShowTiles();
            }
        }

        private void btnEditTile_Click(object sender, RoutedEventArgs e)
        {
            int i = cbTiles.SelectedIndex;
            // Edits only when a valid tile is selected.
            if (i >= 0 && i < mmstats.entries.Count && EditTile(mmstats.entries[i]))
                ShowTiles();
        }

        private void btnRemoveTile_Click(object sender, RoutedEventArgs e)
        {
            int i = cbTiles.SelectedIndex;
            if (i >= 0 && i < mmstats.entries.Count)
            {
                mmstats.entries.RemoveAt(i);
                ShowTiles();
            }
        }

        private void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            PanelGlobalOptions options = new PanelGlobalOptions(mmstats) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            options.ShowDialog();
        }

        private void btnCalculate_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        /// <summary>
        /// Runs the MultiStats job off the UI thread; the tiles are redrawn with its answers.
        /// </summary>
        private void Calculate()
        {
            if (mmstats.entries.Count == 0)
                return;
            // The data set box is read into mmstats, and ShowTiles applies the column box before
            // the job runs.
            mmstats.dataSet = dataSetBox.GetTargetSetOrNull();
            ShowTiles();
            // The button stays off until the job returns on the dispatcher, so it cannot start a
            // second calculation meanwhile.
            btnCalculate.IsEnabled = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    mmstats.Calculate(null);
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCalculate.IsEnabled = true;
                    ShowTiles();
                }));
            });
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            NameDialog nd = new NameDialog(report != null ? report.name : "");
            nd.Title = "Save Panel";
            nd.Owner = this;
            nd.ShowDialog();
            // NameDialog leaves its answer in static fields; a cancelled or blank name saves
            // nothing.
            if (NameDialog.cancelled || NameDialog.fileName.Trim() == "")
                return;
            // As in Calculate, the current data set and column count go into mmstats before it is
            // serialized.
            mmstats.dataSet = dataSetBox.GetTargetSetOrNull();
            ShowTiles();
            Report r = new Report(NameDialog.fileName.Trim(), report != null ? report.description : "");
            r.type = GetType().ToString();
            r.user = Login.GetUserName();
            BsonDocument definition = mmstats.Serialize(null);
            // The same serialized panel goes under both "definition" and "serializedAPI".
            r.def = new BsonDocument { { "version", 1 }, { "definition", definition }, { "serializedAPI", definition } };
            string err = "";
            // A name equal to the opened report's name updates that report; any other name adds a
            // new report and leaves the old one as it was.
            bool saved = report != null && report.name == r.name ? API.UpdateReport(r, ref err) : API.AddReport(r, ref err);
            if (saved)
                MainWindow.RefreshReports();
            else
                MessageDialog.Show("", "Cannot save the panel: " + err);
        }
    }
}
