/*
 * Contract for a target that receives TargetSet selections from a sender and returns its control
 * state as a BsonDocument. It supplies an IDataModelProvider, with an option to ignore a secondary
 * one.
 */
using MongoDB.Bson;
using System.Windows.Controls;
using Telerik.Windows.Controls.ChartView;

namespace MelvaVex.BCommon
{
	public interface IReceivesSelectedDataSet
	{
		void SentSelectedDataSet(object sender, TargetSet dataSet);
		IDataModelProvider GetModelProvidingAPI(bool ignoreSecondary = false);
		BsonDocument GetControlState();

		/// <summary>
		/// These three members let a caller pause calculation, allow it again, or make it run now.
		/// </summary>
		void SuspendCalculate();
		void EnableCalculate();
		void ForcedCalculate();
	}
}
