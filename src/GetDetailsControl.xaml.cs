/*
 * Shows project field details from the API in a grid, optionally limited to the fields of one
 * RTable, and lets admins delete selected fields or export the grid to Excel. Populate rebuilds
 * the DataTable from a flat list of cells and binds it to the grid. It runs on construction, from
 * the refresh menu and after a successful delete. The same dataTable is later written out by the
 * Excel export. Titles go to the owning window if one is set, otherwise to the owning tab.
 */
using JWT.Builder;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex
{
    public partial class GetDetailsControl : System.Windows.Controls.UserControl, IFormControl
    {
        /// <summary>
        /// Only one owner is expected; when both are set, the title methods use the window and
        /// ignore the tab.
        /// </summary>
        System.Windows.Window ownerWindow = null;
        CustomControls.TabItemTool ownerTab = null;
        public List<string> headers;
        public List<string> data;
        DataTable dataTable;
        RTable table;
        public bool isAdminSystem = false;

        public void IFCSetDescription(string d)
        {
        }
        public void IFCRedrawControl()
        {
        }

        public void IFCSetOwner(Window w)
        {
            this.ownerWindow = w;
        }

        public void IFCSetOwner(CustomControls.TabItemTool t)
        {
            this.ownerTab = t;
        }

        public void IFCWindowClosing()
        {
        }

        public void IFCMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// If neither owner has been set, the title is dropped without error.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            if (this.ownerWindow != null)
                this.ownerWindow.Title = t;
            else if (this.ownerTab != null)
                this.ownerTab.SetLabel(t);
        }

        public string IFCGetDescription()
        {
            return "no description";
        }

        /// <summary>
        /// Returns an empty string when the control has no owner yet.
        /// </summary>
        public string IFCGetTitle()
        {
            if (this.ownerWindow != null)
                return this.ownerWindow.Title;
            if (this.ownerTab != null)
                return this.ownerTab.GetLabel();
            return "";
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        PropPanelBase ppb = new PropPanelBase();
        public GetDetailsControl()
        {
            InitializeComponent();
            UISystem.Style(this);

            this.ppb.Create(this.GetType().Name);

            this.Populate();
        }
        /// <summary>
        /// Passing a table limits the grid to fields whose name begins with that table's name and a
        /// dot.
        /// </summary>
        public GetDetailsControl(RTable _table)
        {
            InitializeComponent();
            UISystem.Style(this);

            this.ppb.Create(this.GetType().Name);

            // This must be set before Populate runs, because the row filter reads it.
            this.table = _table;
            this.Populate();
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        void Populate()
        {
            // The grid is emptied before the request so the previous rows are not left on screen.
            dtgDetails.ItemsSource = null;
            dtgDetails.Items.Clear();

            Proxy.API.GetDetails(UISystem.activeproject, (Proxy.ABase _call) =>
            {
                var call = (Proxy.AGetDetails)_call;
                if (call.Succeeded() == true)
                {
                    headers = call.headers;
                    data = call.data;
                    // data is row-major: the cell at (row, col) is data[row * cols + col], so with
                    // cols = 3, row 2, column 1 is data[7].
                    int cols = call.columns;
                    int rows = call.rows;

                    dataTable = new System.Data.DataTable();
                    // This loop runs over columns despite the variable name, so headers must hold
                    // at least cols entries.
                    for (int r = 0; r < cols; r++)
                    {
                        string h = headers[r];
                        // These four columns are typed int so they sort as numbers; their values
                        // must convert to int when rows are added.
                        if (h == "discrete" || h == "nulls" || h == "enhanced" || h == "width")
                            dataTable.Columns.Add(headers[r], typeof(int));
                        else
                            dataTable.Columns.Add(headers[r]);
                    }
                    // An empty target means no filtering, so every row is kept.
                    string target = "";
                    if (table != null)
                        target = table.name + ".";
                    // One buffer is reused for every row; Rows.Add copies the values into the new
                    // row.
                    object[] items = new object[cols];
                    for (int row = 0; row < rows; row++)
                    {
                        // Column 0 holds the field name. For a table named Sales, "Sales.Amount"
                        // is kept, but "SalesTotal.Amount" is not, because it lacks "Sales.".
                        if (target == "" || data[row * cols].StartsWith(target))
                        {
                            for (int col = 0; col < cols; col++)
                                items[col] = data[row * cols + col];
                            dataTable.Rows.Add(items);
                        }
                    }
                    // The grid shows the DataTable's default view, so grid sorting does not
                    // reorder dataTable itself.
                    dtgDetails.ItemsSource = dataTable.DefaultView;
                    dtgDetails.SelectedItems.Clear();
                }
                else
                    MessageDialog.Show("", "Error getting project details. " + call.ReportErrors());
            });
        }

        /// <summary>
        /// With rows selected, the menu that offers delete is opened; with none selected, only the
        /// copy menu is opened.
        /// </summary>
        private void dtgDetails_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dtgDetails.SelectedItems.Count > 0)
            {
                // Enable context menu
                System.Windows.Controls.ContextMenu cm = FindResource("cmDelete") as System.Windows.Controls.ContextMenu;
                Login.Scale(cm);
                cm.PlacementTarget = sender as System.Windows.UIElement;
                cm.IsEnabled = true;
                cm.IsOpen = true;
            }
            else
            {
                // Enable context menu
                System.Windows.Controls.ContextMenu cm = FindResource("cmCopyOnly") as System.Windows.Controls.ContextMenu;
                Login.Scale(cm);
                cm.PlacementTarget = sender as System.Windows.UIElement;
                cm.IsEnabled = true;
                cm.IsOpen = true;
            }
        }

        private void miDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Admin rights are re-read on every click rather than cached from construction.
            this.isAdminSystem = Login.IsAdmin();
            if (this.isAdminSystem == true)
            {
                if (dtgDetails.SelectedItems.Count > 0)
                {
                    if (MessageDialog.Show("", "Are you sure?", "Delete") == MessageBoxResult.OK)
                    {
                        int count = dtgDetails.SelectedItems.Count;
                        List<string> list = new List<string>();
                        // Each selected row contributes its first cell, the field name, to the
                        // delete request.
                        for (int i = 0; i <= count - 1; i++)
                        {
                            DataRowView drv = (DataRowView)dtgDetails.SelectedItems[i];
                            list.Add(drv[0].ToString());

                        }

                        // On success, the grid is reloaded and the main tree refreshed. On
                        // failure, the grid keeps its current rows and the errors are shown.
                        Proxy.API.DeleteFields(UISystem.activeproject, list, (Proxy.ABase _call) =>
                        {
                            var call = (Proxy.ADeleteFields)_call;
                            if (call.Succeeded() == true)
                            {
                                this.Populate();
                                MainWindow.RefreshTreeAndSets();
                            }
                            else
                                MessageDialog.Show("", "Error deleting field/s. " + call.ReportErrors());
                        });
                    }
                }
                else
                    MessageDialog.Show("", "No item selected for deletion");
            }
            else
                MessageDialog.Show("", "You do not have permission to delete items.");
        }

        private void mnuRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Populate();
        }

        private void miExportToExcel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // An empty filename means the save dialog was cancelled.
            string filename = global::BCommon.BTools.SaveLocatedFile("Export Excel File To", "Excel_Path", "Excel documents (.xlsx)|*.xlsx", ".xlsx");
            if (filename == "")
                return;

            // Writes the full DataTable, including every loaded row, not only the grid's selected
            // rows.
            global::BCommon.BTools.ExcelWrite(dataTable, filename);
        }


        /// <summary>
        /// The control gives no help text and asks for no minimum size.
        /// </summary>
        bool IFormControl.AnswersWhatsThis()
        {
            return false;
        }
        string IFormControl.WhatsThis()
        {
            return "";
        }
        int IFormControl.GetMinWidth()
        {
            return 0;
        }
        int IFormControl.GetMinHeight()
        {
            return 0;
        }
        void IFormControl.PaletteUpdating()
        {
        }
        PropPanelBase IFormControl.GetPropertyPanel()
        {
            // Returns the panel created in the constructor from this type's name.
            return ppb;
        }

        /// <summary>
        /// Clears the grid's selection so the next right-click opens the copy-only menu.
        /// </summary>
        private void ClearSelection(object sender, RoutedEventArgs e)
        {
            this.dtgDetails.SelectedItems.Clear();
        }

        private void dtgDetails_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {

        }
    }
}
