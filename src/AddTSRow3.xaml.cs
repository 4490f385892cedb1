/*
 * A WPF dialog that builds or edits one query row: an operator, a "table.field" entity, a logic
 * connector ("and", "or", "remove"), the values to compare against and an optional field function.
 * Each constructor runs InitializeComponent, styling and Init, and may prefill the combos from an
 * RField or an existing SEntry. Operator and field changes route through CheckFieldDisplay, which
 * shows one input set at a time: a text box, a second box for "between", a list of profiled
 * distinct values for "in", or a reports combo for "within". btnAdd_Click copies the controls into
 * the public fields, sets added and closes. Distinct values come from API.Profile and are cached
 * on the RField.
 */
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Converters;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AddTSRow3.xaml
    /// </summary>
    public partial class AddTSRow3 : Window
    {
        /// <summary>
        /// Operator text taken from cboOperator by btnAdd_Click; when an existing row is edited, a
        /// stored "&lt;&gt;" is shown as "!=", so it comes back as "!=".
        /// </summary>
        public string op;
        /// <summary>
        /// Built as the table's selected value, a dot and the field combo's text, e.g. table
        /// "orders" and field "status" give "orders.status".
        /// </summary>
        public string entity;
        /// <summary>
        /// For "in", one entry per selected list item or per token typed in the text box; for
        /// "between", two entries; for "first discrete", "last discrete" and "within" the list
        /// stays empty.
        /// </summary>
        public List<string> values;
        public string logic;

        /// <summary>
        /// Set to true only when btnAdd_Click reaches its end without an exception; any exception
        /// sets it back to false.
        /// </summary>
        public bool added = false;

        /// <summary>
        /// Set only when the function combo is not at index 0; otherwise it keeps its earlier
        /// value, null by default.
        /// </summary>
        public string fieldFunction;

        /// <summary>
        /// Created as an empty list at the same moment fieldFunction is set.
        /// </summary>
        public List<string> fieldFunctionParams;

        /// <summary>
        /// Set to true by the constructor that receives an existing SEntry to edit.
        /// </summary>
        public bool editing = false;

        /// <summary>
        /// Used only for the "within" operator: the API call document for the chosen report, with
        /// its "name" entry overwritten by the report's display text.
        /// </summary>
        public BsonDocument source;

        /// <summary>
        /// Serves both as the row limit passed to API.Profile and as the list threshold: the value
        /// list is shown only when it has at least one item and fewer than MAX_IN_ROWS - 2 = 254
        /// items; otherwise values are typed by hand.
        /// </summary>
        private static int MAX_IN_ROWS = 256; // allow for fields of up to 255 unique values    

        // Db options callbacks

        private Action<AddTSRow3, UserControl> onAddRowOpen;
        /// <summary>
        /// The open callback (declared above) is called once from a constructor; this close
        /// callback is called from AddTSRow3_Closing. Both receive this dialog and ctrl, and each
        /// fires only when ctrl and that callback are non-null.
        /// </summary>
        private Action<AddTSRow3, UserControl> onAddRowClose;
        /// <summary>
        /// Host control handed back to both callbacks; when it is null, neither callback runs.
        /// </summary>
        private UserControl ctrl;

        private void PopulateTableCombos()
        {
            // Filling the table combo is delegated entirely to RedrawFromLists.
            RedrawFromLists();
        }

        private void RedrawFromLists()
        {
            // Fills the table combo from the loaded database and copies the report list into
            // cbbReports, which the "within" operator uses.
            BTools.FillSortedTableCombo(cboTable, UIStructure.database, false);
            MainWindow.CopyReports(cbbReports);
        }


        /// <summary>
        /// Setup shared by all constructors; it touches named controls, so it must run after
        /// InitializeComponent. Passing true leaves out the "first discrete" and "last discrete"
        /// operators.
        /// </summary>
        private void Init(bool noFirstLastDiscrete = false)

        {
            Login.Scale(this, gmain);
            PopulateTableCombos();
            FillCombos(noFirstLastDiscrete);
            global::BCommon.BTools.SetFieldTableDropper(cboField, cboTable);
            // On close, focus goes back to the main window; constructors that take callbacks add a
            // second Closing handler, and both run.
            this.Closing += FormClosing;
            // The "and" label and the second value box stay hidden until the operator is
            // "between".
            this.lblAnd.Visibility = Visibility.Hidden;
            this.txtValues2.Visibility = Visibility.Hidden;
            this.txtTarget.Focus();

            // Multi-line text pasted into the target box goes through OnPaste, which turns it into
            // one comma-separated line.
            DataObject.AddPastingHandler(txtTarget, OnPaste);
            // Single-line by default; manual "in" entry turns on AcceptsReturn and makes the box
            // taller.
            this.txtTarget.AcceptsReturn = false;
        }

        /// <summary>
        /// Opens the dialog for a known field without host callbacks; the distinct-value list is
        /// loaded before Init, and the combo selection is queued on the dispatcher so it runs after
        /// the constructor returns.
        /// </summary>
        public AddTSRow3(RField field)
        {
            InitializeComponent();
            UISystem.Style(this);

            if (field != null)
            {
                PopulateINList(field.GetExtendedName());
            }

            Init();
            if (field != null)
            {

                try
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.cboTable.SelectedItem = field.table.name;
                        // Called directly so the field combo is refilled for the new table before
                        // a field is picked; the handler ignores both arguments, so null is
                        // accepted.
                        cboTable_SelectionChanged(null, null);
                        this.cboField.SelectedItem = field.name;
                        // The field combo may hold names or RField objects, so selection is tried
                        // by name, then by object, and finally by writing the name as text.
                        if (this.cboField.SelectedItem == null)
                        {
                            this.cboField.SelectedItem = field;
                            if (this.cboField.SelectedItem == null)
                            {
                                this.cboField.Text = field.name;
                            }
                        }
                    })
                );

                }
                catch
                {

                }


            }
        }

        /// <summary>
        /// Opens the dialog for a host control with callbacks; when row is given, the dialog
        /// switches to edit mode, drops the discrete operators and prefills every control from that
        /// row.
        /// </summary>
        public AddTSRow3(UserControl ctrl, Action<AddTSRow3, UserControl> onAddRowOpen, Action<AddTSRow3, UserControl> onAddRowClose, SEntry row = null)
        {
            InitializeComponent();
            UISystem.Style(this);


            Init(row != null);
            this.onAddRowOpen = onAddRowOpen;
            this.onAddRowClose = onAddRowClose;
            this.ctrl = ctrl;
            if (ctrl != null && onAddRowOpen != null)
            {
                // Notifies the host before any prefill, so the host sees the dialog as soon as it
                // is built.
                onAddRowOpen(this, ctrl);
            }
            this.Closing += AddTSRow3_Closing;

            if (row != null)

            {
                this.Title = "Edit DataSet Row";
                this.editing = true;
                try
                {
                    // The operator lists contain "!=" but not "<>", so a stored "<>" could not be
                    // selected without this mapping.
                    if (row.op == "<>")
                    {
                        this.cboOperator.SelectedValue = "!=";
                    }
                    else
                    {
                        this.cboOperator.SelectedValue = row.op;
                    }
                    this.cboTable.SelectedValue = row.entity.GetTableName();

                    // Clearing the index and restoring it forces SelectionChanged to fire, so the
                    // field combo is refilled even when the table was already selected.
                    int i = cboTable.SelectedIndex;
                    cboTable.SelectedIndex = -1;
                    cboTable.SelectedIndex = i;

                    try
                    {
                        // A missing table throws here; the inner catch absorbs it, so logic,
                        // function and values are still prefilled.
                        RField b = UIStructure.database.FindTable(row.entity.GetTableName()).FindFieldOrDataSet(row.entity.GetFieldName());

                        if (b != null)
                        {
                            this.cboField.SelectedItem = b.name;
                        }
                        // Same fallback order as in the field constructors: name, then the RField
                        // object, then typed text; when b is null the selection just stays empty.
                        if (this.cboField.SelectedItem == null)
                        {
                            this.cboField.SelectedItem = b;
                            if (this.cboField.SelectedItem == null && b != null)
                            {
                                this.cboField.Text = b.name;
                            }
                        }
                    }
                    catch
                    {

                    }
                    // Logic and field function are restored before the value list is loaded, which
                    // depends only on table and field.
                    this.cboLogic.SelectedValue = row.logic;
                    if (row.fieldFunction != null)
                    {
                        this.cboFieldFunction.SelectedItem = row.fieldFunction.function;
                    }

                    // If no table ended up selected, this call throws into the outer catch and the
                    // value prefill below is skipped.
                    PopulateINList(this.cboTable.SelectedItem.ToString() + "." + this.cboField.Text);

                    // For "within" only the report list is reloaded; values are not used by that
                    // operator.
                    if (row.op == "within")
                    {
                        MainWindow.CopyReports(cbbReports);
                    }
                    else
                    if (row.op == "in")
                    {

                        // Second attempt at loading the distinct values when the first attempt
                        // left the list empty.
                        if (this.lstINFields.Items.Count == 0)
                        {
                            PopulateINList(this.cboTable.SelectedItem.ToString() + "." + this.cboField.Text);
                        }


                        // List mode: each stored value selects the first list item whose text
                        // equals it exactly; a stored value with no matching item selects nothing.
                        if (this.lstINFields.Items.Count != 0 && this.lstINFields.Items.Count < MAX_IN_ROWS - 2)
                        {
                            this.txtTarget.Visibility = Visibility.Hidden;
                            this.lstINFields.Visibility = Visibility.Visible;
                            this.lstINFields.SelectedItems.Clear();
                            for (int i1 = 0; i1 < row.values.Count(); i1++)
                            {
                                string s = row.values[i1];
                                for (int j = 0; j < this.lstINFields.Items.Count; j++)
                                {
                                    if (this.lstINFields.Items[j].ToString() == s)
                                    {
                                        this.lstINFields.SelectedItems.Add(this.lstINFields.Items[j]);
                                        break;
                                    }
                                }
                            }
                        }
                        else // manual entry
                        {
                            // Manual mode: values are joined with commas, and any value containing
                            // a comma is wrapped in double quotes, e.g. ["a", "b,c"] becomes
                            // a,"b,c".
                            string s = "";
                            string str = "";
                            foreach (string str1 in row.values)
                            {
                                if (str1.Contains(","))
                                {
                                    str = str + s + "\"" + str1 + "\"";
                                }
                                else
                                {
                                    str = str + s + str1;
                                }

                                s = ",";
                            }
                            this.txtTarget.Text = str;
                            this.txtTarget.Visibility = Visibility.Visible;
                            // Matches the tall multi-line layout that CheckFieldDisplay uses for
                            // manual "in" entry.
                            this.txtTarget.AcceptsReturn = true;
                            this.txtTarget.Height = 155;
                        }
                    }
                    else
                    {
                        // Single-value operators take the first value; "between" also fills the
                        // second box. An empty values list throws into the outer catch.
                        this.txtTarget.Text = row.values[0].ToString();
                        if (row.op == "between")
                        {
                            this.lblAnd.Visibility = Visibility.Visible;
                            this.txtValues2.Visibility = Visibility.Visible;
                            this.txtValues2.Text = row.values[1];
                        }
                    }
                }
                catch { }

            }
        }


        /// <summary>
        /// Handles pasting into the target box: the text is split on Environment.NewLine, blank
        /// lines are skipped and the rest are joined with commas, e.g. "a", "b", "", "c" on
        /// separate lines become "a,b,c". Text with no line break is pasted unchanged.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                bool isText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true);
                if (!isText) return;

                // Get the data that is being pasted.
                string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
                // Clearing first makes a paste replace the whole box rather than insert at the
                // caret.
                this.txtTarget.Text = "";

                string[] lines = text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                string pasteText = string.Empty;
                if (lines.Count() == 1)
                {
                    pasteText = text;
                }
                else
                {
                    string s = "";
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i] != "")
                        {
                            pasteText = pasteText + s + lines[i];
                            s = ",";
                        }
                    }
                }

                // Cancelling the default paste command leaves only the joined text in the box.
                e.CancelCommand();
                this.txtTarget.Text = pasteText;
            }
            catch
            {
                // The error message is queued on the dispatcher so it appears after the paste
                // handler has finished.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        MessageDialog.Show("Error pasting values");
                    }
                    catch { }
                }));
            }

            return;
        }

        /// <summary>
        /// Like the row constructor but prefilled from an RField: all operators stay available, the
        /// value list loads at once and the combo selection is deferred through the dispatcher.
        /// </summary>
        public AddTSRow3(UserControl ctrl, Action<AddTSRow3, UserControl> onAddRowOpen, Action<AddTSRow3, UserControl> onAddRowClose, RField field)
        {
            InitializeComponent();
            UISystem.Style(this);

            Init(false);
            this.onAddRowOpen = onAddRowOpen;
            this.onAddRowClose = onAddRowClose;
            this.ctrl = ctrl;
            if (ctrl != null && onAddRowOpen != null)
            {
                onAddRowOpen(this, ctrl);
            }
            this.Closing += AddTSRow3_Closing;

            if (field != null)
            {

                try
                {
                    PopulateINList(field.GetExtendedName());
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.cboTable.SelectedItem = field.table.name;
                        cboTable_SelectionChanged(null, null);
                        this.cboField.SelectedItem = field.name;
                        if (this.cboField.SelectedItem == null)
                        {
                            this.cboField.SelectedItem = field;
                            if (this.cboField.SelectedItem == null)
                            {
                                this.cboField.Text = field.name;
                            }
                        }
                    })
                );

                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Passes the same host control back through the close callback, matching the call made at
        /// open.
        /// </summary>
        private void AddTSRow3_Closing(object sender, CancelEventArgs e)
        {
            if (ctrl != null)
            {
                if (onAddRowClose != null)
                {
                    onAddRowClose(this, ctrl);
                }
            }
        }

        /// <summary>
        /// Walks the visual tree depth first, yielding each element of type T before the elements
        /// beneath it; results are produced lazily as the caller enumerates.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)
    where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first match from FindVisualChildren, or null when the tree has none.
        /// </summary>
        public static childItem FindVisualChild<childItem>(DependencyObject obj)
    where childItem : DependencyObject
        {
            foreach (childItem child in FindVisualChildren<childItem>(obj))
            {
                return child;
            }

            return null;
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void Changed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reads every control into the public fields. Any exception, such as a combo with no
        /// selection, sets added to false, shows "Invalid Configuration" and keeps the dialog open.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.op = this.cboOperator.SelectedValue.ToString();
                // Uses the field combo's text rather than its selected item, so a field name typed
                // by hand is accepted too.
                this.entity = this.cboTable.SelectedValue.ToString() + "." + (this.cboField.Text);
                this.logic = this.cboLogic.SelectedValue.ToString();

                this.values = new List<string>();
                // For "in", checked list items take priority; with none checked, the visible text
                // box is split on commas, keeping quoted values together. With neither, the method
                // returns early and the dialog stays open.
                if (this.op == "in")
                {
                    if (this.lstINFields.SelectedItems.Count > 0)
                    {
                        foreach (object o in this.lstINFields.SelectedItems)
                        {
                            this.values.Add(o.ToString());
                        }
                    }
                    else
                    {
                        if (this.txtTarget.IsVisible == true)
                        {
                            this.values.AddRange(BTools.TokenizeQuotedComSepString(this.txtTarget.Text, ','));
                        }
                        else
                        {
                            MessageDialog.Show("", "No values selected for 'in' statement");
                            return;
                        }
                    }
                }
                else if (this.op == "last discrete" || this.op == "first discrete")
                {
                }
                else if (this.op == "within")
                {
                    // Only the selected report's API call document is kept; if it is null, no name
                    // is added.
                    source = MelvaVex.Report.GetAPICall((Report)this.cbbReports.SelectedItem);
                    if (source != null)
                    {
                        source["name"] = this.cbbReports.SelectedItem.ToString();
                    }
                }
                else
                {
                    // just tokenize into values
                    this.values.Add(this.txtTarget.Text);
                    // "between" adds the second box as a second value, so values holds exactly two
                    // entries.
                    if (this.cboOperator.SelectedIndex != -1 && this.cboOperator.SelectedItem.ToString() == "between")
                        this.values.Add(this.txtValues2.Text);
                }

                // Index 0 leaves fieldFunction untouched; any other choice stores the function's
                // display text with an empty parameter list.
                if (this.cboFieldFunction.SelectedIndex != 0) // 0 = none
                {
                    fieldFunction = this.cboFieldFunction.SelectedItem.ToString();
                    fieldFunctionParams = new List<string>();
                }
                this.added = true;
            }
            catch
            {
                this.added = false;
                MessageDialog.Show("", "Invalid Configuration");
                return;

            }
            // Reached only after the try block succeeds, so a failed configuration never closes
            // the dialog.
            this.Close();
        }

        /// <summary>
        /// Sets up the operator, logic and field-function combos, each starting at index 0; the two
        /// operator lists differ only in the "first discrete" and "last discrete" entries.
        /// </summary>
        private void FillCombos(bool noFirstLastDiscrete = false)
        {
            string[] cmpOperators = new string[] { "=", "<", ">", ">=", "<=", "!=", "between", "within", "in", "like", "cslike", "first discrete", "last discrete" };
            string[] topOperators = new string[] { "=", "<", ">", ">=", "<=", "!=", "between", "within", "in", "like", "cslike" };
            if (noFirstLastDiscrete == true)
            {
                this.cboOperator.ItemsSource = topOperators;
            }
            else
            {
                this.cboOperator.ItemsSource = cmpOperators;
            }

            this.cboOperator.SelectedIndex = 0;
            string[] logic = new string[] { "and", "or", "remove" };
            this.cboLogic.ItemsSource = logic;
            this.cboLogic.SelectedIndex = 0;
            // Function choices come from SystemMetadata.IntrinsicQueryFunction; index 0 is treated
            // as "no function" elsewhere.
            this.cboFieldFunction.ItemsSource = SystemMetadata.IntrinsicQueryFunction;
            this.cboFieldFunction.SelectedIndex = 0;
        }

        /// <summary>
        /// Clears the field combo before anything else, so a table selection cleared to nothing
        /// leaves the field list empty.
        /// </summary>
        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.cboField.Items.Clear();
            if (cboTable.SelectedValue == null)
                return;
            string tableName = this.cboTable.SelectedValue.ToString();

            // Fields are filled only when a database is loaded.
            if (UIStructure.database != null)
                global::BCommon.BTools.FillSortedFieldCombo(this.cboField, UIStructure.database.FindTable(tableName));
        }

        /// <summary>
        /// Resets the layout to one hidden, short, single-line value box, then shows the inputs
        /// that fit the operator: "between" shows two boxes with "and"; "in" shows the list for 1
        /// to 253 values and a tall text box otherwise; "within" shows the report combo; the
        /// discrete operators show no input; anything else, including no selection, shows the text
        /// box.
        /// </summary>
        private void CheckFieldDisplay()
        {
            // clear the manual typing of entities - may be restored in some cases
            this.txtTarget.AcceptsReturn = false;
            this.txtTarget.Height = 31;
            this.lblAnd.Visibility = Visibility.Hidden;
            this.txtValues2.Visibility = Visibility.Hidden;

            // hide both then enable selectively later
            this.lstINFields.Visibility = Visibility.Hidden;
            this.cbbReports.Visibility = Visibility.Hidden;
            this.txtTarget.Visibility = Visibility.Hidden;

            // comparison

            if (this.cboOperator.SelectedIndex != -1 && this.cboOperator.SelectedItem.ToString() == "between")
            {
                this.txtTarget.Visibility = Visibility.Visible;
                this.lblAnd.Visibility = Visibility.Visible;
                this.txtValues2.Visibility = Visibility.Visible;
            }
            else
            if (this.cboOperator.SelectedIndex != -1 && this.cboOperator.SelectedItem.ToString() == "in")
            {
                // Same threshold as the edit constructor, 254, so both decide list mode versus
                // manual mode in the same way.
                if (this.lstINFields.Items.Count != 0 && this.lstINFields.Items.Count < MAX_IN_ROWS - 2)
                {
                    this.lstINFields.Visibility = Visibility.Visible;
                }
                else // manual entry
                {
                    this.txtTarget.Visibility = Visibility.Visible;
                    this.txtTarget.Height = 155;
                }
            }
            else
            if (this.cboOperator.SelectedIndex == -1 || this.cboOperator.SelectedItem.ToString() != "first discrete" && this.cboOperator.SelectedItem.ToString() != "last discrete")
            {
                if (this.cboOperator.SelectedIndex != -1 && this.cboOperator.SelectedItem.ToString() == "within")
                {
                    this.cbbReports.Visibility = Visibility.Visible;
                }
                else
                {
                    this.txtTarget.Visibility = Visibility.Visible;
                }
            }



        }

        private void Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes bound to this handler re-evaluate which value inputs are shown.
            CheckFieldDisplay();
        }

        /// <summary>
        /// Sets the height of the application's main window to 320, moves the Add button's top
        /// margin to 213 and hides the value list.
        /// </summary>
        private void ReturnSize()
        {
            Application.Current.MainWindow.Height = 320;
            Thickness m = btnAdd.Margin;
            m.Top = 213;
            btnAdd.Margin = m;
            lstINFields.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Grows this dialog to 420 high, moves the Add button's top margin down to 413 and shows
        /// the value list in place of the text box.
        /// </summary>
        private void EnlargeWindow()
        {
            this.Height = 420;
            Thickness m = btnAdd.Margin;
            m.Top = 413;
            btnAdd.Margin = m;
            lstINFields.Visibility = Visibility.Visible;
            this.txtTarget.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Builds "table.field" from the selected field, or from the typed text when nothing is
        /// selected, and reloads the value list for it. For a date field with no function, empty
        /// boxes get the placeholder YYYY-MM-DD and the text is selected so typing replaces it; for
        /// any other field both boxes are cleared.
        /// </summary>
        private void cboField_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (cboTable.SelectedItem != null || this.cboField.Text != "")
                {
                    string table = this.cboTable.SelectedItem.ToString() + ".";
                    if (this.cboField.SelectedItem != null)
                    {
                        table += this.cboField.SelectedItem.ToString();
                    }
                    else
                    {
                        table += this.cboField.Text;
                    }

                    // A null result covers both a field that does not exist and a dataset in place
                    // of a table; both clear the value boxes.
                    RField field = UIStructure.GetFieldFromEntity(table);

                    if (field != null)
                    {
                        this.PopulateINList(table);
                        // autopopulate with YYYY-MM-DD if dataType == date
                        if (field.dataType == "date" && cboFieldFunction.SelectedIndex == 0)
                        {
                            if (this.txtTarget.Text == "")
                            {
                                this.txtTarget.Text = "YYYY-MM-DD";
                                this.txtValues2.Text = "YYYY-MM-DD";
                            }
                            this.txtTarget.SelectionStart = 0;

                            this.txtTarget.SelectionLength = this.txtTarget.Text.Length;
                            txtTarget.Focus();

                        }
                        else // field has functional remapping, clear all field values
                        {
                            this.txtTarget.Text = "";
                            this.txtValues2.Text = "";
                        }
                    }
                    else // field not exist or table is a dataset (issue)
                    {
                        this.txtTarget.Text = "";
                        this.txtValues2.Text = "";
                    }
                }
                // Runs after any field change that does not throw, so the visible inputs always
                // follow the current operator.
                CheckFieldDisplay();
            }
            catch { }
        }

        /// <summary>
        /// Clears the list, then fills it from the field's value profile at index 0. The profile is
        /// fetched through API.Profile with a limit of MAX_IN_ROWS only when none is cached, and it
        /// is cached only when the call succeeds. Failures leave the list empty.
        /// </summary>
        private void PopulateINList(string field)
        {
            lstINFields.Items.Clear();
            try
            {
                RField rfield = UIStructure.GetFieldFromEntity(field);
                if (rfield != null)
                {
                    if (rfield.GetBasicValueProfile(0) == null)
                    {
                        AGenProfile profile = API.Profile(UISystem.activeproject, field, 0, null, false, 0, MAX_IN_ROWS);
                        profile.Execute();
                        if (profile.success == true)
                        {
                            rfield.SetBaseValueProfile(profile, 0);
                        }
                    }

                    // Reads the cache back, so the list uses either the cached profile or the one
                    // just stored; with neither, FillGrid gets null and adds nothing.
                    FillGrid(rfield.GetBasicValueProfile(0));
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds each entry of the profile grid's first row to the value list, skipping the "Total"
        /// entry.
        /// </summary>
        private void FillGrid(AGenProfile profile)
        {
            try
            {
                if (profile != null)
                {
                    if (profile.model != null)
                    {
                        foreach (string s in profile.model.grid[0])
                        {
                            if (s != "Total")
                            {
                                lstINFields.Items.Add(s);
                            }
                        }
                    }
                }
            }
            catch { }

        }

        /// <summary>
        /// Drop handler for a text box. A dropped discrete value replaces the text. A target set
        /// with one entity and one value replaces the text when the box is empty or the operator is
        /// not "in", and is appended after a comma otherwise. Several values are accepted only for
        /// "in"; they are joined with ", ", with values containing commas quoted.
        /// </summary>
        private void TextBoxPreviewDrop_Event(object sender, DragEventArgs e)
        {
            TextBox t = sender as TextBox;

            if (sender != null)
            {
                bool bIn = this.cboOperator.SelectedItem != null && this.cboOperator.SelectedItem.ToString() == "in";
                bool bEmpty = t.Text.Trim() == "";

                if (GlobalDrag.IsDiscrete())
                {
                    string discrete = GlobalDrag.AsDiscrete().Value;
                    t.Text = discrete;
                }
                if (GlobalDrag.IsTargetSet())
                {
                    GlobalDrag.DraggedTargetSet draggedTargetSet = GlobalDrag.AsTargetSet();

                    if (draggedTargetSet != null)
                    {
                        TargetSet set = new TargetSet(draggedTargetSet.TargetSet);
                        if (set != null)
                        {
                            if (set.elist.Count == 1) // only do single fields
                            {
                                List<string> values = set.elist[0].values; //discrete values
                                if (values != null)
                                {
                                    if (values.Count == 1) // should have been caught earlier; but was caused by single discrete value
                                    {
                                        // insert a new value - may replace all text in textbox by incoming value IF there is no existing text
                                        if (bEmpty == true || bIn == false)
                                        {
                                            // For "in", a value containing a comma is wrapped in
                                            // quotes so that later comma splitting keeps it whole.
                                            t.Text = (bIn == true && values[0].Contains(",")) ? "\"" + values[0] + "\""
                                               : values[0];

                                        }
                                        else
                                        {
                                            t.Text = t.Text + ",";
                                            t.Text = t.Text + ((bIn == true && values[0].Contains(",")) ? "\"" + values[0] + "\""
                                               : values[0]);
                                        }
                                    }
                                    else // should have been caught earlier
                                    if (values.Count > 1 & bIn == true)
                                    {
                                        // in field indicates we are inserting multiple values - replaces all text
                                        if (this.cboField.SelectedIndex == -1)
                                        {
                                            this.cboTable.SelectedValue = set.elist[0].entity.GetTableName();
                                            this.cboField.SelectedValue = set.elist[0].entity.GetFieldName();
                                        }

                                        string v = "";
                                        string s = "";

                                        foreach (string str1 in values)
                                        {
                                            if (str1.Contains(","))
                                            {
                                                s = s + v + "\"" + str1 + "\"";
                                            }
                                            else
                                            {
                                                s = s + v + str1;
                                            }

                                            v = ", ";
                                        }

                                        if (bEmpty == true)
                                        {
                                            // The joined values are written to txtTarget, which is
                                            // also the box that list drops forward to.
                                            this.txtTarget.Text = s;
                                        }
                                        else
                                        {
                                            this.txtTarget.Text = t.Text + "," + s;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void TextBoxDragEnter_Event(object sender, DragEventArgs e)
        {

        }

        /// <summary>
        /// Marks the drag handled for the same cases the drop handler accepts: any discrete value,
        /// and a single-entity target set with one value, or with several values when the operator
        /// is "in". Marking the drag handled stops the text box's own drag-over processing for
        /// these cases.
        /// </summary>
        private void TextBoxDragPreviewDragOver_Event(object sender, DragEventArgs e)
        {
            //IF(discrete)
            //      put discrete in textbox, replacing all else

            //IF(targetset AND containsonevalue) 
            //      put value in text box or replace, removing all else

            // IF(targetset with more than one value)
            //      AND IF(operator = 'in')
            //      put all values in textbox or replace, removing all else

            // IF(targetset with more than one value)
            // AND IF(operator <> 'in')
            //      reject


            if (sender != null)
            {
                bool bIn = this.cboOperator.SelectedItem != null && this.cboOperator.SelectedItem.ToString() == "in";

                if (GlobalDrag.IsDiscrete())
                {
                    string discrete = GlobalDrag.AsDiscrete().Value;
                    if (true)
                    {
                        e.Handled = true;
                    }
                }
                if (GlobalDrag.IsTargetSet())
                {
                    GlobalDrag.DraggedTargetSet draggedField = GlobalDrag.AsTargetSet();

                    if (draggedField != null)
                    {
                        TargetSet set = new TargetSet(draggedField.TargetSet);
                        if (set != null)
                        {
                            if (set.elist.Count == 1) // only do single fields
                            {
                                List<string> values = set.elist[0].values; //discrete values
                                if (values != null)
                                {
                                    if (values.Count == 1)
                                    {
                                        e.Handled = true;
                                    }
                                    else
                                    if (values.Count > 1 & bIn == true)
                                    {
                                        e.Handled = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dropping onto the value list switches to manual text entry with multi-line input and
        /// forwards the drop to the text box handler, aimed at txtTarget.
        /// </summary>
        private void lstINFields_PreviewDrop(object sender, DragEventArgs e)
        {
            this.txtTarget.AcceptsReturn = true;
            this.txtTarget.Visibility = Visibility.Visible;
            this.lstINFields.Visibility = Visibility.Hidden;
            TextBoxPreviewDrop_Event(this.txtTarget, e);
        }

        private void lstINFields_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Inside the list, Ctrl+A pastes the clipboard text in place of the usual select-all.
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                PasteValues_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Replaces the target text with the raw clipboard text, shown in the tall box, then clears
        /// the list checkboxes and hides the list, which moves the "in" entry to manual mode.
        /// </summary>
        private void PasteValues_Click(object sender, RoutedEventArgs e)

        {
            if (Clipboard.ContainsText() == false) return;
            // Get the text in the cb
            string text = Clipboard.GetText();

            this.txtTarget.Visibility = Visibility.Visible;
            this.txtTarget.Height = 155;
            this.txtTarget.Text = Clipboard.GetText();
            ClearCheckboxes();
            this.lstINFields.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Unchecks the checkbox inside each list item that has a generated container; items with
        /// no container yet are skipped.
        /// </summary>
        private void ClearCheckboxes()
        {
            foreach (var item in lstINFields.Items)
            {
                var listBoxItem = lstINFields.ItemContainerGenerator.ContainerFromItem(item) as System.Windows.Controls.ListBoxItem;
                if (listBoxItem != null)
                {
                    CheckBox cb = FindVisualChild<CheckBox>(listBoxItem);
                    if (cb != null)
                    {
                        cb.IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Button handler that only unchecks the list checkboxes.
        /// </summary>
        private void ClearSelected_Click(object sender, RoutedEventArgs e)
        {
            ClearCheckboxes();
        }
    }
}
