/*
 * A parameter dialog whose constructor styles and scales the window, runs an optional
 * caller-supplied initializer, and focuses the prefix box once loaded. After it closes, the caller
 * reads cancelled, which only OK clears.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    public partial class IndexFromOverlapParams : Window
    {
        /// <summary>
        /// Starts true so that Cancel, the title-bar close button or any other close reports
        /// cancellation.
        /// </summary>
        public bool cancelled = true;

        // The formInitialize Action can access any field of the locator, ie: to access the prefix box: loc.ctlPrefix
        public IndexFromOverlapParams(Action<IndexFromOverlapParams> formInitialize)
        {
            InitializeComponent();
            UISystem.Style(this);

            Login.Scale(this, gmain);

            Closing += FormClosing;

            if (formInitialize != null)
            {
                // Runs after InitializeComponent, so named controls such as ctlPrefix already
                // exist.
                formInitialize(this);
            }

            Loaded += IndexFromOverlapParams_Loaded;
        }

        private void IndexFromOverlapParams_Loaded(object sender, RoutedEventArgs e)
        {
            ctlPrefix.Focus();
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Cleared before Close so it is already false when Closing handlers run.
            cancelled = false;
            this.Close();
        }
    }
}
