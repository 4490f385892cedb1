/*
 * A WPF control for setting up a copy of fields between tables in the current database. The user
 * picks a target table and a source table, a link field on each and a link rule, then moves source
 * fields into a list of fields to copy. Two lists hold the shared state: fields backs
 * grdSourceFields and fieldsToCopy backs grdSelectedFields, and each move button takes an entry
 * out of one list, adds it to the other, then rebinds both grids. Construction fills the combos
 * and registers the control as a message receiver, and it unregisters when unloaded. The converter
 * in this file maps a named column of a data row to one of a preloaded set of packed images, so
 * its static loader must run before Convert can return anything.
 */
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using static MelvaVex.DataEnhancementControl;
using static global::BCommon.BTools;


namespace MelvaVex
{

    /// <summary>
    /// Interaction logic for DataEnhancementControl.xaml
    /// </summary>
    public partial class DataEnhancementControl : UserControl, IFormControl
    {
        /// <summary>
        /// Set by the IFCSetOwner overloads; the title methods use the window when it is set and
        /// fall back to the tab otherwise.
        /// </summary>
        private Window ownerWindow = null;
        private TabItemTool ownerTab = null;
        private DataGridLength cwstart;
        private bool constructingMode = false;
        private GridLength controlGridStartHeight;
        private string title = "Data Enhancement";
        private PropPanelBase ppb = new PropPanelBase();
        private string selectedProject = "";
        /// <summary>
        /// Created once in Construct and bound to grdSelectedFields; the handlers change this same
        /// list in place and call Rebind, since a plain List raises no change notifications.
        /// </summary>
        private List<FieldsToCopy> fieldsToCopy;
        /// <summary>
        /// Null until a source table is chosen; FillSourceFieldGrid replaces it with a new list,
        /// and the move buttons then edit that list in place.
        /// </summary>
        private List<string> fields;
        private ZoomWindow zoomWindow;
        private bool reportHasLoaded = false;
        private AGetProjects apiCall;
        /// <summary>
        /// Static, so one value is shared by every instance of the control.
        /// </summary>
        public static bool isAdminSystem = false;
        private SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
        private SolidColorBrush lightGrayBrush = new SolidColorBrush(Colors.LightGray);
        /// <summary>
        /// These two wrappers pass their arguments unchanged to the BTools methods of the same
        /// name.
        /// </summary>
        private static void FillSortedTableCombo(ComboBox combo, RDatabase database, bool includeHidden) => global::BCommon.BTools.FillSortedTableCombo(combo, database, includeHidden);
        private static void FillSortedFieldCombo(ComboBox combo, RTable table) => global::BCommon.BTools.FillSortedFieldCombo(combo, table);

        public void IFCSetDescription(string d)
        {
        }

        public void IFCRedrawControl()
        {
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

        /// <summary>
        /// If both owners are set, only the window's title changes; with neither set, the title is
        /// dropped.
        /// </summary>
        public void IFCSetTitle(string t)
        {
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else
            if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        public string IFCGetDescription()
        {
            return "no description";
        }

        public string IFCGetDatasetAsText()
        {
            return "";
        }

        /// <summary>
        /// Gives an empty string when no owner has been set.
        /// </summary>
        public string IFCGetTitle()
        {
            if (ownerWindow != null)
                return ownerWindow.Title;
            else
            if (ownerTab != null)
                return ownerTab.GetLabel();
            return "";
        }

        internal void SetConstructingMode()
        {
            constructingMode = true;
        }

        /// <summary>
        /// fieldsToCopy is created only after PopulateCombos, which is why
        /// cboSourceTable_SelectionChanged checks it for null before clearing it.
        /// </summary>
        private void Construct(string t)
        {
            title = t;

            SetControls();
            PopulateCombos();

            fieldsToCopy = new List<FieldsToCopy>();

            grdSelectedFields.ItemsSource = fieldsToCopy;

            // Paired with the registration below, so the message receiver list does not keep this
            // control after it leaves the visual tree.
            this.Unloaded += DataEnhancementControl_Unloaded;

            MainWindow.RegisterMessageReceiver(this as ISystemMessageReceiver);
        }

        private void PopulateCombos()
        {
          

            FillSortedTableCombo(cboTargetTable, UIStructure.database, false);
            FillSortedTableCombo(cboSourceTable, UIStructure.database, false);
            
            // Link rule choices; setting SelectedIndex to 0 preselects "Default".
            List<string> ruleStrings = new List<string>();

            ruleStrings.Add("Default");
            ruleStrings.Add("High");
            ruleStrings.Add("Low");

            cboLinkRule.ItemsSource = ruleStrings;
            cboLinkRule.SelectedIndex = 0;

        }

       

        internal void SetConstructedResolveTo(string resolveTo)
        {          
        }

        private void DataEnhancementControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.UnRegisterMessageReceiver(this as ISystemMessageReceiver);
        }

        /// <summary>
        /// Construct reads named XAML controls, so it must follow InitializeComponent, and the
        /// property panel is created first under the control's type name.
        /// </summary>
        public DataEnhancementControl()
        {

            ppb.Create(this.GetType().Name);
            InitializeComponent();
            UISystem.Style(this);

            Construct("Data Enhancement");
        }

        internal void AdoptStyle(DashBoardExControl.FormStyling style, int indexInParent)
        {
        }

		private void IProfile_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
		}

		public void SetAlternateControl(IEmbeddedDisplayControl alternate)
        {
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void SetTitle(string t)
        {
            if (ownerWindow != null)
                ownerWindow.Title = t;
            else
            if (ownerTab != null)
                ownerTab.SetLabel(t);
        }

        private void SetControls()
        {
        }

        /// <summary>
        /// Returns at once when no project list has been fetched; otherwise builds three string
        /// columns and adds one row per entry of sortedList, in list order.
        /// </summary>
        private void MakeDataTable()
        {
            if (apiCall == null)
                return;
            DataTable dt = new DataTable();
            // Type.GetType("System.String") resolves to typeof(string), so every column holds
            // text.
            DataColumn dc = new DataColumn("Project", Type.GetType("System.String"));
            dt.Columns.Add(dc);
            dc = new DataColumn("Created", Type.GetType("System.String"));
            dt.Columns.Add(dc);
            dc = new DataColumn("Status", Type.GetType("System.String"));
            dt.Columns.Add(dc);

            string filter = "";
            for (int i = 0; i < apiCall.sortedList.Count(); i++)
            {
                // While filter is empty every project passes. Otherwise the lower-cased name must
                // contain filter, so a filter with capitals would match nothing.
                if (filter == "" || apiCall.sortedList[i].name.ToLower().Contains(filter))
                {
                    DataRow dr = dt.NewRow();
                    dr[0] = apiCall.sortedList[i].name;
                    dr[1] = apiCall.sortedList[i].date;
                    dr[2] = apiCall.sortedList[i].state;
                    dt.Rows.Add(dr);
                }
            }
           
        }

        private void BusyOut(bool v)
        {
        }

        /// <summary>
        /// Hover highlight for icon buttons; senders that are not PackIcons are ignored, and
        /// MouseLeave puts back the white background.
        /// </summary>
        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            PackIcon? p = sender as PackIcon;
            if (p != null)
            {
                p.Background = lightGrayBrush;
            }
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            PackIcon? p = sender as PackIcon;
            if (p != null)
            {
                p.Background = whiteBrush;
            }

        }

        private void btnLast_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        bool IFormControl.AnswersWhatsThis()
        {
            return false;
        }

        string IFormControl.WhatsThis()
        {
            return "";
        }

        int IFormControl.GetMinWidth()
        {
            return 0;
        }

        int IFormControl.GetMinHeight()
        {
            return 0;
        }

        void IFormControl.PaletteUpdating()
        {
        }

        PropPanelBase IFormControl.GetPropertyPanel()
        {
            return ppb;
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {


        }



        /// <summary>
        /// Refills the target link field combo from the chosen table. A null database, a null
        /// selection or an unknown table name leaves that combo unchanged.
        /// </summary>
        private void cboTargetTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UIStructure.database != null)
            {
                if (cboTargetTable.SelectedValue != null)
                {
                    string tableName = cboTargetTable.SelectedValue.ToString();
                    RTable? t = UIStructure.database.FindTable(tableName);
                    if (t != null)
                    {
                        FillSortedFieldCombo(cboLinkFieldTarget, t);
                    }
                }
            }
        }

        /// <summary>
        /// A new source table refills the source link field combo, empties the copy list and
        /// rebuilds the source field grid from the full table.
        /// </summary>
        private void cboSourceTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UIStructure.database != null)
            {
                if (cboSourceTable.SelectedValue != null)
                {
                    string tableName = cboSourceTable.SelectedValue.ToString();
                    RTable? t = UIStructure.database.FindTable(tableName);
                    if (t != null)
                    {
                        FillSortedFieldCombo(cboLinkFieldSource, t);
                        // The source field list is rebuilt from the whole table each time, and
                        // fieldsToCopy is cleared because its fields belong to the previous table.
                        if (fieldsToCopy != null)
                        {
                            fieldsToCopy.Clear();
                            grdSelectedFields.Rebind();
                        }
                        FillSourceFieldGrid(t);
                    }
                }
            }
        }

        /// <summary>
        /// A null table leaves fields and the grid unchanged; otherwise the field names are listed
        /// in the order GetSortedFields returns them.
        /// </summary>
        private void FillSourceFieldGrid(RTable? table)
        {
            DataTable dt = new DataTable();

            if (table != null)
            {
                fields = new List<string>();
                foreach (RField f in table.GetSortedFields(false))
                {
                    fields.Add(f.name);
                }

                grdSourceFields.ItemsSource = fields;

            }
        }

        /// <summary>
        /// Moves one field to the copy list, and only when exactly one row is selected; a multi-row
        /// selection does nothing here.
        /// </summary>
        private void btnSingleRight_Click(object sender, RoutedEventArgs e)
        {
            if (grdSourceFields.SelectedItems.Count() == 0)
                return;
            if (grdSourceFields.SelectedItems.Count() == 1)
            {
                // The index is taken in the grid's Items, so it follows the grid's displayed
                // order, and the cell's Item is the bound field name string.
                int selIndex = grdSourceFields.Items.IndexOf(grdSourceFields.SelectedItem);
                string y = "";
                Telerik.Windows.Controls.GridViewCellInfo cell = GetCellInfo(grdSourceFields, selIndex, 0);
                if (cell != null)
                {
                 
                        y = cell.Item.ToString() ?? "";
                  

                    // The target name starts as the source name and selectOn as "default";
                    // choosing "Name" adds FieldsToCopy("Name", "Name", "default").
                    fieldsToCopy.Add(new FieldsToCopy(y, y, "default"));
                    grdSelectedFields.ItemsSource = fieldsToCopy;
                    grdSelectedFields.Rebind();
                    // Removing by value finds the entry in fields whatever order the grid shows.
                    fields.Remove(y);
                    grdSourceFields.Rebind();
                }
            }
        }

        /// <summary>
        /// Opens the delimited file dialog modally for the active project. Once it closes, both
        /// table combos are refilled so a table added in the dialog shows up; the link field combos
        /// are not touched here.
        /// </summary>
        private void btnNewTable_Click(object sender, RoutedEventArgs e)
        {
            DelimitedFile p = new DelimitedFile(null) { Title = "Add file to project " + UISystem.activeproject,addingTable = true};
            p.SetButtonAsRun();
            p.SetProject(UISystem.activeproject,false);
            p.EnableUploadButton();
            p.Owner = MainWindow.main;
            p.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            p.ShowDialog();

            FillSortedTableCombo(cboTargetTable, UIStructure.database, false);
            FillSortedTableCombo(cboSourceTable, UIStructure.database, false);


        }

        /// <summary>
        /// Moves every selected row back: each FieldsToCopy found is removed from the copy list and
        /// its fieldName is appended to fields.
        /// </summary>
        private void btnSingleLeft_Click(object sender, RoutedEventArgs e)
        {
            if (grdSelectedFields.SelectedItems.Count() == 0)
                return;
            for (int i = 0; i < grdSelectedFields.SelectedItems.Count(); i++)
            {
                int selIndex = grdSelectedFields.Items.IndexOf(grdSelectedFields.SelectedItems[i]);
                Telerik.Windows.Controls.GridViewCellInfo cell = GetCellInfo(grdSelectedFields, selIndex, 0);
                if (cell != null)
                {
                    string y = "";
                    FieldsToCopy? ftc = cell.Item as FieldsToCopy;
                    if (ftc != null)
                    {
                        y = ftc.fieldName;
                        fieldsToCopy.Remove(ftc);
                        fields.Add(y);
                    }
                }

            }

            grdSelectedFields.ItemsSource = fieldsToCopy;
            grdSelectedFields.Rebind();
            // Appended names land at the end, so sorting puts them back in place: fields [A, C]
            // plus B becomes [A, C, B] and then [A, B, C] under the default string comparer.
            fields.Sort();
            grdSourceFields.Rebind();
        }

        /// <summary>
        /// One row of grdSelectedFields: the source field, the name it takes in the target and its
        /// select rule.
        /// </summary>
        public class FieldsToCopy
        {
            public FieldsToCopy(string name, string target, string selecton)
            {
                fieldName = name;
                targetName = target;
                selectOn = selecton;
            }

            /// <summary>
            /// The Display names give the header text for grids that honour DataAnnotations
            /// attributes.
            /// </summary>
            [System.ComponentModel.DataAnnotations.Display(Name = "Field Name")]
            public string fieldName { get; set; }

            [System.ComponentModel.DataAnnotations.Display(Name = "Target Name")]
            public string targetName { get; set; }

            [System.ComponentModel.DataAnnotations.Display(Name = "Select On")]
            public string selectOn { get; set; }
        }
    }

    /// <summary>
    /// One-way converter from a string cell of a DataRowView to a stored image; columnToUse must
    /// name the column to read.
    /// </summary>
    public class DataGridStringToImageConverter : System.Windows.Data.IValueConverter
    {
        internal string columnToUse;
        private Random rnd = new Random();

        /// <summary>
        /// Loads each name in imageFiles as a PNG from the application's Images folder. A load that
        /// throws is skipped silently, so that name gets no entry and Convert returns null for it.
        /// </summary>
        public static void MakeDataGridStringToImageConverter()
        {
            foreach (string s in imageFiles)
            {
                try
                {
                    BitmapImage bmi = new BitmapImage(new Uri("pack://application:,,,/Images/" + s + ".png"));
                    if (bmi != null)
                    {
                        StoredImage si = new StoredImage() { name = s, image = bmi };
                        storedImages.Add(si);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Static, so every converter instance reads the same images; a second load call appends
        /// duplicates, which lookup ignores because the first match wins.
        /// </summary>
        static private List<StoredImage> storedImages = new List<StoredImage>();

        static private string[] imageFiles =
        { "0_Down","0_Yellow","1_Green","1_Red","2_Yellow","3_Green","3_Red","4_Up" };

        public class StoredImage
        {
            public BitmapImage image;
            public string name;
        }

        /// <summary>
        /// Returns an image only when value is a DataRowView whose table has columnToUse and whose
        /// cell is a string exactly equal to a stored name. A cell of "1_Green" gives the image
        /// from Images/1_Green.png, while "1_green", a DBNull cell or any other value type gives
        /// null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DataRowView)
            {
                DataRowView? rowView = value as DataRowView;
                if (rowView != null)
                {
                    DataView dataView = rowView.DataView;
                    if (dataView.Table.Columns.Contains(columnToUse))
                {
                    string? typeFound = rowView[columnToUse] as string;

                    if (typeFound != null)
                    {
                        foreach (StoredImage si in storedImages)
                        {
                            if (si.name == typeFound)
                                return si.image;
                        }
                    }



                }
            }
            }
            return null;
        }

        /// <summary>
        /// The binding is one-way only, so a value coming back from the target throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
