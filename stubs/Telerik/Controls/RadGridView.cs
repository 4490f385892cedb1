// Stand-in for Telerik UI for WPF (RadGridView), which no package registry here serves. The grid
// is WPF's DataGrid: only the members and events the program uses are written on top of it.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A DataGrid with the grid's own events, a search panel above the rows, filter descriptors and
    /// export. Rows are GridViewRow and cells GridViewCell; auto-generated columns are
    /// GridViewDataColumn (GridViewCheckBoxColumn for bool members).
    /// </summary>
    public class RadGridView : DataGrid
    {
        public static readonly DependencyProperty ShowSearchPanelProperty = DependencyProperty.Register(
            nameof(ShowSearchPanel), typeof(bool), typeof(RadGridView),
            new FrameworkPropertyMetadata(false, (d, e) => ((RadGridView)d).OnShowSearchPanelChanged()));

        public static readonly DependencyProperty SearchPanelCloseButtonVisibilityProperty = DependencyProperty.Register(
            nameof(SearchPanelCloseButtonVisibility), typeof(Visibility), typeof(RadGridView),
            new FrameworkPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty RowIndicatorVisibilityProperty = DependencyProperty.Register(
            nameof(RowIndicatorVisibility), typeof(Visibility), typeof(RadGridView),
            new FrameworkPropertyMetadata(Visibility.Visible, (d, e) => ((RadGridView)d).HeadersVisibility =
                (Visibility)e.NewValue == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column));

        private readonly ObservableCollection<object> selectedItems = new ObservableCollection<object>();
        private readonly ObservableCollection<FilterDescriptor> filterDescriptors = new ObservableCollection<FilterDescriptor>();
        private readonly GridViewSearchPanel searchPanel;
        private DataTemplate hierarchyChildTemplate;
        private object setSource;
        private IEnumerable shownSource;
        private GridViewSelectionUnit selectionUnit = GridViewSelectionUnit.FullRow;
        private bool syncingSelection;

        public RadGridView()
        {
            CanUserAddRows = false;
            searchPanel = new GridViewSearchPanel(this) { Visibility = Visibility.Collapsed };
            selectedItems.CollectionChanged += SelectedItemsCollectionChanged;
            filterDescriptors.CollectionChanged += (s, e) => ApplyFilters();
        }

        public new event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        public new event EventHandler<GridViewAutoGeneratingColumnEventArgs> AutoGeneratingColumn;

        public new event EventHandler<GridViewSortingEventArgs> Sorting;

        public event EventHandler<RowLoadedEventArgs> RowLoaded;

        public event EventHandler<CellEventArgs> CellLoaded;

        public event EventHandler<GridViewClipboardEventArgs> Copying;

        public event EventHandler<GridViewCellEditEndedEventArgs> CellEditEnded;

        public event EventHandler<GridViewFilteredEventArgs> Filtered;

        public event EventHandler<GridViewSearchedEventArgs> Searched;

        public event EventHandler<VisibilityChangedEventArgs> SearchPanelVisibilityChanged;

        /// <summary>
        /// The rows' source: a list, or a DataTable (shown through its default view). Reading it
        /// back gives the object that was set.
        /// </summary>
        public new object ItemsSource
        {
            get { return base.ItemsSource != null && base.ItemsSource == shownSource ? setSource : base.ItemsSource; }
            set
            {
                setSource = value;
                shownSource = value is IListSource listSource ? listSource.GetList() : value as IEnumerable;
                base.ItemsSource = shownSource;
            }
        }

        /// <summary>The selected rows' items; adding or removing items here selects or unselects them.</summary>
        public new ObservableCollection<object> SelectedItems
        {
            get { return selectedItems; }
        }

        public bool ShowSearchPanel
        {
            get { return (bool)GetValue(ShowSearchPanelProperty); }
            set { SetValue(ShowSearchPanelProperty, value); }
        }

        public Visibility SearchPanelCloseButtonVisibility
        {
            get { return (Visibility)GetValue(SearchPanelCloseButtonVisibilityProperty); }
            set { SetValue(SearchPanelCloseButtonVisibilityProperty, value); }
        }

        /// <summary>Shows or hides the row headers at the left of the rows.</summary>
        public Visibility RowIndicatorVisibility
        {
            get { return (Visibility)GetValue(RowIndicatorVisibilityProperty); }
            set { SetValue(RowIndicatorVisibilityProperty, value); }
        }

        /// <summary>
        /// ShowGroupPanel, CanUserGroupColumns and IsFilteringAllowed are only stored in this stub
        /// and change nothing on screen, unlike Telerik's grid, where they show the group panel,
        /// let users group by dragging column headers and show the column filter buttons.
        /// </summary>
        public bool ShowGroupPanel { get; set; }

        public bool CanUserGroupColumns { get; set; }

        public bool IsFilteringAllowed { get; set; }

        /// <summary>The template of the rows' child grids; shown as the row details when no details template is set.</summary>
        public DataTemplate HierarchyChildTemplate
        {
            get { return hierarchyChildTemplate; }
            // In this stub the child template becomes the row details, which WPF's DataGrid by
            // default shows only under selected rows; Telerik's grid instead gives each row an
            // expander that opens its child grid.
            set
            {
                hierarchyChildTemplate = value;
                if (RowDetailsTemplate == null)
                {
                    RowDetailsTemplate = value;
                }
            }
        }

        public ObservableCollection<FilterDescriptor> FilterDescriptors
        {
            get { return filterDescriptors; }
        }

        public ObservableCollection<GroupDescription> GroupDescriptors
        {
            // In this stub this is the WPF view's GroupDescriptions, so it takes WPF
            // GroupDescription objects such as PropertyGroupDescription rather than Telerik's
            // group descriptors.
            get { return Items.GroupDescriptions; }
        }

        public new GridViewSelectionUnit SelectionUnit
        {
            get { return selectionUnit; }
            set
            {
                selectionUnit = value;
                base.SelectionUnit = value == GridViewSelectionUnit.Cell ? DataGridSelectionUnit.Cell
                    : value == GridViewSelectionUnit.Mixed ? DataGridSelectionUnit.CellOrRowHeader : DataGridSelectionUnit.FullRow;
            }
        }

        /// <summary>The text typed in the search panel.</summary>
        internal string SearchText { get; private set; } = "";

        public System.TimeSpan SearchDelay { get; set; }

        /// <summary>Reads the items source again.</summary>
        public void Rebind()
        {
            Items.Refresh();
        }

        public void ScrollIndexIntoView(int index)
        {
            ScrollIntoView(Items[index]);
        }

        /// <summary>
        /// Writes the shown rows (after filtering and sorting) of the visible columns to the stream
        /// as CSV, an HTML table or ExcelML, in UTF-8; the stream is left open.
        /// </summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            DataGridColumn[] columns = Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToArray();
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                if (options.Format == ExportFormat.Csv)
                {
                    if (options.ShowColumnHeaders)
                    {
                        writer.WriteLine(string.Join(",", columns.Select(c => CsvField(Convert.ToString(c.Header)))));
                    }
                    foreach (object item in Items)
                    {
                        writer.WriteLine(string.Join(",", columns.Select(c => CsvField(CellText(c, item)))));
                    }
                }
                else if (options.Format == ExportFormat.Html)
                {
                    writer.WriteLine("<table>");
                    if (options.ShowColumnHeaders)
                    {
                        writer.WriteLine("<tr>" + string.Concat(columns.Select(c => "<th>" + WebUtility.HtmlEncode(Convert.ToString(c.Header)) + "</th>")) + "</tr>");
                    }
                    foreach (object item in Items)
                    {
                        writer.WriteLine("<tr>" + string.Concat(columns.Select(c => "<td>" + WebUtility.HtmlEncode(CellText(c, item)) + "</td>")) + "</tr>");
                    }
                    writer.WriteLine("</table>");
                }
                else
                {
                    writer.WriteLine("<?xml version=\"1.0\"?>");
                    writer.WriteLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
                    writer.WriteLine("<Worksheet ss:Name=\"Sheet1\"><Table>");
                    if (options.ShowColumnHeaders)
                    {
                        writer.WriteLine(ExcelMLRow(columns.Select(c => Convert.ToString(c.Header))));
                    }
                    foreach (object item in Items)
                    {
                        writer.WriteLine(ExcelMLRow(columns.Select(c => CellText(c, item))));
                    }
                    writer.WriteLine("</Table></Worksheet></Workbook>");
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The search panel goes above the rows, inside the grid's border.
            if (GetTemplateChild("DG_ScrollViewer") is ScrollViewer rows && rows.Parent is Border border)
            {
                (searchPanel.Parent as Panel)?.Children.Remove(searchPanel);
                DockPanel dock = new DockPanel();
                border.Child = dock;
                DockPanel.SetDock(searchPanel, Dock.Top);
                dock.Children.Add(searchPanel);
                dock.Children.Add(rows);
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewRow();
        }

        protected override void OnLoadingRow(DataGridRowEventArgs e)
        {
            base.OnLoadingRow(e);
            RowLoaded?.Invoke(this, new RowLoadedEventArgs(e.Row as GridViewRow, e.Row.Item));
        }

        internal void OnCellLoaded(GridViewCell cell)
        {
            CellLoaded?.Invoke(this, new CellEventArgs(cell));
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (!syncingSelection)
            {
                syncingSelection = true;
                selectedItems.Clear();
                foreach (object item in base.SelectedItems)
                {
                    selectedItems.Add(item);
                }
                syncingSelection = false;
            }
            SelectionChanged?.Invoke(this, new SelectionChangeEventArgs(this));
        }

        private void SelectedItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (syncingSelection)
            {
                return;
            }
            syncingSelection = true;
            try
            {
                if (SelectionMode == DataGridSelectionMode.Single || base.SelectionUnit != DataGridSelectionUnit.FullRow)
                {
                    SelectedItem = selectedItems.LastOrDefault();
                }
                else
                {
                    base.SelectedItems.Clear();
                    foreach (object item in selectedItems)
                    {
                        base.SelectedItems.Add(item);
                    }
                }
            }
            finally
            {
                syncingSelection = false;
            }
        }

        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            GridViewColumn column = e.PropertyType == typeof(bool) || e.PropertyType == typeof(bool?)
                ? new GridViewCheckBoxColumn()
                : new GridViewDataColumn();
            column.Header = e.Column.Header;
            column.SortMemberPath = e.Column.SortMemberPath;
            column.IsReadOnly = e.Column.IsReadOnly;
            column.Binding = (e.Column as DataGridBoundColumn)?.Binding;
            e.Column = column;

            base.OnAutoGeneratingColumn(e);

            GridViewAutoGeneratingColumnEventArgs args = new GridViewAutoGeneratingColumnEventArgs(column);
            AutoGeneratingColumn?.Invoke(this, args);
            e.Cancel = e.Cancel || args.Cancel;
        }

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            GridViewSortingEventArgs args = new GridViewSortingEventArgs(eventArgs.Column);
            Sorting?.Invoke(this, args);
            if (args.Cancel)
            {
                eventArgs.Handled = true;
            }
            base.OnSorting(eventArgs);
        }

        protected override void OnExecutedCopy(ExecutedRoutedEventArgs args)
        {
            GridViewClipboardEventArgs copying = new GridViewClipboardEventArgs();
            Copying?.Invoke(this, copying);
            if (copying.Cancel)
            {
                args.Handled = true;
                return;
            }
            base.OnExecutedCopy(args);
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            if (!e.Cancel)
            {
                Dispatcher.BeginInvoke((Action)(() => CellEditEnded?.Invoke(this, new GridViewCellEditEndedEventArgs())));
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            if (filterDescriptors.Count > 0 || SearchText.Length > 0)
            {
                ApplyFilters();
            }
        }

        internal void Search(string text)
        {
            SearchText = text ?? "";
            ApplyFilters();
            Searched?.Invoke(this, new GridViewSearchedEventArgs(SearchText));
        }

        private void OnShowSearchPanelChanged()
        {
            searchPanel.Visibility = ShowSearchPanel ? Visibility.Visible : Visibility.Collapsed;
            SearchPanelVisibilityChanged?.Invoke(this, new VisibilityChangedEventArgs(searchPanel.Visibility));
        }

        /// <summary>
        /// Shows only the items that pass every filter descriptor and hold the search text in one
        /// of their columns. A DataView source is filtered through its row filter.
        /// </summary>
        private void ApplyFilters()
        {
            if (base.ItemsSource == null)
            {
                Filtered?.Invoke(this, new GridViewFilteredEventArgs());
                return;
            }
            ICollectionView view = CollectionViewSource.GetDefaultView(base.ItemsSource);
            if (view is BindingListCollectionView listView && base.ItemsSource is DataView dataView)
            {
                if (listView.CanCustomFilter)
                {
                    listView.CustomFilter = RowFilter(dataView.Table);
                }
            }
            else if (view != null && view.CanFilter)
            {
                view.Filter = filterDescriptors.Count == 0 && SearchText.Length == 0 ? null : (Predicate<object>)PassesFilters;
            }
            Filtered?.Invoke(this, new GridViewFilteredEventArgs());
        }

        private bool PassesFilters(object item)
        {
            foreach (FilterDescriptor descriptor in filterDescriptors)
            {
                if (!descriptor.Matches(item))
                {
                    return false;
                }
            }
            if (SearchText.Length == 0)
            {
                return true;
            }
            foreach (DataGridColumn column in Columns)
            {
                if (CellText(column, item).IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private string RowFilter(DataTable table)
        {
            StringBuilder filter = new StringBuilder();
            foreach (FilterDescriptor descriptor in filterDescriptors)
            {
                if (filter.Length > 0)
                {
                    filter.Append(" AND ");
                }
                filter.Append("[" + descriptor.Member.Replace("]", "\\]") + "] = '" + Convert.ToString(descriptor.Value).Replace("'", "''") + "'");
            }
            if (SearchText.Length > 0 && table != null && table.Columns.Count > 0)
            {
                string like = SearchText.Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
                string any = string.Join(" OR ", table.Columns.Cast<DataColumn>()
                    .Select(c => "CONVERT([" + c.ColumnName.Replace("]", "\\]") + "], 'System.String') LIKE '%" + like + "%'"));
                filter.Append((filter.Length > 0 ? " AND (" : "(") + any + ")");
            }
            return filter.ToString();
        }

        /// <summary>The text a bound column shows for an item.</summary>
        private static string CellText(DataGridColumn column, object item)
        {
            BindingBase binding = (column as DataGridBoundColumn)?.Binding;
            if (binding == null)
            {
                return "";
            }
            ValueReader reader = new ValueReader { DataContext = item };
            BindingOperations.SetBinding(reader, ValueReader.ValueProperty, binding);
            return Convert.ToString(reader.Value) ?? "";
        }

        private static string CsvField(string value)
        {
            value = value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        private static string ExcelMLRow(System.Collections.Generic.IEnumerable<string> values)
        {
            return "<Row>" + string.Concat(values.Select(v => "<Cell><Data ss:Type=\"String\">" + WebUtility.HtmlEncode(v) + "</Data></Cell>")) + "</Row>";
        }

        /// <summary>Evaluates a column's binding against one item.</summary>
        private class ValueReader : FrameworkElement
        {
            public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
                "Value", typeof(object), typeof(ValueReader));

            public object Value
            {
                get { return GetValue(ValueProperty); }
            }
        }
    }
}
