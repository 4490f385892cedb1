using BCommon;
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// A scratch data set: the set is built in the filter box (drops, functions) and counted on
    /// each change; the count label drags the set onto other tools. The records of the set, with
    /// the dropped fields as columns, show in the grid below (a transpose view of the set's table).
    /// </summary>
    public partial class Scratch3Control : UserControl, IFormControl
    {
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private string title = "Scratch";
        private string description = "";
        private List<string> fields = new List<string>();

        public Scratch3Control()
        {
            InitializeComponent();
            UISystem.Style(this);
            filterBox.SetBaseFilterChanged(SetChanged);
        }

        /// <summary>
        /// Opens on a copy of the set; a read-only copy can be viewed and dragged but not changed.
        /// </summary>
        public Scratch3Control(BsonDocument set, bool readOnly) : this()
        {
            if (set != null)
                filterBox.SetDataSet(new TargetSet(set));
            filterBox.IsEnabled = !readOnly;
        }

        /// <summary>
        /// Views the values of one field over all the rows of its table.
        /// </summary>
        public void SetDataViewerMode(RField field)
        {
            if (field == null || field.table == null)
                return;
            TargetSet ts = new TargetSet();
            ts.AddTableRow("or", field.table.name);
            fields = new List<string> { field.name };
            ShowFields();
            filterBox.SetDataSet(ts);
            View();
        }

        /// <summary>
        /// Takes the data set and fields of a saved scratch report.
        /// </summary>
        public void InitializeWith(Report report)
        {
            if (report == null)
                return;
            IFCSetTitle(report.name);
            description = report.description;
            fields = BMongoTools.BsonStringArrayToList(report.def, "fields") ?? new List<string>();
            ShowFields();
            filterBox.SetDataSetFromDocAndKey(report.def, "dataSet");
            View();
        }

        public TargetSet GetDataset()
        {
            return filterBox.targetSet;
        }

        private void SetChanged()
        {
            TargetSet ts = filterBox.targetSet;
            if (ts == null || ts.IsEmpty())
            {
                lblCount.Content = "...";
                return;
            }
            lblCount.Content = "...";
            API.CountDataSet(false, UISystem.activeproject, ts, (_call) =>
            {
                ACountDataSet call = (ACountDataSet)_call;
                if (call.Succeeded() && ts == filterBox.targetSet)
                {
                    ts.ApplyCounts(call);
                    List<long> totals = ts.GetOuterTotalsCounts();
                    if (totals != null && totals.Count > 0)
                        lblCount.Content = BaseTargetSet.nformat(totals[totals.Count - 1]);
                }
            });
        }

        private void lblCount_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || filterBox.IsEmpty())
                return;
            // With no dragged object, GlobalDrag takes the set from this form.
            GlobalDrag.SetDraggedObject(this, null);
            BTools.DoDragDrop(lblCount, this, DragDropEffects.Copy);
        }

        private void ShowFields()
        {
            lstFields.Items.Clear();
            foreach (string f in fields)
                lstFields.Items.Add(f);
        }

        private void Fields_Drop(object sender, DragEventArgs e)
        {
            List<string> dropped = null;
            if (GlobalDrag.AsDraggedFieldList() != null)
                dropped = GlobalDrag.AsFieldList();
            else if (GlobalDrag.IsField() && GlobalDrag.AsField() != null)
                dropped = new List<string> { GlobalDrag.AsField().Field };
            if (dropped == null)
                return;
            foreach (string f in dropped)
            {
                if (!fields.Contains(f))
                    fields.Add(f);
            }
            ShowFields();
        }

        private void RemoveField_Click(object sender, RoutedEventArgs e)
        {
            int i = lstFields.SelectedIndex;
            if (i < 0 || i >= fields.Count)
                return;
            fields.RemoveAt(i);
            ShowFields();
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            View();
        }

        /// <summary>
        /// Fetches the records of the set's table that the set holds, with the chosen fields.
        /// </summary>
        private void View()
        {
            TargetSet ts = filterBox.targetSet;
            if (ts == null || ts.IsEmpty() || fields.Count == 0)
                return;
            ATransposeView call = new ATransposeView(UISystem.activeproject, new List<string>(fields), ts.Serialize(), null, ts.GetResoveTable());
            btnView.IsEnabled = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    call.Execute();
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnView.IsEnabled = true;
                    if (call.Succeeded() && call.model != null)
                        resultControl.SetModel(call.model);
                    else
                        resultControl.SetModel(DataTableModel.FromErrorString(call.ReportErrors("")));
                }));
            });
        }

        #region IFormControl

        public void PaletteUpdating()
        {
            UISystem.Style(this);
        }

        public void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }

        public void IFCWindowClosing()
        {
        }

        public void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        public void IFCRedrawControl()
        {
        }

        public void IFCSetTitle(string t)
        {
            title = t;
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return title;
        }

        public string IFCGetDescription()
        {
            return description;
        }

        public void IFCSetDescription(string d)
        {
            description = d;
        }

        public string IFCGetDatasetAsText()
        {
            return filterBox.IsEmpty() ? "" : filterBox.targetSet.GetAsString(0);
        }

        public bool AnswersWhatsThis()
        {
            return false;
        }

        public string WhatsThis()
        {
            return "";
        }

        public int GetMinWidth()
        {
            return 400;
        }

        public int GetMinHeight()
        {
            return 300;
        }

        public PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        #endregion
    }
}
