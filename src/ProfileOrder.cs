/*
 * Lets the user reorder a list of field names and hands the new order back through fields. The up
 * and down handlers copy the list box items, move each selected item one step, then rebuild the
 * box and restore the selection through RePopulateAndReSelect. cancelled stays true unless the
 * confirm button is pressed, and that handler is the only place fields is replaced.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.ComponentModel;

namespace MelvaVex 
{
    public partial class ProfileOrder : Window 
    {
        private bool editing;

        public bool cancelled = true;

        public List<string> fields;

        public ProfileOrder(List<string> _fields)
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            // fields holds the caller's list until confirmation; the confirm handler assigns a new
            // list rather than changing this one.
            fields = _fields;
            foreach (string t in fields)
            {
                lstFields.Items.Add(t);
            }

            editing = true;
            Closing += FormClosing;
            // The confirm button is enabled only when the list has at least one item.
            btnAddTemplate.IsEnabled = lstFields.Items.Count!=0;
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void btnAddTemplate_Click(object sender, RoutedEventArgs e)
        {
            cancelled = false;
            // A fresh list is built in the order shown in the box, so the list passed to the
            // constructor is left unchanged.
            fields = new List<string>();
            for (int i = 0; i < lstFields.Items.Count; i++)
            {
                fields.Add(lstFields.Items[i].ToString());
            }
            Close();
        }

        private void lblUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (lstFields.SelectedItems.Count > 0)
            {
                List<string> all = lstFields.Items.Cast<string>().Select(item => item).ToList();
                // Selected items are taken top first, so each moves up before the one below it is
                // processed.
                List<string> itemsToMoveDown = GetOrderedItemsSelectedItems(all);
                // limit is the highest slot still free: an item already at the limit stays put and
                // moves the limit down one, so a block selected at the top keeps its order.
                // Example: A,B,C,D with B and D selected gives B,A,D,C; with A and B selected
                // nothing moves.
                int limit = 0;
                foreach (string item in itemsToMoveDown)
                {
                    int k = all.IndexOf(item);
                    if (k > limit)
                    {
                        string t = all[k];
                        all.RemoveAt(k);
                        all.Insert(k - 1, t);
                    }
                    else
                        limit = k + 1;
                }
                RePopulateAndReSelect(all, itemsToMoveDown);
            }
        }

        private void lblDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (lstFields.SelectedItems.Count > 0)
            {
                List<string> all = lstFields.Items.Cast<string>().Select(item => item).ToList();
                List<string> itemsToMoveDown = GetOrderedItemsSelectedItems(all);
                // Reversed so that the lowest selected item moves first.
                itemsToMoveDown.Reverse();
                // Mirrors the up case from the bottom: with C and D selected in A,B,C,D, D stays
                // at 3 and limit becomes 2, so C stays as well.
                int limit = lstFields.Items.Count - 1;
                foreach (string item in itemsToMoveDown)
                {
                    int k = all.IndexOf(item);
                    if (k < limit)
                    {
                        string g = all[k];
                        all.RemoveAt(k);
                        all.Insert(k + 1, g);
                    }
                    else
                        limit = k - 1;
                }
                RePopulateAndReSelect(all, itemsToMoveDown);
            }
        }

        private List<string> GetOrderedItemsSelectedItems(List<string> all)
        {
            // Walking all rather than SelectedItems returns the items in list order, whatever
            // order they were selected in.
            List<string> selected = lstFields.SelectedItems.Cast<string>().Select(item => item).ToList();
            List<string> newl = new List<string>();
            foreach (string item in all)
            {
                if (selected.Contains(item))
                    newl.Add(item);
            }
            return newl;
        }

        private void RePopulateAndReSelect(List<string> all, List<string> orderedItemsToMove)
        {
            // Clearing the items also drops the selection, which is why it is added back below.
            lstFields.Items.Clear();
            foreach (string item in all)
            {
                lstFields.Items.Add(item);
            }

            lstFields.Items.Refresh();
            foreach(string item in orderedItemsToMove)
            {
                lstFields.SelectedItems.Add(item);
                // Scrolls only for the first item added; after a move down the list is reversed,
                // so that item is the lowest one moved.
                if (lstFields.SelectedItems.Count == 1)
                    lstFields.ScrollIntoView(lstFields.SelectedItems[0]);
            }
        }
    }
}
