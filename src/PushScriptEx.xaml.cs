/*
 * Collects the settings for pushing a script to the store and returns the text fields through
 * statics that outlive the window. The constructor clears those statics, fills the status,
 * visibility and storage lists, and presets them from the replaced entry. Once the window loads,
 * it asks the server for every project's scripts and adds their realms to the storage list. Push
 * checks the name and storage before it sets the statics and closes; closing any other way leaves
 * cancelled true.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Asks where and how a script is pushed to the versioned script store: project, name,
    /// description, commit comments, storage realm, status (or a typed one), visibility and
    /// overwrite. The name, description and comments come back in the static fields; cancelled is
    /// set when the user cancels.
    /// </summary>
    public partial class PushScriptEx : Window
    {
        public const string CustomStatusString = "Custom...";

        public static string fileName = "";
        public static string description = "";
        public static string commitcomments = "";
        /// <summary>
        /// Starts true, so closing the window from its title bar counts as a cancel.
        /// </summary>
        public static bool cancelled = true;

        private static readonly string[] statuses = { "Draft", "Review", "Released", CustomStatusString };
        private static readonly string[] visibilities = { "Private", "Team", "Public" };

        private readonly PullScriptGIT.GListEntry entry;

        /// <summary>
        /// entry, when given, is the stored script the push replaces: its realm, status and
        /// visibility are preset.
        /// </summary>
        public PushScriptEx(string project, string name, PullScriptGIT.GListEntry _entry)
        {
            InitializeComponent();
            UISystem.Style(this);
            entry = _entry;
            // The statics are shared by every dialog, so they are reset here; without this a later
            // dialog would report an earlier one's name and comments.
            fileName = "";
            description = "";
            commitcomments = "";
            cancelled = true;
            txtProject.Text = project ?? "";
            txtName.Text = name ?? "";
            foreach (string s in statuses)
                cboStatus.Items.Add(s);
            foreach (string v in visibilities)
                cbVisibility.Items.Add(v);
            cboStatus.SelectedIndex = 0;
            cbVisibility.SelectedIndex = 0;
            string user = Login.GetUserName();
            if (!string.IsNullOrEmpty(user))
                cbStorage.Items.Add(user);
            if (entry != null)
            {
                AddRealm(entry.realm);
                if (entry.Status != null)
                {
                    // A status outside the fixed list is shown as the custom choice, with its text
                    // typed in. For example, "Archived" selects "Custom..." and fills txtStatus
                    // with "Archived".
                    if (!cboStatus.Items.Contains(entry.Status))
                    {
                        cboStatus.SelectedItem = CustomStatusString;
                        txtStatus.Text = entry.Status;
                    }
                    else
                        cboStatus.SelectedItem = entry.Status;
                }
                if (entry.visibility != null && cbVisibility.Items.Contains(entry.visibility))
                    cbVisibility.SelectedItem = entry.visibility;
            }
            // With no entry realm, the first storage (the user's name) is chosen. With no user and
            // no realm the list stays empty until Window_Loaded adds realms, and Push refuses
            // without a storage.
            if (cbStorage.SelectedIndex < 0 && cbStorage.Items.Count > 0)
                cbStorage.SelectedIndex = 0;
        }

        private void AddRealm(string realm)
        {
            if (string.IsNullOrEmpty(realm))
                return;
            // The Contains check keeps a realm from being listed twice, for example when it equals
            // the user's name.
            if (!cbStorage.Items.Contains(realm))
                cbStorage.Items.Add(realm);
            // Only the replaced entry's realm is selected; other realms are just listed.
            if (entry != null && realm == entry.realm)
                cbStorage.SelectedItem = realm;
        }

        /// <summary>
        /// The realms the store already holds scripts in are offered beside the user's own.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ARaw call = new ARaw(new BsonDocument { { "method", "ScriptLS" }, { "allProjects", true } });
            call.ExecuteOnThread((_call) =>
            {
                // A failed call or a reply without a scripts array leaves the storage list as the
                // constructor built it.
                if (!call.Succeeded() || call.response == null || !call.response.Contains("scripts") || !call.response["scripts"].IsBsonArray)
                    return;
                foreach (BsonValue v in call.response["scripts"].AsBsonArray)
                {
                    // Items that are not documents are skipped. A missing realm reads as "", which
                    // AddRealm ignores.
                    if (v.IsBsonDocument)
                        AddRealm(v.AsBsonDocument.GetStringOrDefault("realm", ""));
                }
                // Picks the first storage if neither the user name nor the entry gave a selection.
                if (cbStorage.SelectedIndex < 0 && cbStorage.Items.Count > 0)
                    cbStorage.SelectedIndex = 0;
            });
        }

        private void cboStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check makes the handler do nothing if it runs before txtStatus exists.
            if (txtStatus != null)
                txtStatus.IsEnabled = (cboStatus.SelectedItem as string) == CustomStatusString;
        }

        private void btnPush_Click(object sender, RoutedEventArgs e)
        {
            // A name of only spaces counts as empty.
            if (txtName.Text.Trim() == "" || cbStorage.SelectedItem == null)
            {
                MessageDialog.Show("", "A push needs a name and a storage");
                return;
            }
            fileName = txtName.Text.Trim();
            description = txtDescription.Text;
            commitcomments = txtCommit.Text;
            cancelled = false;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            fileName = "";
            cancelled = true;
            Close();
        }
    }
}
