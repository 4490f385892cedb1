/*
 * Dialog that edits a profile's name, row limit, row-limit mode and sort mode in place. The
 * constructor copies those values into the controls. OK writes them back into the same AGenProfile
 * object and sets hasChanged, while Cancel leaves the profile untouched. Closing by any route
 * returns focus to the main window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BCCL;
using BCommon;
using MelvaVex.Proxy;
using System.ComponentModel;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for MultiProfileOptions.xaml
    /// </summary>
    public partial class MultiProfileOptions : Window
    {

        /// <summary>
        /// Only OK sets this to true; Cancel, or closing a new dialog from the title bar, leaves it
        /// false.
        /// </summary>
        public bool hasChanged;
        private AGenProfile genProfile;

        public MultiProfileOptions(AGenProfile _gp )
        {

            this.genProfile = _gp;
                       
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);

            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);

            txtName.Text = genProfile.name;

            RowLimit.Text = genProfile.limitRows.ToString();
            // Mode values are used as combo indexes here and are copied back the same way in
            // OK_Click.
            RowLimitMode.SelectedIndex = genProfile.rowLimitMode;
            SortMode.SelectedIndex = genProfile.sortMode;

            List<string> tpu = new List<string>();
            tpu.Add("");
            try
            {
                foreach (RTable rt in UIStructure.database.GetSortedTables(false))
                {

                    tpu.Add(rt.name);

                }
            }
            catch
            {

            }

        }

        private void FormClosing(object sender,
       CancelEventArgs e)
        {
            // Runs on every close, whether through OK, Cancel or the title bar.
            MainWindow.main.Focus();

        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            hasChanged = false;
            this.Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {

            // 0 is passed as the fallback for the row limit.
            genProfile.limitRows = BTools.GetIntOrDefault(RowLimit.Text, 0);
            genProfile.name = txtName.Text.Trim();
            genProfile.rowLimitMode = RowLimitMode.SelectedIndex;
            genProfile.sortMode = SortMode.SelectedIndex;

            hasChanged = true;
            this.Close();
        }


    }
}
