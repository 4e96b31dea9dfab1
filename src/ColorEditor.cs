/*
 * Dialog for a zone's custom colours. It edits two colours, the body and the accent, one at a
 * time: a saturation/value square and a hue bar (through Hsv), a row of swatches taken from the
 * built-in themes, and an eyedropper that is pressed and dragged onto any point of the screen and
 * takes that pixel's colour when released. A track bar sets the body's alpha (40..255). Every
 * change calls Changed so the zone can preview it live; the caller keeps or restores the colours
 * depending on OK or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskZone
{
    public class ColorEditor : Form
    {
        /// <summary>Called after every change of Body, Accent or Alpha.</summary>
        public Action Changed;

        /// <summary>
        /// Body stays opaque; its transparency is kept separately in Alpha.
        /// </summary>
        public Color Body { get { return body; } }
        public Color Accent { get { return accent; } }
        /// <summary>
        /// Read straight from the track bar, so the value is always within its 40..255 range.
        /// </summary>
        public int Alpha { get { return alphaBar.Value; } }

        /// <summary>
        /// Both colours are kept with alpha 255, because the constructor and SetColor force it;
        /// transparency lives only in the track bar.
        /// </summary>
        private Color body, accent;
        private bool editAccent;
        /// <summary>
        /// h, s and v describe Current. LoadHsv refills them from the colour. While dragging,
        /// Pad.Track writes them and builds the colour from them, so h is never recomputed from the
        /// colour mid-drag.
        /// </summary>
        private double h, s, v;
        /// <summary>
        /// Every pixel size in the dialog and in Pad goes through S with this factor.
        /// </summary>
        private readonly float scale;
        private readonly Pad pad;
        private readonly RadioButton rBody, rAccent;
        private readonly TrackBar alphaBar;
        private readonly Label alphaLabel, hexLabel;

        public ColorEditor(Color body, Color accent, int alpha, float scale)
        {
            // Any alpha in the incoming colours is dropped here. The caller's alpha reaches the
            // dialog only through the alpha argument.
            this.body = Color.FromArgb(255, body);
            this.accent = Color.FromArgb(255, accent);
            this.scale = scale;
            var p = XyTheme.P;

            Text = "區域色彩";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            MaximizeBox = MinimizeBox = false;
            // With automatic scaling off, all sizing comes from S, including the pixel-unit font
            // below.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = p.Back;
            ForeColor = p.Fore;
            Font = new Font("Microsoft JhengHei UI", S(13), GraphicsUnit.Pixel);
            ClientSize = new Size(S(300), S(420));

            rBody = new RadioButton { Text = "底色", Checked = true, Bounds = new Rectangle(S(12), S(10), S(90), S(26)) };
            rAccent = new RadioButton { Text = "強調色", Bounds = new Rectangle(S(110), S(10), S(100), S(26)) };
            // Radio buttons in one container uncheck each other, so this fires on both switches.
            // It reloads h, s and v from the newly selected colour without raising Changed.
            rAccent.CheckedChanged += delegate { editAccent = rAccent.Checked; LoadHsv(); };
            hexLabel = new Label { Bounds = new Rectangle(S(212), S(14), S(80), S(22)), TextAlign = ContentAlignment.MiddleRight };

            pad = new Pad(this) { Bounds = new Rectangle(S(12), S(44), S(276), S(252)) };

            var dropper = new Button { Text = "吸管（按住拖到螢幕上放開）", Bounds = new Rectangle(S(12), S(304), S(276), S(28)) };
            Flat(dropper);
            // While the left button is held, the button keeps the mouse capture. That is why
            // MouseUp arrives here wherever the pointer is released, with e.Location in the
            // button's own coordinates.
            dropper.MouseDown += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) dropper.Cursor = Cursors.Cross; };
            dropper.MouseUp += delegate(object o, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                dropper.Cursor = Cursors.Default;
                // 放開的點落在按鈕自己上面就當作沒取色
                if (dropper.ClientRectangle.Contains(e.Location)) return;
                // Cursor.Position is in screen coordinates and is read at release time. LoadHsv
                // follows because the picked colour did not come from h, s and v.
                SetColor(PixelAt(Cursor.Position));
                LoadHsv();
            };

            alphaLabel = new Label { Bounds = new Rectangle(S(12), S(342), S(90), S(26)), TextAlign = ContentAlignment.MiddleLeft };
            // The initial value is clamped because a TrackBar throws when Value lies outside
            // Minimum..Maximum. It is set before ValueChanged is hooked, so construction raises no
            // Changed.
            alphaBar = new TrackBar
            {
                Minimum = 40, Maximum = 255, TickStyle = TickStyle.None, AutoSize = false,
                Value = Math.Max(40, Math.Min(255, alpha)),
                Bounds = new Rectangle(S(100), S(340), S(188), S(30)), BackColor = p.Back
            };
            alphaBar.ValueChanged += delegate { ShowAlpha(); Fire(); };

            var ok = new Button { Text = "確定", DialogResult = DialogResult.OK, Bounds = new Rectangle(S(108), S(380), S(86), S(30)) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(S(202), S(380), S(86), S(30)) };
            Flat(ok); Flat(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.AddRange(new Control[] { rBody, rAccent, hexLabel, pad, dropper, alphaLabel, alphaBar, ok, cancel });
            // These run after every control exists, so hexLabel, alphaLabel and h, s, v are filled
            // before the first paint.
            ShowAlpha();
            LoadHsv();
        }

        /// <summary>
        /// Truncates toward zero. At scale 1.25, S(13) gives 16 and S(5) gives 6.
        /// </summary>
        private int S(int x) { return (int)(x * scale); }

        private void Flat(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = XyTheme.P.Panel;
            b.ForeColor = XyTheme.P.Fore;
            b.FlatAppearance.BorderColor = XyTheme.P.Border;
        }

        private Color Current { get { return editAccent ? accent : body; } }

        /// <summary>
        /// Raises no Changed; it only syncs the HSV state, hex text and square to Current.
        /// </summary>
        private void LoadHsv()
        {
            Hsv.FromColor(Current, out h, out s, out v);
            hexLabel.Text = Theme.ToHex(Current);
            pad.Rebuild();
        }

        /// <summary>
        /// Integer percentage. A value of 150 gives 15000/255 = 58%, and the minimum of 40 gives
        /// 15%.
        /// </summary>
        private void ShowAlpha() { alphaLabel.Text = "濃淡 " + (alphaBar.Value * 100 / 255) + "%"; }

        /// <summary>
        /// h, s and v are left untouched, so callers whose colour did not come from them follow
        /// with LoadHsv.
        /// </summary>
        private void SetColor(Color c)
        {
            c = Color.FromArgb(255, c);
            if (editAccent) accent = c; else body = c;
            hexLabel.Text = Theme.ToHex(c);
            pad.Invalidate();
            Fire();
        }

        private void Fire() { if (Changed != null) Changed(); }

        /// <summary>
        /// Copies the single screen pixel at pt into a 1x1 bitmap and reads it back.
        /// </summary>
        private static Color PixelAt(Point pt)
        {
            using (var bmp = new Bitmap(1, 1))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(pt, Point.Empty, new Size(1, 1));
                return bmp.GetPixel(0, 0);
            }
        }

        // 色盤：左邊飽和度／明度方塊，右邊色相條，下面一排內建主題的顏色
        private class Pad : Control
        {
            /// <summary>
            /// Pad reads and writes the editor's private h, s and v directly, and goes through
            /// SetColor and LoadHsv to commit.
            /// </summary>
            private readonly ColorEditor ed;
            /// <summary>
            /// Distinct opaque theme colours, body before accent for each theme in Theme.All order.
            /// The list is capped at 16, which is two rows of eight.
            /// </summary>
            private readonly List<Color> swatches = new List<Color>();
            private int dragArea;      // 0 沒有、1 方塊、2 色相條

            public Pad(ColorEditor ed)
            {
                this.ed = ed;
                DoubleBuffered = true;
                foreach (Theme t in Theme.All)
                    foreach (Color c in new[] { t.body, t.accent })
                    {
                        Color o = Color.FromArgb(255, c);
                        if (!swatches.Contains(o) && swatches.Count < 16) swatches.Add(o);
                    }
            }

            /// <summary>
            /// The side of a swatch cell. A width of 276 gives 34, leaving 4 unused pixels at the
            /// right.
            /// </summary>
            private int Sw { get { return Width / 8; } }
            /// <summary>
            /// Ceiling of count/8: 16 swatches give 2 rows, 9 give 2, and 0 give none.
            /// </summary>
            private int SwRows { get { return (swatches.Count + 7) / 8; } }
            /// <summary>
            /// At scale 1 with a 276x252 pad and 16 swatches, the square is 244 wide and 252-68-8 =
            /// 176 high.
            /// </summary>
            private Rectangle Square { get { int gap = ed.S(8), bar = ed.S(24); return new Rectangle(0, 0, Width - bar - gap, Height - SwRows * Sw - gap); } }
            /// <summary>
            /// Starts 8 px right of the square and takes the remaining width, which is 24 at scale
            /// 1.
            /// </summary>
            private Rectangle HueBar { get { Rectangle q = Square; return new Rectangle(q.Right + ed.S(8), 0, Width - q.Right - ed.S(8), q.Height); } }

            /// <summary>
            /// Everything is drawn from the editor's fields, so rebuilding is just a repaint.
            /// </summary>
            public void Rebuild() { Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                var p = XyTheme.P;
                g.Clear(p.Back);
                Rectangle q = Square, hb = HueBar;
                // 白色→純色相（飽和度），再疊一層透明→黑（明度）
                using (var br = new LinearGradientBrush(q, Color.White, Hsv.ToColor(ed.h, 1, 1), LinearGradientMode.Horizontal)) g.FillRectangle(br, q);
                // This is drawn over the saturation gradient, darkening toward the bottom for
                // value.
                using (var br = new LinearGradientBrush(q, Color.FromArgb(0, 0, 0, 0), Color.Black, LinearGradientMode.Vertical)) g.FillRectangle(br, q);
                using (var br = new LinearGradientBrush(hb, Color.Red, Color.Red, LinearGradientMode.Vertical))
                {
                    var cb = new ColorBlend(7);
                    // Stops sit at hues 0, 60 … 300 and 360%360 = 0, so the bar is red at both
                    // ends, at positions i/6.
                    for (int i = 0; i < 7; i++) { cb.Colors[i] = Hsv.ToColor(i * 60 % 360, 1, 1); cb.Positions[i] = i / 6f; }
                    br.InterpolationColors = cb;
                    g.FillRectangle(br, hb);
                }
                using (var pen = new Pen(p.Border)) { g.DrawRectangle(pen, q.X, q.Y, q.Width - 1, q.Height - 1); g.DrawRectangle(pen, hb.X, hb.Y, hb.Width - 1, hb.Height - 1); }

                // 目前位置的記號
                int mx = q.X + (int)(ed.s * (q.Width - 1)), my = q.Y + (int)((1 - ed.v) * (q.Height - 1)), r = ed.S(5);
                // The ring is black on bright colours and white on dark ones, so it stays visible.
                using (var pen = new Pen(ed.v > 0.5 ? Color.Black : Color.White, Math.Max(1, ed.S(2)))) g.DrawEllipse(pen, mx - r, my - r, r * 2, r * 2);
                // Maps h linearly onto the bar height, which is the inverse of the mapping in
                // Track.
                int hy = hb.Y + (int)(ed.h / 360 * (hb.Height - 1));
                using (var pen = new Pen(p.Fore, Math.Max(1, ed.S(2)))) g.DrawRectangle(pen, hb.X - 1, hy - ed.S(2), hb.Width + 1, ed.S(4));

                // This must match the swatch origin used in OnMouseDown, or clicks would hit the
                // wrong cell.
                int sw = Sw, top = q.Bottom + ed.S(8);
                for (int i = 0; i < swatches.Count; i++)
                {
                    var cell = new Rectangle((i % 8) * sw + ed.S(2), top + (i / 8) * sw + ed.S(2), sw - ed.S(4), sw - ed.S(4));
                    using (var br = new SolidBrush(swatches[i])) g.FillRectangle(br, cell);
                    // The swatch equal to Current by ARGB gets a thicker accent-coloured border.
                    using (var pen = new Pen(swatches[i].ToArgb() == ed.Current.ToArgb() ? p.Accent : p.Border, swatches[i].ToArgb() == ed.Current.ToArgb() ? Math.Max(2, ed.S(2)) : 1))
                        g.DrawRectangle(pen, cell);
                }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) return;
                if (Square.Contains(e.Location)) dragArea = 1;
                else if (HueBar.Contains(e.Location)) dragArea = 2;
                else
                {
                    int top = Square.Bottom + ed.S(8), sw = Sw;
                    // Clicks above the swatch rows, in the gap, or when the pad is too narrow to
                    // have cells are ignored.
                    if (e.Y < top || sw <= 0) return;
                    // Row times eight plus column. With sw = 34 and top = 184, a click at (70,
                    // 200) is row 0, column 2, giving index 2.
                    int i = (e.Y - top) / sw * 8 + e.X / sw;
                    // The column check rejects the leftover pixels at the right edge. Without it,
                    // column 8 would land on the first swatch of the next row.
                    if (i >= 0 && i < swatches.Count && e.X / sw < 8) { ed.SetColor(swatches[i]); ed.LoadHsv(); }
                    return;
                }
                // Tracks once on the press itself, so a single click without moving already picks.
                Track(e.Location);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (dragArea != 0) Track(e.Location);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Ends any drag, including one that began outside the square and bar.
                dragArea = 0;
            }

            private void Track(Point pt)
            {
                if (dragArea == 1)
                {
                    Rectangle q = Square;
                    // Dividing by Width-1 makes the rightmost pixel s = 1. Clamping keeps dragging
                    // past the edge valid. With width 244, x = 122 gives 122/243 ≈ 0.502.
                    ed.s = Math.Max(0, Math.Min(1, (pt.X - q.X) / (double)(q.Width - 1)));
                    ed.v = 1 - Math.Max(0, Math.Min(1, (pt.Y - q.Y) / (double)(q.Height - 1)));
                }
                else
                {
                    Rectangle hb = HueBar;
                    // The 359.9 ceiling keeps h below 360 at the bottom of the bar.
                    ed.h = Math.Max(0, Math.Min(359.9, (pt.Y - hb.Y) * 360.0 / (hb.Height - 1)));
                }
                // SetColor does not call LoadHsv, so h, s and v stay exactly as dragged.
                ed.SetColor(Hsv.ToColor(ed.h, ed.s, ed.v));
            }
        }
    }
}
