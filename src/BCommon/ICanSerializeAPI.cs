/*
 * Contract for objects that turn their own state into a BsonDocument.
 */
using DJServer.BCommon;
using MongoDB.Bson;
namespace MelvaVex.BCommon
{
	public interface ICanSerializeAPI
	{
		BsonDocument Serialize();

	}
}
