/*
 * Contract for a source of selected data sets. It is pointed at an IReceivesSelectedDataSet target
 * and can clear or count its selections. It can also send all selections, or only the selected
 * ones, to a ConnectedReportControl.
 */
using System.Net.Sockets;

namespace MelvaVex.BCommon
{
	internal interface ICanSendSelectedDataSet
	{
		void SetReceivingReport(IReceivesSelectedDataSet target);
		void ClearSelection();
		void SendAllSelectionsOnThread(ConnectedReportControl crp, bool onlySelected);
		void SetFullDepthFilter(bool state);
		int GetNumberOfSelectedDataSets(bool onlySelected);
	}
}
