using MongoDB.Bson;
using System.Data;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Shows a table of rows in a grid, in a window of its own. A script run's pad also keeps
    /// the run's steps and variables, which its right-click menu copies.
    /// </summary>
    public partial class Gridpad : Window
    {
        public BsonArray scriptDetail;
        public BsonDocument scriptVariables;
        public BsonDocument scriptPassedVariables;

        public Gridpad(DataTable table)
        {
            InitializeComponent();
            UISystem.Style(this);
            if (table != null)
            {
                Title = table.TableName != "" ? table.TableName : Title;
                grdGrid.ItemsSource = table.DefaultView;
            }
        }
    }
}
