/*
 * Edits a derived field of type "decoded" for one table. The constructor fills the table, field,
 * name and file boxes from a step's settings. The build button writes them back both as a settings
 * document and as an AAddDerivedField job, and hands the two to SaveOrBuild. Picking a table
 * refills the field list.
 */
using BCommon;
using MelvaVex.Proxy;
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

        /// <summary>
        /// Loads the referenced step's settings through the first constructor, then ties the window
        /// to that script step and its build button.
        /// </summary>
        public SDecode(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            // A failure while reading leaves whatever boxes were filled so far, and the window
            // still opens.
            try
            {
                BsonDocument decoded = doc.GetDocumentOrNull("decodedField");
                // The table is read from "table", falling back to "targetTable".
                cboTable.SelectedItem = doc.GetStringOrDefault("table", doc.GetString("targetTable"));
                // The source field comes from the nested "decodedField" document, falling back to
                // the step's own "field".
                cboField.SelectedItem = decoded.GetStringOrDefault("name", doc.GetString("field"));
                txtName.Text = doc.GetString("name");
                txtFile.Text = decoded.GetString("filename");
            }
            catch
            {
            }
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument settings = new BsonDocument
            {
                { "type", "decoded" }, { "table", cboTable.Text.Trim() }, { "name", txtName.Text.Trim() },
                { "decodedField", new BsonDocument { { "name", cboField.Text.Trim() }, { "filename", txtFile.Text.Trim() } } }
            };
            // The job is built from the same trimmed box values as the settings.
            SaveOrBuild("Decoded Field", cboTable.Text.Trim(), txtName.Text.Trim(), settings, overwrite => new AAddDerivedField(UISystem.activeproject, cboTable.Text.Trim(), cboField.Text.Trim(), "decoded", txtName.Text.Trim(), txtFile.Text.Trim(), null));
        }

        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Refills the field choices for the newly picked table.
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
