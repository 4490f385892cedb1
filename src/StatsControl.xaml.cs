using BCommon;
using DJServer.BCommon;
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// The statistics of one field (count, minimum, maximum, mean ...) over the data set, or over
    /// all records. A saved report keeps the request under "serializedAPI" (its field and data set).
    /// </summary>
    public partial class StatsControl : UserControl, IFormControl
    {
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private string title = "Stats";
        private string description = "";
        private string field = null;
        private Report report = null;

        public StatsControl(RField _field, TargetSet ts)
        {
            InitializeComponent();
            UISystem.Style(this);
            if (_field != null)
                field = _field.GetExtendedName();
            lblField.Content = field ?? "";
            if (ts != null)
                dataSetBox.SetDataSet(ts, true);
            dataSetBox.SetBaseFilterChanged(Calculate);
            Loaded += (s, e) => Calculate();
        }

        public StatsControl(Report _report) : this(null, null)
        {
            report = _report;
            if (report == null)
                return;
            IFCSetTitle(report.name);
            description = report.description;
            BsonDocument api = report.def.GetDocumentOrNull("serializedAPI");
            if (api != null)
            {
                field = api.GetString("field");
                lblField.Content = field ?? "";
                BsonDocument set = api.GetDocumentOrNull("dataSet");
                if (set != null)
                    dataSetBox.SetDataSet(new TargetSet(set), true);
            }
        }

        internal void AdoptStyle(DashBoardExControl.FormStyling style, int indexInParent)
        {
            DashBoardExControl.FormStyling s = style;
            (resultControl as IEmbeddedDisplayControl).AdoptStyle(ref s);
            (resultControl as IEmbeddedDisplayControl).IndexInParent = indexInParent;
        }

        private void Field_Drop(object sender, DragEventArgs e)
        {
            if (!GlobalDrag.IsField() || GlobalDrag.AsField() == null)
                return;
            e.Handled = true;
            field = GlobalDrag.AsField().Table + "." + GlobalDrag.AsField().Field;
            lblField.Content = field;
            Calculate();
        }

        private void Calculate_Click(object sender, RoutedEventArgs e)
        {
            Calculate();
        }

        private void Calculate()
        {
            if (string.IsNullOrEmpty(field))
                return;
            AStats call = new AStats(UISystem.activeproject, field, dataSetBox.GetDocumentOrNull(), false);
            btnCalculate.IsEnabled = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    call.Execute();
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCalculate.IsEnabled = true;
                    if (call.Succeeded())
                        resultControl.SetModel(((IDataModelProvider)call).GetModel());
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
            return dataSetBox.IsEmpty() ? "" : dataSetBox.targetSet.GetAsString(0);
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
