using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Field from a stored routine: a discrete processor field whose code is the named routine
    /// kept on the server.
    /// </summary>
    public partial class AStoredRoutine : Window
    {
        private ScriptRunnerControl scriptRunnerControl;
        private ScriptRunnerControl.ScriptEntry referencedScript;

        public AStoredRoutine(BsonDocument creator)
        {
            Setup();
            Load(creator);
        }

        public AStoredRoutine(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript)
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
                txtRoutine.Text = doc.GetString("routine") ?? "";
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
            if (referencedScript != null)
            {
                FieldEditors.SaveToScript(scriptRunnerControl, referencedScript, settings);
                Close();
                return;
            }
            FieldEditors.Build(this, "Stored Routine", cboTable.Text.Trim(), txtName.Text.Trim(), overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }
    }
}
