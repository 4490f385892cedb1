/*
 * Edits an expression field: the server's dmath function applied to an expression typed in the
 * window. Loading reads the expression back from p2. Building always writes "dmath" and
 * "expression" as function and p1, so only the expression text, table, name and filter vary. The
 * one settings document is both saved and sent as a BuildBakedField request.
 */
using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Expression field: a math expression over the table's fields (function "dmath" with p1
    /// "expression"; the expression is p2).
    /// </summary>
    public partial class AddCoreExpression : FieldEditorWindow
    {
        public AddCoreExpression(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
            Load(creator);
        }

        public AddCoreExpression(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            try
            {
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name");
                // Function and p1 are not read back, because building writes the same fixed values
                // every time.
                txtExpression.Text = doc.GetString("p2");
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
                { "function", "dmath" }, { "p1", "expression" }, { "p2", txtExpression.Text.Trim() },
                { "targetTable", cboTable.Text.Trim() }, { "name", txtName.Text.Trim() },
                { "dataSet", FieldEditors.SetValue(FieldEditors.FilterOrNull(filterBox)) }
            };
            SaveOrBuild("Expression", cboTable.Text.Trim(), txtName.Text.Trim(), settings, overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }
    }
}
