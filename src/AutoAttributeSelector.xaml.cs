/*
 * Collects a list of "table.field" entries that must all come from one table, filled by dragging
 * in a field list, a single field or a whole table, or restored from a saved BSON document. The
 * usingtable field holds the table lock, and the info placeholder stands in the list whenever it
 * is empty. RemoveInfo clears the placeholder before each add, and removals that empty the list
 * release the lock and put the placeholder back. The Up and Down labels reorder the selected
 * entries on a copy of the items, then rebuild the list and restore the selection. Every
 * constructor runs Setup before anything touches a control, then may load a saved document.
 */
using System.Windows;
using System.Collections.Concurrent;
using System.Windows.Controls;
using MongoDB.Bson;
using BCommon;
using MelvaVex.BCommon;
using System.Windows.Input;
using System.Windows.Media;
using MelvaVex.CustomControls;
using Microsoft.VisualBasic;
using MelvaVex;
using System.Windows.Media.TextFormatting;
using Telerik.Windows.Controls;
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Numerics;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Animation;

namespace MelvaVex {
    public partial class AutoAttributeSelector : Window {

        private RDatabase dataBase;
        private bool busy;
        /// <summary>
        /// Placeholder shown as a real string item in lstFields, so Contains, Count and
        /// Cast&lt;String&gt; all see it; RemoveInfo drops it only when it is the sole item.
        /// </summary>
        private const string info = "<drop fields or a table>";
        /// <summary>
        /// Set to true for the length of BuildFromBson and reset in its finally block, so it is
        /// cleared again even when loading throws part way.
        /// </summary>
        private bool noCalculate;
        private ScriptRunnerControl.ScriptEntry referencedScript;
        /// <summary>
        /// InitializeComponent must come first because it creates lstFields and gmain.
        /// SetBusy(false) gives the initial title "Aggregate Fields", and the placeholder is added
        /// last so the list starts in its empty state.
        /// </summary>
        private void Setup() {
            this.InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, this.gmain);
            Closing += FormClosing;
            this.SetBusy(false);
            this.lstFields.Items.Add(info);
        }
        /// <summary>
        /// Name of the table every listed field must belong to. Empty means no table is fixed yet,
        /// and the first loaded, dropped or picked field sets it.
        /// </summary>
        string usingtable = "";
        /// <summary>
        /// Hover colour that LabelEnter applies to the action labels.
        /// </summary>
        SolidColorBrush color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3591CF"));
        /// <summary>
        /// Resting colour that LabelLeave restores when the pointer leaves a label.
        /// </summary>
        SolidColorBrush darkSlateGray = new SolidColorBrush(Colors.DarkSlateGray);
        public AutoAttributeSelector() {
            this.Setup();
        }
        /// <summary>
        /// Reads "targetTable", an optional "dataSet" and the "fields" array, and prefixes each
        /// field with the table. For example, targetTable "sales" with fields ["qty","price"] lists
        /// "sales.qty" and "sales.price" and locks the table to "sales". Any exception ends the
        /// load with the entries added so far.
        /// </summary>
        void BuildFromBson(BsonDocument doc)
        {
            try { 
                noCalculate = true;
                string tableName = BMongoTools.GetString(doc, "targetTable");
                if (doc.Contains("dataSet"))
                    this.filterBox.SetDataSet(new TargetSet(doc["dataSet"].AsBsonDocument), false);
                List<string> featuresList = BMongoTools.BsonStringArrayToList(doc, "fields");
                // With no fields saved, the placeholder stays in the list and the first drop after
                // loading picks the table; otherwise the saved table is fixed.
                if (featuresList.Count > 0) {
                    this.RemoveInfo();
                    usingtable = tableName;
                    foreach (string s in featuresList) 
                        lstFields.Items.Add(tableName + "." + s);
                }
            } catch { 
            } finally {  
                noCalculate = false;
            }
        }
        /// <summary>
        /// Selects the first item whose Tag text equals v and leaves the selection as it was when
        /// none matches. Each item must be a ComboBoxItem with a non-null Tag, because the loop
        /// casts every item and calls Tag.ToString().
        /// </summary>
        void SelectFromTag(ComboBox cbox, string v) { 
            foreach (ComboBoxItem cbi in cbox.Items) 
                if (cbi.Tag.ToString() == v) {
                    cbox.SelectedItem = cbi;
                    return;
                }
        }
        /// <summary>
        /// Same search as SelectFromTag but matches on the item's Content text, with the same rule
        /// that every item is a ComboBoxItem.
        /// </summary>
        void SelectFromItem(ComboBox cbox, string v) {
            foreach (ComboBoxItem cbi in cbox.Items) 
                if (cbi.Content.ToString() == v) {
                    cbox.SelectedItem = cbi;
                    return;
                }
        }
        public AutoAttributeSelector(BsonDocument creator) {
            this.Setup();
            this.BuildFromBson(creator);
        }

        /// <summary>
        /// The entry is kept in referencedScript, and its bson is loaded after Setup. An exception
        /// while reading it is ignored, so the window still opens showing only the placeholder.
        /// </summary>
        public AutoAttributeSelector(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript) {
            this.referencedScript = _referencedScript;
            this.Setup();

            try {
                BsonDocument json = referencedScript.bson;
                this.BuildFromBson(json);
            } catch { 
            }
        }
        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            MainWindow.main.Focus();
        }
        /// <summary>
        /// Disables the whole window while busy and adds "-Busy" to the title, so a running step
        /// cannot be disturbed from the UI.
        /// </summary>
        void SetBusy(bool v) {
            this.busy = v;
            this.IsEnabled = !v;
            this.Title = "Aggregate Fields" + (v ? "-Busy" : "");
        }
        /// <summary>
        /// Payloads are tested in the order field list, single field, table. Field-list entries
        /// from another table are skipped without a message, while a single field or a table from
        /// another table shows a message. For example, with no table locked and the list
        /// ["a.x","b.y"], "a.x" is added and locks "a", so "b.y" is skipped.
        /// </summary>
        private void lstFields_Drop(object sender, DragEventArgs e) {
            try {
                if (GlobalDrag.IsFieldList()) {
                    List<string> list = GlobalDrag.AsFieldList();
                    if (list != null)
                        foreach (string s in list)
                            if ((s.Substring(0, s.IndexOf("."))) == usingtable || usingtable == "") {
                                // Entries already listed are skipped, so a second drop of the same
                                // field changes nothing.
                                if (!lstFields.Items.Contains(s)) {
                                    this.RemoveInfo();
                                    lstFields.Items.Add(s);
                                    if (usingtable == "")
                                        usingtable = s.Substring(0, s.IndexOf("."));
                                }
                            }
                } else if (GlobalDrag.IsField()) {
                    // An empty usingtable accepts a field from any table.
                    if (GlobalDrag.AsField().Table != usingtable && usingtable != "") {
                        MessageDialog.Show("", "Fields must belong same table.");
                        return;
                    }
                    string ss = GlobalDrag.AsField().Table + "." + GlobalDrag.AsField().Field;
                    if (!lstFields.Items.Contains(ss)) {
                        this.RemoveInfo();
                        lstFields.Items.Add(ss);

                    }
                    // The lock is set even when the field was already listed, which can only
                    // happen when the lock is already that table.
                    if (usingtable == "")
                        usingtable = GlobalDrag.AsField().Table;
                } else if (GlobalDrag.IsTable()) {
                    RTable table = GlobalDrag.AsTable().TableObject;
                    if (table.name != usingtable && usingtable != "") {
                        MessageDialog.Show("", "Dropped table does not match template table.");
                        return;
                    }
                    // A null result means the picker was cancelled, and nothing is added. The
                    // first field added from a dropped table fixes its table.
                    List<object> found = PopupCheckList.SelectNumericFields(table, false);
                    if (found != null) //cancelled
                        foreach (RField fld in found) {
                            if (!lstFields.Items.Contains(fld.GetExtendedName())) {
                                this.RemoveInfo();
                                lstFields.Items.Add(fld.GetExtendedName());
                                if (usingtable == "")
                                    usingtable = table.name;
                            }
                        }
                }
            } catch { 
            }
                 
            
        }
        /// <summary>
        /// Called before every add, so the placeholder never sits next to real fields. A list
        /// holding other items is never cleared here.
        /// </summary>
        void RemoveInfo() {
            if (lstFields.Items.Count==1 && lstFields.Items[0].ToString() == info) 
                lstFields.Items.Clear();
        }

        /// <summary>
        /// The item under the pointer is selected first, so the menu acts on the row that was
        /// clicked. The menu only opens when that leaves an item selected.
        /// </summary>
        private void lstFields_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            BTools.SelectMousedOverListBoxItemContent(lstFields, e);
            if (lstFields.SelectedValue != null) {
                ContextMenu cm = this.FindResource("cmRemovePopup") as ContextMenu;
                Login.Scale(cm);
                cm.PlacementTarget = sender as ListView;
                cm.IsOpen = true;
            }
        }
        /// <summary>
        /// The placeholder can be selected and removed too. When the list becomes empty the lock is
        /// released and the placeholder is put back.
        /// </summary>
        private void miRemove_Click(object sender, RoutedEventArgs e) {
            if (lstFields.SelectedItem != null) {
                lstFields.Items.RemoveAt(lstFields.SelectedIndex);
            }
            if (lstFields.Items.Count == 0) {
                usingtable = "";
                lstFields.Items.Add(info);
            }
        }
        /// <summary>
        /// Empties the list in one step and restores the same state Setup leaves.
        /// </summary>
        private void miClear_Click(object sender, RoutedEventArgs e) {
            usingtable = "";
            lstFields.Items.Clear();
            lstFields.Items.Add(info);
        }
        private void LabelLeave(object sender, MouseEventArgs e) {
            Label l = sender as Label;
            if (l != null) l.Foreground = darkSlateGray;
        }
        private void LabelEnter(object sender, MouseEventArgs e) {
            Label l = sender as Label;
            if (l != null) l.Foreground = color;
        }
        /// <summary>
        /// Removes a single selection by index. A multi-selection is copied to a list first,
        /// because removing items changes SelectedItems while it is being read. As with Remove,
        /// emptying the list releases the table lock and shows the placeholder again.
        /// </summary>
        private void lblDelete_MouseDown(object sender, MouseButtonEventArgs e) {
            // A negative SelectedIndex means nothing is selected, so there is nothing to delete.
            if (lstFields.SelectedIndex < 0) return;
            int selectedCount = lstFields.SelectedItems.Count;
            if (selectedCount == 1) {
                
                int index = lstFields.SelectedIndex;
                lstFields.Items.RemoveAt(index);
                
            } else if (selectedCount > 1) {
                
                List<Object> selectedItems = lstFields.SelectedItems.Cast<Object>().Select(item => item).ToList();
                if (selectedItems.Count > 0) {
                    
                    for (int i = 0; i < selectedItems.Count; i++) {
                        Object item = selectedItems[i];
                        lstFields.Items.Remove(item);
                    }
                }
            }
            if (lstFields.Items.Count == 0) {
                usingtable = "";
                lstFields.Items.Add(info);
            }
        }

        /// <summary>
        /// Moves each selected entry up one place, working from the top down, so a run of adjacent
        /// selections moves as a block. For example, [a,b,c] with b and c selected becomes [b,a,c]
        /// and then [b,c,a]. An entry already at index 0 stays where it is.
        /// </summary>
        private void lblUp_MouseDown(object sender, MouseButtonEventArgs e) {
            if (lstFields.SelectedItems.Count > 0) {
                // Works on a copy because lstFields is cleared and rebuilt afterwards. Every item
                // must be a string, and the placeholder is one as well.
                List<String> allItems = lstFields.Items.Cast<String>().Select(item => item).ToList();

                // This returns a list of the selected items sorted by there index.
                List<string> selected = GetOrderedItemsSelectedItems(allItems);
                foreach (string item in selected) 
                {
                    int index = allItems.IndexOf(item);
                    if (index > 0) {
                        string temp = allItems[index];
                        allItems.RemoveAt(index);
                        allItems.Insert(index - 1, temp); 
                    }
                }
                
                // Repopulate the listbox and reselect the items, select items here will select the dynamic objects only.
                RePopulateAndReSelect(allItems, selected);
            }
        }

        /// <summary>
        /// Mirror of the Up handler that moves entries down, processing the bottom selection first.
        /// The bound lstFields.Items.Count - 1 equals the last index of allItems, because the copy
        /// has the same count.
        /// </summary>
        private void lblDown_MouseDown(object sender, MouseButtonEventArgs e) {
            
            if (lstFields.SelectedItems.Count > 0) {
                List<String> allItems = lstFields.Items.Cast<String>().Select(item => item).ToList();

                // This returns a list of the selected items sorted by there index.
                List<string> selected = GetOrderedItemsSelectedItems(allItems);
                // Must work backwards or they multiple items will be on top of each other.
                selected.Reverse();
                foreach (string item in selected) {
                    
                    int index = allItems.IndexOf(item);
                    if (index < lstFields.Items.Count - 1) {
                        string temp = allItems[index];
                        allItems.RemoveAt(index);
                        allItems.Insert(index + 1, temp); 
                    }
                }
                
                // Repopulate the listbox and reselect the items, select items here will select the dynamic objects only.
                RePopulateAndReSelect(allItems, selected);
            }
        }

        /// <summary>
        /// SelectedItems is in the order the items were picked, so walking the full list gives the
        /// selections sorted by position. The move loops depend on that order.
        /// </summary>
        private List<string> GetOrderedItemsSelectedItems(List<string> all) {
            List<string> selected = lstFields.SelectedItems.Cast<String>().Select(item => item).ToList();
            List<string> ret = new List<string>();
            foreach (string item in all) {
                if (selected.Contains(item))
                    ret.Add(item);
            }
            return ret;
        }

        /// <summary>
        /// Clearing the items also drops the selection, so each moved entry is selected again
        /// afterwards. The view scrolls only to the first one re-selected, which is the topmost
        /// after Up and the bottom one after Down.
        /// </summary>
        private void RePopulateAndReSelect(List<string> all, List<string> orderedItemsToMove) {
            lstFields.Items.Clear();
            foreach (string item in all) 
                lstFields.Items.Add(item);
            lstFields.Items.Refresh();
            
            foreach (string item in orderedItemsToMove) {
                lstFields.SelectedItems.Add(item);
                if (lstFields.SelectedItems.Count == 1) {
                    lstFields.ScrollIntoView(lstFields.SelectedItems[0]);
                }
            }
        }

        private void btnTest_Click(object sender, RoutedEventArgs e) {
        }
    }
}
