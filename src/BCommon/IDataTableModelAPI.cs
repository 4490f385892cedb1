/*
 * Contract for objects that expose a single DataTableModel.
 */
using MongoDB.Bson;
using DJServer.BCommon;
namespace MelvaVex.BCommon
{
	public interface IDataTableModelAPI
	{
		DataTableModel GetDataTableModel();
	}
}
