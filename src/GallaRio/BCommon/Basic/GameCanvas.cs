using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace GallaRio.BCommon.Basic
{
    /// <summary>
    /// The terminal's output. In BASIC mode (RunningMode 0) it is a canvas that the program draws
    /// shapes, text and sprites on. In 6502 mode (RunningMode 1) a thread assembles and runs a
    /// program on Simulate, and every frame copies its text screen into the terminal's image:
    /// 40 x 25 character codes from $0400, drawn 8 x 8 pixels each with the CharRom set whose
    /// slot is at $07FF (slot 0 when that slot is empty).
    /// </summary>
    public class GameCanvas : Canvas
    {
        const int SCREEN = 0x0400;
        const int CHARSET_SLOT = 0x07FF;
        const int COLUMNS = 40;
        const int ROWS = 25;

        /// <summary>
        /// Threads drawing on a canvas; the terminal ignores keys while it is not 0. The 6502 run
        /// is not counted, so that Esc reaches the terminal and stops it.
        /// </summary>
        internal static int theadCounter;
        /// <summary>
        /// Set to stop the running 6502 program; the program's thread checks it between steps.
        /// </summary>
        internal static bool simulatorCancelled;
        /// <summary>
        /// Font of the terminal and of the canvas text when set; the system fonts otherwise.
        /// </summary>
        internal static FontFamily gameFontFamily;

        internal Grid computerGrid;
        internal long currentFrame;
        internal int RunningMode;

        Brush brush = Brushes.White;
        WriteableBitmap screen;
        int[] pixels = new int[COLUMNS * 8 * ROWS * 8];
        int[] ram;
        Dictionary<int, BitmapImage> spriteSources = new Dictionary<int, BitmapImage>();
        Dictionary<int, Image> sprites = new Dictionary<int, Image>();

        /// <summary>
        /// Called on every frame (CompositionTarget.Rendering).
        /// </summary>
        internal void Rendering(object sender, EventArgs e)
        {
            currentFrame++;
            if (RunningMode == 1 && ram != null && screen != null)
                DrawScreen();
        }

        /// <summary>
        /// Shows the 6502 screen in the image and makes character set 0 from the font.
        /// </summary>
        internal void C6502Init(Image gameImage)
        {
            screen = new WriteableBitmap(COLUMNS * 8, ROWS * 8, 96, 96, PixelFormats.Bgr32, null);
            gameImage.Source = screen;
            RenderOptions.SetBitmapScalingMode(gameImage, BitmapScalingMode.NearestNeighbor);

            if (CharRom.GetSet(0) == null)
                CharRom.SetPredefined(0, FontSet());
        }

        /// <summary>
        /// Draws the printable ASCII characters of the font into an 8 x 8 character set.
        /// </summary>
        static byte[] FontSet()
        {
            var set = new byte[CharRom.SET_SIZE];
            var typeface = new Typeface(gameFontFamily ?? new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var px = new int[64];
            for (int c = 32; c < 127; c++)
            {
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    var ft = new FormattedText(((char)c).ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, Brushes.White, 1.0);
                    dc.DrawText(ft, new Point((8 - ft.Width) / 2, (8 - ft.Height) / 2));
                }
                var rtb = new RenderTargetBitmap(8, 8, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                rtb.CopyPixels(px, 8 * 4, 0);
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        if (((px[y * 8 + x] >> 24) & 255) > 0x60)
                            set[c * 8 + y] |= (byte)(0x80 >> x);
                    }
                }
            }
            return set;
        }

        void DrawScreen()
        {
            var set = CharRom.GetSet(ram[CHARSET_SLOT]) ?? CharRom.GetSet(0);
            if (set == null)
                return;

            int width = COLUMNS * 8;
            for (int row = 0; row < ROWS; row++)
            {
                for (int col = 0; col < COLUMNS; col++)
                {
                    int code = ram[SCREEN + row * COLUMNS + col] & 255;
                    for (int y = 0; y < 8; y++)
                    {
                        int bits = set[code * 8 + y];
                        int p = (row * 8 + y) * width + col * 8;
                        for (int x = 0; x < 8; x++)
                            pixels[p + x] = (bits & (0x80 >> x)) != 0 ? 0x00FF00 : 0x0A0A0A;
                    }
                }
            }
            screen.WritePixels(new Int32Rect(0, 0, width, ROWS * 8), pixels, width * 4, 0);
        }

        /// <summary>
        /// Starts the thread that assembles the source and runs it from its first block. Errors
        /// of the assembler, and the message the program stops with, go to the terminal.
        /// </summary>
        internal Thread C6502InitProgramRun(string doc)
        {
            var programRam = new int[65536];
            ram = programRam;
            RunningMode = 1;
            simulatorCancelled = false;

            var thread = new Thread(() => RunProgram(doc, programRam));
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        static void RunProgram(string doc, int[] programRam)
        {
            var asm = new Assembler();
            var assembled = asm.Assemble(doc, programRam);
            if (asm.Errors.Count > 0)
            {
                foreach (var error in asm.Errors)
                    BasicTerminal.WriteLn(error);
                return;
            }
            if (assembled.Count == 0)
            {
                BasicTerminal.Report("no code");
                return;
            }

            var sim = new Simulate(programRam);
            sim.SetAssembled(asm, assembled);
            sim.ResetPC();
            while (!simulatorCancelled)
            {
                var msg = sim.step();
                if (msg != "")
                {
                    BasicTerminal.Report(msg);
                    break;
                }
                if (sim.forceBreak)
                {
                    BasicTerminal.Report(sim.forceBreakInfo);
                    break;
                }
            }
        }

        internal void SetBrush(string pen)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    brush = (Brush)new BrushConverter().ConvertFromString(pen);
                }
                catch
                {
                    // an unknown colour name leaves the pen as it was
                }
            });
        }

        internal void SetBackground(string v)
        {
            Dispatcher.Invoke(() => { Background = (Brush)new BrushConverter().ConvertFromString(v); });
        }

        void Add(UIElement element, double x, double y)
        {
            SetLeft(element, x);
            SetTop(element, y);
            Children.Add(element);
        }

        internal void DrawLineTo(int x, int y, int x2, int y2)
        {
            Dispatcher.Invoke(() => Children.Add(new Line { X1 = x, Y1 = y, X2 = x2, Y2 = y2, Stroke = brush }));
        }

        /// <summary>
        /// A line from x,y running w across and h down.
        /// </summary>
        internal void DrawLine(int x, int y, int w, int h)
        {
            DrawLineTo(x, y, x + w, y + h);
        }

        /// <summary>
        /// A filled ellipse centred on x,y with radii w and h.
        /// </summary>
        internal void DrawCircle(int x, int y, int w, int h)
        {
            Dispatcher.Invoke(() => Add(new Ellipse { Width = 2 * w, Height = 2 * h, Fill = brush }, x - w, y - h));
        }

        /// <summary>
        /// A filled rectangle, turned by degrees about its centre.
        /// </summary>
        internal void DrawRectangle(int x, int y, int w, int h, double degrees)
        {
            Dispatcher.Invoke(() => Add(new Rectangle { Width = w, Height = h, Fill = brush, RenderTransform = new RotateTransform(degrees, w / 2.0, h / 2.0) }, x, y));
        }

        internal void DrawText(int x, int y, string txt)
        {
            Dispatcher.Invoke(() =>
            {
                var tb = new TextBlock { Text = txt, Foreground = brush };
                if (gameFontFamily != null)
                    tb.FontFamily = gameFontFamily;
                Add(tb, x, y);
            });
        }

        internal void DefineSprite(int sprite_num, string path)
        {
            Dispatcher.Invoke(() =>
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
                bi.EndInit();
                spriteSources[sprite_num] = bi;
                if (sprites.ContainsKey(sprite_num))
                    sprites[sprite_num].Source = bi;
            });
        }

        /// <summary>
        /// Places the sprite at x,y turned by deg about its centre; a sprite is one image on the
        /// canvas that each call moves.
        /// </summary>
        internal void DrawImage(int sprite_num, int x, int y, double deg)
        {
            Dispatcher.Invoke(() =>
            {
                if (!spriteSources.ContainsKey(sprite_num))
                    return;
                if (!sprites.TryGetValue(sprite_num, out var img))
                {
                    img = new Image { Source = spriteSources[sprite_num], Stretch = Stretch.None };
                    sprites[sprite_num] = img;
                    Children.Add(img);
                }
                SetLeft(img, x);
                SetTop(img, y);
                img.RenderTransform = new RotateTransform(deg, spriteSources[sprite_num].PixelWidth / 2.0, spriteSources[sprite_num].PixelHeight / 2.0);
            });
        }

        internal void SetImageOn(int spn)
        {
            Dispatcher.Invoke(() =>
            {
                if (sprites.TryGetValue(spn, out var img))
                    img.Visibility = Visibility.Visible;
            });
        }

        internal void SetImageOff(int spn)
        {
            Dispatcher.Invoke(() =>
            {
                if (sprites.TryGetValue(spn, out var img))
                    img.Visibility = Visibility.Hidden;
            });
        }

        internal void Clear()
        {
            Dispatcher.Invoke(() =>
            {
                Children.Clear();
                sprites.Clear();
            });
        }

        internal void ClearSprites()
        {
            Dispatcher.Invoke(() =>
            {
                foreach (var img in sprites.Values)
                    Children.Remove(img);
                sprites.Clear();
            });
        }

        internal void ClearNonSprites()
        {
            Dispatcher.Invoke(() =>
            {
                for (int i = Children.Count - 1; i >= 0; i--)
                {
                    if (!(Children[i] is Image img && sprites.ContainsValue(img)))
                        Children.RemoveAt(i);
                }
            });
        }

        internal int CountObjects()
        {
            return Dispatcher.Invoke(() => Children.Count);
        }
    }
}
