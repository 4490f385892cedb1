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
    public partial class SDecode : Window
    {
        private ScriptRunnerControl scriptRunnerControl;
        private ScriptRunnerControl.ScriptEntry referencedScript;

        public SDecode(BsonDocument creator)
        {
            Setup();
            Load(creator);
        }

        public SDecode(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript)
        {
            scriptRunnerControl = _scriptRunnerControl;
            referencedScript = _referencedScript;
            Setup();
            btnBuild.Content = "Save";
            Load(referencedScript.bson);
        }

        void Setup()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            BTools.TranslateSpaceOn(txtName);
            FieldEditors.FillTables(cboTable);
        }

        void Load(BsonDocument doc)
        {
            try
            {
                cboTable.SelectedItem = doc.GetString("table") ?? doc.GetString("targetTable");
                cboField.SelectedItem = doc.GetString("field") ?? doc.GetString("p1");
                txtName.Text = doc.GetString("name") ?? "";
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
            if (referencedScript != null)
            {
                FieldEditors.SaveToScript(scriptRunnerControl, referencedScript, settings);
                Close();
                return;
            }
            FieldEditors.Build(this, "Decoded Field", cboTable.Text.Trim(), txtName.Text.Trim(), overwrite => FieldEditors.RawBuild("AddDerivedField", settings, overwrite));
        }

        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
