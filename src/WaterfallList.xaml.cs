/*
 * Edits a waterfall field. The definition document's parallel values and datasets arrays become
 * WaterfallSet items in a list, more data sets can be dropped on it, and the list in its current
 * order is collected into an ABuildWaterfall call. That call either rewrites the script step the
 * window was opened on or is handed to FieldEditors.Build to create the field.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Waterfall field (a data-set decode): each record takes the value of the first data set in
    /// the list that holds it. The values are typed into the list; data sets are dropped onto it.
    /// </summary>
    public partial class WaterfallList : FieldEditorWindow
    {
        public WaterfallList(BsonDocument creator)
        {
            InitializeComponent();
            Setup(gmain, txtName, cboTable);
            Load(creator);
        }

        public WaterfallList(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) : this(_referencedScript.bson)
        {
            OpenOnStep(_scriptRunnerControl, _referencedScript, btnBuild);
        }

        void Load(BsonDocument doc)
        {
            try
            {
                cboTable.SelectedItem = doc.GetString("targetTable");
                txtName.Text = doc.GetString("name");
                chkHits.IsChecked = doc.GetBooleanOrFalse("hits");
                chkPrefix.IsChecked = doc.GetBooleanOrFalse("prefix");
                // Both arrays are needed; entry i of values names data set i, and the loop stops
                // at the shorter array, so with 3 values and 2 data sets only 2 items are added.
                if (doc.Contains("values") && doc.Contains("datasets"))
                {
                    BsonArray values = doc["values"].AsBsonArray;
                    BsonArray sets = doc["datasets"].AsBsonArray;
                    for (int i = 0; i < values.Count && i < sets.Count; i++)
                        AddSet(values[i].ToString(), new TargetSet(sets[i].AsBsonDocument));
                }
            }
            catch
            {
            }
        }

        private void AddSet(string name, TargetSet set)
        {
            // Each item shows its value name as editable text and keeps the data set itself in
            // detail; the tooltip is the set's text form.
            lstSets.Items.Add(new WaterfallSet { name = name, detail = set, Text = name, MinWidth = 200, ToolTip = set.GetAsString(0) });
        }

        private void lstSets_Drop(object sender, DragEventArgs e)
        {
            BsonDocument set = GlobalDrag.GrabTargetSet();
            // When nothing droppable is on the global drag, the event is left unhandled.
            if (set == null)
                return;
            e.Handled = true;
            GlobalDrag.DraggedTargetSet dragged = GlobalDrag.AsTargetSet();
            // An unnamed drop is named by its future position: with two items already listed it
            // becomes "Value 3".
            AddSet(dragged != null && !string.IsNullOrEmpty(dragged.Name) ? dragged.Name : "Value " + (lstSets.Items.Count + 1), new TargetSet(set));
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lstSets.SelectedItem != null)
                lstSets.Items.Remove(lstSets.SelectedItem);
        }

        /// <summary>
        /// The value names are read back from their boxes, as typed.
        /// </summary>
        private ABuildWaterfall MakeCall(bool overwrite)
        {
            // Each item's name is overwritten in place with its trimmed text, even if the call is
            // then not used.
            List<WaterfallSet> sets = new List<WaterfallSet>();
            foreach (WaterfallSet s in lstSets.Items)
            {
                s.name = s.Text.Trim();
                sets.Add(s);
            }
            return new ABuildWaterfall(txtName.Text.Trim(), cboTable.Text.Trim(), sets, chkHits.IsChecked == true, chkPrefix.IsChecked == true, overwrite);
        }

        private void btnBuild_Click(object sender, RoutedEventArgs e)
        {
            // When editing a step, overwrite is always false and the edits go into the step's
            // document instead of being built.
            if (referencedScript != null)
            {
                MakeCall(false).CopyEdits(ref referencedScript.bson);
                scriptRunnerControl.ExternalUpdate(referencedScript);
                Close();
                return;
            }
            FieldEditors.Build(this, "Waterfall", cboTable.Text.Trim(), txtName.Text.Trim(), overwrite => MakeCall(overwrite));
        }
    }
}
