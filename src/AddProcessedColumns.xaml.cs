/*
 * Edits processed fields made by the server's processcolumns function over a table, with a list of
 * parameters. Saved settings fill the window on opening. The build button gathers table, name,
 * filter and parameters into one settings document, which is both saved and sent as a
 * BuildBakedField request.
 */
using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Processed fields: the server's column processing (function "processcolumns") over the
    /// table, with its parameters p1, p2 ...
    /// </summary>
    public partial class AddProcessedColumns : FieldEditorWindow
    {
        public AddProcessedColumns(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
            Load(creator);
        }

        public AddProcessedColumns(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            try
            {
                // The function is not read back, as building always writes processcolumns.
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name");
                FieldEditors.SetParameters(txtParameters, doc);
                FieldEditors.LoadFilter(filterBox, doc);
            }
            catch
            {
            }
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument settings = new BsonDocument
            {
                { "function", "processcolumns" }, { "targetTable", cboTable.Text.Trim() }, { "name", txtName.Text.Trim() },
                { "dataSet", FieldEditors.SetValue(FieldEditors.FilterOrNull(filterBox)) }
            };
            // The fixed keys go in first and the parameters after them; referencedScript?.bson is
            // null when the window was not opened on a script step.
            FieldEditors.AddParameters(settings, txtParameters, referencedScript?.bson);
            SaveOrBuild("Process Fields", cboTable.Text.Trim(), txtName.Text.Trim(), settings, overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }
    }
}
