/*
 * Shows text in a styled window: a plain string, a list of lines, a report of API calls, or
 * pretty-printed BSON. Every constructor hooks FormClosing, which can turn closing into hiding and
 * then hands focus back to the main window. A control can also be attached. Its dataset text then
 * replaces the contents, flattened to one line. UpdateIfControl refreshes it when that same
 * control reports a change.
 */
using BCommon;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for Notepad.xaml
    /// </summary>
    public partial class Notepad : Window
    {
        private List<Proxy.ARaw> calls = null;
        /// <summary>
        /// When true, closing only hides the window, so this instance and its text can be shown
        /// again; it is set only through SetHideOnClose.
        /// </summary>
        private bool hideOnClose = false;
        /// <summary>
        /// Control whose dataset text is mirrored; when it is null, a refresh clears the box.
        /// </summary>
        private IFormControl attached;

        public Notepad(string content)
        {
            InitializeComponent();
            UISystem.Style(this);
            txtText.Text = content;
            this.Closing += FormClosing;
        }

        public void SetText(string s)
        {
            txtText.Text = s;
        }

        /// <summary>
        /// Appends CRLF after every item, including the last: ["a","b"] gives "a\r\nb\r\n". A null
        /// or empty list gives an empty string.
        /// </summary>
        public static string ListToString(List<string> list)
        {
            string s = "";
            if (list != null)
            {
                foreach (var item in list)
                {
                    s += item + "\r\n";
                }
            }
            return s;
        }

        /// <summary>
        /// The separator starts empty and becomes a comma after the first item, so commas fall only
        /// between items: ["a","b"] gives "a,b", and a null list gives "".
        /// </summary>
        public static string ListToCSVString(List<string> list)
        {
            string s = "";
            string ss = "";
            if (list != null)
            {
                foreach (var item in list)
                {
                    s += ss + item;
                    ss = ",";
                }
            }
            return s;
        }

        public Notepad(List<string> list)
        {
            InitializeComponent();
            UISystem.Style(this);
            txtText.Text = ListToString(list);
            this.Closing += FormClosing;
        }

        public Notepad(List<Proxy.ARaw> calls)
        {
            InitializeComponent();
            UISystem.Style(this);
            this.Closing += FormClosing;
            this.calls = calls;
            string text = "";
            // With a null list the text box keeps whatever text it started with.
            if (calls != null)
            {
                foreach (var item in calls)
                {
                    string t = "";
                    // Each call becomes one line starting with OK or FAIL and the request's name;
                    // a failure also appends its error report.
                    if (item.Succeeded())
                    {
                        t = "OK: " + BMongoTools.GetString(item.request, "name");
                    }
                    else
                    {
                        t = "FAIL: " + BMongoTools.GetString(item.request, "name") + " - " + item.ReportErrors("");
                    }
                    text = text + t;
                    // CRLF is added only when the line does not already end with \n, so a report
                    // that ends in a newline gets no blank line after it.
                    if (!t.EndsWith("\n"))
                    {
                        text += "\r\n";
                    }
                }
                txtText.Text = text;
            }
        }

        public Notepad(MongoDB.Bson.BsonArray bson)
        {
            InitializeComponent();
            UISystem.Style(this);
            this.Closing += FormClosing;
            if (bson != null)
            {
                txtText.Text = "Loading.......";
                // Pretty-printing is queued on the dispatcher, so the constructor returns with the
                // placeholder shown and the formatted text replaces it when the queued work runs.
                Dispatcher.BeginInvoke(() =>
                {
                    txtText.Text = BTools.PrettyPrint(bson.ToString());
                });
            }
        }

        public Notepad(BsonDocument bson)
        {
            InitializeComponent();
            UISystem.Style(this);
            this.Closing += FormClosing;
            txtText.Text = "Loading.......";
            Dispatcher.BeginInvoke(() =>
            {
                txtText.Text = BTools.PrettyPrint(bson.ToString());
            });
        }

        /// <summary>
        /// With hideOnClose set, the close is cancelled and the window is hidden instead; in both
        /// cases focus goes back to the main window if one exists.
        /// </summary>
        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (hideOnClose)
            {
                Visibility = Visibility.Hidden;
                e.Cancel = true;
            }
            if (MainWindow.main != null)
            {
                MainWindow.main.Focus();
            }
        }

        internal string GetText()
        {
            return txtText.Text.Trim();
        }

        internal void SetHideOnClose()
        {
            hideOnClose = true;
        }

        internal void SetAttachedControl(IFormControl ifc)
        {
            attached = ifc;
            UpdateAttachedText();
        }

        private void UpdateAttachedText()
        {
            if (attached != null)
            {
                // Carriage returns and line feeds each become a space, so the dataset text shows
                // on one line.
                txtText.Text = attached.IFCGetDatasetAsText().Replace('\r', ' ').Replace('\n', ' ');
            }
            else
            {
                txtText.Text = "";
            }
        }

        public void UpdateIfControl(IFormControl ifc)
        {
            // Refreshes only when the notifying control is the same instance as the attached one;
            // notices from any other control are ignored.
            if (attached != null && attached == ifc)
            {
                UpdateAttachedText();
            }
        }

    }
}
