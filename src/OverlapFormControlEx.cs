/*
 * Builds an overlap request from data sets dropped onto a list and shows its result through the
 * base result form. Dropped sets are held in sets, in list order, and ShowSetup rebuilds the list
 * box from it, so a list index is also an index into sets. BuildCall turns sets, the base data set
 * and the chosen table into one AOverlap call. WriteDefinition and ReadDefinition store and
 * restore the same sets and table in a report definition. The control panel's export, Venn and
 * help buttons act on the current result and sets.
 */
using BCommon;
using DJClasses;
using DJServer.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// The overlap of data sets: how many records each dropped set holds, alone and together with
    /// the others, within the data set (or all records), counted at the table chosen (or where the
    /// sets lie), in one Overlap job.
    /// </summary>
    public class OverlapFormControlEx : RequestFormControl
    {
        protected List<NonUIOverlapSetsEntry> sets = new List<NonUIOverlapSetsEntry>();
        /// <summary>
        /// The most sets a drop accepts; 0 means no limit, since Sets_Drop checks it only when it
        /// is above 0.
        /// </summary>
        protected int maxSets = 0;
        private readonly ListBox lstSets = new ListBox { MinWidth = 200, MinHeight = 26, Margin = new Thickness(2), AllowDrop = true };
        private readonly ComboBox cbTable = new ComboBox { MinWidth = 120, Margin = new Thickness(2) };
        /// <summary>
        /// The table to count at, or "" for none; BuildCall sends "" as null.
        /// </summary>
        private string resolveTable = "";
        protected readonly GridOverlapControlPanel controlPanel = new GridOverlapControlPanel();

        public OverlapFormControlEx() : this(null)
        {
        }

        public OverlapFormControlEx(Report report) : this("Overlap", report)
        {
        }

        protected OverlapFormControlEx(string title, Report report) : base(title, report)
        {
            setupPanel.Children.Add(new Label { Content = "Sets:", VerticalAlignment = VerticalAlignment.Center });
            setupPanel.Children.Add(lstSets);
            Button remove = new Button { Content = "Remove", Margin = new Thickness(2) };
            setupPanel.Children.Add(remove);
            setupPanel.Children.Add(new Label { Content = "Count at:", VerticalAlignment = VerticalAlignment.Center });
            setupPanel.Children.Add(cbTable);
            // This empty first entry stands for no table, and ShowSetup falls back to it when the
            // stored table is not listed.
            cbTable.Items.Add("");
            if (UIStructure.database != null)
            {
                foreach (RTable t in UIStructure.database.GetSortedTables())
                    cbTable.Items.Add(t.name);
            }
            // ShowSetup also sets SelectedItem, so this handler runs then too; a missing selection
            // becomes "".
            cbTable.SelectionChanged += (s, e) => resolveTable = cbTable.SelectedItem as string ?? "";
            // The panel's buttons that this tool has no job for are hidden.
            setupPanel.Children.Add(controlPanel);
            controlPanel.SetCallback(ControlPanel_Click);
            foreach (string b in new[] { "T1", "T2", "T3", "Rotate", "Heat", "Settings" })
                controlPanel.SetButtonVisibility(b, Visibility.Collapsed);
            controlPanel.SetFilterIcon(null);
            lstSets.Drop += Sets_Drop;
            remove.Click += (s, e) =>
            {
                if (lstSets.SelectedIndex >= 0)
                {
                    // The list was filled from sets in the same order, so the selected row's index
                    // removes the matching set.
                    sets.RemoveAt(lstSets.SelectedIndex);
                    ShowSetup();
                }
            };
        }

        private void ControlPanel_Click(object sender, MouseButtonEventArgs e)
        {
            // Buttons are told apart by the Label's Name; any other sender or name does nothing.
            switch ((sender as Label)?.Name)
            {
                case "T10":
                    BTools.ExportModelToExcel(resultModel);
                    break;
                case "GenericExport":
                    BTools.ExportModelToParquet(resultModel);
                    break;
                case "AsVenn":
                    // The Venn takes the first three sets.
                    VennControl venn = new VennControl();
                    // With fewer than three sets the Venn gets all of them, and none when sets is
                    // empty.
                    venn.sets.AddRange(sets.GetRange(0, System.Math.Min(3, sets.Count)));
                    venn.resolveTable = resolveTable;
                    // The Venn gets this form's data set only when one is set.
                    if (dataSetBox.GetDocumentOrNull() != null)
                        venn.dataSetBox.SetDataSet(new TargetSet(dataSetBox.GetDocumentOrNull()), true);
                    venn.ShowSetup();
                    MainWindow.OpenWindowOrTab("Venn", venn);
                    venn.Calculate();
                    break;
                case "Help":
                    UISystem.OpenInlineHelp(GetType().Name);
                    break;
            }
        }

        protected override void ShowModel(DataTableModel model)
        {
            base.ShowModel(model);
            // After the base draws the result, the filter icon shows the data set as text; the
            // constructor set it to null.
            controlPanel.SetFilterIcon(IFCGetDatasetAsText());
        }

        private void Sets_Drop(object sender, DragEventArgs e)
        {
            BsonDocument ts = DroppedDataSet();
            // A drop that carries no data set, or that would go past maxSets, is left unhandled.
            if (ts == null || (maxSets > 0 && sets.Count >= maxSets))
                return;
            e.Handled = true;
            GlobalDrag.DraggedTargetSet dragged = GlobalDrag.GetDraggedObject() as GlobalDrag.DraggedTargetSet;
            // The name is the drag's given name when it is not "", else its Name, else a simple
            // name taken from the data set. For example, with two sets already held and no name
            // found, the fallback below gives "Set 3".
            string name = dragged != null && dragged.givenName != "" ? dragged.givenName : (dragged != null && !string.IsNullOrEmpty(dragged.Name) ? dragged.Name : new TargetSet(ts).GetPossibleSimpleName());
            if (string.IsNullOrEmpty(name))
                name = "Set " + (sets.Count + 1).ToString();
            sets.Add(new NonUIOverlapSetsEntry(name, ts));
            ShowSetup();
        }

        protected override void ShowSetup()
        {
            lstSets.Items.Clear();
            foreach (NonUIOverlapSetsEntry s in sets)
                lstSets.Items.Add(s.name);
            // When the combo does not list the stored table, the empty entry is selected, and the
            // handler then sets resolveTable to "".
            cbTable.SelectedItem = cbTable.Items.Contains(resolveTable) ? resolveTable : "";
        }

        protected override ABase BuildCall(BsonDocument dataSet)
        {
            // With no sets there is no call to build.
            if (sets.Count == 0)
                return null;
            AOverlap call = new AOverlap();
            call.project = UISystem.activeproject;
            // This is a copy of the list, so sets added or removed later do not change this call's
            // sets.
            call.dataSets = new List<NonUIOverlapSetsEntry>(sets);
            call.baseSet = dataSet;
            call.sortMode = 2;
            call.resolveTable = resolveTable != "" ? resolveTable : null;
            return call;
        }

        protected override DataTableModel ModelOf(ABase call)
        {
            // Expects the call that BuildCall made.
            return (call as AOverlap).GetModel();
        }

        protected override void WriteDefinition(BsonDocument def)
        {
            BsonArray a = new BsonArray();
            foreach (NonUIOverlapSetsEntry s in sets)
                a.Add(new BsonDocument { { "name", s.name }, { "dataSet", s.targetSet } });
            def["sets"] = a;
            def["table"] = resolveTable;
        }

        protected override void ReadDefinition(BsonDocument def)
        {
            sets = new List<NonUIOverlapSetsEntry>();
            // Entries that are not documents, or that have no dataSet document, are skipped; a
            // missing name reads as "".
            if (def.Contains("sets") && def["sets"].IsBsonArray)
            {
                foreach (BsonValue v in def["sets"].AsBsonArray)
                {
                    if (v.IsBsonDocument && v.AsBsonDocument.GetDocumentOrNull("dataSet") != null)
                        sets.Add(new NonUIOverlapSetsEntry(v.AsBsonDocument.GetStringOrDefault("name", ""), v.AsBsonDocument["dataSet"].AsBsonDocument));
                }
            }
            // A definition without "table" reads as no table.
            resolveTable = def.GetStringOrDefault("table", "");
        }
    }
}
