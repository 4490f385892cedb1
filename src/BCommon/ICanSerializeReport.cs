/*
 * Contract for a holder of several reports that can serialize each report by index, close its
 * window and report whether it has loaded.
 */
using MongoDB.Bson;
namespace MelvaVex.BCommon
{
	public interface ICanSerializeReport
	{
		int NumberOfReports();
		BsonDocument SerializeReport(int idx, string n, string d,object srcControl=null);
		/// <summary>
		/// This default overload passes an empty string as the third argument and leaves srcControl
		/// null.
		/// </summary>
		BsonDocument SerializeReport(int idx, string n) => SerializeReport(idx, n, "");
		void CloseWindow();
		bool HasLoaded();
	}
}
