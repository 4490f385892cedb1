using BCommon;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Decoded derived field: a field derived from the values of another, each value shown as its
    /// decode (AddDerivedField of type "decoded").
    /// </summary>
    public partial class SDecode : FieldEditorWindow
    {
        public SDecode(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
            Load(creator);
        }

        public SDecode(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            try
            {
                cboTable.SelectedItem = doc.GetStringOrDefault("table", doc.GetString("targetTable"));
                cboField.SelectedItem = doc.GetStringOrDefault("field", doc.GetString("p1"));
                txtName.Text = doc.GetString("name");
                FieldEditors.SetLines(txtCodes, doc, "codes");
                FieldEditors.SetLines(txtDecodes, doc, "decodes");
            }
            catch
            {
            }
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument settings = new BsonDocument
            {
                { "type", "decoded" }, { "table", cboTable.Text.Trim() }, { "field", cboField.Text.Trim() }, { "name", txtName.Text.Trim() },
                { "codes", FieldEditors.Lines(txtCodes).ArrayToBSonArray() }, { "decodes", FieldEditors.Lines(txtDecodes).ArrayToBSonArray() }
            };
            SaveOrBuild("Decoded Field", cboTable.Text.Trim(), txtName.Text.Trim(), settings, overwrite => FieldEditors.RawBuild("AddDerivedField", settings, overwrite));
        }

        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
