/*
 * Wraps an inner combo box so callers deal only in strings. Any source list is copied into CBItems
 * wrappers that carry just each element's text, and every lookup, selection and read-back matches
 * items by that text. The control starts with a checkbox item template, and SetSingleSelect or
 * SetMultiSelect switch the selection mode and template. Changes are reported through the single
 * callback stored by SelectionChanged, and only when the drop-down closes and the sorted selection
 * differs from lastSelection, the snapshot taken at the previous report. ClearSelections resets
 * that snapshot, so a cleared selection is not reported a second time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using MelvaVex;
using System.Windows.Controls.Primitives;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Interaction logic for TMultiCombo.xaml
    /// </summary>
    public partial class TMultiCombo : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The list bound as the inner combo box's ItemsSource. It stays null until ItemsSource,
        /// ClearItems or AddItem creates it, and ItemCount, SelectItem and SetSelectedItem treat
        /// null as having no items.
        /// </summary>
        List<CBItems> itemsrc;

        /// <summary>
        /// The single callback set through SelectionChanged; it is invoked with this control as the
        /// sender and null event args.
        /// </summary>
        Action<System.Object, SelectionChangedEventArgs> selectionChangedEvent;

        /// <summary>
        /// Sorted names from the last time the callback fired; RadComboBox_DropDownClosed compares
        /// against this to suppress repeat reports.
        /// </summary>
        List<string> lastSelection = new List<string>();
        /// <summary>
        /// Returns the text of each selected item in the combo box's own selection order, unsorted,
        /// or an empty list when nothing is selected.
        /// </summary>
        internal List<string> GetSelection()
        {
            List<string> theSelection = new List<string>();

            foreach (Object o in radComboBox.SelectedItems)
            {
                theSelection.Add(o.ToString());
            }

            return theSelection;
        }

        /// <summary>
        /// Hides the inner combo box's clear-selection button, so the user cannot reset the
        /// selection from the box itself.
        /// </summary>
        internal void SetNoReset()
        {
            radComboBox.ClearSelectionButtonVisibility = Visibility.Collapsed;
        }

        public TMultiCombo()
        {
            // InitializeComponent must run first because it creates radComboBox, which every later
            // line uses.
            InitializeComponent();

            UISystem.Style(this);

            // Starts with the checkbox item template; SetSingleSelect swaps in NormalItemTemplate.
            radComboBox.ItemTemplate = (DataTemplate)FindResource("CheckBoxItemTemplate");

            radComboBox.SelectionChanged += RadComboBox_SelectionChanged;
            // Reports come from the drop-down closing, not from each selection change, so toggling
            // several checkboxes during one opening produces at most one callback.
            radComboBox.DropDownClosed += RadComboBox_DropDownClosed;

            
        }

        public void SetSingleSelect()
        {
            radComboBox.AllowMultipleSelection = false;
            // Also drops the multi-selection box template; SetMultiSelect does not set it back.
            radComboBox.MultipleSelectionBoxTemplate = null;
            radComboBox.ItemTemplate = (DataTemplate)FindResource("NormalItemTemplate");
        }

        public void SetMultiSelect()
        {
            radComboBox.AllowMultipleSelection = true;
            radComboBox.ItemTemplate = (DataTemplate)FindResource("CheckBoxItemTemplate");
        }

        internal bool IsMultiSelect()
        {
            return radComboBox.AllowMultipleSelection;
        }

        /// <summary>
        /// Fires the callback only when one is set and the selection, taken as a set, differs from
        /// lastSelection. For example, with lastSelection A,B and a selection made as B then A,
        /// valSel sorts to A,B and nothing fires. Adding C gives a count of 3 against 2, so the
        /// callback fires and lastSelection becomes A,B,C.
        /// </summary>
        private void RadComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // With no callback set, lastSelection is not updated, so the first close after a
            // callback is assigned compares against the older snapshot.
            if (selectionChangedEvent != null)
            {
                bool areTheyEqual = true;
                List<string> valSel = GetSelection();
                // Sorting before the element-by-element comparison makes the check independent of
                // selection order, and lastSelection keeps this sorted list for the next close.
                valSel.Sort();
                if (valSel.Count == lastSelection.Count)
                {
                    for (int i = 0; i < valSel.Count; i++)
                    {
                        if (valSel[i] != lastSelection[i])
                        {
                            areTheyEqual = false;
                            break;
                        }
                    }
                }
                else
                {
                    areTheyEqual = false;
                }
                if (!areTheyEqual)
                {
                    // valSel is a fresh list built by GetSelection, so storing it does not share
                    // the combo box's own selection collection.
                    lastSelection = valSel;
                    selectionChangedEvent(this, null);
                }
            }
        }

        /// <summary>
        /// Refreshes the items view. This is needed after AddItem because the bound List&lt;T&gt;
        /// raises no change notifications.
        /// </summary>
        internal void Rebind()
        {
            radComboBox.Items.Refresh();
        }

        public System.Object ItemsSource
        {
            get { return radComboBox.ItemsSource; }
            // Copies each element's ToString into a new CBItems, so the getter returns the wrapper
            // list rather than the object that was assigned. The value must be a non-null
            // enumerable; otherwise the foreach over the null result of the cast throws.
            internal set
            {
                itemsrc = new List<CBItems>();
                foreach (var b in value as System.Collections.IEnumerable)
                {
                    itemsrc.Add(new CBItems(b.ToString()));
                }
                radComboBox.ItemsSource = itemsrc;
                radComboBox.Items.Refresh();
            }
        }

        /// <summary>
        /// Holds a single callback; assigning a new one replaces the earlier one instead of adding
        /// to it.
        /// </summary>
        public Action<System.Object, SelectionChangedEventArgs> SelectionChanged
        {
            get { return selectionChangedEvent; }
            internal set { selectionChangedEvent = value; }
        }

        public List<string> SelectedItem
        {
            // Reads each selected item's Name. Every selected item must be a CBItems, as the
            // ItemsSource setter and AddItem produce; otherwise the foreach cast throws.
            get
            {
                List<string> r = new List<string>();


                foreach (CBItems i in radComboBox.SelectedItems)
                {
                    r.Add(i.Name);
                }
                
                return r;
            }
            // Replaces the selection only in multi-select mode; for null or in single-select mode
            // nothing changes. Each string selects the first item whose text matches it, and
            // strings with no match are skipped.
            internal set
            {
                if (value != null)
                { 
                    if (radComboBox.AllowMultipleSelection)
                    {
                        radComboBox.SelectedItems.Clear();
                        {
                            foreach (string s in value)
                            {
                                foreach (Object o in radComboBox.Items)
                                {
                                    if (o.ToString() == s)
                                    {
                                        radComboBox.SelectedItems.Add(o);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public int SelectedIndex
        {
            // Compares items by reference with the current SelectedItem and returns the first hit.
            // It returns -1 when nothing is selected or the selected object is not in Items.
            get
            {
                for (int idx = 0; idx < radComboBox.Items.Count; idx++)
                {
                    if (radComboBox.Items[idx] == radComboBox.SelectedItem)
                    {
                        return idx;
                    }
                }
                return -1;
            }
            // Acts only on -1, which clears the selection in either mode; any other value is
            // ignored.
            internal set
            {
                if (value == -1)
                {
                    if (radComboBox.AllowMultipleSelection)
                    {
                        radComboBox.SelectedItems.Clear();
                    }
                    else
                        radComboBox.SelectedItem = null;                    
                }
            }
        }

        public bool IsDropDownOpen
        {
            get
            {
                return radComboBox.IsDropDownOpen;
            }
            internal set
            {
            }
        }

        /// <summary>
        /// The most height the drop-down list may take.
        /// </summary>
        public double MaxDropDownHeight
        {
            get { return radComboBox.MaxDropDownHeight; }
            set { radComboBox.MaxDropDownHeight = value; }
        }

        private void RadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OnComboBoxLoaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Empties lastSelection first, so a later drop-down close with an empty selection compares
        /// equal and does not fire again. In multi-select mode the callback fires right away; in
        /// single-select mode the selection is cleared without a callback.
        /// </summary>
        internal void ClearSelections()
        {
            lastSelection.Clear();
            if (radComboBox.AllowMultipleSelection)
            {
                radComboBox.SelectedItems.Clear();
                if (selectionChangedEvent != null)
                    selectionChangedEvent.Invoke(this, null);
            }
            else
                radComboBox.SelectedItem = null;
        }

        /// <summary>
        /// Binds a new empty list; lastSelection and the callback are left as they were.
        /// </summary>
        internal void ClearItems()
        {
            itemsrc = new List<CBItems>();
            radComboBox.ItemsSource = itemsrc;
        }

        /// <summary>
        /// Creates and binds the list on first use. Items are appended after the list is bound, so
        /// call Rebind for the view to show them.
        /// </summary>
        internal void AddItem(string v)
        {
            if (itemsrc == null)
            {
                itemsrc = new List<CBItems>();
                radComboBox.ItemsSource = itemsrc;
            }
            itemsrc.Add(new CBItems(v));
        }

        internal int ItemCount()
        {
            if (itemsrc == null)
                return 0;
            else
                return itemsrc.Count;
        }

        /// <summary>
        /// Ignores the call when there is no items list or the index is at or past the count. For
        /// example, with 3 items, 3 is ignored and 2 selects the last item.
        /// </summary>
        internal void SelectItem(int v)
        {
            if (itemsrc != null && itemsrc.Count > v)
            { 
                radComboBox.SelectedIndex = v;
            }
        }

        /// <summary>
        /// When lst is a List of MFProfileControl.NamedFilter, returns the first filter whose text
        /// equals the selected item's text. Otherwise, or when nothing matches, it returns the
        /// selected CBItems itself, or null when nothing is selected.
        /// </summary>
        internal object GetSelectedItem(Object lst)
        {
            if ((radComboBox.SelectedItem != null) && (lst is List<MFProfileControl.NamedFilter>))
            {
                foreach (MFProfileControl.NamedFilter nf in lst as List<MFProfileControl.NamedFilter>)
                {
                    if (nf.ToString() == radComboBox.SelectedItem.ToString())
                    {
                        return nf;
                    }
                }
            }

            return radComboBox.SelectedItem;
        }

        /// <summary>
        /// Selects the first wrapper whose text matches nf's text. With no match, a null nf or no
        /// items list, single-select mode clears the selection, while multi-select mode leaves it
        /// unchanged.
        /// </summary>
        internal void SetSelectedItem(object nf)
        {
            if (nf != null && itemsrc != null)
            {
                foreach (CBItems b in itemsrc)
                {
                    if (b.ToString() == nf.ToString())
                    {
                        radComboBox.SelectedItem = b;
                        return;
                    }
                }
            }
            if (!radComboBox.AllowMultipleSelection)
                radComboBox.SelectedItem = null;
        }

        public void SetEmptyText(string val)
        {
            radComboBox.EmptyText = val;
        }

        /// <summary>
        /// In multi-select mode, clears the selection and adds every item whose Name equals any of
        /// the given strings, so items sharing a name are all selected. In single-select mode only
        /// the first string is used: it selects the first matching item, and if none matches the
        /// current selection stays.
        /// </summary>
        internal void SetSelectedItems(List<string> currentSelectedValue)
        {
            if (currentSelectedValue != null)
            {
                if (radComboBox.AllowMultipleSelection)
                {

                    radComboBox.SelectedItems.Clear();

                    foreach (string currentlySelected in currentSelectedValue)
                    {
                        foreach (var o in radComboBox.Items)
                        {
                            if (o is CBItems && (o as CBItems).Name == currentlySelected)
                            {
                                radComboBox.SelectedItems.Add(o);
                            }
                        }
                    }
                }
                else
                {
                    foreach (string currentlySelected in currentSelectedValue)
                    {
                        foreach (var o in radComboBox.Items)
                        {
                            if (o is CBItems && (o as CBItems).Name == currentlySelected)
                            {
                                radComboBox.SelectedItem = o;
                                return;
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Wrapper holding one display name. ToString returns that name, and it is what every text
        /// comparison in this control uses.
        /// </summary>
        public class CBItems
        {
            private string name;
            public CBItems() { }

            public CBItems(string name)
            {
                Name = name;
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public override string ToString()
            {
                return name;
            }
        }
    }
}
