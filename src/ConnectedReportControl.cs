namespace MelvaVex
{
    /// <summary>
    /// Reports saved as "MelvaVex.ConnectedReportControl": a flow of connected reports, kept and
    /// shown as a FlowReport is.
    /// </summary>
    public class ConnectedReportControl : FlowReport
    {
        public ConnectedReportControl() : base()
        {
        }

        public ConnectedReportControl(Report report) : base(report)
        {
        }
    }
}
