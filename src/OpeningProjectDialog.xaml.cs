using MelvaVex.Proxy;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Opens a project while the user waits: the server opens it, its structure is read, and the
    /// main window is refreshed for it. error is "" when the project opened, and otherwise holds
    /// the server's error, which stays shown until the user closes the dialog.
    /// </summary>
    public partial class OpeningProjectDialog : Window
    {
        private string project;
        private bool ignoreDependencies;
        public string error = null;

        public OpeningProjectDialog(string _project, bool _ignoreDependencies)
        {
            InitializeComponent();
            UISystem.Style(this);
            project = _project;
            ignoreDependencies = _ignoreDependencies;
            txtMessage.Text = "Opening " + project + " ...";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= Window_Loaded;
            Task.Factory.StartNew(() =>
            {
                string result;
                try
                {
                    AOpenProject call = new AOpenProject(project);
                    call.Execute();
                    if (call.Succeeded())
                    {
                        // Runs here, off the UI thread, as RefreshStructure allows.
                        UIStructure.RefreshStructure();
                        result = "";
                    }
                    else
                    {
                        result = call.ReportErrors("");
                        if (result == "")
                            result = "The project could not be opened";
                    }
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }

                Dispatcher.BeginInvoke(new Action(() => Opened(result)));
            });
        }

        private void Opened(string result)
        {
            error = result;
            if (error == "")
            {
                MainWindow.SystemSameProject(project, false, ignoreDependencies);
                MainWindow.main?.SetupFromProject();
                UserProfile.activeCredentials.SetProject(project);
                Close();
                return;
            }
            progress.Visibility = Visibility.Collapsed;
            txtMessage.Text = project + ": " + error;
            btnClose.Visibility = Visibility.Visible;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shows the main window's project error sign when the project's dependency report is set,
        /// unless dependency changes are to be ignored.
        /// </summary>
        public static void ReportOnDependencyChanges(bool ignoreDependencies)
        {
            if (!ignoreDependencies && UISystem.report != null && MainWindow.main != null)
                MainWindow.main.SetupProjectError();
        }
    }
}
