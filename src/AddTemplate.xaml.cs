/*
 * Edits the template of a saved data set, meaning the list of its table's fields that go with it.
 * The window starts from the set's current template and lets fields be added without duplicates or
 * removed. Save sends a SaveDataSet request with the set's name, table, definition and the new
 * template. Only after the server reports success is the set's template replaced, the tree
 * refreshed and the window closed.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// The template of a saved data set: the fields of its table that go with it. Saving stores
    /// the set again with its template.
    /// </summary>
    public partial class AddTemplate : Window
    {
        private MainWindow.Set set;
        private bool overwrite;

        public AddTemplate(MainWindow.Set _set, bool _overwrite)
        {
            InitializeComponent();
            UISystem.Style(this);
            set = _set;
            overwrite = _overwrite;
            // Without a set there is nothing to save, so the save button is disabled and the lists
            // stay empty.
            if (set == null)
            {
                btnSave.IsEnabled = false;
                return;
            }
            lblSet.Content = set.Name;
            FieldEditors.FillFields(cboField, set.table);
            if (set.template != null)
            {
                foreach (string f in set.template)
                    lstFields.Items.Add(f);
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            string f = cboField.SelectedItem as string;
            if (f != null && !lstFields.Items.Contains(f))
                lstFields.Items.Add(f);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lstFields.SelectedItem != null)
                lstFields.Items.Remove(lstFields.SelectedItem);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            List<string> fields = new List<string>();
            foreach (object f in lstFields.Items)
                fields.Add(f.ToString());
            BsonDocument request = new BsonDocument
            {
                { "method", "SaveDataSet" }, { "project", UISystem.activeproject ?? "" }, { "table", set.table },
                { "name", set.Name }, { "dataSet", set.definition }, { "template", fields.ArrayToBSonArray() }, { "overwrite", overwrite }
            };
            // The window is disabled while the request runs on its own thread, so it cannot be
            // saved twice or edited mid-call; the callback enables it again either way.
            IsEnabled = false;
            new ARaw(request).ExecuteOnThread((_call) =>
            {
                IsEnabled = true;
                if (_call.Succeeded())
                {
                    // The in-memory set changes only on success. On failure it keeps its old
                    // template and the errors are shown.
                    set.template = fields;
                    MainWindow.RefreshTreeAndSets();
                    Close();
                }
                else
                    MessageDialog.Show(Title, _call.ReportErrors(""));
            });
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
