/*
 * Builds the form for an AnalyseSegments request. Segments dragged in from an advanced search and
 * data sets dragged in from elsewhere are kept in two lists, which ShowSetup mirrors into two list
 * boxes. BuildCall turns both lists into one request, optionally limited to a data set.
 * WriteDefinition and ReadDefinition store and restore the same two lists as arrays of documents.
 * The control panel's buttons clear the grid's filters, copy or export the results, or open help.
 */
using BCommon;
using DJServer.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// Analyses segments against data sets in one AnalyseSegments job: segments come from the
    /// results of an advanced search, data sets from anywhere a set drags from; the analysis runs
    /// within the data set (or all records).
    /// </summary>
    public class AnalyseSegmentsFormControl : RequestFormControl
    {
        /// <summary>
        /// A segment by its id and name.
        /// </summary>
        public class SegmentListEntry
        {
            public int Id { get; set; }
            public string Name { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// The order of this list matches lstSegments, since ShowSetup adds entries in list order;
        /// the remove button relies on that to remove by index.
        /// </summary>
        private List<SegmentListEntry> segments = new List<SegmentListEntry>();
        /// <summary>
        /// Each entry is a copy of a dropped set document, with a "name" key added for display and
        /// for the request.
        /// </summary>
        private List<BsonDocument> targetDataSets = new List<BsonDocument>();
        private readonly ListBox lstSegments = new ListBox { MinWidth = 160, MinHeight = 26, Margin = new Thickness(2), AllowDrop = true };
        private readonly ListBox lstDataSets = new ListBox { MinWidth = 160, MinHeight = 26, Margin = new Thickness(2), AllowDrop = true };
        private readonly AnalyseSegmentsControlPanel controlPanel = new AnalyseSegmentsControlPanel();

        public AnalyseSegmentsFormControl() : this(null)
        {
        }

        public AnalyseSegmentsFormControl(Report report) : base("Analyse Segments", report)
        {
            // The panel's buttons that this tool has no job for are hidden.
            setupPanel.Children.Add(controlPanel);
            controlPanel.SetCallback(ControlPanel_Click);
            controlPanel.SetButtonVisibility("SendToScript", Visibility.Collapsed);
            controlPanel.SetButtonVisibility("T11", Visibility.Collapsed);
            controlPanel.SetButtonVisibility("Settings", Visibility.Collapsed);
            setupPanel.Children.Add(new Label { Content = "Segments:", VerticalAlignment = VerticalAlignment.Center });
            setupPanel.Children.Add(lstSegments);
            setupPanel.Children.Add(new Label { Content = "Data sets:", VerticalAlignment = VerticalAlignment.Center });
            setupPanel.Children.Add(lstDataSets);
            Button remove = new Button { Content = "Remove", Margin = new Thickness(2) };
            setupPanel.Children.Add(remove);
            lstSegments.Drop += Segments_Drop;
            lstDataSets.Drop += DataSets_Drop;
            // A selected segment is removed first, and a data set only when no segment is
            // selected. With neither selected nothing is removed, but the lists are still redrawn.
            remove.Click += (s, e) =>
            {
                if (lstSegments.SelectedIndex >= 0)
                    segments.RemoveAt(lstSegments.SelectedIndex);
                else if (lstDataSets.SelectedIndex >= 0)
                    targetDataSets.RemoveAt(lstDataSets.SelectedIndex);
                ShowSetup();
            };
        }

        private void ControlPanel_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked label's name picks the action; any other name, or a sender that is not a
            // Label, does nothing.
            switch ((sender as Label)?.Name)
            {
                case "Filters":
                    resultControl.dgdProfileData.FilterDescriptors.Clear();
                    break;
                case "CopyToClipboard":
                    resultControl.CopyDataToClipboard();
                    break;
                case "T10":
                    BTools.ExportModelToExcel(resultModel);
                    break;
                case "Help":
                    UISystem.OpenInlineHelp(GetType().Name);
                    break;
            }
        }

        protected override void ShowModel(DataTableModel model)
        {
            base.ShowModel(model);
            // The count shows the result's rows, or is reset when there is no result.
            if (resultModel != null)
                controlPanel.UpdateCount(resultModel.rows);
            else
                controlPanel.ResetCount();
        }

        private void Segments_Drop(object sender, DragEventArgs e)
        {
            // Only a drag from an advanced search is accepted. The search is given the list by
            // reference to add its selected segments to, and the drop counts as handled only when
            // it returns true.
            if (GlobalDrag.GetDraggedForm() is AdvancedSearchControl search && search.AddSelectedSegments(sender, e, ref segments))
            {
                e.Handled = true;
                ShowSetup();
            }
        }

        private void DataSets_Drop(object sender, DragEventArgs e)
        {
            BsonDocument ts = DroppedDataSet();
            if (ts == null)
                return;
            e.Handled = true;
            GlobalDrag.DraggedTargetSet dragged = GlobalDrag.GetDraggedObject() as GlobalDrag.DraggedTargetSet;
            // A name given while dragging wins. Otherwise the set's simple name is tried, and if
            // that is empty the set is called "Set N": with two sets listed, the third becomes
            // "Set 3".
            string name = dragged != null && dragged.givenName != "" ? dragged.givenName : new TargetSet(ts).GetPossibleSimpleName();
            // The set is cloned before the name is written, so the dragged document itself is not
            // changed.
            BsonDocument set = ts.DeepClone().AsBsonDocument;
            set["name"] = string.IsNullOrEmpty(name) ? "Set " + (targetDataSets.Count + 1).ToString() : name;
            targetDataSets.Add(set);
            ShowSetup();
        }

        protected override void ShowSetup()
        {
            lstSegments.Items.Clear();
            foreach (SegmentListEntry s in segments)
                lstSegments.Items.Add(s);
            lstDataSets.Items.Clear();
            foreach (BsonDocument d in targetDataSets)
                lstDataSets.Items.Add(d.GetStringOrDefault("name", ""));
        }

        protected override ABase BuildCall(BsonDocument dataSet)
        {
            // No call is made only when both lists are empty; segments alone or data sets alone
            // still give a request.
            if (segments.Count == 0 && targetDataSets.Count == 0)
                return null;
            BsonDocument request = new BsonDocument
            {
                { "method", "AnalyseSegments" },
                { "project", UISystem.activeproject ?? "" },
                { "segments", SegmentsArray() },
                { "targetDataSets", new BsonArray(targetDataSets) }
            };
            if (dataSet != null)
                request["dataSet"] = dataSet;
            return new ARaw(request);
        }

        /// <summary>
        /// Used by both BuildCall and WriteDefinition, so the request and the stored definition
        /// hold segments in the same shape; a null name is stored as "".
        /// </summary>
        private BsonArray SegmentsArray()
        {
            BsonArray a = new BsonArray();
            foreach (SegmentListEntry s in segments)
                a.Add(new BsonDocument { { "id", s.Id }, { "name", s.Name ?? "" } });
            return a;
        }

        protected override DataTableModel ModelOf(ABase call)
        {
            return ReplyModel(call);
        }

        protected override void WriteDefinition(BsonDocument def)
        {
            def["segments"] = SegmentsArray();
            def["targetDataSets"] = new BsonArray(targetDataSets);
        }

        protected override void ReadDefinition(BsonDocument def)
        {
            // Both lists are replaced, not added to, so reading a definition drops any segments
            // and sets already chosen.
            segments = new List<SegmentListEntry>();
            targetDataSets = new List<BsonDocument>();
            if (def.Contains("segments") && def["segments"].IsBsonArray)
            {
                foreach (BsonValue v in def["segments"].AsBsonArray)
                {
                    // Entries that are not documents are skipped; a segment without an id gets 0,
                    // and one without a name gets "".
                    if (v.IsBsonDocument)
                        segments.Add(new SegmentListEntry { Id = v.AsBsonDocument.GetIntegerOrDefault("id", 0), Name = v.AsBsonDocument.GetStringOrDefault("name", "") });
                }
            }
            if (def.Contains("targetDataSets") && def["targetDataSets"].IsBsonArray)
            {
                foreach (BsonValue v in def["targetDataSets"].AsBsonArray)
                {
                    if (v.IsBsonDocument)
                        targetDataSets.Add(v.AsBsonDocument);
                }
            }
        }
    }
}
