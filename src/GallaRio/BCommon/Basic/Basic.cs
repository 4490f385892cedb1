using System.Collections.Generic;
using System.Windows.Input;

namespace GallaRio.BCommon.Basic
{
    /// <summary>
    /// The program behind a terminal: its run state, the keys typed while it waits for input,
    /// and the 6502 program it runs on the terminal's canvas.
    /// </summary>
    public class Basic
    {
        /// <summary>
        /// While set, the terminal sends keys here instead of to its command line.
        /// </summary>
        internal static bool basicProgramRunning;
        /// <summary>
        /// Set while the program waits for a line of input; Enter clears it.
        /// </summary>
        internal static bool waitingForInput;
        internal static List<Key> keyBuffer = new List<Key>();
        internal static List<string> StrkeyBuffer = new List<string>();

        BasicTerminal terminal;

        internal Basic(BasicTerminal _terminal)
        {
            terminal = _terminal;
        }

        /// <summary>
        /// Assembles and runs the 6502 source on the terminal's canvas, on a thread of its own.
        /// </summary>
        internal void RunAssembly(string doc)
        {
            terminal.RunAssembly(doc);
        }

        /// <summary>
        /// Stops the running program; its thread ends at its next step.
        /// </summary>
        internal void Close()
        {
            basicProgramRunning = false;
            GameCanvas.simulatorCancelled = true;
        }
    }
}
