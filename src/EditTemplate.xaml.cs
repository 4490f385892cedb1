/*
 * Lets the user arrange a list of field names and then either hand them back to the caller as a
 * template or store them on the server under a name. The constructor fills lstFields from the
 * given list. The up, down, delete and context-menu handlers change only that list box, and its
 * contents are copied out when a button is pressed. The caller reads cancelled and fields after
 * the window closes, and cancelled turns false only in btnAddTemplate_Click. Server saves go
 * through API.AddTemplate with a callback that refreshes the main window's templates and closes
 * this window on success.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BCommon;
using MongoDB.Bson;
using MelvaVex.Proxy;

namespace MelvaVex
{
    public partial class EditTemplate : Window
    {
        /// <summary>
        /// Stays true unless the Add Template button is used, so closing the window any other way
        /// reports a cancel to the caller.
        /// </summary>
        public bool cancelled = true;
        private string templateTable;
        /// <summary>
        /// Set true by the constructor, which makes SaveNewTemplate always request an overwrite.
        /// </summary>
        private bool editing;
        /// <summary>
        /// Holds the input list until Add Template replaces it with the list box contents in their
        /// current order.
        /// </summary>
        public List<string> fields;

        public EditTemplate(List<String> _fields)
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);

            fields = _fields;

            foreach (String field in fields)
            {
                lstFields.Items.Add(field);
            }
            editing = true;
            Closing += FormClosing;
            // Add Template can be used only while at least one field is listed.
            btnAddTemplate.IsEnabled = lstFields.Items.Count == 0 ? false : true;
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
            // Returns focus to the main window whenever this window closes.
            MainWindow.main.Focus();
        }

        /// <summary>
        /// Field selected - set up per item context menu
        /// </summary>
        private void lstFields_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Selects the item under the pointer first, so the right-click acts on that item; the
            // menu opens only if something ends up selected.
            BTools.SelectMousedOverListBoxItemContent(lstFields, e);
            if (lstFields.SelectedValue != null)
            {
                ContextMenu menu = this.FindResource("cmRemovePopup") as ContextMenu;
                Login.Scale(menu);
                menu.PlacementTarget = sender as ListView;
                menu.IsOpen = true;
            }
        }

        /// <summary>
        /// Remove field from list
        /// </summary>
        private void miRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lstFields.SelectedItem != null)
            {
                // Removes only the item at SelectedIndex, even when several are selected, and then
                // re-checks whether Add Template may stay enabled.
                lstFields.Items.RemoveAt(lstFields.SelectedIndex);
                btnAddTemplate.IsEnabled = lstFields.Items.Count == 0 ? false : true;
            }
        }

        /// <summary>
        /// Add template
        /// </summary>
        private void btnAddTemplate_Click(object sender, RoutedEventArgs e)
        {
            // From here on the caller will see a result that is not cancelled, and this includes
            // the early return below.
            cancelled = false;
            fields = new List<string>();
            for (int i = 0; i < lstFields.Items.Count; i++)
            {
                fields.Add(lstFields.Items[i].ToString());
            }
            // Saving is optional; the fields are returned to the caller whether or not the box is
            // ticked.
            if (chkSaveNewTemplate.IsChecked.Value)
            {
                if (lstFields.Items.Count < 1)
                {
                    MessageDialog.Show("", "At least 1 field required for template");
                    return;
                }
                NameDialog dialog = new NameDialog(true);
                dialog.Title = "Save Template As";
                dialog.Owner = this;
                dialog.ShowDialog();
                // NameDialog reports its outcome through static members, which are read here after
                // the modal dialog returns.
                if (!NameDialog.cancelled)
                {
                    SaveNewTemplate(NameDialog.fileName);
                }
            }
            // The window closes whether or not a save was requested.
            this.Close();
        }

        private void lblUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (lstFields.SelectedItems.Count > 0)
            {
                // Works on a copy of the list box contents and then rebuilds the box from that
                // copy.
                List<string> current = lstFields.Items.Cast<string>().Select(item => item).ToList();
                // Selected items are moved from top to bottom, one place up each, so a selected
                // block keeps its order. With a,b,c,d and b,c selected, moving b gives b,a,c,d,
                // and then moving c gives b,c,a,d. An item already at index 0 stays where it is.
                List<string> items = GetOrderedItemsSelectedItems(current);
                foreach (string item in items)
                {
                    int index = current.IndexOf(item);
                    if (index > 0)
                    {
                        string itemm = current[index];
                        current.RemoveAt(index);
                        current.Insert(index - 1, itemm);
                    }
                }
                RePopulateAndReSelect(current, items);
            }
        }

        private void SaveNewTemplate(string name)
        {
            bool overwrite = false;
            if (editing)
            {
                overwrite = true;
            }
            // Reads the list box again rather than the fields member, so the save holds exactly
            // what is shown.
            List<String> fields = new List<String>();
            foreach (var x in lstFields.Items)
            {
                fields.Add(x.ToString());
            }
            API.AddTemplate(UISystem.activeproject, name, fields, overwrite, delegate (ABase _call)
            {
                AAddTemplate call = _call as AAddTemplate;
                if (call.Succeeded())
                {
                    // A confirmation is shown only for an overwrite; because editing is always
                    // true, it is always shown here.
                    if (overwrite)
                    {
                        MessageDialog.Show("", "Changes saved");
                    }
                    MainWindow.RefreshTemplates();
                    Close();
                }
                else
                {
                    // On failure the window stays open and shows the server's errors.
                    MessageDialog.Show("", call.ReportErrors(""));
                }
            });
        }

        private void lblDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (lstFields.SelectedItems.Count > 0)
            {
                List<string> current = lstFields.Items.Cast<string>().Select(item => item).ToList();
                List<string> items = GetOrderedItemsSelectedItems(current);
                // Items are processed from the bottom up, so a lower selected item moves before
                // the one above it needs its place. With a,b,c,d and b,c selected, moving c gives
                // a,b,d,c, and then moving b gives a,d,b,c. The last item stays where it is.
                items.Reverse();
                foreach (string itemm in items)
                {
                    int index = current.IndexOf(itemm);
                    // Comparing with the list box count works because current holds the same
                    // number of items.
                    if (index < lstFields.Items.Count - 1)
                    {
                        string item = current[index];
                        current.RemoveAt(index);
                        current.Insert(index + 1, item);
                    }
                }
                RePopulateAndReSelect(current, items);
            }
        }

        /// <summary>
        /// Returns the selected strings in list order rather than in the order they were selected.
        /// Matching is by value, so equal field names cannot be told apart.
        /// </summary>
        private List<string> GetOrderedItemsSelectedItems(List<string> all)
        {
            // Get selected fields
            List<string> fields = lstFields.SelectedItems.Cast<string>().Select(item => item).ToList();
            // Get correctly ordered selected fields
            List<string> items = new List<string>();
            foreach (string item in all)
            {
                if (fields.Contains(item))
                {
                    items.Add(item);
                }
            }

            return items;
        }

        private void RePopulateAndReSelect(List<string> all, List<string> orderedItemsToMove)
        {
            // Repopulate list
            lstFields.Items.Clear();
            foreach (string item in all)
            {
                lstFields.Items.Add(item);
            }
            lstFields.Items.Refresh();
            // Reselect items in correct order - first item makes sure scrolls into view
            foreach (string item in orderedItemsToMove)
            {
                // Selection is by value, so each string selects the item that now holds it. Only
                // the first string in the given order is scrolled to, which brings the moved block
                // into view.
                lstFields.SelectedItems.Add(item);
                if (lstFields.SelectedItems.Count == 1)
                {
                    lstFields.ScrollIntoView(lstFields.SelectedItems[0]);
                }
            }
        }

        private void lblDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (lstFields.SelectedIndex < 0)
            {
                return;
            }

            // A single selected item is removed by index. Several selected items are first copied
            // to a list, because each removal also drops that item from SelectedItems, which would
            // change the collection being looped over.
            int count = lstFields.SelectedItems.Count;
            if (count == 1)
            {
                int index = lstFields.SelectedIndex;
                lstFields.Items.RemoveAt(index);
                return;
            }
            if (count > 1)
            {
                List<object> selected = lstFields.SelectedItems.Cast<object>().Select(item => item).ToList();
                if (selected.Count > 0)
                {
                    for (int i = 0; i < selected.Count; i++)
                    {
                        object o = selected[i];
                        lstFields.Items.Remove(o);
                    }
                }
            }
        }

        private void lstFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (lstFields.Items.Count < 1)
            {
                MessageDialog.Show("", "At least 1 field required for template");
                return;
            }

            // Unlike Add Template, this path always saves with overwrite set. It uses the trimmed
            // name typed into the dialog and hides the save-as-field option.
            NameDialog dialog = new NameDialog((string)null);
            dialog.SetTranslateSpaces();
            dialog.Title = "Save Template";
            dialog.lblName.Content = "Template Name:";
            dialog.Owner = MainWindow.main;
            dialog.cbSaveAsField.Visibility = Visibility.Hidden;
            dialog.ShowDialog();
            if (NameDialog.cancelled)
            {
                return;
            }

            string templatename = dialog.txtName.Text.Trim();
            List<String> fields = new List<String>();
            foreach (var x in lstFields.Items)
            {
                fields.Add(x.ToString());
            }
            API.AddTemplate(UISystem.activeproject, templatename, fields, true, delegate (ABase _call)
            {
                AAddTemplate call = _call as AAddTemplate;
                if (call.Succeeded())
                {
                    MessageDialog.Show("", "Template Saved");

                    MainWindow.RefreshTemplates();
                    // The window closes only after a successful save, and the cancelled flag keeps
                    // whatever value it had.
                    Close();
                }
                else
                {
                    MessageDialog.Show("", call.ReportErrors(""));
                }
            });
        }
    }
}
