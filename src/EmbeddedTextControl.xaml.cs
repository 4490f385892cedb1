using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// A text box report of a flow or dashboard: formatted text, kept in the report's definition
    /// as RTF under "text".
    /// </summary>
    public partial class EmbeddedTextControl : UserControl, IFormControl
    {
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private string title = "Text Box";
        private string description = "";

        public EmbeddedTextControl(Report report)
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

        internal void AdoptStyle(DashBoardExControl.FormStyling style, int indexInParent)
        {
            DashBoardExControl.FormStyling s = style;
            (textControl as IEmbeddedDisplayControl).AdoptStyle(ref s);
            (textControl as IEmbeddedDisplayControl).IndexInParent = indexInParent;
        }

        #region IFormControl

        public void PaletteUpdating()
        {
            UISystem.Style(this);
        }

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {
        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        public void IFCRedrawControl()
        {
        }

        public void IFCSetTitle(string t)
        {
            title = t;
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return title;
        }

        public string IFCGetDescription()
        {
            return description;
        }

        public void IFCSetDescription(string d)
        {
            description = d;
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        public bool AnswersWhatsThis()
        {
            return false;
        }

        public string WhatsThis()
        {
            return "";
        }

        public int GetMinWidth()
        {
            return 300;
        }

        public int GetMinHeight()
        {
            return 200;
        }

        public PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        #endregion
    }
}
