using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the request that created a derived field ("table.field"), so it can be edited; creator
    /// stays null for a loaded field.
    /// </summary>
    public class AGetFieldCreator : ABase
    {
        public string project;
        public string field;
        public BsonDocument creator;

        public AGetFieldCreator(string _project, string _field)
        {
            project = _project;
            field = _field;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetFieldCreator" }, { "project", project }, { "field", field } };
            if (PostToServer())
            {
                creator = response.GetDocumentOrNull("creator");
                success = true;
            }
            return this;
        }
    }
}
