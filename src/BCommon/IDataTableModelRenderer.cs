/*
 * Contract for a renderer that is given a model, a display-state BsonDocument and a title.
 */
using MongoDB.Bson;
using DJServer.BCommon;
namespace MelvaVex.BCommon
{
    public interface IDataTableModelRenderer
    {
        void SetDataTableModel(DataTableModel dtm);
		void SetState(BsonDocument displayControlState);
		void SetTitle(string title);
	}
}
