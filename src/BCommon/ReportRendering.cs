/*
 * Contract for report rendering that can use an alternate display control and produce new controls
 * for an owner. It tracks whether a calculation is running externally and can be given an external
 * model or an alternate data set.
 */
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;

namespace MelvaVex.BCommon
{
	internal interface ReportRendering
	{
		void SetAlternateControl(IEmbeddedDisplayControl alternate);
		bool ReportLoaded(bool IsInWorkbook = false);
		bool IsStillCalculatingExternally();
		void SetAsCalculatingExternally();
		IEmbeddedDisplayControl GetNewControl(object owner);
		void CalculateWithAlternateDataSet(BsonDocument dataSet);
		void SetExternalModel(DataTableModel dataTableModel);
	}
}
