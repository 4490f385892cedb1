/*
 * Lets the user browse a remote folder listing and pick a file, several files or a directory.
 * ReadDirectory requests one folder of the chosen area (%DATAPATH% or %SHAREDDATAPATH%, set by
 * cbSource) through AGetDirectoryEx. It turns the answer into an RDirectory holding RFile and
 * RDirectory rows, stores it in root, and Refresh binds root to the two grids. Double-clicking a
 * directory rewrites subDirectory, the shared relative path, and reloads; Open, InArea and
 * GetFileList then build the result from subDirectory plus the selection. The directory search
 * typed in each folder is remembered in searchBase/searchValue and restored when that folder is
 * entered again.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GallaRio;
using System.Threading.Tasks;
using BCommon;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.GridView.SearchPanel;
using MelvaVex.Proxy;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Runtime.CompilerServices;

namespace MelvaVex
{
    public partial class RemoteDirectoryEx : Window
    {
        /// <summary>
        /// Display name of a listing row: ToString keeps only the part after the last '\\' or '/',
        /// so "a/b.txt" shows as "b.txt", and a name with no separator is returned unchanged. Open,
        /// GetFileList and directory navigation all build paths from this short name.
        /// </summary>
        class RDirEntry { 
            public string name;
            public override string ToString() {
                int sl = name.Length - 1;
                for (; sl >= 0; sl--) {
                    if (name[sl] == '\\' || name[sl] == '/') break;
                }
                if (sl > 0) {
                    return name.Substring(sl + 1);
                }
                return name;
            }
        }

        /// <summary>
        /// A file row. Length and date stay 0 and "" when the listing carries no sizes or dates.
        /// Selected is the per-row flag GetFileList reads.
        /// </summary>
        class RFile : RDirEntry
        {
            long length = 0;
            string date = "";
            public RFile(string s) {
                name = s;
            }
            public RFile(string s, long flen, string fdate) : this(s) {
                name = s;
                length = flen;
                date = fdate;
            }
            public string File { 
                get { return ToString();}
            }
            public string Date{
                get{return date;}
            }
            public long Length {
                get { return length;}
            }
            public Boolean Selected { get; set; }
        }
        /// <summary>
        /// A directory row, and also the container for one loaded folder: root's files and
        /// directories lists are what the grids bind to.
        /// </summary>
        class RDirectory : RDirEntry
        {
            public List<RFile> files = new List<RFile>();
            public List<RDirectory> directories = new List<RDirectory>();
            public RDirectory() {

            }
            public RDirectory(string s) {
                name = s;
            }
            public string Directory { 
                get { return ToString();}
            }
        }

        /// <summary>
        /// Stays true until the constructor ends, so cbSource_SelectionChanged ignores selection
        /// changes raised while the window is being built.
        /// </summary>
        private bool loading = true;
        /// <summary>
        /// Set only by Cancel_Click; GetFileList then returns null.
        /// </summary>
        private bool cancelled = false;
        RDirectory root = null;
        /// <summary>
        /// Current folder relative to the area, "" for its top; folders entered by double-click end
        /// in '/', e.g. "a/b/".
        /// </summary>
        public string subDirectory = "";
        public string returnValue = null;
        string lastlstDirectories;
        string lastlstFiles;
        string initialSearch = "";
        Boolean isMultiSelect = false;
        Boolean isDirOnly = false;
        /// <summary>
        /// Parallel lists: searchValue[i] is the last directory search typed while searchBase[i]
        /// was the current folder.
        /// </summary>
        List<string> searchBase = new List<string>();
        List<string> searchValue = new List<string>();
        RadGridView lstFiles = null;
        /// <summary>
        /// File search text saved before each reload and put back by Refresh, so the file filter
        /// carries over between folders.
        /// </summary>
        string lastFileSearch = "";

        public RemoteDirectoryEx(string lastSub, string _initialSearch = "", string _excludeFilters = "", bool MuliSelect = false, bool DirOnly = false, string lastSelectedFile = "")
        {
            this.isMultiSelect = MuliSelect;
            this.isDirOnly = DirOnly;
            this.initialSearch = _initialSearch;
            InitializeComponent();
            UISystem.Style(this);
            initTitle = this.Title;
            // Row 0 is collapsed to zero height unless the login's feature list contains 17.
            if (!Proxy.ASystemLogin.features.Contains(17))
                row0Height.Height = new GridLength(0);
            orgTitle = this.Title;
            this.singleLstFiles.Visibility = Visibility.Hidden;
            this.multiLstFiles.Visibility = Visibility.Hidden;

            // Both grids start hidden; lstFiles points at the one the mode uses, and ReadDirectory
            // makes it visible after a load.
            if (isMultiSelect) lstFiles = multiLstFiles; else lstFiles = singleLstFiles;
            if (DirOnly) {
                this.lblFiles.Visibility = Visibility.Hidden;
                this.fileGrid.Visibility = Visibility.Hidden;
                Grid.SetColumnSpan(this.dirGrid, 3);
            }
            // A given lastSub wins. Otherwise the folder of lastSelectedFile is used: for
            // "%DATAPATH%a/b/f.txt" the text after the last '%' is "a/b/f.txt", and cutting at the
            // last '/' leaves "a/b". Any error leaves subDirectory as "".
            if (lastSub != null) subDirectory = lastSub;
            else
                if (lastSelectedFile != null && lastSelectedFile != "")
                try {
                    if (lastSelectedFile.Contains("%")) lastSelectedFile = lastSelectedFile.Substring(lastSelectedFile.LastIndexOf("%") + 1);
                    if (lastSelectedFile.Contains("/")) lastSelectedFile = lastSelectedFile.Substring(0, lastSelectedFile.LastIndexOf("/"));
                    subDirectory = lastSelectedFile;
                } catch { }

            Login.Scale(this, gmain);
            Closing += FormClosing;

            returnValue = null;
            // Index 0 of cbSource selects %DATAPATH%, any other index selects %SHAREDDATAPATH%;
            // every folder load repeats this choice.
            ReadDirectory(this.cbSource.SelectedIndex == 0 ? "%DATAPATH%" : "%SHAREDDATAPATH%", this.subDirectory);
            Refresh();
            lstDirectories.Visibility = Visibility.Hidden;
            this.lstFiles.Visibility = Visibility.Hidden;
            this.Loaded += RemoteDirectoryEx_Loaded;
            lstDirectories.Searched += LstDirectories_Searched;
            // The window takes 55% of the main rectangle's size, with half that width in
            // directory-only mode. If the main window cannot be read, the XAML size is kept.
            try {
                if (isDirOnly)
                    this.Width = MainWindow.main.MainRectangle.ActualWidth * 0.55 / 2;
                else
                    this.Width = MainWindow.main.MainRectangle.ActualWidth * 0.55;
                this.Height = MainWindow.main.MainRectangle.ActualHeight * 0.55;
            } catch {}
            loading = false;
        }

        public string GetFileSearchPanelText() {
            var srch = lstFiles.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
            if (srch != null) {
                TextBox txt = srch.ChildrenOfType<TextBox>().FirstOrDefault();
                if (txt != null) {
                    return txt.Text.Trim();
                }
            }
            return "";
        }

        public string GetDirSearchPanelText() {
            var srch = lstDirectories.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
            if (srch != null) {
                TextBox txt = srch.ChildrenOfType<TextBox>().FirstOrDefault();
                if (txt != null) {
                    return txt.Text.Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Does nothing if the search panel or its text box does not exist yet.
        /// </summary>
        public void SetSearchWidth(RadGridView grd) {
            var srch = grd.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
            if (srch != null) {
                TextBox txt = srch.ChildrenOfType<TextBox>().FirstOrDefault();
                if (txt != null) {
                    txt.MinWidth = 1000;
                }
            }
        }

        /// <summary>
        /// Records a non-empty directory search under the current folder, replacing an earlier one
        /// for that folder. Clearing the search leaves the stored value in place.
        /// </summary>
        void LstDirectories_Searched(object sender, GridViewSearchedEventArgs e) {
            if (e.SearchText != "") {
                string s = this.GetDirSearchPanelText();
                int loc = searchBase.IndexOf(this.subDirectory);
                if (loc == -1) {
                    searchBase.Add(this.subDirectory);
                    searchValue.Add(e.SearchText);
                }
                else
                    searchValue[loc] = e.SearchText;
            }
        }
        void RemoteDirectoryEx_Loaded(object sender, RoutedEventArgs e)
        {
            lstDirectories.ShowSearchPanel = true;
            lstFiles.ShowSearchPanel = true;
            // Waits 200 ms off the UI thread, then posts back through the Dispatcher, so the
            // search panels just switched on have time to appear before their text boxes are sized
            // and filled. Errors are ignored.
            Task tsk = Task.Factory.StartNew(() => {
                Thread.Sleep(200);
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                       
                        SetSearchWidth(lstFiles);
                        SetSearchWidth(lstDirectories);
                        SetDirectorySearchText("");
                        SetFileSearchText(initialSearch);
                    }
                    catch { }

                }));
            });
        }
        
        private void ReadDirectory(string baseDir, string subDir)
        {
            // Saves the file filter before the grids are rebound, for Refresh to restore.
            lastFileSearch = this.GetFileSearchPanelText();
            // The window stays disabled until the completion delegate's finally block runs.
            this.IsEnabled = false;
                BTools.BusyThenWaitForRendered();
                
                    this.Title = initTitle + " : " + subDir;
                AGetDirectoryEx dirList = new AGetDirectoryEx(baseDir, subDir);
            dirList.ExecuteOnThread(
                             delegate (ABase _call)
                 {
                     try
                     {
                         AGetDirectoryEx tmp = (AGetDirectoryEx)_call;
                         // A fresh container replaces root, so a failed call leaves both grids
                         // empty, without even the ".." row.
                         RDirectory _root = new RDirectory();
                             if (tmp.success)
                             {
                                 for (int i = 0; i < tmp.fileList.Count; i++)
                                 {
                                     string date = "";
                                     long len = 0;
                                     string fn = tmp.fileList[i];
                                     // fileDate and fileLength are read at the same index as
                                     // fileList, and only when the call reports having them.
                                     if (tmp.HasLengthAndDate()) {
                                         date = tmp.fileDate[i];
                                         len = tmp.fileLength[i];
                                     }
                                     _root.files.Add(new RFile(fn, len, date));
                                 }
                                 // ".." is always the first directory row after a successful load;
                                 // lstDirectories_MouseDoubleClick treats it as the step up.
                                 _root.directories.Add(new RDirectory(".."));
                                 foreach (string dir in tmp.directorylist)
                                 {
                                     RDirectory rd = new RDirectory(dir);
                                     _root.directories.Add(rd);
                                 }
                             }
                             root = _root;
                             Refresh();
                     }
                     catch
                     { }
                     finally
                     {
                         // Runs on success, failure or exception alike: it re-enables the window,
                         // hides the busy labels and shows the grids, showing the file grid only
                         // when not in directory-only mode.
                         this.IsEnabled = true;
                         BTools.WaitForRenderedThenDone();
                         lblBusy1.Visibility = Visibility.Hidden;
                         lblBusy2.Visibility = Visibility.Hidden;
                                lstDirectories.Visibility = Visibility.Visible;
                                if (!isDirOnly) 
                                     lstFiles.Visibility = Visibility.Visible;
                     }
                 }
                );
        }

        private void Refresh()
        {
            // Before root is first set this does nothing; afterwards it binds root's current
            // lists, rebinds them and restores the saved file filter.
            if (root != null)
            {
                this.lstDirectories.ItemsSource = root.directories;
                this.lstFiles.ItemsSource = root.files;
                this.lstDirectories.Rebind();
                this.lstFiles.Rebind();
                SetFileSearchText(lastFileSearch);
            }
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            Close();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            Open();
        }

        string initTitle;
        private string orgTitle;
        /// <summary>
        /// With files, the result is subDirectory + "/" + the selected name, and the slash is added
        /// only if missing. With no selection the result is the directory itself. In directory-only
        /// mode a "/" is added before the name when subDirectory is not "" and lacks a trailing
        /// '/'.
        /// </summary>
        private void Open()
        {
            returnValue = subDirectory;
            if (!isDirOnly)
            {
                if (this.lstFiles.SelectedItem != null)
                {
                    // With subDirectory "" this still adds a slash, giving "/f.txt"; InArea trims
                    // that leading slash.
                    if (!returnValue.EndsWith("/"))
                        returnValue += "/";
                    returnValue += this.lstFiles.SelectedItem.ToString();
                }
            }
            else
            {
                if (this.lstDirectories.SelectedItem != null)
                {
                    // The top folder gets no slash here, so "" plus "x" is "x", while "a/" plus
                    // "x" is "a/x".
                    if (returnValue != "" && !returnValue.EndsWith("/"))
                        returnValue += "/";
                    returnValue += this.lstDirectories.SelectedItem.ToString();
                }
            }
            Close();
        }

        private void lstDirectories_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RDirectory rd = this.lstDirectories.SelectedItem as RDirectory;
            if (rd != null)
            {
                if (rd.name == "..")
                {
                    // ".." at the top folder does nothing.
                    if (subDirectory == "")
                    {
                        return;
                    }
                    // Drops the last path part. The loop decrements before testing, which skips a
                    // trailing '/', and stops at the previous separator or at index 0. For "a/b/"
                    // it stops at 1 and gives "a/"; for "a/" it reaches 0 and gives "".
                    int loc = subDirectory.Length - 1;
                    while (loc > 0){
                        loc--;
                        if (subDirectory[loc] == '\\' || subDirectory[loc] == '/')
                            break;
                    }
                    string sub = subDirectory.Substring(0, loc);
                    if (sub != "") sub += "/";
                    subDirectory = sub;
                    ReadDirectory(this.cbSource.SelectedIndex == 0 ? "%DATAPATH%" : "%SHAREDDATAPATH%",this.subDirectory);
                    // Restores the directory search last used in the folder being entered, if one
                    // was stored.
                    int loc2 = searchBase.IndexOf(this.subDirectory);
                    if(loc2!=-1)
                        this.SetDirectorySearchText(searchValue[loc2]);
                    this.Title = orgTitle + " : " + subDirectory;
                }
                else
                {
                    // Appends the folder name with one '/' before it and a trailing '/': from ""
                    // it gives "x/", and from "a" or "a/" it gives "a/x/".
                    this.subDirectory = subDirectory + (subDirectory != "" && !subDirectory.EndsWith("/") ? "/" : "") + rd.ToString() + "/";
                    ReadDirectory(this.cbSource.SelectedIndex == 0 ? "%DATAPATH%" : "%SHAREDDATAPATH%",this.subDirectory);
                    this.Title = orgTitle + " : " + subDirectory;
                    int loc2 = searchBase.IndexOf(this.subDirectory);
                    if (loc2 != -1)
                        this.SetDirectorySearchText(searchValue[loc2]);
                }
                // Rebinds whatever root holds at this point; ReadDirectory's completion also calls
                // Refresh.
                Refresh();
            }
        }

        /// <summary>
        /// Sets the directory grid's search text and gives the panel a light grey background with
        /// black text. It does nothing while the panel is not built.
        /// </summary>
        void SetDirectorySearchText(string val) {
            var srch = lstDirectories.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
            if (srch != null) {
                srch.Background = new SolidColorBrush(Colors.LightGray);
                srch.Foreground = new SolidColorBrush(Colors.Black);
                TextBox txt = srch.ChildrenOfType<TextBox>().FirstOrDefault();
                if (txt != null) {
                    txt.Text = val;
                }
            }
        }
        /// <summary>
        /// Same as SetDirectorySearchText, for the file grid.
        /// </summary>
        void SetFileSearchText(string val) {
            var srch = lstFiles.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
            if (srch != null) {
                srch.Background = new SolidColorBrush(Colors.LightGray);
                srch.Foreground = new SolidColorBrush(Colors.Black);
                TextBox txt = srch.ChildrenOfType<TextBox>().FirstOrDefault();
                if (txt != null) {
                    txt.Text = val;
                }
            }
        }

        private void lstFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element, so a double-click inside the
            // search panel is ignored instead of opening the selection.
            DependencyObject elem = e.OriginalSource as DependencyObject;
            while (elem != null)
            {
                elem = System.Windows.Media.VisualTreeHelper.GetParent(elem);
                if (elem is Telerik.Windows.Controls.GridView.GridViewSearchPanel)
                    return;
            }
            Open();
        }

        /// <summary>
        /// A picked path as the server reads it: the token of the area it was picked from, then
        /// the path, as "%DATAPATH%x/y.txt".
        /// </summary>
        internal string InArea(string path)
        {
            // Only leading slashes are removed, so "/f.txt" from Open at the top folder becomes
            // "%DATAPATH%f.txt".
            return (this.cbSource.SelectedIndex == 0 ? "%DATAPATH%" : "%SHAREDDATAPATH%") + path.TrimStart('/');
        }

        /// <summary>
        /// Returns the full paths of checked rows in grid order and adds each short name to shorts
        /// at the same position. It returns null when cancelled or when nothing is checked.
        /// returnValue is left holding the last path built.
        /// </summary>
        internal List<string> GetFileList(ref List<string> shorts) {
            if(cancelled) return null;
            List<string> rv = new List<string>();
            foreach (RFile rf in lstFiles.Items)
            {
                if (rf.Selected) {
                    returnValue = subDirectory;
                    if (!returnValue.EndsWith("/"))
                        returnValue += "/";
                    returnValue += rf.ToString();
                    shorts.Add(rf.ToString());
                    rv.Add(returnValue.ToString());
                }
            }
            if (rv.Count == 0) return null;
            return rv;
        }

        private void lstDirectories_SearchPanelVisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            // Serves either grid. Closing a search panel clears its value and sets ShowSearchPanel
            // back on, so the panel stays visible. Showing a panel restyles it, widens the text
            // box and focuses it.
            RadGridView grd = sender as RadGridView;
            if (grd == null) grd = lstDirectories;
            if (e.NewVisibility == Visibility.Collapsed)
            {
                var clearTextCommand = GridViewSearchPanelCommands.ClearSearchValue as RoutedUICommand;
                var searchPanel = grd.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
                if (searchPanel != null)
                {
                    clearTextCommand.Execute(null, searchPanel);
                    if (grd == lstDirectories) lastlstDirectories = "";
                    if (grd == lstFiles) lastlstFiles = "";
                }
                grd.ShowSearchPanel = true;
            }
            else
            {
                var srch = grd.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault();
                if (srch != null) {
                    srch.Background = new SolidColorBrush(Colors.LightGray);
                    srch.Foreground = new SolidColorBrush(Colors.Black);
                    TextBox txt = srch.ChildrenOfType<TextBox>().FirstOrDefault();
                    if (txt != null) {
                        txt.MinWidth = 1000;
                        FocusOn(txt);
                    }
                }
            }
        }

        /// <summary>
        /// Focuses the box after a 200 ms delay posted to the UI thread, and places the caret after
        /// the existing text.
        /// </summary>
        void FocusOn(TextBox z) {
            if (z != null) {
                Task tsk = Task.Factory.StartNew(() => {
                    Thread.Sleep(200);
                    this.Dispatcher.BeginInvoke((Action)(() => {
                        try {
                            z.Focus();
                            z.CaretIndex = z.Text.Length;
                        } catch { }
                    }));
                });
            }
        }

        private void cbSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching area restarts at that area's top folder. This is skipped while loading,
            // because the constructor does the first read itself.
            if(!loading){
                subDirectory = "";
                ReadDirectory(this.cbSource.SelectedIndex == 0 ? "%DATAPATH%" : "%SHAREDDATAPATH%", this.subDirectory);
            }
        }
    }
}
