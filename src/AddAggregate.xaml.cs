/*
 * Edits an aggregate field: a function over a field of a joined table, placed on the primary
 * table. A fresh window starts on the given tables and field, and a window opened from settings
 * parses them in Load. The build button turns the choices back into settings and a server call for
 * SaveOrBuild.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Aggregate field on the primary table: the function (sum, min, max, avg, count) of a field of
    /// the joined table, or the count of its rows.
    /// </summary>
    public partial class AddAggregate : FieldEditorWindow
    {
        /// <summary>
        /// Empty until Load reads a saved target table; while it is empty, the primary table stands
        /// as the target in the saved settings.
        /// </summary>
        private string targetTable = "";

        public AddAggregate(RTable primaryTable, RTable table, RField field)
        {
            Setup();
            if (primaryTable != null)
                cboPrimaryTable.SelectedItem = primaryTable.name;
            if (table != null)
                cboTable.SelectedItem = table.name;
            if (field != null)
                cboField.SelectedItem = field.name;
        }

        public AddAggregate(BsonDocument creator)
        {
            Setup();
            Load(creator);
        }

        public AddAggregate(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Setup()
        {
            InitializeComponent();
            Setup(gmain, txtName, cboPrimaryTable, cboTable);
        }

        /// <summary>
        /// "p2" holds the field as table.field, or the table alone for a count of its rows.
        /// </summary>
        void Load(BsonDocument doc)
        {
            try
            {
                targetTable = doc.GetString("targetTable");
                cboPrimaryTable.SelectedItem = doc.GetString("p1");
                string p2 = doc.GetString("p2");
                // Splits at the first dot, so "orders.amount" gives table "orders" and field
                // "amount"; "orders" alone has no dot and leaves the field list as it is.
                int dot = p2.IndexOf('.');
                cboTable.SelectedItem = dot < 0 ? p2 : p2.Substring(0, dot);
                if (dot >= 0)
                    cboField.SelectedItem = p2.Substring(dot + 1);
                cboFunction.Text = doc.GetStringOrDefault("function", "sum");
                txtName.Text = doc.GetString("name");
                FieldEditors.LoadFilter(filterBox, doc);
            }
            catch
            {
            }
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            string primary = cboPrimaryTable.Text.Trim();
            string table = cboTable.Text.Trim();
            // A blank field turns the aggregate into a row count. With table "orders" and no
            // field, p2 is "orders" and the function is "count", whatever cboFunction shows; with
            // field "amount", p2 is "orders.amount" and the chosen function is kept.
            string field = cboField.Text.Trim() == "" ? table : table + "." + cboField.Text.Trim();
            string function = cboField.Text.Trim() == "" ? "count" : cboFunction.Text.Trim();
            string name = txtName.Text.Trim();
            TargetSet ts = FieldEditors.FilterOrNull(filterBox);
            SaveOrBuild("Aggregate", targetTable == "" ? primary : targetTable, name, new BsonDocument
            {
                { "targetTable", targetTable == "" ? primary : targetTable }, { "p1", primary }, { "p2", field },
                { "function", function }, { "name", name }, { "dataSet", FieldEditors.SetValue(ts) }
            }, overwrite => new ABuildAggregate(UISystem.activeproject, targetTable, primary, field, function, name, ts, overwrite));
        }

        /// <summary>
        /// Refills the field list whenever the joined table changes, so the list only offers fields
        /// of that table.
        /// </summary>
        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEditors.FillFields(cboField, cboTable.SelectedItem as string);
        }
    }
}
