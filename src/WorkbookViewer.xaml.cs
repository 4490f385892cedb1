using BCommon;
using ClosedXML.Excel;
using MelvaVex.CustomControls;
using MongoDB.Bson;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// A workbook: a report book of dynamic report results, kept in a file with their models so
    /// that it can be read without a server. Dynamic reports dropped on the list add their current
    /// result (online only); each result shows in the grid when picked. The book is saved to its
    /// file and exported to Excel, one sheet for each report type.
    /// </summary>
    public partial class WorkbookViewer : HostedFormControl
    {
        /// <summary>
        /// One line of the list: a result of one report type.
        /// </summary>
        private class ModelItem
        {
            public ReportBookEntry entry;
            public int index;

            public override string ToString()
            {
                return entry.reportTypeName + ": " + entry.modelNames[index];
            }
        }

        private ReportBook reportBook = new ReportBook();
        private string fileName = null;
        private bool offline = false;
        private bool changed = false;

        public WorkbookViewer() : base("Workbook", 600, 400)
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        /// <summary>
        /// Without a server no report can be added; the book is only read, saved and exported.
        /// </summary>
        public void SetOffline()
        {
            offline = true;
            lstModels.AllowDrop = false;
            lstModels.ToolTip = null;
        }

        public void LoadFile(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return;
            try
            {
                BsonDocument doc = BMongoTools.Serialize(File.ReadAllText(file));
                ReportBook book = new ReportBook();
                book.Deserialize(doc);
                reportBook = book;
                fileName = file;
                changed = false;
                ShowBook();
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Workbook", "Cannot read " + file + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs before the viewer is taken away: unsaved changes may be saved first.
        /// </summary>
        public void Closing()
        {
            if (changed && MessageDialog.Show("Workbook", "Save the changes to " + reportBook.reportBookName + "?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                Save();
            changed = false;
        }

        private void ShowBook()
        {
            lblName.Content = reportBook.reportBookName;
            lstModels.Items.Clear();
            foreach (ReportBookEntry entry in reportBook.entries)
            {
                for (int i = 0; i < entry.modelNames.Count && i < entry.dtms.Count; i++)
                    lstModels.Items.Add(new ModelItem { entry = entry, index = i });
            }
            resultControl.ClearAll();
        }

        private void lstModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ModelItem item = lstModels.SelectedItem as ModelItem;
            if (item == null)
                return;
            item.entry.CurrentSelectedIndex = item.index;
            resultControl.SetModel(item.entry.dtms[item.index]);
        }

        private void lstModels_Drop(object sender, DragEventArgs e)
        {
            if (offline)
                return;
            e.Handled = true;
            ReportBookEntry rbe = null;
            string err = reportBook.DropReport(ref rbe);
            if (err != "")
            {
                MessageDialog.Show("Workbook", err);
                return;
            }
            if (rbe != null)
            {
                changed = true;
                ShowBook();
            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (BTools.LoadFile(out string file, "Workbook Files (*.json)|*.json", "*.json"))
                LoadFile(file);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Save()
        {
            if (fileName == null && !BTools.SaveFileWithSuggestion(out fileName, "Workbook Files (*.json)|*.json", "*.json", reportBook.reportBookName))
                return;
            BsonDocument doc = reportBook.SerializeForFile();
            if (doc == null)
            {
                MessageDialog.Show("Workbook", "The workbook cannot be saved");
                return;
            }
            File.WriteAllText(fileName, doc.ToJson());
            changed = false;
        }

        /// <summary>
        /// Each report type goes to a sheet of its own, with the result picked last for that type.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (reportBook.entries.Count == 0)
                return;
            if (!BTools.SaveFileWithSuggestion(out string file, "Excel Files (*.xlsx)|*.xlsx", "*.xlsx", reportBook.reportBookName))
                return;
            try
            {
                using (XLWorkbook wb = new XLWorkbook())
                {
                    int n = 1;
                    foreach (ReportBookEntry entry in reportBook.entries)
                    {
                        entry.ExporToExcel(wb.Worksheets.Add("Sheet" + n++), reportBook.xlRowOffset);
                    }
                    wb.SaveAs(file);
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show("Workbook", "Export failed: " + ex.Message);
            }
        }

        #region IFormControl

        public override void IFCWindowClosing()
        {
            Closing();
        }

        #endregion
    }
}
