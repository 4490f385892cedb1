using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.IO;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// A table made from a delimited text file on the server (a CreateTableFromFile step): the
    /// file, the table, the delimiter and the date format. Editing a script step, the edited step
    /// is left in statement (null when cancelled); adding a table, the step is run at once.
    /// </summary>
    public partial class DelimitedFile : Window
    {
        public ScriptRunnerControl.ScriptEntry scriptEntry;
        public BsonDocument statement = null;
        public bool addingTable = false;
        private bool run = false;

        public DelimitedFile(ScriptRunnerControl.ScriptEntry entry)
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            scriptEntry = entry;
            foreach (string df in SystemMetadata.ImportDateFormats)
                cboDateFormat.Items.Add(df);
            txtProject.Text = UISystem.activeproject ?? "";
            if (entry != null && entry.bson != null)
            {
                BsonDocument doc = entry.bson;
                txtProject.Text = doc.GetStringOrDefault("project", txtProject.Text);
                txtFile.Text = doc.GetString("filename");
                txtTable.Text = doc.GetString("table");
                if (doc.Contains("delimiter"))
                    cboDelimiter.Text = doc.GetString("delimiter");
                cboDateFormat.Text = doc.GetString("dateFormat");
            }
        }

        public void SetButtonAsRun()
        {
            run = true;
            btnOK.Content = "Run";
        }

        public void SetProject(string project, bool canChange)
        {
            txtProject.Text = project ?? "";
            txtProject.IsEnabled = canChange;
        }

        public void EnableUploadButton()
        {
            btnUpload.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies a local file to the project on the server; the step then reads that file.
        /// </summary>
        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!BTools.LoadFile(out string file, "Text Files (*.txt;*.csv;*.tsv)|*.txt;*.csv;*.tsv|All files|*.*", ""))
                return;
            Job.SubmitUpload(txtProject.Text.Trim(), file, "");
            txtFile.Text = Path.GetFileName(file);
            if (txtTable.Text.Trim() == "")
                txtTable.Text = Path.GetFileNameWithoutExtension(file);
        }

        private BsonDocument BuildStatement()
        {
            BsonDocument doc = scriptEntry != null && scriptEntry.bson != null
                ? scriptEntry.bson.DeepClone().AsBsonDocument
                : new BsonDocument { { "method", "CreateTableFromFile" } };
            doc["project"] = txtProject.Text.Trim();
            doc["filename"] = txtFile.Text.Trim();
            doc["table"] = txtTable.Text.Trim();
            doc["delimiter"] = cboDelimiter.Text;
            if (cboDateFormat.Text.Trim() != "")
                doc["dateFormat"] = cboDateFormat.Text.Trim();
            else
                doc.Remove("dateFormat");
            return doc;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (txtFile.Text.Trim() == "" || txtTable.Text.Trim() == "")
            {
                MessageDialog.Show(Title, "A file and a table name are needed");
                return;
            }
            statement = BuildStatement();
            if (!run && !addingTable)
            {
                Close();
                return;
            }
            // The table is made now; the dialog closes once that is done, so the caller sees it.
            IsEnabled = false;
            int id = Job.SubmitTask("Create Table", txtTable.Text.Trim());
            new ARaw(statement).ExecuteOnThread((_call) =>
            {
                IsEnabled = true;
                Job.CloseTask(id, _call.Succeeded(), _call.Succeeded() ? null : _call.errors);
                if (_call.Succeeded())
                {
                    MainWindow.RefreshTreeAndSets();
                    Close();
                }
            });
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            statement = null;
            Close();
        }
    }
}
