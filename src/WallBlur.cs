/*
 * The blurred wallpaper drawn under half-transparent zones. Build, run on a worker thread, draws
 * the desktop background (the wallpaper image the user's settings name, or else the plain
 * background colour) over the whole virtual screen at one eighth of its size and blurs it. The app
 * hands the result to Swap, and every zone then draws its part of that one shared map through
 * Draw. Signature changes when the wallpaper file or the screen changes, so the app can tell when
 * a new map is due. The map is only touched under gate.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeskZone
{
    public static class WallBlur
    {
        static readonly object gate = new object();
        static Bitmap map;
        static Rectangle mapArea;

        private static string WallpaperPath()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop"))
                    return k == null ? "" : (k.GetValue("Wallpaper") as string ?? "");
            }
            catch { return ""; }
        }

        // 沒有桌布時的底色：登錄裡的 "R G B"
        private static Color BackgroundColor()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Control Panel\\Colors"))
                {
                    string[] p = ((k == null ? null : k.GetValue("Background") as string) ?? "").Split(' ');
                    if (p.Length == 3) return Color.FromArgb(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
                }
            }
            catch { }
            return SystemColors.Desktop;
        }

        public static string Signature()
        {
            string wp = WallpaperPath();
            long t = 0;
            try { if (File.Exists(wp)) t = File.GetLastWriteTimeUtc(wp).Ticks; } catch { }
            return wp + "|" + t + "|" + BackgroundColor().ToArgb() + "|" + SystemInformation.VirtualScreen;
        }

        // 整個虛擬螢幕的桌布縮成 1/8（至少 2 px）再模糊；失敗回 null
        public static Bitmap Build(out Rectangle area)
        {
            area = SystemInformation.VirtualScreen;
            try
            {
                int w = Math.Max(2, area.Width / 8), h = Math.Max(2, area.Height / 8);
                var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(255, BackgroundColor()));
                    string wp = WallpaperPath();
                    if (File.Exists(wp))
                        using (Image img = Image.FromFile(wp))
                        {
                            // 等比放大填滿，多出來的裁掉
                            float k = Math.Max((float)w / img.Width, (float)h / img.Height);
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            g.DrawImage(img, (w - img.Width * k) / 2, (h - img.Height * k) / 2, img.Width * k, img.Height * k);
                        }
                }
                Blur(bmp, Math.Max(1, w / 120));
                return bmp;
            }
            catch { return null; }
        }

        // 橫向、縱向各做三次方框模糊，結果不透明
        private static void Blur(Bitmap bmp, int r)
        {
            int w = bmp.Width, h = bmp.Height;
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var px = new int[w * h];
            Marshal.Copy(bd.Scan0, px, 0, px.Length);
            var tmp = new int[px.Length];
            for (int pass = 0; pass < 3; pass++)
            {
                BoxPass(px, tmp, w, h, r, 1, w);
                BoxPass(tmp, px, h, w, r, w, 1);
            }
            Marshal.Copy(px, 0, bd.Scan0, px.Length);
            bmp.UnlockBits(bd);
        }

        // 沿著一個方向平均 2r+1 個像素；step 是同一線上相鄰像素的距離，line 是兩條線之間的距離
        private static void BoxPass(int[] src, int[] dst, int len, int lines, int r, int step, int line)
        {
            for (int l = 0; l < lines; l++)
                for (int i = 0; i < len; i++)
                {
                    int sr = 0, sg = 0, sb = 0, n = 0;
                    for (int k = Math.Max(0, i - r); k <= Math.Min(len - 1, i + r); k++, n++)
                    {
                        int c = src[l * line + k * step];
                        sr += (c >> 16) & 255; sg += (c >> 8) & 255; sb += c & 255;
                    }
                    dst[l * line + i * step] = unchecked((int)0xFF000000) | (sr / n << 16) | (sg / n << 8) | (sb / n);
                }
        }

        // 換上新的底圖（舊的釋放掉）
        public static void Swap(Bitmap next, Rectangle area)
        {
            lock (gate)
            {
                if (map != null && map != next) map.Dispose();
                map = next;
                mapArea = area;
            }
        }

        public static void Clear() { Swap(null, Rectangle.Empty); }

        public static bool Ready { get { lock (gate) return map != null; } }

        // 把螢幕上 screenRect 那一塊的模糊底圖畫到 dest
        public static void Draw(Graphics g, Rectangle screenRect, Rectangle dest)
        {
            lock (gate)
            {
                if (map == null || mapArea.Width <= 0 || mapArea.Height <= 0) return;
                float kx = (float)map.Width / mapArea.Width, ky = (float)map.Height / mapArea.Height;
                using (var ia = new ImageAttributes())
                {
                    // 邊緣取樣時用鏡射，不會在邊上出現透明的一圈
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(map, dest, (screenRect.X - mapArea.X) * kx, (screenRect.Y - mapArea.Y) * ky,
                        screenRect.Width * kx, screenRect.Height * ky, GraphicsUnit.Pixel, ia);
                }
            }
        }
    }
}
