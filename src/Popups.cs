/*
 * Three small windows of the program itself: InputPopup, a one-line edit box laid over a screen
 * rectangle for renaming; DrawOverlay, a dimmed full-screen layer on which a new zone's
 * rectangle is dragged out; and PageToast, the short notice in the middle of the primary screen
 * after switching desktop pages. Colours come from XyTheme.P.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DeskZone
{
    // 蓋在名稱上的單行輸入框：Enter 確定，Esc 或點到別處就取消
    public static class InputPopup
    {
        /// <summary>
        /// Blocks until the box closes. Returns the edited text on Enter, or null on Esc or when
        /// focus leaves.
        /// </summary>
        public static string Ask(Rectangle screenRect, string text)
        {
            string result = null;
            var p = XyTheme.P;
            // The font is half the target height in pixels, at least 9, so the text fits the
            // rectangle it covers.
            using (var font = new Font("Microsoft JhengHei UI", Math.Max(9f, screenRect.Height * 0.5f), GraphicsUnit.Pixel))
            using (var f = new Form())
            using (var tb = new TextBox())
            {
                f.FormBorderStyle = FormBorderStyle.None;
                f.StartPosition = FormStartPosition.Manual;
                f.ShowInTaskbar = false;
                f.TopMost = true;
                f.Bounds = screenRect;
                f.BackColor = p.Panel;
                f.Paint += delegate(object s, PaintEventArgs e)
                {
                    using (var pen = new Pen(p.Accent)) e.Graphics.DrawRectangle(pen, 0, 0, f.ClientSize.Width - 1, f.ClientSize.Height - 1);
                };
                tb.BorderStyle = BorderStyle.None;
                tb.BackColor = p.Panel;
                tb.ForeColor = p.Fore;
                tb.Font = font;
                tb.Text = text ?? "";
                // Padding scales with the height, at least 3 pixels. The box is centred vertically
                // but kept at least 1 pixel from the top.
                int pad = Math.Max(3, screenRect.Height / 5);
                tb.Width = screenRect.Width - pad * 2;
                tb.Location = new Point(pad, Math.Max(1, (screenRect.Height - tb.Height) / 2));
                f.Controls.Add(tb);

                // done stops Deactivate from closing the form a second time after Enter or Esc
                // already closed it.
                bool done = false;
                tb.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // SuppressKeyPress keeps the key from reaching the TextBox.
                    if (e.KeyCode == Keys.Enter) { result = tb.Text; done = true; e.SuppressKeyPress = true; f.Close(); }
                    else if (e.KeyCode == Keys.Escape) { done = true; e.SuppressKeyPress = true; f.Close(); }
                };
                // 點到別的地方＝取消
                f.Deactivate += delegate { if (!done) { done = true; f.Close(); } };
                // Activating on Shown gives the box keyboard focus with all text selected, so
                // typing replaces the old name.
                f.Shown += delegate { f.Activate(); tb.Focus(); tb.SelectAll(); };
                f.ShowDialog();
            }
            return result;
        }
    }

    // 新增區域：整個虛擬螢幕蓋一層半透明，拖出範圍
    public class DrawOverlay : Form
    {
        /// <summary>
        /// Screen coordinates of the drawn rectangle, set only when the dialog ends with OK.
        /// </summary>
        public Rectangle Result;
        private readonly float scale;
        /// <summary>
        /// a is the press point and b the current point, both in client coordinates.
        /// </summary>
        private Point a, b;
        private bool dragging;

        public DrawOverlay(float scale)
        {
            this.scale = scale;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            // Covers every monitor. Its origin can be negative when a screen sits left of or above
            // the primary.
            Bounds = SystemInformation.VirtualScreen;
            BackColor = Color.Black;
            Opacity = 0.45;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            // KeyPreview lets Esc reach OnKeyDown.
            KeyPreview = true;
        }

        private int S(int v) { return (int)(v * scale); }

        /// <summary>
        /// Orders the two corners so a drag in any direction gives a positive size.
        /// </summary>
        private Rectangle Drawn { get { return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            a = b = e.Location;
            dragging = true;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            b = e.Location;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!dragging || e.Button != MouseButtons.Left) return;
            dragging = false;
            b = e.Location;
            Rectangle r = Drawn;
            // 只是點一下不算；拖得太小就放大到區域的最小尺寸
            if (r.Width < S(8) && r.Height < S(8)) { Invalidate(); return; }
            // At scale 1.5 the minimum is 165 by 105. Growth extends right and down from the
            // top-left corner.
            r.Width = Math.Max(r.Width, S(110));
            r.Height = Math.Max(r.Height, S(70));
            // Offsetting by the form's location turns client coordinates into screen coordinates.
            r.Offset(Bounds.Location);
            Result = r;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            var p = XyTheme.P;
            using (Font f = new Font("Microsoft JhengHei UI", S(18), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                const string hint = "按住滑鼠左鍵拖出新區域的範圍（Esc 取消）";
                Size sz = Size.Ceiling(g.MeasureString(hint, f));
                Rectangle ps = Screen.PrimaryScreen.Bounds;
                // The primary screen's bounds are shifted into client coordinates, so the hint is
                // centred near the top of the primary screen.
                ps.Offset(-Bounds.X, -Bounds.Y);
                var box = new Rectangle(ps.X + (ps.Width - sz.Width) / 2 - S(16), ps.Y + S(60), sz.Width + S(32), sz.Height + S(16));
                using (var bg = new SolidBrush(p.Panel)) g.FillRectangle(bg, box);
                using (var fg = new SolidBrush(p.Fore)) g.DrawString(hint, f, fg, box.X + S(16), box.Y + S(8));
            }
            if (dragging)
            {
                Rectangle r = Drawn;
                // The form's 0.45 opacity applies to everything drawn, so the accent fill stays
                // see-through.
                using (var fill = new SolidBrush(p.Accent)) g.FillRectangle(fill, r);
                using (var pen = new Pen(Color.White, Math.Max(1, S(2)))) g.DrawRectangle(pen, r);
            }
        }
    }

    // 換頁時在主螢幕中央短暫顯示；新的一則取代舊的
    public static class PageToast
    {
        /// <summary>
        /// The toast on screen, or null. One shared timer hides it.
        /// </summary>
        private static Form current;
        private static Timer timer;

        private class ToastForm : Form
        {
            /// <summary>
            /// The toast appears without taking focus from the window in use.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
        }

        public static void Show(string text, float scale)
        {
            // Any earlier toast is disposed first, so only the newest one shows.
            Close();
            var p = XyTheme.P;
            var f = new ToastForm();
            f.FormBorderStyle = FormBorderStyle.None;
            f.StartPosition = FormStartPosition.Manual;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.BackColor = p.Panel;
            // The font lives as long as the form, and the Disposed handler releases it.
            var font = new Font("Microsoft JhengHei UI", 22 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            Size sz;
            using (Graphics g = f.CreateGraphics()) sz = Size.Ceiling(g.MeasureString(text, font));
            int padX = (int)(28 * scale), padY = (int)(14 * scale);
            Rectangle ps = Screen.PrimaryScreen.Bounds;
            int w = sz.Width + padX * 2, h = sz.Height + padY * 2;
            // Centred on the primary screen, sized from the measured text plus scaled padding.
            f.Bounds = new Rectangle(ps.X + (ps.Width - w) / 2, ps.Y + (ps.Height - h) / 2, w, h);
            f.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(p.Accent, Math.Max(1f, 2 * scale))) e.Graphics.DrawRectangle(pen, 0, 0, w - 1, h - 1);
                using (var fg = new SolidBrush(p.Fore)) e.Graphics.DrawString(text, font, fg, padX, padY);
            };
            f.Disposed += delegate { font.Dispose(); };
            current = f;
            f.Show();
            // The timer is created once and reused. Because Close stops it, Start gives each new
            // toast the full 1200 ms.
            if (timer == null)
            {
                timer = new Timer { Interval = 1200 };
                timer.Tick += delegate { Close(); };
            }
            timer.Start();
        }

        private static void Close()
        {
            if (timer != null) timer.Stop();
            // Disposing the form removes it from screen and, through its Disposed handler, frees
            // the font.
            if (current != null) { current.Dispose(); current = null; }
        }
    }
}
