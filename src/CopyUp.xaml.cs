/*
 * Fills the editor from a copy-up step's settings and builds new settings from the edited
 * controls. The second constructor does this for a script step and then opens the editor on that
 * step. Build hands the settings to SaveOrBuild, together with a delegate that sends them as a raw
 * CopyUp build. Choosing a source table refills the list of source fields.
 */
using BCommon;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Copy up: a field of a joined table copied to the target table. The step keeps its settings
    /// as copy down does: "p2" the source table, "p1" the source field, "targetTable" the target.
    /// </summary>
    public partial class CopyUp : FieldEditorWindow
    {
        public CopyUp(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboSourceTable, cboTargetTable);
            Load(creator);
        }

        public CopyUp(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            // Any exception while filling is swallowed, so the editor opens with whatever had been
            // set before it.
            try
            {
                cboTargetTable.SelectedItem = doc.GetString("targetTable");
                // The source table is set before the field, since its selection change refills the
                // field list that p1 is then picked from.
                cboSourceTable.SelectedItem = doc.GetString("p2");
                cboSourceField.SelectedItem = doc.GetString("p1");
                txtName.Text = doc.GetString("name");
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
                { "targetTable", cboTargetTable.Text.Trim() }, { "p2", cboSourceTable.Text.Trim() }, { "p1", cboSourceField.Text.Trim() },
                { "name", txtName.Text.Trim() }, { "dataSet", FieldEditors.SetValue(FieldEditors.FilterOrNull(filterBox)) }
            };
            SaveOrBuild("Copy Up", cboTargetTable.Text.Trim(), txtName.Text.Trim(), settings, overwrite => FieldEditors.RawBuild("CopyUp", settings, overwrite));
        }

        private void cboSourceTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboSourceField, cboSourceTable.SelectedItem as string);
        }
    }
}
