/*
 * F's window family: the main form F11, colours and brushes from markup text, the stretched
 * shadow image, pixel rounding, the date text of bound fields, the any-of-chars search of the
 * editor's lookup, and the overlays scripts open in the main window (Window, ShowTable, Message,
 * Notify). Without a window the overlays print to the console. Calls from other threads are
 * passed to the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;

namespace Calnodex
{
    public static partial class F
    {
        // The main window; null until it is created.
        public static F21 F11;

        // Set by a job while it shows a file dialog; cleared when the dialog is done.
        public static bool DialogLock;

        public static int ScreenWidth
        {
            get { return Screen.PrimaryScreen.Bounds.Width; }
        }

        /// <summary>
        /// A colour from a name ("red", "LightGray"), "#rgb", "#rrggbb" or "#aarrggbb"
        /// ("#500099ff" is blue at alpha 0x50), a Color or an ARGB number. Empty or unknown text
        /// gives Color.Empty, which is transparent.
        /// </summary>
        public static Color ToColor(object color)
        {
            if (color == null)
                return Color.Empty;
            if (color is Color)
                return (Color)color;
            if (color is int)
                return Color.FromArgb((int)color);
            string s = color.ToString().Trim().Trim('\'', '"').Trim();
            if (s.Length == 0)
                return Color.Empty;
            if (s[0] == '#')
            {
                string h = s.Substring(1);
                foreach (char c in h)
                {
                    if (!Uri.IsHexDigit(c))
                        return Color.Empty;
                }
                switch (h.Length)
                {
                    case 3:
                        return Color.FromArgb(255, Hex(h, 0, 1) * 17, Hex(h, 1, 1) * 17, Hex(h, 2, 1) * 17);
                    case 6:
                        return Color.FromArgb(255, Hex(h, 0, 2), Hex(h, 2, 2), Hex(h, 4, 2));
                    case 8:
                        return Color.FromArgb(Hex(h, 0, 2), Hex(h, 2, 2), Hex(h, 4, 2), Hex(h, 6, 2));
                    default:
                        return Color.Empty;
                }
            }
            Color named = Color.FromName(s);
            if (named.IsKnownColor)
                return named;
            return Color.Empty;
        }

        private static int Hex(string h, int start, int length)
        {
            int v;
            if (int.TryParse(h.Substring(start, length), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                return v;
            return 0;
        }

        // The colour with its alpha multiplied by opacity (0 to 1).
        public static Color ToColor(string color, float opacity)
        {
            Color c = ToColor(color);
            int a = (int)Math.Round(c.A * Math.Max(0f, Math.Min(1f, opacity)));
            return Color.FromArgb(a, c);
        }

        // "Black,#A31515,Green" gives one solid brush per colour.
        public static Brush[] ToBrushs(string colors)
        {
            if (colors == null)
                return new Brush[0];
            string[] parts = colors.Split(',');
            Brush[] brushes = new Brush[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                brushes[i] = new SolidBrush(ToColor(parts[i]));
            }
            return brushes;
        }

        /// <summary>
        /// The colour as quoted script text, "#rrggbb" or "#aarrggbb" when not opaque, so a
        /// saved record reads it back as text that ToColor and the markup accept.
        /// </summary>
        public static string ToColorString(Color color)
        {
            string s;
            if (color.A == 255)
                s = "#" + color.R.ToString("x2") + color.G.ToString("x2") + color.B.ToString("x2");
            else
                s = "#" + color.A.ToString("x2") + color.R.ToString("x2") + color.G.ToString("x2") + color.B.ToString("x2");
            return "\"" + s + "\"";
        }

        private static Dictionary<Tuple<Image, int, int>, Image> Image16Cache = new Dictionary<Tuple<Image, int, int>, Image>();

        /// <summary>
        /// Stretches img to width x height as a nine-patch: the corners (a third of the image each
        /// way) keep their size, the edges stretch one way and the middle both ways, so a shadow
        /// or frame keeps its border width at any size.
        /// </summary>
        public static Image Image16(Image img, int width, int height)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            if (img == null)
                return new Bitmap(width, height);
            Tuple<Image, int, int> key = Tuple.Create(img, width, height);
            Image cached;
            if (Image16Cache.TryGetValue(key, out cached))
                return cached;
            if (Image16Cache.Count > 64)
                Image16Cache.Clear();

            Bitmap result = new Bitmap(width, height);
            int sw = img.Width, sh = img.Height;
            int cw = Math.Min(sw / 3, width / 2);
            int ch = Math.Min(sh / 3, height / 2);
            int[] sx = { 0, cw, sw - cw, sw };
            int[] sy = { 0, ch, sh - ch, sh };
            int[] dx = { 0, cw, width - cw, width };
            int[] dy = { 0, ch, height - ch, height };
            using (Graphics g = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // SourceCopy: the tiles' soft edges must replace, not add up, where they meet
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        int srcW = sx[col + 1] - sx[col], srcH = sy[row + 1] - sy[row];
                        int dstW = dx[col + 1] - dx[col], dstH = dy[row + 1] - dy[row];
                        if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0)
                            continue;
                        g.DrawImage(img, new Rectangle(dx[col], dy[row], dstW, dstH), sx[col], sy[row], srcW, srcH, GraphicsUnit.Pixel, attributes);
                    }
                }
            }
            Image16Cache[key] = result;
            return result;
        }

        // Rounds to the nearest whole pixel (halves go up).
        public static float FloatRound(float value)
        {
            return (float)Math.Floor(value + 0.5f);
        }

        // Day/month/year, the order the bound fields read back.
        public static string ToDMY(DateTime date)
        {
            return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        // The last index at or before from of any character of anyChars, or -1.
        public static int LastIndexOf(string text, string anyChars, int from)
        {
            if (text == null || anyChars == null || text.Length == 0)
                return -1;
            from = Math.Min(from, text.Length - 1);
            if (from < 0)
                return -1;
            return text.LastIndexOfAny(anyChars.ToCharArray(), from);
        }

        // True when the window exists and the call has to go to its thread.
        private static bool OtherThread()
        {
            return F11 != null && !F11.IsDisposed && F11.IsHandleCreated && F11.InvokeRequired;
        }

        private static bool HasWindow()
        {
            return F11 != null && !F11.IsDisposed && F11.Doc != null;
        }

        /// <summary>
        /// Opens a window with the title bar, buttons and resize handles of the document's window
        /// chrome around markup, and returns the window element (the tag win1).
        /// </summary>
        public static DOM Window(string title, string markup)
        {
            if (!HasWindow())
                return null;
            if (OtherThread())
                return (DOM)F11.Invoke(new Func<string, string, DOM>(Window), title, markup);
            Docu doc = F11.Doc;
            doc.Win0(title, markup ?? "");
            F11.Invalidate();
            // Win0 appends the window last; opening it may delete another element (a menu).
            return (DOM)doc.dom.Childs[doc.dom.Childs.Count - 1];
        }

        // A window holding a data grid of table.
        public static void ShowTable(string title, Objs table)
        {
            if (!HasWindow())
            {
                Console.WriteLine(title + ": " + (table == null ? 0 : table.Count) + " rows");
                return;
            }
            if (OtherThread())
            {
                F11.Invoke(new System.Action<string, Objs>(ShowTable), title, table);
                return;
            }
            DOM win = Window(title, "");
            if (win == null || table == null)
                return;
            Objs bodies = win.GetByTag("body");
            if (bodies.Count == 0)
                return;
            DOM body = (DOM)bodies[0];
            DOM grid = new DOM();
            grid.Tag = "table";
            grid.Parent = body;
            grid.Target = body.Target;
            grid.Set("dock", "fill");
            grid.Set("table", table);
            body.Childs.Add(grid);
            if (body.Draw != null)
            {
                DrTable dr = new DrTable();
                dr.Parent = body.Draw;
                dr.Target = body.Draw.Target;
                dr.TextStyle = body.Draw.TextStyle;
                grid.ToDr(dr);
                body.Draw.Childs.Add(dr);
            }
            F11.Invalidate();
        }

        // A box in the middle of the window for four seconds (click closes it).
        public static void Message(string text)
        {
            if (!HasWindow())
            {
                Console.WriteLine(text);
                return;
            }
            if (OtherThread())
            {
                F11.BeginInvoke(new System.Action<string>(Message), text);
                return;
            }
            F11.Doc.Message(text);
            F11.Invalidate();
        }

        // A short note in the bottom right corner for one second.
        public static void Notify(string text)
        {
            if (!HasWindow())
            {
                Console.WriteLine(text);
                return;
            }
            if (OtherThread())
            {
                F11.BeginInvoke(new System.Action<string>(Notify), text);
                return;
            }
            F11.Doc.Notify(text);
            F11.Invalidate();
        }
    }
}
