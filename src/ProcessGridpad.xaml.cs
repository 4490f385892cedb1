/*
 * Edits a copy of a result form's post-processing steps, shown as a list of names beside the
 * selected step's JSON text. ApplyText parses the text back into the list. Add, Move and OK call
 * it first and stop while the text is not a document with a string "name"; Delete does not call
 * it. OK passes a copy of the list to the owner's update callback, and every close, whether by OK
 * or not, then calls the owner's closing callback.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MFProfileControl;

namespace MelvaVex
{
    /// <summary>
    /// Edits the post-processing steps of a result form: each step is shown by name and edited as
    /// its JSON document, which must keep a "name". OK hands the list back to the form.
    /// </summary>
    public partial class ProcessGridpad : Window
    {
        /// <summary>
        /// Given to each ProcessItem built here.
        /// </summary>
        private object owner;
        private Action<List<ProcessItem>> update;
        private Action closing;
        private List<ProcessItem> items = new List<ProcessItem>();
        /// <summary>
        /// True while the list is rebuilt, so clearing and refilling it does not load any text.
        /// </summary>
        private bool showing = false;

        public ProcessGridpad(CombinedProfile _owner, List<ProcessItem> _items)
            : this((object)_owner, _items, _owner.UpdatePostProcessingFields, _owner.ClosingProcessGridPad)
        {
        }

        public ProcessGridpad(QueryMatrix _owner, List<ProcessItem> _items)
            : this((object)_owner, _items, _owner.UpdatePostProcessingFields, _owner.ClosingProcessGridPad)
        {
        }

        private ProcessGridpad(object _owner, List<ProcessItem> _items, Action<List<ProcessItem>> _update, Action _closing)
        {
            InitializeComponent();
            UISystem.Style(this);
            owner = _owner;
            update = _update;
            closing = _closing;
            // The list is copied, so adding, removing and reordering here do not touch the owner's
            // list until OK.
            if (_items != null)
                items.AddRange(_items);
            ShowItems(0);
        }

        private void ShowItems(int select)
        {
            showing = true;
            lstItems.Items.Clear();
            foreach (ProcessItem item in items)
                lstItems.Items.Add(item.name);
            showing = false;
            // The selection is set after showing is cleared, so the change event loads the step's
            // text. The index is clamped: deleting the last of three steps (index 2) selects index
            // 1.
            lstItems.SelectedIndex = items.Count == 0 ? -1 : Math.Max(0, Math.Min(select, items.Count - 1));
            // With no steps the selection stays -1 and no change event fires to load text, so the
            // text is cleared here.
            if (items.Count == 0)
                txtEntry.Text = "";
        }

        private void lstItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (showing)
                return;
            int i = lstItems.SelectedIndex;
            txtEntry.Text = i >= 0 && i < items.Count ? items[i].entry.ToJson(new MongoDB.Bson.IO.JsonWriterSettings { Indent = true }) : "";
            txtError.Text = "";
        }

        /// <summary>
        /// The edited text replaces the step once it reads as a document with a string "name".
        /// </summary>
        private bool ApplyText()
        {
            int i = lstItems.SelectedIndex;
            // With nothing selected there is nothing to apply, which counts as success.
            if (i < 0 || i >= items.Count)
                return true;
            try
            {
                BsonDocument doc = BsonDocument.Parse(txtEntry.Text);
                if (!doc.Contains("name") || !doc["name"].IsString)
                {
                    txtError.Text = "A step needs a \"name\"";
                    return false;
                }
                // The step is rebuilt from the new document rather than changed in place.
                items[i] = new ProcessItem(owner, doc["name"].AsString, doc);
                txtError.Text = "";
                // Only a renamed step needs the list rebuilt; the rebuild reselects it and reloads
                // its text from the stored document.
                if ((lstItems.Items[i] as string) != items[i].name)
                    ShowItems(i);
                return true;
            }
            catch (Exception ex)
            {
                // A parse error leaves the step as it was and keeps the text so it can be
                // corrected.
                txtError.Text = ex.Message;
                return false;
            }
        }

        private void txtEntry_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyText();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (!ApplyText())
                return;
            // The name comes from the count, e.g. "step3" with two steps; names are not checked
            // for duplicates.
            string name = "step" + (items.Count + 1);
            items.Add(new ProcessItem(owner, name, new BsonDocument { { "name", name } }));
            ShowItems(items.Count - 1);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            int i = lstItems.SelectedIndex;
            if (i < 0 || i >= items.Count)
                return;
            items.RemoveAt(i);
            ShowItems(i);
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            Move(-1);
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            Move(1);
        }

        private void Move(int by)
        {
            if (!ApplyText())
                return;
            int i = lstItems.SelectedIndex;
            int j = i + by;
            // Moving past either end does nothing.
            if (i < 0 || i >= items.Count || j < 0 || j >= items.Count)
                return;
            ProcessItem item = items[i];
            items[i] = items[j];
            items[j] = item;
            // The selection follows the moved step.
            ShowItems(j);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (!ApplyText())
                return;
            // A copy, so later list changes here cannot reach the owner.
            update(new List<ProcessItem>(items));
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs on every close: after OK, after Cancel, or from the window's own close button.
            closing();
        }
    }
}
