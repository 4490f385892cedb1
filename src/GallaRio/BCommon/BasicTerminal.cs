/*
 * Turns a WPF text box into a command console for a BASIC interpreter and forwards drawing calls
 * to a shared game canvas. Key presses are intercepted: with no program running, the text after
 * the last ">" prompt is taken as a command, kept in a history and passed to a callback. While a
 * program runs, keys go into the interpreter's input buffers instead. Output from other threads
 * reaches the box through the dispatcher, and SetCanvas must supply the canvas and image before
 * any drawing or run method is used. A second class builds serialized dashboard reports from grid
 * entries read out of BSON documents, adding rows as the grid positions fill.
 */
using BCommon;
using GallaRio.BCommon.Basic;
using MelvaVex;
using MelvaVex.BCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GallaRio.BCommon
{
    /// <summary>
    /// Each instance owns one text box and its tab; the constructor also stores itself in a static
    /// field so the static Report and WriteLn methods can print without a reference.
    /// </summary>
    public class BasicTerminal
    {
        const int MAX_CANVAS_OBJECTS = 8192;
        TextBox txtTerminal;
        /// <summary>
        /// Index into history for Up/Down recall; 0 is the newest command because Enter inserts at
        /// the front of the list.
        /// </summary>
        int historypos = 0;

        /// <summary>
        /// Set through SetCommandCallback; when present, Enter returns right after calling it, so
        /// no prompt is added here and the callback must produce the next one.
        /// </summary>
        Action<string> commandCallback;
        Action<string> tabCallback;
        private GameCanvas gcanvas;
        private Image gameImage;
        private TabItem ownerTab;
        private string attachedAssemblerFile;

        /// <summary>
        /// WPF renders a FrameworkElement's children only through VisualChildrenCount and
        /// GetVisualChild, so both must read the same _children collection that AddVisual and
        /// ClearVisuals change.
        /// </summary>
        public class MyVisualHost : FrameworkElement
        {
            private VisualCollection _children;

            public MyVisualHost()
            {
                // Passing this as the parent makes every visual added to the collection a visual
                // child of the host.
                _children = new VisualCollection(this);
            }
            protected override int VisualChildrenCount
            {
                get { return _children.Count; }
            }

            protected override Visual GetVisualChild(int index)
            {
                return _children[index];
            }

            public void AddVisual(Visual visual)
            {
                _children.Add(visual);
            }

            public void ClearVisuals()
            {
                _children.Clear();
            }

            /// <summary>
            /// w and h are used as radii around the centre (x, y), so w = 10 gives an ellipse 20
            /// units wide; it has a fill brush of opacity op and no outline pen.
            /// </summary>
            internal void DrawCircle(int x, int y, int w, int h, System.Windows.Media.Color pen, double op)
            {
                DrawingVisual drawingVisual = new DrawingVisual();
                SolidColorBrush scb = new SolidColorBrush(pen);
                scb.Opacity = op;
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawEllipse(scb, null, new System.Windows.Point(x, y), w, h);
                }

                _children.Add(drawingVisual);
            }
        }

        /// <summary>
        /// Buffer of terminal lines that AddNewPrompt joins back into the text box; Enter and Tab
        /// replace it by splitting the current text on '\r'.
        /// </summary>
        List<string> lines = new List<string>();
        /// <summary>
        /// Previous commands, newest first, capped at 100 entries by the Enter handler.
        /// </summary>
        List<string> history = new List<string>();
        string gcanvasPen = "White";
        /// <summary>
        /// Static, so the casing mode is shared by every terminal; when set, Write and WriteLine
        /// upper-case all output.
        /// </summary>
        public static bool UPPER=false;
        double opacity = 1;
        /// <summary>
        /// Re-entry guard for the TextChanged handler, which assigns Text itself and so raises
        /// TextChanged again.
        /// </summary>
        private bool changing;
        private static BasicTerminal main;
        /// <summary>
        /// Has to be assigned from outside before RunAttachedAssembly or Close can do anything;
        /// both skip when it is null.
        /// </summary>
        internal Basic.Basic basic;

        public BasicTerminal(TextBox _txtTerminal, TabItem tiTerminal)
        {
            ownerTab = tiTerminal;
            txtTerminal = _txtTerminal;
            // Enter never puts a line break in the box; the key handler reads the command line and
            // rebuilds the text instead.
            txtTerminal.AcceptsReturn = false;
            txtTerminal.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            // The box starts with a single prompt, and the caret is set to index 1, just after the
            // ">".
            txtTerminal.Text = ">";
            txtTerminal.Focus();
            txtTerminal.CaretIndex = 1;
            txtTerminal.Background = new SolidColorBrush(Colors.Black);
            txtTerminal.Foreground = new SolidColorBrush(Colors.Lime);
            txtTerminal.PreviewKeyDown += TxtTerminal_PreviewKeyDown;
            // Moving the caret to the end before the paste lands puts pasted text on the current
            // command line rather than over earlier output.
            DataObject.AddPastingHandler(txtTerminal, OnPaste);
            txtTerminal.TextChanged += TxtTerminal_TextChanged;
            DropShadowEffect myDropShadowEffect = new DropShadowEffect();
            myDropShadowEffect.Color = Colors.Lime;
            myDropShadowEffect.Direction = 0;
            myDropShadowEffect.ShadowDepth = 0;
            myDropShadowEffect.BlurRadius = 10;
            myDropShadowEffect.Opacity = 0.8;
            txtTerminal.Effect = myDropShadowEffect;
            // This replaces the black brush set above, so the background that stays in effect is
            // the near-black 10,10,10.
            txtTerminal.Background = new SolidColorBrush(Color.FromRgb(10, 10, 10) );
            txtTerminal.PreviewMouseRightButtonDown += TxtTerminal_PreviewMouseRightButtonDown;
            main = this;
        }

        /// <summary>
        /// A new menu is built on every right-click; the detach item appears only while a file is
        /// attached.
        /// </summary>
        private void TxtTerminal_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = new ContextMenu();
            cm.Items.Add(MenuHelper.CreateMenu("Attach External Assembly", AttachAssembly));
            if (attachedAssemblerFile != null)
                cm.Items.Add(MenuHelper.CreateMenu("Detach External Assembly", DeAttachAssembly));
            Login.Scale(cm);
            cm.IsOpen = true;
        }

        private void DeAttachAssembly(object sender, RoutedEventArgs e)
        {
            DetachAssembler();
        }


        private void AttachAssembly(object sender, RoutedEventArgs e)
        {
            // open file dialog box to allow the user to select a file
            // LoadFile which opens a dialog and returns the file name chosen
            BTools.LoadFile(out string filename, "asm Files (*.asm)|*.asm", "*.asm");
            // A null name ends the method; otherwise the name is kept only if the file exists, and
            // the tab header then shows the bare file name without its folder.
            if (filename == null)
                return;
            {
                if (File.Exists(filename))
                {
                    attachedAssemblerFile = filename;
                    ownerTab.Header = new FileInfo(filename).Name;
                }
            }
        }

        /// <summary>
        /// Affects both what the user types, through CharacterCasing, and later output written
        /// through Write and WriteLine, through UPPER.
        /// </summary>
        internal void SetUpper()
        {
            UPPER = true;
            txtTerminal.CharacterCasing=CharacterCasing.Upper;
        }

        internal void SetLower()
        {
            UPPER = false;
            txtTerminal.CharacterCasing = CharacterCasing.Normal;
        }


        private void TxtTerminal_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (!changing)
                {
                    changing = true;

                    TextBox target = sender as TextBox;
                    if (target != null)
                    {
                        if (target.LineCount > target.ActualHeight / 14)
                        {
                            int start = target.GetCharacterIndexFromLineIndex(1);
                            if (start > 0)
                            {
                                target.Text = target.Text.Substring((start));
                                txtTerminal.CaretIndex = txtTerminal.Text.Length;
                            }
                        }
                        target.ScrollToEnd();
                    }
                }
            }
            finally
            {
                changing = false;
            }
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            txtTerminal.CaretIndex = txtTerminal.Text.Length;
        }

        /// <summary>
        /// KeyConverter returns key names such as "A" for Key.A; Space is mapped to a real space,
        /// and names longer than one character are filtered out by the caller.
        /// </summary>
        private string GetActualChar(Key key)
        {
            var c = new KeyConverter();
            var k = c.ConvertToString(key);
            if (k == "Space")
                k = " ";
            return k ?? "";
        }

        /// <summary>
        /// The checks run in a fixed order: an active canvas thread blocks every key, then Ctrl+R
        /// runs an attached file, then a running BASIC program takes the keys, and only after that
        /// do the console keys (Tab, Escape, Enter, arrows, Back) apply.
        /// </summary>
        private void TxtTerminal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // if canvas active then ignore all keys
            if (GameCanvas.theadCounter != 0)
            {
                e.Handled = true;
                return;
            }

            // if assembler file attached then
            //   run the file if the user presses Ctrl+R
            if (!string.IsNullOrEmpty(attachedAssemblerFile))
            {
                // Only the left Ctrl key is tested together with R.
                if (e.Key == Key.R && Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    RunAttachedAssembly();
                    return;
                }
            }

            if (Basic.Basic.basicProgramRunning)
            {
                // check for escape pressed
                if (e.Key == Key.Escape)
                {                
                    // Escape during a run prints the break text, honouring the casing mode, and
                    // clears the shared running flag; the code then goes on to the input checks
                    // below.
                    txtTerminal.AppendText(UPPER ? "*Break*\r".ToUpper() : "*Break*\r");
                    txtTerminal.CaretIndex = txtTerminal.Text.Length;
                    Basic.Basic.basicProgramRunning = false;
                }

                // While the program waits for input, Enter only clears the wait flag and returns,
                // leaving the buffered keys for the interpreter.
                if (Basic.Basic.waitingForInput)
                {
                    if (e.Key == Key.Enter)
                    {
                        Basic.Basic.waitingForInput = false;
                        return;
                    }

                    // Tab and the arrow keys are swallowed so the caret cannot leave the input
                    // position during INPUT.
                    if (new[] { Key.Tab, Key.Up, Key.Down, Key.Left, Key.Right }.Contains(e.Key))
                    {
                        e.Handled = true;
                        return;
                    }
                        
                    // keyBuffer records every key, modifiers included, while StrkeyBuffer below
                    // receives only characters and Back edits.
                    Basic.Basic.keyBuffer.Add(e.Key);
                    if (e.Key != Key.RightShift && 
                        e.Key != Key.LeftShift && 
                        e.Key != Key.LeftCtrl && 
                        e.Key != Key.RightCtrl &&
                        e.Key != e.SystemKey)
                    {
                        if (e.Key == Key.Back)
                        {
                            // Backspace removes the last buffered character; on an empty buffer it
                            // is ignored.
                            if (Basic.Basic.StrkeyBuffer.Count > 0)
                                Basic.Basic.StrkeyBuffer.RemoveAt(Basic.Basic.StrkeyBuffer.Count - 1);
                        }
                        else
                        {
                            var ak = GetActualChar(e.Key);
                            // The single-character test keeps key names like "A" and rejects
                            // longer names; with either Shift held, Key.A adds "A", otherwise "a".
                            if (ak.Length == 1) // probably means key is alphanumeric
                            {
                                bool caps = Keyboard.IsKeyDown(Key.RightShift) || (Keyboard.IsKeyDown(Key.LeftShift));
                                Basic.Basic.StrkeyBuffer.Add(caps ? ak.ToUpper() : ak.ToLower());
                            }
                        }

                    }
                }
                        
                // While waiting for input, keys pass through so the typed text shows in the box;
                // while the program runs without waiting, they are swallowed.
                e.Handled = !Basic.Basic.waitingForInput;
                return;
            }

            // The Tab callback receives the last '\r'-separated line trimmed, with the ">" prompt
            // still attached, unlike the Enter path.
            if (e.Key == Key.Tab && tabCallback != null)
            {
                e.Handled = true;
                // get the command string from txtTerminal
                // pass it into the tab callback
                lines = txtTerminal.Text.Split('\r').ToList();
                var cmdstrtab = lines[lines.Count - 1].Trim();
                tabCallback(cmdstrtab);
                return;
            }

            // Escape when no program is running starts a fresh prompt line and raises the cancel
            // flag checked by the simulator waits.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                txtTerminal.AppendText("\r>");
                txtTerminal.CaretIndex = txtTerminal.Text.Length;
                GameCanvas.simulatorCancelled = true;  // used for BreakSimulation and WaitForRendered
                return;
            }

            // For text ">PRINT 1\r>LIST", the split gives [">PRINT 1", ">LIST"], the last entry
            // trims to ">LIST", and stripping the prompt leaves "LIST". Trim also removes a
            // leading '\n' left by the "\r\n" endings that WriteLine appends.
            if (e.Key == Key.Enter)
            {
                e.Handled=true;
                // get the command string from txtTerminal
                // pass it into processTerminalCommand
                // which should add a prompt
                lines = txtTerminal.Text.Split('\r').ToList();
                var cmdstr = lines[lines.Count - 1].Trim();
                if (cmdstr.StartsWith(">"))
                    cmdstr = cmdstr.Substring(1);
                history.Insert(0, cmdstr);

                // After the insert, a 101st entry drops the oldest command at the end of the list,
                // so at most 100 are kept.
                if (history.Count > 100)
                    history.RemoveAt(history.Count - 1);

                historypos = 0;
                // "cls" is matched in any case; clearing lines makes the AddNewPrompt below
                // rewrite the box as just ">", and the canvas is cleared too.
                if (cmdstr.ToLower() == "cls")
                {
                    lines.Clear();
                    ClearCanvas();
                }
                else
                {
                    if (commandCallback!=null)
                    {
                        commandCallback(cmdstr);
                        return;
                    }
                }

                AddNewPrompt();
            }

            // With history ["c","b","a"] and historypos 0, Up shows "c" and moves to 1, then "b"
            // and 2, then "a" and stays at 2; Down shows the entry at the current position and
            // then steps back toward 0.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {

                if (e.Key == Key.Up && historypos <= history.Count - 1)
                {
                    var ss = history[historypos];
                    string txt = txtTerminal.Text;
                    // Everything after the last '>' in the box is replaced by the recalled
                    // command; if there is no '>', the text is left as it is.
                    int lastIndex = txt.LastIndexOf(">");
                    if (lastIndex != -1)
                    {
                        txt = txt.Substring(0, lastIndex);
                        txt = txt + ">" + ss;
                        txtTerminal.Text = txt;
                        txtTerminal.CaretIndex = txt.Length;
                    }
                    if (historypos < history.Count - 1)
                        historypos++;
                }
                if (e.Key == Key.Down && historypos >= 0 && historypos < history.Count)
                {
                    var ss = history[historypos];
                    string txt = txtTerminal.Text;
                    int lastIndex = txt.LastIndexOf(">");
                    if (lastIndex != -1)
                    {
                        txt = txt.Substring(0, lastIndex);
                        txt = txt + ">" + ss;
                        txtTerminal.Text = txt;
                        txtTerminal.CaretIndex = txt.Length;
                    }
                    if (historypos > 0)
                        historypos--;
                }
                e.Handled = true;
            }

            if (e.Key == Key.Left)
            {
                // can not step back over the '>' or whole text box scrolls to the left
                if (txtTerminal.CaretIndex > 0 && txtTerminal.Text[txtTerminal.CaretIndex-1]=='>')
                {
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.Back)
            {
                // can not step back over the '>' or whole text box scrolls to the left
                if (txtTerminal.CaretIndex > 0 && txtTerminal.Text[txtTerminal.CaretIndex - 1] == '>')
                {
                    e.Handled = true;
                    return;
                }

            }

        }


        /// <summary>
        ///  The user has attached an assembler file to the basic terminal.
        ///  Run the file by sending its contents to the assembler in the
        ///  Basic with an access to the canvas and terminal.
        /// </summary>
        private void RunAttachedAssembly()
        {
            // The file is read again on every run, so edits to it take effect on the next Ctrl+R;
            // any exception is shown in a dialog instead of leaving the key handler.
            try
            {
                // we need access to the Basic object to call the assembler
                if ((basic!=null) && 
                    (!string.IsNullOrEmpty( attachedAssemblerFile)))
                {
                    var str = File.ReadAllText(attachedAssemblerFile);
                    basic.RunAssembly(str);
                }
            }
            catch (Exception ex)
            {
                MelvaVex.MessageDialog.Show("error", "RunAttachedAssembly " + ex.Message);
            }
        }

        /// <summary>
        /// Appends "&gt;" as the new last line, trims the buffer to its newest 100 lines, then
        /// joins the lines with '\r', the same separator Enter splits on. For example, ["a","b"]
        /// becomes "a\rb\r&gt;" with the caret at 6. The box is rewritten from lines alone, so text
        /// appended directly by Write or WriteLine is lost on the next call.
        /// </summary>
        private void AddNewPrompt()
        {
            // needs to be new after last enter
            lines.Add(">");
            string str = "";
            while (lines.Count>100)
            {
                lines.RemoveAt(0);
            }
            for (int t = 0; t < lines.Count; t++)
            {
                str += lines[t];
                if (t<lines.Count-1)
                    str += "\r";
                // The text is assigned on every pass, and only the last pass holds the full joined
                // string.
                txtTerminal.Text = str;
                txtTerminal.CaretIndex = str.Length;
            }
        }

        internal void SetCommandCallback(Action<string> processTerminalCommand)
        {
            commandCallback = processTerminalCommand;
        }

        internal void SetTabCallback(Action<string> processTerminalTab)
        {
            tabCallback = processTerminalTab;
        }

        /// <summary>
        /// Null or empty responses add no line, but a new prompt is still written.
        /// </summary>
        internal void AddResponse(string v)
        {
            if (!string.IsNullOrEmpty(v))
                lines.Add(v);
            AddNewPrompt();
        }

        /// <summary>
        /// Queued on the UI thread so a worker thread can print; unlike AddResponse, an empty
        /// string here is added as a blank line.
        /// </summary>
        internal void AddResponseOnDispatcher(string v)
        {
            // simulator runs in parallel thread
            // use this form to print without using this thread
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() => {
            lines.Add(v);
            AddNewPrompt();
            }));
        }
        /// <summary>
        /// Only buffers the line; it shows up when the next AddNewPrompt rebuilds the box.
        /// </summary>
        internal void AddIntermediateResponse(string v)
        {
                lines.Add(v);
        }

        /// <summary>
        /// Queued on the UI thread and appended straight to the box, so lines does not see it.
        /// </summary>
        internal void WriteLine(string v)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    txtTerminal.AppendText((UPPER ? v.ToUpper() : v) + Environment.NewLine);
                    txtTerminal.ScrollToEnd();
                    txtTerminal.CaretIndex = txtTerminal.Text.Length;
                }));
        }

        /// <summary>
        /// Empties only the visible text; the lines buffer is kept, so the next AddNewPrompt brings
        /// the old lines back.
        /// </summary>
        internal void ClearTerminal()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
               new Action(() =>
               {
                    txtTerminal.Text = "";
               }));
        }

        /// <summary>
        /// Like WriteLine but without a line ending and without moving the caret.
        /// </summary>
        internal void Write(string v)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                txtTerminal.AppendText(UPPER ? v.ToUpper() : v);
                txtTerminal.ScrollToEnd();
            }
            ));
        }

        /// <summary>
        /// Has to run before any drawing, clearing, Sync or run method, since they all use gcanvas
        /// or gameImage. Each canvas subscribes its own Rendering handler here. The C6502Init call
        /// prepares the image output, and the terminal switches to the game font at size 16 when
        /// one is loaded.
        /// </summary>
        internal void SetCanvas(Basic.GameCanvas outputCanvas, System.Windows.Controls.Image _gameImage, Grid _computerGrid)
        {
            gcanvas = outputCanvas;
            gcanvas.computerGrid = _computerGrid;
            gameImage = _gameImage;
            // if render event is added in creator, only one running thread gets the call
            // so do it here, each one gets the call and can check rendering mode to see if it should 
            // render the basic output or the 6502
            System.Windows.Media.CompositionTarget.Rendering += gcanvas.Rendering;
            outputCanvas.C6502Init(_gameImage);

            if (Basic.GameCanvas.gameFontFamily!=null)
            {
                txtTerminal.FontFamily = Basic.GameCanvas.gameFontFamily;
                txtTerminal.FontSize = 16;
                if (UPPER)
                {
                    txtTerminal.CharacterCasing = CharacterCasing.Upper;

                }
            }
        }

        /// <summary>
        /// Forwards to the canvas; the other clear, draw and sprite methods below also pass their
        /// work on to gcanvas.
        /// </summary>
        internal void ClearCanvas()
        {
            gcanvas.Clear();
        }

        internal void ClearCanvasSpritesOnly()
        {
            gcanvas.ClearSprites();
        }
        internal void ClearCanvasExceptSprites()
        {
            gcanvas.ClearNonSprites();
        }

        /// <summary>
        /// The pen name is set on the canvas brush before each shape, so every draw call carries
        /// its own colour rather than relying on the stored gcanvasPen.
        /// </summary>
        internal void DrawLineTo(int x, int y, int x2, int y2, string pen, double op)
        {
            gcanvas.SetBrush(pen);
            gcanvas.DrawLineTo(x, y, x2, y2);
        }

        internal void DrawLine(int x, int y, int w, int h, string pen, double op)
        {
            gcanvas.SetBrush(pen);
            gcanvas.DrawLine(x, y, w, h);
        }

        internal void DrawCircle(int x, int y, int w, int h, string pen, double op)
        {
            gcanvas.SetBrush(pen);
            gcanvas.DrawCircle(x, y, w, h);
        }

        internal void DrawRectangle(int x, int y, int w, int h, string pen, double op, double degrees)
        {
            gcanvas.SetBrush(pen);
            gcanvas.DrawRectangle(x, y, w, h, degrees);
        }

        internal void SetImageOn(int spn)
        {
            gcanvas.SetImageOn(spn);
        }
        internal void SetImageOff(int spn)
        {
            gcanvas.SetImageOff(spn);
        }

        internal void DefineSprite(int sprite_num, string path)
        {
            gcanvas.DefineSprite(sprite_num, path);
        }

        internal void DrawImage(int sprite_num, int x, int y, double deg)
        {
            gcanvas.DrawImage(sprite_num, x, y, deg);
        }

        internal void DrawText(int x, int y, string pen, double op, string txt, int size = 12)
        {
            gcanvas.SetBrush(pen);
            gcanvas.DrawText(x, y, txt);
        }

        /// <summary>
        /// Only records the pen name for GetPen and returns an empty string, the success value
        /// shared with SetBackground and SetOpacity.
        /// </summary>
        internal string SetPen(string v)
        {
            gcanvasPen = v;
            return "";
        }

        internal string SetBackground(string v)
        {
            gcanvas.SetBackground(v);
            return "";
        }
        internal string GetPen()
        {
            return gcanvasPen;
        }

        /// <summary>
        /// On failure the message is returned, and TryParse has already set opacity to 0 through
        /// its out parameter; parsing follows the current culture.
        /// </summary>
        internal string SetOpacity(string v)
        {
            if (!double.TryParse(v, out opacity))
                return "bad opacity";
            return "";
        }
        internal double GetOpacity()
        {
            return opacity;
        }

        /// <summary>
        /// Applies the same 100-line cap that AddNewPrompt uses, without rewriting the box.
        /// </summary>
        internal void TrimLines()
        {
            while (lines.Count > 100)
                lines.RemoveAt(0);
        }

        /// <summary>
        /// Reports the text box's rendered size, not the canvas size.
        /// </summary>
        internal double GetScreenWidth()
        {
            return txtTerminal.ActualWidth;
        }

        internal double GetScreenHeight()
        {
            return txtTerminal.ActualHeight;
        }

        internal int CountCanvasChildren()
        {
            return gcanvas.CountObjects();
        }

        internal void Close()
        {
            try
            {
                // stop the thread that runs the program
                if (basic != null)
                    basic.Close();
            }
            catch
            {
                // no action
            }
        }

        internal long GetCurrentFrame()
        {
            return gcanvas.currentFrame;
        }

        /// <summary>
        /// Blocks the calling thread, yielding its time slice, until the canvas frame counter
        /// differs from its value on entry.
        /// </summary>
        internal void Sync()
        {
            var frame = GetCurrentFrame();
            while (GetCurrentFrame()==frame)
                Thread.Yield();
        }

        internal void WaitForDisplay()
        {
            BTools.WaitForRendered();
        }

        /// <summary>
        /// spin off the thread (via Gamecanvas call) that runs
        /// the assembler program
        /// </summary>
        internal Thread RunAssembly(string doc)
        {
            // set rendering to assm
            gcanvas.Visibility = Visibility.Hidden;
            // Together with hiding the canvas above, this switches output to the image, then
            // returns the thread that C6502InitProgramRun starts for the program text.
            gameImage.Visibility = Visibility.Visible;
            return gcanvas.C6502InitProgramRun(doc);
        }

        internal void RunBasic()
        {
            // The reverse of RunAssembly: the canvas is shown, the image is hidden, the mode is
            // reset to 0 and the cancel flag is raised.
            gcanvas.Visibility = Visibility.Visible;
            gameImage.Visibility = Visibility.Hidden;
            gcanvas.RunningMode = 0;
            GameCanvas.simulatorCancelled = true;
        }

        internal void FocosAtEnd()
        {
            // Queued on the dispatcher so it can be called from any thread.
            Application.Current.Dispatcher.BeginInvoke(
               new Action(() =>
               {
                   txtTerminal.Focus();
                   txtTerminal.CaretIndex = txtTerminal.Text.Length;
                   txtTerminal.ScrollToEnd();
               }));
        }

        /// <summary>
        /// Prints through the last constructed terminal, first a blank line and then the message;
        /// it does nothing if no terminal has been created.
        /// </summary>
        internal static void Report(string lastSimulatorMessage)
        {
            if (main != null)
            {
                main.WriteLine("");
                main.WriteLine(lastSimulatorMessage);
            }
        }

        internal static void WriteLn(string lastSimulatorMessage)
        {
            if (main != null)
            {
                main.WriteLine(lastSimulatorMessage);
            }
        }

        internal void SetForeground(System.Windows.Media.Color col)
        {
            txtTerminal.Foreground = new SolidColorBrush(col);
        }

        /// <summary>
        /// Clears the attachment so Ctrl+R is ignored again, and puts back the default tab header.
        /// </summary>
        internal void DetachAssembler()
        {
            attachedAssemblerFile = null;
            ownerTab.Header = "Terminal";
        }
    }

    /// <summary>
    /// Static helpers that turn grid entries into serialized dashboard reports, returning null on
    /// empty or failing input.
    /// </summary>
    class HelperFunctions
    {
        // this gathers up the data needed to create a dashboard, it does not create the dashboard
        // but instead returns data that allows us to work out WHY we are unable to create a dashboard
        internal static List<MakeIndexDashboard.GridEntry> ParseIndexDashboardEntries(MongoDB.Bson.BsonArray entries)
        {
            // Each array element is cast to BsonDocument, so a non-document element throws; the
            // catch then makes the method return null instead of a partial list. An empty array
            // gives an empty list.
            try
            {
                var ret = new List<MakeIndexDashboard.GridEntry>();
                foreach (MongoDB.Bson.BsonDocument doc in entries)
                {
                    MakeIndexDashboard.GridEntry grent = new MakeIndexDashboard.GridEntry(doc);
                    ret.Add(grent);
                }
                return ret;
            }
            catch
            {
                // empty, make sure we return null if anything goes off piste
            }
            return null;
        }

        /// <summary>
        /// Returns null for an empty list or on any exception. The compact layout starts with 9
        /// slots and adds 3 per new row; the normal one starts with 4 and adds 2. With 11 compact
        /// entries, positions 0 to 8 fill the first grid, reaching position 9 adds a row and raises
        /// the limit to 12, and positions 9 and 10 go into it.
        /// </summary>
        internal static Report CreateIndexDashboard(List<MakeIndexDashboard.GridEntry> entries, bool bCyclePalette, bool bCompact)
        {
            try
            {
                if (entries.Count == 0)
                    return null;

                DashBoardExControl db;

                int limiter;
                int increaselimiter;
                if (bCompact)
                {
                    db = new DashBoardExControl(5, "3x3");
                    limiter = 9;
                    increaselimiter = 3;
                }
                else
                {
                    db = new DashBoardExControl(2, "2x2");
                    limiter = 4;
                    increaselimiter = 2;
                }

                db.SetConstructingMode();
                int pos = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    if (pos == limiter)
                    {
                        limiter += increaselimiter;
                        db.AddConstructingRow();
                    }

                    IProfileControl ipc = new IProfileControl();
                    ipc.SetConstructingMode();
                    ipc.AddConstructedDimension(entries[i].Field);
                    ipc.SetConstructedDisplayMode(1);
                    ipc.SetConstructedHorizontalLegend();
                    ipc.SetConstructedResolveTo(entries[i].ResolveTo);
                    // sorted + SortAscending, sorted + SortDescending + ShowEmpty
                    if (entries[i].Sorted == "Yes")
                        ipc.SetConstructedSortMode(4);

                    // Both the Sorted and ShowEmpty flags match only the exact string "Yes".
                    if (entries[i].ShowEmpty == "Yes")
                        ipc.chkShowEmpty.IsChecked = true;

                    // add this report to the entries[i] row
                    Report r = new MelvaVex.Report(ipc.SerializeReport(0, entries[i].Field, "", null));
                    // pos counts every report added, and it is compared with limiter before each
                    // add so a row exists before its slots are used.
                    db.AddConstructingReport(pos, r);
                    pos++;
                }
                // The palette option applies to the whole dashboard after all reports are in
                // place.
                if (bCyclePalette)
                    db.SetConstructedCycledPalette();
                return new Report(db.SerializeReport(0, "Index Dashboard", "", null));
            }
            catch
            {
                // no report necessary, means we faulted but probably not on checked input
            }
            return null;
        }

        /// <summary>
        /// Builds one crosstab for each unordered pair of fields. For example, 4 entries give 6
        /// pairs, from (0,1) to (2,3), with the later field given first. Only pairs with a Cramér's
        /// V above 0 are kept. The kept crosstabs are ordered from strongest to weakest and at most
        /// 16 are placed, using the same row growth as the index dashboard.
        /// </summary>
        internal static Report CreateAssociationDashboard(List<AssociationAnalysys.GridEntry> entries, bool bCyclePalette, bool bCompact)
        {
            // make all possible combinations of selected fields as crosstabs and order by associations (cramersV).
            try
            {
                if (entries.Count == 0)
                    return null;

                DashBoardExControl db;

                int limiter;
                int increaselimiter;
                if (bCompact)
                {
                    db = new DashBoardExControl(5, "3x3");
                    limiter = 9;
                    increaselimiter = 3;
                }
                else
                {
                    db = new DashBoardExControl(2, "2x2");
                    limiter = 4;
                    increaselimiter = 2;
                }

                db.SetConstructingMode();
                int pos = 0;

                List<FProfileControl> allFPCs = new List<FProfileControl>();
                // make all the crosstabs
                for (int i = 0; i < entries.Count - 1; i++)
                {
                    // Starting j at i + 1 visits each pair once and never pairs a field with
                    // itself.
                    for (int j = i + 1; j < entries.Count; j++)
                    {
                        FProfileControl fpc = new FProfileControl();
                        fpc.SetConstructingMode();
                        fpc.AddConstructedCrosstab(entries[j].Field, entries[i].Field);
                        fpc.SetConstructedDisplayMode(0);
                        double cv = fpc.CalculateCramersVNow();
                        // dont save uninteresting scatter
                        if (cv > 0)
                        {
                            // Title format is the value to two decimals in brackets followed by
                            // the short names, for example "[0.42] age x region".
                            fpc.IFCSetTitle("[" + fpc.cramersV.ToString("F2") + "] " + ShortName(entries[j].Field) + " x " + ShortName(entries[i].Field));
                            allFPCs.Add(fpc);
                        }
                    }
                }
                // sort the crosstabs by cramersV
                for (int i = 0; i < allFPCs.Count - 1; i++)
                {
                    // An exchange sort: swapping whenever a later crosstab has a larger value
                    // leaves the largest remaining value at position i, giving a descending order.
                    for (int j = i + 1; j < allFPCs.Count; j++)
                    {
                        if (allFPCs[i].cramersV < allFPCs[j].cramersV)
                            (allFPCs[j], allFPCs[i]) = (allFPCs[i], allFPCs[j]);
                    }
                }

                // make the dashboard
                for (int i = 0; i < Math.Min(16, allFPCs.Count); i++)
                {
                    // Same row logic as above: with the 2x2 layout, the fifth crosstab (pos 4)
                    // adds a row and raises the limit to 6.
                    if (pos == limiter)
                    {
                        limiter += increaselimiter;
                        db.AddConstructingRow();
                    }

                    // add the FProfile to the dashboard
                    FProfileControl fpc = allFPCs[i];
                    string s = fpc.GetTitle();
                    Report r = new MelvaVex.Report(fpc.SerializeReport(0, s, "", null));
                    db.AddConstructingReport(pos, r);
                    pos++;
                }
                if (bCyclePalette)
                    db.SetConstructedCycledPalette();
                return new Report(db.SerializeReport(0, "Association Dashboard", "", null));
            }
            catch
            {
                // no report necessary, means we faulted but probably not on checked input
            }
            return null;
        }

        /// <summary>
        /// Returns the second dot-separated segment, so "a.b.c" gives "b" and ".b" gives "b"; a
        /// name without a dot comes back unchanged.
        /// </summary>
        private static string ShortName(string field)
        {
            if (field.Contains("."))
            {
                return field.Split(".")[1];
            }
            return field;

        }
    }
}
