/*
 * A window that lists every project's scripts through AScriptLS(true), loads them into a DataTable
 * and shows them through a DataView filtered by the project text. The call runs on a background
 * task, and its results return to the UI thread through Dispatcher.BeginInvoke, because the table
 * and controls belong to that thread. An exception from Execute is swallowed, and the failure then
 * shows through ReportErrors in txtError.
 */
using MelvaVex.Proxy;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Picks a stored script: the scripts of all projects are listed, narrowed to the project
    /// typed (the one given at start); the picked script's description shows below the list.
    /// selectedProject and selectedScript hold the pick, both "" when the user cancels.
    /// </summary>
    public partial class PullScript : Window
    {
        public string selectedProject = "";
        public string selectedScript = "";
        private DataTable scripts = new DataTable();

        public PullScript(string project)
        {
            InitializeComponent();
            UISystem.Style(this);
            scripts.Columns.Add("Project");
            scripts.Columns.Add("Name");
            scripts.Columns.Add("Description");
            scripts.Columns.Add("Created");
            txtProject.Text = project ?? "";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                AScriptLS call = new AScriptLS(true);
                try
                {
                    call.Execute();
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!call.Succeeded())
                    {
                        txtError.Text = call.ReportErrors("");
                        return;
                    }
                    // The four lists are parallel, so index i builds one row.
                    for (int i = 0; i < call.name.Count; i++)
                        scripts.Rows.Add(call.projectName[i], call.name[i], call.description[i], call.dateCreated[i]);
                    ShowScripts();
                }));
            });
        }

        private void ShowScripts()
        {
            DataView view = new DataView(scripts);
            // Single quotes are doubled for the RowFilter expression: a project typed as a'b gives
            // Project = 'a''b'.
            string project = txtProject.Text.Trim().Replace("'", "''");
            // Empty text leaves the filter off, so all rows show.
            if (project != "")
                view.RowFilter = "Project = '" + project + "'";
            dtgScripts.ItemsSource = view;
        }

        private void txtProject_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The TextChanged event can fire while the window is still being built, before the
            // grid field is assigned.
            if (dtgScripts != null)
                ShowScripts();
        }

        private void dtgScripts_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DataRowView row = dtgScripts.SelectedItem as DataRowView;
            txtDescription.Text = row != null ? row["Description"].ToString() : "";
        }

        private void btnPull_Click(object sender, RoutedEventArgs e)
        {
            DataRowView row = dtgScripts.SelectedItem as DataRowView;
            // Pulling with nothing selected does nothing and keeps the window open.
            if (row == null)
                return;
            selectedProject = row["Project"].ToString();
            selectedScript = row["Name"].ToString();
            Close();
        }

        private void dtgScripts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click acts like Pull, so with no row selected it does nothing.
            btnPull_Click(sender, e);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            selectedProject = "";
            selectedScript = "";
            Close();
        }
    }
}
