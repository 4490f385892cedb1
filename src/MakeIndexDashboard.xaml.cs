/*
 * Lets the user build a list of fields for an index dashboard, then either generate the dashboard
 * or copy its definition as text. Fields dropped onto the grid become GridEntry rows in the
 * entries list, which is the grid's item source. A right-click stores the row index in
 * selected_index and opens a context menu whose handlers edit or delete that row. Create passes
 * the list and the two check box options to CreateIndexDashboard and opens the resulting report in
 * a window or tab. Copy Script serializes the same data to pretty-printed text on the clipboard.
 */
using GallaRio.BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows;
using Telerik.Windows.Controls;
using BCommon;
using MelvaVex;
using Telerik.Windows.Controls.GridView;
using MenuHelper = MelvaVex.BCommon.MenuHelper;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for MakeIndexDashboard.xaml
    /// </summary>
    public partial class MakeIndexDashboard : Window
    {
        #region Class Defs

        /// <summary>
        /// One dashboard row. The two flags are kept as the strings Yes or No so the grid and menus
        /// can show and set them directly; they become booleans only on save.
        /// </summary>
        public class GridEntry
        {
            public String Field{get{return this.field;}set{this.field = value;}}
            public String ResolveTo{get{return resolveTo;}set{resolveTo = value;}}
            public String ShowEmpty{get{return empty;}set{empty = value;}}
            public String Sorted{get{return sorted;}set{sorted = value;}}

            string field = "";
            string empty = "Yes";
            string sorted = "Yes";
            string resolveTo = "";

            public GridEntry()
            {

            }

            /// <summary>
            /// field must be present or the indexer throws. A missing empty or sorted flag defaults
            /// to true and so shows as Yes.
            /// </summary>
            public GridEntry(BsonDocument e)
            {
                field = e["field"].AsString;
                empty = BMongoTools.GetBooleanOrDefault(e, "empty", true) ? "Yes" : "No";
                sorted = BMongoTools.GetBooleanOrDefault(e, "sorted", true) ? "Yes" : "No";
                resolveTo = BMongoTools.GetString(e, "resolveTo");
            }

            public BsonDocument Serialize()
            {
                BsonDocument b = new BsonDocument();
                b["field"] = field;
                // Each flag is written as true or false, so a "No" saved here reads back as "No".
                b["empty"] = this.empty == "Yes";
                // Any value other than exactly Yes is saved as false.
                b["sorted"] = this.sorted == "Yes";
                // An empty resolveTo writes no key, so clearing the count-at table removes it from
                // the saved row.
                if (this.resolveTo != "")
                {
                    b["resolveTo"] = resolveTo;
                }
                return b;
            }
        }
        #endregion

        /// <summary>
        /// Built once, on the first right-click on a row. The table list in its Count At submenu is
        /// taken at that moment, so tables added later do not appear while this window stays open.
        /// </summary>
        private System.Windows.Controls.ContextMenu cm;
        private System.Windows.Media.SolidColorBrush whiteBrush = new System.Windows.Media.SolidColorBrush();
        private System.Windows.Media.SolidColorBrush lightGrayBrush = new System.Windows.Media.SolidColorBrush();

        List<GridEntry> entries = new List<GridEntry>();
        /// <summary>
        /// Index into entries of the row last right-clicked, or -1 when the click was not on a row.
        /// Every menu handler checks it before touching entries.
        /// </summary>
        int selected_index = -1;

        public MakeIndexDashboard()
        {
            InitializeComponent();

            UISystem.Style(this);

            this.whiteBrush.Color = Colors.White;
            this.lightGrayBrush.Color = Colors.LightGray;

            Login.Scale(this, this.gmain);

            this.Closing += new CancelEventHandler(FormClosing);
            // The grid is bound to the list itself, which raises no change notifications, so each
            // handler that changes entries calls Rebind to refresh the grid.
            this.telerik.ItemsSource = entries;
            this.Width = 800;
        }

        /// <summary>
        /// Only returns focus to the main window; the close is never cancelled.
        /// </summary>
        void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            MainWindow.main.Focus();
        }


        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            MaterialDesignThemes.Wpf.PackIcon icon = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (icon != null)
            {
                icon.Background = this.lightGrayBrush;
            }

        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {

            MaterialDesignThemes.Wpf.PackIcon icon = sender as MaterialDesignThemes.Wpf.PackIcon;
            if (icon != null)
            {
                icon.Background = this.whiteBrush;
            }
        }

        /// <summary>
        /// Only a dragged field whose FieldObject is non-null adds a row, using its extended name
        /// with the defaults Yes, Yes and an empty resolveTo. There is no duplicate check, so
        /// dropping the same field twice gives two rows.
        /// </summary>
        private void telerik_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (GlobalDrag.IsField())
            {
                GlobalDrag.DraggedField df = GlobalDrag.AsField();
                if (df != null)
                {
                    RField field = df.FieldObject;
                    if (field != null)
                    {
                        GridEntry e1 = new GridEntry();
                        e1.Field = field.GetExtendedName();
                        entries.Add(e1);
                        this.telerik.Rebind();
                    }
                }
            }
        }
        /// <summary>
        /// The window is disabled while the dashboard is built and re-enabled in finally, so it
        /// comes back even when building throws. Exceptions are swallowed, and a null report opens
        /// nothing.
        /// </summary>
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            BTools.WaitForRendered5();
            try
            {
                // IsChecked.Value throws if a check box is in the indeterminate state; the catch
                // below absorbs that.
                Report r = GallaRio.BCommon.HelperFunctions.CreateIndexDashboard(entries, this.bCyclePalette.IsChecked.Value, this.bCompact.IsChecked.Value);

                if (r != null)
                {
                    MainWindow.OpenWindowOrTab("Index Dashboard", new DashBoardExControl(r), false, null, false);
                    BTools.WaitForRendered5();
         
                }
            }
            catch
            {
            }
            finally
            {
                this.IsEnabled = true;
            }
        }

     

        private void telerik_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reset first so that a click which does not land on a row leaves -1 and shows no
            // menu.
            this.selected_index = -1;
            BTools.SetSelectionToMouse(this.telerik, sender, e);
            var d = this.telerik.SelectedItem;
            this.selected_index = this.telerik.Items.IndexOf(d);

            if (this.selected_index != -1)
            {
                if (this.cm == null)
                {
                    this.cm = new ContextMenu();

                    System.Windows.Controls.MenuItem m = MenuHelper.CreateMenu("Count At");
                    // add the tables to it.
                    try
                    {
                        // The first item has an empty header, so choosing it sets ResolveTo to an
                        // empty string, which Serialize then leaves out. If listing tables fails,
                        // for example with no database loaded, the submenu keeps only the items
                        // added so far.
                        m.Items.Add(MenuHelper.CreateMenu("", new RoutedEventHandler(miResolveChange_Click), ""));
                        foreach (RTable t in UIStructure.database.GetSortedTables(false))
                        {
                            m.Items.Add(MenuHelper.CreateMenu(t.name, new RoutedEventHandler(miResolveChange_Click), t.name));
                        }
                    }
                    catch
                    {
                    }
      
                    cm.Items.Add(m);

                    m = MenuHelper.CreateMenu("Show Nulls");
                    // The item's header text, Yes or No, is copied straight into the row, so it
                    // must match the Yes that Serialize tests for.
                    m.Items.Add(MenuHelper.CreateMenu("Yes", new RoutedEventHandler(ChangeShowNulls)));
                    m.Items.Add(MenuHelper.CreateMenu("No", new RoutedEventHandler(ChangeShowNulls)));

                    cm.Items.Add(m);

                    m = MenuHelper.CreateMenu("Sort");
                    m.Items.Add(MenuHelper.CreateMenu("Yes", new RoutedEventHandler(ChangeSort)));
                    m.Items.Add(MenuHelper.CreateMenu("No", new RoutedEventHandler(ChangeSort)));

                    cm.Items.Add(m);


                    cm.Items.Add(MenuHelper.CreateMenu("Delete Entry", new RoutedEventHandler(DeleteEntry)));
                    Login.Scale(cm);
                }

                cm.PlacementTarget = sender as UIElement;
                cm.IsOpen = true;
            }
        }

        /// <summary>
        /// Uses the clicked item's header as the value: either a table name, or empty for the first
        /// item.
        /// </summary>
        private void miResolveChange_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem m = sender as System.Windows.Controls.MenuItem;
            try
            {
                if (this.selected_index != -1)
                {
                    this.entries[this.selected_index].ResolveTo = m.Header.ToString();
                    this.telerik.Rebind();
                }
            }
            catch
            {
            }
        }

        private void ChangeSort(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem m = sender as System.Windows.Controls.MenuItem;
            try
            {
                if (this.selected_index != -1)
                {
                    this.entries[this.selected_index].Sorted = m.Header.ToString();
                    this.telerik.Rebind();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the row by its stored index; the catch covers an index that is no longer in
        /// range.
        /// </summary>
        private void DeleteEntry(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.selected_index != -1)
                {
                    this.entries.RemoveAt(this.selected_index);
                    this.telerik.Rebind();
                }
            }
            catch
            {
            }
        }

        private void ChangeShowNulls(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem m = sender as System.Windows.Controls.MenuItem;
            try
            {
                if (this.selected_index != -1)
                {
                    this.entries[this.selected_index].ShowEmpty = m.Header.ToString();
                    this.telerik.Rebind();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a document with a fixed method name, a fixed name string, each row serialized as
        /// in GridEntry.Serialize, and the two check box values, then copies its pretty-printed
        /// text. Any failure, including an indeterminate check box, is swallowed.
        /// </summary>
        private void CopyScript_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonArray ba = new BsonArray();
                foreach (GridEntry ge in this.entries)
                {
                    ba.Add(ge.Serialize());
                }

                BsonDocument doc = new BsonDocument();

                doc["method"] = "AutoIndexDasboard";
                doc["name"] = "report name";
                doc["entries"] = ba;
                doc["cyclePalette"] = this.bCyclePalette.IsChecked.Value;
                doc["compact"] = this.bCompact.IsChecked.Value;


                global::BCommon.ClipboardNative.CopyTextToClipboard(BTools.PrettyPrint(doc));
            }
            catch
            {
            }
        }
    }


}
