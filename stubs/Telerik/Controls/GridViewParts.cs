// Stand-in for Telerik UI for WPF (grid rows, cells, search panel), which no package registry here
// serves. Rows and cells are WPF's DataGridRow and DataGridCell.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView.SearchPanel;

namespace Telerik.Windows.Controls.GridView
{
    public enum GridViewSelectionUnit
    {
        FullRow,
        Cell,
        Mixed,
    }

    /// <summary>A grid row. Its template is DataGridRow's, with cells made as GridViewCell.</summary>
    public class GridViewRow : DataGridRow
    {
        private static readonly ControlTemplate RowTemplate = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'" +
            " xmlns:gv='clr-namespace:Telerik.Windows.Controls.GridView;assembly=Telerik' TargetType='gv:GridViewRow'>" +
            "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'" +
            " BorderThickness='{TemplateBinding BorderThickness}' SnapsToDevicePixels='True'>" +
            "<SelectiveScrollingGrid>" +
            "<SelectiveScrollingGrid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/></SelectiveScrollingGrid.ColumnDefinitions>" +
            "<SelectiveScrollingGrid.RowDefinitions><RowDefinition Height='*'/><RowDefinition Height='Auto'/></SelectiveScrollingGrid.RowDefinitions>" +
            "<gv:GridViewCellsPresenter Grid.Column='1' ItemsPanel='{TemplateBinding ItemsPanel}' SnapsToDevicePixels='{TemplateBinding SnapsToDevicePixels}'/>" +
            "<DataGridDetailsPresenter Grid.Column='1' Grid.Row='1' Visibility='{TemplateBinding DetailsVisibility}'/>" +
            "<DataGridRowHeader Grid.RowSpan='2' SelectiveScrollingGrid.SelectiveScrollingOrientation='Vertical'" +
            " Visibility='{Binding HeadersVisibility, ConverterParameter={x:Static DataGridHeadersVisibility.Row}," +
            " Converter={x:Static DataGrid.HeadersVisibilityConverter}, RelativeSource={RelativeSource AncestorType={x:Type DataGrid}}}'/>" +
            "</SelectiveScrollingGrid></Border></ControlTemplate>");

        public GridViewRow()
        {
            Template = RowTemplate;
        }
    }

    /// <summary>A grid cell; its Column and Content are the DataGrid cell's.</summary>
    public class GridViewCell : DataGridCell
    {
    }

    /// <summary>Makes a row's cells as GridViewCell and tells the grid when one is loaded.</summary>
    public class GridViewCellsPresenter : DataGridCellsPresenter
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewCell();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            DependencyObject parent = VisualTreeHelper.GetParent(this);
            while (parent != null && !(parent is RadGridView))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent is RadGridView grid && element is GridViewCell cell)
            {
                grid.OnCellLoaded(cell);
            }
        }
    }

    /// <summary>The grid's own scroll viewer.</summary>
    public class GridViewScrollViewer : ScrollViewer
    {
    }

    /// <summary>
    /// The search box above a grid's rows. Typing filters the grid to the rows that hold the text;
    /// the close button hides the panel; GridViewSearchPanelCommands.ClearSearchValue empties it.
    /// </summary>
    public class GridViewSearchPanel : ContentControl
    {
        private readonly TextBox searchBox = new TextBox { MinWidth = 150, Margin = new Thickness(2) };

        internal GridViewSearchPanel(RadGridView grid)
        {
            Button close = new Button { Content = "\u2715", Margin = new Thickness(2), Padding = new Thickness(4, 0, 4, 0) };
            close.SetBinding(VisibilityProperty, new Binding { Source = grid, Path = new PropertyPath(RadGridView.SearchPanelCloseButtonVisibilityProperty) });
            close.Click += (s, e) => grid.ShowSearchPanel = false;
            DockPanel.SetDock(close, Dock.Right);

            DockPanel dock = new DockPanel();
            dock.Children.Add(close);
            dock.Children.Add(searchBox);

            Border border = new Border { Child = dock };
            border.SetBinding(Border.BackgroundProperty, new Binding { Source = this, Path = new PropertyPath(BackgroundProperty) });
            Content = border;

            // The search runs once the grid's SearchDelay has passed since the last key.
            System.Windows.Threading.DispatcherTimer delay = new System.Windows.Threading.DispatcherTimer();
            delay.Tick += (s, e) => { delay.Stop(); grid.Search(searchBox.Text); };
            searchBox.TextChanged += (s, e) => { delay.Stop(); delay.Interval = grid.SearchDelay; delay.Start(); };
            CommandBindings.Add(new CommandBinding(GridViewSearchPanelCommands.ClearSearchValue, (s, e) => searchBox.Text = ""));
        }
    }
}

namespace Telerik.Windows.Controls.GridView.SearchPanel
{
    public static class GridViewSearchPanelCommands
    {
        public static readonly RoutedUICommand ClearSearchValue = new RoutedUICommand("Clear", "ClearSearchValue", typeof(GridViewSearchPanelCommands));
    }
}
