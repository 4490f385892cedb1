/*
 * Lists the data table models of the active project. Refresh clears the grid and the error text,
 * sends ListDataTableModels off the UI thread, and then fills a Name and Created table on the UI
 * thread from the "models" array in the response. The constructor loads nothing, so the list
 * appears only once Refresh runs, either from the host or from the refresh button. A double click
 * opens the selected model by name.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The data table models stored in the open project (ListDataTableModels), with the date each
    /// was made. A double click opens the model in its viewer.
    /// </summary>
    public partial class ModelSelectorControl : UserControl
    {
        public ModelSelectorControl()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        /// <summary>
        /// Reloads the list off the UI thread; with no open project the list is emptied.
        /// </summary>
        public void Refresh()
        {
            dtgModels.ItemsSource = null;
            txtError.Text = "";
            // With no active project, the grid stays empty and no call is made.
            if (UISystem.activeproject == null)
                return;
            ARaw call = new ARaw(new BsonDocument { { "method", "ListDataTableModels" }, { "project", UISystem.activeproject } });
            Task.Factory.StartNew(() =>
            {
                try
                {
                    call.Execute();
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A failed call, a missing response, or a "models" value that is not an array
                    // shows the error text and leaves the grid empty.
                    if (!call.Succeeded() || call.response == null || !call.response.Contains("models") || !call.response["models"].IsBsonArray)
                    {
                        txtError.Text = call.ReportErrors("");
                        return;
                    }
                    DataTable dt = new DataTable();
                    dt.Columns.Add("Name");
                    dt.Columns.Add("Created");
                    foreach (BsonValue v in call.response["models"].AsBsonArray)
                    {
                        // Entries that are not documents are skipped; a missing name or date
                        // becomes "".
                        if (v.IsBsonDocument)
                            dt.Rows.Add(v.AsBsonDocument.GetStringOrDefault("name", ""), v.AsBsonDocument.GetAsString("dateCreated") ?? "");
                    }
                    dtgModels.ItemsSource = dt.DefaultView;
                }));
            });
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void dtgModels_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dtgModels.SelectedItem is DataRowView v)
            {
                string name = v.Row["Name"].ToString();
                // The name is used both as the window or tab title and to pick the model to open.
                MainWindow.OpenWindowOrTab(name, new FDataTableModels(name));
            }
        }
    }
}
