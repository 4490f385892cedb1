/*
 * A WPF dialog that collects a primary table, a field from that table, a foreign table, a new
 * field name and an optional filter. It then either runs a copy-down through API.CopyDown or, when
 * opened for a script entry, writes those choices back into the entry's BSON and passes it to the
 * script runner. The constructors differ only in how they prefill the controls. Picking a primary
 * table refills the field combo, so the table must be chosen before the field. SetBusy locks the
 * inputs while the copy-down call runs, and the call's callback unlocks them.
 */
using BCommon;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelvaVex.Proxy;
using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AddCopyDown.xaml
    /// </summary>
    public partial class AddCopyDown : Window
    {
        /// <summary>
        /// Taken from UIStructure.database in PopultateCombos; when it is null the table combos
        /// stay empty and no field list can be filled.
        /// </summary>
        RDatabase dataBase;
        bool busy = false;
        private ScriptRunnerControl scriptRunnerControl;
        /// <summary>
        /// When this is non-null the build button saves to the script entry instead of running a
        /// copy-down.
        /// </summary>
        private ScriptRunnerControl.ScriptEntry referencedScript;
        /// <summary>
        /// Set to true only while BuildFromBson fills the controls, and cleared in its finally
        /// block even if loading throws.
        /// </summary>
        bool noCalculate = false;

        public AddCopyDown()
        {
            Setup();
        }

        void Setup()
        {
            InitializeComponent();
            UISystem.Style(this);
            txtName.TranslateSpaceOn();
            Login.Scale(this, gmain);
            PopultateCombos();
            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);
            SetBusy(false);
            cboPrimaryField.ComboAcceptsFields();
            cboPrimaryTable.ComboAcceptsTables();
            cboForeignTable.ComboAcceptsTables();
            cboPrimaryTable.Focus();
            this.helpControl.SetContextHelp(this.GetType().Name);
        }

        /// <summary>
        /// Repeats the Setup steps but does not move focus or set context help. The primary table
        /// is set before the field because that selection refills the field list. The new name
        /// defaults to the source field's name.
        /// </summary>
        public AddCopyDown(RField selected, RTable rTable)
        {
            InitializeComponent();
            UISystem.Style(this);
            txtName.TranslateSpaceOn();
            Login.Scale(this, gmain);
            PopultateCombos();
            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);
            SetBusy(false);
            cboPrimaryField.ComboAcceptsFields();
            cboPrimaryTable.ComboAcceptsTables();
            cboForeignTable.ComboAcceptsTables();
            cboForeignTable.SelectedItem = rTable.name;
            cboPrimaryTable.SelectedItem = selected.table.name;
            cboPrimaryField.SelectedItem = selected.name;
            txtName.Text = selected.name;
        }

        /// <summary>
        /// The keys match what Button_Click writes: "targetTable" is the foreign table, "p2" the
        /// primary table and "p1" the field. Any exception stops loading without a message, so
        /// controls after the failing key keep their defaults.
        /// </summary>
        void BuildFromBson(BsonDocument doc)
        {
            try
            {
                noCalculate = true;
                txtName.Text = doc.GetString("name");
                if (doc.Contains("dataSet"))
                {
                    filterBox.SetDataSet(new TargetSet(doc["dataSet"].AsBsonDocument), false);
                }
                cboForeignTable.SelectedItem = doc.GetString("targetTable");
                cboPrimaryTable.SelectedItem = doc.GetString("p2");
                cboPrimaryField.SelectedItem = doc.GetString("p1");
            }
            catch
            {
            }
            finally
            {
                noCalculate = false;
            }
        }

        public AddCopyDown(BsonDocument creator)
        {
            Setup();
            BuildFromBson(creator);

        }
        /// <summary>
        /// The button is relabelled "Save", which matches the save-only branch Button_Click takes
        /// when referencedScript is set.
        /// </summary>
        public AddCopyDown(ScriptRunnerControl _scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry _referencedScript)
        {
            scriptRunnerControl = _scriptRunnerControl;
            referencedScript = _referencedScript;
            Setup();
            try
            {
                this.btnBuild.Content = "Save";
                BsonDocument doc = referencedScript.bson;
                BuildFromBson(doc);
            }
            catch
            {
            }
        }

        void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        /// <summary>
        /// Both table combos get the same sorted list of table names, while the field combo is
        /// filled later by cboPrimaryTable_SelectionChanged.
        /// </summary>
        void PopultateCombos()
        {
            dataBase = UIStructure.database;
            foreach (ComboBox c in new ComboBox[] { cboPrimaryTable, cboForeignTable })
            {
                c.Items.Clear();
                if (dataBase != null)
                {
                    foreach (RTable t in dataBase.GetSortedTables(false))
                    {
                        c.Items.Add(t.name.ToString());
                    }
                }
            }
        }



        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string name = txtName.Text.Trim();
                string targetTable = cboPrimaryTable.Text.Trim();
                string foreignTable = cboForeignTable.Text.Trim();
                string field = cboPrimaryField.Text.Trim();
                // In save mode nothing is validated and no API call is made. The window closes
                // even if writing the BSON or the update throws.
                if (referencedScript!=null)
                {
                    try
                    {
                        referencedScript.bson["name"] = txtName.Text.Trim();
                        // Null is passed when the filter box is empty, so an empty filter is not
                        // stored as a data set.
                        referencedScript.bson.SetOrRemove("dataSet", filterBox.IsEmpty() ? null : filterBox.targetSet.Serialize());
                        referencedScript.bson["targetTable"] = foreignTable;
                        referencedScript.bson["p1"] = field;
                        referencedScript.bson["p2"] = targetTable;
                        scriptRunnerControl.ExternalUpdate(referencedScript);
                    }
                    catch
                    {
                        
                    }
                    this.Close();
                    return;
                }
                // The new field is created in the foreign table, so an existing field with that
                // name there must be confirmed for replacement.
                if (API.FieldExists(UISystem.activeproject, foreignTable, name))
                    if (MessageDialog.Show("", "Are you sure you want to replace field?", "Replace") != MessageBoxResult.OK)
                    {
                        SetBusy(false);
                        return;
                    }
                SetBusy(true);


                // Arguments are passed in this order: primary table, source field, foreign table,
                // new name, then the filter or null. The callback unlocks the form, and on success
                // it registers the new field on the foreign table.
                API.CopyDown(UISystem.activeproject, targetTable, field, foreignTable, name, filterBox.IsEmpty() ? null:  filterBox.targetSet, true, (ABase _call) =>
                {
                    SetBusy(false);
                    ACopyDown copyDown = (ACopyDown)_call;
                    if (copyDown.Succeeded())
                    {
                        MessageDialog.Show("", "Copy Down successful");
                        copyDown.AddedFieldLikeObject(foreignTable, name);
                    }
                    else
                        MessageDialog.Show("", copyDown.ReportErrors(""));
                });
            }
            catch
            {
                // Any exception while reading the inputs or starting the call shows one generic
                // message and unlocks the form.
                MessageDialog.Show("", "Bad Configuration");
                SetBusy(false);
                return;
            }
        }

        void SetBusy(bool v)
        {
            this.busy = v;
            cboPrimaryTable.IsEnabled = !v;
            cboForeignTable.IsEnabled = !v;
            cboPrimaryField.IsEnabled = !v;
            txtName.IsEnabled = !v;
            btnBuild.IsEnabled = !v;
            filterBox.IsEnabled = !v;
            // The title shows "Copy Down-Busy" while locked and "Copy Down" otherwise.
            this.Title = "Copy Down" + (v ? "-Busy" : "");
        }

        private void cboPrimaryTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The field list is cleared first so fields from a previously chosen table never stay.
            // With no selection the combo is left empty but enabled.
            foreach (ComboBox c in new ComboBox[] { cboPrimaryField })
            {
                c.IsEnabled = true;
                c.Items.Clear();
                if (cboPrimaryTable.SelectedValue == null)
                    return;
                string s = cboPrimaryTable.SelectedValue.ToString();
                if (dataBase != null)
                {
                    RTable t = dataBase.FindTable(s);
                    if (t != null)
                    {
                        c.FillSortedFieldCombo(t);
                    }
                }
            }
        }

        private void expander_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The help panel is kept 30 units shorter than the expander's actual height.
            this.helpControl.Height = expander.ActualHeight - 30;
        }
    }
}
