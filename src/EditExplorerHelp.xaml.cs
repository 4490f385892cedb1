/*
 * Shows a window for browsing and editing the help entries held in BTools.ExplorerHelp, and for
 * writing one edited entry back to the help JSON file. The constructor reads an admin config file
 * with four paths, and closes the window if that config is absent or unreadable. SetList turns
 * ExplorerHelp into wholeList, and RedisplayList filters it into lstAvailable; selecting an item
 * loads its rich text and fields into the editor. BackupUpdateRescan backs up the source file,
 * stores the edited entry as hex-encoded rich text, bumps the version and copies the result to the
 * target. It then reloads through Rescan and exports every entry as an .rtf file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BCommon;
using MongoDB.Bson;
using static BCommon.BTools;
using System.Threading.Tasks;
using System.Text;
using MelvaVex.BCommon;
using System.Windows.Media;
using static BCommon.BMongoTools;

namespace MelvaVex {
    /// <summary>
    /// Interaction logic for EditExplorerHelp.xaml
    /// </summary>
    public partial class EditExplorerHelp : Window
    {     
        /// <summary>
        /// Static, so it is shared by every instance and lasts for the process; AddNotDocumented
        /// fills it without duplicates and ShowNotDocumented displays it.
        /// </summary>
        static List<string> notDocumented = new List<string>();


        /// <summary>
        /// Stays null when the user is not a help admin or when reading any config key fails; the
        /// constructor closes the window in that case.
        /// </summary>
        private BsonDocument config = null;
        /// <summary>
        /// Controls only whether the backup-update-rescan control (tBackupRescan) is visible.
        /// </summary>
        private bool boss = false;
        /// <summary>
        /// Path of the JSON file that BackupUpdateRescan backs up, rewrites and copies to
        /// targetBin.
        /// </summary>
        private string configSource;
        /// <summary>
        /// Prefix of the backup file name; a UTC timestamp and ".json" are appended to it.
        /// </summary>
        private string cpyFile;
        /// <summary>
        /// File that is deleted and then replaced by a copy of configSource after each update.
        /// </summary>
        private string targetBin;
        /// <summary>
        /// Folder that RTFToFolder empties and refills with one .rtf file per entry.
        /// </summary>
        private string rtfFolder;
        /// <summary>
        /// The 38 is replaced in the constructor by the designed height of displayGrid row 1; the
        /// selection handler uses it to show that row again.
        /// </summary>
        double orgHeight = 38;

        /// <summary>
        /// One help key with its text fields; sort order and list label both depend on the shared
        /// showAsId flag.
        /// </summary>
        public class HelpEntry : IComparable {
          
            /// <summary>
            /// Static, so one switch changes the sort key and label of every entry at once;
            /// RedisplayList does not re-sort, so toggling changes labels while the order stays as
            /// SetList sorted it.
            /// </summary>
            public static bool showAsId=false;
            
            public string key;

            public string description = "";
            public string text = "";
            public string video = "";
            public string html = "";
            /// <summary>
            /// Set by SetList to the length of the entry's BSON element text and shown in the list
            /// label.
            /// </summary>
            public int size;
            /// <summary>
            /// When true, ToString shows the description alone with no size.
            /// </summary>
            internal bool noSize;
            

            /// <summary>
            /// Compares by key when showAsId is set, otherwise by description, which lets List.Sort
            /// order wholeList either way.
            /// </summary>
            public int CompareTo(Object obj) {
                if (showAsId) {
                    return this.key.CompareTo((obj as HelpEntry).key);
                } else {
                    return this.description.CompareTo((obj as HelpEntry).description);
                }
            }

            /// <summary>
            /// The "#,##" format groups thousands, so size 1234 with description "Intro" gives
            /// "Intro (1,234)"; a size of 0 formats as an empty string, giving "Intro ()".
            /// </summary>
            public override string ToString() {
                if (noSize) return description;
                else {
                    if (showAsId) {
                        return this.key + " (" + this.size.ToString("#,##") + ")";
                    } else {
                        return this.description + " (" + this.size.ToString("#,##") + ")";
                    }
                }
            }

            /// <summary>
            /// Field values are escaped for JSON, so a quote or line break in a value stays inside
            /// its string.
            /// </summary>
            public string GetAsString(string hex) {
                // Builds a JSON property fragment of the form "key": { ... } with the hex content;
                // the key and hex are inserted as they are, and only the four text fields pass
                // through JsonEscape.
                return @"""%KEY%"": {
""description"": ""%DESCRIPTION%"",
""text"": ""%TEXT%"",
""video"": ""%VIDEO%"",
""html"": ""%HTML%"",
""hex"": ""%HEX%""
    }".Replace("%KEY%", this.key).Replace("%DESCRIPTION%", JsonEscape(this.description)).Replace("%HEX%", hex).Replace("%TEXT%", JsonEscape(this.text)).Replace("%HTML%", JsonEscape(this.html)).Replace("%VIDEO%", JsonEscape(this.video));
            }

        


            /// <summary>
            /// Same object as GetAsString without the leading key, so BackupUpdateRescan can parse
            /// it on its own as a document; the %KEY% replacement finds nothing in this template.
            /// </summary>
            public string GetAsValueString(string hex) {
                return @"{
""description"": ""%DESCRIPTION%"",
""text"": ""%TEXT%"",
""video"": ""%VIDEO%"",
""html"": ""%HTML%"",
""hex"": ""%HEX%""
    }".Replace("%KEY%", this.key).Replace("%DESCRIPTION%", JsonEscape(this.description)).Replace("%HEX%", hex).Replace("%TEXT%", JsonEscape(this.text)).Replace("%HTML%", JsonEscape(this.html)).Replace("%VIDEO%", JsonEscape(this.video));
            }

            /// <summary>
            /// Backslashes are doubled first so the backslashes added for quotes and control
            /// characters are not doubled again; for example a"b becomes a\"b and a line break
            /// becomes \n. Null becomes an empty string.
            /// </summary>
            private static string JsonEscape(string s) {
                if (s == null) return "";
                return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            }
        }

        /// <summary>
        /// Built by SetList; read by RedisplayList, SendUpdate and RTFToFolder.
        /// </summary>
        List<HelpEntry> wholeList;
       
        

        public EditExplorerHelp() {
            // Hooked before InitializeComponent so that the Close called at the end of the
            // constructor still returns focus to the main window.
            this.Closing += FormClosing;
            
            InitializeComponent();
            UISystem.Style(this);

            try {
                // Any missing key, wrong type or parse failure jumps to the catch, which resets
                // config to null, even if some path fields were already set.
                if (BTools.IsHelpAdmin()) {
                    this.config = BMongoTools.Serialize(File.ReadAllText(BTools.helpAdminFile));
                    this.boss = this.config["boss"].AsBoolean;
                    this.configSource = this.config["source"].AsString;
                    this.cpyFile = this.config["cpyFile"].AsString;
                    this.targetBin = this.config["targetBin"].AsString;
                    this.rtfFolder = this.config["rtfFolder"].AsString;
                }
            } catch {
                this.config = null;
            }
          
            Login.Scale(this, gmain);
            
            Login.UnScale(txtDescription);
            
            SetList();
            this.SizeChanged += EditExplorerHelp_SizeChanged;

            // Read before the next line collapses the row to zero; the saved value is later used
            // to show the row again.
            orgHeight = displayGrid.RowDefinitions[1].Height.Value;

            displayGrid.RowDefinitions[1].Height = new GridLength(0);
            // Holding left Ctrl while the window opens collapses wholeGrid row 1 for this window.
            if (Keyboard.IsKeyDown(Key.LeftCtrl)) {
                wholeGrid.RowDefinitions[1].Height = new GridLength(0);
            }

            tKey.Text = "";
            tVideo.Text = "";
            tHTML.Text = "";
            tDescription.Text = "";

            this.Width = 840;
            // Three quarters of the main window height, e.g. 800 gives 600.
            this.Height = MainWindow.main.ActualHeight * 6 /8;

            tBackupRescan.Visibility = Visibility.Hidden;
            try {
                tBackupRescan.Visibility = (this.boss) ? Visibility.Visible : Visibility.Hidden;
            } catch {
            }

            // Close is called only after setup has finished, so the handlers and controls above
            // are in place when it runs.
            if (this.config == null) { 
                MessageDialog.Show("not configured correctly");
                this.Close();
            }
        }

        /// <summary>
        /// Shows the editor's current width in txtWidth each time the window is resized.
        /// </summary>
        void EditExplorerHelp_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            txtWidth.Content = (txtDescription.ActualWidth.ToString());
        }

        /// <summary>
        /// Each element of ExplorerHelp becomes an entry keyed by the element name, with its four
        /// string fields read from the nested document. Any exception skips the Sort and
        /// RedisplayList calls, leaving whatever was added so far.
        /// </summary>
        void SetList() {
            
            try {
                this.wholeList = new List<HelpEntry>();
                
                if (BTools.ExplorerHelp != null) { 
                    foreach (BsonElement e in BTools.ExplorerHelp) {
                        HelpEntry entry = new HelpEntry();
                        entry.key = e.Name;
                        entry.description = BMongoTools.GetString(BTools.ExplorerHelp[entry.key].AsBsonDocument, "description");
                        entry.text = BMongoTools.GetString(BTools.ExplorerHelp[entry.key].AsBsonDocument, "text");
                        entry.video = BMongoTools.GetString(BTools.ExplorerHelp[entry.key].AsBsonDocument, "video");
                        entry.html = BMongoTools.GetString(BTools.ExplorerHelp[entry.key].AsBsonDocument, "html");
                        entry.size = e.ToString().Length;
                        this.wholeList.Add(entry);
                    }
                }
                this.wholeList.Sort();
                RedisplayList();
            } catch {
            }
        }

        
        /// <summary>
        /// Matching is case-insensitive on key and description joined together; key "abc" with
        /// description "Help" gives "abchelp", so the search "chel" matches across the join. The
        /// earlier selection is restored by object reference, so it is kept only while that same
        /// object is still in wholeList.
        /// </summary>
        private void RedisplayList() {
            object stay = lstAvailable.SelectedItem;
            string contain = txtSearch.Text.Trim().ToLower();
            lstAvailable.Items.Clear();
            foreach (HelpEntry entry in wholeList) {
                if (contain == "") {
                    lstAvailable.Items.Add(entry);
                } else {
                    if ( (entry.key+entry.description).ToLower().Contains(contain))
                        lstAvailable.Items.Add(entry);
                }
            }
            lstAvailable.Items.Refresh();
            lstAvailable.SelectedItem = stay;
        }

        /// <summary>
        /// Returns focus to the main window whenever this window closes.
        /// </summary>
        private void FormClosing(Object sender, CancelEventArgs e) {
            MainWindow.main.Focus();
        }
       
        
        /// <summary>
        /// The text field is left empty; the clipboard receives the JSON property fragment built
        /// from the form fields plus the editor's content as hex.
        /// </summary>
        private void CopyToHex(object sender, RoutedEventArgs e) {
            Clipboard.Clear();
            HelpEntry entry = new HelpEntry();
            entry.html = tHTML.Text.Trim();
            entry.description = tDescription.Text.Trim();
            entry.video = tVideo.Text.Trim();
            entry.key = tKey.Text.Trim();

            ClipboardNative.CopyTextToClipboard(entry.GetAsString(BTools.GetHEXContent(txtDescription)));
        }

        

       

        /// <summary>
        /// Puts the editor's content on the clipboard as RTF text, ignoring any failure.
        /// </summary>
        private void CopyToRTF(object sender, RoutedEventArgs e)
        {
            Clipboard.Clear();
            try
            {
                ClipboardNative.CopyTextToClipboard(BTools.GetRTFContent(txtDescription));
            }
            catch { }
        }

        /// <summary>
        /// Opens two Notepad windows: the location links found in all entries, then the
        /// not-documented list.
        /// </summary>
        private void GetLocations(object sender, RoutedEventArgs e) {
            ListAllLocationHyperLinks();
            ShowNotDocumented();
          }
        
        /// <summary>
        /// Decodes each entry's hex as UTF-8 RTF text and collects the text between HYPERLINK
        /// "location: and the next quote. For example, HYPERLINK "location:Main" yields Main.
        /// Results are deduplicated in first-seen order.
        /// </summary>
        private void ListAllLocationHyperLinks() {
            string hyperlink = "HYPERLINK \"location:";

            try {
                List<string> loc = new List<string>();
                foreach (BsonElement e in BTools.ExplorerHelp) {
                    // A per-entry catch skips entries without hex or with a link that has no
                    // closing quote, where Substring fails on -1.
                    try {
                        string key = e.Name;
                        byte[] bytes = DescNotepad.HexStringToBytes(BTools.ExplorerHelp[key].AsBsonDocument["hex"].AsString);
                        string txt = Encoding.UTF8.GetString(bytes);
                        int index = txt.IndexOf(hyperlink, 0);
                        while (index != -1) { 
                            index += hyperlink.Length;
                            int last = txt.IndexOf("\"", index);
                            string location = txt.Substring(index, last - index);
                            if ( ! loc.Contains(location) ) {
                                 loc.Add(location);
                            }
                            // Searching resumes from the closing quote, so each link is read once.
                            index = txt.IndexOf(hyperlink, last);
                        }

                    } catch {
                    }
                }

                Notepad n = new Notepad(loc);
                n.Title = "List of 'location:' hyperlinks";
                n.Owner = MainWindow.main;
                n.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                n.Show();
            } catch {
            }

        }

        /// <summary>
        /// The parameter shadows the txtDescription field: the passed box is the source read as
        /// hex, and this.txtDescription is the target. Without a matching entry, the description
        /// field falls back to the key.
        /// </summary>
        internal void SendUpdate(string key, RichTextBox txtDescription) {
            if (MessageDialog.Show("update key " + key + "?") == MessageBoxResult.OK) {
                try {

                    this.tKey.Text = key;
                    this.tHTML.Text = "";
                    this.tDescription.Text = key;
                    this.tVideo.Text = "";

                    foreach (HelpEntry entry in wholeList) {
                        if (entry.key == key) {
                            this.tHTML.Text = entry.html;
                            this.tDescription.Text = entry.description;
                            this.tVideo.Text = entry.video;
                            break;
                        }
                    }
                    BTools.SetRTBContent(this.txtDescription, BTools.GetHEXContent(txtDescription), false);
                } catch {
                }
            }
        }

        /// <summary>
        /// Clears the editor and reloads help from BTools.LoadHelp before SetList builds new entry
        /// objects. Because of that, the earlier selection is matched again by key below, which
        /// reloads its content through the selection handler.
        /// </summary>
        private void Rescan(object sender, RoutedEventArgs e) {

            BTools.SetRTBContent(txtDescription, "", false);
            object save = lstAvailable.SelectedItem;
            lstAvailable.SelectedItem = null;
            BTools.LoadHelp();
            SetList();
            lstAvailable.SelectedItem = save;
            if (save is HelpEntry) {
                foreach (object o in lstAvailable.Items) {
                    if (o is HelpEntry)
                        if ((o as HelpEntry).key == (save as HelpEntry).key)
                            lstAvailable.SelectedItem = o;
                }
            }
            lstAvailable.Focus();
        }
        


        /// <summary>
        /// Collapses the link row and disables both buttons first, so a null or non-entry selection
        /// leaves them off. The row reopens at orgHeight when the entry has either a video or a
        /// URL.
        /// </summary>
        private void lstAvailable_SelectionChanged(object sender, SelectionChangedEventArgs e) {

            displayGrid.RowDefinitions[1].Height = new GridLength(0);
            btnPlayVideo.IsEnabled = false;
            btnOpenURL.IsEnabled = false;

            if (lstAvailable.SelectedItem is HelpEntry) {
                HelpEntry entry = (lstAvailable.SelectedItem as HelpEntry);
                BTools.SetContextHelp(entry.key, txtDescription);
                txtDescription.IsReadOnly = false;
                btnPlayVideo.IsEnabled = HasVideoFile();
                btnOpenURL.IsEnabled = HasURL();


                if (btnPlayVideo.IsEnabled || btnOpenURL.IsEnabled) {
                    displayGrid.RowDefinitions[1].Height = new GridLength(orgHeight);
                }

                this.tHTML.Text = entry.html;
                this.tVideo.Text = entry.video;
                this.tDescription.Text = entry.description;
                this.tKey.Text = entry.key;
            }
        }

        /// <summary>
        /// A null selection makes the as-cast null; the resulting exception is caught and reported
        /// as false.
        /// </summary>
        private bool HasVideoFile() {
            try {
                return BTools.HelpHasVideoFile((lstAvailable.SelectedItem as HelpEntry).key);
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Same pattern as HasVideoFile; false when nothing is selected or the lookup throws.
        /// </summary>
        private bool HasURL() {
            try {
                return BTools.HelpHasURL((lstAvailable.SelectedItem as HelpEntry).key);
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no entry is selected, since the exception is swallowed.
        /// </summary>
        private void OpenUrl(object sender, MouseButtonEventArgs e) {
            try {
                BTools.HelpOpenUrl((lstAvailable.SelectedItem as HelpEntry).key);
            } catch {
            }
        }

        private void PlayVideo(object sender, MouseButtonEventArgs e) {
            try {
                BTools.HelpPlayVideoFile((lstAvailable.SelectedItem as HelpEntry).key);
            } catch {
            }
        }

        /// <summary>
        /// Only the http check ignores case; the location: and key: prefixes must match exactly. A
        /// location target is lowercased (location:Main gives main) while a key target is kept as
        /// written. Web links are started through the shell on a background task so the click does
        /// not wait on it.
        /// </summary>
        private void Hyperlink_MouseDown(object sender, MouseButtonEventArgs e) {
            var hyperlink = sender as Hyperlink;
            if (hyperlink != null) {
                string navi = hyperlink.NavigateUri.ToString();

                if (navi.ToLower().StartsWith("http")) {
                    Task.Factory.StartNew(() => {
                        try {
                            new Process {
                                StartInfo = new ProcessStartInfo(navi) {
                                    UseShellExecute = true
                                }
                            }.Start();
                        } catch { }
                    });
                } else if (navi.StartsWith("location:")) {
                    MainWindow.ActivateFromHelpLink(navi.Substring("location:".Length).ToLower());
                } else if (navi.StartsWith("key:")) {
                    MainWindow.OpenFloatingHelp(navi.Substring("key:".Length));
                }
            }
        }

        /// <summary>
        /// Shows the link target in the title; location links also notify the main window so it can
        /// react to the hover.
        /// </summary>
        private void Hyperlink_MouseEnter(object sender, MouseEventArgs e) {
            var hyperlink = sender as Hyperlink;
            if (hyperlink != null) {
                string navi = hyperlink.NavigateUri.ToString();

                if ( ! navi.ToLower().StartsWith("http")) {
                    if (navi.StartsWith("location:")) {
                        MainWindow.ActivateFromHelpLink_MouseEnter(navi.Substring("location:".Length).ToLower());
                    }
                }

                this.Title = "Edit Explorer Help -" + navi;
            }
        }


        /// <summary>
        /// The title is reset even when the sender is not a Hyperlink.
        /// </summary>
        private void Hyperlink_MoveLeave(object sender, MouseEventArgs e) {
            var hyperlink = sender as Hyperlink;
            if (hyperlink != null) {
                string navi = hyperlink.NavigateUri.ToString();

                if (!navi.ToLower().StartsWith("http")) {
                    if (navi.StartsWith("location:")) {
                        MainWindow.ActivateFromHelpLink_MouseLeave(navi.Substring("location:".Length).ToLower());
                    }
                }

            }
            this.Title = "Edit Explorer Help";
        }

        /// <summary>
        /// Requires a key and a confirmation, then runs backup, rewrite, copy to target, reload,
        /// side-panel refresh and RTF export in that order. An exception shows its message and
        /// stops the later steps, while earlier ones stay done.
        /// </summary>
        private void BackupUpdateRescan(object sender, RoutedEventArgs e) {

            try {
                if (tKey.Text.Trim() == "") {
                    MessageDialog.Show("", "no key?");
                    return;
                }
                if (MessageDialog.Show("", "Are you sure you want to update all", "Update") != MessageBoxResult.OK) {
                    return;
                }

                string source = this.configSource;
                // The timestamp uses UTC in the yyyy-MM-dd-HH-mm-ss form; File.Copy without
                // overwrite throws if a backup of the same second already exists, which stops the
                // update before any change.
                string outputFile = this.cpyFile + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss") + ".json"; ;
                File.Copy(source, outputFile);
                if (!File.Exists(outputFile))
                    throw new Exception("could not backup file");

                // Rereads the source from disk into a local that shadows the config field, so the
                // update applies to the file's current contents.
                BsonDocument config = BMongoTools.Serialize(File.ReadAllText(source));


                HelpEntry entry = new HelpEntry();
                entry.html = tHTML.Text.Trim();
                entry.description = tDescription.Text.Trim();
                entry.video = tVideo.Text.Trim();
                entry.key = tKey.Text.Trim();
                entry.size = config.ToString().Length;


                string value = entry.GetAsValueString(BTools.GetHEXContent(txtDescription));

                   
                        // Adds or replaces the entry under "help" with the parsed value object; a
                        // missing "help" document throws.
                        config["help"].AsBsonDocument[entry.key] = BMongoTools.Serialize(value);


                // The version must be a 32-bit integer; for example 7 is stored back as 8.
                int version = config["version"].AsInt32;
                version++;
                config["version"] = version;
                config["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd:HH:mm:ss");
                File.WriteAllText(source, BTools.PrettyPrint(config));

                string target = this.targetBin;

                // The target is deleted and recopied so that it matches the source just written.
                File.Delete(target);
                File.Copy(source, target);

                Rescan(null, null);

                RightHandPanel.UpdateHelp(RightHandPanel.CurrentHelpKey);

                MessageDialog.Show("", "Updated ehelp.json", MessageBoxButton.OK);

                // Exports the RTF files again so the folder includes the entry just saved.
                RTFToFolder(null, null);

            } catch (Exception ex) {
                MessageDialog.Show("", ex.Message, MessageBoxButton.OK);
            }
        }

      

        /// <summary>
        /// Only relabels the list; the order is left as last sorted.
        /// </summary>
        private void cbShowAsId_Checked(object sender, RoutedEventArgs e) {
            HelpEntry.showAsId = true;
            RedisplayList();
        }

        private void cbShowAsId_Unchecked(object sender, RoutedEventArgs e) {
            HelpEntry.showAsId = false;
            RedisplayList();
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e) {
            RedisplayList();
        }

        /// <summary>
        /// Clears all fields, the selection and the editor so a new key can be entered and saved.
        /// </summary>
        private void NewEmtry(object sender, RoutedEventArgs e) {
            tKey.Text = "";
            tDescription.Text = "";
            tVideo.Text = "";
            tHTML.Text = "";
            lstAvailable.SelectedItem = null;
            BTools.SetRTBContent(txtDescription, "", false);
        }

        /// <summary>
        /// Built on the first right-click and reused afterwards.
        /// </summary>
        ContextMenu cm = null;

        /// <summary>
        /// Each menu item's header text is the value that its handler applies to the editor
        /// selection.
        /// </summary>
        private void txtDescription_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            if (cm == null) {
                cm = new ContextMenu();

                var fFamily = MenuHelper.CreateMenu("Font Family");
                fFamily.Items.Add(MenuHelper.CreateMenu("Arial", changeFont));
                fFamily.Items.Add(MenuHelper.CreateMenu("Calibri", changeFont));
                fFamily.Items.Add(MenuHelper.CreateMenu("Courier New", changeFont));
                cm.Items.Add(fFamily);


                var fSize = MenuHelper.CreateMenu("Font Size");
                fSize.Items.Add(MenuHelper.CreateMenu("10", changeFontSize));
                fSize.Items.Add(MenuHelper.CreateMenu("12", changeFontSize));
                fSize.Items.Add(MenuHelper.CreateMenu("14", changeFontSize));
                fSize.Items.Add(MenuHelper.CreateMenu("16", changeFontSize));
                fSize.Items.Add(MenuHelper.CreateMenu("18", changeFontSize));
                fSize.Items.Add(MenuHelper.CreateMenu("20", changeFontSize));
                cm.Items.Add(fSize);

                var align = MenuHelper.CreateMenu("Text Align");
                align.Items.Add(MenuHelper.CreateMenu("Left", TextAlign));
                align.Items.Add(MenuHelper.CreateMenu("Center", TextAlign));
                align.Items.Add(MenuHelper.CreateMenu("Right", TextAlign));
                cm.Items.Add(align);

                var color = MenuHelper.CreateMenu("Text Color");
                color.Items.Add(MenuHelper.CreateMenu("Red", FontColor));
                color.Items.Add(MenuHelper.CreateMenu("Green", FontColor));
                color.Items.Add(MenuHelper.CreateMenu("Blue", FontColor));
                cm.Items.Add(color);


                cm.Items.Add(MenuHelper.CreateMenu("Toggle Bullets", ToggleBullets));

                cm.Items.Add(MenuHelper.CreateMenu("Toggle Numbers", ToggleNumbers));

                var lineSpace = MenuHelper.CreateMenu("Line Spacing");
                lineSpace.Items.Add(MenuHelper.CreateMenu("8", LineSpacing));
                lineSpace.Items.Add(MenuHelper.CreateMenu("16", LineSpacing));
                lineSpace.Items.Add(MenuHelper.CreateMenu("32", LineSpacing));
                cm.Items.Add(lineSpace);


                Login.Scale(cm);
            }

            cm.PlacementTarget = sender as UIElement;
            cm.IsOpen = true;
        }

        /// <summary>
        /// The header text, such as "12", is passed as the font size value; any exception is
        /// swallowed.
        /// </summary>
        private void changeFontSize(object sender, RoutedEventArgs e) {
            try {
                string size = (sender as MenuItem).Header.ToString();
                txtDescription.Selection.ApplyPropertyValue(Inline.FontSizeProperty, size);
            } catch {
            }
        }

        /// <summary>
        /// Applies the clicked header, such as "Arial", as the font family of the selection.
        /// </summary>
        private void changeFont(object sender, RoutedEventArgs e) {
            try {
                string font = (sender as MenuItem).Header.ToString();
                txtDescription.Selection.ApplyPropertyValue(Inline.FontFamilyProperty, font);
            } catch {
            }

        }
        /// <summary>
        /// Headers Left, Center and Right are the names of TextAlignment values.
        /// </summary>
        private void TextAlign(object sender, RoutedEventArgs e) {
            try {
                string align = (sender as MenuItem).Header.ToString();
                txtDescription.Selection.ApplyPropertyValue(Paragraph.TextAlignmentProperty, align);
            } catch {
            }

        }

        /// <summary>
        /// Applies the header, 8, 16 or 32, as the paragraph line height.
        /// </summary>
        private void LineSpacing(object sender, RoutedEventArgs e) {
            try {
                string space = (sender as MenuItem).Header.ToString();
                txtDescription.Selection.ApplyPropertyValue(Paragraph.LineHeightProperty, space);
            } catch {
            }
        }

        /// <summary>
        /// Applies the color name from the header as the foreground of the selection.
        /// </summary>
        private void FontColor(object sender, RoutedEventArgs e) {
            try {
                string color = (sender as MenuItem).Header.ToString();
                txtDescription.Selection.ApplyPropertyValue(Paragraph.ForegroundProperty, color);
            } catch {
            }
        }

        /// <summary>
        /// Runs the WPF bullet-list toggle command on the editor.
        /// </summary>
        private void ToggleBullets(object sender, RoutedEventArgs e) {
            try {
                EditingCommands.ToggleBullets.Execute(null, txtDescription);
            } catch {
            }
        }

        /// <summary>
        /// Runs the WPF numbering toggle command on the editor.
        /// </summary>
        private void ToggleNumbers(object sender, RoutedEventArgs e) {
            try {
                EditingCommands.ToggleNumbering.Execute(null, txtDescription);
            } catch {
            }
        }

        /// <summary>
        /// Deletes every file in rtfFolder, then writes each entry's hex-decoded bytes as key.rtf.
        /// The bytes are taken from ExplorerHelp, not from wholeList, so an entry missing there is
        /// skipped by its catch and not counted.
        /// </summary>
        private void RTFToFolder(object sender, RoutedEventArgs e) {
            if (this.wholeList != null) {
                try {
                    string path = this.rtfFolder;
                    try {
                        DirectoryInfo di = new DirectoryInfo(path);
                        foreach (FileInfo file in di.GetFiles()) {
                            file.Delete();
                        }
                    } catch {
                    }

                    int count = 0;
                    foreach (HelpEntry h in this.wholeList) {
                        try {
                            string createName = path + "/" + h.key + ".rtf";
                            byte[] buffer = DescNotepad.HexStringToBytes(BTools.ExplorerHelp[h.key].AsBsonDocument["hex"].AsString);
                            File.WriteAllBytes(createName, buffer);
                            count++;
                        } catch { }
                    }

                    MessageDialog.Show(count.ToString() + " files created");
                } catch (Exception ex) {
                    MessageDialog.Show(ex.Message);
                }

            }
        }

        /// <summary>
        /// Static, so it can be called without an open window; repeated names are ignored.
        /// </summary>
        internal static void AddNotDocumented(string clazz) {
            if (!notDocumented.Contains(clazz))
                notDocumented.Add(clazz);
        }

        /// <summary>
        /// Passes the shared static list itself to the Notepad window.
        /// </summary>
        private void ShowNotDocumented() {
            Notepad n = new Notepad(EditExplorerHelp.notDocumented);
            n.Title = "Not Documented";
            n.Owner = MainWindow.main;
            n.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            n.Show();
        }

        /// <summary>
        /// Only a drop of exactly one file is used; its raw bytes are hex-encoded and loaded into
        /// the editor as content, and any failure is ignored.
        /// </summary>
        private void gmain_Drop(object sender, DragEventArgs e) {
            try {
                if (e.Data is DataObject) {
                    StringCollection strings = (e.Data as DataObject).GetFileDropList();
                    if (strings.Count == 1) {
                        string file = strings[0];

                        if (MessageDialog.Show("", "replace content with file?") == MessageBoxResult.OK) {
                            string content = DescNotepad.BytesToHexString(File.ReadAllBytes(file));
                            BTools.SetRTBContent(txtDescription, content, false);
                        }
                    }
                }
            } catch {
            }
        }
    }
}
