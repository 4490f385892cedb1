namespace MelvaVex
{
    /// <summary>
    /// Analyze field: the profile of the dropped field over the dropped data set, saved as a report
    /// of its own type.
    /// </summary>
    public class FAnalyzeControl : FProfileControl
    {
        public FAnalyzeControl() : base()
        {
        }

        public FAnalyzeControl(Report _report) : base(_report)
        {
        }
    }
}
