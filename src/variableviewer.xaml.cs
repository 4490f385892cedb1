/*
 * Shows a DataTable in a Telerik grid, with a second tab that previews a script entry as
 * pretty-printed JSON. UpdateVariableView refreshes the grid while keeping column widths.
 * Right-clicking a row offers to delete or rename an entry of recordedReportDrops, after which the
 * grid is rebuilt from that list. The save buttons set public flags before closing, and once
 * SetHideOnClose is called, closing only hides the window.
 */
using MelvaVex.BCommon;
using static MelvaVex.VennSheet;
using System;
using System.Collections.Generic;
using System.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.SyntaxEditor.Core.Text;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Telerik.Windows;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for VariableViewer.xaml
    /// </summary>
    public partial class VariableViewer : Window
    {
        List<Proxy.ARaw> calls;
        public List<RecordedReport> recordedReportDrops;
        bool hideOnClose;
        public bool saved;
        public bool reRun;
        /// <summary>
        /// With auto set, the designed columns are dropped and columns are generated from the
        /// table, each sized to its content.
        /// </summary>
        public VariableViewer(DataTable dt, bool auto=false)
        {
            InitializeComponent();
            UISystem.Style(this);
            this.Title = "Script";
            Login.Scale(this, gmain);
            if (auto)
            {
                grdGrid.Columns.Clear();
                grdGrid.AutoGenerateColumns = true;
                grdGrid.ColumnWidth = new GridViewLength(1, GridViewLengthUnitType.Auto);
            }
            grdGrid.ItemsSource = dt;
            grdGrid.Rebind();
            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);
        }

        /// <summary>
        /// A right-click on a text cell first selects that cell's row, so the menu acts on the row
        /// under the pointer rather than on the earlier selection. The row's first column is cast
        /// to an int index into recordedReportDrops; if the cast fails or the index is out of
        /// range, the empty catch means no menu opens.
        /// </summary>
        private void RecordedReportPreviewMouseRightButtonDown_Click(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement)
            {
                FrameworkElement fe = e.OriginalSource as FrameworkElement; 
                if (fe is TextBlock) 
                {
                    GridViewRow row = fe.ParentOfType<GridViewRow>();
                    if (row != null)
                    {
                        row.IsSelected = true;
                    }
                }
            }
            DataRowView drv = grdGrid.SelectedItem as DataRowView;
            if ( drv != null)
            {
                DataRow dr = drv.Row;
                if (dr != null)
                {
                    try
                    {
                        int i = (int)dr.ItemArray[0];
                        RecordedReport r = recordedReportDrops[i];
                        ContextMenu cm = new ContextMenu();
                        cm.Items.Add(MenuHelper.CreateMenu("Delete " + '"' + r.name + '"', new RoutedEventHandler(DeleteRecorderRow), r));
                        cm.Items.Add(MenuHelper.CreateMenu("Rename " + '"' + r.name + '"', new RoutedEventHandler(RenameRecorderRow), r));
                        Login.Scale(cm);
                        cm.PlacementTarget = sender as UIElement;
                        cm.IsOpen = true;                        
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Removes the report carried in the menu item's Tag and rebuilds the grid from the
        /// remaining list, rather than removing the grid row directly.
        /// </summary>
        private void DeleteRecorderRow(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                RecordedReport r = mi.Tag as RecordedReport;
                if (r != null)
                {
                    recordedReportDrops.Remove(r);
                    grdGrid.ItemsSource = RecordedReport.GetDataTable(recordedReportDrops).DefaultView;
                    grdGrid.Rebind();
                }
            }
        }
        private void RenameRecorderRow(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                RecordedReport r = mi.Tag as RecordedReport;
                if (r != null)
                {

                    SimpleDialog sd = new SimpleDialog("");
                    sd.Title = "Enter Name";
                    sd.Owner = MainWindow.main;
                    sd.ShowDialog();
                    // The dialog's result is read from static fields; a cancel or a blank name
                    // leaves the report unchanged.
                    if (SimpleDialog.cancelled || SimpleDialog.fileName.Trim() == "")
                    {
                        return;
                    }
                    r.name = SimpleDialog.fileName.Trim();

                    grdGrid.ItemsSource = RecordedReport.GetDataTable(recordedReportDrops).DefaultView;
                    grdGrid.Rebind();
                }
            }
        }
        /// <summary>
        /// With hideOnClose set, the close is cancelled and the window is only hidden, so it can be
        /// shown again later; in either case focus returns to the main window.
        /// </summary>
        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (hideOnClose)
            {
                this.Visibility = System.Windows.Visibility.Hidden;
                e.Cancel = true;
            }
            MainWindow.main.Focus();
        }

        internal void SetHideOnClose()
        {
            hideOnClose = true;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // saved, and reRun in the next handler, are public so they can be read after the
            // window has closed.
            saved = true;
            this.Close();
        }

        private void btnSaveAndRun_Click(object sender, RoutedEventArgs e)
        {
            saved = true;
            reRun = true;
            this.Close();
        }

        /// <summary>
        /// Column widths are captured before rebinding and reapplied by position afterwards. If the
        /// new table has more columns than before, indexing past the saved widths throws and the
        /// empty catch ends the restore partway.
        /// </summary>
        internal void UpdateVariableView(DataTable dt)
        {
            try
            {
                List<GridViewLength> gvWidths = new List<GridViewLength>();

                foreach (Telerik.Windows.Controls.GridViewColumn c in this.grdGrid.Columns)
                {
                    gvWidths.Add(c.Width);
                }

                grdGrid.ItemsSource = dt;
                grdGrid.Rebind();

                for (int i = 0; i < this.grdGrid.Columns.Count; i++)
                {
                    this.grdGrid.Columns[i].Width = gvWidths[i];
                }
            }
            catch { };

        }
        /// <summary>
        /// Created on the first preview and registered once, so repeated previews do not add more
        /// taggers.
        /// </summary>
        JsonTagger tagger;
        internal void UpdatePreview(ScriptRunnerControl.ScriptEntry entry)
        {
            try
            {
                if (tagger == null)
                {
                    tagger = new JsonTagger(txtPreview);
                    txtPreview.TaggersRegistry.RegisterTagger(tagger);
                }

                // A null entry clears the preview; otherwise the entry's bson is translated by the
                // current ScriptRunnerControl and then pretty-printed.
                if (entry == null)
                {
                    txtPreview.Document = new TextDocument("");
                } else
                {
                    string s = ScriptRunnerControl.current.TranslateForPreview(entry.bson);
                    txtPreview.Document = new TextDocument(global::BCommon.BTools.PrettyPrint(s));
                }
            } catch { }
        }

        /// <summary>
        /// 0 selects the variable tab and 1 selects the preview tab; any other value changes
        /// nothing.
        /// </summary>
        internal void SetTab(int v)
        {
            switch (v)
            {
                case 0:
                    VariableTab.IsSelected = true;
                    break;
                case 1:
                    PreviewTab.IsSelected = true;
                    break;
            }
        }
    }
}
