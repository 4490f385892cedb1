using DJServer.BCommon;
using Telerik.Charting;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;

namespace MelvaVex.Models
{
	/// <summary>
	/// Draws models as charts.
	/// </summary>
	public static class ChartFromModel
	{
		/// <summary>
		/// Plots one point per row: from the correlator's IV and DV when one is given, else from
		/// the model's grid columns xColumn and xColumn + 1 (rows that are not numbers are left
		/// out). With clear set the chart's earlier series are removed first.
		/// </summary>
		public static void ScatterPlot(object owner, DataTableModel dtm, int xColumn, DJCorrelator correlator, RadCartesianChart chart, bool clear)
		{
			if (chart == null)
			{
				return;
			}
			if (clear)
			{
				chart.Series.Clear();
			}
			ScatterPointSeries series = new ScatterPointSeries();
			if (correlator != null && correlator.IV != null && correlator.DV != null)
			{
				for (int r = 0; r < correlator.rows; r++)
				{
					series.DataPoints.Add(new ScatterDataPoint { XValue = correlator.IV[r], YValue = correlator.DV[r] });
				}
			}
			else if (dtm != null && dtm.grid.Count > xColumn + 1)
			{
				for (int r = 0; r < dtm.grid[xColumn].Count && r < dtm.grid[xColumn + 1].Count; r++)
				{
					if (double.TryParse(dtm.grid[xColumn][r], out double x) && double.TryParse(dtm.grid[xColumn + 1][r], out double y))
					{
						series.DataPoints.Add(new ScatterDataPoint { XValue = x, YValue = y });
					}
				}
			}
			chart.Series.Add(series);
		}
	}
}
