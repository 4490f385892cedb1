using System.Windows.Controls;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The surface that multi-stats render into: one tile per stats entry in the tile view, drawn
    /// with the dashboard's styling when it has one (null draws in the default colours).
    /// </summary>
    public partial class DataGridMStatsPanel : UserControl
    {
        public DashBoardExControl.FormStyling styling = null;

        public DataGridMStatsPanel()
        {
            InitializeComponent();
            UISystem.Style(this);
        }
    }
}
