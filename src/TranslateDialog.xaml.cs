/*
 * A dialog that asks for a new name and a target table, then asks the server to translate a
 * template or a dataset collection onto that table. Each constructor runs Setup first and then
 * sets windowtype to "template" or "collection". btnOK_Click later switches on windowtype to build
 * the matching request document. Setup sets the static cancelled flag to true, btnOK_Click clears
 * it, and Cancel or Escape set it again. The request goes out through ARaw, and after a successful
 * call the main window's templates, tree and sets are refreshed.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Collections.Generic;
using BCommon;
using MelvaVex.Proxy;
using static MelvaVex.Proxy.AGetDataSetCollections;
using MongoDB.Bson;
using System.ComponentModel;

namespace MelvaVex
{
    public partial class TranslateDialog : Window
    {
        RDatabase current;
        /// <summary>
        /// Static, so all instances share it and it holds the value last set by whichever dialog
        /// ran most recently.
        /// </summary>
        public static bool cancelled = false;

        /// <summary>
        /// Must run before any control is touched, because InitializeComponent creates the named
        /// controls that both constructors fill in.
        /// </summary>
        private void Setup()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            txtName.Focus();
            txtName.SelectionStart = 0;
            // The Closing handler gives focus back to the main window when the dialog goes away.
            this.Closing += new CancelEventHandler(FormClosing);
            cancelled = true;
            this.KeyDown += new System.Windows.Input.KeyEventHandler(SimpleDialog_KeyDown);
        }

        private void PopulateTableCombo()
        {
            current = UIStructure.database;
            BTools.FillSortedTableCombo(cboTable1, current);
            BTools.FillSortedTableCombo(cboTable2, current);
        }

        /// <summary>
        /// Escape goes through the same path as the Cancel button, so it sets cancelled before
        /// closing.
        /// </summary>
        private void SimpleDialog_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                btnCancel_Click(null, null);
            }
        }

        string oldName = "";
        string windowtype = "";

        /// <summary>
        /// Collection mode: the From list holds only the tables that the named collection's
        /// datasets resolve to, while the To list offers every table in the database.
        /// </summary>
        public TranslateDialog(string name)
        {
            Setup();
            current = UIStructure.database;
            oldName = name;
            this.Title = "Translate DataSet Collection";
            List<DatasetCollection> datasetCollections = GetDataSetCollection();
            cboTable1.ItemsSource = null;
            List<string> links = new List<string>();
            // Every collection whose name matches adds its entries, and the Contains check keeps
            // each resolved table once, in first-seen order; for example, datasets on Orders,
            // Orders and Customers give [Orders, Customers].
            foreach (var collection in datasetCollections)
            {
                if (collection.name == name)
                {
                    foreach (var dataset in collection.entries)
                    {
                        var targetSet = new TargetSet(dataset.dataSet);
                        string k = targetSet.GetResoveTable().ToString();
                        if (!links.Contains(k))
                            links.Add(k);
                    }
                }
            }
            cboTable1.ItemsSource = links;
            // Preselects the first source table, so a collection built on a single table needs no
            // choice.
            cboTable1.SelectedIndex = 0;
            BTools.FillSortedTableCombo(cboTable2, current);
            windowtype = "collection";
            txtSource.Content = name;
            lblName.Content = "New Collection Name:";
            lblTableName1.Content = "From Table:";
            lblTableName2.Content = "To Table:";
        }

        /// <summary>
        /// A failed call or any exception gives an empty list, which leaves the From list empty
        /// instead of stopping the dialog.
        /// </summary>
        private List<DatasetCollection> GetDataSetCollection()
        {
            try
            {
                AGetDataSetCollections retrieveCollections = new AGetDataSetCollections(UISystem.activeproject);
                if (retrieveCollections.Execute().Succeeded())
                    return retrieveCollections.GetDataSetCollections();
            }
            catch
            {
            }
            return new List<DatasetCollection>();
        }

        //Template Maps
        public TranslateDialog(string name, string table)
        {
            Setup();
            current = UIStructure.database;
            oldName = name;
            windowtype = "template";
            this.Title = "Translate Template";
            BTools.FillSortedTableCombo(cboTable2, current);
            lblOriginalTable.Content = table;
            lblOriginalTable.Visibility = Visibility.Visible;
            cboTable1.Visibility = Visibility.Collapsed;
            txtSource.Content = name;
            lblName.Content = "New Template Name:";
            lblTableName1.Content = "From Table:";
            lblTableName2.Content = "To Table:";
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
            if (MainWindow.main != null)
                MainWindow.main.Focus();
        }



        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            cancelled = false;
            var name = "";
            // An empty name shows a message and returns with the dialog still open.
            if (txtName.Text != "")
            {
                name = txtName.Text.Trim();
            }
            else
            {
                MessageDialog.Show("Name required");
                return;
            }
            try
            {
                var fromTable = "";
                var toTable = "";
                var template = new BsonDocument();

                // Each branch needs a non-empty selection in its combos; if validation fails it
                // shows a message and returns with the dialog open. Both requests send overwrite
                // as true.
                switch (windowtype)
                {
                    case "template":
                        if (cboTable2.SelectedItem != null && cboTable2.SelectedItem.ToString() != "")
                        {
                            toTable = cboTable2.SelectedValue.ToString();
                        }
                        else
                        {
                            MessageDialog.Show("Table required");
                            return;
                        }
                        template = new BsonDocument
                        {
                            { "method", "TranslateTemplate" },
                            {"project", UISystem.activeproject },
                            { "table", toTable},
                            { "source", oldName},
                            { "overwrite", true},
                            { "name", name}
                        };
                        break;

                    case "collection":
                        if (cboTable1.SelectedItem != null && cboTable1.SelectedItem.ToString() != ""
                            && cboTable2.SelectedItem != null && cboTable2.SelectedItem.ToString() != "")
                        {
                            fromTable = cboTable1.SelectedValue.ToString();
                            toTable = cboTable2.SelectedValue.ToString();
                        }
                        else
                        {
                            MessageDialog.Show("Values required for 'From Table' and 'To Table'");
                            return;
                        }
                        template = new BsonDocument
                        {
                            { "method", "TranslateDataSetCollection" },
                            {"project", UISystem.activeproject },
                            { "fromTable", fromTable},
                             { "toTable", toTable},
                            { "source", oldName},
                            {"overwrite", true},
                            { "name", name}
                        };
                        break;

                }

                // Succeeded reports whether the call went through, and a response whose translated
                // field is false is treated as a translation the server did not make; in both
                // failure cases the text from ReportErrors is shown.
                ARaw call = new ARaw(template);
                call.Execute();
                // The refreshes run after any successful call, even when translated is false, and
                // the dialog then closes.
                if (call.Succeeded())
                {
                    MainWindow.RefreshTemplates();
                    MainWindow.RefreshTreeAndSets();
                    var response = call.response;
                    if (response is not null && response.Contains("translated") && response["translated"] == false)
                    {
                        MessageDialog.Show("", call.ReportErrors());
                    }
                }
                else
                    MessageDialog.Show("", call.ReportErrors());
            }
            catch
            {
                // Any exception while building or sending the request shows a generic message and
                // returns before Close, so the user can change the input and try again.
                MessageDialog.Show("", "configuration error");
                return;
            }
            this.Close();
        }

        /// <summary>
        /// Enter in the name box submits the form; marking the event handled stops it from going
        /// any further.
        /// </summary>
        private void txtName_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                btnOK_Click(sender, e);
            }
        }

        string smalltext;

        private void TxtName_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (smalltext != "")
            {
                txtName.Text = smalltext;
                smalltext = "";
            }
        }

        internal void SetTranslateSpaces()
        {
            BTools.TranslateSpaceOn(txtName);
        }
    }
}
