/*
 * The shortcut help window: one window at a time listing the mouse and keyboard shortcuts that
 * App's hooks and ZoneWindow really handle, in the colours of XyTheme. The same paint routine
 * draws the open window and the PNG written by SaveSnapshot.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DeskZone
{
    public static class HotkeyHelp
    {
        /// <summary>
        /// Holds the single open window. FormClosed clears it so the next Open builds a fresh one.
        /// </summary>
        private static Form win;

        // 標題列開頭是「#」的是分組標題，其餘是 { 按鍵, 說明 }
        private static readonly string[][] Rows =
        {
            new[] { "#桌面" },
            new[] { "在桌面空白處連按兩下", "隱藏／顯示所有區域；有勾「隱藏時連桌面圖示一起藏」時，桌面圖示也一起藏起來" },
            new[] { "Esc 連按兩下", "桌面在前景時，只隱藏／顯示區域，桌面圖示不動（要先在選單勾「連按兩下 Esc 只隱藏／顯示區域」）" },
            new[] { "PageUp／PageDown", "先點一下桌面，再按：換到上一頁／下一頁桌面分頁（有兩頁以上時，最後一頁接回第一頁）" },
            new[] { "#區域裡（先點一下區域裡的圖示）" },
            new[] { "F2", "重新命名選取的項目（只選一個時）" },
            new[] { "Delete", "把選取的項目丟到資源回收筒（會先問）" },
            new[] { "Enter", "開啟選取的項目（一次超過 8 個會先問）" },
            new[] { "Ctrl＋A", "全選" },
            new[] { "Ctrl＋C／Ctrl＋X", "複製／剪下選取的項目" },
            new[] { "Ctrl＋V", "把剪貼簿裡的檔案貼到這個區域" },
            new[] { "Esc", "取消選取" },
            new[] { "Ctrl＋←／Ctrl＋→", "把目前的分頁籤往左／往右移（同一組有兩個以上分頁籤時）" },
            new[] { "#游標停在區域上" },
            new[] { "Ctrl ＋ ＋／－", "文字放大／縮小" },
            new[] { "Ctrl＋Shift ＋ ＋／－", "標題文字放大／縮小" },
            new[] { "Ctrl＋Alt ＋ ＋／－", "圖示放大／縮小" },
            new[] { "", "＋／－ 用數字鍵盤或主鍵盤上的都可以" },
            new[] { "#拖曳" },
            new[] { "移動或拉大小時按住 Alt", "這一下不吸附到其他區域和螢幕邊緣" },
            new[] { "放下時按住 Shift", "從別處拖進來的檔案直接搬進區域，不改建捷徑" },
        };

        public static void Open(float scale)
        {
            // A second Open restores and focuses the existing window instead of creating another.
            if (win != null && !win.IsDisposed)
            {
                if (win.WindowState == FormWindowState.Minimized) win.WindowState = FormWindowState.Normal;
                win.Activate();
                return;
            }
            var f = new Form();
            f.Text = "快捷鍵說明";
            f.FormBorderStyle = FormBorderStyle.FixedSingle;
            f.MaximizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.AutoScaleMode = AutoScaleMode.None;
            // Sized by the same layout pass that paints, so the content fits exactly without
            // scrolling.
            f.ClientSize = Measure(scale);
            f.BackColor = XyTheme.P.Back;
            // The scale captured here is used for every later repaint of this window.
            f.Paint += delegate(object s, PaintEventArgs e) { Draw(e.Graphics, scale); };
            f.FormClosed += delegate { win = null; };
            win = f;
            f.Show();
        }

        /// <summary>
        /// Used after a palette change. Draw re-reads XyTheme.P on each paint, so an invalidate is
        /// enough once the back colour is updated.
        /// </summary>
        public static void Repaint()
        {
            if (win == null || win.IsDisposed) return;
            win.BackColor = XyTheme.P.Back;
            win.Invalidate();
        }

        /// <summary>
        /// The bitmap has the measured size, and Draw clears it with the background colour first,
        /// so the PNG has no transparent areas.
        /// </summary>
        public static void SaveSnapshot(string path, float scale)
        {
            Size sz = Measure(scale);
            using (var bmp = new Bitmap(sz.Width, sz.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp)) Draw(g, scale);
                bmp.Save(path, ImageFormat.Png);
            }
        }

        private static Size Measure(float scale)
        {
            // A 1x1 bitmap supplies a Graphics only for measuring text; nothing is drawn.
            using (var bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
                return Layout(g, scale, false);
        }

        private static void Draw(Graphics g, float scale) { Layout(g, scale, true); }

        // 量大小和實際畫用同一段，畫面和截圖一定一樣
        private static Size Layout(Graphics g, float scale, bool paint)
        {
            var p = XyTheme.P;
            Func<float, int> S = x => (int)(x * scale);
            // Descriptions wrap at descW, so only the key column's width depends on the text.
            int pad = S(18), gap = S(16), descW = S(380), y = pad;
            using (Font title = new Font("Microsoft JhengHei UI", S(20), FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font head = new Font("Microsoft JhengHei UI", S(15), FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font key = new Font("Microsoft JhengHei UI", S(14), FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font text = new Font("Microsoft JhengHei UI", S(14), FontStyle.Regular, GraphicsUnit.Pixel))
            using (var fore = new SolidBrush(p.Fore))
            using (var dim = new SolidBrush(p.Dim))
            using (var accent = new SolidBrush(p.Accent))
            using (var line = new Pen(p.Border))
            {
                // Sized by the widest key across two-element rows only; heading rows are skipped.
                int keyW = 0;
                foreach (string[] r in Rows)
                    if (r.Length == 2) keyW = Math.Max(keyW, (int)Math.Ceiling(g.MeasureString(r[0], key).Width));
                int width = pad + keyW + gap + descW + pad;
                if (paint) g.Clear(p.Back);

                const string caption = "快捷鍵說明";
                if (paint) g.DrawString(caption, title, fore, pad, y);
                // y advances even when not painting, which keeps measuring and drawing in step.
                y += (int)Math.Ceiling(g.MeasureString(caption, title).Height) + S(6);

                foreach (string[] r in Rows)
                {
                    if (r.Length == 1)
                    {
                        y += S(10);
                        // Drops the leading '#'. The separator is drawn 4 px above the heading,
                        // inside the extra 10 px gap added before it.
                        string h = r[0].Substring(1);
                        if (paint)
                        {
                            g.DrawString(h, head, accent, pad, y);
                            g.DrawLine(line, pad, y - S(4), width - pad, y - S(4));
                        }
                        y += (int)Math.Ceiling(g.MeasureString(h, head).Height) + S(4);
                        continue;
                    }
                    // The 10000 height leaves wrapped description text effectively unclipped.
                    var box = new RectangleF(pad + keyW + gap, y, descW, 10000);
                    int hgt = (int)Math.Ceiling(g.MeasureString(r[1], text, descW).Height);
                    if (paint)
                    {
                        g.DrawString(r[0], key, fore, pad, y);
                        // Rows with an empty key are notes and are drawn in the dim colour.
                        g.DrawString(r[1], text, r[0].Length == 0 ? dim : fore, box);
                    }
                    // Each row takes the taller of the wrapped description and the key text, plus
                    // 6 scaled pixels.
                    y += Math.Max(hgt, (int)Math.Ceiling(g.MeasureString(r[0], key).Height)) + S(6);
                }
                // The bottom padding is added to the final y to give the total height.
                return new Size(width, y + pad);
            }
        }
    }
}
