using BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Runs a script: a list of request documents (the steps) in JSON, sent to the server in one
    /// ExecuteScript call for the open project. A single document is run as a one-step script. The
    /// reply, or the errors, show under the script.
    /// </summary>
    public partial class RunnerControl : HostedFormControl
    {

        /// <summary>
        /// The steps to show, or null for an empty runner.
        /// </summary>
        public RunnerControl(BsonArray steps) : base("Runner")
        {
            InitializeComponent();
            UISystem.Style(this);
            if (steps != null)
            {
                txtScript.Text = steps.ToJson(new MongoDB.Bson.IO.JsonWriterSettings { Indent = true });
            }
        }

        /// <summary>
        /// Shows the script text, and runs it at once when run is set.
        /// </summary>
        public void SetTextAndRun(string text, bool run)
        {
            txtScript.Text = text ?? "";
            if (run)
            {
                Run();
            }
        }

        /// <summary>
        /// The text as steps: a JSON array of documents, or one document. Null when it is neither.
        /// </summary>
        private BsonArray GetSteps()
        {
            string text = txtScript.Text.Trim();
            BsonArray steps = BMongoTools.SerializeArray(text);
            if (steps == null)
            {
                BsonDocument step = BMongoTools.Serialize(text);
                if (step != null)
                {
                    steps = new BsonArray { step };
                }
            }
            return steps;
        }

        private void Run()
        {
            BsonArray steps = GetSteps();
            if (steps == null || steps.Count == 0)
            {
                lblStatus.Content = "The script is not a JSON document or array of documents";
                return;
            }

            ARaw call = new ARaw(new BsonDocument
            {
                { "method", "ExecuteScript" },
                { "targetProject", UISystem.activeproject ?? "" },
                { "scriptId", Guid.NewGuid().ToString() },
                { "script", steps }
            });

            btnRun.IsEnabled = false;
            lblStatus.Content = "Running...";
            call.ExecuteOnThread((_call) =>
            {
                ARaw done = (ARaw)_call;
                btnRun.IsEnabled = true;
                if (done.Succeeded())
                {
                    lblStatus.Content = "Done";
                    txtResult.AppendText(BTools.PrettyPrint(done.response) + Environment.NewLine);
                }
                else
                {
                    lblStatus.Content = "Failed";
                    txtResult.AppendText(done.ReportErrors("") + Environment.NewLine);
                }
                txtResult.ScrollToEnd();
            });
        }

        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Run();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            txtResult.Clear();
            lblStatus.Content = "";
        }
    }
}
