/*
 * Contract for a provider that holds a target BsonDocument, executes to an ABase, reports success
 * and exposes a DataTableModel.
 */
using MelvaVex.Proxy;
using DJServer.BCommon;
using MongoDB.Bson;

namespace MelvaVex.BCommon
{
	public interface IDataModelProvider
	{
		BsonDocument GetTargetSet();
		ABase Execute();
		bool Succeeded();
		DataTableModel GetModel();
		void SetTargetSet(BsonDocument bsonDocument);
	}
}
