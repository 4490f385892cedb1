/*
 * An editor window for a decode field, loaded from a saved settings document or started from a
 * chosen field, and built or saved through the FieldEditorWindow base. One test picks the kind: a
 * non-empty workbook box makes it an Excel decode, otherwise it is inline. Build writes the keys
 * that Load reads, adding either the Excel keys or the code and decode lists. SaveOrBuild then
 * gets a factory that makes the matching request for the overwrite flag it supplies.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Decode field: each code of the field becomes its decode (an inline decode), or the codes
    /// and decodes are read from two columns of an Excel worksheet on the server (an Excel decode)
    /// when a workbook is given.
    /// </summary>
    public partial class DInline : FieldEditorWindow
    {
        public DInline()
        {
            InitializeComponent();
            // Setup is handed the main grid, name box and table box, so it has to run after
            // InitializeComponent has created them.
            Setup(gmain, txtName, cboTable);
        }

        public DInline(BsonDocument creator) : this()
        {
            Load(creator);
        }

        /// <summary>
        /// The referenced step's document is loaded first through the chained constructor, then the
        /// window opens on that step with btnBuild passed along.
        /// </summary>
        public DInline(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        /// <summary>
        /// Starts on the field: its table and the field chosen, named after it.
        /// </summary>
        public void SetStartup(RField field)
        {
            // The table goes first because its SelectionChanged handler refills the field list;
            // only after that can the field be selected.
            cboTable.SelectedItem = field.table.name;
            cboField.SelectedItem = field.name;
            txtName.Text = field.name + "_decode";
        }

        void Load(BsonDocument doc)
        {
            try
            {
                // Table before field for the same reason as in SetStartup. The empty catch means
                // any exception stops loading at that point, and boxes already set keep their
                // values.
                cboTable.SelectedItem = doc.GetString("targetTable");
                cboField.SelectedItem = doc.GetString("p1");
                txtName.Text = doc.GetString("name");
                FieldEditors.SetLines(txtCodes, doc, "codes");
                FieldEditors.SetLines(txtDecodes, doc, "decodes");
                txtDefault.Text = doc.GetString("defaultDecode");
                chkForceString.IsChecked = doc.GetBooleanOrFalse("forceString");
                // Excel keys are read only for an exceldecode document, while codes, decodes and
                // the default are read for both kinds.
                if (doc.GetString("function") == "exceldecode")
                {
                    expExcel.IsExpanded = true;
                    txtWorkbook.Text = doc.GetString("workbook");
                    txtWorksheet.Text = doc.GetString("worksheet");
                    txtCodeColumn.Text = doc.GetString("codeColumn");
                    txtDecodeColumn.Text = doc.GetString("decodeColumn");
                    // A document without a row key shows 1.
                    txtRow.Text = doc.GetIntegerOrDefault("row", 1).ToString();
                    chkWild.IsChecked = doc.GetBooleanOrFalse("wild");
                    chkRegex.IsChecked = doc.GetBooleanOrFalse("regex");
                }
                FieldEditors.LoadFilter(filterBox, doc);
            }
            catch
            {
            }
        }

        private bool IsExcel()
        {
            return txtWorkbook.Text.Trim() != "";
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            string table = cboTable.Text.Trim();
            string field = cboField.Text.Trim();
            string name = txtName.Text.Trim();
            // A row that does not parse becomes 0, since TryParse sets its out value to 0 on
            // failure.
            int.TryParse(txtRow.Text.Trim(), out int row);
            TargetSet ts = FieldEditors.FilterOrNull(filterBox);
            BsonDocument settings = new BsonDocument
            {
                { "targetTable", table }, { "p1", field }, { "name", name },
                { "forceString", chkForceString.IsChecked == true }, { "dataSet", FieldEditors.SetValue(ts) }
            };
            // For an Excel decode the codes, decodes and default boxes are not written; for an
            // inline one the Excel boxes are not.
            if (IsExcel())
            {
                settings.AddRange(new BsonDocument
                {
                    { "function", "exceldecode" }, { "workbook", txtWorkbook.Text.Trim() }, { "worksheet", txtWorksheet.Text.Trim() },
                    { "codeColumn", txtCodeColumn.Text.Trim() }, { "decodeColumn", txtDecodeColumn.Text.Trim() }, { "row", row },
                    { "wild", chkWild.IsChecked == true }, { "regex", chkRegex.IsChecked == true }
                });
                // The request is made in a lambda so SaveOrBuild can choose overwrite; it uses the
                // same parsed row as the settings.
                SaveOrBuild("Decode", table, name, settings, overwrite => new ABuildExcelDecode(name, table, field, txtWorkbook.Text.Trim(), txtWorksheet.Text.Trim(),
                    txtCodeColumn.Text.Trim(), txtDecodeColumn.Text.Trim(), row, ts, overwrite, chkForceString.IsChecked == true, chkWild.IsChecked == true, chkRegex.IsChecked == true));
            }
            else
            {
                settings.AddRange(new BsonDocument
                {
                    { "function", "inlinedecode" }, { "codes", FieldEditors.Lines(txtCodes).ArrayToBSonArray() },
                    { "decodes", FieldEditors.Lines(txtDecodes).ArrayToBSonArray() }, { "defaultDecode", txtDefault.Text }
                });
                SaveOrBuild("Decode", table, name, settings, overwrite => new ABuildInlineDecode(name, table, field, FieldEditors.Lines(txtCodes), FieldEditors.Lines(txtDecodes),
                    ts, overwrite, chkForceString.IsChecked == true, txtDefault.Text));
            }
        }

        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When nothing is selected, or the selection is not a string, FillFields is given
            // null.
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
