/*
 * Lets the user pick a package from a server-side list and choose which of its tables, templates,
 * reports and standard reports to include. The choice is written into a job document. LoadPackages
 * fills the grid from a ListPackages request. Half a second later, on the UI thread, it selects
 * the package named in the source document. The selection handler then fills the four checkbox
 * lists and restores the selections saved in the source. The build button clears cancelled and
 * closes the window, and ApplyTo writes into a document only after that. In view-only mode the
 * selection controls are hidden.
 */
using BCommon;
using MelvaVex.Proxy;
using MelvaVex.CustomControls;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;

namespace MelvaVex
{
    public partial class InjectPackageWizard : Window
    {
        BsonArray packages = new BsonArray();
        /// <summary>
        /// Set while the grid is being reloaded, so that selection changes during the rebuild do
        /// not refill the checkbox lists.
        /// </summary>
        bool loading = false;
        /// <summary>
        /// Starts true, so closing the window any way other than the build button makes ApplyTo
        /// return false.
        /// </summary>
        internal bool cancelled = true;
        /// <summary>
        /// Bound to the grid as its ItemsSource; it is cleared and refilled in place, then the grid
        /// is rebound.
        /// </summary>
        List<PEntry> packagesSource = new List<PEntry>();
        /// <summary>
        /// The job document being edited; its "name" picks the package to preselect, and its arrays
        /// give the items to check.
        /// </summary>
        BsonDocument source;
        bool viewOnly;

        public InjectPackageWizard(BsonDocument _source, bool _viewOnly=false)
        {
            viewOnly = _viewOnly;
            source = _source;
            InitializeComponent();
            UISystem.Style(this);
            btnDelete.Visibility = Visibility.Hidden;
            if (viewOnly)
                SetViewingMode();
            // The grid is bound before Contruct runs, so the Rebind at the end of LoadPackages
            // sees this list.
            dtgScriptRad.ItemsSource = packagesSource;
            Contruct();
        }

        protected void Contruct()
        {
            Login.Scale(this, gmain);
            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);
            LoadPackages();
        }

        void LoadPackages()
        {
            try
            {
                loading = true;
                packagesSource.Clear();
                // ListPackages carries no project, unlike DeletePackage below.
                ARaw arequest = new ARaw(new BsonDocument()
                {
                    { "method", "ListPackages"}
                });
                arequest.Execute();
                bool found = false;
                if (arequest.Succeeded())
                {
                    try
                    {
                        packages = arequest.response["packages"].AsBsonArray;
                        foreach (BsonDocument packageDoc in packages)
                        {
                            // Entries without a string "name" are skipped, so Name and ToString on
                            // every listed PEntry can read it.
                            if (packageDoc.Contains("name") && packageDoc["name"].IsString)
                            {
                                PEntry E = new PEntry();
                                E.doc = packageDoc;
                                packagesSource.Add(E);
                            }
                        }
                        found = true;
                    }
                    catch
                    {
                        packages = new BsonArray();
                        packagesSource.Clear();
                    }
                }

                // found is true only when the response succeeded and parsed. Otherwise the window
                // closes and errors are reported, and the finally block still runs afterwards.
                if (!found)
                {
                    this.Close();
                    arequest.TryReportErrors();
                }
            }
            finally
            {
                loading = false;
                dtgScriptRad.Rebind();
                // The 500 ms wait runs off the UI thread; the selection itself is marshalled back
                // through the Dispatcher, because grid items can only be touched there.
                Task.Factory.StartNew(new Action(() =>
                {
                    Thread.Sleep(500);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            string String ="";
                            String = source.GetString("name");
                            if (String != null)
                                foreach (PEntry E in packagesSource)
                                {
                                    if (E.Name == String)
                                    {
                                        dtgScriptRad.SelectedItem = E;
                                        // The handler is called directly with null arguments.
                                        // loading is already false here, so it fills the checkbox
                                        // lists for the matched package.
                                        dtgScript_SelectionChanged(null, null);
                                        break;
                                    }
                                }
                        }
                        catch
                        {
                        }
                    }));
                }));
            }
        }

        protected void DisplaySelected(PEntry pEntry)
        {
            try
            {
                // A null entry leaves the lists showing their previous contents; only an exception
                // clears all four.
                if (pEntry != null)
                {
                    Populate(cblTables, pEntry, "tables");
                    Populate(cblTemplates, pEntry, "templates");
                    Populate(cblReports, pEntry, "reports");
                    Populate(cblStdReports, pEntry, "stdreports");
                }
            }
            catch
            {
                cblTables.PopulateWithValues(null);
                cblTemplates.PopulateWithValues(null);
                cblReports.PopulateWithValues(null);
                cblStdReports.PopulateWithValues(null);
            }
        }

        void Populate(CheckBoxList combo, PEntry pEntry, string key)
        {
            // The list is cleared first. If the key is missing or an element is not a string, the
            // cast throws, the exception is swallowed, and the list stays empty.
            combo.PopulateWithValues(null);
            try
            {
                BsonArray a = pEntry.doc[key].AsBsonArray;
                List<string> items = new List<string>();
                foreach (BsonValue i in a)
                {
                    string item = (string)i;
                    items.Add(item);
                }

                combo.PopulateWithValues(items, viewOnly);
                // Saved selections are restored only for the package the source document names.
                // Other packages start with nothing checked.
                if (source != null && source.Contains("name") && source["name"].AsString == pEntry.Name)
                    combo.SetSelectedItems(BMongoTools.BsonStringArrayToList(source, key));

            }
            catch { };
        }
        private void FormClosing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            cancelled = false;
            Close();
        }

        internal bool ApplyTo(BsonDocument doc)
        {
            try
            {
                PEntry pentry = dtgScriptRad.SelectedItem as PEntry;
                // Returns true only when doc is non-null, the build button was used and a package
                // is selected. If an exception occurs partway, doc keeps the removals already made
                // and false is returned.
                if (doc != null && !cancelled)
                {
                    
                    if (pentry != null)
                    {
                        doc.Remove("tables");
                        doc.Remove("path");
                        doc.Remove("targetProject");
                        doc.Remove("sourceName");
                        doc.Remove("sortMode");


                        // Each array is rebuilt from the checked items. A category with nothing
                        // checked is left out of doc entirely rather than stored as an empty
                        // array.
                        AddEntries(ref doc, "tables", cblTables);
                        AddEntries(ref doc, "templates", cblTemplates);
                        AddEntries(ref doc, "reports", cblReports);
                        AddEntries(ref doc, "stdreports", cblStdReports);

                        // When the box is checked the package's homePath overwrites the job's; a
                        // package without homePath throws and makes this return false.
                        if (cbUsePackageHomePath.IsChecked.Value == true)
                            doc["homePath"] = pentry.doc["homePath"];

                        // doc is always set to pull from the chosen package's name, whatever name
                        // it had before.
                        doc["name"] = pentry.doc["name"];

                        doc["pull"] = true;

                        return true;
                    }

                }
            }
            catch
            {

            }
            return false;
        }

        private void AddEntries(ref BsonDocument doc, string key, CheckBoxList combo)
        {
            // The old value is removed first, so an empty selection clears the key. For example,
            // checked items A and B give doc[key] = ["A", "B"], and no checked items leave the key
            // absent.
            doc.Remove(key);
            BsonArray items = new BsonArray();
            var values = combo.GetSelectedItems();
            if (values != null && values.Count > 0)
            {
                foreach (var i in values)
                    items.Add(i.ToString());
                doc[key] = items;
            }
        }

        private void dtgScript_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            // The buttons follow the selection even while loading; only the refill of the lists is
            // suppressed.
            var doEnable = dtgScriptRad.SelectedItem != null;
            btnBuild.IsEnabled = doEnable;
            btnDelete.IsEnabled = doEnable;
            btnSelectAll.IsEnabled = doEnable;
            btnSelectAllReports.IsEnabled = doEnable;
            btnSelectAllStdReports.IsEnabled = doEnable;
            btnSelectAllTables.IsEnabled = doEnable;
            btnSelectAllTemplates.IsEnabled = doEnable;
            

            if (loading)
                return;

            PEntry pEntry = dtgScriptRad.SelectedItem as PEntry;
            DisplaySelected(pEntry);

        }

        /// <summary>
        /// These flags record the last toggle done by each button, not what is actually checked.
        /// After manual checking, a press still follows the flag, so the first press may select all
        /// even if some are already ticked.
        /// </summary>
        bool bSelected = false;
        bool bSelectedTables = false;
        bool bSelectedTemplates = false;
        bool bSelectedReports = false;
        bool bSelectedStdReports = false;

        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (!bSelected)
            {

                cblTables.SelectAll();
                cblTemplates.SelectAll();
                cblReports.SelectAll();
                cblStdReports.SelectAll();
                bSelected = true;
                // The master toggle sets every per-list flag, so a later per-list press clears
                // that list. Per-list presses never update bSelected.
                bSelectedTables = bSelectedTemplates = bSelectedReports = bSelectedStdReports = true;

            }
            else
            {

                cblTables.ClearAll();
                cblTemplates.ClearAll();
                cblReports.ClearAll();
                cblStdReports.ClearAll();
                bSelected = false;
                bSelectedTables = bSelectedTemplates = bSelectedReports = bSelectedStdReports = false;
            }
        }

        private void btnSelectAllTables_Click(object sender, RoutedEventArgs e)
        {
            if (!bSelectedTables)
            {
                cblTables.SelectAll();

                bSelectedTables = true;
            }
            else
            {
                cblTables.ClearAll();

                bSelectedTables = false;
            }
        }

        private void btnSelectAllTemplates_Click(object sender, RoutedEventArgs e)
        {
            if (!bSelectedTemplates)
            {
                cblTemplates.SelectAll();

                bSelectedTemplates = true;
            }
            else
            {
                cblTemplates.ClearAll();

                bSelectedTemplates = false;
            }
        }

        private void btnSelectAllReports_Click(object sender, RoutedEventArgs e)
        {
            if (!bSelectedReports)
            {
                cblReports.SelectAll();

                bSelectedReports = true;
            }
            else
            {
                cblReports.ClearAll();

                bSelectedReports = false;
            }
        }

        private void btnSelectAllStdReports_Click(object sender, RoutedEventArgs e)
        {
            if (!bSelectedStdReports)
            {
                cblStdReports.SelectAll();

                bSelectedStdReports = true;
            }
            else
            {
                cblStdReports.ClearAll();

                bSelectedStdReports = false;
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            PEntry pEntry = dtgScriptRad.SelectedItem as PEntry;
            if (pEntry!=null)
            { 
            // Deletion goes ahead only when the dialog returns OK.
            if (MessageDialog.Show("","Are you sure you want to delete\r\n\tPackage '" + pEntry.Name + "'\r\n\tFrom Realm '" + pEntry.Realm + "'?", "Delete") == MessageBoxResult.OK)
            {
                    // The request is scoped to the active project and the package name; the realm
                    // shown in the prompt is not sent.
                    ARaw request = new ARaw(new BsonDocument()
                    {
                        {"method" , "DeletePackage"},
                        {"project", UISystem.activeproject },
                        { "name", pEntry.Name }
                    }
                    );
                    if (request.Execute().Succeeded())
                    {
                        // Reloading rebuilds the grid and, after the delay, reselects the source
                        // package if it still exists.
                        LoadPackages();                  
                        MessageDialog.Show("", "Package Deleted");
                    }
                    else
                        MessageDialog.Show("Delete Failed", request.ReportErrors());
                }
            }
        }


        internal void SetViewingMode()
        {
            btnSelectAllTables.Visibility = Visibility.Hidden;
            btnSelectAll.Visibility = Visibility.Hidden;
            btnSelectAllReports.Visibility = Visibility.Hidden;
            btnSelectAllTables.Visibility = Visibility.Hidden;
            btnSelectAllTemplates.Visibility = Visibility.Hidden;
            btnSelectAllStdReports.Visibility = Visibility.Hidden;
            cbUsePackageHomePath.Visibility = Visibility.Hidden;
            btnBuild.Content = "Close";
            // Collapsing both rows to zero height removes the bottom area from the layout, not
            // just from view.
            BottomGridHeight.Height = new GridLength(0);
            BottomGridMainHeight.Height = new GridLength(0);
        }

        /// <summary>
        /// Wraps one package document from the ListPackages response. Each property reads the
        /// document on every access, and the indexer throws if the key is missing.
        /// </summary>
        public class PEntry
        {
            public BsonDocument doc;
            public string Name
            {
                get
                {
                    return doc["name"].AsString;
                }
            }

            public string Realm
            {
                get
                {
                    return doc["realm"].AsString;
                }
            }

            public string Project
            {
                get
                {
                    return doc["project"].AsString;
                }
            }

            public string Date
            {
                get
                {
                    return doc["dateCreated"].AsString;
                }
            }

            public string Online
            {
                get
                {
                    // A missing or non-boolean "online" value throws rather than showing either
                    // text.
                    if (!doc["online"].AsBoolean)
                        return "No";
                    else
                        return "Yes";
                }
            }

            /// <summary>
            /// The grid and selection code can rely on this, because LoadPackages only keeps
            /// entries whose "name" is a string.
            /// </summary>
            public override string ToString()
            {
                return doc["name"].AsString;
            }

        }
    }
}
