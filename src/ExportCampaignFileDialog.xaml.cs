using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Exports a data set as a campaign: the records of the set, with the fields of the chosen
    /// template, go to the named export file on the server under the campaign's name (an Export
    /// request that carries "campaign").
    /// </summary>
    public partial class ExportCampaignFileDialog : Window
    {
        public ExportCampaignFileDialog(TargetSet dataSet)
        {
            InitializeComponent();
            UISystem.Style(this);
            if (dataSet != null)
                dataSetBox.SetDataSet(dataSet, true);
            if (UISystem.activeproject != null)
            {
                API.GetTemplates(UISystem.activeproject, (_call) =>
                {
                    AGetTemplates call = (AGetTemplates)_call;
                    if (call.Succeeded())
                    {
                        foreach (string name in call.names)
                            cbTemplate.Items.Add(name);
                    }
                });
            }
            Loaded += (s, e) => txtCampaign.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string campaign = txtCampaign.Text.Trim();
            string file = txtFile.Text.Trim();
            if (campaign == "" || file == "" || dataSetBox.IsEmpty() || UISystem.activeproject == null)
            {
                MessageDialog.Show("Create Campaign", "A campaign name, a data set and a file name are needed");
                return;
            }
            BsonDocument request = new BsonDocument
            {
                { "method", "Export" },
                { "project", UISystem.activeproject },
                { "campaign", campaign },
                { "dataSet", dataSetBox.GetDocumentOrNull() },
                { "exportFilename", file }
            };
            if (cbTemplate.IsEnabled && cbTemplate.SelectedItem != null)
                request["template"] = cbTemplate.SelectedItem.ToString();

            int id = Job.SubmitTask("Campaign Export", campaign);
            new ARaw(request).ExecuteOnThread((_call) =>
            {
                ARaw call = (ARaw)_call;
                Job.CloseTask(id, call.Succeeded(), call.Succeeded() ? null : call.errors);
                if (call.Succeeded())
                    UIStructure.ClearTargetSetCampaignInfo();
            });
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
