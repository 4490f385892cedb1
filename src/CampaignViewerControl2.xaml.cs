using BCommon;
using DJServer.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// The campaigns of the open project: its campaign history, as the server keeps it, in a grid.
    /// The request says which of the two views (local or not) asks.
    /// </summary>
    public partial class CampaignViewerControl2 : HostedFormControl
    {
        private bool local;

        public CampaignViewerControl2(bool _local) : base("Campaigns", 300, 300)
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
    }
}
