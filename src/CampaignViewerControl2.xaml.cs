using BCommon;
using DJServer.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// The campaigns of the open project: its campaign history, as the server keeps it, in a grid.
    /// The request says which of the two views (local or not) asks.
    /// </summary>
    public partial class CampaignViewerControl2 : UserControl, IFormControl
    {
        private bool local;
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private string title = "Campaigns";
        private string description = "";

        public CampaignViewerControl2(bool _local)
        {
            InitializeComponent();
            UISystem.Style(this);
            local = _local;
            Loaded += (s, e) => Refresh();
        }

        /// <summary>
        /// In a floating window of its own the viewer is a narrow column beside the main window.
        /// </summary>
        public void Floating()
        {
            if (ownerWindow != null)
            {
                ownerWindow.Width = 400;
                ownerWindow.Height = 600;
            }
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void Refresh()
        {
            BsonDocument request = new BsonDocument
            {
                { "method", "GetCampaignHistory" },
                { "project", UISystem.activeproject ?? "" },
                { "local", local }
            };
            btnRefresh.IsEnabled = false;
            new ARaw(request).ExecuteOnThread((_call) =>
            {
                ARaw call = (ARaw)_call;
                btnRefresh.IsEnabled = true;
                BsonDocument m = call.Succeeded() ? call.response.GetDocumentOrNull("model") : null;
                if (m != null)
                    resultControl.SetModel(new DataTableModel(m, false));
                else
                    resultControl.SetModel(DataTableModel.FromErrorString(call.Succeeded() ? "No campaigns" : call.ReportErrors("")));
            });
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
            return 300;
        }

        public PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        #endregion
    }
}
