/*
 * Lets the user browse subdirectories under the server-side %DATAPATH% location and pick one,
 * leaving the chosen relative path in returnValue for the caller to read after the window closes.
 * Each navigation step appends to or trims subDirectory and asks the server for that folder's
 * listing. The reply arrives in Command_Complete, which rebuilds root and rebinds the list.
 * returnValue stays null when the window is closed through Cancel, so a null result means nothing
 * was chosen.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;


using BCommon;

using MelvaVex.BCommon;
using MelvaVex.Proxy;

namespace MelvaVex
{
    public partial class RemoteDirectoryOnly : Window
    {
        /// <summary>
        /// Shared base for listing entries; name holds the path text exactly as the server returned
        /// it.
        /// </summary>
        private class RDirEntry
        {
            public string name;

            /// <summary>
            /// Shows only the last path segment by scanning back from the end for a slash or
            /// backslash and returning what follows it, e.g. "data/sales/east" gives "east". A name
            /// with no separator, or whose only separator is at index 0, is returned whole.
            /// </summary>
            public override string ToString()
            {
                int n = name.Length - 1;
                while (n >= 0)
                {
                    if (name[n] == '\\' || name[n] == '/') break;
                    n--;
                }
                if (n > 0)
                {
                    return name.Substring(n + 1);
                }
                return name;
            }
        }

        private class RFile : RDirEntry
        {
            public RFile(string s)
            {
                name = s;
            }
        }

        private class RDirectory : RDirEntry
        {
            public List<RFile> files = new List<RFile>();
            public List<RDirectory> directories = new List<RDirectory>();

            public RDirectory() { }
            public RDirectory(string s)
            {
                name = s;
            }
        }

        /// <summary>
        /// Listing currently shown; null until the first server reply arrives, which is why the
        /// constructor's Refresh shows nothing.
        /// </summary>
        private RDirectory root;

        public string returnValue;
        /// <summary>
        /// Path relative to %DATAPATH%, either empty or ending in "/", e.g. "sales/east/".
        /// </summary>
        public string subDirectory = "";

        public RemoteDirectoryOnly()
        {
            InitializeComponent();
            //initializing stuff
            UISystem.Style(this);
            Login.Scale(this, gmain);

            Closing += FormClosing;
            returnValue = null;
            ReadDirectory("%DATAPATH%", subDirectory);
            Refresh();

        }

        private void ReadDirectory(string baseDir, string subDir)
        {
            AGetDirectoryEx command = new AGetDirectoryEx(baseDir, subDir);
            command.ExecuteOnThread(Command_Complete);
            return;
        }

        /// <summary>
        /// Callback for AGetDirectoryEx. A failed call still replaces root, with an empty directory
        /// and no ".." entry, so the list goes blank rather than keeping the previous folder.
        /// </summary>
        private void Command_Complete(ABase _call)
        {
            RDirectory r = new RDirectory();
            {
                AGetDirectoryEx call = (AGetDirectoryEx)_call;
                if (call.success)
                {
                    foreach (string s in call.fileList)
                    {
                        r.files.Add(new RFile(s));
                    }
                    // Inserted ahead of the real subdirectories so it is always the first row
                    // after a successful read.
                    r.directories.Add(new RDirectory(".."));
                    foreach (string s in call.directorylist)
                    {
                        RDirectory d = new RDirectory(s);
                        r.directories.Add(d);
                    }
                }
            }
            root = r;
            Refresh();
        }

        private void Refresh()
        {
            if (root != null)
            {
                lstDirectories.ItemsSource = root.directories;
                lstDirectories.Items.Refresh();
            }
        }


        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            Open();
        }

        /// <summary>
        /// The result is the current folder, plus the selected subdirectory name and "/" when
        /// something other than ".." is selected, e.g. subDirectory "sales/" with "east" selected
        /// gives "sales/east/".
        /// </summary>
        private void Open()
        {
            returnValue = subDirectory;
            if (lstDirectories.SelectedItem != null)
            {
                if (!lstDirectories.SelectedItem.ToString().StartsWith("."))
                {
                    returnValue += (lstDirectories.SelectedItem.ToString()) + "/";
                }
            }
            Close();
        }

        private void lstDirectories_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RDirectory rd = lstDirectories.SelectedItem as RDirectory;
            if (rd != null)
            {
                if (rd.name == "..")
                {
                    if (subDirectory == "") return;
                    // Steps up one level by dropping the last segment. For "sales/east/", n starts
                    // on the final slash and moves back to the slash after "sales", so p becomes
                    // "sales/". For "sales/", the loop reaches 0 without a match and p becomes "",
                    // the root.
                    int n = subDirectory.Length - 1;
                    while (n > 0)
                    {
                        n--;
                        if (subDirectory[n] == '\\' || subDirectory[n] == '/') break;
                    }
                    string p = subDirectory.Substring(0, n);
                    if (p != "") p += "/";
                    subDirectory = p;
                    ReadDirectory("%DATAPATH%", subDirectory);
                }
                else
                {
                    subDirectory += rd.ToString() + "/";
                    ReadDirectory("%DATAPATH%", subDirectory);
                }
                Refresh();
                return;
            }
        }

        private void lstFiles_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Open();
        }
    }
}
