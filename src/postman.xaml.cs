/*
 * Lets the user compose an email step as a BSON document holding subject, body, signature,
 * recipients, attached files and report links. Setup fills the recipient list from the active
 * project's mailable contacts. It also walks the script entries recursively and turns the output
 * filenames and saved report names it finds into checkbox lists. When an existing entry is passed
 * in, the constructor restores its text and re-checks the items that match. OK writes the result
 * to entry and clears cancelled, so the caller reads both after the window closes.
 */
using BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for postman.xaml
    /// </summary>
    public partial class Postman : Window
    {
        /// <summary>
        /// Setup sets this to true, and within this class only the OK handler sets it to false, so
        /// any other way of closing counts as cancelled.
        /// </summary>
        public bool cancelled;
        List<ScriptRunnerControl.ScriptEntry> entries;
        /// <summary>
        /// Stays null unless OK is pressed.
        /// </summary>
        public BsonDocument entry;


        /// <summary>
        /// Recurses through the entries, adding filenames to attach and report details to reports.
        /// Duplicates are kept, so a filename produced by two steps gives two checkboxes.
        /// </summary>
        private void Populate(List<ScriptRunnerControl.ScriptEntry> entries)
        {
            if (entries == null)
            {
                return;
            }
            foreach (var e in entries)
            {
                // Filenames are taken only from these four step methods, and only when their BSON
                // has a filename key.
                if (e.method == "ExecuteCustomReport")
                {
                    if (e.bson.Contains("filename"))
                    {
                        attach.Add(new CheckBoxEntry(e.bson["filename"].AsString));
                    }
                }
                else if (e.method == "ExportIntoWorkbook")
                {
                    if (e.bson.Contains("filename"))
                    {
                        attach.Add(new CheckBoxEntry(e.bson["filename"].AsString));
                    }
                }
                else if (e.method == "ExecuteReport")
                {
                    if (e.bson.Contains("filename"))
                    {
                        attach.Add(new CheckBoxEntry(e.bson["filename"].AsString));
                    }
                }
                else if (e.method == "Audit")
                {
                    if (e.bson.Contains("filename"))
                    {
                        attach.Add(new CheckBoxEntry(e.bson["filename"].AsString));
                    }
                }
                else if (e.method == "Save Report")
                {
                    // Report details are gathered as plain strings here and become checkboxes only
                    // after Setup sorts them.
                    reports.Add(e.Detail);
                }
                else if (e.method == "Save Standardized Report")
                {
                    reports.Add(e.Detail);
                }

                // Child entries are walked whatever the parent's method, so nested steps at any
                // depth contribute.
                if (e.subScriptEntries != null)
                {
                    Populate(e.subScriptEntries);
                }
            }
        }


        /// <summary>
        /// InitializeComponent must run before any named control is touched, and entries must
        /// already be assigned, as the constructor does.
        /// </summary>
        private void Setup()
        {
            InitializeComponent();
            UISystem.Style(this);
            Closing += FormClosing;
            cancelled = true;

            Width = 900;
            txtMessage.Text = "This is an automated message from LorriTor.\r\n" +
                "Your script has completed.";

            emailTo.Clear();
            Proxy.AGetMailable af = new Proxy.AGetMailable(UISystem.activeproject);
            af.Execute();
            // Names and types are paired by index, so the two lists are expected to line up.
            for (int i = 0; i < af.names.Count; ++i)
            {
                emailTo.Add(new SelectContacts.CheckEntry(af.names[i], af.types[i]));
            }
            lstTo.ItemsSource = emailTo;

            reports = new List<string>();
            if (entries != null)
            {
                Populate(entries);
                // Only report names are sorted; file attachments keep the order in which the walk
                // found them.
                reports.Sort();
                foreach (string r in reports)
                {
                    attachReports.Add(new CheckBoxEntry(r));
                }
            }
            lstAttach.ItemsSource = attach;
            lstAttachReports.ItemsSource = attachReports;
        }


        /// <summary>
        /// Field initializers run before the constructor body, so these lists exist by the time
        /// Setup fills them.
        /// </summary>
        List<string> reports = new List<string>();
        List<SelectContacts.CheckEntry> emailTo = new List<SelectContacts.CheckEntry>();
        List<CheckBoxEntry> attach = new List<CheckBoxEntry>();
        List<CheckBoxEntry> attachReports = new List<CheckBoxEntry>();


        /// <summary>
        /// When current is given, its saved values overwrite the defaults. If any step throws, the
        /// remaining steps are skipped and the dialog keeps whatever was filled in so far.
        /// </summary>
        public Postman(List<ScriptRunnerControl.ScriptEntry> _entries, ScriptRunnerControl.ScriptEntry current = null)
        {
            entries = _entries;
            Setup();

            try
            {
                if (current != null)
                {
                    txtSubject.Text = current.bson.GetString("subject");
                    txtMessage.Text = current.bson.GetString("body");
                    txtSignature.Text = current.bson.GetString("signature");
                    var arr = current.bson.BsonStringArrayToList("attach");
                    // Matching uses ToString, which for CheckBoxEntry is the stored filename, so a
                    // saved name checks its box only if the same step still produces that exact
                    // string.
                    foreach (var o in lstAttach.Items)
                    {
                        string s = o.ToString();
                        if (arr.Contains(s))
                        {
                            (o as CheckBoxEntry).IsChecked = true;
                        }
                    }

                    arr = current.bson.BsonStringArrayToList("reportLinks");
                    foreach (var o in lstAttachReports.Items)
                    {
                        string s = o.ToString();
                        if (arr.Contains(s))
                        {
                            (o as CheckBoxEntry).IsChecked = true;
                        }
                    }

                    arr = current.bson.BsonStringArrayToList("to");
                    foreach (var o in lstTo.Items)
                    {
                        string s = o.ToString();
                        if (arr.Contains(s))
                        {
                            (o as SelectContacts.CheckEntry).IsChecked = true;
                        }
                    }
                    string g = "";
                    foreach(string s in arr)
                    {
                        if (s.Contains("@"))
                        {
                            txtEmail.Text += g + s;
                            g = ";";
                        }
                    }
                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// Focus returns to the main window however the dialog closes.
        /// </summary>
        private void FormClosing(object sender, CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }


        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            Close();
        }


        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            entry = new BsonDocument();
            entry["method"] = "Postman";
            entry["subject"] = txtSubject.Text.Trim();
            entry["body"] = txtMessage.Text.Trim();
            entry["signature"] = txtSignature.Text.Trim();

            // Checked contacts are stored by their display text, which is what the constructor
            // compares against when reopening.
            var array = new BsonArray();
            foreach (SelectContacts.CheckEntry c in emailTo)
            {
                if (c.IsChecked == true)
                {
                    array.Add(c.ToString().Trim());
                }
            }
            try
            {
                var parts = txtEmail.Text.Trim().Split(";");
                foreach (string p in parts)
                {
                    array.Add(p.Trim());
                }
            }
            catch
            {

            }
            entry["to"] = array;

            // Unchecked items are left out, and only checked filenames are saved.
            var array2 = new BsonArray();
            foreach (var c in attach)
            {
                if (c.IsChecked == true)
                {
                    array2.Add(c.ToString());
                }
            }
            entry["attach"] = array2;

            var array3 = new BsonArray();
            foreach (var c in attachReports)
            {
                if (c.IsChecked == true)
                {
                    array3.Add(c.ToString());
                }
            }
            entry["reportLinks"] = array3;

            // Set false only after entry is complete, so a caller that sees cancelled as false can
            // read every field.
            cancelled = false;
            Close();
        }


        /// <summary>
        /// A checkbox that shows a string and returns the same string from ToString, which lets the
        /// lists be matched and saved by text.
        /// </summary>
        public class CheckBoxEntry : CheckBox
        {
            string type = "";
            string val = "";


            public CheckBoxEntry(string v)
            {
                construct(v);
            }


            void construct(string v)
            {
                val = v;
                Content = v;
            }


            public override string ToString()
            {
                return val;
            }
        }
    }
}
