// Stand-in for Telerik UI for WPF (grid event arguments), which no package registry here serves.
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    /// <summary>Raised by the grid whose selection changed; OriginalSource is that grid.</summary>
    public class SelectionChangeEventArgs : RadRoutedEventArgs
    {
        public SelectionChangeEventArgs(object source)
            : base(source)
        {
        }
    }

    public class GridViewAutoGeneratingColumnEventArgs : EventArgs
    {
        public GridViewAutoGeneratingColumnEventArgs(GridViewColumn column)
        {
            Column = column;
        }

        public GridViewColumn Column { get; }

        public bool Cancel { get; set; }
    }

    public class GridViewSortingEventArgs : EventArgs
    {
        public GridViewSortingEventArgs(DataGridColumn column)
        {
            Column = column;
        }

        public DataGridColumn Column { get; }

        public bool Cancel { get; set; }
    }

    public class GridViewClipboardEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// This stub carries no data; Telerik's own class carries the edited cell and its old and new
    /// values.
    /// </summary>
    public class GridViewCellEditEndedEventArgs : EventArgs
    {
    }

    public class VisibilityChangedEventArgs : EventArgs
    {
        public VisibilityChangedEventArgs(Visibility newVisibility)
        {
            NewVisibility = newVisibility;
        }

        public Visibility NewVisibility { get; }
    }

    /// <summary>A grid cell as a row item and a column.</summary>
    public class GridViewCellInfo
    {
        public GridViewCellInfo(object item, DataGridColumn column)
        {
            Item = item;
            Column = column;
        }

        public object Item { get; }

        public DataGridColumn Column { get; }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class RowLoadedEventArgs : EventArgs
    {
        public RowLoadedEventArgs(GridViewRow row, object dataElement)
        {
            Row = row;
            DataElement = dataElement;
        }

        public GridViewRow Row { get; }

        public object DataElement { get; }
    }

    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(GridViewCell cell)
        {
            Cell = cell;
        }

        public GridViewCell Cell { get; }
    }

    public class GridViewSearchedEventArgs : EventArgs
    {
        public GridViewSearchedEventArgs(string searchText)
        {
            SearchText = searchText;
        }

        public string SearchText { get; }
    }

    public class GridViewFilteredEventArgs : EventArgs
    {
    }
}
