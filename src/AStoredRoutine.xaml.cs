/*
 * Edits a field whose values come from a stored routine on the server. The constructor lays out
 * the window and fills it from a saved settings document. The build button gathers the table,
 * name, routine and filter back into such a document, and hands it to SaveOrBuild with a builder
 * that sends that same document as a BuildBakedField request.
 */
using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Field from a stored routine: a discrete processor field whose code is the named routine
    /// kept on the server.
    /// </summary>
    public partial class AStoredRoutine : FieldEditorWindow
    {
        public AStoredRoutine(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
            Load(creator);
        }

        /// <summary>
        /// Opening on a script step first reads that step's settings through the other constructor,
        /// then ties the step to the build button.
        /// </summary>
        public AStoredRoutine(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            // Any exception while reading is swallowed, so loading stops at the failing line and
            // the controls after it keep what they showed.
            try
            {
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name");
                txtRoutine.Text = doc.GetString("routine");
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
                { "function", "PyDiscreteProc" }, { "targetTable", cboTable.Text.Trim() }, { "name", txtName.Text.Trim() },
                { "routine", txtRoutine.Text.Trim() }, { "dataSet", FieldEditors.SetValue(FieldEditors.FilterOrNull(filterBox)) }
            };
            SaveOrBuild("Stored Routine", cboTable.Text.Trim(), txtName.Text.Trim(), settings, overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }
    }
}
