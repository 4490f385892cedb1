// Stand-in for Telerik UI for WPF (RadTileView), which no package registry here serves. The tile
// view is a WPF ItemsControl laid out on a UniformGrid; each tile is a HeaderedContentControl.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    /// <summary>Shows its tiles in a grid of ColumnsCount columns (0: as many as fit a square).</summary>
    public class RadTileView : ItemsControl
    {
        public static readonly DependencyProperty ColumnsCountProperty = DependencyProperty.Register(
            nameof(ColumnsCount), typeof(int), typeof(RadTileView), new FrameworkPropertyMetadata(0));

        /// <summary>
        /// This stub only lays the tiles out on a UniformGrid. The dragging, reordering and
        /// maximizing of tiles that Telerik's RadTileView offers are absent.
        /// </summary>
        public RadTileView()
        {
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(UniformGrid));
            grid.SetBinding(UniformGrid.ColumnsProperty, new Binding(nameof(ColumnsCount))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadTileView), 1)
            });
            ItemsPanel = new ItemsPanelTemplate(grid);
        }

        public int ColumnsCount
        {
            get { return (int)GetValue(ColumnsCountProperty); }
            set { SetValue(ColumnsCountProperty, value); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTileViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadTileViewItem;
        }
    }

    /// <summary>
    /// Telerik's TileViewItemState also has Maximized, but this stub has only these two states, so
    /// a tile here can be minimized or restored and never maximized.
    /// </summary>
    public enum TileViewItemState
    {
        Restored,
        Minimized,
    }

    /// <summary>
    /// A tile: its Header (styled by HeaderStyle) above its Content. Double-clicking the header
    /// minimizes the tile to its header or restores it, and raises TileStateChanged.
    /// </summary>
    public class RadTileViewItem : HeaderedContentControl
    {
        public static readonly DependencyProperty HeaderStyleProperty = DependencyProperty.Register(
            nameof(HeaderStyle), typeof(Style), typeof(RadTileViewItem));

        public static readonly DependencyProperty TileStateProperty = DependencyProperty.Register(
            nameof(TileState), typeof(TileViewItemState), typeof(RadTileViewItem),
            new FrameworkPropertyMetadata(TileViewItemState.Restored,
                (d, e) => ((RadTileViewItem)d).TileStateChanged?.Invoke(d, new RadRoutedEventArgs())));

        private static readonly ControlTemplate TileTemplate = MakeTemplate();

        static RadTileViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadTileViewItem), new FrameworkPropertyMetadata(typeof(RadTileViewItem)));
            TemplateProperty.OverrideMetadata(typeof(RadTileViewItem), new FrameworkPropertyMetadata(TileTemplate));
        }

        public event EventHandler<RadRoutedEventArgs> TileStateChanged;

        public Style HeaderStyle
        {
            get { return (Style)GetValue(HeaderStyleProperty); }
            set { SetValue(HeaderStyleProperty, value); }
        }

        public TileViewItemState TileState
        {
            get { return (TileViewItemState)GetValue(TileStateProperty); }
            set { SetValue(TileStateProperty, value); }
        }

        private static ControlTemplate MakeTemplate()
        {
            FrameworkElementFactory header = new FrameworkElementFactory(typeof(ContentControl));
            header.SetValue(ContentControl.ContentProperty, new TemplateBindingExtension(HeaderProperty));
            header.SetValue(StyleProperty, new TemplateBindingExtension(HeaderStyleProperty));
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            header.AddHandler(MouseDoubleClickEvent, new MouseButtonEventHandler((s, e) =>
            {
                if (((FrameworkElement)s).TemplatedParent is RadTileViewItem tile)
                {
                    tile.TileState = tile.TileState == TileViewItemState.Minimized ? TileViewItemState.Restored : TileViewItemState.Minimized;
                }
            }));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(VisibilityProperty, new Binding(nameof(TileState))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new MinimizedToCollapsed()
            });

            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.AppendChild(header);
            dock.AppendChild(content);

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.AppendChild(dock);

            ControlTemplate template = new ControlTemplate(typeof(RadTileViewItem)) { VisualTree = border };
            template.Seal();
            return template;
        }

        private class MinimizedToCollapsed : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return (TileViewItemState)value == TileViewItemState.Minimized ? Visibility.Collapsed : Visibility.Visible;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
