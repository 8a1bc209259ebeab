/*
 * Supplies the launcher's colour palette and drawing helpers, two small value holders that repaint
 * their owning control, a custom-painted button, and two interchangeable sources that fetch update
 * text and files. GiltButton paints itself entirely through Theme's colours and its letter-spaced
 * text helpers. Slot and Road only store a value and invalidate their owner, so the owner's own
 * paint code must read them. HttpSource and FolderSource share the GetText/GetFile shape:
 * HttpSource resumes partial files and reports progress as byte chunks, while FolderSource copies
 * whole files and reports the full size once.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace EvmeVan.Launcher
{
    // The Night-garden parchment — on the paper; the twilight under glass.
    internal static class Theme
    {
        public static readonly Color Gilt = Color.FromArgb(201, 169, 78);
        public static readonly Color GiltDim = Color.FromArgb(125, 106, 53);
        /// <summary>
        /// Gilt's RGB with alpha 97, since the four-argument FromArgb takes alpha first.
        /// </summary>
        public static readonly Color GiltSoft = Color.FromArgb(97, 201, 169, 78);
        public static readonly Color Ink = Color.FromArgb(233, 220, 182);
        public static readonly Color Dim = Color.FromArgb(156, 150, 132);
        public static readonly Color NightInk = Color.FromArgb(185, 182, 196);
        public static readonly Color Night0 = Color.FromArgb(11, 15, 30);
        public static readonly Color Night1 = Color.FromArgb(43, 54, 96);
        public static readonly Color Deep = Color.FromArgb(5, 6, 14);
        public static readonly Color Star = Color.FromArgb(223, 232, 255);
        public static readonly Color GoTop = Color.FromArgb(236, 212, 132);
        public static readonly Color GoFoot = Color.FromArgb(169, 138, 60);
        public static readonly Color GoLine = Color.FromArgb(246, 230, 166);
        public static readonly Color GoInk = Color.FromArgb(23, 19, 10);
        /// <summary>
        /// A near-white at alpha 14, a faint wash laid over the dark base of non-primary buttons
        /// when they are not hovered.
        /// </summary>
        public static readonly Color Slot = Color.FromArgb(14, 255, 244, 214);
        public static readonly Color Bad = Color.FromArgb(208, 87, 74);
        public static readonly Color BadInk = Color.FromArgb(240, 196, 189);
        public static readonly Color Field = Color.FromArgb(7, 8, 16);
        public const string Serif = "Georgia";

        /// <summary>
        /// Fills a diamond centred on (x, y) whose corners lie s away along each axis; x=10, y=10,
        /// s=4 gives corners (10,6), (14,10), (10,14) and (6,10).
        /// </summary>
        public static void Diamond(Graphics g, float x, float y, float s, Color c)
        {
            using (SolidBrush b = new SolidBrush(c))
                g.FillPolygon(b, new[] { new PointF(x, y - s), new PointF(x + s, y), new PointF(x, y + s), new PointF(x - s, y) });
        }

        // Letters drawn one by one with tracking between them.
        public static void Spaced(Graphics g, string s, Font f, Color c, float x, float y, float track)
        {
            using (SolidBrush b = new SolidBrush(c))
                foreach (char ch in s)
                {
                    string one = ch.ToString();
                    g.DrawString(one, f, b, x, y, StringFormat.GenericTypographic);
                    // GenericTypographic measures without padding, so a lone space measures near
                    // zero; spaces therefore advance by a third of the font size, and every
                    // character adds track after it.
                    x += (ch == ' ' ? f.Size * 0.33f : g.MeasureString(one, f, PointF.Empty, StringFormat.GenericTypographic).Width) + track;
                }
        }

        /// <summary>
        /// Uses the same per-character rule as Spaced so that text centred with this width lands
        /// where Spaced draws it. The final track is removed because no letter follows the last
        /// one: widths 7 and 8 with track 3 give 7+3+8+3-3 = 18. An empty string returns -track.
        /// </summary>
        public static float SpacedWidth(Graphics g, string s, Font f, float track)
        {
            float w = 0;
            foreach (char ch in s)
                w += (ch == ' ' ? f.Size * 0.33f : g.MeasureString(ch.ToString(), f, PointF.Empty, StringFormat.GenericTypographic).Width) + track;
            return w - track;
        }

        /// <summary>
        /// Called at the start of each paint so that shapes and text are antialiased and the
        /// half-pixel offsets used below land cleanly.
        /// </summary>
        public static void Quality(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        }
    }

    // A line of text the owner paints; each change repaints the owner.
    internal class Slot
    {
        private readonly System.Windows.Forms.Control owner;
        private string text = "";
        public Slot(System.Windows.Forms.Control owner) { this.owner = owner; }
        /// <summary>
        /// Null becomes an empty string, so Text is never null, and every set repaints the owner.
        /// </summary>
        public string Text { get { return text; } set { text = value ?? ""; owner.Invalidate(); } }
    }

    // The progress value behind the owner's bar; each change repaints the owner.
    internal class Road
    {
        private readonly System.Windows.Forms.Control owner;
        private int value;
        private int max = 100;
        public Road(System.Windows.Forms.Control owner) { this.owner = owner; }
        /// <summary>
        /// Clamped to at least 1 so that Fraction never divides by zero.
        /// </summary>
        public int Maximum { get { return max; } set { max = Math.Max(1, value); owner.Invalidate(); } }
        /// <summary>
        /// Value itself is not clamped; Fraction clamps on read, so Value 150 of 100 gives 1.0 and
        /// Value -5 gives 0.
        /// </summary>
        public int Value { get { return value; } set { this.value = value; owner.Invalidate(); } }
        public float Fraction { get { return Math.Max(0f, Math.Min(1f, (float)value / max)); } }
    }

    internal class GiltButton : System.Windows.Forms.Control
    {
        /// <summary>
        /// Selects the paint branch: Glyph draws a cross or a bar, Link draws underlined text, Go
        /// draws a gold gradient, and any other kind draws a dark box.
        /// </summary>
        public BtnKind Kind;
        private bool hover, down;

        public GiltButton(string text, BtnKind kind)
        {
            Text = text;
            Kind = kind;
            // With UserPaint, AllPaintingInWmPaint and double buffering, OnPaint does all drawing
            // without flicker; SupportsTransparentBackColor must be set before BackColor can be
            // Transparent.
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw |
                     System.Windows.Forms.ControlStyles.SupportsTransparentBackColor | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                     System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = System.Windows.Forms.Cursors.Hand;
            // Glyph buttons are left out of the Tab order.
            TabStop = kind != BtnKind.Glyph;
        }

        /// <summary>
        /// Raises Click from code, but only while the button is enabled.
        /// </summary>
        public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so a press dragged off the button is not drawn as
        /// held.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            // Enter and Space click the button from the keyboard; the key is marked handled before
            // base processing.
            if (e.KeyCode == System.Windows.Forms.Keys.Return || e.KeyCode == System.Windows.Forms.Keys.Space)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // Inset by half a pixel so the one-pixel outline falls on pixel centres, and one pixel
            // narrower so the right and bottom edges stay inside the control.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // A disabled button draws its fills, lines and text at alpha 90.
            int a = Enabled ? 255 : 90;
            if (Kind == BtnKind.Glyph)
            {
                // The ✕ — two hairlines, drawn; no font dependency.
                using (Pen p = new Pen(Color.FromArgb(a, hover ? Theme.Ink : Theme.GiltDim), 1.4f))
                {
                    float cx = Width / 2f, cy = Height / 2f;
                    // Text "x" draws a 10-by-10 cross at the centre; any other text draws a
                    // 12-pixel bar 3 pixels below centre.
                    if (Text == "x") { g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(p, cx + 5, cy - 5, cx - 5, cy + 5); }
                    else g.DrawLine(p, cx - 6, cy + 3, cx + 6, cy + 3);
                }
                return;
            }
            if (Kind == BtnKind.Link)
            {
                // The footer link — serif, low key, a hairline beneath.
                using (Font f = new Font(Theme.Serif, 9f))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(a, hover && Enabled ? Theme.GoTop : Theme.Gilt)))
                using (Pen p = new Pen(Color.FromArgb(Enabled ? 110 : 40, Theme.Gilt)))
                {
                    SizeF s = g.MeasureString(Text, f);
                    // Right-aligns the text; the underline runs from 3 pixels past the text's
                    // start to 3 pixels short of the right edge, one pixel above the measured text
                    // height.
                    float x = Width - s.Width;
                    g.DrawString(Text, f, b, x, 0f);
                    g.DrawLine(p, x + 3, s.Height - 1, Width - 3, s.Height - 1);
                }
                return;
            }
            bool primary = Kind == BtnKind.Go;
            if (primary)
            {
                // Pressing swaps the top to the foot colour, so the gradient goes flat; hovering
                // lightens it. The 90-degree angle runs the gradient from top to bottom.
                Color top = down ? Theme.GoFoot : hover ? Theme.GoLine : Theme.GoTop;
                using (System.Drawing.Drawing2D.LinearGradientBrush lgb = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new RectangleF(0, 0, Width, Height), Color.FromArgb(a, top), Color.FromArgb(a, Theme.GoFoot), 90f))
                    g.FillRectangle(lgb, r);
                using (Pen p = new Pen(Color.FromArgb(a, Theme.GoLine))) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            }
            else
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(170, Theme.Night0))) g.FillRectangle(fill, r);
                using (SolidBrush wash = new SolidBrush(hover && Enabled ? Color.FromArgb(34, 255, 244, 214) : Theme.Slot)) g.FillRectangle(wash, r);
                // The border is fully opaque on hover, alpha 97 at rest and alpha 40 when
                // disabled.
                using (Pen p = new Pen(Color.FromArgb(Enabled ? (hover ? 255 : 97) : 40, Theme.Gilt))) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            }
            // A dotted focus frame inset by 3 pixels appears only on a focused, enabled button.
            if (Focused && Enabled)
                using (Pen f = new Pen(Color.FromArgb(150, Theme.GoLine)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                    g.DrawRectangle(f, 3, 3, Width - 7, Height - 7);
            using (Font ft = new Font(Theme.Serif, 10.5f, primary ? FontStyle.Bold : FontStyle.Regular))
            {
                string t = Text.ToUpperInvariant();
                // The upper-cased text is measured with the same track of 3 it is drawn with, then
                // centred: a 100-pixel button with text 60 wide starts at x = 20.
                float tw = Theme.SpacedWidth(g, t, ft, 3);
                Theme.Spaced(g, t, ft, Color.FromArgb(a, primary ? Theme.GoInk : Theme.Ink),
                    (Width - tw) / 2f, (Height - ft.Height) / 2f + 1f, 3f);
            }
        }
    }

    // The root — the source of an install, given as an address: "where the
    // real server is". baseUrl is the folder the manifest and change sets hang
    // off; relative paths come from the manifest itself.
    public class HttpSource : ISource
    {
        private readonly string baseUrl;

        public HttpSource(string url) { baseUrl = url.TrimEnd('/') + "/"; }
        public string Name { get { return baseUrl; } }

        private HttpWebRequest Req(string rel, int timeoutMs)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(baseUrl + rel);
            // Timeout bounds the wait for a response; ReadWriteTimeout bounds each read from the
            // response stream at 30 seconds.
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = 30000;
            r.UserAgent = "EvmeVanLauncher";
            // Decompression is off, so the bytes written are the bytes the server sent.
            r.AutomaticDecompression = DecompressionMethods.None;
            return r;
        }

        // Text is fetched fresh every time; the query string defeats
        // intermediaries' caches.
        public string GetText(string rel)
        {
            // The tick count is appended with "?", so rel must not already carry a query string.
            HttpWebRequest r = Req(rel + "?t=" + DateTime.UtcNow.Ticks, 5000);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // Files stream. A partial file from an interrupted run resumes with a
        // Range request; the connect timeout is the more forgiving, because a
        // file in flight is being seen to work. A server that ignores the Range
        // answers 200, which restarts the file — never appends a full body to a
        // partial.
        public void GetFile(string rel, string dest, long size, Action<long> progress)
        {
            // The length already on disk, left by an earlier run.
            long have = File.Exists(dest) ? new FileInfo(dest).Length : 0;
            // A file longer than expected cannot be a prefix of the target, so it is deleted and
            // fetched from the start.
            if (have > size) { File.Delete(dest); have = 0; }
            // An empty file that is not there yet is still fetched, so that dest exists.
            if (have == size && File.Exists(dest)) return; // an interrupted run got this far already
            HttpWebRequest r = Req(rel, 15000);
            // Asks for everything from offset have to the end.
            if (have > 0) r.AddRange(have);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            {
                // A 200 answer resets have, so the stream below opens with Create and truncates
                // the partial file instead of appending to it.
                if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                using (Stream src = resp.GetResponseStream())
                using (FileStream w = new FileStream(dest, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[1 << 16];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        w.Write(buf, 0, n);
                        have += n;
                        // The callback receives each chunk's byte count, not a running total;
                        // bytes resumed from disk are never reported.
                        if (progress != null) progress(n);
                    }
                }
            }
        }
    }

    // The source being a folder on disk: same interface, so one code path
    // serves both.
    public class FolderSource : ISource
    {
        private readonly string root;

        public FolderSource(string dir) { root = dir; }
        public string Name { get { return root; } }

        /// <summary>
        /// Paths use '/' separators and are converted to backslashes before being combined under
        /// the root.
        /// </summary>
        private string P(string rel) { return Path.Combine(root, rel.Replace('/', '\\')); }
        public string GetText(string rel) { return File.ReadAllText(P(rel), Encoding.UTF8); }

        public void GetFile(string rel, string dest, long size, Action<long> progress)
        {
            // Overwrite is on, so a leftover file at dest is replaced; a local copy needs no
            // resume.
            File.Copy(P(rel), dest, true);
            // Reports the caller's expected size in one call after the copy, keeping the same byte
            // units as HttpSource; the copied file's actual length is not checked.
            if (progress != null) progress(size);
        }
    }

    public class UpdateException : Exception
    {
        public UpdateException(string m) : base(m) { }
    }
}
