using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The reports of the current user (Report.reports). A double click opens a report; a report
    /// drags out to a dashboard or flow.
    /// </summary>
    public partial class ReportSelectorControl : UserControl
    {
        private Point dragStart;
        private bool dragArmed = false;

        public ReportSelectorControl()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        /// <summary>
        /// Reloads the reports from the server; the list fills when they arrive.
        /// </summary>
        public void Refresh()
        {
            Report.LoadReports(lstReports);
        }

        /// <summary>
        /// Fills the combo box with the loaded reports.
        /// </summary>
        public void CopyReports(ComboBox cbbReports)
        {
            cbbReports.Items.Clear();
            foreach (Report r in Report.reports)
                cbbReports.Items.Add(r);
        }

        /// <summary>
        /// The loaded report of that name; null when there is none.
        /// </summary>
        public Report FindReport(string name)
        {
            return Report.reports.FirstOrDefault(r => r.name == name);
        }

        private void lstReports_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstReports.SelectedItem is Report r)
                Report.OpenReportInWindowOrTable(r);
        }

        private void lstReports_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                dragArmed = false;
                return;
            }
            if (!dragArmed)
            {
                dragArmed = true;
                dragStart = e.GetPosition(this);
                return;
            }
            if ((e.GetPosition(this) - dragStart).Length < global::BCommon.BTools.MOUSEMOVEDRAGDISTANCE)
                return;
            dragArmed = false;
            if (lstReports.SelectedItem is Report r)
            {
                GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedReport(r));
                global::BCommon.BTools.DoDragDrop(lstReports, r, DragDropEffects.Copy);
            }
        }
    }
}
