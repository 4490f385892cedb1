// Stand-in for Telerik UI for WPF (RadComboBox), which no package registry here serves. The box
// is WPF's ComboBox, with a multiple selection kept in SelectedItems.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A combo box. SelectedItems holds the selection: with AllowMultipleSelection a click on an
    /// item adds it to or removes it from SelectedItems and keeps the drop-down open; otherwise it
    /// holds the one selected item. Each item's RadComboBoxItem.IsSelected says whether it is in
    /// SelectedItems.
    /// </summary>
    public class RadComboBox : ComboBox
    {
        public static readonly DependencyProperty AllowMultipleSelectionProperty = DependencyProperty.Register(
            nameof(AllowMultipleSelection), typeof(bool), typeof(RadComboBox), new FrameworkPropertyMetadata(false));

        private readonly ObservableCollection<object> selectedItems = new ObservableCollection<object>();

        public RadComboBox()
        {
            selectedItems.CollectionChanged += (s, e) =>
            {
                foreach (object item in Items)
                {
                    if (ItemContainerGenerator.ContainerFromItem(item) is RadComboBoxItem container)
                    {
                        container.IsSelected = selectedItems.Contains(item);
                    }
                }
            };
        }

        public bool AllowMultipleSelection
        {
            get { return (bool)GetValue(AllowMultipleSelectionProperty); }
            set { SetValue(AllowMultipleSelectionProperty, value); }
        }

        public ObservableCollection<object> SelectedItems
        {
            get { return selectedItems; }
        }

        public Visibility ClearSelectionButtonVisibility { get; set; } = Visibility.Visible;

        public DataTemplate MultipleSelectionBoxTemplate { get; set; }

        public string EmptyText { get; set; }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadComboBoxItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadComboBoxItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is RadComboBoxItem container)
            {
                container.IsSelected = selectedItems.Contains(item);
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (!AllowMultipleSelection)
            {
                selectedItems.Clear();
                if (SelectedItem != null)
                {
                    selectedItems.Add(SelectedItem);
                }
            }
            base.OnSelectionChanged(e);
        }

        /// <summary>Adds the item to the multiple selection, or takes it out, and says so.</summary>
        internal void Toggle(object item)
        {
            IList added = new ArrayList();
            IList removed = new ArrayList();
            if (selectedItems.Remove(item))
            {
                removed.Add(item);
            }
            else
            {
                selectedItems.Add(item);
                added.Add(item);
            }
            RaiseEvent(new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added));
        }
    }

    /// <summary>An item of a RadComboBox; IsSelected is true while the item is in the box's SelectedItems.</summary>
    public class RadComboBoxItem : ComboBoxItem
    {
        public static new readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(RadComboBoxItem), new FrameworkPropertyMetadata(false));

        public new bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (ItemsControl.ItemsControlFromItemContainer(this) is RadComboBox box && box.AllowMultipleSelection)
            {
                box.Toggle(box.ItemContainerGenerator.ItemFromContainer(this));
                e.Handled = true;
                return;
            }
            base.OnMouseLeftButtonUp(e);
        }
    }
}
