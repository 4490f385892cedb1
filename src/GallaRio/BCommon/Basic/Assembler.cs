using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GallaRio.BCommon.Basic
{
    /// <summary>
    /// Two-pass 6502 assembler for the terminal. It knows the instructions and addressing modes
    /// that Simulate executes, with Simulate's encodings. A line is
    ///     [label:] [mnemonic [operand]] [; comment]
    /// or a directive: "*= expr" (or ".org expr") starts a new block at that address, and
    /// ".byte" lays down numbers and "quoted text". Numbers are $hex, %binary or decimal; an
    /// operand may add or subtract labels and numbers, and a leading &lt; or &gt; takes the low
    /// or high byte. Mnemonics, labels and hex digits are read in any case.
    /// </summary>
    public class Assembler
    {
        /// <summary>
        /// One block of assembled code: it starts at Org and runs for Length bytes. A block starts
        /// at the first line of code and at every origin directive.
        /// </summary>
        public class AssemblerResult
        {
            public int Org;
            public int Length;
        }

        /// <summary>
        /// Address of the code before any origin directive.
        /// </summary>
        public const int DEFAULT_ORG = 0x1000;

        enum Mode { Implied, Accumulator, Immediate, ZeroPage, ZeroPageX, ZeroPageY, Absolute, AbsoluteX, AbsoluteY, Indirect, IndexedIndirect, IndirectIndexed, Relative }

        static readonly int[] modeLength = { 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 2, 2, 2 };

        static readonly Dictionary<string, Dictionary<Mode, int>> opcodes = BuildOpcodes();

        /// <summary>
        /// The encodings of Simulate.step, one instruction and its modes to a line.
        /// </summary>
        static Dictionary<string, Dictionary<Mode, int>> BuildOpcodes()
        {
            var t = new Dictionary<string, Dictionary<Mode, int>>();
            void Add(string mnemonic, params (Mode, int)[] modes)
            {
                var d = new Dictionary<Mode, int>();
                foreach (var m in modes)
                    d[m.Item1] = m.Item2;
                t[mnemonic] = d;
            }

            Add("ADC", (Mode.Immediate, 0x69), (Mode.ZeroPage, 0x65), (Mode.ZeroPageX, 0x75), (Mode.Absolute, 0x6D), (Mode.AbsoluteX, 0x7D), (Mode.AbsoluteY, 0x79), (Mode.IndexedIndirect, 0x61), (Mode.IndirectIndexed, 0x71));
            Add("AND", (Mode.Immediate, 0x29), (Mode.ZeroPage, 0x25), (Mode.ZeroPageX, 0x35), (Mode.Absolute, 0x2D), (Mode.AbsoluteX, 0x3D), (Mode.AbsoluteY, 0x39), (Mode.IndexedIndirect, 0x21), (Mode.IndirectIndexed, 0x31));
            Add("ASL", (Mode.Accumulator, 0x0A), (Mode.ZeroPage, 0x06), (Mode.ZeroPageX, 0x16), (Mode.Absolute, 0x0E), (Mode.AbsoluteX, 0x1E));
            Add("BCC", (Mode.Relative, 0x90));
            Add("BCS", (Mode.Relative, 0xB0));
            Add("BEQ", (Mode.Relative, 0xF0));
            Add("BMI", (Mode.Relative, 0x30));
            Add("BNE", (Mode.Relative, 0xD0));
            Add("BPL", (Mode.Relative, 0x10));
            Add("BVC", (Mode.Relative, 0x50));
            Add("BVS", (Mode.Relative, 0x70));
            Add("BIT", (Mode.ZeroPage, 0x24), (Mode.Absolute, 0x2C));
            Add("CLC", (Mode.Implied, 0x18));
            Add("CLD", (Mode.Implied, 0xD8));
            Add("CLI", (Mode.Implied, 0x58));
            Add("CLV", (Mode.Implied, 0xB8));
            Add("CMP", (Mode.Immediate, 0xC9), (Mode.ZeroPage, 0xC5), (Mode.ZeroPageX, 0xD5), (Mode.Absolute, 0xCD), (Mode.AbsoluteX, 0xDD), (Mode.AbsoluteY, 0xD9), (Mode.IndexedIndirect, 0xC1), (Mode.IndirectIndexed, 0xD1));
            Add("CPX", (Mode.Immediate, 0xE0), (Mode.ZeroPage, 0xE4), (Mode.Absolute, 0xEC));
            Add("CPY", (Mode.Immediate, 0xC0), (Mode.ZeroPage, 0xC4), (Mode.Absolute, 0xCC));
            Add("DEC", (Mode.ZeroPage, 0xC6), (Mode.ZeroPageX, 0xD6), (Mode.Absolute, 0xCE), (Mode.AbsoluteX, 0xDE));
            Add("DEX", (Mode.Implied, 0xCA));
            Add("DEY", (Mode.Implied, 0x88));
            Add("EOR", (Mode.Immediate, 0x49), (Mode.ZeroPage, 0x45), (Mode.ZeroPageX, 0x55), (Mode.Absolute, 0x4D), (Mode.AbsoluteX, 0x5D), (Mode.AbsoluteY, 0x59), (Mode.IndexedIndirect, 0x41), (Mode.IndirectIndexed, 0x51));
            Add("INC", (Mode.ZeroPage, 0xE6), (Mode.ZeroPageX, 0xF6), (Mode.Absolute, 0xEE), (Mode.AbsoluteX, 0xFE));
            Add("INX", (Mode.Implied, 0xE8));
            Add("INY", (Mode.Implied, 0xC8));
            Add("JMP", (Mode.Absolute, 0x4C), (Mode.Indirect, 0x6C));
            Add("JSR", (Mode.Absolute, 0x20));
            Add("LDA", (Mode.Immediate, 0xA9), (Mode.ZeroPage, 0xA5), (Mode.ZeroPageX, 0xB5), (Mode.Absolute, 0xAD), (Mode.AbsoluteX, 0xBD), (Mode.AbsoluteY, 0xB9), (Mode.IndexedIndirect, 0xA1), (Mode.IndirectIndexed, 0xB1));
            Add("LDX", (Mode.Immediate, 0xA2), (Mode.ZeroPage, 0xA6), (Mode.ZeroPageY, 0xB6), (Mode.Absolute, 0xAE), (Mode.AbsoluteY, 0xBE));
            Add("LDY", (Mode.Immediate, 0xA0), (Mode.ZeroPage, 0xA4), (Mode.ZeroPageX, 0xB4), (Mode.Absolute, 0xAC), (Mode.AbsoluteX, 0xBC));
            Add("LSR", (Mode.Accumulator, 0x4A), (Mode.ZeroPage, 0x46), (Mode.ZeroPageX, 0x56), (Mode.Absolute, 0x4E), (Mode.AbsoluteX, 0x5E));
            Add("NOP", (Mode.Implied, 0xEA));
            Add("ORA", (Mode.Immediate, 0x09), (Mode.ZeroPage, 0x05), (Mode.ZeroPageX, 0x15), (Mode.Absolute, 0x0D), (Mode.AbsoluteX, 0x1D), (Mode.AbsoluteY, 0x19), (Mode.IndexedIndirect, 0x01), (Mode.IndirectIndexed, 0x11));
            Add("PHA", (Mode.Implied, 0x48));
            Add("PHP", (Mode.Implied, 0x08));
            Add("PLA", (Mode.Implied, 0x68));
            Add("PLP", (Mode.Implied, 0x28));
            Add("ROL", (Mode.Accumulator, 0x2A), (Mode.ZeroPage, 0x26), (Mode.ZeroPageX, 0x36), (Mode.Absolute, 0x2E), (Mode.AbsoluteX, 0x3E));
            Add("ROR", (Mode.Accumulator, 0x6A), (Mode.ZeroPage, 0x66), (Mode.ZeroPageX, 0x76), (Mode.Absolute, 0x6E), (Mode.AbsoluteX, 0x7E));
            Add("RTI", (Mode.Implied, 0x40));
            Add("RTS", (Mode.Implied, 0x60));
            Add("SBC", (Mode.Immediate, 0xE9), (Mode.ZeroPage, 0xE5), (Mode.ZeroPageX, 0xF5), (Mode.Absolute, 0xED), (Mode.AbsoluteX, 0xFD), (Mode.AbsoluteY, 0xF9), (Mode.IndexedIndirect, 0xE1), (Mode.IndirectIndexed, 0xF1));
            Add("SEC", (Mode.Implied, 0x38));
            Add("SED", (Mode.Implied, 0xF8));
            Add("SEI", (Mode.Implied, 0x78));
            Add("STA", (Mode.ZeroPage, 0x85), (Mode.ZeroPageX, 0x95), (Mode.Absolute, 0x8D), (Mode.AbsoluteX, 0x9D), (Mode.AbsoluteY, 0x99), (Mode.IndexedIndirect, 0x81), (Mode.IndirectIndexed, 0x91));
            Add("STX", (Mode.ZeroPage, 0x86), (Mode.ZeroPageY, 0x96), (Mode.Absolute, 0x8E));
            Add("STY", (Mode.ZeroPage, 0x84), (Mode.ZeroPageX, 0x94), (Mode.Absolute, 0x8C));
            Add("TAX", (Mode.Implied, 0xAA));
            Add("TAY", (Mode.Implied, 0xA8));
            Add("TSX", (Mode.Implied, 0xBA));
            Add("TXA", (Mode.Implied, 0x8A));
            Add("TXS", (Mode.Implied, 0x9A));
            Add("TYA", (Mode.Implied, 0x98));
            return t;
        }

        /// <summary>
        /// One message per faulty line, "line N: message", in source order. Empty after a clean
        /// assembly.
        /// </summary>
        public List<string> Errors = new List<string>();

        Dictionary<string, int> labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lines whose operand held a label not yet defined in the first pass. They keep the
        /// absolute form in the second pass even if the label turns out below $100, so that every
        /// address found in the first pass stays true.
        /// </summary>
        HashSet<int> forwardLines = new HashSet<int>();
        List<AssemblerResult> blocks;
        int pc;
        int[] ram;
        bool finalPass;

        /// <summary>
        /// Assembles the source into ram and returns its blocks in source order. A line that
        /// fails adds its message to Errors; the code is only fit to run when Errors is empty.
        /// </summary>
        public List<AssemblerResult> Assemble(string source, int[] ram)
        {
            var lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            Errors.Clear();
            labels.Clear();
            forwardLines.Clear();

            var firstPassErrors = new Dictionary<int, string>();
            for (finalPass = false; ; finalPass = true)
            {
                blocks = new List<AssemblerResult>();
                pc = DEFAULT_ORG;
                this.ram = finalPass ? ram : null;
                for (int i = 0; i < lines.Length; i++)
                {
                    string error = null;
                    try
                    {
                        AssembleLine(i, lines[i]);
                    }
                    catch (Exception ee)
                    {
                        error = ee.Message;
                    }

                    if (!finalPass)
                    {
                        if (error != null)
                            firstPassErrors[i] = error;
                    }
                    else
                    {
                        // A label defined twice is only known in the first pass.
                        if (error == null && firstPassErrors.ContainsKey(i))
                            error = firstPassErrors[i];
                        if (error != null)
                            Errors.Add("line " + (i + 1) + ": " + error);
                    }
                }

                if (finalPass)
                    break;
            }

            blocks.RemoveAll(b => b.Length == 0);
            return blocks;
        }

        static readonly Regex labelRx = new Regex(@"^([A-Za-z_][A-Za-z0-9_]*):");

        void AssembleLine(int index, string text)
        {
            text = StripComment(text).Trim();

            var m = labelRx.Match(text);
            if (m.Success)
            {
                if (!finalPass)
                {
                    if (labels.ContainsKey(m.Groups[1].Value))
                        throw new Exception("label " + m.Groups[1].Value + " defined twice");
                    labels[m.Groups[1].Value] = pc;
                }
                text = text.Substring(m.Length).Trim();
            }

            if (text == "")
                return;

            if (text.StartsWith("*") && text.Substring(1).TrimStart().StartsWith("="))
            {
                SetOrigin(text.Substring(1).TrimStart().Substring(1));
                return;
            }

            var sp = text.IndexOfAny(new[] { ' ', '\t' });
            var word = (sp < 0 ? text : text.Substring(0, sp)).ToUpper();
            var operand = sp < 0 ? "" : text.Substring(sp).Trim();

            if (word == ".ORG")
            {
                SetOrigin(operand);
                return;
            }

            if (word == ".BYTE")
            {
                foreach (var item in SplitList(operand))
                {
                    if (item.Length >= 2 && item.StartsWith("\"") && item.EndsWith("\""))
                    {
                        foreach (var c in item.Substring(1, item.Length - 2))
                            Emit(c & 255);
                    }
                    else
                    {
                        var v = Evaluate(item, out _);
                        if (v > 255 || v < 0)
                            throw new Exception("value out of range " + item);
                        Emit(v);
                    }
                }
                return;
            }

            if (!opcodes.TryGetValue(word, out var modes))
                throw new Exception("unknown instruction " + word);

            bool forward;
            int value;
            Mode mode = Parse(modes, operand, out value, out forward);
            if (forward && !finalPass)
                forwardLines.Add(index);

            // A value below $100 takes the zero page form where the instruction has one.
            if (mode == Mode.Absolute && !forwardLines.Contains(index) && value < 256 && modes.ContainsKey(Mode.ZeroPage))
                mode = Mode.ZeroPage;
            else if (mode == Mode.AbsoluteX && !forwardLines.Contains(index) && value < 256 && modes.ContainsKey(Mode.ZeroPageX))
                mode = Mode.ZeroPageX;
            else if (mode == Mode.AbsoluteY && !forwardLines.Contains(index) && value < 256 && modes.ContainsKey(Mode.ZeroPageY))
                mode = Mode.ZeroPageY;
            // STX has ",Y" indexing only in its zero page form, so a label defined later takes it too.
            else if (mode == Mode.AbsoluteY && !modes.ContainsKey(Mode.AbsoluteY) && modes.ContainsKey(Mode.ZeroPageY))
                mode = Mode.ZeroPageY;

            if (!modes.ContainsKey(mode))
                throw new Exception(word + " has no " + ModeName(mode) + " mode");

            var length = modeLength[(int)mode];
            if (mode == Mode.Relative)
            {
                // The offset counts from the byte after the 2-byte branch, as Simulate's BRANCH
                // adds it to the opcode address before the length.
                var offset = value - (pc + 2);
                if (finalPass && (offset < -128 || offset > 127))
                    throw new Exception("branch out of range (" + offset + ")");
                value = offset & 255;
            }
            else if (finalPass && length == 2 && (value < 0 || value > 255))
            {
                throw new Exception("value out of range " + operand);
            }
            else if (finalPass && (value < 0 || value > 0xFFFF))
            {
                throw new Exception("address out of range " + operand);
            }

            Emit(modes[mode]);
            if (length >= 2)
                Emit(value & 255);
            if (length == 3)
                Emit((value >> 8) & 255);
        }

        static string ModeName(Mode mode)
        {
            switch (mode)
            {
                case Mode.Implied: return "implied";
                case Mode.Accumulator: return "accumulator";
                case Mode.Immediate: return "immediate";
                case Mode.Indirect: return "indirect";
                case Mode.IndexedIndirect: return "(zp,X)";
                case Mode.IndirectIndexed: return "(zp),Y";
                case Mode.Relative: return "relative";
                case Mode.ZeroPageX: case Mode.AbsoluteX: return ",X";
                case Mode.ZeroPageY: case Mode.AbsoluteY: return ",Y";
                default: return "address";
            }
        }

        /// <summary>
        /// Gives the mode the operand is written in. Plain and indexed addresses come back in
        /// their absolute form, and the caller picks the zero page form.
        /// </summary>
        Mode Parse(Dictionary<Mode, int> modes, string operand, out int value, out bool forward)
        {
            value = 0;
            forward = false;
            var op = operand.Replace(" ", "").Replace("\t", "");
            var up = op.ToUpper();

            if (op == "")
                return modes.ContainsKey(Mode.Accumulator) ? Mode.Accumulator : Mode.Implied;
            if (up == "A" && modes.ContainsKey(Mode.Accumulator))
                return Mode.Accumulator;
            if (op.StartsWith("#"))
            {
                value = Evaluate(op.Substring(1), out forward);
                return Mode.Immediate;
            }
            if (modes.ContainsKey(Mode.Relative))
            {
                value = Evaluate(op, out forward);
                return Mode.Relative;
            }
            if (op.StartsWith("("))
            {
                if (up.EndsWith(",X)"))
                {
                    value = Evaluate(op.Substring(1, op.Length - 4), out forward);
                    return Mode.IndexedIndirect;
                }
                if (up.EndsWith("),Y"))
                {
                    value = Evaluate(op.Substring(1, op.Length - 4), out forward);
                    return Mode.IndirectIndexed;
                }
                if (op.EndsWith(")"))
                {
                    value = Evaluate(op.Substring(1, op.Length - 2), out forward);
                    return Mode.Indirect;
                }
                throw new Exception("bad operand " + operand);
            }
            if (up.EndsWith(",X"))
            {
                value = Evaluate(op.Substring(0, op.Length - 2), out forward);
                return Mode.AbsoluteX;
            }
            if (up.EndsWith(",Y"))
            {
                value = Evaluate(op.Substring(0, op.Length - 2), out forward);
                return Mode.AbsoluteY;
            }
            value = Evaluate(op, out forward);
            return Mode.Absolute;
        }

        void SetOrigin(string operand)
        {
            var v = Evaluate(operand.Trim(), out bool forward);
            if (forward)
                throw new Exception("origin uses a label defined later");
            if (v < 0 || v > 0xFFFF)
                throw new Exception("address out of range " + operand.Trim());
            pc = v;
            blocks.Add(new AssemblerResult { Org = pc });
        }

        void Emit(int b)
        {
            if (pc > 0xFFFF)
                throw new Exception("code runs past $FFFF");
            if (blocks.Count == 0)
                blocks.Add(new AssemblerResult { Org = pc });
            if (ram != null)
                ram[pc] = b & 255;
            blocks[blocks.Count - 1].Length++;
            pc++;
        }

        /// <summary>
        /// Sum and difference of numbers and labels, with an optional leading &lt; (low byte) or
        /// &gt; (high byte). A label not yet defined counts as $FFFF in the first pass and sets
        /// forward; in the second pass it is an error.
        /// </summary>
        int Evaluate(string expr, out bool forward)
        {
            forward = false;
            expr = expr.Trim();
            if (expr == "")
                throw new Exception("missing operand");

            int part = 0;
            if (expr.StartsWith("<"))
            {
                part = 1;
                expr = expr.Substring(1);
            }
            else if (expr.StartsWith(">"))
            {
                part = 2;
                expr = expr.Substring(1);
            }

            int total = 0;
            int sign = 1;
            int start = 0;
            for (int i = 0; i <= expr.Length; i++)
            {
                if (i == expr.Length || ((expr[i] == '+' || expr[i] == '-') && i > start))
                {
                    var term = expr.Substring(start, i - start).Trim();
                    total += sign * Term(term, ref forward);
                    if (i < expr.Length)
                        sign = expr[i] == '-' ? -1 : 1;
                    start = i + 1;
                }
            }

            if (forward)
                total = 0xFFFF;
            if (part == 1)
                return total & 255;
            if (part == 2)
                return (total >> 8) & 255;
            return total;
        }

        int Term(string term, ref bool forward)
        {
            if (term == "")
                throw new Exception("missing operand");

            int v;
            if (term.StartsWith("$"))
            {
                if (int.TryParse(term.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v))
                    return v;
            }
            else if (term.StartsWith("%"))
            {
                try
                {
                    return Convert.ToInt32(term.Substring(1), 2);
                }
                catch
                {
                }
            }
            else if (char.IsDigit(term[0]))
            {
                if (int.TryParse(term, NumberStyles.None, CultureInfo.InvariantCulture, out v))
                    return v;
            }
            else if (Regex.IsMatch(term, "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                if (labels.TryGetValue(term, out v))
                    return v;
                if (finalPass)
                    throw new Exception("unknown label " + term);
                forward = true;
                return 0;
            }

            throw new Exception("bad number " + term);
        }

        /// <summary>
        /// Cuts the line at the first ';' that is not inside quotes.
        /// </summary>
        static string StripComment(string text)
        {
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '"')
                    quoted = !quoted;
                else if (text[i] == ';' && !quoted)
                    return text.Substring(0, i);
            }
            return text;
        }

        /// <summary>
        /// Splits a .byte list at the commas that are not inside quotes.
        /// </summary>
        static List<string> SplitList(string text)
        {
            var items = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == '"')
                    quoted = !quoted;
                else if (i == text.Length || (text[i] == ',' && !quoted))
                {
                    items.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            return items;
        }

        /// <summary>
        /// Writes memory as rows of 16 bytes, "AAAA: xx xx ...". A row is shown when its four
        /// hex digit address matches wild, where '*' stands for any digits and '?' for one; so
        /// "04*" shows $0400-$04FF and "1000" the row at $1000. An empty wild shows every row.
        /// </summary>
        internal static void GetDump(StringBuilder sb, ref int[] ram, string wild)
        {
            if (string.IsNullOrWhiteSpace(wild))
                wild = "*";
            var rx = new Regex("^" + Regex.Escape(wild.Trim().TrimStart('$')).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

            for (int row = 0; row < ram.Length; row += 16)
            {
                var addr = Simulate.Hx4(row);
                if (!rx.IsMatch(addr))
                    continue;

                sb.Append(addr + ":");
                for (int i = row; i < row + 16 && i < ram.Length; i++)
                    sb.Append(" " + Simulate.Hx(ram[i] & 255));
                sb.AppendLine();
            }
        }
    }
}
