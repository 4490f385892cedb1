/*
 * Edits a banded field whose bands are listed by hand: labels, lows and highs each go in their own
 * text box. The window starts empty, on a given field through SetStartup, or from saved settings.
 * Building stores the three line lists as arrays with "auto" set to false, and hands the same
 * lists to the banding call through SaveOrBuild.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Banded field: each value of the numeric field falls in the band whose low and high hold it
    /// and takes that band's label.
    /// </summary>
    public partial class AddCustomBanded : FieldEditorWindow
    {
        public AddCustomBanded()
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
        }

        public AddCustomBanded(BsonDocument creator) : this()
        {
            Load(creator);
        }

        public AddCustomBanded(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        /// <summary>
        /// Starts on the field, with the given name (the field's own name plus "_band" when blank).
        /// </summary>
        public void SetStartup(string name, RField field)
        {
            // The table goes first so its change handler can fill cboField before the field is
            // selected. With field "price" and a blank name, the name becomes "price_band".
            cboTable.SelectedItem = field.table.name;
            cboField.SelectedItem = field.name;
            txtName.Text = string.IsNullOrEmpty(name) ? field.name + "_band" : name;
        }

        void Load(BsonDocument doc)
        {
            try
            {
                // Table before field for the same reason: cboField only holds the table's fields
                // after the table changes.
                cboTable.SelectedItem = doc.GetString("targetTable");
                cboField.SelectedItem = doc.GetString("p1");
                txtName.Text = doc.GetString("name");
                FieldEditors.SetLines(txtLabels, doc, "label");
                FieldEditors.SetLines(txtLows, doc, "low");
                FieldEditors.SetLines(txtHighs, doc, "high");
                FieldEditors.LoadFilter(filterBox, doc);
            }
            catch
            {
            }
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            string table = cboTable.Text.Trim();
            string field = cboField.Text.Trim();
            string name = txtName.Text.Trim();
            TargetSet ts = FieldEditors.FilterOrNull(filterBox);
            // The lines are read from the boxes twice, once into the settings arrays and once
            // straight into the banding call; both readings take the same text at the moment of
            // the click.
            SaveOrBuild("Banded", table, name, new BsonDocument
            {
                { "targetTable", table }, { "p1", field }, { "name", name }, { "auto", false },
                { "label", FieldEditors.Lines(txtLabels).ArrayToBSonArray() },
                { "low", FieldEditors.Lines(txtLows).ArrayToBSonArray() },
                { "high", FieldEditors.Lines(txtHighs).ArrayToBSonArray() },
                { "dataSet", FieldEditors.SetValue(ts) }
            }, overwrite => new ABuildBespokeBanding(name, table, field,
                FieldEditors.Lines(txtLabels), FieldEditors.Lines(txtLows), FieldEditors.Lines(txtHighs), ts, overwrite));
        }

        /// <summary>
        /// Changing the table refills cboField with that table's fields.
        /// </summary>
        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
