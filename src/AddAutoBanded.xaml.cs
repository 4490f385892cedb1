/*
 * Edits an auto banded field, where the server splits a numeric field into a chosen number of
 * bands. Saved settings are read into the window on opening. The build button checks the band
 * count, then packs table, field, name, count, naming flag and filter into settings and a banding
 * call for SaveOrBuild.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Auto banded field: the values of the numeric field split into the given number of bands,
    /// named by their ranges or, with named bands, by name.
    /// </summary>
    public partial class AddAutoBanded : FieldEditorWindow
    {
        public AddAutoBanded(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
            Load(creator);
        }

        public AddAutoBanded(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            try
            {
                // The table goes first: changing it refills cboField, and a field can only be
                // selected once it is among the items.
                cboTable.SelectedItem = doc.GetString("targetTable");
                cboField.SelectedItem = doc.GetString("p1");
                txtName.Text = doc.GetString("name");
                // Without a stored count the box keeps whatever it shows on opening.
                if (doc.Contains("bands"))
                    txtBands.Text = doc.GetIntegerOrDefault("bands", 10).ToString();
                chkNamed.IsChecked = doc.GetBooleanOrFalse("named");
                FieldEditors.LoadFilter(filterBox, doc);
            }
            catch
            {
            }
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            string table = cboTable.Text.Trim();
            string field = cboField.Text.Trim();
            string name = txtName.Text.Trim();
            TargetSet ts = FieldEditors.FilterOrNull(filterBox);
            // Blank text, "2.5", "0" or "-3" all stop here with a message, and nothing is saved or
            // built.
            if (!int.TryParse(txtBands.Text.Trim(), out int bands) || bands < 1)
            {
                MessageDialog.Show("Auto Banded", "The number of bands must be a whole number above 0");
                return;
            }
            // Only a ticked box counts; an unset (null) state is taken as unticked.
            bool named = chkNamed.IsChecked == true;
            SaveOrBuild("Auto Banded", table, name, new BsonDocument
            {
                { "targetTable", table }, { "p1", field }, { "name", name }, { "auto", true },
                { "bands", bands }, { "named", named }, { "dataSet", FieldEditors.SetValue(ts) }
            }, overwrite => new ABuildBespokeBanding(name, table, field, bands, named, ts, overwrite));
        }

        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
