/*
 * Lets the user pick a project and choose items they recorded in it for import. Choosing a project
 * requests its recording and keeps only records whose method is SaveDataSet, AddTemplate or
 * AddToCollection and whose user matches the logged-in user, each shown as a checkbox entry.
 * Import copies the documents of ticked entries into the static returnArray and closes; Cancel
 * sets it to null, so the caller reads returnArray after the window closes. A request counter
 * drops late answers for an earlier selection.
 */
using global::BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static BCommon.BTools;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for GetMyStuff.xaml
    /// </summary>
    public partial class GetMyStuff : Window
    {
        /// <summary>
        /// List item wrapping a checkbox labelled by ToString; it keeps the whole recorded document
        /// so Import can return it as received.
        /// </summary>
        class Entry : ListBoxItem
        {
            public BsonDocument value;
            string project;
            string method;
            string name;
            CheckBox cb;

            public void SetChecked(bool v)
            {
                cb.IsChecked = v;
            }
            
            public bool Checked()
            {
                return cb.IsChecked.Value;
            }
            
            public Entry(BsonDocument _value)
            {
                value = _value;
                method = value.GetString("method");
                name = value.GetString("name");

                cb = new CheckBox();
                // The label is set once here, from the method and name read at construction.
                cb.Content = ToString();

                Content = cb;
            }

            internal void SetProject(string _project)
            {
                project = _project;
            }

            /// <summary>
            /// Maps the recorded method to a label prefix, so an AddTemplate record named X shows
            /// as "Template: X" and an unknown method shows "?".
            /// </summary>
            public override string ToString()
            {

                switch (method)
                {
                    case "SaveDataSet":
                        return "DataSet: "+ name;

                    case "AddTemplate":
                        return "Template: " + name;

                    case "AddToCollection":
                        return "Report: " + name;
                    default:
                        return "?"; 
                }
            }
                       

        }

            /// <summary>
            /// Plain List bound as the list box source, so every change needs Items.Refresh before
            /// it shows.
            /// </summary>
            private List<Entry> scriptEntries = new List<Entry>();
        /// <summary>
        /// Bumped on each project selection; callbacks compare their captured value against it.
        /// </summary>
        private int recordingRequest = 0;
        /// <summary>
        /// Result read by the caller: null after Cancel, otherwise the ticked documents in list
        /// order.
        /// </summary>
        public static BsonArray returnArray;
        public GetMyStuff()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            PopulateProjects();
            lstEntries.ItemsSource = scriptEntries;

            // Reset so a result left from an earlier use of the window is not read as this one's.
            returnArray = null;
        }

        void PopulateProjects()                                  // Get all projects for combo box.
        {
            new AGetProjects().ExecuteOnThread((ABase _call) =>
           {
               AGetProjects res = _call as AGetProjects;
               if (res.success)
               {
                   cbSourceProject.ItemsSource = res.projectlist;
               }
               else
               {
                   // On failure the combo box is emptied rather than left with an older list.
                   cbSourceProject.ItemsSource = null;
               }

               cbSourceProject.Items.Refresh();
           });

        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // A fresh array each time, so importing with nothing ticked gives an empty array,
            // unlike Cancel's null.
            returnArray = new BsonArray();
            foreach (object item in lstEntries.Items)
            {
                Entry _item = item as Entry;
                if (_item != null)
                {
                    if (_item.Checked())
                    {
                        returnArray.Add(_item.value);
                    }
                }
            }
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            returnArray = null;
            Close();
        }

        private void cbSourceProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Entries are cleared before the selection check, so losing the selection also empties
            // the backing list.
            scriptEntries.Clear();
            int request = ++recordingRequest;

            if (cbSourceProject.SelectedIndex == -1) return;

            string project = cbSourceProject.SelectedItem.ToString();
            new AGetRecording(project).ExecuteOnThread((ABase _call) =>           //#thread
            {
                AGetRecording res = _call as AGetRecording;
                // Late answers are dropped: select A (request 1) then B (request 2), and A's reply
                // sees 1 != 2 and returns without touching the list.
                if (request != recordingRequest) return;
                if (res.success)
                {
                    List<AGetRecording.Record> records = res.records;
                
                    foreach(AGetRecording.Record record in records)
                    {
                        string method = record.value.GetString("method");
                        string user = record.value.GetString("user");

                        // Records with other methods or from other users are skipped.
                        if (method == "SaveDataSet" || method == "AddTemplate" || method == "AddToCollection")
                        {                        
                            if (user == Login.GetUserName())
                            {
                                Entry qitem = new Entry(record.value);
                                if (project !="") qitem.SetProject(project);

                                scriptEntries.Add(qitem);
                            }
                        }
                    }
                }

                // Refresh also runs after a failed request, so the list shows the cleared state.
                lstEntries.Items.Refresh();
            });
        }

        private void All_Click(object sender, RoutedEventArgs e)
        {
            foreach (object item in lstEntries.Items)
            {
                Entry _item = item as Entry;
                if (_item != null)
                {
                    _item.SetChecked(true);
                }
            }
            // The refresh redraws the items after their checkboxes change.
            lstEntries.Items.Refresh();
        }

        private void None_Click(object sender, RoutedEventArgs e)
        {
            foreach (object item in lstEntries.Items)
            {
                Entry _item = item as Entry;
                if (_item != null)
                {
                    _item.SetChecked(false);
                }
            }
            lstEntries.Items.Refresh();
        }
    }
}
