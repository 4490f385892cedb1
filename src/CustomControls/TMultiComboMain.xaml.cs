/*
 * Presents a combo box whose items are CBItems wrappers built from each source element's text, and
 * exposes selection as lists of those strings. The constructor applies the checkbox template and
 * hooks the drop-down closing. When the drop-down closes, the sorted selection is compared with
 * lastSelection, and the stored callback fires only if they differ. ClearSelections and
 * ClearSelectionsNoFire reset that snapshot; the first also fires the callback in multi-select
 * mode, and the second never does.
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
    /// Interaction logic for TMultiComboMain.xaml
    /// </summary>
    public partial class TMultiComboMain : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bound list of wrappers; it is null until ItemsSource, ClearItems or AddItem creates it.
        /// </summary>
        List<CBItems> itemsrc;

        /// <summary>
        /// The one callback, invoked with this control as sender and null event args.
        /// </summary>
        Action<System.Object, SelectionChangedEventArgs> selectionChangedEvent;

        /// <summary>
        /// Sorted snapshot of the names reported at the last callback, used to detect real changes.
        /// </summary>
        List<string> lastSelection = new List<string>();
        /// <summary>
        /// Returns the text of the selected items in selection order, or an empty list if none are
        /// selected.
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

        internal void SetNoReset()
        {
            radComboBox.ClearSelectionButtonVisibility = Visibility.Collapsed;
        }

        public TMultiComboMain()
        {
            // Creates radComboBox, so it must come before any line that touches it.
            InitializeComponent();

            UISystem.Style(this);

            radComboBox.ItemTemplate = (DataTemplate)FindResource("CheckBoxItemTemplate");

            radComboBox.SelectionChanged += RadComboBox_SelectionChanged;
            // Reporting waits for the drop-down to close, so several checkbox toggles during one
            // opening give at most one callback.
            radComboBox.DropDownClosed += RadComboBox_DropDownClosed;

            
        }

        public void SetSingleSelect()
        {
            radComboBox.AllowMultipleSelection = false;
            // Clears the multi-selection box template; SetMultiSelect does not restore it.
            radComboBox.MultipleSelectionBoxTemplate = null;
            radComboBox.ItemTemplate = (DataTemplate)FindResource("NormalItemTemplate");
        }

        public void SetMultiSelect()
        {
            radComboBox.AllowMultipleSelection = true;
            radComboBox.ItemTemplate = (DataTemplate)FindResource("CheckBoxItemTemplate");
        }

        /// <summary>
        /// Fires only with a callback set and a selection that differs from the snapshot as a set.
        /// For example, a snapshot of X,Y and a selection made as Y,X sort equal, so nothing fires;
        /// dropping Y gives a count of 1 against 2, so it fires and the snapshot becomes X.
        /// </summary>
        private void RadComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (selectionChangedEvent != null)
            {
                bool areTheyEqual = true;
                List<string> valSel = GetSelection();
                // Sorting makes the element-by-element comparison ignore the order in which items
                // were picked.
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
                    // The snapshot is taken only when the callback fires, so it always reflects
                    // what was last reported.
                    lastSelection = valSel;
                    selectionChangedEvent(this, null);
                }
            }
        }

        /// <summary>
        /// Refreshes the view; needed after AddItem because List&lt;T&gt; does not notify the
        /// binding of additions.
        /// </summary>
        internal void Rebind()
        {
            radComboBox.Items.Refresh();
        }

        public System.Object ItemsSource
        {
            get { return radComboBox.ItemsSource; }
            // Wraps each element's text in a new CBItems, so the getter returns this wrapper list
            // and not the assigned object. A null or non-enumerable value makes the foreach throw.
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
        /// Assigning replaces the single stored callback.
        /// </summary>
        public Action<System.Object, SelectionChangedEventArgs> SelectionChanged
        {
            get { return selectionChangedEvent; }
            internal set { selectionChangedEvent = value; }
        }

        public List<string> SelectedItem
        {
            // Casts each selected item to CBItems to read its Name; any other item type makes the
            // cast throw.
            get
            {
                List<string> r = new List<string>();


                foreach (CBItems i in radComboBox.SelectedItems)
                {
                    r.Add(i.Name);
                }
                
                return r;
            }
            // Applies only in multi-select mode with a non-null list. Each string selects the
            // first item with matching text, and unmatched strings are skipped.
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
            // Finds the selected item by reference, returning -1 when nothing is selected or it is
            // not in Items.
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
            // Only -1 is handled, and it clears the selection; any other index leaves it
            // unchanged.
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

        private void RadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OnComboBoxLoaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Empties the snapshot so an empty selection is not reported again at the next close. It
        /// fires the callback immediately only in multi-select mode.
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
        /// Resets the snapshot and clears the selection without invoking the callback; a later
        /// close with an empty selection stays silent.
        /// </summary>
        internal void ClearSelectionsNoFire()
        {
            lastSelection.Clear();
            if (radComboBox.AllowMultipleSelection)
            {
                radComboBox.SelectedItems.Clear();
            }
            else
                radComboBox.SelectedItem = null;
        }

        /// <summary>
        /// Binds a fresh empty list without touching the snapshot or the callback.
        /// </summary>
        internal void ClearItems()
        {
            itemsrc = new List<CBItems>();
            radComboBox.ItemsSource = itemsrc;
        }

        /// <summary>
        /// Creates and binds the list on first use. Added items need Rebind before they appear.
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
        /// Skipped when no items list exists or the index is at or past the count; with 4 items,
        /// index 4 is ignored.
        /// </summary>
        internal void SelectItem(int v)
        {
            if (itemsrc != null && itemsrc.Count > v)
            { 
                radComboBox.SelectedIndex = v;
            }
        }

        /// <summary>
        /// Returns the MFProfileControl.NamedFilter from lst whose text matches the selection when
        /// lst is that list type. Otherwise, or with no match, it returns the selected wrapper or
        /// null.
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
        /// Selects the first wrapper with matching text. Failing that, single-select mode clears
        /// the selection and multi-select mode keeps it.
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

        /// <summary>
        /// Holds one name; ToString returns it, and this is what every text match in the control
        /// compares.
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
