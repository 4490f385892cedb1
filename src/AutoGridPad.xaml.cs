/*
 * Shows a DataTable in a Telerik grid and reports how it was closed through the public saved and
 * reRun flags, which the caller reads after Close. When the grid lists recorded reports, a
 * right-click on a row offers Delete and Rename for the matching entry of recordedReportDrops, and
 * each change rebuilds the grid from that list. After SetHideOnClose the window only hides when
 * closed, so the same instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MongoDB.Bson; //BsonDocument
using MelvaVex.BCommon;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using MelvaVex;
using Newtonsoft.Json.Linq;
using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AutoGridPad.xaml
    /// </summary>
    public partial class AutoGridPad : Window
    {
        private List<ARaw> calls;
        /// <summary>
        /// Backing list for recorded-report rows; the first column of a grid row is read as an
        /// index into this list.
        /// </summary>
        public List<ZensaNix.RecordedReport> recordedReportDrops;
        /// <summary>
        /// When true, FormClosing cancels the close and hides the window instead.
        /// </summary>
        private bool hideOnClose=false;
        /// <summary>
        /// Both flags are only set by the Save buttons and are left for the caller to read after
        /// the window closes.
        /// </summary>
        public bool saved = false;
        public bool reRun=false;

        /// <summary>
        /// A click on a cell's TextBlock selects that row first, so the menu refers to the clicked
        /// row. If the first column is not an int, or its index is outside recordedReportDrops, the
        /// exception is ignored and no menu opens. Each menu item carries the report in its Tag for
        /// the handlers below.
        /// </summary>
        private void RecordedReportPreviewMouseRightButtonDown_Click(object sender, MouseButtonEventArgs e) {
            // select the row get the id
            FrameworkElement fe = e.OriginalSource as FrameworkElement;
               
            if (fe is TextBlock) {
                GridViewRow row = ((TextBlock)fe).ParentOfType<GridViewRow>();
                if (row != null) 
                    row.IsSelected = true;
                    
            }
               
            DataRowView item = this.grdGrid.SelectedItem as DataRowView;
                
            if (item != null) {
                DataRow row = item.Row;
                if (row != null) {
                    try {
                        int id = (int)row.ItemArray[0];
                        ZensaNix.RecordedReport report = recordedReportDrops[id];

                        ContextMenu cm = new ContextMenu();
                        cm.Items.Add(MenuHelper.CreateMenu("Delete \"" + report.name + "\"", DeleteRecorderRow, report));
                        cm.Items.Add(MenuHelper.CreateMenu("Rename \"" + report.name + "\"", RenameRecorderRow, report));
                        Login.Scale(cm);
                        cm.PlacementTarget = sender as UIElement;
                        cm.IsOpen = true;
                            
                    } catch {

                            
                    }
                }
            }


        }
        /// <summary>
        /// Removes the report from the list and rebuilds the grid source from what remains, so the
        /// grid rows and the list stay in the same order.
        /// </summary>
        private void DeleteRecorderRow(object sender, RoutedEventArgs e) {
            MenuItem mi = sender as MenuItem;
            if (mi != null) {
                ZensaNix.RecordedReport Report = mi.Tag as ZensaNix.RecordedReport;
                if (Report != null) {
                    recordedReportDrops.Remove(Report);
                    this.grdGrid.ItemsSource = ZensaNix.RecordedReport.GetDataTable(recordedReportDrops).DefaultView;
                    grdGrid.Rebind();
                }
                    
            }
        }
        /// <summary>
        /// Reads the static SimpleDialog.cancelled and fileName once the modal dialog returns. A
        /// cancel or an all-blank name leaves the report unchanged, and a kept name is trimmed.
        /// </summary>
        private void RenameRecorderRow(object sender, RoutedEventArgs e) {
            MenuItem mi = sender as MenuItem;
            if (mi != null) {
                ZensaNix.RecordedReport Report = mi.Tag as ZensaNix.RecordedReport;
                if (Report != null) {
                    SimpleDialog sd = new SimpleDialog("");
                    sd.Title = "Enter Name";
                    sd.Owner = MainWindow.main;
                    sd.ShowDialog();
                    if (SimpleDialog.cancelled || SimpleDialog.fileName.Trim()=="")
                        return;

                    Report.name = SimpleDialog.fileName.Trim();
                    this.grdGrid.ItemsSource = ZensaNix.RecordedReport.GetDataTable(recordedReportDrops).DefaultView;
                    grdGrid.Rebind();
                }

            }
        }

        /// <summary>
        /// The main window gets focus back whether the window closes or only hides.
        /// </summary>
        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (hideOnClose) {
                this.Visibility = Visibility.Hidden;
                e.Cancel = true;
            }
            MainWindow.main.Focus();  
        }
        internal void SetHideOnClose() {
            this.hideOnClose = true;
        }

        /// <summary>
        /// The DataTable is bound directly and the closing handler is attached last, after scaling
        /// and styling.
        /// </summary>
        public AutoGridPad(DataTable dt, string tit) {
            InitializeComponent();
            UISystem.Style(this);
            this.Title = tit;
            Login.Scale(this,this.gmain);
            grdGrid.ItemsSource = dt;
            grdGrid.Rebind();
            
            Closing += FormClosing;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e) {
            this.saved = true;
            this.Close();
        }
        /// <summary>
        /// Sets both flags, so the caller both saves and runs again.
        /// </summary>
        private void btnSaveAndRun_Click(object sender, RoutedEventArgs e) {
            this.saved = true; this.reRun = true;
            this.Close();
        }
    }
}
