/*
 * Edits a function field, built on the server by a named function from a list of parameters. The
 * window can start empty, from saved settings, or on a script step. A function picked from the
 * function list fills the function box, its description and the title. On build the function,
 * table, name, filter and parameters form one settings document, which is both saved and sent as a
 * BuildBakedField request.
 */
using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Function field: a field built by one of the server's functions from its parameters p1,
    /// p2 ... (fields, or constants after #).
    /// </summary>
    public partial class AddBakedFieldEx : FieldEditorWindow
    {
        public AddBakedFieldEx()
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
        }

        /// <summary>
        /// Layout and setup run through the empty constructor before the settings are loaded into
        /// the controls.
        /// </summary>
        public AddBakedFieldEx(BsonDocument creator) : this()
        {
            Load(creator);
        }

        public AddBakedFieldEx(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        /// <summary>
        /// Starts on the function picked from the function list.
        /// </summary>
        public void mnuFunctionSearch(SystemMetadata.FList f)
        {
            txtFunction.Text = f.name;
            txtDescription.Text = f.description;
            Title = "Function Field: " + f.name;
        }

        void Load(BsonDocument doc)
        {
            try
            {
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name");
                txtFunction.Text = doc.GetString("function");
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
                { "function", txtFunction.Text.Trim() }, { "targetTable", cboTable.Text.Trim() }, { "name", txtName.Text.Trim() },
                { "dataSet", FieldEditors.SetValue(FieldEditors.FilterOrNull(filterBox)) }
            };
            // The parameters are added after the fixed keys; when the window is not on a script
            // step, referencedScript is null and null is passed on.
            FieldEditors.AddParameters(settings, txtParameters, referencedScript?.bson);
            SaveOrBuild("Function Field", cboTable.Text.Trim(), txtName.Text.Trim(), settings, overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }
    }
}
