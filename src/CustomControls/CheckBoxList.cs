using System.Collections.Generic;
using System.Windows.Controls;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// A list of values, each with a check box; the checked values are the selection. In view-only
    /// mode the boxes show the selection but can't be changed.
    /// </summary>
    public class CheckBoxList : ListBox
    {
        public CheckBoxList()
        {
            SelectionMode = SelectionMode.Extended;
        }

        /// <summary>
        /// Replaces the values; null leaves the list empty.
        /// </summary>
        public void PopulateWithValues(List<string> values, bool viewOnly = false)
        {
            Items.Clear();
            if (values == null)
                return;
            foreach (string value in values)
            {
                CheckBox box = new CheckBox();
                box.Content = value;
                box.IsEnabled = !viewOnly;
                Items.Add(box);
            }
        }

        public void SetSelectedItems(List<string> values)
        {
            foreach (CheckBox box in Items)
                box.IsChecked = values != null && values.Contains(box.Content as string);
        }

        public List<string> GetSelectedItems()
        {
            List<string> selected = new List<string>();
            foreach (CheckBox box in Items)
            {
                if (box.IsChecked == true)
                    selected.Add(box.Content as string);
            }
            return selected;
        }

        public new void SelectAll()
        {
            foreach (CheckBox box in Items)
                box.IsChecked = true;
        }

        public void ClearAll()
        {
            foreach (CheckBox box in Items)
                box.IsChecked = false;
        }
    }
}
