/*
 * Loads an AutoTest script from a file, lists its calls in a Script tab, and runs it against the
 * active project as many times as the thread box selects. Each finished run reports back through
 * OnTestComplete, which adds a result tab per run. The window stays disabled until the count of
 * outstanding runs reaches zero. A successful load must come before Run, since Run needs both
 * currentTest and the Script tab.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using System.Windows.Media;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AutoTestWindow.xaml
    /// </summary>
    public partial class AutoTestWindow : Window
    {
        private AutoTest currentTest;
        /// <summary>
        /// Runs still outstanding: Run sets it to the thread count and each completion decrements
        /// it.
        /// </summary>
        private int disableCount;
        /// <summary>
        /// Grid on the Script tab; result tabs are only added while it is non-null, that is, after
        /// a successful load.
        /// </summary>
        private DataGrid resultGrid;

        public AutoTestWindow()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, this.gmain);
            this.Closing += FormClosing;
        }

        void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        public void OnTestComplete(AutoTest tst)
        {
            // With three runs the count goes 3, 2, 1, 0, and the window re-enables on the third
            // completion.
            disableCount--;
            if (disableCount <= 0)
                IsEnabled = true;

            if(tst.GetResults() != null && resultGrid != null)
            {
                DataTable t = new DataTable();
                t.Columns.Add("Call");
                t.Columns.Add("Result");
                bool failed = false;
                // Calls and results are paired by index, so testResult needs at least as many
                // entries as testCalls.
                for (int i = 0; i < tst.testCalls.Count; i++)
                {
                    BsonDocument row = tst.testCalls[i] as BsonDocument;
                    string res = tst.testResult[i];
                    t.Rows.Add(new object[] { row["method"].AsString, res });
                    // Any result other than the exact text "No Error" turns this tab's label red.
                    if (res != "No Error")
                        failed = true;
                }
                DataGrid resultDisplay = new DataGrid();
                resultDisplay.IsReadOnly = true;
                TabItem item = new TabItem();
                Label testName = new Label();
                // The Script tab sits at index 0, so the first result tab is labelled "Result 1".
                testName.Content = "Result " + tabs.Items.Count.ToString();
                if (failed)
                    testName.Foreground = new SolidColorBrush(Colors.Red);
                else
                    testName.Foreground = new SolidColorBrush(Colors.DarkGreen);
                item.Header = testName;
                resultDisplay.ItemsSource = t.DefaultView;
                resultDisplay.Items.Refresh();
                item.Content = resultDisplay;
                tabs.Items.Add(item);
                tabs.Items.Refresh();
            }
        }

        private void Run()
        {

            if (tabs.Items.Count == 0 || currentTest == null)
                return;

            // Keeps only the Script tab at index 0 and drops result tabs from an earlier run.
            while(tabs.Items.Count > 1)
                tabs.Items.RemoveAt(1);

            // int.Parse throws if the box text is not a whole number.
            int threadCount = int.Parse(cbThreads.Text);
            disableCount = threadCount;
            IsEnabled = false; //Disable while testing is in progress.
            for (int i = 0; i < threadCount; i++)
            {
                // The first run uses the loaded test itself, and every further run uses a MakeCopy
                // of it.
                if (i == 0)
                    currentTest.Run(UISystem.activeproject);
                else
                    currentTest.MakeCopy().Run(UISystem.activeproject);
            }
        }

        private void Load_Click(object sender, MouseButtonEventArgs e)
        {
            if (BTools.OpenFile(out string file))
            {                
                currentTest = new AutoTest();
                if(currentTest.Load(file))
                {
                    // Strips the directory, so "tests\a.txt" is shown as "a.txt".
                    if (file.Contains("\\")) file = file.Substring(file.LastIndexOf("\\") + 1);
                    if (file.Contains("//")) file = file.Substring(file.LastIndexOf("\\") + 1);
                    currentTest.SetCompletionCallback(OnTestComplete);
                    txtFile.Text = file;                    
                    // Clearing all tabs puts the new Script tab at index 0, which both Run and the
                    // result numbering depend on.
                    tabs.Items.Clear();
                    resultGrid = new DataGrid();
                    resultGrid.IsReadOnly = true;
                    TabItem item = new TabItem();
                    item.Header = "Script";
                    item.Content = resultGrid;
                    DataTable t = new DataTable();
                    t.Columns.Add("Call");                    
                    foreach (BsonDocument row in currentTest.testCalls)
                    {
                        t.Rows.Add(new object[] { row["method"].AsString });
                    }

                    resultGrid.ItemsSource = t.DefaultView;
                    tabs.Items.Add(item);
                    tabs.Items.Refresh();
                }
                else
                {
                    // A failed load or a cancelled dialog resets this state, so Run returns at
                    // once.
                    txtFile.Text = "";
                    currentTest = null;
                    resultGrid = null;
                }
            }
            else
            {
                txtFile.Text = "";
                currentTest = null;
                resultGrid = null;
            }
        }

        private void bRun_Click(object sender, RoutedEventArgs e)
        {
            Run();
        }
    }
}
