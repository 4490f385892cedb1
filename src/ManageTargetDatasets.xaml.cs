/*
 * Shows an ordered list of named target datasets in a grid, lets the user add, rename, reorder,
 * reverse and delete them, and records whether the user pressed save. A caller first runs
 * EditingCollection or EditingDataSetCollection to fill the public `sets` list from a BSON array.
 * After that, every edit mutates `sets` and then rebinds lstDatasets, so the list order is the
 * display order. Drag and drop onto the grid can add datasets built from fields, dataset
 * collections or other dragged items. Nothing is written back to the BSON here; callers see `sets`
 * and `wasSaved`.
 */
using BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace MelvaVex
{
    public partial class ManageTargetDatasets : Window
    {

        private RDatabase dataBase;
        /// <summary>
        /// Context menu taken from the window resources; it opens on right-click when a row is
        /// selected.
        /// </summary>
        private ContextMenu cmOptions;
        /// <summary>
        /// Array read by a loader; btnSave_Click treats null as "nothing loaded" and does nothing.
        /// </summary>
        MongoDB.Bson.BsonArray external;
        /// <summary>
        /// Set to true just before btnSave_Click closes the window, so a caller can tell a save
        /// from any other close.
        /// </summary>
        public bool wasSaved = false;



        /// <summary>
        /// Backing list for the grid; lblReorder_MouseDown replaces this instance, so a reference
        /// taken earlier keeps the old order.
        /// </summary>
        public List<WaterfallSet> sets = new List<WaterfallSet>();

        private SolidColorBrush color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3591CF"));
        private SolidColorBrush darkSlateGray = new SolidColorBrush(Colors.DarkSlateGray);
        /// <summary>
        /// Overwritten by each loader with the key it read.
        /// </summary>
        public String datasetskey = "targetDataSets";
        private MongoDB.Bson.BsonDocument segmentFilter;
        private int hoveredIndex = -1;

        /// <summary>
        /// Wraps each array element whole in a TargetSet, with its string "name" as the label. A
        /// missing key or wrong BSON type throws and yields false, but rows added before the throw
        /// stay in `sets`. Rows are appended, not cleared, so a second call adds duplicates.
        /// </summary>
        public bool EditingCollection(MongoDB.Bson.BsonDocument doc, String key = "targetDataSets")
        {

            try
            {
                this.datasetskey = key;
                external = doc[key].AsBsonArray;
                foreach (MongoDB.Bson.BsonDocument element in external)
                {
                    WaterfallSet set = new WaterfallSet();
                    set.name = element["name"].AsString;
                    set.detail = new TargetSet(element);
                    sets.Add(set);
                }
                lstDatasets.ItemsSource = sets;
                lstDatasets.Rebind();
                Title = "Edit Target DataSets";


                // The segment filter is optional: its "field" fills segmentField, and a "dataSet"
                // subdocument, when present, loads into segmentFilterBox. A segmentFilter that is
                // not a document throws and the method returns false.
                if(doc.Contains("segmentFilter"))
                {
                    segmentFilter = doc["segmentFilter"].AsBsonDocument;
                    if(segmentFilter !=null)
                    {
                        segmentField.Text = BMongoTools.GetString(segmentFilter, "field");

                        if(segmentFilter.Contains("dataSet") && segmentFilter["dataSet"].IsBsonDocument)
                        {
                            this.segmentFilterBox.SetDataSet(new TargetSet(segmentFilter["dataSet"].AsBsonDocument));
                            
                        }

                    }
                }



                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Source document given to EditingDataSetCollection, kept for the life of the window.
        /// </summary>
        private MongoDB.Bson.BsonDocument srcDocument;
        /// <summary>
        /// Same as EditingCollection except that each element's "dataSet" subdocument builds the
        /// TargetSet. For example, {name:"A", dataSet:{...}} becomes a row named "A" whose detail
        /// comes from the inner document.
        /// </summary>
        public bool EditingDataSetCollection(MongoDB.Bson.BsonDocument doc, String key = "targetDataSets")
        {

            try
            {
                this.srcDocument = doc;
                this.datasetskey = key;
                external = doc[key].AsBsonArray;
                foreach (MongoDB.Bson.BsonDocument element in external)
                {
                    WaterfallSet set = new WaterfallSet();
                    set.name = element["name"].AsString;
                    set.detail = new TargetSet(element["dataSet"].AsBsonDocument);
                    sets.Add(set);
                }
                lstDatasets.ItemsSource = sets;
                lstDatasets.Rebind();
                Title = "Edit DataSet Collection";


                if (doc.Contains("segmentFilter"))
                {
                    segmentFilter = doc["segmentFilter"].AsBsonDocument;
                    if (segmentFilter != null)
                    {
                        segmentField.Text = BMongoTools.GetString(segmentFilter, "field");

                        if (segmentFilter.Contains("dataSet") && segmentFilter["dataSet"].IsBsonDocument)
                        {
                            this.segmentFilterBox.SetDataSet(new TargetSet(segmentFilter["dataSet"].AsBsonDocument));
                        }

                    }
                }

                
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Wires the segment field's drag handlers and returns focus to the main window on close.
        /// </summary>
        public ManageTargetDatasets()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            this.Closing += FormClosing;
            cmOptions = FindResource("cmOptions") as ContextMenu;
            Login.Scale(cmOptions);


            // Marking the preview drag-over as handled keeps the control's own drag handling from
            // taking over, so SegmentField_Drop can run.
            this.segmentField.PreviewDragOver += SegmentField_PreviewDragOver;
            this.segmentField.Drop += SegmentField_Drop;
            
        }

        /// <summary>
        /// Accepts only dragged fields, writing their extended name into the text; any exception is
        /// swallowed and leaves the text unchanged.
        /// </summary>
        private void SegmentField_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (GlobalDrag.IsField())
                {
                    this.segmentField.Text = GlobalDrag.AsField().FieldObject.GetExtendedName();
                }
            }
            catch
            {

            }
        }
        private void SegmentField_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        /// <summary>
        /// Hover styling: restores the normal label colour, while LabelEnter switches to the accent
        /// colour.
        /// </summary>
        private void LabelLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Label label = sender as Label;
            if (label != null)
            {
                label.Foreground = darkSlateGray;
            }
        }

        private void LabelEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Label label = sender as Label;
            if (label != null)
            {
                label.Foreground = color;
            }
        }
        /// <summary>
        /// Marks drag-over as handled at grid level in both the preview and the bubbling phase.
        /// </summary>
        private void grdMain_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void grdMain_DragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Moves the selection up one place. For example, a row at index 2 is removed and
        /// reinserted at 1; no selection or the first row changes nothing.
        /// </summary>
        private void lblUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int index = sets.IndexOf(lstDatasets.SelectedItem as WaterfallSet);
            if ((index != -1) && index != 0)
            {
                WaterfallSet wsSelectedInfo = sets[index];
                sets.RemoveAt(index);
                sets.Insert(index - 1, wsSelectedInfo);
                lstDatasets.Rebind();
            }
        }

        private void lblDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int index = sets.IndexOf(lstDatasets.SelectedItem as WaterfallSet);
            // The bound is the grid's item count, which matches `sets`, so the last row stays put.
            if ((index != -1) && index != lstDatasets.Items.Count - 1)
            {
                WaterfallSet wsSelectedInfo = sets[index];
                sets.RemoveAt(index);
                sets.Insert(index + 1, wsSelectedInfo);
                lstDatasets.Rebind();
            }
        }

        private void lblDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int index = sets.IndexOf(lstDatasets.SelectedItem as WaterfallSet);
            if (index != -1)
            {
                sets.RemoveAt(index);
                lstDatasets.Rebind();
            }
        }

        /// <summary>
        /// Shows the copy cursor while dragging over the list.
        /// </summary>
        private void lstDatasets_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects =DragDropEffects.Copy; 

        }





        /// <summary>
        /// Adds every entry of a dragged dataset collection after the user confirms, stopping once
        /// `sets` holds 100. With 95 rows and a 10-entry collection, 5 are added. Errors are
        /// swallowed, and rows added before a failure remain.
        /// </summary>
        private void DropCollection(GlobalDrag.DraggedTargetCollection draggedTargetCollection)
        {
            try
            {
                AGetDataSetCollections.DatasetCollection collection = AGetDataSetCollections.DatasetCollection.Create(draggedTargetCollection.collection);
                if (collection == null) return;
                if (MessageDialog.Show("", "Are you sure you want to add entire collection?", "Add All") != MessageBoxResult.OK)
                    return;
                foreach (var entry in collection.entries)
                {
                    if (sets.Count >= 100) break;
                    sets.Add(new WaterfallSet()
                    {
                        name = entry.name,
                        detail = new TargetSet(entry.dataSet)
                    });

                }
                lstDatasets.ItemsSource = sets;
                lstDatasets.Rebind();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Handles drops in a fixed order: a field with discrete values first, then the row limit,
        /// then whole collections, then any other dragged item. The flag from
        /// ForceDraggedFlagToTargetSet is read first and later decides whether to check for name
        /// clashes.
        /// </summary>
        private void lstDatasets_Drop(object sender, DragEventArgs e)
        {
            bool wasDraggedFieldOrCollection = GlobalDrag.ForceDraggedFlagToTargetSet();
            if (GlobalDrag.IsField() && GlobalDrag.AsField() != null)
            {
                var df = GlobalDrag.AsField().FieldObject;
                // Lets the user pick values from a field's discrete list and makes one dataset per
                // value, each filtering field = value and named after it. A row is added before
                // the count test, so 98 rows become 99 and the loop stops. This path skips the
                // limit check below.
                if (df != null && df.discrete != null && df.discrete.Count > 0)
                {
                    var results = PopupCheckList.SelectFromFieldValues(df.discrete);
                    if (results != null)
                    {
                        foreach (string val in results)
                        {
                            TargetSet dataset = new TargetSet();
                            dataset.AddFieldRow("or", FieldEntry.Create(df.GetExtendedName()), "=", val);
                            dataset.name = val;
                            sets.Add(new WaterfallSet() { name = dataset.name, detail = dataset });
                            if (sets.Count >= 99) break;
                        }

                    }
                    // Clearing ItemsSource before reassigning the same list makes the grid pick up
                    // the new rows.
                    lstDatasets.ItemsSource = null;
                    lstDatasets.ItemsSource = sets;
                    lstDatasets.Rebind();
                    return;
                }
            }

            // More than 99 rows blocks the drop, so a drop at 99 rows still goes ahead and reaches
            // 100.
            if (lstDatasets.Items.Count > 99)
            {
                MessageDialog.Show("Maximum 100 datasets possible in build");
                return;
            }
            if (GlobalDrag.draggedObject is GlobalDrag.DraggedTargetCollection)
            {
                DropCollection(GlobalDrag.draggedObject as GlobalDrag.DraggedTargetCollection);
                return;
            }
            
            // The TargetSet builds itself from the current drag using "or" logic; an empty result
            // abandons the drop.
            TargetSet? newDataSet = new TargetSet();

            newDataSet.DropWithLogic("or");

            if(newDataSet.IsEmpty()) return;    

            string possibleName = newDataSet.GetPossibleSimpleName();

            bool foundPossibleName = false;

            // A clash with an existing name is checked only when the flag is set. A clash opens a
            // name prompt pre-filled with the suggestion, and cancelling aborts. Without the flag,
            // the suggestion is used as it is.
            if (wasDraggedFieldOrCollection)
            {
                foreach(WaterfallSet child in sets)
                {
                    if (child.name == possibleName)
                    {
                        foundPossibleName = true;
                        break;
                    }
                }
            }
            string? newNameSrc = foundPossibleName ? BTools.GetFromDialogNoSpace("DataSet Name", possibleName) : possibleName;    
            if (newNameSrc == null) return;

            newDataSet.name = newNameSrc;

            sets.Add(new WaterfallSet() { name = newNameSrc, detail = newDataSet });

            lstDatasets.ItemsSource = sets;

            lstDatasets.Rebind();
            
        }



        /// <summary>
        /// Moves the selection to the row under the pointer before deciding whether to open the
        /// menu.
        /// </summary>
        private void lstDatasets_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool selected = BTools.SetSelectionToMouse(lstDatasets, sender, e);
            if (lstDatasets.SelectedItem != null)
            {
                cmOptions.PlacementTarget = sender as ListView;
                cmOptions.IsOpen = true;
               
            }
        }

        private void lstDatasets_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void lstDatasets_MouseMove(object sender, MouseEventArgs e)
        {
            Point hitTestPoint = e.GetPosition(this);

            HitTestResult result = System.Windows.Media.VisualTreeHelper.HitTest(this, hitTestPoint);
            if (result == null) return;
        }

        private void lstDatasets_MouseEnter_1(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// Replaces the row with a new WaterfallSet that keeps the same detail rather than changing
        /// the old one; the TargetSet's own name is left as it was.
        /// </summary>
        private void miRename_Click(object sender, RoutedEventArgs e)
        {
            if(lstDatasets.Items.Count<1) return;
            var ws = (WaterfallSet)lstDatasets.SelectedItem!;
            string? newName = BTools.GetFromDialogNoSpace("DataSet Name", ws.name);
            if (newName == null) return;
            int index = sets.IndexOf(lstDatasets.SelectedItem as WaterfallSet);
            var detail = ws.detail;
            sets.RemoveAt(index);
            sets.Insert(index, new WaterfallSet() { name = newName, detail = detail });
            lstDatasets.Rebind();
        }

        /// <summary>
        /// Reverses the order into a new list and rebinds to it.
        /// </summary>
        private void lblReorder_MouseDown(object sender, MouseButtonEventArgs e)
        {

            List<WaterfallSet> newSets = new List<WaterfallSet>(sets);  
            newSets.Reverse();
            sets = newSets; 
            lstDatasets.ItemsSource = sets; 
            lstDatasets.Rebind();
        }


        /// <summary>
        /// Closing only flags the save; `sets` already holds the edits.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (external == null) return;
                wasSaved = true;        
                Close();
            }
            catch
            {

            }
        }


        /// <summary>
        /// Fetches the active project's dataset collections and returns an empty list when the
        /// query fails or throws, so callers never get null.
        /// </summary>
        List<AGetDataSetCollections.DatasetCollection> GetDataSetCollection()
        {
            try
            {

                AGetDataSetCollections q = new AGetDataSetCollections(UISystem.activeproject);
                if (q.Execute().Succeeded())
                {
                    return q.GetDataSetCollections();
                }
            }
            catch
            {

            }
            return new List<AGetDataSetCollections.DatasetCollection>();
        }

        /// <summary>
        /// Shows the selected row's name and the first string form of its detail, and clears both
        /// when the selection is not in `sets`.
        /// </summary>
        private void lstDatasets_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (sets.IndexOf(lstDatasets.SelectedItem as WaterfallSet) > -1)
            {
                var currentWinfall = (WaterfallSet)lstDatasets.SelectedItem;
                string currentPossibleName="";
                string currentname;
                currentPossibleName = currentWinfall.detail.GetAsString(0);
                currentname = currentWinfall.name.ToString();
                lblSelectedDataset.Content = "Selected DataSet: " + currentname.ToString();
                txtSelectedDataset.Text = currentPossibleName;

            }
            else
            {
                txtSelectedDataset.Text = "";
                lblSelectedDataset.Content = "Selected DataSet: " + "None";
            }

        }

        private void lstDatasets_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
        }
    }
}
