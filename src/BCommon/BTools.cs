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
            if (stored != null)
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
        public static string PrettyPrint(string json)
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
        /// Asks where to save, starting in the folder last used for key; "" when cancelled.
        /// </summary>
        public static string SaveLocatedFile(string title, string key, string filter, string ext)
        {
            SaveFileDialog dlg = new SaveFileDialog { Title = title, Filter = filter, DefaultExt = ext };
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
        /// Asks for a name; null when cancelled.
        /// </summary>
        public static string GetFromDialog(string title)
        {
            NameDialog nd = new NameDialog("");
            nd.Title = title;
            nd.ShowDialog();
            if (NameDialog.cancelled)
                return null;
            return NameDialog.fileName;
        }

        /// <summary>
        /// As GetFromDialog, starting from suggested; spaces in the answer become underscores.
        /// </summary>
        public static string GetFromDialogNoSpace(string title, string suggested)
        {
            NameDialog nd = new NameDialog(suggested ?? "");
            nd.Title = title;
            nd.ShowDialog();
            if (NameDialog.cancelled)
                return null;
            return NameDialog.fileName.Trim().Replace(' ', '_');
        }

        /// <summary>
        /// A space typed into box is written as an underscore.
        /// </summary>
        public static void TranslateSpaceOn(TextBox box)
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

        public static TreeViewItem DJTreeviewItem()
        {
            return new TreeViewItem();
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
    }
}
