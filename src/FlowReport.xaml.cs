/*
 * Holds a flow as a list of serialized report documents, and ShowReports rebuilds the panel from
 * that list after every change, adding a bold header and the report's own control for each entry.
 * The constructor that takes a report waits for the control's Loaded event before reading the list
 * from report.def, and HasLoaded returns false until then. A drop appends a serialized form or a
 * dragged report. Double-clicking a header stores its index in editedIndex and opens that report,
 * and ChildUpdated writes a saved result back at that index. SerializeReport stores the list under
 * "reports" with version 1.
 */
using MelvaVex.BCommon;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// A flow of reports shown one under the other, each rendered by its own report control.
    /// Reports (or live forms) dropped on the flow are appended; a report's title opens it for
    /// editing, and what is saved there replaces it in the flow. Saved with its reports under
    /// "reports".
    /// </summary>
    public partial class FlowReport : CustomControls.HostedFormControl, ICanSerializeReport
    {
        /// <summary>
        /// Positions in this list are the indexes kept in header Tags and in editedIndex.
        /// </summary>
        protected List<BsonDocument> reports = new List<BsonDocument>();
        private Report report = null;
        /// <summary>
        /// -1 means no edit is pending.
        /// </summary>
        private int editedIndex = -1;
        private bool loaded = false;
        PropPanelBase ppb = new PropPanelBase();

        public FlowReport() : base("Flow")
        {
            ppb.Create(GetType().Name);
            InitializeComponent();
            UISystem.Style(this);
            loaded = true;
        }

        /// <summary>
        /// this() sets loaded to true, so it is set back to false until the reports are read in
        /// FlowReport_Loaded.
        /// </summary>
        public FlowReport(Report _report) : this()
        {
            report = _report;
            loaded = false;
            Loaded += FlowReport_Loaded;
        }

        private void FlowReport_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-attached to the tree, and unsubscribing
            // keeps the reports from being appended a second time.
            Loaded -= FlowReport_Loaded;
            if (report != null)
            {
                title = report.name ?? title;
                description = report.description ?? "";
                if (report.def != null && report.def.Contains("reports") && report.def["reports"].IsBsonArray)
                {
                    foreach (BsonValue v in report.def["reports"].AsBsonArray)
                    {
                        // Entries that are not documents are skipped.
                        if (v.IsBsonDocument)
                            reports.Add(v.AsBsonDocument);
                    }
                }
            }
            loaded = true;
            ShowReports();
        }

        protected void ShowReports()
        {
            flowPanel.Children.Clear();
            for (int i = 0; i < reports.Count; i++)
            {
                Report r;
                try
                {
                    r = new Report(reports[i]);
                }
                catch
                {
                    // A document that cannot build a Report gets no header, but i keeps counting
                    // over the full list, so later Tags still match their positions in reports.
                    continue;
                }
                Label header = new Label();
                header.Content = r.name;
                header.FontWeight = FontWeights.Bold;
                header.Tag = i;
                header.Cursor = Cursors.Hand;
                header.MouseDoubleClick += Header_MouseDoubleClick;
                flowPanel.Children.Add(header);

                // When no control is returned, only the header is shown.
                UserControl uc = Report.GetReportAsContrl(r);
                if (uc != null)
                {
                    uc.MinHeight = 200;
                    flowPanel.Children.Add(uc);
                }
            }
            txtTip.Visibility = reports.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            BsonDocument doc = null;
            ICanSerializeReport form = GlobalDrag.GetForm() as ICanSerializeReport;
            // Ignores the flow being dropped onto itself and falls through to the dragged-report
            // check.
            if (form != null && form != (object)this)
            {
                IFormControl ifc = form as IFormControl;
                // Passes reports.Count, the position the new entry will take, and uses "new" as
                // the title when the form has no IFormControl title.
                doc = form.SerializeReport(reports.Count, ifc != null ? ifc.IFCGetTitle() : "new", "", null);
            }
            else if (GlobalDrag.IsReport())
            {
                doc = GlobalDrag.GetReport().Serialize();
            }
            if (doc == null)
                return;
            e.Handled = true;
            reports.Add(doc);
            ShowReports();
        }

        private void Header_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int i = (int)(sender as Label).Tag;
            // Guards against an index that no longer matches the list.
            if (i < 0 || i >= reports.Count)
                return;
            editedIndex = i;
            Report.OpenReportInWindowOrTable(new Report(reports[i]), this);
        }

        /// <summary>
        /// A saved edit replaces the report it was opened from.
        /// </summary>
        internal void ChildUpdated(IFormControl control, bool saved)
        {
            // An unsaved edit changes nothing and leaves editedIndex as it is.
            if (!saved || editedIndex < 0 || editedIndex >= reports.Count)
                return;
            ICanSerializeReport form = control as ICanSerializeReport;
            BsonDocument doc = form != null ? form.SerializeReport(editedIndex, control.IFCGetTitle(), control.IFCGetDescription(), null) : null;
            if (doc == null)
                return;
            reports[editedIndex] = doc;
            editedIndex = -1;
            ShowReports();
        }

        /// <summary>
        /// Saves the flow with its reports as a new report of the project.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveAsReport((n, d) => new Report(SerializeReport(0, n, d)), null);
        }

        #region ICanSerializeReport

        /// <summary>
        /// The whole flow counts as one report, so SerializeReport ignores idx.
        /// </summary>
        public int NumberOfReports()
        {
            return 1;
        }

        public BsonDocument SerializeReport(int idx, string n, string d, object srcControl = null)
        {
            Report r = new Report(n, d);
            r.type = GetType().ToString();
            r.user = Login.GetUserName();
            // The list is stored as it is, under the same "reports" key that FlowReport_Loaded
            // reads back.
            r.def = new BsonDocument { { "version", 1 }, { "reports", new BsonArray(reports) } };
            return r.Serialize();
        }

        public bool HasLoaded()
        {
            return loaded;
        }

        #endregion

        #region IFormControl

        public override PropPanelBase GetPropertyPanel()
        {
            return ppb;
        }

        #endregion
    }
}
