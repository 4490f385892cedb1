/*
 * Edits a pattern decode field. The window is filled from a stored definition document, and its
 * controls are collected into an ABuildWildDecode call. That call either rewrites the script step
 * the window was opened on and hands the step back to the script runner, or goes to
 * FieldEditors.Build to create the field on the chosen table. Choosing a table refills the list of
 * fields.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Pattern decode field: a value of the field that matches a pattern (a wildcard pattern, or a
    /// regular expression) becomes that pattern's decode.
    /// </summary>
    public partial class WDInline : FieldEditorWindow
    {
        public WDInline(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
            Load(creator);
        }

        /// <summary>
        /// Opened on a script step: the Build button then writes the step's document instead of
        /// building the field.
        /// </summary>
        public WDInline(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            // If any read throws, the remaining controls are skipped and keep the values they
            // already had.
            try
            {
                // The table is set first because its SelectionChanged handler fills cboField's
                // items, which the field name on the next line must already be among to be
                // selected.
                cboTable.SelectedItem = doc.GetString("targetTable");
                cboField.SelectedItem = doc.GetString("p1");
                txtName.Text = doc.GetString("name");
                FieldEditors.SetLines(txtCodes, doc, "codes");
                FieldEditors.SetLines(txtDecodes, doc, "decodes");
                chkRegex.IsChecked = doc.GetBooleanOrFalse("regex");
                FieldEditors.LoadFilter(filterBox, doc);
            }
            catch
            {
            }
        }

        private ABuildWildDecode MakeCall(bool overwrite)
        {
            // A check box in the indeterminate state (null) counts as not checked for regex.
            return new ABuildWildDecode(txtName.Text.Trim(), cboTable.Text.Trim(), cboField.Text.Trim(), FieldEditors.Lines(txtCodes), FieldEditors.Lines(txtDecodes),
                FieldEditors.FilterOrNull(filterBox), overwrite, chkRegex.IsChecked == true);
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            // When editing a step, overwrite is always false and the edits go into the step's
            // document, not to the server.
            if (referencedScript != null)
            {
                MakeCall(false).CopyEdits(ref referencedScript.bson);
                scriptRunnerControl.ExternalUpdate(referencedScript);
                Close();
                return;
            }
            FieldEditors.Build(this, "Wild Decode", cboTable.Text.Trim(), txtName.Text.Trim(), overwrite => MakeCall(overwrite));
        }

        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
