using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Shows the message while a project task runs, and closes when it has finished; a failure
    /// stays shown until the user closes the dialog.
    /// </summary>
    public partial class GeneralProjectDialog : Window
    {
        private Window requester;

        public GeneralProjectDialog(string message)
        {
            InitializeComponent();
            UISystem.Style(this);
            txtMessage.Text = message;
        }

        /// <summary>
        /// Writes the local file into the project's server folder destinationPath under its own
        /// name. The requesting window, hidden meanwhile, is shown again once the upload is done.
        /// </summary>
        public void SubmitUpload(string project, string file, string destinationPath, Window _requester)
        {
            requester = _requester;
            txtMessage.Text = txtMessage.Text + "\n" + Path.GetFileName(file);
            Task.Factory.StartNew(() =>
            {
                string error;
                try
                {
                    ARaw call = new ARaw(new BsonDocument
                    {
                        { "method", "WriteBytes" },
                        { "project", project },
                        { "path", destinationPath + Path.GetFileName(file) },
                        { "bytes", new BsonBinaryData(File.ReadAllBytes(file)) }
                    });
                    call.Execute();
                    error = call.Succeeded() ? "" : call.ReportErrors("");
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                Dispatcher.BeginInvoke(new Action(() => Done(error)));
            });
        }

        private void Done(string error)
        {
            if (requester != null)
                requester.Visibility = Visibility.Visible;
            if (string.IsNullOrEmpty(error))
            {
                Close();
                return;
            }
            progress.Visibility = Visibility.Collapsed;
            txtMessage.Text = error;
            btnClose.Visibility = Visibility.Visible;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
