using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Exports a data set as a campaign, with the fields of the chosen template.
    /// </summary>
    public partial class ExportCampaignFileDialog : Window
    {
        public ExportCampaignFileDialog(TargetSet dataSet)
        {
            InitializeComponent();
            UISystem.Style(this);
        }
    }
}
