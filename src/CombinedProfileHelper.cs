/*
 * Keeps the entries of a combined profile in a list and rebuilds the read-only grid of name and
 * type from it after every change. Entries are added from a dragged form or report, deleted, moved
 * up or down, or opened for editing, and ChildUpdated puts the saved edit back in its place.
 * SetState loads entries and clears the changed flag; GetState hands them out only if a change
 * came after that, and then clears the flag again.
 */
using MelvaVex.BCommon;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Edits the entries of a combined profile in its setup grid. Each entry is a profile report
    /// dropped on the panel: its name, type and serialized API call go to the server, and the
    /// report itself rides along under "form" so it can be opened and edited again.
    /// </summary>
    public class CombinedProfileHelper
    {
        private CombinedProfile owner;
        private DataGrid grid;
        private Button btnDataSet;
        private Label dropTip;
        /// <summary>
        /// Show fills the grid in list order, so a grid row's SelectedIndex is also the index of
        /// its entry here.
        /// </summary>
        private List<BsonDocument> entries = new List<BsonDocument>();
        /// <summary>
        /// Every edit sets this; SetState and GetState clear it.
        /// </summary>
        private bool changed = false;
        /// <summary>
        /// The entry opened by DoubleClickCell, or -1 when none is open; ChildUpdated uses it only
        /// while it is in range.
        /// </summary>
        private int editedIndex = -1;

        public CombinedProfileHelper(CombinedProfile _owner, DataGrid _grid, Button _btnDataSet, Label _dropTip)
        {
            owner = _owner;
            grid = _grid;
            btnDataSet = _btnDataSet;
            dropTip = _dropTip;
            // The grid only displays rows. Show replaces its rows on each change, and a drop goes
            // down the same path as the add button.
            grid.AutoGenerateColumns = true;
            grid.IsReadOnly = true;
            grid.AllowDrop = true;
            grid.Drop += dgSetup_Drop;
            Show();
        }

        public void SetState(BsonArray _entries)
        {
            entries.Clear();
            if (_entries != null)
            {
                foreach (BsonValue v in _entries)
                {
                    // Values in the array that are not documents are skipped without notice.
                    if (v.IsBsonDocument)
                        entries.Add(v.AsBsonDocument);
                }
            }
            changed = false;
            Show();
        }

        /// <summary>
        /// Hands back the entries only when they were changed since SetState; returns whether they were.
        /// </summary>
        public bool GetState(ref BsonArray _entries)
        {
            if (!changed)
                return false;
            // The caller's array is replaced, not merged. A second call with no edits in between
            // returns false and leaves it as it was.
            _entries = new BsonArray(entries);
            changed = false;
            return true;
        }

        private void Show()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Type");
            foreach (BsonDocument entry in entries)
                table.Rows.Add(entry.GetValue("name", "").ToString(), entry.GetValue("type", "").ToString());
            grid.ItemsSource = table.DefaultView;
            // The drop tip shows only while the list is empty, and the data set button works only
            // when there is at least one entry.
            dropTip.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            btnDataSet.IsEnabled = entries.Count > 0;
        }

        private static BsonDocument EntryFromReport(BsonDocument reportDoc)
        {
            BsonDocument entry = new BsonDocument();
            entry["name"] = reportDoc.GetValue("name", "");
            entry["type"] = reportDoc.GetValue("type", "");
            // The request is copied only when the report has a document under "def" that holds
            // "serializedAPI"; otherwise the entry has none.
            if (reportDoc.Contains("def") && reportDoc["def"].IsBsonDocument && reportDoc["def"].AsBsonDocument.Contains("serializedAPI"))
                entry["serializedAPI"] = reportDoc["def"]["serializedAPI"];
            entry["form"] = reportDoc;
            return entry;
        }

        /// <summary>
        /// The dragged report, or the dragged live form saved as one, becomes a new entry.
        /// </summary>
        private BsonDocument DraggedReport()
        {
            ICanSerializeReport form = GlobalDrag.GetForm() as ICanSerializeReport;
            // Dragging the combined profile onto its own setup is not taken as a form; it falls
            // through to the report check.
            if (form != null && form != (object)owner)
            {
                IFormControl ifc = form as IFormControl;
                // The position passed is entries.Count, the index the new entry will get. The
                // title is "new" when the form has no IFormControl title.
                return form.SerializeReport(entries.Count, ifc != null ? ifc.IFCGetTitle() : "new", "", null);
            }
            if (GlobalDrag.IsReport())
                return GlobalDrag.GetReport().Serialize();
            return null;
        }

        public void dgSetup_Drop(object sender, DragEventArgs e)
        {
            SetupAddRow_Click(sender, e);
        }

        public void SetupAddRow_Click(object sender, RoutedEventArgs e)
        {
            // Null when nothing usable is being dragged, and then the entries stay as they are.
            BsonDocument reportDoc = DraggedReport();
            if (reportDoc == null)
                return;
            entries.Add(EntryFromReport(reportDoc));
            changed = true;
            Show();
        }

        public void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            int i = grid.SelectedIndex;
            if (i < 0 || i >= entries.Count)
                return;
            entries.RemoveAt(i);
            changed = true;
            Show();
        }

        public void UpRow_Click(object sender, RoutedEventArgs e)
        {
            Move(-1);
        }

        public void DownRow_Click(object sender, RoutedEventArgs e)
        {
            Move(1);
        }

        private void Move(int by)
        {
            int i = grid.SelectedIndex;
            int j = i + by;
            // For example, with 3 entries and index 2 selected, moving down gives j = 3, which is
            // out of range, so nothing moves.
            if (i < 0 || i >= entries.Count || j < 0 || j >= entries.Count)
                return;
            BsonDocument entry = entries[i];
            entries[i] = entries[j];
            entries[j] = entry;
            changed = true;
            Show();
            // The selection is set after Show replaces the rows, so the moved entry stays selected
            // and repeated clicks keep moving it.
            grid.SelectedIndex = j;
        }

        /// <summary>
        /// Opens the entry's report for editing; ChildUpdated takes back what was saved.
        /// </summary>
        public void DoubleClickCell(object sender, MouseButtonEventArgs e)
        {
            int i = grid.SelectedIndex;
            if (i < 0 || i >= entries.Count || !entries[i].Contains("form") || !entries[i]["form"].IsBsonDocument)
                return;
            editedIndex = i;
            Report.OpenReportInWindowOrTable(new Report(entries[i]["form"].AsBsonDocument), this);
        }

        public void ChildUpdated(IFormControl control, bool saved)
        {
            // A close without saving, or a call with no edit pending, leaves the entries
            // unchanged.
            if (!saved || editedIndex < 0 || editedIndex >= entries.Count)
                return;
            ICanSerializeReport form = control as ICanSerializeReport;
            if (form == null)
                return;
            BsonDocument reportDoc = form.SerializeReport(editedIndex, control.IFCGetTitle(), control.IFCGetDescription(), null);
            if (reportDoc == null)
                return;
            // The entry is rebuilt from the new serialization, so its serializedAPI and form
            // follow the edit. Resetting editedIndex makes a later save of the same window do
            // nothing.
            entries[editedIndex] = EntryFromReport(reportDoc);
            editedIndex = -1;
            changed = true;
            Show();
        }
    }
}
