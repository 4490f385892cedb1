/*
 * A text box that also carries a name and a TargetSet, and displays as its name.
 */
using System.Windows.Controls;

namespace MelvaVex
{
    public class WaterfallSet : TextBox
    {
        public string name { get; set; }
        public TargetSet detail { get; set; }

        public override string ToString()
        {
            return name;
        }
    }
}
