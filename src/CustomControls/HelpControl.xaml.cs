/*
 * Shows context help for a key in the description box and hands loading, saving, video playback
 * and URL opening to BCommon.BTools. SetContextHelp stores the key, which the video, URL and
 * update handlers use later. Typing in the find box highlights matches in the text. Clicked
 * hyperlinks are routed by prefix: web addresses open in the shell, "location:" targets go to
 * MainWindow, and "key:" opens floating help. Editing and sending are only allowed when the admin
 * check succeeds.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Interaction logic for HelpControl.xaml
    /// </summary>
    public partial class HelpControl : UserControl
    {
        /// <summary>
        /// Help key from the last completed SetContextHelp; it is null before the first call.
        /// </summary>
        string key;
        public HelpControl()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.UnScale(txtDescription);

            // If the admin check throws, the exception is swallowed and the box stays editable
            // with btnSend visible.
            try
            {
                if (!global::BCommon.BTools.IsHelpAdmin())
                {
                    txtDescription.IsReadOnly = true;
                    btnSend.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }
        /// <summary>
        /// Any exception from the lookup counts as "no video", so the play button ends up disabled.
        /// </summary>
        bool HasVideoFile(string key)
        {
            try
            {
                return global::BCommon.BTools.HelpHasVideoFile(key);
            }catch { }
            return false;
        }

        bool HasURL(string key)
        {
            try
            {
                return global::BCommon.BTools.HelpHasURL(key);
            }
            catch { }
            return false;
        }
        private void PlayVideo(object sender, MouseButtonEventArgs e)
        {
            try
            {
                global::BCommon.BTools.HelpPlayVideoFile(key);
            }catch { }
        }

        private void OpenUrl(object sender, MouseButtonEventArgs e)
        {
            try
            {
                global::BCommon.BTools.HelpOpenUrl(key);
            }
            catch { }
        }

        /// <summary>
        /// If any frame on the current call stack is a method named CalculateAll or
        /// DashBoard_Loaded, the call returns early. The shown text, the stored key and the button
        /// states then stay as they were.
        /// </summary>
        public void SetContextHelp(string _key)
        {
            var stackTrace = new StackTrace();
            if (stackTrace != null)
            {
                foreach (var frame in stackTrace.GetFrames())
                {
                    var currentMethodName = frame.GetMethod().Name;

                    if (currentMethodName == "CalculateAll" || currentMethodName=="DashBoard_Loaded")
                        return;
                }
            }
            // The key and button states are updated only after the text loads. If loading throws,
            // the previous key is kept.
            global::BCommon.BTools.SetContextHelp(_key, txtDescription);
            key = _key;
            btnPlayVideo.IsEnabled = HasVideoFile(key);
            btnOpenURL.IsEnabled = HasURL(key);
        }

        private void txtFind_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on every key release, so highlights always match the current search text.
            TextRange textRange = new TextRange(txtDescription.Document.ContentStart, txtDescription.Document.ContentEnd);
            // Clearing the background removes the previous highlights before a new search. An
            // empty search only clears them.
            textRange.ApplyPropertyValue(TextElement.BackgroundProperty, null);

            string text = textRange.Text;
            string searchString = txtFind.Text;

            if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(searchString))
            {
                TextPointer position = txtDescription.Document.ContentStart;

                // Walks the document one context position at a time. Each step searches only the
                // text up to the next element boundary, so a match split across differently
                // formatted runs is not highlighted. Matching ignores case, so "cat" also marks
                // "Cat".
                while (position.CompareTo(txtDescription.Document.ContentEnd) <= 0)
                {
                    // Stops at the end so GetTextInRun is never called on the end position.
                    if (position.CompareTo(txtDescription.Document.ContentEnd) == 0)
                        break;

                    int indexInRun = position.GetTextInRun(LogicalDirection.Forward).IndexOf(searchString, StringComparison.OrdinalIgnoreCase);

                    if (indexInRun >= 0)
                    {
                        // Moves to the start of the match; for run text "xxab" and search "ab",
                        // indexInRun is 2 and the yellow range covers offsets 2 to 4.
                        position = position.GetPositionAtOffset(indexInRun);

                        if (position != null)
                        {
                            TextPointer nextPointer = position.GetPositionAtOffset(searchString.Length);
                            TextRange range = new TextRange(position, nextPointer);
                            range.ApplyPropertyValue(TextElement.BackgroundProperty, new SolidColorBrush(Colors.Yellow));
                        }
                    }

                    position = position.GetNextContextPosition(LogicalDirection.Forward);
                }
            }
        }

        /// <summary>
        /// The web check ignores case, but the "location:" and "key:" prefixes must be lower case.
        /// A location target is lowercased ("location:Reports" becomes "reports"); a key is passed
        /// unchanged.
        /// </summary>
        private void Hyperlink_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var link = sender as Hyperlink;
            if (link != null)
            {
                string http = link.NavigateUri.ToString();
                if(http.ToLower().StartsWith("http"))
                {
                    // Starts the shell launch on a background task so the click handler returns at
                    // once; launch errors are ignored.
                    Task.Factory.StartNew(() => { 
                    try
                    {
                        var psi = new ProcessStartInfo { UseShellExecute = true, FileName = http };
                        Process.Start(psi);
                    }
                    catch { }
                    });
                    return;
                }
                if(http.StartsWith("location:"))
                {
                    MainWindow.ActivateFromHelpLink(http.Substring("location:".Length).ToLower());
                    return;
                }
                if(http.StartsWith("key:"))
                {
                    MainWindow.OpenFloatingHelp(http.Substring("key:".Length));
                }
            }
        }

        /// <summary>
        /// Passes the lowercased target of a location link to MainWindow when the pointer enters;
        /// Hyperlink_MoveLeave makes the matching leave call.
        /// </summary>
        private void Hyperlink_MouseEnter(object sender, MouseEventArgs e)
        {
            var link = sender as Hyperlink;
            if (link != null)
            {
                string http = link.NavigateUri.ToString();
                if (!http.ToLower().StartsWith("http") && http.StartsWith("location:"))
                {
                    MainWindow.ActivateFromHelpLink_MouseEnter(http.Substring("location:".Length).ToLower());
                }
            }
        }

        private void Hyperlink_MoveLeave(object sender, MouseEventArgs e)
        {
            var link = sender as Hyperlink;
            if (link != null)
            {
                string http = link.NavigateUri.ToString();
                if (!http.ToLower().StartsWith("http") && http.StartsWith("location:"))
                {
                    MainWindow.ActivateFromHelpLink_MouseLeave(http.Substring("location:".Length).ToLower());
                }
            }
        }

        /// <summary>
        /// Sends the current key and text to the first open EditExplorerHelp window. If none is
        /// open, nothing happens.
        /// </summary>
        private void UpdateHelp(object sender, MouseButtonEventArgs e)
        {
            foreach (var w in Application.Current.Windows)
            {
                if (w is EditExplorerHelp)
                {
                    (w as EditExplorerHelp).SendUpdate(key, txtDescription);
                    return;
                }
            }

        }
    }
}
