/*
 * Fetches a project's structure and builds an RDatabase from the reply's "database" document. It
 * also keeps the default palette and the campaign flag.
 */
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the open project's structure: its tables, fields, joins and templates, its default
    /// palette and whether it supports campaigns.
    /// </summary>
    public class AGetStructure : ABase
    {
        public string project;
        public RDatabase database;
        public BsonDocument defaultPalette;
        public bool campaigningSupported;

        public AGetStructure(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetStructure" }, { "project", project } };
            if (PostToServer())
            {
                BsonDocument db = response.GetDocumentOrNull("database");
                // Without a database document the call fails, and the palette and flag are not
                // read at all.
                if (db != null)
                {
                    database = new RDatabase(db);
                    // Can be null when the reply has no palette, even on success.
                    defaultPalette = response.GetDocumentOrNull("defaultPalette");
                    campaigningSupported = response.GetBooleanOrFalse("campaigningSupported");
                    success = true;
                }
            }
            return this;
        }
    }
}
