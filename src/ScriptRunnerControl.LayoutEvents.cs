/*
 * Attaches handlers to the named elements of ScriptRunnerControl in one method: menu items, the
 * grid dtgScriptRad, a row of clickable elements, buttons, check boxes, txtJson, the remark boxes,
 * the search and replace boxes and txtProject. Several handlers are attached to more than one
 * element, so each of those serves every source listed here.
 */
using Microsoft.Win32;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parquet;
using Parquet.Data;
using Parquet.Schema;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Binding = System.Windows.Data.Binding;
using Bson = MongoDB.Bson.BsonArray;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace MelvaVex {
    public partial class ScriptRunnerControl : System.Windows.Controls.UserControl, IFormControl {

        /// <summary>
        /// Call this once, after InitializeComponent has assigned the named elements of
        /// ScriptRunnerControl.xaml. Each += adds another
        /// subscription, so a second call makes every handler run twice per event. A null field
        /// throws NullReferenceException partway through, leaving only the earlier handlers
        /// attached.
        /// </summary>
        private void ConnectLayoutEvents() {
            mnuNew.Click += mnuNew_Click;
            mnuLoad.Click += mnuLoad_Click;
            mnuSave.Click += mnuSave_Click;
            mnuSaveAs.Click += mnuSaveAs_Click;
            mnuPush.Click += mnuPush_Click;
            mnuPull.Click += mnuPull_Click;
            mnuLocalPush.Click += mnuLocalPush_Click;
            mnuLocalPull.Click += mnuLocalPull_Click;
            mnuAppendFromFile.Click += mnuAppendFromFile_Click;
            mnuRunAsJob.Click += mnuRunAsJob_Click;
            mnuExportGrid.Click += mnuExportGrid_Click;
            mnuViewJson.Click += mnuViewJson_Click;
            // This menu item is routed to OpenProjextExecutionHistory rather than to a handler
            // named after the item.
            mnuEmptyViewer.Click += OpenProjextExecutionHistory;

            dtgScriptRad.Drop += dtgScript_Drop;
            dtgScriptRad.Loaded += dataGrid_Loaded;
            // The event is the left button's release, even though the handler's name says
            // MouseDown.
            dtgScriptRad.MouseLeftButtonUp += dtgScript_MouseDown;
            // As a tunnelling Preview event, this runs before the grid's own right-button
            // handling.
            dtgScriptRad.PreviewMouseRightButtonDown += dtgScript_PreviewMouseRightButtonDown;
            dtgScriptRad.SelectionChanged += dtgScript_SelectionChanged;
            dtgScriptRad.RowLoaded += dtgScriptRad_RowLoaded;
            dtgScriptRad.Copying += dtgScriptRad_Copying;
            dtgScriptRad.PreviewKeyDown += dtgScriptRad_PreviewKeyDown;
            dtgScriptRad.SearchPanelVisibilityChanged += dtgScriptRad_SearchPanelVisibilityChanged;

            // T0 to T13, editLabel, TMenuDown and TMenuUp all share Controls_Click, so any
            // behaviour that differs per element has to come from the sender argument.
            T0.MouseDown += Controls_Click;
            T1.MouseDown += Controls_Click;
            T2.MouseDown += Controls_Click;
            T3.MouseDown += Controls_Click;
            T4.MouseDown += Controls_Click;
            T5.MouseDown += Controls_Click;
            T6.MouseDown += Controls_Click;
            editLabel.MouseDown += Controls_Click;
            T7.MouseDown += Controls_Click;
            T8.MouseDown += Controls_Click;
            T9.MouseDown += Controls_Click;
            T10.MouseDown += Controls_Click;
            T11.MouseDown += Controls_Click;
            T12.MouseDown += Controls_Click;
            TMenuDown.MouseDown += Controls_Click;
            TMenuUp.MouseDown += Controls_Click;
            T13.MouseDown += Controls_Click;

            btnRun.Click += btnRun_Click;
            btnCancel.Click += btnCancel_Click;
            // cbJson and cbShowDetail get both Checked and Unchecked handlers. cbAutoRefresh gets
            // only Checked, so clearing it runs nothing attached here.
            cbJson.Checked += cbJson_Checked;
            cbJson.Unchecked += cbJson_Unchecked;
            cbShowDetail.Checked += cbShowDetail_Checked;
            cbShowDetail.Unchecked += cbShowDetail_Unchecked;
            cbAutoRefresh.Checked += cbAutoRefresh_Checked;

            // PreviewKeyDown runs before KeyDown on txtJson. If the preview handler marks a key
            // handled, txtJson_KeyDown is not raised for that key.
            txtJson.PreviewKeyDown += txtJson_PreviewKeyDown;
            txtJson.DocumentContentChanged += txtJson_DocumentContentChanged;
            txtJson.PreviewMouseRightButtonDown += txtJson_PreviewMouseRightButtonDown;
            txtJson.KeyDown += txtJson_KeyDown;
            txtJson.Drop += txtJson_Drop;

            // remarkText and remarkDescription share RemarkTextChanged, so an edit in either box
            // takes the same path.
            remarkText.TextChanged += RemarkTextChanged;
            remarkText.PreviewKeyDown += remarkText_PreviewKeyDown;
            remarkDescription.TextChanged += RemarkTextChanged;
            remarkDescription.PreviewKeyDown += remarkDescription_PreviewKeyDown;
            btnDataSet.Click += btnDataSet_Click;
            btnApply.Click += btnApply_Click;

            // The search and replace boxes reuse txtJson's PreviewKeyDown handler, so keys typed
            // there go through the same key handling as txtJson.
            tbSearch.PreviewKeyDown += txtJson_PreviewKeyDown;
            tbSearch.TextChanged += tbSearch_TextChanged;
            tbReplace.PreviewKeyDown += txtJson_PreviewKeyDown;
            tbReplace.TextChanged += tbReplace_TextChanged;
            lblSearchNext.MouseDown += lblSearchNext_Click;
            // LabelEnter and LabelLeave are shared by both search labels for the hover response.
            lblSearchNext.MouseEnter += LabelEnter;
            lblSearchNext.MouseLeave += LabelLeave;
            lblReplaceNext.MouseDown += lblReplaceNext_Click;
            lblReplaceNext.MouseEnter += LabelEnter;
            lblReplaceNext.MouseLeave += LabelLeave;

            // KeyUp fires after the key is released, by which point the box's text already
            // includes the typed character.
            txtProject.KeyUp += txtProject_KeyUp;
            btnRecord.Click += btnRecord_Click;
            // As with cbAutoRefresh, only Checked is handled, so unchecking cbAutoSave runs
            // nothing attached here.
            cbAutoSave.Checked += cbAutoSave_Checked;
            // Help and OpenInRunner respond to MouseDown rather than Click.
            Help.MouseDown += Help_Click;
            OpenInRunner.MouseDown += OpenInRunner_Click;
        }
    }
}
