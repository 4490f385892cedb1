/*
 * A WPF window that builds a named template, a list of "collection.field" strings, from an Excel
 * workbook and hands it to API.AddTemplate for the active project. In normal mode the save reads
 * the first column of the chosen worksheet from the header row down; in audit mode it reads a
 * sheet named "Database" whose rows pair a collection with a field. CheckTableValidity looks at
 * the header row's first cell and, when that cell is already qualified, selects and locks the
 * table combo to match. The entry-based constructor defers filling the form from a saved script
 * entry until the window is first activated.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;
using MelvaVex.Proxy;
using System.Linq;
using System.ComponentModel;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for CreateTemplateExcel.xaml
    /// </summary>
    public partial class CreateTemplateExcel : Window
    {
        public BsonDocument statement = null;
        private RDatabase current = null;
        /// <summary>
        /// Set only by the entry-based constructor and read once, in ImportTemplate_Activated.
        /// </summary>
        private ScriptRunnerControl.ScriptEntry loadedEntry;
        public bool success = false;
        private string lastSubdirectory = "";
        private string filename = "";
        private string worksheet = "";
        private string name = "";

        /// <summary>
        /// Unlike the entry-based constructor, this one fills cboTable from UIStructure.database.
        /// </summary>
        public CreateTemplateExcel()
        {
            InitializeComponent();

            UISystem.Style(this);

            Login.Scale(this, gmain);
            PopulateTableCombo();

            btnSave.IsEnabled = true;
            this.Closing += new CancelEventHandler(FormClosing);
        }

        public CreateTemplateExcel(ScriptRunnerControl.ScriptEntry entry)
        {
            InitializeComponent();

            UISystem.Style(this);

            Login.Scale(this, gmain);

            btnSave.IsEnabled = true;
            this.Closing += new CancelEventHandler(FormClosing);
            loadedEntry = entry;
            BTools.BusyThenWaitForRendered();
            // Loading waits for the first Activated event, so the workbook is opened only after
            // the window is shown.
            this.Activated += ImportTemplate_Activated;
            BTools.BusyThenWaitForRendered();
        }

        private void PopulateTableCombo()
        {
            current = UIStructure.database;

            BTools.FillSortedTableCombo(cboTable, current, false);
        }

        private void ImportTemplate_Activated(object sender, EventArgs e)
        {
            // The handler unsubscribes before doing any work, so activating the window again later
            // does not reload the entry over the user's edits.
            this.Activated -= ImportTemplate_Activated;
            // Any exception stops the loading at that point and leaves the remaining fields as
            // they were; the finally block runs WaitForRenderedThenDone either way.
            try
            {
                BsonDocument bson = loadedEntry.bson;
                txWorkbook.Text = BMongoTools.GetString(bson, "filename");
                AcquireWorksheets(txWorkbook.Text);
                cbWorkSheet.SelectedItem = BMongoTools.GetString(bson, "worksheet");
                // A missing headerRow key gives 1.
                txtheaderRow.Text = BMongoTools.GetIntegerOrDefault(bson, "headerRow", 1).ToString();
                txtTemplateName.Text = BMongoTools.GetString(bson, "templateName");
            }
            catch { }

            finally { BTools.WaitForRenderedThenDone(); }
        }

        void FormClosing(object sender, CancelEventArgs e)
        {
            // Focus goes back to the main window whenever this window closes.
            MainWindow.main.Focus();
            BTools.WaitForRenderedThenDone();
        }

        private void lblBrowse_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "Excel Files|*.xls;*.xlsx;*.xlsm";
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                txWorkbook.Text = dialog.FileName;
                Title = "Import Excel Templates - Retrieving Worksheets";
                AcquireWorksheets(dialog.FileName);
            }
        }

        /// <summary>
        /// Takes a response whose "entries" array holds the sheet names and re-enables gmain. A
        /// null raw leaves the worksheet list untouched.
        /// </summary>
        public void GotWorksheets(ARaw raw)
        {
            gmain.IsEnabled = true;
            Title = "Import Excel Templates";
            BTools.WaitForRenderedThenDone();
            if (raw != null)
            {
                if (raw.Succeeded())
                {
                    List<string> names = BMongoTools.BsonStringArrayToList(raw.response, "entries");
                    cbWorkSheet.ItemsSource = names;
                    if (names.Count > 0)
                    {
                        cbWorkSheet.SelectedIndex = 0;
                        CheckTableValidity();
                    }
                }
                else // Failure. Empty worksheet list.
                {
                    cbWorkSheet.ItemsSource = null;
                    // The dialog appears only when ReportErrors returns text that is neither null
                    // nor empty.
                    string msg = raw.ReportErrors("");
                    if (msg != null && msg != "")
                        MessageDialog.Show("Worksheets not available", msg);
                }
            }
            
        }

        /// <summary>
        /// Reads the sheet names synchronously through BTools.GetAllWorkSheetNames. A null result
        /// clears the list; an empty list leaves nothing selected and skips the table check.
        /// </summary>
        public void AcquireWorksheets(string path)
        {
            Title = "Import Excel Templates";
            if (path != null)
            {
                List<string> names = BTools.GetAllWorkSheetNames(path);
                if (names != null)
                {
                    cbWorkSheet.ItemsSource = names;
                    if (names.Count > 0)
                    {
                        cbWorkSheet.SelectedIndex = 0;
                        CheckTableValidity();
                    }
                }
                else // Worksheet List is failure value
                    cbWorkSheet.ItemsSource = null;
            }
        }
        /// <summary>
        /// Any failure, such as no table selected, a non-numeric header row or a missing file or
        /// sheet, ends in the catch block with "Configuration Error" and leaves the window open.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                filename = txWorkbook.Text.Trim();
                // With "<" only rows above the header are skipped, so the header row itself is
                // read. Example: header 3 skips rows 1 and 2 and keeps row 3 onward; header 0 or 1
                // keeps every used row.
                int header = 0;
                // Because overwrite is always true, the "Template saved" dialog appears on every
                // successful save.
                bool overwrite = true;

                List<string> names = new List<string>();
                string collection = cboTable.SelectedValue.ToString();
                name = txtTemplateName.Text.Trim();
                // The cast throws when IsChecked is null, and the catch block handles it.
                bool onlyExisting = (bool)cbOnlyExisting.IsChecked;

                // The normal branch runs only when the box is explicitly unchecked; a null
                // (indeterminate) state takes the audit branch.
                if(chkAudit.IsChecked == false)
                {
                    worksheet = cbWorkSheet.Text.Trim();
                    string strheader = txtheaderRow.Text.Trim();
                    if (strheader == "")
                        strheader = "0";
                    header = int.Parse(strheader);

                    using (global::ClosedXML.Excel.XLWorkbook wb = new global::ClosedXML.Excel.XLWorkbook(filename))
                    {
                        foreach (global::ClosedXML.Excel.IXLRangeRow row in wb.Worksheet(worksheet).RangeUsed().RowsUsed())
                        {
                            if (row.RowNumber() < header)
                                continue;
                            // This local hides the field name, so the template name read above
                            // stays intact.
                            string name = null;
                            // Example: with collection "Orders", a cell "Price" becomes
                            // "Orders.Price", while "Customers.Id" stays as written.
                            if (row.Cell(1).GetString().Contains('.'))
                                name = row.Cell(1).GetString();
                            else
                                name = collection + "." + row.Cell(1).GetString();

                            if (!onlyExisting)
                                names.Add(name);
                            else
                            {
                                // In this mode a name is kept only when the structure resolves it
                                // to a field.
                                var field = UIStructure.GetFieldFromEntity(name);
                                if (field != null)
                                    names.Add(name);
                            }
                        }
                        // Returning here skips both AddTemplate and Close, so the user can correct
                        // the input and save again.
                        if(names.Count == 0)
                        {
                            if(onlyExisting) 
                                MessageDialog.Show("", "No existing fields found");
                            else
                                MessageDialog.Show("", "No fields found");
                            return;
                        }
                    }
                }
                else names = GetFieldsForTable(filename, collection, onlyExisting); 

                // The callback reports the outcome. this.Close runs after the call no matter what
                // result the callback receives.
                API.AddTemplate(UISystem.activeproject, name, names, overwrite, (result) =>
                {
                    ABase abase = result;
                    if (abase.Succeeded())
                    {
                        if(overwrite)
                            MessageDialog.Show("", "Template saved");
                        MainWindow.RefreshTemplates();
                        return;
                    }
                    MessageDialog.Show("", abase.ReportErrors(""));
                });
                this.Close();
            }
            catch
            {
                MessageDialog.Show("", "Configuration Error");
                return;
            }
        }
        /// <summary>
        /// Skip(1) drops the first used row of the "Database" sheet as its header. Column 1 is
        /// matched against tableName ignoring case, column 2 is the field, and the output keeps
        /// tableName's casing. Example: the row "orders", "Total" with tableName "Orders" gives
        /// "Orders.Total".
        /// </summary>
        private static List<string> GetFieldsForTable(string filePath, string tableName, bool onlyExisting)
        {
            var listProperties = new List<string>();

            using (var workbook = new global::ClosedXML.Excel.XLWorkbook(filePath))
            {
                // If the workbook has no "Database" sheet, this throws, and btnSave_Click reports
                // it as a configuration error.
                var worksheet = workbook.Worksheet("Database");
                var rows = worksheet.RangeUsed().RowsUsed().Skip(1); // skip header

                foreach (var row in rows)
                {
                    string collection = row.Cell(1).GetString().Trim();
                    string name = row.Cell(2).GetString().Trim();

                    if (string.Equals(collection, tableName, StringComparison.OrdinalIgnoreCase))
                    {
                        string entity = tableName + "." + name;
                        if (!onlyExisting || UIStructure.GetFieldFromEntity(entity) != null)
                            listProperties.Add(tableName + "." + name);
                    }
                }
            }

            return listProperties;
        }
        private void cbWorkSheet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Finds the used row whose number equals the header row. If its first cell contains a dot,
        /// the part before the first dot selects the table and locks the combo. Otherwise the combo
        /// is unlocked. Errors are swallowed, and the combo keeps its previous state.
        /// </summary>
        private void CheckTableValidity()
        {
            try
            {
                string strheader = txtheaderRow.Text.Trim();
                if (strheader == "")
                    strheader = "0";
                int header = int.Parse(strheader);

                // With no worksheet text, nothing is opened and the combo is left as it is.
                if (cbWorkSheet.Text != "")
                    using (global::ClosedXML.Excel.XLWorkbook wb = new global::ClosedXML.Excel.XLWorkbook(txWorkbook.Text.Trim()))
                    {
                        foreach (global::ClosedXML.Excel.IXLRangeRow row in wb.Worksheet(cbWorkSheet.Text.Trim()).RangeUsed().RowsUsed())
                        {
                            if (row.RowNumber() == header)
                            {
                                if (row.Cell(1).GetString().Contains("."))
                                {
                                    // Example: "Orders.Id" gives "Orders".
                                    string table = row.Cell(1).GetString().Split(".").First();
                                    cboTable.SelectedValue = table;
                                    cboTable.IsEditable = false;
                                    cboTable.IsEnabled = false;
                                    return;
                                }
                                else
                                {
                                    cboTable.IsEditable = true;
                                    cboTable.IsEnabled = true;
                                    break;
                                }

                            }
                        }
                        // Reached after the break, or when no used row matches the header number.
                        // Rows start at 1, so a blank or zero header always ends here.
                        cboTable.IsEditable = true;
                        cboTable.IsEnabled = true;
                    }
            }
            catch { }
        }
        private void lblRefresh_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CheckTableValidity();
        }
        private void cbWorkSheet_DropDownClosed(object sender, EventArgs e)
        {
            CheckTableValidity();
        }

        /// <summary>
        /// Audit mode reads the fixed "Database" sheet, so the worksheet, header and refresh
        /// controls are disabled while it is checked.
        /// </summary>
        private void SetAuditControls()
        {
            if (chkAudit.IsChecked == true)
            {
                txtheaderRow.IsEnabled = false;
                cbWorkSheet.IsEnabled = false;
                lblRefresh.IsEnabled = false;

            }
            else
            {
                txtheaderRow.IsEnabled = true;
                cbWorkSheet.IsEnabled = true;
                lblRefresh.IsEnabled = true;
            }
        }
        private void chkAudit_Checked(object sender, RoutedEventArgs e)
        {
            SetAuditControls();
        }

        private void chkAudit_Unchecked(object sender, RoutedEventArgs e)
        {
            SetAuditControls();
        }
    }
}
