/*
 * Edits a programmed field either to build it on the server or to save it back into a script
 * runner step. Both constructors run Setup and then Load, which fills the form from a BSON
 * document and keeps that document as creator. The button handler takes language and model from
 * creator, because the form only shows them in a label, and takes everything else from the
 * controls. With a referenced script, the settings go to FieldEditors.SaveToScript and the hosting
 * window closes; otherwise FieldEditors.Build runs the RawBuild call.
 */
using BCommon;
using MelvaVex.CustomControls;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Programmed field: a discrete processor field (function "PyDiscreteProc") whose code, in the
    /// step's language (python or R), is written here; a model processor carries "model".
    /// </summary>
    public partial class ProgrammerControl : HostedFormControl
    {
        private ScriptRunnerControl scriptRunnerControl;
        /// <summary>
        /// Only the script-editing constructor sets this; when it is not null, the button saves
        /// into the script instead of building.
        /// </summary>
        private ScriptRunnerControl.ScriptEntry referencedScript;
        private BsonDocument creator;

        public ProgrammerControl(BsonDocument _creator) : base("Programmed Field", 500, 400)
        {
            Setup();
            Load(_creator);
        }

        public ProgrammerControl(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : base("Programmed Field", 500, 400)
        {
            scriptRunnerControl = _scriptRunnerControl;
            referencedScript = _referencedScript;
            Setup();
            btnBuild.Content = "Save";
            Load(referencedScript.bson);
        }

        void Setup()
        {
            // This must run first, because the later steps use the named controls it creates.
            InitializeComponent();
            UISystem.Style(this);
            BTools.TranslateSpaceOn(txtName);
            FieldEditors.FillTables(cboTable);
        }

        void Load(BsonDocument doc)
        {
            creator = doc;
            // If any read throws, the rest are skipped silently and the form keeps whatever was
            // filled before it.
            try
            {
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name");
                // For example, language "R" with model true shows "R (model)"; a document without
                // a language shows "python".
                lblLanguage.Content = doc.GetStringOrDefault("language", "python") + (doc.GetBooleanOrFalse("model") ? " (model)" : "");
                txtCode.Text = doc.GetString("code");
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
                { "language", creator.GetStringOrDefault("language", "python") }, { "model", creator.GetBooleanOrFalse("model") },
                { "code", txtCode.Text }, { "dataSet", FieldEditors.SetValue(FieldEditors.FilterOrNull(filterBox)) }
            };
            if (referencedScript != null)
            {
                FieldEditors.SaveToScript(scriptRunnerControl, referencedScript, settings);
                ownerWindow?.Close();
                return;
            }
            // Build supplies the overwrite flag to the callback, so RawBuild is told whether to
            // replace an existing field of that name.
            FieldEditors.Build(this, title, cboTable.Text.Trim(), txtName.Text.Trim(), overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }

        #region IFormControl

        public override string IFCGetDatasetAsText()
        {
            return filterBox.IsEmpty() ? "" : filterBox.targetSet.GetAsString(0);
        }

        #endregion
    }
}
