using BCommon;
using System;
using System.Collections.Generic;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Collects the fields dropped on it and builds a dashboard of their crosstabs, strongest
    /// association first (HelperFunctions.CreateAssociationDashboard).
    /// </summary>
    public partial class AssociationAnalysys : Window
    {
        /// <summary>
        /// One field of the association dashboard.
        /// </summary>
        public class GridEntry
        {
            public String Field { get; set; } = "";
        }

        List<GridEntry> entries = new List<GridEntry>();

        public AssociationAnalysys()
        {
            InitializeComponent();

            UISystem.Style(this);
            Login.Scale(this, this.gmain);
            this.grdFields.ItemsSource = entries;
        }

        /// <summary>
        /// Only fields dragged through GlobalDrag are taken; any other drop is ignored.
        /// </summary>
        private void grdFields_Drop(object sender, DragEventArgs e)
        {
            if (GlobalDrag.IsField())
            {
                GlobalDrag.DraggedField df = GlobalDrag.AsField();
                if (df != null && df.FieldObject != null)
                {
                    entries.Add(new GridEntry { Field = df.FieldObject.GetExtendedName() });
                    this.grdFields.Items.Refresh();
                }
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            BTools.WaitForRendered5();
            try
            {
                Report r = GallaRio.BCommon.HelperFunctions.CreateAssociationDashboard(entries, this.bCyclePalette.IsChecked.Value, this.bCompact.IsChecked.Value);
                if (r != null)
                    MainWindow.OpenWindowOrTab("Association Dashboard", new DashBoardExControl(r), false, null, false);
            }
            finally
            {
                this.IsEnabled = true;
            }
        }
    }
}
