/*
 * Shows a modal list that ends in one of three outcomes kept in ActionTaken, with the pick copied
 * into public fields for the caller to read after the window closes. Select and double click need
 * a current item, and Delete needs at least one selected item. A click with nothing selected
 * leaves the window open. Cancel, and closing the window any other way, leave ActionTaken at None.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// A modal pick list: the user selects one value, or (where deleting is allowed) deletes the
    /// selected values. ActionTaken tells which, SelectedValue and SelectedValues hold the pick.
    /// </summary>
    public partial class PopupSelector : Window
    {
        public enum PopupAction
        {
            None,
            Select,
            Delete
        }

        public PopupAction ActionTaken = PopupAction.None;
        public string SelectedValue = null;
        public List<string> SelectedValues = new List<string>();

        public PopupSelector(List<string> values, bool allowDelete)
        {
            InitializeComponent();
            UISystem.Style(this);
            if (values != null)
            {
                foreach (string v in values)
                    lstValues.Items.Add(v);
            }
            btnDelete.Visibility = allowDelete ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TakeSelection()
        {
            // A new list on each call, so a list the caller took earlier is not changed by a later
            // pick; items that are not strings become null entries.
            SelectedValues = new List<string>();
            foreach (object o in lstValues.SelectedItems)
                SelectedValues.Add(o as string);
            SelectedValue = lstValues.SelectedItem as string;
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            TakeSelection();
            if (SelectedValue == null)
                return;
            ActionTaken = PopupAction.Select;
            Close();
        }

        private void lstValues_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double click takes the same path as Select, so with no current item it does nothing
            // and the window stays open.
            btnSelect_Click(sender, e);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            TakeSelection();
            if (SelectedValues.Count == 0)
                return;
            ActionTaken = PopupAction.Delete;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            ActionTaken = PopupAction.None;
            Close();
        }
    }
}
