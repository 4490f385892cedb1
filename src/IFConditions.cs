/*
 * Decides a script condition by trying its forms in a fixed order: blank text fails, the literal
 * true or false answers at once, an exists( or empty( prefix becomes one table count, and anything
 * else is split at an operator found outside brackets. Each side of a comparison is either a
 * literal with its quotes stripped, or a count( expression that Value turns into a number by
 * building a data set and asking the server through Count. Compare then orders the two strings as
 * numbers, dates or text, and every failure comes back through errorstring rather than as an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MongoDB.Bson;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// Evaluates the condition of a script's IF, IFN, STOPIF and STOPIFN steps: true, false,
    /// exists([table]), empty([table]), or a comparison (==, !=, &gt;=, &lt;=, &gt;, &lt;) of numbers,
    /// text and counts: count([table],*) counts a table's records, count([table.field],value) the
    /// records whose field holds value. Counts are asked of the server (CountDataSet) under the
    /// runner's lock and instance.
    /// </summary>
    public static class IFConditions
    {
        /// <summary>
        /// The two-character operators come before &gt; and &lt;, so a &gt;= b splits at &gt;= and
        /// not at &gt;, which would leave "= b" as the right side.
        /// </summary>
        static readonly string[] operators = new string[] { "==", "!=", ">=", "<=", ">", "<" };

        /// <summary>
        /// False when the condition cannot be read or a count fails; errorstring then says why.
        /// nonNumeric compares both sides as text; noDates keeps a date-like value as the text it
        /// is rather than reading it as a date.
        /// </summary>
        public static bool Check(bool noDates, bool nonNumeric, string condition, out bool result, string project, string instanceId, string lockCode, out string errorstring)
        {
            result = false;
            errorstring = null;
            try
            {
                string c = (condition ?? "").Trim();
                if (c == "")
                {
                    errorstring = "No Condition";
                    return false;
                }
                // Only true and false ignore case; the exists(, empty( and count( prefixes must be
                // lower case to be recognised.
                if (c.ToLower() == "true" || c.ToLower() == "false")
                {
                    result = c.ToLower() == "true";
                    return true;
                }
                if (c.StartsWith("exists(") || c.StartsWith("empty("))
                {
                    // For exists([Orders]) the text from the first bracket on is ([Orders]), which
                    // Argument reduces to Orders.
                    string table = Argument(c.Substring(c.IndexOf('(')));
                    long count;
                    bool counted = Count(project, TableSet(table), instanceId, lockCode, out count, out errorstring);
                    if (c.StartsWith("exists("))
                    {
                        // A table the server cannot count does not exist.
                        errorstring = null;
                        result = counted;
                        return true;
                    }
                    // Unlike exists, empty treats a failed count as an error and returns the
                    // message Count set.
                    if (!counted) return false;
                    result = count == 0;
                    return true;
                }
                foreach (string op in operators)
                {
                    // Brackets are skipped, so an operator inside count([t.f],">") does not split
                    // the condition.
                    int at = OperatorAt(c, op);
                    if (at == -1) continue;
                    string left, right;
                    if (!Value(c.Substring(0, at).Trim(), project, instanceId, lockCode, out left, out errorstring)) return false;
                    if (!Value(c.Substring(at + op.Length).Trim(), project, instanceId, lockCode, out right, out errorstring)) return false;
                    result = Compare(left, right, op, noDates, nonNumeric);
                    return true;
                }
                errorstring = "Unknown Condition";
                return false;
            }
            catch (Exception ex)
            {
                errorstring = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Where op stands outside any brackets; -1 when it does not.
        /// </summary>
        static int OperatorAt(string c, string op)
        {
            int depth = 0;
            // Depth rises on ( or [ and falls on ) or ], and a match counts only at depth zero;
            // the scan runs left to right, so the first top-level occurrence wins.
            for (int i = 0; i <= c.Length - op.Length; i++)
            {
                if (c[i] == '(' || c[i] == '[') depth++;
                else if (c[i] == ')' || c[i] == ']') depth--;
                else if (depth == 0 && string.CompareOrdinal(c, i, op, 0, op.Length) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// The text inside "([...])", without the brackets.
        /// </summary>
        static string Argument(string s)
        {
            // Trimming in layers allows spaces between the brackets: "( [Orders] )" also gives
            // Orders.
            return s.Trim().TrimStart('(').TrimEnd(')').Trim().TrimStart('[').TrimEnd(']').Trim();
        }

        static bool Value(string side, string project, string instanceId, string lockCode, out string value, out string errorstring)
        {
            errorstring = null;
            value = side;
            if (!side.StartsWith("count("))
            {
                // Both quote kinds are trimmed from both ends, so "Open" and 'Open' both compare
                // as Open.
                value = side.Trim('"', '\'');
                return true;
            }
            // count([table],*) or count([table.field],value)
            string inner = side.Substring("count(".Length).TrimEnd(')');
            int close = inner.IndexOf(']');
            if (!inner.StartsWith("[") || close == -1)
            {
                errorstring = "Bad count " + side;
                return false;
            }
            string entity = inner.Substring(1, close - 1).Trim();
            string match = inner.Substring(close + 1).Trim().TrimStart(',').Trim().Trim('"', '\'');
            BsonDocument set = match == "*" || match == "" ? TableSet(entity) : FieldSet(entity, match);
            long count;
            if (!Count(project, set, instanceId, lockCode, out count, out errorstring)) return false;
            // Invariant culture keeps the count readable by the invariant numeric parse in
            // Compare.
            value = count.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        static BsonDocument TableSet(string table)
        {
            return new BsonDocument() { { "logic", "or" }, { "name", table }, { "set", new BsonArray() { new BsonDocument() { { "logic", "or" }, { "stype", "TABLE" }, { "entity", table } } } } };
        }

        static BsonDocument FieldSet(string field, string value)
        {
            // The data set's one FIELD clause matches the field against the single value with the
            // = operator.
            return new BsonDocument() { { "logic", "or" }, { "name", field }, { "set", new BsonArray() { new BsonDocument() { { "logic", "or" }, { "stype", "FIELD" }, { "entity", field }, { "op", "=" }, { "values", new BsonArray() { value } } } } } };
        }

        /// <summary>
        /// The data set's size: the last of the reply's running totals.
        /// </summary>
        static bool Count(string project, BsonDocument dataSet, string instanceId, string lockCode, out long count, out string errorstring)
        {
            count = 0;
            errorstring = null;
            ARaw call = new ARaw(new BsonDocument() { { "method", "CountDataSet" }, { "project", project ?? "" }, { "dataSet", dataSet } }) { reportErrors = false };
            call.Execute(lockCode, instanceId);
            // A missing reply, or a missing or empty outerTotalCounts list, counts as a failure
            // just like a call that did not succeed.
            List<long> totals = call.response == null ? null : BMongoTools.BsonLongArrayToList(call.response, "outerTotalCounts");
            if (!call.Succeeded() || totals == null || totals.Count == 0)
            {
                errorstring = call.ReportErrors("");
                return false;
            }
            // With totals [120, 45, 12] the count is 12, the last entry.
            count = totals[totals.Count - 1];
            return true;
        }

        static bool Compare(string left, string right, string op, bool noDates, bool nonNumeric)
        {
            int order;
            double l, r;
            DateTime dl, dr;
            // Numbers are tried first, then dates, then ordinal text: 10 > 9 holds as numbers, but
            // with nonNumeric the ordinal comparison puts "10" before "9" because '1' sorts before
            // '9'.
            if (!nonNumeric && double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out l) && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                order = l.CompareTo(r);
            else if (!noDates && !nonNumeric && DateTime.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.None, out dl) && DateTime.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.None, out dr))
                order = dl.CompareTo(dr);
            else
                order = string.CompareOrdinal(left, right);
            // order is negative, zero or positive, and each operator tests its sign; the default
            // branch serves <, the only operator left.
            switch (op)
            {
                case "==": return order == 0;
                case "!=": return order != 0;
                case ">=": return order >= 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                default: return order < 0;
            }
        }
    }
}
