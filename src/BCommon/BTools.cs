using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MelvaVex;
using MelvaVex.Proxy;

namespace BCommon
{
    /// <summary>
    /// The client's shared helpers: user settings kept in the home folder, text and JSON helpers,
    /// file dialogs that remember their folder, the busy cursor, and small WPF helpers.
    /// </summary>
    public static class BTools
    {
        public const string APPNAME = "MelvaVex";

        /// <summary>
        /// BMongoTools' readers by their plain names, for code that imports BTools with using static
        /// (using static brings no extension method in as a plain name).
        /// </summary>
        public static string GetString(BsonDocument doc, string key) => BMongoTools.GetString(doc, key);

        public static bool GetBooleanOrFalse(BsonDocument doc, string key) => BMongoTools.GetBooleanOrFalse(doc, key);

        public static BsonArray ArrayToBSonArray<T>(IEnumerable<T> list) => BMongoTools.ArrayToBSonArray(list);

        /// <summary>
        /// Squared distance in pixels a mouse must move before a press becomes a drag.
        /// </summary>
        public const double MOUSEMOVEDRAGDISTANCE = 16;

        public enum BETA_FEATURES
        {
            COMPOUND_RESULT_PUSH_PULL
        }

        #region settings in the home folder

        /// <summary>
        /// The user's home folder, ending with the path separator.
        /// </summary>
        public static string GetHomeFolder()
        {
            var home = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX
                ? Environment.GetEnvironmentVariable("HOME")
                : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
            return home + Path.DirectorySeparatorChar;
        }

        static string IniFile()
        {
            return GetHomeFolder() + "melvavex.ini";
        }

        static string UserSectionFile()
        {
            return GetHomeFolder() + "melvavex.user.json";
        }

        /// <summary>
        /// The settings file Login keeps (melvavex.ini); an empty document when it is missing or
        /// unreadable.
        /// </summary>
        public static BsonDocument GetIni()
        {
            try
            {
                BsonDocument doc = BMongoTools.Serialize(File.ReadAllText(IniFile()));
                if (doc != null)
                    return doc;
            }
            catch
            {
            }
            return new BsonDocument();
        }

        public static void SetIni(BsonDocument doc)
        {
            try
            {
                File.WriteAllText(IniFile(), doc.ToString());
            }
            catch
            {
            }
        }

        static BsonDocument ReadUserSection()
        {
            try
            {
                if (File.Exists(UserSectionFile()))
                {
                    BsonDocument doc = BMongoTools.Serialize(File.ReadAllText(UserSectionFile()));
                    if (doc != null)
                        return doc;
                }
            }
            catch
            {
            }
            return new BsonDocument();
        }

        static void WriteUserSection(string key, BsonValue value)
        {
            try
            {
                BsonDocument doc = ReadUserSection();
                doc[key] = value;
                File.WriteAllText(UserSectionFile(), doc.ToString());
            }
            catch
            {
            }
        }

        public static void SaveToUserSection(string key, bool value)
        {
            WriteUserSection(key, value);
        }

        public static void SaveToUserSection(string key, ref List<string> values)
        {
            WriteUserSection(key, BMongoTools.ArrayToBSonArray(values));
        }

        public static bool LoadFromUserSectionAsBoolean(string key, bool def)
        {
            return BMongoTools.GetBooleanOrDefault(ReadUserSection(), key, def);
        }

        /// <summary>
        /// Leaves values unchanged when the key was never saved.
        /// </summary>
        public static void LoadFromUserSection(string key, ref List<string> values)
        {
            List<string> stored = BMongoTools.BsonStringArrayToList(ReadUserSection(), key);
            if (stored.Count > 0)
                values = stored;
        }

        public static bool IsBetaUser(BETA_FEATURES feature)
        {
            return LoadFromUserSectionAsBoolean("beta_" + feature.ToString(), false);
        }

        #endregion

        #region text and JSON

        public static string AsB64String(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        public static string PrettyPrint(BsonDocument doc)
        {
            if (doc == null)
                return "";
            return doc.ToJson(new JsonWriterSettings { Indent = true, OutputMode = JsonOutputMode.RelaxedExtendedJson });
        }

        /// <summary>
        /// JSON text indented; text that is not a document comes back as it is.
        /// </summary>
        public static string PrettyPrint(this string json)
        {
            BsonDocument doc = BMongoTools.Serialize(json);
            return doc == null ? json : PrettyPrint(doc);
        }

        /// <summary>
        /// Comma-separated tags, trimmed, without empty ones.
        /// </summary>
        public static List<string> ProcessTags(string text)
        {
            return (text ?? "").Split(',').Select(t => t.Trim()).Where(t => t != "").ToList();
        }

        public static int GetIntOrDefault(string text, int def)
        {
            return int.TryParse((text ?? "").Trim(), out int v) ? v : def;
        }

        /// <summary>
        /// label, or label_1, label_2 ... when the table already has a column of that name.
        /// </summary>
        public static string UniqueLabel(DataColumnCollection columns, string label)
        {
            string name = label;
            int n = 1;
            while (columns.Contains(name))
            {
                name = label + "_" + n++;
            }
            return name;
        }

        /// <summary>
        /// Splits on separator outside double quotes; the quotes are removed and each value
        /// trimmed.
        /// </summary>
        public static List<string> TokenizeQuotedComSepString(string text, char separator)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text ?? "")
            {
                if (c == '"')
                    quoted = !quoted;
                else if (c == separator && !quoted)
                {
                    tokens.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            tokens.Add(current.ToString().Trim());
            return tokens;
        }

        public static string TrimEndWhiteSpace(string s)
        {
            return s == null ? null : s.TrimEnd();
        }

        /// <summary>
        /// A name the server accepts for a table, field or data set: trimmed in place, not empty,
        /// letters, digits and underscores only, not starting with a digit.
        /// </summary>
        public static bool ValidObjectName(ref string name)
        {
            if (name == null)
                return false;
            name = name.Trim();
            if (name == "" || char.IsDigit(name[0]))
                return false;
            return name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>
        /// name with every character the server refuses in a name made '_'; fallback when
        /// nothing is left.
        /// </summary>
        public static string MakeValidObjectName(this string name, string fallback)
        {
            string s = new string((name ?? "").Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            if (s.Trim('_') == "")
                return fallback;
            return char.IsDigit(s[0]) ? "_" + s : s;
        }

        /// <summary>
        /// Removes the keys the server and the session add to a stored request.
        /// </summary>
        public static void CleanJSON(BsonDocument doc)
        {
            string[] keys = { "_id", "when", "sequence", "user", "authToken", "threadId", "lockerId", "currentInstanceId" };
            BMongoTools.RemoveIfPresent(doc, ref keys);
        }

        #endregion

        #region busy cursor and rendering

        static void OnUI(Action a)
        {
            Dispatcher d = Application.Current?.Dispatcher;
            if (d == null)
                return;
            if (d.CheckAccess())
                a();
            else
                d.Invoke(a);
        }

        /// <summary>
        /// Lets the UI thread draw what is queued before the caller goes on.
        /// </summary>
        public static void WaitForRendered()
        {
            Dispatcher d = Application.Current?.Dispatcher;
            if (d == null)
                return;
            d.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        public static void WaitForRendered5()
        {
            for (int i = 0; i < 5; i++)
                WaitForRendered();
        }

        public static void BusyThenWaitForRendered()
        {
            OnUI(() => Mouse.OverrideCursor = Cursors.Wait);
            WaitForRendered();
        }

        public static void WaitForRenderedThenDone()
        {
            WaitForRendered();
            OnUI(() => Mouse.OverrideCursor = null);
        }

        /// <summary>
        /// Shows the busy cursor for two seconds at least, then clears it.
        /// </summary>
        public static void BusyThenWait2sForRendered()
        {
            BusyThenWaitForRendered();
            OnUI(() =>
            {
                DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                t.Tick += (s, e) => { t.Stop(); Mouse.OverrideCursor = null; };
                t.Start();
            });
        }

        #endregion

        #region file dialogs

        static string PersistedDirectory(string key)
        {
            string dir = BMongoTools.GetString(ReadUserSection(), "dir_" + key);
            return dir != null && Directory.Exists(dir) ? dir : null;
        }

        /// <summary>
        /// Remembers filename's folder under key, for the next dialog of that kind.
        /// </summary>
        public static void SetPersistedDirectory(string filename, string key)
        {
            try
            {
                WriteUserSection("dir_" + key, Path.GetDirectoryName(filename));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks where to save, starting in the folder last used for key with suggestion as the
        /// file name (none when null); "" when cancelled.
        /// </summary>
        public static string SaveLocatedFile(string title, string key, string filter, string ext, string suggestion = null)
        {
            SaveFileDialog dlg = new SaveFileDialog { Title = title, Filter = filter, DefaultExt = ext, FileName = suggestion ?? "" };
            string dir = PersistedDirectory(key);
            if (dir != null)
                dlg.InitialDirectory = dir;
            if (dlg.ShowDialog() != true)
                return "";
            SetPersistedDirectory(dlg.FileName, key);
            return dlg.FileName;
        }

        /// <summary>
        /// Asks for a file to open, starting in the folder last used for key; "" when cancelled.
        /// </summary>
        public static string OpenLocatedFile(string title, string key, string filter, string ext)
        {
            OpenFileDialog dlg = new OpenFileDialog { Title = title, Filter = filter, DefaultExt = ext };
            string dir = PersistedDirectory(key);
            if (dir != null)
                dlg.InitialDirectory = dir;
            if (dlg.ShowDialog() != true)
                return "";
            return dlg.FileName;
        }

        public static bool SaveFileWithSuggestion(out string filename, string filter, string ext, string suggestion)
        {
            SaveFileDialog dlg = new SaveFileDialog { Filter = filter, DefaultExt = ext, FileName = suggestion ?? "" };
            filename = dlg.ShowDialog() == true ? dlg.FileName : null;
            return filename != null;
        }

        /// <summary>
        /// filename is null when cancelled.
        /// </summary>
        public static bool LoadFile(out string filename, string filter, string ext)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = filter, DefaultExt = ext };
            filename = dlg.ShowDialog() == true ? dlg.FileName : null;
            return filename != null;
        }

        public static bool OpenFile(out string filename)
        {
            return LoadFile(out filename, "All files|*.*", "");
        }

        public static bool OpenMultiFile(out List<string> filenames, string filter, string ext)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = filter, DefaultExt = ext, Multiselect = true };
            filenames = dlg.ShowDialog() == true ? dlg.FileNames.ToList() : null;
            return filenames != null;
        }

        #endregion

        #region dialogs

        /// <summary>
        /// Asks for a name, starting from suggested; null when cancelled.
        /// </summary>
        public static string GetFromDialog(string title, string suggested = "")
        {
            NameDialog nd = new NameDialog(suggested ?? "");
            nd.Title = title;
            nd.ShowDialog();
            if (NameDialog.cancelled)
                return null;
            return NameDialog.fileName;
        }

        /// <summary>
        /// As GetFromDialog; spaces in the answer become underscores.
        /// </summary>
        public static string GetFromDialogNoSpace(string title, string suggested)
        {
            string name = GetFromDialog(title, suggested);
            return name == null ? null : name.Trim().Replace(' ', '_');
        }

        /// <summary>
        /// A space typed into box is written as an underscore.
        /// </summary>
        public static void TranslateSpaceOn(this TextBox box)
        {
            box.PreviewTextInput += (s, e) =>
            {
                if (e.Text == " ")
                {
                    int at = box.CaretIndex;
                    box.SelectedText = "_";
                    box.SelectionLength = 0;
                    box.CaretIndex = at + 1;
                    e.Handled = true;
                }
            };
            box.PreviewKeyDown += (s, e) =>
            {
                // The space key does not always raise PreviewTextInput.
                if (e.Key == Key.Space)
                {
                    int at = box.CaretIndex;
                    box.SelectedText = "_";
                    box.SelectionLength = 0;
                    box.CaretIndex = at + 1;
                    e.Handled = true;
                }
            };
        }

        #endregion

        #region WPF helpers

        public static void DoDragDrop(DependencyObject source, object data, DragDropEffects effects)
        {
            DragDrop.DoDragDrop(source, data, effects);
        }

        /// <summary>
        /// Gives a tree item (a new one when item is null) the look of the application's tree
        /// items.
        /// </summary>
        public static TreeViewItem DJTreeviewItem(TreeViewItem item = null)
        {
            if (item == null)
                item = new TreeViewItem();
            if (Application.Current?.TryFindResource("MaterialDesignTreeViewItem") is Style style)
                item.Style = style;
            return item;
        }

        /// <summary>
        /// The text of a menu item (the sender of its Click), whether its header is text, a
        /// TextBlock or a TextBox.
        /// </summary>
        public static string GetMenuString(object sender)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null)
                return "";
            if (mi.Header is TextBlock tb)
                return tb.Text;
            if (mi.Header is TextBox tx)
                return tx.Text;
            return mi.Header?.ToString() ?? "";
        }

        /// <summary>
        /// The cell of the grid's item at row, in its column col; null when there is no such
        /// item.
        /// </summary>
        public static Telerik.Windows.Controls.GridViewCellInfo GetCellInfo(Telerik.Windows.Controls.RadGridView grid, int row, int col)
        {
            if (row < 0 || row >= grid.Items.Count)
                return null;
            return new Telerik.Windows.Controls.GridViewCellInfo(grid.Items[row], col >= 0 && col < grid.Columns.Count ? grid.Columns[col] : null);
        }

        /// <summary>
        /// A text header becomes a Label, so an underscore in it is no access key.
        /// </summary>
        public static void ReplaceTabHeaderWithLabel(TabItem tab)
        {
            if (tab != null && tab.Header is string s)
                tab.Header = new Label { Content = new TextBlock { Text = s }, Padding = new Thickness(0) };
        }

        public static void EnableContextMenuChild(ContextMenu cm, string header, bool enabled)
        {
            if (cm == null)
                return;
            foreach (object o in cm.Items)
            {
                if (o is MenuItem mi && mi.Header != null && mi.Header.ToString() == header)
                    mi.IsEnabled = enabled;
            }
        }

        public static UserControl GetParentUserControl(object sender)
        {
            DependencyObject d = sender as DependencyObject;
            while (d != null && !(d is UserControl))
            {
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return d as UserControl;
        }

        static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T))
            {
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return d as T;
        }

        /// <summary>
        /// Selects the item under the mouse (a right click does not select by itself); false when
        /// the mouse is over no item.
        /// </summary>
        public static bool SetSelectionToMouse(Selector list, object sender, MouseButtonEventArgs e)
        {
            DependencyObject hit = list.InputHitTest(e.GetPosition(list)) as DependencyObject;
            FrameworkElement container = null;
            if (list is DataGrid)
                container = FindAncestor<DataGridRow>(hit);
            else
                container = FindAncestor<ListBoxItem>(hit);
            if (container == null)
                return false;
            object item = list.ItemContainerGenerator.ItemFromContainer(container);
            if (item == null || item == DependencyProperty.UnsetValue)
                return false;
            list.SelectedItem = item;
            return true;
        }

        public static void SelectMousedOverListBoxItemContent(ListBox list, MouseButtonEventArgs e)
        {
            SetSelectionToMouse(list, list, e);
        }

        /// <summary>
        /// Copies the part rect of element to the clipboard as a picture; with transparent false
        /// the background is white.
        /// </summary>
        public static void ImageToClipboard(FrameworkElement element, bool transparent, Rect rect)
        {
            int w = (int)Math.Ceiling(rect.Width), h = (int)Math.Ceiling(rect.Height);
            if (w <= 0 || h <= 0)
                return;
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                if (!transparent)
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(element) { Viewbox = rect, ViewboxUnits = BrushMappingMode.Absolute }, null, new Rect(0, 0, w, h));
            }
            RenderTargetBitmap bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            Clipboard.SetImage(bmp);
        }

        /// <summary>
        /// Flashes the box's background so the user sees its filter changed.
        /// </summary>
        public static void FlashFilterBox(Dispatcher dispatcher, Control box)
        {
            Brush old = box.Background;
            box.Background = Brushes.Yellow;
            DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(400) };
            t.Tick += (s, e) => { t.Stop(); box.Background = old; };
            t.Start();
        }

        #endregion

        #region help

        /// <summary>
        /// The help entries by key ({ description, text, video, html, hex }), from ehelp.json beside
        /// the program; null until LoadHelp finds it.
        /// </summary>
        public static BsonDocument ExplorerHelp;
        public static string ExplorerHelpVersion = "";

        /// <summary>
        /// Settings of the help editor; its presence makes this user a help administrator.
        /// </summary>
        public static string helpAdminFile = GetHomeFolder() + "ehelpadmin.json";

        public static void LoadHelp()
        {
            try
            {
                BsonDocument doc = BMongoTools.Serialize(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ehelp.json")));
                if (doc != null)
                {
                    ExplorerHelp = BMongoTools.GetDocumentOrNull(doc, "help");
                    ExplorerHelpVersion = BMongoTools.GetAsString(doc, "version") ?? "";
                }
            }
            catch
            {
            }
        }

        public static bool IsHelpAdmin()
        {
            return File.Exists(helpAdminFile);
        }

        static BsonDocument HelpEntry(string key)
        {
            return key == null ? null : BMongoTools.GetDocumentOrNull(ExplorerHelp, key);
        }

        public static bool HelpHasVideoFile(string key)
        {
            return !string.IsNullOrEmpty(BMongoTools.GetString(HelpEntry(key), "video"));
        }

        public static bool HelpHasURL(string key)
        {
            return !string.IsNullOrEmpty(BMongoTools.GetString(HelpEntry(key), "html"));
        }

        static void OpenWithShell(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        public static void HelpPlayVideoFile(string key)
        {
            if (HelpHasVideoFile(key))
                OpenWithShell(BMongoTools.GetString(HelpEntry(key), "video"));
        }

        public static void HelpOpenUrl(string key)
        {
            if (HelpHasURL(key))
                OpenWithShell(BMongoTools.GetString(HelpEntry(key), "html"));
        }

        /// <summary>
        /// Shows the help text of key in box; empty when there is none.
        /// </summary>
        public static void SetContextHelp(string key, RichTextBox box)
        {
            SetRTBContent(box, BMongoTools.GetString(HelpEntry(key), "hex") ?? "", false);
        }

        /// <summary>
        /// Fills box from rich text stored as hex; editable keeps it open to typing.
        /// </summary>
        public static void SetRTBContent(RichTextBox box, string hex, bool editable)
        {
            box.Document.Blocks.Clear();
            box.IsReadOnly = !editable;
            if (string.IsNullOrEmpty(hex))
                return;
            try
            {
                byte[] bytes = Convert.FromHexString(hex);
                TextRange range = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    range.Load(ms, DataFormats.Rtf);
                }
            }
            catch
            {
            }
        }

        public static string GetRTFContent(RichTextBox box)
        {
            TextRange range = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
            using (MemoryStream ms = new MemoryStream())
            {
                range.Save(ms, DataFormats.Rtf);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// The box's rich text as hex, the form help entries store it in.
        /// </summary>
        public static string GetHEXContent(RichTextBox box)
        {
            TextRange range = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
            using (MemoryStream ms = new MemoryStream())
            {
                range.Save(ms, DataFormats.Rtf);
                return Convert.ToHexString(ms.ToArray());
            }
        }

        #endregion

        #region project structure in combos and drops

        public static void FillSortedTableCombo(this ComboBox combo, RDatabase database, bool includeHidden = false)
        {
            combo.Items.Clear();
            if (database == null)
                return;
            foreach (RTable t in database.GetSortedTables(includeHidden))
                combo.Items.Add(t.name);
        }

        public static void FillSortedFieldCombo(this ComboBox combo, RTable table)
        {
            combo.Items.Clear();
            if (table == null)
                return;
            foreach (RField f in table.GetSortedFields())
                combo.Items.Add(f.name);
        }

        /// <summary>
        /// A table dropped on the combo is selected in it.
        /// </summary>
        public static void ComboAcceptsTables(this ComboBox combo)
        {
            combo.AllowDrop = true;
            combo.PreviewDragOver += (s, e) =>
            {
                e.Effects = GlobalDrag.IsTable() ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            combo.PreviewDrop += (s, e) =>
            {
                if (GlobalDrag.IsTable())
                {
                    combo.SelectedItem = GlobalDrag.AsTable().Table;
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// A field dropped on the combo is selected in it.
        /// </summary>
        public static void ComboAcceptsFields(this ComboBox combo)
        {
            combo.AllowDrop = true;
            combo.PreviewDragOver += (s, e) =>
            {
                e.Effects = GlobalDrag.IsField() ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            combo.PreviewDrop += (s, e) =>
            {
                GlobalDrag.DraggedField f = GlobalDrag.IsField() ? GlobalDrag.AsField() : null;
                if (f != null)
                {
                    combo.SelectedItem = f.Field;
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// A field dropped on either combo selects its table in cboTable and the field in
        /// cboField.
        /// </summary>
        public static void SetFieldTableDropper(ComboBox cboField, ComboBox cboTable)
        {
            DragEventHandler over = (s, e) =>
            {
                e.Effects = GlobalDrag.IsField() ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            DragEventHandler drop = (s, e) =>
            {
                GlobalDrag.DraggedField f = GlobalDrag.IsField() ? GlobalDrag.AsField() : null;
                if (f != null)
                {
                    cboTable.SelectedItem = f.Table;
                    if (UIStructure.database != null)
                        FillSortedFieldCombo(cboField, UIStructure.database.FindTable(f.Table));
                    cboField.SelectedItem = f.Field;
                    e.Handled = true;
                }
            };
            foreach (ComboBox c in new[] { cboField, cboTable })
            {
                c.AllowDrop = true;
                c.PreviewDragOver += over;
                c.PreviewDrop += drop;
            }
        }

        /// <summary>
        /// The data set being dragged, as a TargetSet; null when no data set is dragged.
        /// </summary>
        public static TargetSet MakeTargetSetFromDropOrNull()
        {
            if (!GlobalDrag.IsTargetSet())
                return null;
            GlobalDrag.DraggedTargetSet d = GlobalDrag.AsTargetSet();
            if (d == null || d.TargetSet == null)
                return null;
            return new TargetSet(d.TargetSet);
        }

        #endregion

        #region server lists

        /// <summary>
        /// The locations of the top folders of the last GetDisk, in the order of its
        /// subDirectories.
        /// </summary>
        public static List<string> llocationsId = new List<string>();

        /// <summary>
        /// The server's disk as a folder tree; depth limits how many levels are listed (all when
        /// not given).
        /// </summary>
        public static RemoteDirectoryEntry GetDisk(int depth = -1)
        {
            RemoteDirectoryEntry root = new RemoteDirectoryEntry("", null);
            BsonDocument req = new BsonDocument { { "method", "GetDisk" } };
            if (depth >= 0)
                req["depth"] = depth;
            ARaw call = new ARaw(req);
            if (call.Execute().Succeeded())
            {
                List<string> entries = BMongoTools.BsonStringArrayToList(call.response, "disk");
                RemoteDirectoryEntry.ReadFileInfo(call.response);
                entries.Sort();
                List<string> newfiles = new List<string>();
                foreach (string d in entries)
                {
                    root.AddEntry(d, ref newfiles);
                }
            }
            llocationsId = root.subDirectories.Select(d => d.location).ToList();
            return root;
        }

        static void GetMailable(bool onlyChannels, ref List<SelectContacts.CheckEntry> list)
        {
            AGetMailable call = new AGetMailable(UISystem.activeproject);
            call.Execute();
            for (int i = 0; i < call.names.Count; ++i)
            {
                // The channels are the kinds SelectContacts.CheckEntry shows with their own icon;
                // every other kind is an email address.
                string type = call.types[i];
                if (!onlyChannels || type == "slack" || type == "gmeet" || type == "mteams")
                    list.Add(new SelectContacts.CheckEntry(call.names[i], call.types[i]));
            }
        }

        /// <summary>
        /// Adds the channels (Slack, Meet, Teams) messages can be sent to.
        /// </summary>
        public static void GetMailableChannels(ref List<SelectContacts.CheckEntry> list)
        {
            GetMailable(true, ref list);
        }

        /// <summary>
        /// Adds every address and channel messages can be sent to.
        /// </summary>
        public static void GetAllMailable(ref List<SelectContacts.CheckEntry> list)
        {
            GetMailable(false, ref list);
        }

        static List<BsonDocument> GetPrefabs()
        {
            List<BsonDocument> prefabs = new List<BsonDocument>();
            if (UISystem.activeproject == null)
                return prefabs;
            AGetCollection call = new AGetCollection(UISystem.activeproject, "PREFABS");
            if (call.Execute().Succeeded())
            {
                foreach (AGetCollection.CollectionEntry e in call.entries)
                {
                    if (e.definition != null)
                    {
                        BsonDocument d = e.definition;
                        if (!d.Contains("name"))
                            d["name"] = e.name;
                        prefabs.Add(d);
                    }
                }
            }
            return prefabs;
        }

        /// <summary>
        /// The prefabricated report of that name; null when there is none.
        /// </summary>
        public static BsonDocument FindPrefab(string name)
        {
            return GetPrefabs().FirstOrDefault(d => BMongoTools.GetString(d, "name") == name);
        }

        /// <summary>
        /// One menu item per prefabricated report, opening it.
        /// </summary>
        public static List<MenuItem> GetPrefabMenuItems()
        {
            List<MenuItem> items = new List<MenuItem>();
            foreach (BsonDocument d in GetPrefabs())
            {
                items.Add(MelvaVex.BCommon.MenuHelper.CreateMenu(BMongoTools.GetString(d, "name"), (s, e) =>
                {
                    Report.OpenReportInWindowOrTable(new Report(((MenuItem)s).Tag as BsonDocument), null, null);
                }, d));
            }
            return items;
        }

        /// <summary>
        /// Keeps a pushed script at the top of the recently pulled list.
        /// </summary>
        public static void RememberScript(PullScriptGIT.GListEntry entry)
        {
            BsonArray recent = new BsonArray();
            LoadFromUserSection("recent_pulled_scripts", ref recent);
            BsonDocument doc = new BsonDocument { { "name", entry.Name ?? "" }, { "realm", entry.realm ?? "" }, { "status", entry.Status ?? "" }, { "visibility", entry.visibility ?? "" } };
            BsonArray updated = new BsonArray { doc };
            foreach (BsonValue v in recent)
            {
                if (v.IsBsonDocument && !(BMongoTools.GetString(v.AsBsonDocument, "name") == entry.Name && BMongoTools.GetString(v.AsBsonDocument, "realm") == entry.realm) && updated.Count < 10)
                    updated.Add(v);
            }
            WriteUserSection("recent_pulled_scripts", updated);
        }

        public static void LoadFromUserSection(string key, ref BsonArray values)
        {
            BsonDocument doc = ReadUserSection();
            if (doc.Contains(key) && doc[key].IsBsonArray)
                values = doc[key].AsBsonArray;
        }

        /// <summary>
        /// "table.field" of the field a script step makes; "" when the step makes none.
        /// </summary>
        public static string BsonMakesField(BsonDocument step)
        {
            string method = BMongoTools.GetString(step, "method");
            string name = BMongoTools.GetString(step, "name");
            if (method == null || string.IsNullOrEmpty(name))
                return "";
            string table = BMongoTools.GetStringOrDefault(step, "targetTable", BMongoTools.GetString(step, "table"));
            switch (method)
            {
                case "BuildBakedField":
                case "BuildAggregate":
                case "AddDerivedField":
                case "CopyDown":
                case "CopyUp":
                case "BuildExpression":
                    return table == null ? "" : table + "." + name;
            }
            return "";
        }

        /// <summary>
        /// A local path in the form the server reads ('/' separators).
        /// </summary>
        public static string GetTranslatedFilename(string filename)
        {
            return filename == null ? null : filename.Replace('\\', '/');
        }

        #endregion

        #region Excel and Parquet

        /// <summary>
        /// The sheet at position idx (1-based) named name, made when the workbook lacks it;
        /// isNew tells which.
        /// </summary>
        public static ClosedXML.Excel.IXLWorksheet GetOrMakeWorksheet(ClosedXML.Excel.XLWorkbook wb, int idx, string name, ref bool isNew)
        {
            if (wb.Worksheets.TryGetWorksheet(name, out ClosedXML.Excel.IXLWorksheet ws))
            {
                isNew = false;
                return ws;
            }
            isNew = true;
            return idx > 0 && idx <= wb.Worksheets.Count + 1 ? wb.Worksheets.Add(name, idx) : wb.Worksheets.Add(name);
        }

        /// <summary>
        /// Writes the model's grid (columns of cells) from row, col; numbers as numbers.
        /// </summary>
        public static void WriteDataModelToWorksheet(this ClosedXML.Excel.IXLWorksheet ws, int row, int col, DJServer.BCommon.DataTableModel model)
        {
            for (int c = 0; c < model.grid.Count; c++)
            {
                for (int r = 0; r < model.grid[c].Count; r++)
                {
                    string v = model.grid[c][r];
                    var cell = ws.Cell(row + r, col + c);
                    if (double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d))
                        cell.SetValue(d);
                    else
                        cell.SetValue(v);
                }
            }
        }

        /// <summary>
        /// Asks for a file and writes the model to a sheet of it, from row, col.
        /// </summary>
        public static void ExportModelToExcel(DJServer.BCommon.DataTableModel model, string filename = "", string sheet = "", int row = 1, int col = 1)
        {
            if (model == null)
                return;
            if (string.IsNullOrEmpty(filename))
                filename = SaveLocatedFile("Export Excel File To", "Excel_Path", "Excel documents (.xlsx)|*.xlsx", ".xlsx");
            if (filename == "")
                return;
            using (var wb = File.Exists(filename) ? new ClosedXML.Excel.XLWorkbook(filename) : new ClosedXML.Excel.XLWorkbook())
            {
                bool isNew = false;
                var ws = GetOrMakeWorksheet(wb, 0, string.IsNullOrEmpty(sheet) ? "Sheet1" : sheet, ref isNew);
                WriteDataModelToWorksheet(ws, row, col, model);
                wb.SaveAs(filename);
            }
        }

        /// <summary>
        /// Asks for a file (when none is given) and saves the spreadsheet's workbook to it as it
        /// is shown.
        /// </summary>
        public static void ExportModelToExcel(Telerik.Windows.Controls.RadSpreadsheet spreadsheet, string filename = "", string sheet = "", int row = 1, int col = 1)
        {
            if (string.IsNullOrEmpty(filename))
                filename = SaveLocatedFile("Export Excel File To", "Excel_Path", "Excel documents (.xlsx)|*.xlsx", ".xlsx");
            if (filename == "")
                return;
            using (Stream fs = File.Create(filename))
            {
                new Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx.XlsxFormatProvider().Export(spreadsheet.Workbook, fs);
            }
        }

        /// <summary>
        /// Asks for a file and writes the model to it as Parquet, every column as text.
        /// </summary>
        public static void ExportModelToParquet(DJServer.BCommon.DataTableModel model)
        {
            if (model == null)
                return;
            string filename = SaveLocatedFile("Export Parquet File To", "Parquet_Path", "Parquet files (.parquet)|*.parquet", ".parquet");
            if (filename == "")
                return;
            DataTable dt = model.GetDataTable(false);
            var fields = dt.Columns.Cast<DataColumn>().Select(c => (Parquet.Schema.Field)new Parquet.Schema.DataField<string>(c.ColumnName)).ToArray();
            var schema = new Parquet.Schema.ParquetSchema(fields);
            List<IDictionary<string, object>> rows = dt.Rows.Cast<DataRow>()
                .Select(r => (IDictionary<string, object>)dt.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] == DBNull.Value ? null : (object)r[c].ToString()))
                .ToList();
            using (Stream fs = File.Create(filename))
            {
                Parquet.Serialization.ParquetSerializer.SerializeUntypedAsync(rows, schema, fs).Wait();
            }
        }

        /// <summary>
        /// Writes the table to a new workbook, its column names in the first row. The cells of
        /// the columns numbered in numericColumns (0-based) are written as numbers where they
        /// parse as one.
        /// </summary>
        public static void ExcelWrite(DataTable table, string filename, int[] numericColumns = null)
        {
            if (table == null || string.IsNullOrEmpty(filename))
                return;
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                var ws = wb.Worksheets.Add(table, string.IsNullOrEmpty(table.TableName) ? "Sheet1" : table.TableName);
                foreach (int c in numericColumns ?? new int[0])
                {
                    if (c < 0 || c >= table.Columns.Count)
                        continue;
                    for (int r = 0; r < table.Rows.Count; r++)
                    {
                        if (double.TryParse(table.Rows[r][c].ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d))
                            ws.Cell(r + 2, c + 1).SetValue(d);
                    }
                }
                wb.SaveAs(filename);
            }
        }

        /// <summary>
        /// The first sheet of a workbook as a table, its first row the column names.
        /// </summary>
        public static DataTable GetDataFromExcel(string path)
        {
            DataTable dt = new DataTable();
            using (var wb = new ClosedXML.Excel.XLWorkbook(path))
            {
                var ws = wb.Worksheets.First();
                var range = ws.RangeUsed();
                if (range == null)
                    return dt;
                bool first = true;
                foreach (var row in range.Rows())
                {
                    if (first)
                    {
                        foreach (var cell in row.Cells())
                            dt.Columns.Add(UniqueLabel(dt.Columns, cell.GetString()));
                        first = false;
                        continue;
                    }
                    dt.Rows.Add(row.Cells().Take(dt.Columns.Count).Select(c => (object)c.GetString()).ToArray());
                }
            }
            return dt;
        }

        /// <summary>
        /// The sheet names of a workbook; null when it cannot be read.
        /// </summary>
        public static List<string> GetAllWorkSheetNames(string path)
        {
            try
            {
                using (var wb = new ClosedXML.Excel.XLWorkbook(path))
                {
                    return wb.Worksheets.Select(w => w.Name).ToList();
                }
            }
            catch
            {
            }
            return null;
        }

        #endregion

        #region Excel templates kept on the server

        /// <summary>
        /// The id to store a template under: the current one when there is one, else one made
        /// from the file's name.
        /// </summary>
        public static string TemplateId(string current, string localFile)
        {
            if (!string.IsNullOrEmpty(current))
                return current;
            return ObjectId.GenerateNewId().ToString() + "_" + Path.GetFileName(localFile);
        }

        /// <summary>
        /// Uploads the workbook under id; the id, or "" when it could not be read or stored (the
        /// error is shown).
        /// </summary>
        public static string OpenAndPushExcelTemplate(FrameworkElement owner, string localFile, string id)
        {
            try
            {
                string hex = Convert.ToHexString(File.ReadAllBytes(localFile));
                ATemplatePush call = new ATemplatePush(UISystem.activeproject, id, hex);
                if (call.Execute().Succeeded())
                    return id;
            }
            catch (Exception ex)
            {
                MessageDialog.Show("", ex.Message);
            }
            return "";
        }

        /// <summary>
        /// The stored template's bytes as hex; error says why when it could not be read.
        /// </summary>
        public static string PullTemplateAsFile(string id, ref string error)
        {
            ATemplatePull call = new ATemplatePull(UISystem.activeproject, id);
            if (call.Execute().Succeeded())
            {
                if (!string.IsNullOrEmpty(call.template))
                    return call.template;
                error = "No template content";
                return "";
            }
            error = call.ReportErrors("");
            if (error == "")
                error = "Cannot read template";
            return "";
        }

        /// <summary>
        /// Saves the stored template to a file the user picks.
        /// </summary>
        public static void DownloadTemplate(string id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            string error = "";
            string hex = PullTemplateAsFile(id, ref error);
            if (error != "")
            {
                MessageDialog.Show("", error);
                return;
            }
            string suggestion = id.Contains('_') ? id.Substring(id.IndexOf('_') + 1) : id;
            if (SaveFileWithSuggestion(out string filename, "Excel documents (.xlsx)|*.xlsx", ".xlsx", suggestion))
                File.WriteAllBytes(filename, Convert.FromHexString(hex));
        }

        #endregion

        /// <summary>
        /// True while the dashboard hosting a control is in design mode (its title is editable
        /// only then).
        /// </summary>
        public static bool InContainerDesignMode(object container)
        {
            return container is DashBoardTilesControl d && !d.dashBoardTitle.IsReadOnly;
        }

        /// <summary>
        /// The grid's search waits delay milliseconds after the last key before filtering.
        /// </summary>
        public static void SetupSearchPanel(Telerik.Windows.Controls.RadGridView grid, int delay)
        {
            grid.SearchDelay = TimeSpan.FromMilliseconds(delay);
        }
    }
}
