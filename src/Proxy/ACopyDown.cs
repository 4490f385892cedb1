/*
 * Builds and posts a server request that creates a field named name on foreignTable, using the
 * copydowndiscrete function over primaryField of primaryTable and optionally limited to a target
 * set. Execute calls Build to fill request, then PostToServer, and marks success only when the
 * reply flags aggregated. AddedFieldLikeObject separately mirrors such a field into the open
 * project's structure, copying the types of the primary field.
 */
using BCommon;
using MongoDB.Bson;

namespace MelvaVex.Proxy

{
    internal class ACopyDown : ABase
    {

        public string project;
        public string primaryTable;
        public string primaryField;
        public string foreignTable;
        public string name;
        public TargetSet targetSet;
        public bool overwrite;

        public ACopyDown(string _project, string _primaryTable, string _primaryField, string _foreignTable, string _name, TargetSet _targetset, bool _overwrite)
        {
            project = _project;
            primaryTable = _primaryTable;
            primaryField = _primaryField;
            name = _name;
            foreignTable = _foreignTable;
            targetSet = _targetset;
            overwrite = _overwrite;
        }

        public ABase Build()
        {

            // p1 carries the source field and p2 its table, while targetTable names where the new
            // field is created.
            request = new MongoDB.Bson.BsonDocument
                {
                    { "method", "BuildBakedField" },
                    { "project", project },
                    { "function", "copydowndiscrete" },
                    { "targetTable", foreignTable },
                    { "name", name },
                    { "overwrite", overwrite },
                    { "p1", primaryField },
                    { "p2",  primaryTable }
                };
            // A null or empty target set sends no dataSet key.
            if ((targetSet != null) && (!targetSet.IsEmpty()))
                request["dataSet"] = targetSet.Serialize();
            return this;
        }

        public override ABase Execute()
        {
            Build();
            if (PostToServer())
            {
                // A post that succeeds without a true aggregated flag leaves success unchanged.
                if (BMongoTools.GetBooleanOrFalse(response, "aggregated"))
                  success = true;
            }
            return this;
        }

        /// <summary>
        /// Adds the new field to the open project's structure, typed like the field it was copied
        /// from, and rebuilds the explorer so it shows there.
        /// </summary>
        public void AddedFieldLikeObject(string table, string field)
        {
            RDatabase db = UIStructure.database;
            RTable t = db == null ? null : db.FindTable(table);
            // Nothing happens when no database is open, the table is unknown or the field already
            // exists, so repeated calls add no duplicate.
            if (t == null || t.FindField(field) != null)
                return;
            RTable source = db.FindTable(primaryTable);
            RField like = source == null ? null : source.FindField(primaryField);
            RField f = new RField(t, field);
            // If the primary field cannot be found, the new field keeps whatever type and dataType
            // RField gives it by default.
            if (like != null)
            {
                f.type = like.type;
                f.dataType = like.dataType;
            }
            t.fields.Add(f);
            MainWindow.RefreshTreeAndSets();
        }
    }
}
