using BCommon;
using MelvaVex.CustomControls;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Programmed field: a discrete processor field (function "PyDiscreteProc") whose code, in the
    /// step's language (python or R), is written here; a model processor carries "model".
    /// </summary>
    public partial class ProgrammerControl : UserControl, IFormControl
    {
        private ScriptRunnerControl scriptRunnerControl;
        private ScriptRunnerControl.ScriptEntry referencedScript;
        private BsonDocument creator;
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private string title = "Programmed Field";
        private string description = "";

        public ProgrammerControl(BsonDocument _creator)
        {
            Setup();
            Load(_creator);
        }

        public ProgrammerControl(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript)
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
            BTools.TranslateSpaceOn(txtName);
            FieldEditors.FillTables(cboTable);
        }

        void Load(BsonDocument doc)
        {
            creator = doc;
            try
            {
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name") ?? "";
                lblLanguage.Content = (doc.GetString("language") ?? "python") + (doc.GetBooleanOrFalse("model") ? " (model)" : "");
                txtCode.Text = doc.GetString("code") ?? "";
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
                { "language", creator.GetString("language") ?? "python" }, { "model", creator.GetBooleanOrFalse("model") },
                { "code", txtCode.Text }, { "dataSet", FieldEditors.SetValue(FieldEditors.FilterOrNull(filterBox)) }
            };
            if (referencedScript != null)
            {
                FieldEditors.SaveToScript(scriptRunnerControl, referencedScript, settings);
                ownerWindow?.Close();
                return;
            }
            FieldEditors.Build(this, title, cboTable.Text.Trim(), txtName.Text.Trim(), overwrite => FieldEditors.RawBuild("BuildBakedField", settings, overwrite));
        }

        #region IFormControl

        public void PaletteUpdating()
        {
            UISystem.Style(this);
        }

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {
        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        public void IFCRedrawControl()
        {
        }

        public void IFCSetTitle(string t)
        {
            title = t;
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return title;
        }

        public string IFCGetDescription()
        {
            return description;
        }

        public void IFCSetDescription(string d)
        {
            description = d;
        }

        public string IFCGetDatasetAsText()
        {
            return filterBox.IsEmpty() ? "" : filterBox.targetSet.GetAsString(0);
        }

        public bool AnswersWhatsThis()
        {
            return false;
        }

        public string WhatsThis()
        {
            return "";
        }

        public int GetMinWidth()
        {
            return 500;
        }

        public int GetMinHeight()
        {
            return 400;
        }

        public PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        #endregion
    }
}
