/*
 * Shows the active project's details in a grid and lets admins delete fields. Populate asks the
 * API for the details, which arrive as a header list and one flat list of cell strings, and
 * rebuilds a DataTable that both the grid and the Excel export use. Deleting gathers the
 * first-column value of each selected row as a field name, sends the names to the API and, on
 * success, reloads the grid and refreshes the main window. Closing the window hands focus back to
 * the main window.
 */
namespace MelvaVex
{
    using global::BCommon;
    using MelvaVex.Proxy;
    using MaterialDesignThemes.Wpf;
    using Microsoft.Win32;
    using MongoDB.Bson;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text.Json;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using static global::BCommon.BTools;

    /// <summary>
    /// Interaction logic for GetDetails.xaml
    /// </summary>
    public partial class GetDetails : Window
    {
        public List<string> headers;
        /// <summary>
        /// Cell values from the last successful load, row after row, each row taking as many
        /// entries as there are columns.
        /// </summary>
        public List<string> data;
        /// <summary>
        /// Table built by the last successful load; the grid view and the Excel export both read
        /// it.
        /// </summary>
        DataTable dataTable;
        /// <summary>
        /// Set from Login.IsAdmin on every delete request, so it reflects the login at the moment
        /// of the click.
        /// </summary>
        public bool isAdminSystem;

        public GetDetails()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            Populate();

            Closing += FormClosing;
        }

        void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void Populate()
        {
            // The source must be unbound first, since WPF does not allow Items.Clear while
            // ItemsSource is set.
            dtgDetails.ItemsSource = null;
            dtgDetails.Items.Clear();

            Title = "GetDetails : " + UISystem.activeproject;

            API.GetDetails(UISystem.activeproject,  (ABase _call) =>
            {
                AGetDetails res = _call as AGetDetails;
                if (res.Succeeded())
                {
                    headers = res.headers;
                    data = res.data;

                    int columns = res.columns;
                    int rows = res.rows;                                      

                    dataTable = new DataTable();
                    for (int i = 0; i < columns; i++)
                    {
                        dataTable.Columns.Add(headers[i]);
                    }

                    // One buffer serves every row because Rows.Add builds a new DataRow from the
                    // array's values.
                    object[] objects = new object[columns];
                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < columns; j++)
                        {
                            // Cells are stored row-major: with 3 columns, row 1, column 2 is
                            // data[1*3+2], which is data[5].
                            objects[j] = data[i * columns + j];
                        }

                        dataTable.Rows.Add(objects);
                    }

                    dtgDetails.ItemsSource = dataTable.DefaultView;
                }
                else
                {
                    // On failure the window reports the errors and closes itself instead of
                    // showing an empty grid.
                    MessageDialog.Show("", "Error getting project details: " + res.ReportErrors(""));
                    Close();
                }
            });
        }


        /// <summary>
        /// Opens the delete menu when any row is selected and the copy-only menu otherwise, scaled
        /// like the window and placed on the clicked element.
        /// </summary>
        private void dtgDetails_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dtgDetails.SelectedItems.Count != 0)
            {
                ContextMenu menu = this.FindResource("cmDelete") as ContextMenu;
                Login.Scale(menu);
                menu.PlacementTarget = sender as UIElement;
                menu.IsEnabled = true;
                menu.IsOpen = true;
            }
            else
            {
                ContextMenu menu = this.FindResource("cmCopyOnly") as ContextMenu;
                Login.Scale(menu);
                menu.PlacementTarget = sender as UIElement;
                menu.IsEnabled = true;
                menu.IsOpen = true;
            }

        }

        private void miDelete_Click(object sender, RoutedEventArgs e)
        {
            // Permission is checked first, so non-admins get a refusal even with rows selected.
            isAdminSystem = Login.IsAdmin();

            if (isAdminSystem)
            {
                if (dtgDetails.SelectedItems.Count != 0)
                {
                    if (MessageDialog.Show("", "Are you sure?", "Delete") == MessageBoxResult.OK)
                    {
                        int numSelected = dtgDetails.SelectedItems.Count;
                        List<string> fields = new List<string>();

                        for (int i = 0; i <= numSelected - 1; i++)
                        {
                            // Each selected item is a DataRowView over the loaded table, so index
                            // 0 reads its first column.
                            DataRowView selectedItem = (DataRowView)dtgDetails.SelectedItems[i];
                            fields.Add(selectedItem[0].ToString());          // 1st column field name
                        }

                        // Success reloads this grid and refreshes the main window's tree and sets;
                        // failure leaves the grid as it was and shows the errors.
                        API.DeleteFields(UISystem.activeproject, fields, (ABase _call) =>
                        {
                            ADeleteFields res = _call as ADeleteFields;
                            if (res.Succeeded())
                            {
                                Populate();
                                MainWindow.RefreshTreeAndSets();
                            }
                            else
                            {
                                MessageDialog.Show("", "Error deleting field/s: " + res.ReportErrors(""));
                            }
                        });
                    }
                }
                else
                {
                    MessageDialog.Show("", "No item selected for deletion");                               
                }
            }
            else
            {
                MessageDialog.Show("", "You do not have permission to delete items.");
            }
        }

        private void mnuRefresh_Click(object sender, RoutedEventArgs e)
        {
            Populate();
        }

        private void miExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            string savePath = BTools.SaveLocatedFile("Export Excel File To", "Excel_Path", "Excel documents (.xlsx)|*.xlsx", ".xlsx");
            // Only a non-empty path leads to writing the currently loaded table.
            if (savePath != "")
            {
                BTools.ExcelWrite(dataTable, savePath);
            }
        }
    }
}
