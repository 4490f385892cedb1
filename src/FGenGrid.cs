using System.Data;

namespace MelvaVex
{
    /// <summary>
    /// The grid window a finished job hands back (RFMCoded's score table): the table in the
    /// plain grid pad under the job's title. plot names the chart the caller asks for; the grid
    /// pad draws none.
    /// </summary>
    public class FGenGrid : AutoGridPad
    {
        public FGenGrid(string title, DataTable dataTable, int plot)
            : base(dataTable, title)
        {
        }
    }
}
