namespace GallaRio.BCommon
{
    /// <summary>
    /// Test stand-in for the WPF terminal: Simulate prints its register report (JSR $FFFF)
    /// through BasicTerminal.WriteLn, and here the lines are kept.
    /// </summary>
    class BasicTerminal
    {
        internal static System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();

        internal static void WriteLn(string lastSimulatorMessage)
        {
            Lines.Add(lastSimulatorMessage);
        }
    }
}
