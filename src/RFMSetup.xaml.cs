/*
 * Modal dialog that collects a table, three of its fields and a model name for the RFM run.
 * Picking a table refills the recency, frequency and value lists with that table's sorted field
 * names. OK copies the selections into public fields and closes the dialog. The fields start empty
 * and are emptied again on bad input, and the caller reads empty fields as a reason to stop. A
 * filter box also accepts drops into a target set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using BCCL;
using BCommon;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for RFMSetup.xaml
    /// </summary>
    public partial class RFMSetup : Window
    {


        RDatabase dataBase;

        /// <summary>
        /// These stay empty until OK succeeds, so closing the window any other way leaves them
        /// empty.
        /// </summary>
        public string table = "";
        public string recency = "";
        public string frequency = "";
        public string value = "";

        public string modelName = "";

        private TargetSet targetSet = new TargetSet();

        public RFMSetup()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);

            PopultateCombos();
            // The default name comes from the clock: Ticks % 10000 gives 0 to 9999, so a value
            // such as 4821 yields M4821.
            modelName = "M" + (DateTime.Now.Ticks % 10000);


        }
        private void PopultateCombos()
        {

            dataBase = UIStructure.database;

            BTools.FillSortedTableCombo(cboTable, dataBase, false);

        }

        /// <summary>
        /// An unselected combo gives a null SelectedItem, so ToString throws. The catch then clears
        /// every field, restores a default name and keeps the dialog open.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                modelName = txtName.Text.Trim();
                table = cboTable.SelectedItem.ToString();
                recency = cboRecency.SelectedItem.ToString();
                frequency = cboFrequency.SelectedItem.ToString();
                value = cboValue.SelectedItem.ToString();

                this.Close();
            }
            catch
            {
                table = "";
                recency = "";
                frequency = "";
                value = "";
                modelName = "M" + (DateTime.Now.Ticks % 10000);
                MessageDialog.Show("", "Bad Configuration");
            }
        }

        #region Target Filter Drop box

        private void txtFilter_Drop(object sender, DragEventArgs e)
        {
            try
            {
               
                // The set is reset first, so each drop replaces the previous filter instead of
                // adding to it.
                targetSet.Reset();
                targetSet.DropWithLogic("or");

                txtFilter.Text = "Filtered";
                BTools.FlashFilterBox(base.Dispatcher, txtFilter);

                txtFilter.ToolTip = targetSet.GetAsString(0);
            }
            catch (Exception fe)
            {

                // A failed drop falls back to no filter, so the box text and the set agree.
                targetSet.Reset();

                txtFilter.Text = "[No Filter]";
                txtFilter.ToolTip = "";
            }

        }

        private void btnResetFilter_Click(object sender, RoutedEventArgs e)
        {

            targetSet.Reset();

            txtFilter.Text = "[No Filter]";
            txtFilter.ToolTip = "";

        }


        private void txtFilter_DragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Handling the preview drag-over stops the TextBox's built-in text drag handling from
        /// taking the drag, so drops that are not text still reach txtFilter_Drop.
        /// </summary>
        private void txtFilter_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }


        #endregion

        private void cboTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox[] fcomboboxes;
            fcomboboxes = new ComboBox[] { cboFrequency, cboRecency, cboValue };

            foreach (ComboBox cb in fcomboboxes)
            {
                // The field lists are cleared first so a table change never leaves fields from the
                // old table; their selections become null until the user picks again.
                cb.Items.Clear();
            }

          
            if ( cboTable.SelectedValue != null )
            {
                if (dataBase != null)
                {
                    string tn = cboTable.SelectedValue.ToString();

                    RTable t1 = dataBase.FindTable(tn);

                    // An unknown table leaves all three lists empty.
                    if ( t1 != null )
                    { 
                        foreach (ComboBox cb in fcomboboxes)
                        { 
                            foreach (RField rf in t1.GetSortedFields(false))
                            {
                                cb.Items.Add(rf.name);
                            }
                        }
                    }
                    


                }
            }

        }
    }
}
