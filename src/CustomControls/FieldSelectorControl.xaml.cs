/*
 * Keeps one RDatabase and builds two views of it: a tree of table items with field children, and a
 * grid bound to a DataTable with one (Table, Field, Type) row per field. ProcessCommand decides
 * which view is visible and sets the mode that GetSelectedField and GetSelectedTable read. The
 * host hooks in through the three Set methods; selection in either view calls those callbacks with
 * names, and a right click first selects the item under the mouse. A drag carries whatever is
 * selected once the mouse has moved far enough. Nothing shows until SetDatabase is called, and
 * ResetAll empties both views again.
 */
using MelvaVex.Proxy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The explorer of the open project's tables and fields, as a tree (tables with their fields)
    /// or as a list of every field. Picking a field or table tells the host; fields and tables
    /// drag out; a right click selects what is under the mouse and hands on to the host. In the
    /// main window the tables hidden through HideTables are left out.
    /// </summary>
    public partial class FieldSelectorControl : UserControl
    {
        /// <summary>
        /// When true, ShownTables leaves out every table named in HideTables.hiddenTables; any
        /// other host sees all tables.
        /// </summary>
        public bool isFromMainWindow = false;
        public MainWindow mainWindow = null;

        /// <summary>
        /// Null means no database: ShownTables returns an empty list, and the list branch of
        /// GetSelectedField returns null.
        /// </summary>
        private RDatabase current = null;
        /// <summary>
        /// Either "tree" or "list", set only by ProcessCommand; the selection getters read it to
        /// decide which view's selection counts.
        /// </summary>
        private string mode = "tree";
        private Action<string, string> selectionChanged;
        private Action<string> tableSelectionChanged;
        private MouseButtonEventHandler previewRightClick;
        /// <summary>
        /// The first move with the left button down records this point; a later move far enough
        /// from it starts the drag.
        /// </summary>
        private Point dragStart;
        private bool dragArmed = false;

        public FieldSelectorControl()
        {
            InitializeComponent();
            UISystem.Style(this);
            // Starting in tree mode makes the mode and the two visibilities agree before any data
            // arrives.
            ProcessCommand("tree");
        }

        public void SetDatabase(RDatabase db)
        {
            current = db;
            // A new database hides any earlier structure error but keeps its text; ResetAll also
            // clears the text.
            txtError.Visibility = Visibility.Collapsed;
            Rebuild();
        }

        public void ResetAll()
        {
            current = null;
            txtError.Text = "";
            txtError.Visibility = Visibility.Collapsed;
            Rebuild();
        }

        private List<RTable> ShownTables()
        {
            List<RTable> tables = new List<RTable>();
            if (current == null)
                return tables;
            // MainWindow.showHidden controls which tables GetSortedTables returns; the
            // hiddenTables filter below is a separate rule that applies only in the main window.
            foreach (RTable t in current.GetSortedTables(MainWindow.showHidden))
            {
                // For example, in the main window with "Sales" in hiddenTables, that table is
                // skipped; in any other host it is shown.
                if (!isFromMainWindow || !HideTables.hiddenTables.Contains(t.name))
                    tables.Add(t);
            }
            return tables;
        }

        private void Rebuild()
        {
            // Tables that were open stay open.
            HashSet<string> expanded = new HashSet<string>();
            // Only top-level items, which are the tables, are checked; they are remembered by name
            // because the items are replaced below, and a table that no longer exists simply
            // matches nothing.
            foreach (TreeViewItem i in trDBContent.Items)
            {
                if (i.IsExpanded && i.Tag is RTable)
                    expanded.Add((i.Tag as RTable).name);
            }
            trDBContent.Items.Clear();
            // The list is filled in the same pass as the tree, so both views show the same fields
            // in the same order.
            DataTable list = new DataTable();
            list.Columns.Add("Table");
            list.Columns.Add("Field");
            list.Columns.Add("Type");
            foreach (RTable t in ShownTables())
            {
                TreeViewItem ti = global::BCommon.BTools.DJTreeviewItem();
                ti.Header = t.name;
                ti.Tag = t;
                // An empty description gives no tooltip rather than an empty one.
                ti.ToolTip = t.description != "" ? t.description : null;
                ti.IsExpanded = expanded.Contains(t.name);
                foreach (RField f in t.GetSortedFields(MainWindow.showHidden))
                {
                    TreeViewItem fi = global::BCommon.BTools.DJTreeviewItem();
                    fi.Header = f.name;
                    fi.Tag = f;
                    fi.ToolTip = f.description != "" ? f.description : null;
                    ti.Items.Add(fi);
                    // One row per field, so a table with no fields shows in the tree but not in
                    // the list.
                    list.Rows.Add(t.name, f.name, f.type);
                }
                trDBContent.Items.Add(ti);
            }
            gridFields.ItemsSource = list.DefaultView;
        }

        /// <summary>
        /// "list" shows every field in a list, "tree" the tables with their fields; anything else
        /// is ignored.
        /// </summary>
        internal void ProcessCommand(string command)
        {
            switch (command)
            {
                case "list":
                    gridFields.Visibility = Visibility.Visible;
                    trDBContent.Visibility = Visibility.Hidden;
                    // The mode changes only for a recognised command, so an unknown command leaves
                    // the mode and both views as they are.
                    mode = command;
                    break;
                case "tree":
                    trDBContent.Visibility = Visibility.Visible;
                    gridFields.Visibility = Visibility.Hidden;
                    mode = command;
                    break;
            }
        }

        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            // Each switching label carries its command in Tag; a label tagged "list" shows the
            // grid.
            if (sender is Label lb && lb.Tag != null)
                ProcessCommand(lb.Tag.ToString());
        }

        internal void SetSelectionChanged(Action<string, string> _selectionChanged)
        {
            selectionChanged = _selectionChanged;
        }

        internal void SetTableSelectionChanged(Action<string> _tableSelectionChanged)
        {
            tableSelectionChanged = _tableSelectionChanged;
        }

        internal void SetPreviewRightClick(MouseButtonEventHandler handler)
        {
            previewRightClick = handler;
        }

        /// <summary>
        /// The field picked in the shown view; null when a table or nothing is picked.
        /// </summary>
        public RField GetSelectedField()
        {
            // In tree mode a selected table item gives null, because its Tag is an RTable.
            if (mode == "tree")
                return (trDBContent.SelectedItem as TreeViewItem)?.Tag as RField;
            // Grid rows hold only names, so the field is looked up again in the current database;
            // a table or field it no longer holds gives null.
            if (gridFields.SelectedItem is DataRowView v && current != null)
            {
                RTable t = current.FindTable(v.Row["Table"].ToString());
                return t != null ? t.FindField(v.Row["Field"].ToString()) : null;
            }
            return null;
        }

        /// <summary>
        /// The table picked in the tree; null when a field or nothing is picked.
        /// </summary>
        public RTable GetSelectedTable()
        {
            // The list holds only field rows, so in list mode no table counts as selected.
            if (mode == "tree")
                return (trDBContent.SelectedItem as TreeViewItem)?.Tag as RTable;
            return null;
        }

        /// <summary>
        /// Shows "table.field" (or "table") in the tree, opened and picked.
        /// </summary>
        internal void NavigateTo(string entity)
        {
            if (string.IsNullOrEmpty(entity))
                return;
            // Switches to the tree first, because the tree's selection is the one set below.
            ProcessCommand("tree");
            // Splits at the first dot only: "orders.customer.id" gives table "orders" and field
            // "customer.id".
            int dot = entity.IndexOf('.');
            string table = dot < 0 ? entity : entity.Substring(0, dot);
            string field = dot < 0 ? null : entity.Substring(dot + 1);
            foreach (TreeViewItem ti in trDBContent.Items)
            {
                // A table not among the shown items never matches, so nothing changes.
                if ((ti.Tag as RTable)?.name != table)
                    continue;
                if (field == null)
                {
                    ti.IsSelected = true;
                    ti.BringIntoView();
                    return;
                }
                // The table is expanded before its fields are searched, so an unknown field leaves
                // it open with the selection unchanged.
                ti.IsExpanded = true;
                foreach (TreeViewItem fi in ti.Items)
                {
                    if ((fi.Tag as RField)?.name == field)
                    {
                        fi.IsSelected = true;
                        fi.BringIntoView();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the errors of a failed structure call above the explorer; none hides them.
        /// </summary>
        internal void StructureError(ABase call)
        {
            // A null call gives an empty text, which collapses the error area.
            string errors = call != null ? call.ReportErrors("") : "";
            txtError.Text = errors;
            txtError.Visibility = errors != "" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void trDBContent_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The item's Tag decides which callback runs; a field reports its own table's name
            // together with its name.
            object tag = (e.NewValue as TreeViewItem)?.Tag;
            if (tag is RField f)
                selectionChanged?.Invoke(f.table.name, f.name);
            else if (tag is RTable t)
                tableSelectionChanged?.Invoke(t.name);
        }

        private void gridFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the grid's selection becomes empty, no callback runs.
            if (gridFields.SelectedItem is DataRowView v)
                selectionChanged?.Invoke(v.Row["Table"].ToString(), v.Row["Field"].ToString());
        }

        private void Content_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject d = e.OriginalSource as DependencyObject;
            // Walks up from the element that was hit until it reaches a tree item or grid row; the
            // visual parent is used for a Visual and the logical parent otherwise, because content
            // elements such as text runs are not Visuals.
            while (d != null && !(d is TreeViewItem) && !(d is DataGridRow))
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            if (d is TreeViewItem tvi)
                tvi.IsSelected = true;
            else if (d is DataGridRow row)
                row.IsSelected = true;
            else
                return;
            // The host hears of the click only when something was selected; clicks on empty space
            // return early.
            previewRightClick?.Invoke(this, e);
        }

        private void Content_MouseMove(object sender, MouseEventArgs e)
        {
            // Releasing the button disarms, so the next press measures from a new start point.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                dragArmed = false;
                return;
            }
            // The start point is taken on the first move with the button down, not at the press
            // itself.
            if (!dragArmed)
            {
                dragArmed = true;
                dragStart = e.GetPosition(this);
                return;
            }
            Vector moved = e.GetPosition(this) - dragStart;
            // Short moves leave the drag armed, so a later move can still reach the distance.
            if (moved.Length < global::BCommon.BTools.MOUSEMOVEDRAGDISTANCE)
                return;
            // Moves that start on a Thumb, such as a scroll bar or a column edge, never start a
            // drag.
            if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
                return;
            // Disarming before the drag means the next move after it starts a fresh measurement.
            dragArmed = false;
            RField f = GetSelectedField();
            RTable t = GetSelectedTable();
            // A field wins over a table; GlobalDrag is set before DoDragDrop so drop targets can
            // read it, and the drag data is the RField or RTable itself.
            if (f != null)
                GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedField(f));
            else if (t != null)
                GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTable(t.name));
            else
                return;
            global::BCommon.BTools.DoDragDrop(sender as DependencyObject, f != null ? (object)f : t, DragDropEffects.Copy);
        }
    }
}
