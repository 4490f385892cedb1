using System.Data;

namespace MelvaVex
{
    /// <summary>
    /// The main window's Variables window: the variables that the Defines steps of the script in
    /// the editor set, shown in the script's variable viewer.
    /// </summary>
    public class Variables : VariableViewer
    {
        public Variables()
            : base(ScriptRunnerControl.current != null ? ScriptRunnerControl.current.VariablesTable() : new DataTable(), true)
        {
            Title = "Variables";
        }
    }
}
