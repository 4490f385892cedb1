/*
 * Presents the datasets of an RDatabase in two switchable views: a flat Telerik grid of name and
 * table rows, and a tree of tables, datasets and their discrete values. Either view turns a drag
 * or a selection into a TargetSet or a callback. SetDatabase stores the database and rebuilds both
 * views. ProcessCommand shows one view and records it in mode; the constructor calls it, and so do
 * clicks on labels whose Tag names a mode. GetSelectedField and GetSelectionAsTargetSet read
 * whichever view mode names, so their answers depend on the last mode switch. Selection callbacks
 * fire only after SetSelectionChanged has supplied a handler.
 */
using System;
using System.Linq;
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Data;
using Telerik.Windows.Controls;
using MelvaVex.Proxy;

namespace MelvaVex.CustomControls
{
    public partial class DataSetSelectorControl2 : UserControl
    {
        /// <summary>
        /// Callback that receives a table name and a dataset name. It stays null until
        /// SetSelectionChanged is called, and every caller checks it for null before invoking it.
        /// </summary>
        private Action<string, string> selectionChanged;
        /// <summary>
        /// Database shown by both views; when it is null, a rebuild empties both views.
        /// </summary>
        private RDatabase current = null;
        /// <summary>
        /// Holds "list" or "tree" once the constructor has run, because other commands leave it
        /// unchanged. The selection getters compare it against these exact strings.
        /// </summary>
        string mode = "";

        /// <summary>
        /// Brushes for the hover effect on icons; their colors are assigned in the constructor.
        /// </summary>
        SolidColorBrush whiteBrush = new();
        SolidColorBrush lightGrayBrush = new();

        public DataSetSelectorControl2()
        {
            InitializeComponent();
            UISystem.Style(this);

            // Starts in list view, so mode is "list" before any database is set.
            ProcessCommand("list");

            // colors
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;

            // Uses the tunneling PreviewMouseMove event, so the drag check sees moves before
            // elements inside the grid handle them.
            this.gridDataSets.PreviewMouseMove += GridDataSets_MouseMove;

            this.Loaded += DataSetSelectorControl2_Loaded;
        }

        private void DataSetSelectorControl2_Loaded(object sender, RoutedEventArgs e)
        {
            // Search panel setup is done in Loaded rather than the constructor, once the grid is
            // part of the loaded visual tree.
            this.gridDataSets.ShowSearchPanel = true;

            global::BCommon.BTools.SetupSearchPanel(gridDataSets, 1000);
        }

        /// <summary>
        /// Position where the left button was first seen pressed during a move over the grid. A
        /// value of 0 means no start point is recorded, so a press exactly at x 0 records the start
        /// again on the next move.
        /// </summary>
        double listbox_click_x = 0;
        double listbox_click_y = 0;

        private void GridDataSets_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var o = (sender as Window);

                // The first move with the button down only records the start point; no drag can
                // begin on that move.
                if (listbox_click_x == 0)
                {
                    listbox_click_x = e.GetPosition(o).X;
                    listbox_click_y = e.GetPosition(o).Y;
                    return;
                }

                var x = e.GetPosition(o).X;
                var y = e.GetPosition(o).Y;

                // Get the distance
                var distance_squared =
                    Math.Sqrt((Math.Pow(x - listbox_click_x, 2) + (Math.Pow(y - listbox_click_y, 2))));

                // The value compared is the straight-line distance. For example, start (10,10) and
                // current (13,14) give sqrt(9+16) = 5, and the drag proceeds only when this
                // reaches the threshold.
                if (distance_squared < global::BCommon.BTools.MOUSEMOVEDRAGDISTANCE)
                {
                    return;
                }

                var source = e.OriginalSource as FrameworkElement;

                if (source == null)
                    return;

                // Moves that originate on a Thumb, such as a scrollbar thumb, are not treated as
                // drags.
                if (source.GetType() == typeof(System.Windows.Controls.Primitives.Thumb))
                    return;

                DeagDataSetFromList();

            }
            else
            {
                // Releasing the button clears the start point, so the next press begins a fresh
                // distance measurement.
                listbox_click_x = 0;
                listbox_click_y = 0;
            }
        }

        /// <summary>
        /// Rebuilds the tree before the grid. Both read current, and passing null clears both
        /// views.
        /// </summary>
        public void SetDatabase(RDatabase db)
        {
            current = db;

            RebuildTree();

            RebuildGrid();
        }
            
        /// <summary>
        /// Flattens every dataset of every table into a row of Name then Table; table Sales with
        /// datasets A and B gives rows (A, Sales) and (B, Sales). The column order matters because
        /// the selection and drag code reads ItemArray[1] as the table and ItemArray[0] as the
        /// name.
        /// </summary>
        private void RebuildGrid()
        {
            // Detaching first means a null database leaves the grid empty after Rebind.
            gridDataSets.ItemsSource = null;

            if (current != null)
            {
                DataTable m = new();
                m.Columns.Add("Name");
                m.Columns.Add("Table");

                foreach (RTable t in this.current.tables)
                {
                    foreach (RField f in t.datasets)
                    {
                        m.Rows.Add(f.name, t.name);
                    }
                }

                gridDataSets.ItemsSource = m.DefaultView;
            }

            gridDataSets.Rebind();
        }

        /// <summary>
        /// Highlights an icon while the pointer is over it. MouseLeave restores white rather than
        /// whatever background the icon had before.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is PackIcon pi)
            {
                pi.Background = lightGrayBrush;
            }
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is PackIcon pi)
            {
                pi.Background = whiteBrush;
            }
        }

        /// <summary>
        /// The clicked Label's Tag is passed on as a command, so only Tags "list" and "tree" change
        /// the view.
        /// </summary>
        private void Controls_Click(object sender, MouseButtonEventArgs e)
        {
            Label lb = sender as Label;

            if (lb != null && lb.Tag != null)
            {
                string name = lb.Tag.ToString();

                ProcessCommand(name);
            }
        }

        /// <summary>
        /// Unknown commands fall through the switch and change nothing, including mode.
        /// </summary>
        private void ProcessCommand(string command)
        {
            switch (command)
            {
                case "list":
                    listGrid.Visibility = Visibility.Visible;
                    treeGrid.Visibility = Visibility.Hidden;
                    mode = command;
                    break;

                case "tree":
                    treeGrid.Visibility = Visibility.Visible;
                    listGrid.Visibility = Visibility.Hidden;
                    mode = command;
                    break;
            }
        }

        private bool SetSelectedFieldInTree(ItemCollection items, RField field)
        {


            return false;
        }

        private void trDBContent_DragOver(object sender, DragEventArgs e)
        {

        }

        /// <summary>
        /// Walks up from source until it reaches an element of type T. It prefers the visual parent
        /// and falls back to the logical parent for elements that are not Visuals, such as text
        /// runs. It returns null if the top is reached without a match.
        /// </summary>
        static T VisualUpwardSearch<T>(DependencyObject? source) where T : DependencyObject
        {
            while (source != null && source is not T)
            {
                DependencyObject? sourceParent = null;

                if (source is System.Windows.Media.Visual)
                {
                    sourceParent = System.Windows.Media.VisualTreeHelper.GetParent(source);
                }

                if (sourceParent == null)
                {
                    source = LogicalTreeHelper.GetParent(source);
                }
                else
                {
                    source = sourceParent;
                }
            }

            return source as T;
        }

        /// <summary>
        /// Selects the item under the pointer on right-button press and marks the event handled,
        /// which stops the tree's own handling of that press.
        /// </summary>
        private void trDBContent_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // select on right click
            var treeViewItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);

            if (treeViewItem != null)
            {
                treeViewItem.IsSelected = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reports the focused tree selection when a callback is set. A dataset item records its
        /// name and sends its table and name; any other item sends two empty strings so listeners
        /// clear their previous selection.
        /// </summary>
        private void trDBContent_GotFocus(object sender, RoutedEventArgs e)
        {
            // Items are added to the tree as TreeViewItem objects, so SelectedItem is the
            // container itself.
            TreeViewItem? tvi = (TreeViewItem)this.trDBContent.SelectedItem;

            if (tvi != null)
            {
                if (tvi.Tag.GetType() == typeof(RDataSet))
                {
                    RField field = (RField)tvi.Tag;
                    
                    if (tvi != null)
                    {
                        if (selectionChanged != null)
                        {
                            LastSelectedFieldNameEx = field.name;

                            selectionChanged(field.table.name, field.name);
                        }
                    }
                }
                else
                {
                    // clear previous
                    if (selectionChanged != null)
                    {
                        selectionChanged("", "");
                    }
                }
            }
        }

        /// <summary>
        /// Climbs the visual tree from item to the nearest enclosing TreeViewItem or to the
        /// TreeView itself.
        /// </summary>
        private ItemsControl? GetSelectedTreeViewItemParent(TreeViewItem item)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(item);

            while (!(parent is TreeViewItem || parent is TreeView))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as ItemsControl;
        }

        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            var t = e.OriginalSource as TreeViewItem;

            if (t != null)
            {
                var parent = GetSelectedTreeViewItemParent(t) as TreeViewItem;

                if (parent != null)
                {
                    var header = (parent.Header).ToString();
                }

            }
        }

        /// <summary>
        /// Start point for drag detection in the tree, kept separate from the grid's so the two
        /// views do not share a partly recorded drag.
        /// </summary>
        double tree_click_x = 0;
        double tree_click_y = 0;

        private void trDBContent_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var o = (sender as Window);

                if (tree_click_x == 0)
                {
                    tree_click_x = e.GetPosition(o).X;
                    tree_click_y = e.GetPosition(o).Y;
                    return;
                }

                var x = e.GetPosition(o).X;
                var y = e.GetPosition(o).Y;

                // Get the distance
                var distance_squared =
                    Math.Sqrt((Math.Pow(x - tree_click_x, 2) + (Math.Pow(y - tree_click_y, 2))));

                if (distance_squared < global::BCommon.BTools.MOUSEMOVEDRAGDISTANCE)
                {
                    return;
                }

                var source = e.OriginalSource as FrameworkElement;

                if (source == null)
                    return;

                if (source.GetType() == typeof(System.Windows.Controls.Primitives.Thumb))
                    return;

                // The payload registered with GlobalDrag depends on the selected item's Tag. The
                // string "discrete" marks value leaves, an RTable marks tables, and an RDataSet
                // becomes a one-row TargetSet. Any other Tag returns without starting a drag.
                if (trDBContent.SelectedValue != null)
                {
                    TreeViewItem? item = this.trDBContent.SelectedItem as TreeViewItem;

                    if (item != null)
                    {
                        if (item.Tag.ToString() == "discrete")
                        {
                            GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedValue(item));
                        }
                        else
                        {
                            if (item.Tag.GetType() == typeof(RTable))
                            {
                                GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTable(item));
                            }
                            else
                            {
                                if (item.Tag.GetType() == typeof(RDataSet))
                                {
                                    RDataSet ds = (RDataSet)item.Tag;

                                    var s = new TargetSet();
                                    // The set holds one row testing the dataset's extended name
                                    // for equality with 1, and it is named after the dataset.
                                    s.AddFieldRow("or", FieldEntry.Create(ds.GetExtendedName()), "=", "1");
                                    s.setName = ds.name;
                                    GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet(s));
                                }
                                else
                                {
                                    return;
                                }
                            }
                        }

                        // The drag itself carries SelectedValue, while the typed payload travels
                        // separately through GlobalDrag, which was set just before.
                        global::BCommon.BTools.DoDragDrop(trDBContent, this.trDBContent.SelectedValue, DragDropEffects.Copy);
                    }
                }
            }
            else
            {
                tree_click_x = 0;
                tree_click_y = 0;
            }
        }

        /// <summary>
        /// Builds the header for a tree node: an icon picked by type, followed by the name. Unknown
        /// types get a question-mark icon. RebuildTree relies on the name TextBlock being child 1
        /// when it restores expansion state.
        /// </summary>
        private StackPanel CustomizeTreeViewItem(object itemObj, string name, string type)
        {
            // create a StackPanel that will be used as the header of the TreeViewItem
            StackPanel tvi = new StackPanel();

            // settings for the StackPanel
            tvi.Orientation = Orientation.Horizontal;
            tvi.Margin = new Thickness(0, 0, 10, 0);

            PackIcon icon = new PackIcon();

            switch (type)
            {
                case "table":
                    icon.Kind = PackIconKind.Table;
                    break;

                case "default_string":
                    icon.Kind = PackIconKind.StringFormat;
                    break;

                case "default_integer":
                    icon.Kind = PackIconKind.NumericOne;
                    break;

                case "default_double":
                    icon.Kind = PackIconKind.Percent;
                    break;

                case "default_date":
                    icon.Kind = PackIconKind.Calendar;
                    break;

                case "primary_key":
                    icon.Kind = PackIconKind.Key;
                    break;

                case "foreign_key":
                    icon.Kind = PackIconKind.KeyLink;
                    break;

                default:
                    icon.Kind = PackIconKind.QuestionMarkCircleOutline;
                    break;
            }

            TextBlock txt = new TextBlock();
            txt.HorizontalAlignment = HorizontalAlignment.Center;
            txt.Margin = new Thickness(5, 0, 0, 0);
            txt.Text = name;

            // add items to the StackPanel
            tvi.Children.Add(icon);
            tvi.Children.Add(txt);

            return tvi;
        }

        /// <summary>
        /// Replaces the tree with one node per table and one child per dataset. A dataset with
        /// between 1 and maxVals discrete values also gets a leaf for each non-empty value. Each
        /// new table node copies the expansion state of an existing node with matching header text,
        /// so a rebuild keeps open tables open.
        /// </summary>
        private void RebuildTree()
        {
            // The limit comes from settings, with 1024 as the fallback. Under the default, a
            // dataset with 1025 values shows no value leaves at all.
            var maxVals = Config.GetInteger("GlobalSettings", "MaxOrdinalsInTree", 1024);

            List<TreeViewItem> trees = new List<TreeViewItem>();

            if (current != null)
            {
                foreach (RTable t in this.current.tables)
                {
                    TreeViewItem tti1 = global::BCommon.BTools.DJTreeviewItem();
                    tti1.Header = CustomizeTreeViewItem(t, t.name, "table");
                    tti1.Tag = t;

                    foreach (RField f in t.datasets)
                    {
                        TreeViewItem tti2 = global::BCommon.BTools.DJTreeviewItem();
                        tti2.Header = CustomizeTreeViewItem(f, f.name, f.iconName);
                        tti2.Tag = f;

                        tti1.Items.Add(tti2);

                        if (f.discrete != null && f.discrete.Count > 0 && f.discrete.Count <= maxVals)
                        {
                            foreach (string v in f.discrete)
                            {
                                if (v != "")
                                {
                                    TreeViewItem tti3 = global::BCommon.BTools.DJTreeviewItem();
                                    tti3.Header = v;
                                    tti3.Tag = "discrete";

                                    tti2.Items.Add(tti3);
                                }
                            }
                        }
                    }

                    trees.Add(tti1);

                    // The old items are still in the tree at this point, because Clear runs only
                    // after all tables are built. A header that is not the expected StackPanel
                    // layout throws, and the empty catch skips it.
                    try
                    {
                        foreach (TreeViewItem i in trDBContent.Items)
                        {
                            if (i.Header != null)
                            {
                                string n1 = ((TextBlock)((StackPanel)tti1.Header).Children[1]).Text.ToString();
                                string n2 = ((TextBlock)((StackPanel)i.Header).Children[1]).Text.ToString();

                                if (n1 == n2)
                                {
                                    tti1.IsExpanded = i.IsExpanded;
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // Cleared only after building, so the loop above could read the previous nodes'
                // expansion state.
                trDBContent.Items.Clear();

                foreach (TreeViewItem i in trees)
                {
                    trDBContent.Items.Add(i);
                }
            }
            else
            {
                trDBContent.Items.Clear();

                gridDataSets.ItemsSource = null;
            }
        }

        /// <summary>
        /// Answers only in tree mode. It returns null in list mode, when nothing is selected, when
        /// the Tag is not an RField, or when any exception occurs.
        /// </summary>
        internal RField? GetSelectedField()
        {
            try
            {
                if (mode == "tree")
                {
                    TreeViewItem? item = this.trDBContent.SelectedItem as TreeViewItem;

                    if (item != null)
                    {
                        return item.Tag as RField;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Builds the same one-row TargetSet a drag would produce from the current view: from the
        /// grid row as Table.Name in list mode, or from the selected item's Tag in tree mode.
        /// Failures are caught and give null, including a tree item whose Tag is not an RDataSet.
        /// </summary>
        internal TargetSet? GetSelectionAsTargetSet()
        {
            try
            {
                if (mode == "list")
                {
                    if (gridDataSets.SelectedItem is DataRowView v)
                    {
                        DataRow r = v.Row;

                        if (r.ItemArray != null && r.ItemArray.Length >= 2)
                        {
                            var s = new TargetSet();
                            // For example, row (A, Sales) yields the field "Sales.A" and the set
                            // name "A".
                            s.AddFieldRow("or", FieldEntry.Create(r.ItemArray[1].ToString() + "." + r.ItemArray[0].ToString()), "=", "1");
                            s.setName = r.ItemArray[0].ToString();
                            return s;
                        }
                    }
                }
                else
                {
                    if (mode == "tree")
                    {
                        TreeViewItem? item = this.trDBContent.SelectedItem as TreeViewItem;

                        if (item != null)
                        {
                            RDataSet field = (RDataSet)item.Tag;
                            
                            var s = new TargetSet();
                            s.AddFieldRow("or", FieldEntry.Create(field.GetExtendedName()), "=", "1");
                            s.setName = field.name;
                            return s;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        private void lstDataSets_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void DoPreview(Object sender)
        {
        }

        /// <summary>
        /// Moves the vertical offset back by the wheel delta; one forward notch of 120 subtracts
        /// 120. Marking the event handled keeps enclosing elements from scrolling as well.
        /// </summary>
        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scv)
            {
                scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only the column whose header is "table", compared case-insensitively, stays filterable.
        /// </summary>
        private void lstFields_AutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
        {
            if (e.Column.Header.ToString().ToLower() != "table")
            {
                e.Column.IsFilterable = false;
            }
        }

        /// <summary>
        /// Closing the search panel clears its text and reopens it, so the panel stays visible with
        /// an empty search.
        /// </summary>
        private void dtgScriptRad_SearchPanelVisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            if (e.NewVisibility != Visibility.Visible)
            {
                ClearSearch();

                this.gridDataSets.ShowSearchPanel = true;
            }
        }

        /// <summary>
        /// Runs the clear command against the first search panel found among the grid's visual
        /// children. It does nothing if no panel exists yet.
        /// </summary>
        private void ClearSearch()
        {
            var command = Telerik.Windows.Controls.GridView.SearchPanel.GridViewSearchPanelCommands.ClearSearchValue as RoutedUICommand;
            var searchPanel = this.gridDataSets.ChildrenOfType<Telerik.Windows.Controls.GridView.GridViewSearchPanel>().FirstOrDefault();

            if (searchPanel != null)
            {
                command.Execute(null, searchPanel);
            }
        }

        private void lstFields_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Set by both views before the callback fires: "Table.Name" from the grid, but only the
        /// bare dataset name from the tree.
        /// </summary>
        public string LastSelectedFieldNameEx = "";

        /// <summary>
        /// Reports the grid row as table then name, the reverse of the row's column order, and only
        /// when a callback is set.
        /// </summary>
        private void lstFields_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            if (selectionChanged != null)
            {
                if (gridDataSets.SelectedItem is DataRowView v)
                {
                    DataRow r = v.Row;

                    if (r.ItemArray != null && r.ItemArray.Length >= 2)
                    {
                        LastSelectedFieldNameEx = r.ItemArray[1].ToString() + "." + r.ItemArray[0].ToString();

                        selectionChanged(r.ItemArray[1].ToString(), r.ItemArray[0].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Starts a drag from the selected grid row, registering a one-row TargetSet with
        /// GlobalDrag before the drag begins. Nothing happens without a selected row.
        /// </summary>
        private void DeagDataSetFromList()
        {
            if (gridDataSets.SelectedItem is DataRowView v)
            {
                DataRow r = v.Row;

                if (r.ItemArray != null && r.ItemArray.Length >= 2)
                {
                    var s = new TargetSet();
                    s.AddFieldRow("or", FieldEntry.Create(r.ItemArray[1].ToString() + "." + r.ItemArray[0].ToString()), "=", "1");
                    s.setName = r.ItemArray[0].ToString();
                    GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet(s));
                    global::BCommon.BTools.DoDragDrop(gridDataSets, gridDataSets.SelectedItem, DragDropEffects.Copy);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier callback, so only one listener is kept.
        /// </summary>
        internal void SetSelectionChanged(Action<string, string> _selectionChanged)
        {
            this.selectionChanged = _selectionChanged;
        }
    }
}
