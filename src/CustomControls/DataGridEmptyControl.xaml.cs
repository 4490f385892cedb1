/*
 * Serves as a placeholder tile that shows a label where a real data display would otherwise go, so
 * it can fill a dashboard slot through the same IEmbeddedDisplayControl and
 * IDataTableModelRenderer interfaces. The constructor styles the control and sets the label text,
 * and after that the host reaches it only through the interface members. Of those members, only
 * the grid placement, span, parent index, owner and dashboard flag keep state. The model, title
 * and serialization members return fixed values such as null, an empty string or a new empty
 * document.
 */
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Interaction logic for DataGridEmptyControl.xaml
    /// </summary>
    public partial class DataGridEmptyControl : UserControl, IEmbeddedDisplayControl,
            IDataTableModelRenderer

    {
        Action<string> controlsCallback;

        /// <summary>
        /// Where this control sits in the host grid. These values are read and written only through
        /// the explicit ExternalGridRow, ExternalGridColumn and span properties below.
        /// </summary>
        internal int externalGridRow;
        internal int externalGridColumn;
        internal int externalGridRowSpan;
        internal int externalGridColumnSpan;

        /// <summary>
        /// Set from the inDash argument of the interface HideMicroTooolBar call, before that call
        /// forwards to the internal overload.
        /// </summary>
        public bool inDashboard;

        public void SetModel(DataTableModel _model, BsonDocument _report = null)
        {

        }
        public DataGridEmptyControl(string labl = "EMPTY SLOT")
        {
            // InitializeComponent must run first because it creates lbl, which would still be null
            // if its Content were assigned earlier. UISystem.Style is then applied once the XAML
            // tree exists.
            InitializeComponent();
            UISystem.Style(this);

            lbl.Content = labl;

        }
        private void SetData(DataTable dt, BsonDocument report)
        {

        }

        internal void HideMicroTooolBar(bool doit, bool inDash)
        {

        }

        void IEmbeddedDisplayControl.MakeTitleReadOnly(bool doit)
        {

        }

        internal void RemoveGraphOptions()
        {

        }

        internal DataTableModel GetModel()
        {
            // Interface callers asking for the model get null, so they must check for null before
            // using it.
            return null;
        }

        public bool ToolbarHidder()
        {
            return false;
        }

        public string GetTitle()
        {
            // The title is fixed and does not depend on the constructor's label: new
            // DataGridEmptyControl("Sales") shows "Sales" but still reports "Empty Slot".
            return "Empty Slot";
        }

        internal void SetTitleAndDescriptionTip(string txt, string description)
        {

        }


        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            // Returns an empty string rather than the label or the fixed "Empty Slot" title.
            return "";
        }

        internal void EnableZoom(bool v)
        {

        }

        internal void EnableExports(bool v)
        {

        }

        internal void ClearCharts()
        {

        }

        string IEmbeddedDisplayControl.GetTitle()
        {
            return "Empty Slot";
        }

        void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name, string description)
        {
            // Forwards to the internal overload so both call paths share one body.
            SetTitleAndDescriptionTip(name, description);
        }



        /// <summary>
        /// Each explicit placement property maps directly onto its matching external grid field.
        /// </summary>
        int IEmbeddedDisplayControl.ExternalGridColumn { get => externalGridColumn; set => externalGridColumn = value; }
        int IEmbeddedDisplayControl.ExternalGridRow { get => externalGridRow; set => externalGridRow = value; }
        /// <summary>
        /// Hands the host this same instance to place in its layout.
        /// </summary>
        System.Windows.Controls.UserControl IEmbeddedDisplayControl.AsUserControl => this;

        int IEmbeddedDisplayControl.ExternalGridColumnSpan { get => externalGridColumnSpan; set => externalGridColumnSpan = value; }
        int IEmbeddedDisplayControl.ExternalGridRowSpan { get => externalGridRowSpan; set => externalGridRowSpan = value; }

        void IEmbeddedDisplayControl.EnableZoom(bool v)
        {
            EnableZoom(v);
        }

        void IEmbeddedDisplayControl.EnableExports(bool v)
        {
            EnableExports(v);
        }

        void IEmbeddedDisplayControl.EnableGridAndGraph(bool v)
        {
        }


        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
            inDashboard = inDash;
            HideMicroTooolBar(v, inDash);
        }


        DataTableModel IEmbeddedDisplayControl.GetModel()
        {
            return GetModel();
        }


        BsonDocument IEmbeddedDisplayControl.GetSerializedState()
        {
            // Returns a new empty document on each call, whereas SerializeReducedConfig below
            // returns null, so the two save paths give different empty results.
            return new BsonDocument();
        }

        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument state)
        {
        }

        void IEmbeddedDisplayControl.Reset()
        {
        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument asBsonDocument)
        {
        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
            return null;
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model, BsonDocument report)
        {
        }

        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {
        }

        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
        }

        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {
        }

        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {
        }

        void IEmbeddedDisplayControl.RemoveUnusedControls()
        {
        }

        void IEmbeddedDisplayControl.DisableGridSort()
        {
        }

        void IEmbeddedDisplayControl.PaletteUpdating()
        {
        }

        void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling)
        {
        }

        int IEmbeddedDisplayControl.IndexInParent
        {
            // Backed by the indexInParent field declared at the end of the class.
            get => indexInParent;
            set => indexInParent = value;
        }

        void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
        {
            // The owner is kept only as a plain object reference.
            ownerContainer = owner;    
        }

        void IDataTableModelRenderer.SetDataTableModel(DataTableModel dtm)
        {
        }

        void IDataTableModelRenderer.SetState(BsonDocument displayControlState)
        {
        }

        void IDataTableModelRenderer.SetTitle(string title)
        {
        }

        /// <summary>
        /// Storage for IndexInParent and SetOwnerContainer, written only through those interface
        /// members.
        /// </summary>
        int indexInParent;
        object ownerContainer;
    }
}
