/*
 * A window that lists scripts through a raw ScriptLS request and reads each entry's realm,
 * version, status and visibility into GListEntry objects. The grid shows them filtered, without
 * regard to case, by the search text over name, project and realm. Pull stores the chosen entry
 * and the typed version for the getters, and Cancel clears both. A static right-click handler,
 * shared with script-run pads, builds a menu that copies a run's BSON data to the clipboard as
 * indented JSON.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Picks a script from the versioned script store: the stored scripts with their realm,
    /// version, status and visibility, narrowed by the search text. GetRealm, GetName,
    /// GetProjectName and GetVersion give the pick (realm and name null when cancelled; version 0
    /// for the latest).
    /// </summary>
    public partial class PullScriptGIT : Window
    {
        /// <summary>
        /// One stored script as the store lists it.
        /// </summary>
        public class GListEntry
        {
            public string Name { get; set; }
            public string Project { get; set; }
            public string realm;
            /// <summary>
            /// Realm and Visibility wrap public fields as read-only properties, because WPF binding
            /// reads properties while the loader sets the fields.
            /// </summary>
            public string Realm { get { return realm; } }
            public int Version { get; set; }
            public string Status { get; set; }
            public string visibility;
            public string Visibility { get { return visibility; } }
            public string Date { get; set; }
            /// <summary>
            /// Not a property; it is shown only in txtDescription when a row is selected.
            /// </summary>
            internal string description = "";
        }

        private readonly bool fromProject;
        private List<GListEntry> entries = new List<GListEntry>();
        private GListEntry picked = null;
        /// <summary>
        /// Stays 0 unless a version was typed when Pull was clicked.
        /// </summary>
        private int version = 0;

        public PullScriptGIT(bool _fromProject)
        {
            InitializeComponent();
            UISystem.Style(this);
            fromProject = _fromProject;
        }

        /// <summary>
        /// The pick is a script to run rather than to load.
        /// </summary>
        public void SetRunMode()
        {
            // Only the button label changes; the pick and the getters work as before.
            btnPull.Content = "Select";
        }

        public string GetRealm()
        {
            // Null until Pull succeeds and after Cancel; GetProjectName returns "" in that case
            // instead.
            return picked != null ? picked.realm : null;
        }

        public string GetName()
        {
            return picked != null ? picked.Name : null;
        }

        public string GetProjectName()
        {
            return picked != null ? picked.Project : "";
        }

        public int GetVersion()
        {
            return version;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // allProjects is the inverse of fromProject, and the open project is named only for a
            // project listing.
            BsonDocument request = new BsonDocument { { "method", "ScriptLS" }, { "allProjects", !fromProject } };
            if (fromProject && UISystem.activeproject != null)
                request["project"] = UISystem.activeproject;
            // ARaw is used instead of AScriptLS because these entries need realm, version, status
            // and visibility, which AScriptLS does not keep.
            ARaw call = new ARaw(request);
            Task.Factory.StartNew(() =>
            {
                try
                {
                    call.Execute();
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The reply's shape is checked as well, since ARaw's success reflects only the
                    // post.
                    if (!call.Succeeded() || call.response == null || !call.response.Contains("scripts") || !call.response["scripts"].IsBsonArray)
                    {
                        txtError.Text = call.ReportErrors("");
                        return;
                    }
                    foreach (BsonValue v in call.response["scripts"].AsBsonArray)
                    {
                        if (!v.IsBsonDocument)
                            continue;
                        BsonDocument d = v.AsBsonDocument;
                        entries.Add(new GListEntry
                        {
                            Name = d.GetStringOrDefault("name", ""),
                            Project = d.GetStringOrDefault("project", ""),
                            realm = d.GetStringOrDefault("realm", ""),
                            Version = d.GetIntegerOrDefault("version", 0),
                            Status = d.GetStringOrDefault("status", ""),
                            visibility = d.GetStringOrDefault("visibility", ""),
                            Date = d.GetAsString("dateCreated") ?? "",
                            description = d.GetStringOrDefault("description", "")
                        });
                    }
                    ShowEntries();
                }));
            });
        }

        private void ShowEntries()
        {
            string s = txtSearch.Text.Trim().ToLower();
            // Both sides are lowered, so "ab" matches "AB". ToList gives the grid a new source on
            // each call.
            dtgScripts.ItemsSource = entries.Where(x => s == "" || x.Name.ToLower().Contains(s) || x.Project.ToLower().Contains(s) || (x.realm ?? "").ToLower().Contains(s)).ToList();
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (dtgScripts != null)
                ShowEntries();
        }

        private void dtgScripts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GListEntry entry = dtgScripts.SelectedItem as GListEntry;
            txtDescription.Text = entry != null ? entry.description : "";
        }

        private void btnPull_Click(object sender, RoutedEventArgs e)
        {
            GListEntry entry = dtgScripts.SelectedItem as GListEntry;
            if (entry == null)
                return;
            int v = 0;
            // Empty text keeps v at 0, the latest; "12" gives 12; "abc" shows an error and keeps
            // the window open without a pick. "-1" parses too, and AScriptPull sends no version
            // for values not above 0.
            if (txtVersion.Text.Trim() != "" && !int.TryParse(txtVersion.Text.Trim(), out v))
            {
                txtError.Text = "The version must be a number";
                return;
            }
            picked = entry;
            version = v;
            Close();
        }

        private void dtgScripts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnPull_Click(sender, e);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Resetting here keeps an earlier pick from being returned after a cancel.
            picked = null;
            version = 0;
            Close();
        }

        /// <summary>
        /// The right-click menu of a script run's pad: copies the run's steps, or its variables,
        /// as JSON.
        /// </summary>
        public static void Np_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Gridpad pad = sender as Gridpad;
            // Any sender other than a Gridpad is ignored, and the event is left unhandled.
            if (pad == null)
                return;
            ContextMenu cm = new ContextMenu();
            if (pad.scriptDetail != null)
                cm.Items.Add(CopyItem("Copy Script", pad.scriptDetail));
            if (pad.scriptVariables != null)
                cm.Items.Add(CopyItem("Copy Variables", pad.scriptVariables));
            if (pad.scriptPassedVariables != null)
                cm.Items.Add(CopyItem("Copy Passed Variables", pad.scriptPassedVariables));
            // With nothing to copy, no menu opens and the click stays unhandled.
            if (cm.Items.Count == 0)
                return;
            cm.PlacementTarget = pad;
            cm.IsOpen = true;
            // Marking the click handled stops further right-click handling of the same click.
            e.Handled = true;
        }

        private static MenuItem CopyItem(string header, BsonValue value)
        {
            MenuItem mi = new MenuItem { Header = header };
            // The lambda captures the value as it was when the menu was built, and writes it as
            // indented JSON at click time.
            mi.Click += (s, e) => Clipboard.SetText(value.ToJson(new JsonWriterSettings { Indent = true }));
            return mi;
        }
    }
}
