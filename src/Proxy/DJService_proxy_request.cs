/*
 * Builds server requests that add a derived field or a join to a project, posts them, and records
 * the outcome. Each class is a command object: a constructor stores its arguments in public
 * fields, then Execute assembles a BsonDocument into the inherited request, calls PostToServer and
 * reads the inherited response. Execute sets success and makes the given project the active one in
 * UISystem only when the post succeeds and the response carries a true "added" flag. Execute
 * returns the same instance, so a caller can construct, execute and check success in one
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using MongoDB.Bson;
using BCommon;
using Microsoft.Win32;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Command for AddDerivedField. The constructor to use depends on the type Execute will branch
    /// on: the first constructor feeds the function, banded and decoded cases, and the second feeds
    /// the definedbanded case.
    /// </summary>
    class AAddDerivedField : ABase

    {
        public string project;
        public string newfield;
        public string detail;
        public string table;
        public string field;
        public string type;
        public string name;
        public int bands;
        public string labelMode;
        public List<string> upperEx;
        public List<string> lowerInc;
        public List<string> labels;
        /// <summary>
        /// Used for function, banded and decoded fields. Depending on type, detail is the value
        /// sent under the "function" key, the band count as decimal text, or a file name. labelMode
        /// is sent only for banded.
        /// </summary>
        public AAddDerivedField(string _project, string _table, string _field, string _type, string _newfield, string _detail, string _labelMode)
        {
            project = _project;
            table = _table;
            field = _field;
            newfield = _newfield;
            detail = _detail;
            type = _type;
            labelMode = _labelMode;
        }
        /// <summary>
        /// Used for definedbanded fields. The three lists are sent as arrays next to bands, and the
        /// new field's name is taken from _name rather than from a newfield argument.
        /// </summary>
        public AAddDerivedField(string _project, string _table, string _field, string _type, string _name, int _bands, List<String> _labels, List<string> _lowerInc, List<string> _upperEx)
        {
            project = _project;
            table = _table;
            field = _field;
            name = _name;
            type = _type;
            bands = _bands;
            labels = _labels;
            lowerInc = _lowerInc;
            upperEx = _upperEx;
        }
        public override ABase Execute()
        {
            // The nested object's key is derived from type. For example, type "banded" gives
            // "bandedField", so the server receives both the type and a matching sub-document.
            string subtype = type + "Field";
            string dtlType = "";
            if (type == "function")
            {
                dtlType = type;
                request = new BsonDocument
                        {
                            { "method", "AddDerivedField" },
                            { "project", project },
                            { "table", table },
                            { "type", type },
                            { "name", newfield },
                            {
                                subtype, new BsonDocument
                                    {
                                        { "name", field },
                                        { dtlType, detail }
                                    }
                            }
                        };
            }
            else if (type == "banded")
            {
                dtlType = "bands";
                // Here detail must be integer text. "5" becomes 5 in the request, while text such
                // as "five" makes int.Parse throw before anything is posted.
                int idetail = int.Parse(detail);
                request = new BsonDocument
                        {   { "method", "AddDerivedField" },
                            { "project", project },
                            { "table", table },
                            { "type", type },
                            { "name", newfield },
                            {
                                subtype, new BsonDocument
                                    {
                                        { "name", field },
                                        { "labelMode", labelMode },
                                        { dtlType, idetail }
                                    }
                            }
                        };
            }
            else if (type == "decoded")
            {
                dtlType = "filename";
                request = new BsonDocument
                        {
                            { "method", "AddDerivedField" },
                            { "project", project },
                            { "table", table },
                            { "type", type },
                            { "name", newfield },
                            {   subtype, new BsonDocument
                                    {
                                        { "name", field },
                                        { dtlType, detail }
                                    }
                            }
                        };
            }
            else if (type == "definedbanded")
            {
                // This sub-document key is written out as "definedBandedField" rather than taken
                // from subtype, which would give "definedbandedField" with a lower-case b.
                request = new BsonDocument
                        {   { "method", "AddDerivedField" },
                            { "project", project },
                            { "table", table },
                            { "type", type },
                            { "name", name },
                            { "definedBandedField", new BsonDocument
                                    {
                                        { "name", field },
                                        { "bands", bands },
                                        { "labels", labels.ArrayToBSonArray() },
                                        { "lowerInc", lowerInc.ArrayToBSonArray() },
                                        { "upperEx", upperEx.ArrayToBSonArray()}
                                    }
                            }
                        };
            }
            // If PostToServer returns false, or "added" is missing or false, success keeps its
            // previous value.
            if (PostToServer())
            {
                if (response.Contains("added") && response["added"].AsBoolean)
                {
                    UISystem.activeproject = project;
                    success = true;
                }
            }
            return this;
        }
    }

    /// <summary>
    /// Command for AddJoin, which links a field of a primary table to a field of a foreign table
    /// within one project.
    /// </summary>
    class AAddJoin : ABase

    {
        public string project;
        public string pfield;
        public string ffield;
        public string ptable;
        public string ftable;
        public TargetSet ts;
        public AAddJoin(string _project, string _ptable, string _pfield, string _ftable, string _ffield, TargetSet _ts)
        {
            project = _project;
            pfield = _pfield;
            ptable = _ptable;
            ffield = _ffield;
            ftable = _ftable;
            ts = _ts;
        }

        public override ABase Execute()
        {
            request = new BsonDocument
                        {
                            { "method", "AddJoin" },
                            { "project", project },
                            { "primaryTable", ptable },
                            { "primaryField", pfield },
                            { "foreignTable", ftable },
                            { "foreignField", ffield },
                        };
            // fDataSet is sent only when a non-empty TargetSet is given; a null or empty one
            // produces a plain join request.
            if (ts != null && !ts.IsEmpty())
            {
                request["fDataSet"] = ts.Serialize();
            }
            if (PostToServer())
            {
                if (response.Contains("added") && response["added"].AsBoolean)
                {
                    UISystem.activeproject = project;
                    success = true;
                }
            }
            return this;
        }
    }
}
