/*
 * Edits a rank field: rows of a table ranked on a chosen field against a primary table, optionally
 * joined on a key field. Saved settings fill the window. The build button turns the choices into
 * settings and one of two rank calls for SaveOrBuild, chosen by whether a key field is given.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Rank field: the rows of the table ranked on the rank field for each record of the primary
    /// table; with a key field the rows are joined on it (rank2).
    /// </summary>
    public partial class AddRank : FieldEditorWindow
    {
        public AddRank(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboPrimaryTable, cboTable);
            Load(creator);
        }

        public AddRank(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            try
            {
                cboTable.SelectedItem = doc.GetString("targetTable");
                cboPrimaryTable.SelectedItem = doc.GetString("p1");
                cboField.SelectedItem = doc.GetString("p2");
                cboKeyField.Text = doc.GetString("p3");
                txtName.Text = doc.GetString("name");
                // Ascending is true when the key is absent, and alwaysIncrement is false.
                chkAscending.IsChecked = doc.GetBooleanOrDefault("ascending", true);
                chkAlwaysIncrement.IsChecked = doc.GetBooleanOrFalse("alwaysIncrement");
                FieldEditors.LoadFilter(filterBox, doc);
            }
            catch
            {
            }
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            string primary = cboPrimaryTable.Text.Trim();
            string table = cboTable.Text.Trim();
            string field = cboField.Text.Trim();
            string key = cboKeyField.Text.Trim();
            string name = txtName.Text.Trim();
            // Only a ticked box counts as true; an unset state is false.
            bool ascending = chkAscending.IsChecked == true;
            bool always = chkAlwaysIncrement.IsChecked == true;
            TargetSet ts = FieldEditors.FilterOrNull(filterBox);
            // A blank key gives function "rank", a null p3 and the call without a key. A key such
            // as "customerId" gives "rank2", p3 "customerId" and the overload that takes the key.
            SaveOrBuild("Rank", table, name, new BsonDocument
            {
                { "function", key == "" ? "rank" : "rank2" }, { "targetTable", table }, { "p1", primary }, { "p2", field },
                { "p3", key == "" ? (BsonValue)BsonNull.Value : key }, { "name", name },
                { "ascending", ascending }, { "alwaysIncrement", always }, { "dataSet", FieldEditors.SetValue(ts) }
            }, overwrite => key == ""
                ? new ABuildRank(UISystem.activeproject, primary, table, field, name, ts, ascending, always, overwrite)
                : new ABuildRank(UISystem.activeproject, primary, table, field, key, name, ts, ascending, always, overwrite));
        }

        /// <summary>
        /// Both the rank field and the key field lists are refilled from the newly chosen table, so
        /// both offer only its fields.
        /// </summary>
        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
            FieldEditors.FillFields(cboKeyField, cboTable.SelectedItem as string);
        }
    }
}
