// Stand-in for Telerik UI for WPF (RadTreeView), which no package registry here serves. The tree
// is WPF's TreeView.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
    /// <summary>A tree view whose SelectedItem can be set and that raises SelectionChanged.</summary>
    public class RadTreeView : TreeView
    {
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>Setting an item (a RadTreeViewItem) selects it; null clears the selection.</summary>
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                if (value is TreeViewItem item)
                {
                    item.IsSelected = true;
                }
                else if (value == null && base.SelectedItem is TreeViewItem selected)
                {
                    selected.IsSelected = false;
                }
            }
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                e.OldValue == null ? new object[0] : new[] { e.OldValue },
                e.NewValue == null ? new object[0] : new[] { e.NewValue }));
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
    }
}
