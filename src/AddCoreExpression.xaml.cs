using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Expression field: a math expression over the table's fields (function "dmath" with p1
    /// "expression"; the expression is p2).
    /// </summary>
    public partial class AddCoreExpression : Window
    {
        private ScriptRunnerControl scriptRunnerControl;
        private ScriptRunnerControl.ScriptEntry referencedScript;

        public AddCoreExpression(BsonDocument creator)
        {
            Setup();
            Load(creator);
        }

        public AddCoreExpression(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript)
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
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name") ?? "";
                txtExpression.Text = doc.GetString("p2") ?? "";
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
            if (referencedScript != null)
            {
                FieldEditors.SaveToScript(scriptRunnerControl, referencedScript, settings);
                Close();
                return;
            }
            FieldEditors.Build(this, "Expression", cboTable.Text.Trim(), txtName.Text.Trim(), overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }
    }
}
