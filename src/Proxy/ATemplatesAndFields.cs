/*
 * Seven request classes built on one pattern: the constructor stores the arguments, and Execute
 * builds a BsonDocument whose "method" names the call, posts it with PostToServer and returns
 * this, so a call reads new AGetTemplates(p).Execute(). ADeleteFields, AAddTemplate and
 * ACreatePackage take success from the post alone. The others also require keys in the reply
 * before success is set. Lists go out through ArrayToBSonArray.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Reads the project's details as a table (GetDetails): headers, then the cells row by row in
    /// one flat list.
    /// </summary>
    public class AGetDetails : ABase
    {
        public string project;
        public List<string> headers;
        public List<string> data;
        public int rows;
        public int columns;

        public AGetDetails(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetDetails" }, { "project", project } };
            if (PostToServer())
            {
                headers = response.BsonAnyArrayToStringList("headers");
                data = response.BsonAnyArrayToStringList("data");
                // Success needs both arrays converted and both counts present; otherwise headers
                // and data may already be set while rows and columns stay 0 and success is not
                // set.
                if (headers != null && data != null && response.Contains("rows") && response.Contains("columns"))
                {
                    rows = response.GetAsInt("rows");
                    columns = response.GetAsInt("columns");
                    success = true;
                }
            }
            return this;
        }
    }

    /// <summary>
    /// Deletes fields, each named "table.field".
    /// </summary>
    public class ADeleteFields : ABase
    {
        public string project;
        public List<string> fields;

        public ADeleteFields(string _project, List<string> _fields)
        {
            project = _project;
            fields = _fields;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "DeleteFields" }, { "project", project }, { "fields", fields.ArrayToBSonArray() } };
            // Success reflects only the post; no per-field outcome is read from the reply.
            success = PostToServer();
            return this;
        }
    }

    /// <summary>
    /// Whether table already has a field of that name.
    /// </summary>
    public class AFieldExists : ABase
    {
        public string project;
        public string table;
        public string field;
        public bool exists;

        public AFieldExists(string _project, string _table, string _field)
        {
            project = _project;
            table = _table;
            field = _field;
        }

        public override ABase Execute()
        {
            // The field name is sent under the key "name", not "field".
            request = new BsonDocument { { "method", "FieldExists" }, { "project", project }, { "table", table }, { "name", field } };
            if (PostToServer())
            {
                exists = response.GetBooleanOrFalse("exists");
                // Success means that the question was answered; a missing field gives success true
                // with exists false.
                success = true;
            }
            return this;
        }
    }

    /// <summary>
    /// Counts the records of a data set, row by row (the running totals are in the reply's
    /// outerTotalCounts, which TargetSet.ApplyCounts reads).
    /// </summary>
    public class ACountDataSet : ABase
    {
        public bool hint;
        public string project;
        public TargetSet dataSet;

        public ACountDataSet(bool _hint, string _project, TargetSet _dataSet)
        {
            hint = _hint;
            project = _project;
            dataSet = _dataSet;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "CountDataSet" }, { "project", project }, { "hint", hint } };
            // Without a dataSet the request carries no dataSet key.
            if (dataSet != null)
                request["dataSet"] = dataSet.Serialize();
            if (PostToServer())
            {
                // Only the presence of outerTotalCounts is checked; its values stay in response
                // for the caller to read.
                success = response.Contains("outerTotalCounts");
            }
            return this;
        }
    }

    /// <summary>
    /// Lists the project's template names.
    /// </summary>
    public class AGetTemplates : ABase
    {
        public string project;
        public List<string> names = new List<string>();

        public AGetTemplates(string _project)
        {
            project = _project;
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "GetTemplates" }, { "project", project } };
            if (PostToServer())
            {
                List<string> n = response.BsonStringArrayToList("templates");
                // Without a templates array, names keeps its earlier list, which is empty for a
                // fresh instance, so callers can iterate it even after a failure.
                if (n != null)
                {
                    names = n;
                    success = true;
                }
            }
            return this;
        }
    }

    /// <summary>
    /// Saves a template: a named list of "table.field" names.
    /// </summary>
    public class AAddTemplate : ABase
    {
        public string project;
        public string name;
        public List<string> fields;
        public bool overwrite;

        public AAddTemplate(string _project, string _name, List<string> _fields, bool _overwrite)
        {
            project = _project;
            name = _name;
            fields = _fields;
            overwrite = _overwrite;
        }

        public override ABase Execute()
        {
            // Whether overwrite = false refuses an existing name is decided from the reply, which
            // success alone reports.
            request = new BsonDocument { { "method", "AddTemplate" }, { "project", project }, { "name", name }, { "fields", fields.ArrayToBSonArray() }, { "overwrite", overwrite } };
            success = PostToServer();
            return this;
        }
    }

    /// <summary>
    /// Packages the project's chosen tables, reports and templates, optionally pushing the
    /// package into a target project.
    /// </summary>
    public class ACreatePackage : ABase
    {
        public string project;
        public string name;
        public bool push;
        public string location;
        public bool system;
        public bool includeMeta;
        public string targetProject;
        public bool autolock;
        public bool createMeta;
        public List<string> tables;
        public List<string> reports;
        public List<string> templates;
        public List<string> standardReports;

        public ACreatePackage(string _project, string _name, bool _push, string _location, bool _system, bool _includeMeta, string _targetProject, bool _autolock, bool _createMeta,
            List<string> _tables, List<string> _reports, List<string> _templates, List<string> _standardReports)
        {
            project = _project;
            name = _name;
            push = _push;
            location = _location;
            system = _system;
            includeMeta = _includeMeta;
            targetProject = _targetProject;
            autolock = _autolock;
            createMeta = _createMeta;
            tables = _tables;
            reports = _reports;
            templates = _templates;
            standardReports = _standardReports;
        }

        public override ABase Execute()
        {
            // A null location or targetProject is sent as "", while project and name are sent as
            // given; all four lists pass through ArrayToBSonArray.
            request = new BsonDocument {
                { "method", "CreatePackage" },
                { "project", project },
                { "name", name },
                { "push", push },
                { "location", location ?? "" },
                { "system", system },
                { "includeMeta", includeMeta },
                { "targetProject", targetProject ?? "" },
                { "autolock", autolock },
                { "createMeta", createMeta },
                { "tables", tables.ArrayToBSonArray() },
                { "reports", reports.ArrayToBSonArray() },
                { "templates", templates.ArrayToBSonArray() },
                { "standardReports", standardReports.ArrayToBSonArray() } };
            success = PostToServer();
            return this;
        }
    }
}
