using BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Runs a script: a list of request documents (the steps) in JSON, sent to the server in one
    /// ExecuteScript call for the open project. A single document is run as a one-step script. The
    /// reply, or the errors, show under the script.
    /// </summary>
    public partial class RunnerControl : UserControl, IFormControl
    {
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private string title = "Runner";
        private string description = "";

        /// <summary>
        /// The steps to show, or null for an empty runner.
        /// </summary>
        public RunnerControl(BsonArray steps)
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

        #region IFormControl

        public void PaletteUpdating()
        {
            UISystem.Style(this);
        }

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {
        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        public void IFCRedrawControl()
        {
        }

        public void IFCSetTitle(string t)
        {
            title = t;
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return title;
        }

        public string IFCGetDescription()
        {
            return description;
        }

        public void IFCSetDescription(string d)
        {
            description = d;
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        public bool AnswersWhatsThis()
        {
            return false;
        }

        public string WhatsThis()
        {
            return "";
        }

        public int GetMinWidth()
        {
            return 400;
        }

        public int GetMinHeight()
        {
            return 300;
        }

        public PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        #endregion
    }
}
