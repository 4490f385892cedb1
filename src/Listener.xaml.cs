using BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Listens to the traffic with the server: each request and its reply, as they are heard,
    /// with the keys of filterout left out. The same keys are left out of the requests a script
    /// recording turns into steps.
    /// </summary>
    public partial class Listener : Window
    {
        /// <summary>
        /// Request keys that are never shown here nor recorded into script steps.
        /// </summary>
        public static string[] filterout = new string[] { "authToken", "password", "oldPassword", "newPassword", "lockerId", "currentInstanceId", "threadId", "user" };

        private static readonly List<Listener> listening = new List<Listener>();
        private readonly DataTable calls = new DataTable();
        private readonly List<string> details = new List<string>();

        public Listener()
        {
            InitializeComponent();
            UISystem.Style(this);
            calls.Columns.Add("Time");
            calls.Columns.Add("Method");
            calls.Columns.Add("Project");
            calls.Columns.Add("Executed");
            dtgCalls.ItemsSource = calls.DefaultView;
            listening.Add(this);
            Closed += (s, e) => listening.Remove(this);
        }

        /// <summary>
        /// Hands a request and its reply to every open listener (from any thread).
        /// </summary>
        public static void Hear(BsonDocument request, BsonDocument response)
        {
            if (request == null || listening.Count == 0)
                return;
            BsonDocument req = request.DeepClone().AsBsonDocument;
            req.RemoveIfPresent(ref filterout);
            BsonDocument resp = response == null ? null : response.DeepClone().AsBsonDocument;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (Listener l in listening.ToList())
                    l.Add(req, resp);
            }));
        }

        private void Add(BsonDocument request, BsonDocument response)
        {
            calls.Rows.Add(DateTime.Now.ToString("HH:mm:ss"), request.GetStringOrDefault("method", ""), request.GetStringOrDefault("project", ""),
                response == null ? "no reply" : response.GetBooleanOrDefault("executed", true).ToString());
            details.Add(request.ToJson(new MongoDB.Bson.IO.JsonWriterSettings { Indent = true }) + Environment.NewLine + Environment.NewLine +
                (response == null ? "" : response.ToJson(new MongoDB.Bson.IO.JsonWriterSettings { Indent = true })));
        }

        private void dtgCalls_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int i = dtgCalls.SelectedIndex;
            txtDetail.Text = i >= 0 && i < details.Count ? details[i] : "";
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            calls.Rows.Clear();
            details.Clear();
            txtDetail.Text = "";
        }
    }
}
