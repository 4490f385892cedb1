using Telerik.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// The JSON colouring of a script editor, registered with the editor it colours.
    /// </summary>
    public class JsonTagger
    {
        private RadSyntaxEditor editor;

        public JsonTagger(RadSyntaxEditor _editor)
        {
            editor = _editor;
        }
    }
}
