using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using BCommon;
using MelvaVex.Comms;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// The base of every server request. A subclass builds request in Execute, calls PostToServer,
    /// reads response and sets success (kept by BCCL.ThreadResult, so a finished call is a
    /// thread's result).
    /// </summary>
    public class ABase : BCCL.ThreadResult
    {
        /// <summary>
        /// The UI thread's dispatcher (set by Login and the main window): error messages and the
        /// ExecuteOnThread callbacks run on it.
        /// </summary>
        public static Dispatcher dispatcher;

        public BsonDocument request;
        public BsonDocument response;
        public List<string> errors = new List<string>();

        /// <summary>
        /// False when the caller shows a failure its own way: PostToServer then keeps the errors
        /// without showing them.
        /// </summary>
        public bool reportErrors = true;

        public virtual ABase Execute()
        {
            return this;
        }

        /// <summary>
        /// Runs the step under the script runner's project lock and instance.
        /// </summary>
        public ABase Execute(string lockCode, string instanceId)
        {
            if (request != null)
            {
                if (!string.IsNullOrEmpty(lockCode))
                    request["lockerId"] = lockCode;
                if (!string.IsNullOrEmpty(instanceId))
                    request["currentInstanceId"] = instanceId;
            }
            return Execute();
        }

        public bool Succeeded()
        {
            return success;
        }

        /// <summary>
        /// Runs Execute on a worker thread, then hands the finished call to complete on the UI
        /// thread.
        /// </summary>
        public void ExecuteOnThread(CompleteFunction complete)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Execute();
                }
                catch (Exception ex)
                {
                    success = false;
                    errors.Add(ex.Message);
                }

                if (complete != null)
                {
                    if (dispatcher != null)
                        dispatcher.BeginInvoke(new Action(() => complete(this)));
                    else
                        complete(this);
                }
            });
        }

        /// <summary>
        /// The errors of the last post, one a line, each after prefix.
        /// </summary>
        public string ReportErrors(string prefix = "")
        {
            List<string> lines = new List<string>();
            foreach (string e in errors)
            {
                lines.Add(prefix + e);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Shows the errors of the last post, when there are any.
        /// </summary>
        public void TryReportErrors()
        {
            if (errors.Count != 0)
                MessageDialog.Show("", ReportErrors(""));
        }

        /// <summary>
        /// Sends request with the session's token and keeps the reply in response. No reply, or
        /// a reply with "executed" false, is a failure: its errors are kept in errors and shown
        /// (unless reportErrors is off).
        /// </summary>
        public bool PostToServer()
        {
            errors.Clear();
            response = null;
            if (request == null)
                return false;

            if (!string.IsNullOrEmpty(UserProfile.authToken) && !request.Contains("authToken"))
            {
                request["authToken"] = UserProfile.authToken;
            }

            string err = "";
            string message = request.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson });
            response = OAClientSocket.ProcessCall(ref request, message, ref err);
            Listener.Hear(request, response);

            if (response == null)
            {
                errors.Add(err != "" ? err : "No reply from server");
            }
            else if (!response.GetBooleanOrDefault("executed", true))
            {
                List<string> replyErrors = response.BsonAnyArrayToStringList("errors");
                if (replyErrors != null)
                    errors.AddRange(replyErrors);
                if (errors.Count == 0)
                    errors.Add(request.GetString("method") + " failed");
            }
            else
            {
                MainWindow.RecordRequest(request);
                return true;
            }

            ShowErrors();
            return false;
        }

        void ShowErrors()
        {
            string text = ReportErrors("");
            if (dispatcher == null || !reportErrors)
                return;
            if (dispatcher.CheckAccess())
                MessageDialog.Show("", text);
            else
                dispatcher.BeginInvoke(new Action(() => MessageDialog.Show("", text)));
        }
    }
}
