/*
 * Holds one numbered program line (lnum plus its text), converts it to and from a BSON document
 * with "lnum" and "entry" keys, and orders lines by number through IComparable. The internal
 * underscore fields hold per-line compiled state, which reset_compile partly clears.
 */
using MongoDB.Bson;
using System;
using static BCommon.BTools;

namespace GallaRio.BCommon
{
    public class BasicLine : IComparable
    {
        public int lnum = 0;
        public string entry = null;

        // dynamic compiled image
        internal bool compiled = false;

        /// <summary>
        /// Clears the compiled flag, the command and both labels; the condition, positions and line
        /// numbers keep their values until the line is compiled again.
        /// </summary>
        internal void reset_compile()
        {
            this.compiled = false;
            this._command = null;
            this._goto_label = null;
            this._gosub_label = null;
        }

        internal string _opacity;

        internal int _goto_line_pos;
        internal string _condition = null;
        internal string _command = null;
        internal int _goto_line_number = 0;

        internal int _gosub_line_pos;
        internal int _gosub_line_number;
        internal int _gosub_return_pos;

        internal string _goto_label;
        internal string _gosub_label;
        // end dynamic compiled image

        public BasicLine()
        {

        }

        public BasicLine(BsonDocument ln)
        {
            // The stored number may be Int32 or Int64; any other BSON type, such as a string, is
            // rejected.
            if (ln["lnum"].IsInt32)
            {
                lnum = ln["lnum"].AsInt32;
            }
            else if (ln["lnum"].IsInt64)
            {
                lnum = (int)ln["lnum"].AsInt64;
            }
            else
            {
                throw new Exception("non number for ln");
            }
            entry = ln["entry"].AsString;

        }

        public int CompareTo(object obj)
        {
            // Lines are ordered by lnum alone, so two lines with the same number compare equal.
            return this.lnum.CompareTo((obj as BasicLine).lnum);
        }

        internal string Listing()
        {
            // A line number of -1 marks an unnumbered line, which is listed as its text with no
            // number prefix.
            if (lnum == -1) return entry;
            return lnum + " " + entry;
        }

        internal BsonValue Serialize()
        {
            return new BsonDocument
            {
                { "lnum", this.lnum },
                { "entry", this.entry }
            };
        }
    }
}
