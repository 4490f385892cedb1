using MelvaVex.BCommon;
using MelvaVex.CustomControls;

namespace MelvaVex
{
    /// <summary>
    /// A text box report of a flow or dashboard: formatted text, kept in the report's definition
    /// as RTF under "text".
    /// </summary>
    public partial class EmbeddedTextControl : HostedFormControl
    {

        public EmbeddedTextControl(Report report) : base("Text Box", 300, 200)
        {
            InitializeComponent();
            UISystem.Style(this);
            if (report != null)
            {
                description = report.description;
                if (report.def.Contains("text") && report.def["text"].IsBsonBinaryData)
                    textControl.SetText(report.def["text"].AsByteArray);
            }
        }

        protected override IEmbeddedDisplayControl StyledControl => textControl;
    }
}
