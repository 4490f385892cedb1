using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelvaVex
{
    /// <summary>
    /// Number formatting shared by the data set displays.
    /// </summary>
    public class BaseTargetSet
    {
        /// <summary>
        /// Groups thousands, so 1234567 shows as "1,234,567".
        /// </summary>
        public static string nformat(long n)
        {
            return n.ToString("#,##0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whole numbers are grouped like the long form, other numbers keep up to three decimals.
        /// Text that is not a number is returned unchanged.
        /// </summary>
        public static string nformat(string s)
        {
            if (s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                if (d == Math.Floor(d) && Math.Abs(d) < long.MaxValue)
                {
                    return nformat((long)d);
                }
                return d.ToString("#,##0.###", CultureInfo.InvariantCulture);
            }
            return s;
        }
    }

    /// <summary>
    /// A data set definition: a list of rows, each joined to the rows before it with its own logic
    /// ("or", "and" or "remove"). It serializes to the "dataSet" document the requests send:
    /// { logic, name, strict, set: [ rows ] }.
    /// </summary>
    public class TargetSet : BaseTargetSet
    {
        public string name = "";
        public string setName = "";
        public string logic = "or";
        public bool strict = false;
        public List<SEntry> elist = new List<SEntry>();
        string resolveTable = null;
        List<long> outerTotalCounts = null;

        public TargetSet()
        {
        }

        public TargetSet(BsonDocument doc)
        {
            if (doc == null)
            {
                return;
            }
            logic = GetText(doc, "logic", "or");
            name = GetText(doc, "name", "");
            setName = GetText(doc, "setName", "");
            strict = doc.Contains("strict") && doc["strict"].IsBoolean && doc["strict"].AsBoolean;
            resolveTable = GetText(doc, "resolveTable", null);
            if (doc.Contains("set") && doc["set"].IsBsonArray)
            {
                foreach (BsonValue v in doc["set"].AsBsonArray)
                {
                    if (v.IsBsonDocument)
                    {
                        elist.Add(new SEntry(v.AsBsonDocument));
                    }
                }
            }
            if (doc.Contains("outerTotalCounts") && doc["outerTotalCounts"].IsBsonArray)
            {
                outerTotalCounts = new List<long>();
                foreach (BsonValue v in doc["outerTotalCounts"].AsBsonArray)
                {
                    outerTotalCounts.Add(v.ToInt64());
                }
            }
        }

        internal static string GetText(BsonDocument doc, string key, string def)
        {
            if (doc.Contains(key) && doc[key].IsString)
            {
                return doc[key].AsString;
            }
            return def;
        }

        public BsonDocument Serialize()
        {
            BsonDocument doc = new BsonDocument();
            doc["logic"] = logic;
            doc["name"] = name ?? "";
            if (!string.IsNullOrEmpty(setName))
            {
                doc["setName"] = setName;
            }
            doc["strict"] = strict;
            if (resolveTable != null)
            {
                doc["resolveTable"] = resolveTable;
            }
            BsonArray set = new BsonArray();
            foreach (SEntry e in elist)
            {
                set.Add(e.Serialize());
            }
            doc["set"] = set;
            if (outerTotalCounts != null)
            {
                BsonArray counts = new BsonArray();
                foreach (long l in outerTotalCounts)
                {
                    counts.Add(l);
                }
                doc["outerTotalCounts"] = counts;
            }
            return doc;
        }

        public bool IsEmpty()
        {
            return elist.Count == 0;
        }

        public int CountRows()
        {
            return elist.Count;
        }

        public void Reset()
        {
            elist.Clear();
            name = "";
            setName = "";
            strict = false;
            resolveTable = null;
            outerTotalCounts = null;
        }

        public void Add(SEntry entry)
        {
            elist.Add(entry);
            outerTotalCounts = null;
        }

        public void AddTableRow(string logic, string table)
        {
            Add(new SEntry(logic, STYPE.TABLE, FieldEntry.Create(table)));
        }

        public void AddFieldRow(string logic, FieldEntry field, string op, string value)
        {
            SEntry e = new SEntry(logic, STYPE.FIELD, field);
            e.op = op;
            e.values.Add(value);
            Add(e);
        }

        public void AddStatement(string logic, FieldEntry field, string op, string value)
        {
            AddFieldRow(logic, field, op, value);
        }

        public void AddIntrinsic(string logic, SIntrinsic intrinsic)
        {
            SEntry e = new SEntry(logic, STYPE.INTRINSIC, null);
            e.intrinsic = intrinsic;
            Add(e);
        }

        public void AddSegments(string logic, SSegments segments)
        {
            SEntry e = new SEntry(logic, STYPE.SEGMENTS, null);
            e.segments = segments;
            Add(e);
        }

        /// <summary>
        /// Adds ts as one embedded row. With copy set the row holds a copy, so later changes to ts
        /// do not reach this set; without it the row holds ts itself.
        /// </summary>
        public void AddTargetSet(string logic, TargetSet ts, bool copy = true)
        {
            if (ts == null || ts.IsEmpty())
            {
                return;
            }
            SEntry e = new SEntry(logic, STYPE.EMBEDDED, null);
            e.embedded = copy ? new TargetSet(ts.Serialize()) : ts;
            Add(e);
        }

        /// <summary>
        /// Adds what is being dragged (a table, a flag field, a data set field or a target set)
        /// with the given logic. A dropped set of one row adds that row, a longer one is embedded.
        /// </summary>
        public void DropWithLogic(string logic)
        {
            if (GlobalDrag.IsField() && !GlobalDrag.IsTargetSet())
            {
                GlobalDrag.DraggedField f = GlobalDrag.AsField();
                RField field = f != null ? f.GetField() : null;
                if (field is RDataSet)
                {
                    Add(new SEntry(logic, STYPE.DATASET, FieldEntry.Create(f.GetExtendedName())));
                }
                else if (field != null && field.flag)
                {
                    AddFieldRow(logic, FieldEntry.Create(f.GetExtendedName()), "=", "1");
                }
                return;
            }
            BsonDocument dropped = GlobalDrag.GrabTargetSet();
            if (dropped == null)
            {
                return;
            }
            TargetSet ts = new TargetSet(dropped);
            if (ts.elist.Count == 1)
            {
                SEntry e = ts.elist[0];
                e.logic = logic;
                Add(e);
            }
            else
            {
                AddTargetSet(logic, ts, false);
            }
            if (name == "" && ts.name != "")
            {
                name = ts.name;
            }
            if (setName == "" && ts.setName != "")
            {
                setName = ts.setName;
            }
        }

        /// <summary>
        /// The table the set counts at: the one it was resolved to, else the table of its first
        /// row that names one.
        /// </summary>
        public string GetResoveTable()
        {
            if (!string.IsNullOrEmpty(resolveTable))
            {
                return resolveTable;
            }
            foreach (SEntry e in elist)
            {
                string t = e.GetResoveTable();
                if (!string.IsNullOrEmpty(t))
                {
                    return t;
                }
            }
            return "";
        }

        public void ResolveTo(RTable table)
        {
            resolveTable = table != null ? table.name : null;
            outerTotalCounts = null;
        }

        /// <summary>
        /// Keeps the running totals a CountDataSet reply holds, one per row.
        /// </summary>
        public void ApplyCounts(ABase call)
        {
            outerTotalCounts = null;
            if (call != null && call.response != null && call.response.Contains("outerTotalCounts") && call.response["outerTotalCounts"].IsBsonArray)
            {
                outerTotalCounts = new List<long>();
                foreach (BsonValue v in call.response["outerTotalCounts"].AsBsonArray)
                {
                    outerTotalCounts.Add(v.ToInt64());
                }
            }
        }

        public List<long> GetOuterTotalsCounts()
        {
            return outerTotalCounts;
        }

        /// <summary>
        /// One line per row, each starting with its logic; embedded sets are indented below their
        /// row by two spaces a level.
        /// </summary>
        public string GetAsString(int indent)
        {
            string pad = new string(' ', indent * 2);
            string s = "";
            foreach (SEntry e in elist)
            {
                s += pad + e.logic + " " + e.GetAsString() + "\r\n";
                if (e.embedded != null)
                {
                    s += e.embedded.GetAsString(indent + 1);
                }
            }
            return s;
        }

        /// <summary>
        /// The rows on one line, for a property panel; the first row's logic is left out.
        /// </summary>
        public string GetAsStringForPanel(int indent)
        {
            string s = "";
            foreach (SEntry e in elist)
            {
                string text = e.embedded != null ? "(" + e.embedded.GetAsStringForPanel(indent + 1) + ")" : e.GetAsString();
                s += s == "" ? text : " " + e.logic + " " + text;
            }
            return s;
        }

        /// <summary>
        /// The set's own name, else the text of its only row, else "".
        /// </summary>
        public string GetPossibleSimpleName()
        {
            if (!string.IsNullOrEmpty(setName))
            {
                return setName;
            }
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            if (elist.Count == 1 && elist[0].embedded == null)
            {
                return elist[0].GetAsString();
            }
            return "";
        }

        /// <summary>
        /// A detached copy of the whole set, as it would be sent.
        /// </summary>
        public TargetSet BuildOuterTargetSet()
        {
            return new TargetSet(Serialize());
        }

        public static bool EmptyOrNull(TargetSet ts)
        {
            return ts == null || ts.IsEmpty();
        }

        public static BsonDocument SerializeOrNull(TargetSet ts)
        {
            return EmptyOrNull(ts) ? null : ts.Serialize();
        }

        /// <summary>
        /// A new set holding copies of a and b joined with "and"; null when both are empty.
        /// </summary>
        public static TargetSet AndCopies(TargetSet a, TargetSet b)
        {
            if (EmptyOrNull(a))
            {
                return EmptyOrNull(b) ? null : new TargetSet(b.Serialize());
            }
            TargetSet ts = new TargetSet(a.Serialize());
            ts.AddTargetSet("and", b);
            return ts;
        }

        /// <summary>
        /// A one-line description of a serialized data set, for lists of requests.
        /// </summary>
        public static string GetDetail(BsonDocument doc)
        {
            TargetSet ts = new TargetSet(doc);
            string s = ts.GetPossibleSimpleName();
            if (s == "")
            {
                s = ts.GetAsStringForPanel(0);
            }
            return s;
        }
    }

    /// <summary>
    /// One row of a data set. stype says what it tests: a table, a field or data set field
    /// (entity "table.field" with op and values), a field function, an intrinsic function, a list
    /// of segments, or an embedded set.
    /// </summary>
    public class SEntry
    {
        public string logic = "or";
        public STYPE stype = STYPE.UNKNOWN;
        public FieldEntry entity;
        public string op = "";
        public List<string> values = new List<string>();
        public SIntrinsic fieldFunction;
        public SIntrinsic intrinsic;
        public SSegments segments;
        public TargetSet embedded;

        public SEntry(string _logic, STYPE _stype, FieldEntry _entity)
        {
            logic = _logic;
            stype = _stype;
            entity = _entity;
        }

        public SEntry(BsonDocument doc)
        {
            logic = TargetSet.GetText(doc, "logic", "or");
            if (!Enum.TryParse(TargetSet.GetText(doc, "stype", "UNKNOWN"), out stype))
            {
                stype = STYPE.UNKNOWN;
            }
            string e = TargetSet.GetText(doc, "entity", null);
            if (e != null)
            {
                entity = FieldEntry.Create(e);
            }
            op = TargetSet.GetText(doc, "op", "");
            if (doc.Contains("values") && doc["values"].IsBsonArray)
            {
                foreach (BsonValue v in doc["values"].AsBsonArray)
                {
                    values.Add(v.IsString ? v.AsString : v.ToString());
                }
            }
            if (doc.Contains("fieldFunction") && doc["fieldFunction"].IsBsonDocument)
            {
                fieldFunction = new SIntrinsic(doc["fieldFunction"].AsBsonDocument);
            }
            if (doc.Contains("intrinsic") && doc["intrinsic"].IsBsonDocument)
            {
                intrinsic = new SIntrinsic(doc["intrinsic"].AsBsonDocument);
            }
            if (doc.Contains("segments") && doc["segments"].IsBsonArray)
            {
                segments = new SSegments(doc["segments"].AsBsonArray);
            }
            if (doc.Contains("dataSet") && doc["dataSet"].IsBsonDocument)
            {
                embedded = new TargetSet(doc["dataSet"].AsBsonDocument);
            }
        }

        public BsonDocument Serialize()
        {
            BsonDocument doc = new BsonDocument();
            doc["logic"] = logic;
            doc["stype"] = stype.ToString();
            if (entity != null)
            {
                doc["entity"] = entity.name;
            }
            if (op != "")
            {
                doc["op"] = op;
            }
            if (values.Count > 0)
            {
                doc["values"] = new BsonArray(values);
            }
            if (fieldFunction != null)
            {
                doc["fieldFunction"] = fieldFunction.Serialize();
            }
            if (intrinsic != null)
            {
                doc["intrinsic"] = intrinsic.Serialize();
            }
            if (segments != null)
            {
                doc["segments"] = segments.Serialize();
            }
            if (embedded != null)
            {
                doc["dataSet"] = embedded.Serialize();
            }
            return doc;
        }

        public string GetResoveTable()
        {
            if (entity != null)
            {
                return entity.GetTableName();
            }
            if (embedded != null)
            {
                return embedded.GetResoveTable();
            }
            return "";
        }

        /// <summary>
        /// The row without its logic, for example "Cust.Age = 30" or "random(10)".
        /// </summary>
        public string GetAsString()
        {
            switch (stype)
            {
                case STYPE.TABLE:
                case STYPE.DATASET:
                    return entity != null ? entity.name : "";
                case STYPE.INTRINSIC:
                    return intrinsic != null ? intrinsic.GetAsString() : "";
                case STYPE.SEGMENTS:
                    return segments != null ? "segments " + segments.GetAsString() : "segments";
                case STYPE.EMBEDDED:
                    return embedded != null ? (embedded.name != "" ? embedded.name : "set") : "";
                default:
                    string f = entity != null ? entity.name : "";
                    if (fieldFunction != null)
                    {
                        f = fieldFunction.function + "(" + f + ")";
                    }
                    return (f + " " + op + " " + string.Join(",", values)).Trim();
            }
        }
    }

    /// <summary>
    /// A function with parameters, serialized as { function, params }.
    /// </summary>
    public class SIntrinsic
    {
        public string function = "";
        public List<string> fparams = new List<string>();

        public SIntrinsic()
        {
        }

        public SIntrinsic(BsonDocument doc)
        {
            function = TargetSet.GetText(doc, "function", "");
            if (doc.Contains("params") && doc["params"].IsBsonArray)
            {
                foreach (BsonValue v in doc["params"].AsBsonArray)
                {
                    fparams.Add(v.IsString ? v.AsString : v.ToString());
                }
            }
        }

        public BsonDocument Serialize()
        {
            return new BsonDocument { { "function", function }, { "params", new BsonArray(fparams) } };
        }

        public string GetAsString()
        {
            return function + "(" + string.Join(",", fparams) + ")";
        }
    }

    /// <summary>
    /// Groups of segment ids, serialized as an array of arrays.
    /// </summary>
    public class SSegments
    {
        public List<List<string>> ids = new List<List<string>>();

        public SSegments()
        {
        }

        public SSegments(BsonArray arr)
        {
            foreach (BsonValue group in arr)
            {
                List<string> l = new List<string>();
                if (group.IsBsonArray)
                {
                    foreach (BsonValue v in group.AsBsonArray)
                    {
                        l.Add(v.IsString ? v.AsString : v.ToString());
                    }
                }
                ids.Add(l);
            }
        }

        public BsonArray Serialize()
        {
            BsonArray arr = new BsonArray();
            foreach (List<string> l in ids)
            {
                arr.Add(new BsonArray(l));
            }
            return arr;
        }

        public string GetAsString()
        {
            List<string> groups = new List<string>();
            foreach (List<string> l in ids)
            {
                groups.Add(string.Join(",", l));
            }
            return string.Join(";", groups);
        }
    }
}
