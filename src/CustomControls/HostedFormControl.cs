using MelvaVex.BCommon;
using MelvaVex.Proxy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// What the controls hosted in a window or a tab have in common: the owner that shows the
    /// title, the description, the least size, and the IFormControl members that do nothing. A
    /// control overrides only what it does otherwise.
    /// </summary>
    public class HostedFormControl : UserControl, IFormControl
    {
        protected Window ownerWindow = null;
        protected TabItemTool ownerTab = null;
        protected string title;
        protected string description = "";
        private readonly int minWidth;
        private readonly int minHeight;

        protected HostedFormControl(string _title, int _minWidth = 400, int _minHeight = 300)
        {
            title = _title;
            minWidth = _minWidth;
            minHeight = _minHeight;
        }

        /// <summary>
        /// The display that takes the style of a flow or dashboard (see AdoptStyle).
        /// </summary>
        protected virtual IEmbeddedDisplayControl StyledControl => null;

        internal virtual void AdoptStyle(DashBoardExControl.FormStyling style, int indexInParent)
        {
            DashBoardExControl.FormStyling s = style;
            StyledControl.AdoptStyle(ref s);
            StyledControl.IndexInParent = indexInParent;
        }

        public void CloseWindow()
        {
            if (ownerWindow != null)
                ownerWindow.Close();
        }

        /// <summary>
        /// Closes the window or the tab that hosts the control.
        /// </summary>
        public void CloseOwner()
        {
            CloseWindow();
            ownerTab?.Close();
        }

        /// <summary>
        /// Runs the job off the UI thread, then done on the UI thread.
        /// </summary>
        protected void RunOffUIThread(ABase call, System.Action done)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    call.Execute();
                }
                catch { }
                Dispatcher.BeginInvoke(done);
            });
        }

        /// <summary>
        /// Asks for the name, description and tags of a report, and saves the report that asReport
        /// makes of the control under that name and description; the saved report, or null.
        /// </summary>
        protected Report SaveAsReport(System.Func<string, string, Report> asReport, System.Collections.Generic.List<string> tags)
        {
            NameDescriptionDialog dlg = new NameDescriptionDialog(IFCGetTitle(), description);
            dlg.Title = "Save Report";
            dlg.SetTags(tags);
            dlg.Owner = MainWindow.main;
            dlg.ShowDialog();
            if (NameDescriptionDialog.cancelled)
                return null;
            Report rpt = asReport(NameDescriptionDialog.fileName, NameDescriptionDialog.description);
            rpt.tags = global::BCommon.BTools.ProcessTags(dlg.txtTags.Text);
            description = rpt.description;
            string warnings = "";
            if (!Report.Add(rpt, ref warnings))
            {
                MessageDialog.Show("Error Saving Report", warnings);
                return null;
            }
            IFCSetTitle(rpt.name);
            MainWindow.RefreshReports();
            return rpt;
        }

        /// <summary>
        /// Asks for a table name and has the server write the model into that table, as the data
        /// model viewer's export to table does.
        /// </summary>
        protected void ExportModelToTable(DJServer.BCommon.DataTableModel model)
        {
            if (model == null)
                return;
            SimpleDialog sd = new SimpleDialog("");
            sd.Title = "Enter Table Name";
            sd.Owner = MainWindow.main;
            sd.SetTranslateSpaces();
            sd.ShowDialog();
            string table = SimpleDialog.fileName.Trim();
            if (SimpleDialog.cancelled || table == "")
                return;
            IsEnabled = false;
            new ARaw(new MongoDB.Bson.BsonDocument { { "method", "ExportDataTableModelIntoTable" }, { "project", UISystem.activeproject }, { "table", table }, { "model", model.Serialize() } }).ExecuteOnThread(call =>
            {
                IsEnabled = true;
                if (call.Succeeded())
                    MainWindow.RefreshTreeAndSets();
            });
        }

        #region IFormControl

        public virtual void PaletteUpdating()
        {
            UISystem.Style(this);
        }

        public virtual void IFCSetOwner(Window w)
        {
            ownerWindow = w;
        }

        public virtual void IFCSetOwner(TabItemTool t)
        {
            ownerTab = t;
        }

        public virtual void IFCWindowClosing()
        {
        }

        public virtual void IFCMouseMove(object sender, MouseEventArgs e)
        {
        }

        public virtual void IFCRedrawControl()
        {
        }

        public virtual void IFCSetTitle(string t)
        {
            title = t;
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public virtual string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return title;
        }

        public virtual string IFCGetDescription()
        {
            return description;
        }

        public virtual void IFCSetDescription(string d)
        {
            description = d;
        }

        public virtual string IFCGetDatasetAsText()
        {
            return "";
        }

        public virtual bool AnswersWhatsThis()
        {
            return false;
        }

        public virtual string WhatsThis()
        {
            return "";
        }

        public virtual int GetMinWidth()
        {
            return minWidth;
        }

        public virtual int GetMinHeight()
        {
            return minHeight;
        }

        public virtual PropPanelBase GetPropertyPanel()
        {
            return null;
        }

        #endregion
    }
}
