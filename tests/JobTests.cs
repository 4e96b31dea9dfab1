/*
 * One test per job of the tray app and its zones (jobs 6-25 of JOBS.md), plus the error paths the
 * jobs rest on, run in-process the way the program joins its parts: App in probe mode with real
 * ZoneWindows on the X display, the tray menu App.FillTrayMenu builds, the zone and item menus a
 * zone opens, the zones' own mouse handlers and the app's keyboard hook. Modal boxes are answered
 * from a WinForms timer (Answers); waits pump the program's own timers for a bounded time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Quarolix.License;
using Xunit;

namespace DeskZone.Tests
{
    public class JobTests : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly TempPaths tp = new TempPaths();
        private readonly App app = NewApp();

        private static App NewApp() { TempPaths.OpenDisplay(); return new App(true); }
        private readonly string path0 = Environment.GetEnvironmentVariable("PATH"), cwd0 = Environment.CurrentDirectory;
        private bool trialEnded;

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (!(f is HelperForm)) f.Dispose();
            app.ExitNow();
            Environment.SetEnvironmentVariable("PATH", path0);
            Environment.CurrentDirectory = cwd0;
            if (trialEnded)
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Quarolix\" + App.LicProduct, true))
                    k.DeleteValue("FirstRun", false);
            tp.Dispose();
        }

        // ---- 共用 ----

        private ZoneWindow Zone(string name, int x, int y, int w, int h, params string[] files)
        {
            foreach (string f in files) tp.File(Path.Combine(Paths.Store, name), f);
            return app.AddZoneForProbe(new ZoneCfg { id = name, name = name, folder = name, x = x, y = y, w = w, h = h });
        }

        private static object Call(object o, string name, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return m.Invoke(o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static bool Until(Func<bool> done, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return done();
        }

        private static MouseEventArgs M(Point p, int clicks = 1) { return new MouseEventArgs(MouseButtons.Left, clicks, p.X, p.Y, 0); }

        // 在區域的 a 點按下左鍵、游標移動 d、放開（游標是螢幕座標）
        private static void Drag(ZoneWindow z, Point a, Size d)
        {
            Cursor.Position = new Point(z.Cfg.x + a.X, z.Cfg.y + a.Y);
            Call(z, "OnMouseDown", M(a));
            Cursor.Position = Cursor.Position + d;
            Call(z, "OnMouseMove", M(a + d));
            Call(z, "OnMouseUp", M(a + d));
        }

        private static void Click(ZoneWindow z, Point a)
        {
            Call(z, "OnMouseDown", M(a));
            Call(z, "OnMouseUp", M(a));
        }

        // 第 i 格圖示裡的一點（dy 從格子上緣算），用區域自己的版面計算
        private static Point Cell(ZoneWindow z, int i, int dy = 20)
        {
            Rectangle c = (Rectangle)z.GetType().GetProperty("ContentRect", Any).GetValue(z, null);
            Rectangle r = ((GridLayout)Call(z, "Grid")).Cell(i, c.X, c.Y);
            return new Point(r.X + r.Width / 2, r.Y + dy);
        }

        private IntPtr Key(int msg, int vk)
        {
            IntPtr p = Marshal.AllocHGlobal(24);
            try { Marshal.WriteInt32(p, vk); return (IntPtr)Call(app, "KeyHook", 0, new IntPtr(msg), p); }
            finally { Marshal.FreeHGlobal(p); }
        }

        private ContextMenuStrip Tray()
        {
            var m = new ContextMenuStrip();
            Call(app, "FillTrayMenu", m);
            return m;
        }

        private static ToolStripMenuItem Find(ToolStripItemCollection items, params string[] path)
        {
            ToolStripMenuItem it = null;
            foreach (string p in path)
            {
                it = items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(p));
                items = it.DropDownItems;
            }
            return it;
        }

        private static void Click(ToolStripItemCollection items, params string[] path) { Find(items, path).PerformClick(); }

        // 區域／圖示自己開出來的右鍵選單（ShowMenu 顯示的那個）：關掉後按下其中一項
        private static void Pick(params string[] path)
        {
            var all = (System.Collections.IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            ContextMenuStrip m = all.Cast<WeakReference>().Select(w => w.Target as ContextMenuStrip).Last(x => x != null && x.Visible && !x.IsDisposed);
            ToolStripMenuItem it = Find(m.Items, path);
            m.Close();
            it.PerformClick();
        }

        private static void ZoneMenu(ZoneWindow z, params string[] path) { Call(z, "ShowZoneMenu"); Pick(path); }

        // 系統右鍵選單（ShellMenu）是真的彈出視窗：開著時它握住鍵盤。另一條執行緒等它開好，
        // 再像使用者一樣按 n 次「↓」和 Enter。
        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr d);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] private static extern int XGrabKeyboard(IntPtr d, IntPtr w, bool owner, int pm, int km, IntPtr time);
        [DllImport("libX11.so.6")] private static extern int XUngrabKeyboard(IntPtr d, IntPtr time);
        [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr d, IntPtr keysym);
        [DllImport("libX11.so.6")] private static extern int XSync(IntPtr d, bool discard);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr d, uint keycode, bool press, IntPtr delay);

        private static System.Threading.Thread ShellPick(int downs)
        {
            var t = new System.Threading.Thread(() =>
            {
                IntPtr d = XOpenDisplay(IntPtr.Zero);
                for (int i = 0; i < 250 && XGrabKeyboard(d, XDefaultRootWindow(d), false, 1, 1, IntPtr.Zero) == 0; i++)
                {
                    XUngrabKeyboard(d, IntPtr.Zero);
                    XSync(d, false);
                    System.Threading.Thread.Sleep(20);
                }
                for (int i = 0; i <= downs; i++)
                {
                    uint k = XKeysymToKeycode(d, (IntPtr)(i < downs ? 0xFF54 /* Down */ : 0xFF0D /* Return */));
                    XTestFakeKeyEvent(d, k, true, IntPtr.Zero);
                    XTestFakeKeyEvent(d, k, false, IntPtr.Zero);
                }
                XSync(d, false);
                XCloseDisplay(d);
            });
            t.Start();
            return t;
        }

        private static bool Shown(ZoneWindow z) { return Native.IsWindowVisible(z.Handle); }

        // 試用期用正規的方式結束：登錄裡的第一次執行日期在 40 天前
        private LicenseGate EndTrial()
        {
            trialEnded = true;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Quarolix\" + App.LicProduct))
                k.SetValue("FirstRun", DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd"));
            var g = new LicenseGate(null, App.LicProduct, App.Name, "", App.LicLockedNote);
            g.Start();
            typeof(App).GetField("Lic", Any).SetValue(app, g);
            return g;
        }

        // 記下參數的 explorer.exe，放在 PATH 最前面和目前資料夾（Mono 先找目前資料夾）
        private string RecordExplorer()
        {
            string dir = Path.Combine(tp.Root, "bin"), log = Path.Combine(dir, "explorer.log");
            string exe = tp.File(dir, "explorer.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" >> '" + log + "'\n");
            Process.Start("chmod", "+x " + exe).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path0);
            Environment.CurrentDirectory = dir;
            return log;
        }

        private static string Read(string f) { return File.Exists(f) ? File.ReadAllText(f) : ""; }

        /// <summary>Answers the program's modal boxes in order: a DialogResult, a text for an InputPopup, a rectangle for the DrawOverlay.</summary>
        private sealed class Answers : IDisposable
        {
            private readonly Queue<object> left;
            private readonly HashSet<Form> done = new HashSet<Form>();
            private readonly Timer timer = new Timer { Interval = 100 };
            public int Left { get { return left.Count; } }

            public Answers(params object[] replies)
            {
                left = new Queue<object>(replies);
                timer.Tick += delegate
                {
                    Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible && !done.Contains(x));
                    if (f == null || left.Count == 0) return;
                    done.Add(f);
                    object r = left.Dequeue();
                    if (r is string)
                    {
                        TextBox tb = f.Controls.OfType<TextBox>().First();
                        tb.Text = (string)r;
                        Call(tb, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                    }
                    else if (r is Rectangle)
                    {
                        var a = (Rectangle)r;
                        Call(f, "OnMouseDown", M(a.Location));
                        Call(f, "OnMouseUp", M(new Point(a.Right, a.Bottom)));
                    }
                    else f.DialogResult = (DialogResult)r;
                };
                timer.Start();
            }

            public void Dispose() { timer.Dispose(); }
        }

        // ---- 系統匣 ----

        [Fact]
        public void J06_LicenceLineAndDialog()
        {
            ZoneWindow z = Zone("甲", 100, 100, 300, 200, "a.txt");
            LicenseGate g = EndTrial();
            ContextMenuStrip tray = Tray();
            ToolStripItem first = tray.Items[0];
            tray.Show(100, 100);                                      // 打開、關上，再像下一次打開那樣重建同一個選單
            tray.Close();
            Call(app, "FillTrayMenu", tray);
            ToolStripMenuItem line = (ToolStripMenuItem)tray.Items[0];
            Assert.True(first.IsDisposed && line.Text == "試用期已過" && line.Font.Bold);
            line.PerformClick();
            LicenseDialog d = Application.OpenForms.OfType<LicenseDialog>().Single();
            Assert.Contains(d.Controls.OfType<Label>(), l => l.Text == g.Id.Code);
            d.Controls.OfType<TextBox>().Single().Text = "不是授權碼";
            d.Controls.OfType<Button>().Single(b => b.Text == "啟用").PerformClick();
            Assert.Contains(d.Controls.OfType<Label>(), l => l.Text.StartsWith("沒有啟用"));
            Assert.True(g.Locked && g.LicId == "");
            using (var a = new Answers(DialogResult.Yes))
                d.Controls.OfType<Button>().Single(b => b.Text == App.LicExitText).PerformClick();
            Assert.True(File.Exists(Path.Combine(Paths.Desktop, "a.txt")) && app.Cfg.zones.Count == 0 && app.FirstZone == null);
            Assert.False(File.Exists(Paths.ConfigFile));
        }

        [Fact]
        public void J07_FirstRunWelcomeAutostartQuestionAndFirstZone()
        {
            using (var a = new Answers(DialogResult.OK, DialogResult.No, new Rectangle(200, 150, 320, 220), "第一區"))
            {
                Call(app, "FirstRun");
                Assert.Equal(0, a.Left);
            }
            ZoneCfg c = app.Cfg.zones.Single();
            Assert.True(app.Cfg.askedAutostart && c.name == "第一區" && c.x == 200 && c.w == 320 && c.h == 220);
            Assert.True(Directory.Exists(Path.Combine(Paths.Store, "第一區")) && Shown(app.FirstZone));
            AppCfg saved = ConfigStore.Load();
            Assert.True(saved.askedAutostart && saved.zones.Single().name == "第一區");
        }

        [Fact]
        public void J08_HideAndShowAllThenEscTwiceForZonesOnly()
        {
            ZoneWindow a = Zone("甲", 100, 100, 300, 200), b = Zone("乙", 500, 100, 300, 200);
            Click(Tray().Items, "隱藏全部");
            Assert.True(app.Cfg.hidden && !Shown(a) && !Shown(b) && ConfigStore.Load().hidden);
            Until(() => false, 550);                                  // 同一個手勢 500ms 內不重複切換
            Click(Tray().Items, "顯示全部");
            Assert.True(!app.Cfg.hidden && Shown(a) && Shown(b));
            Until(() => false, 550);
            app.Activate(a);                                          // 前景回到程式自己（桌面這一邊）
            Key(Native.WM_KEYDOWN, Native.VK_ESCAPE);
            Key(Native.WM_KEYUP, Native.VK_ESCAPE);
            Key(Native.WM_KEYDOWN, Native.VK_ESCAPE);
            Assert.True(Until(() => app.Cfg.hidden, 2000) && !Shown(a));
            Assert.True((bool)typeof(App).GetField("hiddenZonesOnly", Any).GetValue(app));
        }

        [Fact]
        public void J09_LockAllAndCollapseAll()
        {
            ZoneWindow a = Zone("甲", 100, 100, 300, 200), b = Zone("乙", 500, 100, 300, 200);
            Click(Tray().Items, "全部鎖定");
            Assert.True(a.Cfg.locked && b.Cfg.locked && ConfigStore.Load().zones.All(z => z.locked));
            Drag(a, new Point(150, 10), new Size(60, 40));
            Assert.True(a.Cfg.x == 100 && a.Cfg.y == 100);
            Click(Tray().Items, "全部收合成標題列");
            Assert.True(a.Cfg.collapsed && b.Cfg.collapsed && a.ScreenRect.Height < 60 && ConfigStore.Load().zones.All(z => z.collapsed));
            Assert.True(Find(Tray().Items, "全部收合成標題列").Checked);
            Click(Tray().Items, "全部收合成標題列");
            Assert.True(!a.Cfg.collapsed && a.ScreenRect.Height == 200);
        }

        [Fact]
        public void J10_DesktopPages()
        {
            ZoneWindow a = Zone("甲", 100, 100, 300, 200);
            Click(Tray().Items, "桌面分頁", "新增一頁");
            Assert.True(app.Cfg.pageCount == 2 && app.Cfg.page == 1 && !Shown(a));
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "ToastForm" && f.Visible);
            using (new Answers("工作")) Click(Tray().Items, "桌面分頁", "幫目前這一頁取名字");
            Assert.True(app.Cfg.pageNames[1] == "工作" && ConfigStore.Load().pageNames[1] == "工作");
            app.Activate(a);
            Assert.Equal(new IntPtr(1), Key(Native.WM_KEYDOWN, Native.VK_PAGEUP));
            Assert.True(Until(() => app.Cfg.page == 0, 2000) && Shown(a));
            Click(Tray().Items, "桌面分頁", "工作");
            Assert.True(app.Cfg.page == 1 && !Shown(a));
            using (new Answers(DialogResult.Yes)) Click(Tray().Items, "桌面分頁", "刪除目前這一頁");
            Assert.True(app.Cfg.pageCount == 1 && Shown(a) && ConfigStore.Load().pageCount == 1);
        }

        [Fact]
        public void J11_LayoutBackupsRestoreRenameDelete()
        {
            ZoneWindow z = Zone("常用", 100, 100, 300, 200, "a.txt", "b.txt");
            Click(Tray().Items, "版面備份與還原", "備份目前的版面");
            string f = LayoutBackup.List().Single();
            using (new Answers(DialogResult.Yes)) { Call(z, "ShowZoneMenu"); Pick("解散這個區域"); }
            Assert.True(app.Cfg.zones.Count == 0 && File.Exists(Path.Combine(Paths.Desktop, "a.txt")));

            using (var a = new Answers(DialogResult.Yes)) Click(Tray().Items, "版面備份與還原", LayoutBackup.Label(f), "還原到這個版面");
            ZoneCfg back = app.Cfg.zones.Single();
            Assert.True(back.name == "常用" && back.x == 100 && app.FirstZone.ItemCount == 2 && !File.Exists(Path.Combine(Paths.Desktop, "a.txt")));
            Assert.True(File.Exists(Path.Combine(Paths.ZoneDir(back), "b.txt")));

            using (new Answers("年底")) Click(Tray().Items, "版面備份與還原", LayoutBackup.Label(f), "改名");
            string named = LayoutBackup.List().Single();
            Assert.True(LayoutBackup.IsNamed(named) && LayoutBackup.Kind(named) == "年底");
            using (new Answers(DialogResult.Yes)) Click(Tray().Items, "版面備份與還原", LayoutBackup.Label(named), "刪除");
            Assert.Empty(LayoutBackup.List());
            Click(Tray().Items, "版面備份與還原", "備份目前的版面");
            LayoutBackup.Save(app.Cfg, "自動");
            using (new Answers(DialogResult.Yes)) Click(Tray().Items, "版面備份與還原", "全部刪除");
            Assert.Empty(LayoutBackup.List());
        }

        [Fact]
        public void J12_OptionsAreSaved()
        {
            Zone("甲", 100, 100, 300, 200, "a.lnk");
            string[] items = { "游標移到收合的區域上自動展開", "模糊背景", "無框模式", "捷徑圖示顯示小箭頭",
                               "雙擊桌面空白處", "連按兩下 Esc", "隱藏時連桌面圖示一起藏" };
            foreach (string t in items)
            {
                bool was = Find(Tray().Items, t).Checked;
                Click(Tray().Items, t);
                Assert.NotEqual(was, Find(Tray().Items, t).Checked);
            }
            AppCfg s = ConfigStore.Load();
            Assert.True(!s.hoverPeek && s.blur && s.frameless && s.linkArrow && !s.dblClickHide && !s.escHide && !s.hideDesktopIcons);
            Assert.True(app.FirstZone.RenderOk);
        }

        [Fact]
        public void J13_StoreFolderHotkeyHelpColoursAbout()
        {
            string log = RecordExplorer();
            Click(Tray().Items, "開啟區域資料夾");
            Assert.True(Until(() => Read(log).Contains(Paths.Store), 5000));
            Click(Tray().Items, "快捷鍵說明");
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "快捷鍵說明" && f.Visible);
            try
            {
                Click(Tray().Items, "版面顏色", XyTheme.All[1].Name);
                XyTheme.Load();
                Assert.True(XyTheme.Index == 1 && Find(Tray().Items, "版面顏色").Text.Contains(XyTheme.All[1].Name));
            }
            finally { XyTheme.Save(0); }
            using (var a = new Answers(DialogResult.OK))
            {
                Click(Tray().Items, "關於");
                Assert.Equal(0, a.Left);
            }
        }

        [Fact]
        public void J14_ExitAsksAndDissolveAllMovesEverythingBack()
        {
            Zone("甲", 100, 100, 300, 200, "a.txt");
            Zone("乙", 500, 100, 300, 200, "b.txt");
            using (new Answers(DialogResult.No)) Click(Tray().Items, "結束");
            Assert.True(app.FirstZone != null && Shown(app.FirstZone));
            using (new Answers(DialogResult.Yes)) Click(Tray().Items, "全部解散並結束");
            Assert.True(File.Exists(Path.Combine(Paths.Desktop, "a.txt")) && File.Exists(Path.Combine(Paths.Desktop, "b.txt")));
            Assert.True(app.FirstZone == null && !File.Exists(Paths.ConfigFile) && !Directory.Exists(Paths.Store));
            Assert.Equal(2, LayoutBackup.Load(LayoutBackup.List().Single()).zones.Count);
        }

        // ---- 一個區域 ----

        [Fact]
        public void J15_ZoneListsItsFolderSortsAndReloads()
        {
            ZoneWindow z = Zone("甲", 100, 100, 400, 300, "b.txt", "a.doc", "c.lnk");
            Assert.True(z.ItemCount == 3 && z.RenderOk && z.Cfg.order.Count == 3);
            ZoneMenu(z, "排列方式", "依名稱");
            Assert.Equal(new[] { "a.doc", "b.txt", "c.lnk" }, z.Cfg.order);
            Assert.Equal("name", ConfigStore.Load().zones[0].sort);
            tp.File(Paths.ZoneDir(z.Cfg), "0.txt");
            Assert.True(Until(() => z.ItemCount == 4, 8000));
            Assert.Equal("0.txt", z.Cfg.order[0]);
            app.SetCut(new List<string> { Path.Combine(Paths.ZoneDir(z.Cfg), "0.txt") });
            Assert.True(z.RenderOk && app.IsCut(Path.Combine(Paths.ZoneDir(z.Cfg), "0.txt")));
        }

        [Fact]
        public void J16_MoveSnapFollowCollapseResizeLockPeek()
        {
            ZoneWindow a = Zone("甲", 100, 100, 300, 200), below = Zone("乙", 100, 304, 300, 150), right = Zone("丙", 600, 100, 200, 200);
            Drag(a, new Point(150, 10), new Size(190, 0));            // 右緣離丙 6px 以內就吸上去，留 4px
            Assert.True(a.Cfg.x == 296 && a.Cfg.y == 100 && below.Cfg.x == 296 && below.Cfg.y == 304);
            Assert.Equal(296, ConfigStore.Load().zones[0].x);
            Click(a, new Point(15, 10));                              // 收合箭頭
            Assert.True(a.Cfg.collapsed && below.Cfg.y == a.ScreenRect.Bottom + 4);
            Cursor.Position = new Point(a.Cfg.x + 150, a.Cfg.y + 10);
            Call(a, "OnMouseMove", M(new Point(150, 10)));
            Assert.True(Until(() => { using (Bitmap b = a.RenderBitmap()) return b.Height == 200; }, 3000));
            Cursor.Position = new Point(5, 780);
            Assert.True(Until(() => { using (Bitmap b = a.RenderBitmap()) return b.Height < 60; }, 3000));
            Click(a, new Point(15, 10));
            Assert.True(!a.Cfg.collapsed && below.Cfg.y == 304);
            Drag(right, new Point(100, 198), new Size(0, 60));        // 下緣往下拉
            Assert.Equal(260, right.Cfg.h);
            ZoneMenu(right, "鎖定位置與大小");
            Drag(right, new Point(100, 10), new Size(-200, 100));
            Assert.True(right.Cfg.locked && right.Cfg.x == 600 && right.Cfg.y == 100 && ConfigStore.Load().zones[2].locked);
        }

        [Fact]
        public void J17_SelectionAndOpening()
        {
            string log = Path.Combine(tp.Root, "opened.txt");
            ZoneWindow z = Zone("甲", 100, 100, 400, 300, "a.txt", "b.txt");
            string sh = tp.File(Paths.ZoneDir(z.Cfg), "c.sh", "#!/bin/sh\necho \"$0\" >> '" + log + "'\n");
            Process.Start("chmod", "+x " + sh).WaitForExit();
            z.Cfg.sort = "name";
            z.Reload();
            Click(z, Cell(z, 0));
            Assert.Equal(1, z.SelectedCount);
            Drag(z, new Point(380, 280), new Size(-370, -240));       // 從空白處拉橡皮筋框住全部
            Assert.Equal(3, z.SelectedCount);
            z.KeyAction(ZoneWindow.KeyClear);
            Assert.Equal(0, z.SelectedCount);
            z.KeyAction(ZoneWindow.KeySelectAll);
            Assert.Equal(3, z.SelectedCount);
            Call(z, "OnMouseDoubleClick", M(Cell(z, 2), 2));
            Assert.True(Until(() => Read(log).Contains("c.sh"), 5000));
            Click(z, Cell(z, 2));
            z.KeyAction(ZoneWindow.KeyOpen);
            Assert.True(Until(() => Read(log).Split('\n').Length == 3, 5000));
        }

        [Fact]
        public void J18_RenameItemBySlowClickAndZoneByTitle()
        {
            ZoneWindow z = Zone("甲", 100, 100, 400, 300, "a.txt", "b.txt");
            Click(z, Cell(z, 0));
            Until(() => false, 600);                                  // 第二下要在雙擊時間之後
            using (var a = new Answers("新名.txt"))
            {
                Click(z, Cell(z, 0, 70));                             // 按在文字上
                Assert.True(Until(() => a.Left == 0 && z.Cfg.order[0] == "新名.txt", 4000));
            }
            Assert.True(File.Exists(Path.Combine(Paths.ZoneDir(z.Cfg), "新名.txt")) && z.ItemCount == 2);
            using (new Answers("工具")) Call(z, "OnMouseDoubleClick", M(new Point(200, 10), 2));
            Assert.True(z.Cfg.name == "工具" && z.Cfg.folder == "工具" && !Directory.Exists(Path.Combine(Paths.Store, "甲")));
            Assert.True(File.Exists(Path.Combine(Paths.Store, "工具", "新名.txt")) && ConfigStore.Load().zones[0].name == "工具");
        }

        [Fact]
        public void J19_DropsFromDesktopElsewhereSystemItemsAndReorder()
        {
            ZoneWindow z = Zone("甲", 100, 100, 400, 300, "x.txt");
            string desk = tp.File(Paths.Desktop, "桌面.txt");
            z.SimulateDrop(new[] { desk }, 0);
            Assert.True(!File.Exists(desk) && z.Cfg.order[0] == "桌面.txt" && z.ItemCount == 2);
            string lnk = tp.File(Path.Combine(tp.Root, "別處"), "現成.lnk");
            z.SimulateDrop(new[] { lnk }, 1);
            Assert.True(File.Exists(lnk) && z.Cfg.order[1] == "現成.lnk");
            var data = new DataObject();
            data.SetData("Shell IDList Array", new MemoryStream(Shell.MakeDragIdList(Shell.RecycleBin)));
            Call(z, "OnDragDrop", new DragEventArgs(data, 0, z.Cfg.x + 20, z.Cfg.y + 60, DragDropEffects.Link, DragDropEffects.Link));
            Assert.True(z.HasBin && z.ItemCount == 4);
            z.SimulateDrop(new[] { Path.Combine(Paths.ZoneDir(z.Cfg), "x.txt") }, 0);
            Assert.True(z.Cfg.order[0] == "x.txt" && z.Cfg.sort == "manual" && z.ItemCount == 4);
        }

        [Fact]
        public void J20_CopyAndPasteByKeysAndMenu()
        {
            ZoneWindow a = Zone("甲", 100, 100, 300, 200, "a.txt"), b = Zone("乙", 500, 100, 300, 200);
            a.KeyAction(ZoneWindow.KeySelectAll);
            a.KeyAction(ZoneWindow.KeyCopy);
            Assert.True(ZoneWindow.ClipboardHasFiles());
            b.KeyAction(ZoneWindow.KeyPaste);
            Assert.True(File.Exists(Path.Combine(Paths.ZoneDir(b.Cfg), "a.txt")) && b.SelectedCount == 1 && a.ItemCount == 1);
            ZoneMenu(a, "貼上");
            Assert.True(File.Exists(Path.Combine(Paths.ZoneDir(a.Cfg), "a (2).txt")) && a.ItemCount == 2);
        }

        [Fact]
        public void J21_DeleteMoveBackAndDissolve()
        {
            ZoneWindow z = Zone("甲", 100, 100, 400, 300, "a.txt", "b.txt", "c.txt", "d.txt");
            string dir = Paths.ZoneDir(z.Cfg), trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash", "files");
            Click(z, Cell(z, 0));
            using (new Answers(DialogResult.Yes)) z.KeyAction(ZoneWindow.KeyDelete);
            Assert.True(!File.Exists(Path.Combine(dir, "a.txt")) && z.ItemCount == 3);
            // 系統選單：移回桌面、分隔線、開啟、重新命名、刪除、內容
            ShellPick(1);
            Call(z, "ShowItemMenu", 0);
            Assert.True(File.Exists(Path.Combine(Paths.Desktop, "b.txt")) && z.ItemCount == 2);
            ShellPick(4);
            Call(z, "ShowItemMenu", 0);
            Assert.True(Until(() => z.ItemCount == 1, 3000) && File.Exists(Path.Combine(trash, "c.txt")) && !File.Exists(Path.Combine(dir, "c.txt")));
            using (new Answers(DialogResult.Yes)) ZoneMenu(z, "解散這個區域");
            Assert.True(File.Exists(Path.Combine(Paths.Desktop, "d.txt")) && !Directory.Exists(dir) && app.Cfg.zones.Count == 0);
        }

        [Fact]
        public void J22_ItemMenuIsTheShellsElseTheProgramsOwn()
        {
            string log = RecordExplorer();
            ZoneWindow z = Zone("甲", 100, 100, 400, 300, "a.txt");
            string a = Path.Combine(Paths.ZoneDir(z.Cfg), "a.txt");
            int vt = ShellMenu.CountItems(true, a), plain = ShellMenu.CountItems(false, a);
            Assert.True(plain > 4 && vt - plain == 2, plain + " / " + vt);
            Assert.True(ShellMenu.CountItems(false, "::{645FF040-5081-101B-9F08-00AA002F954E}") > 3);
            // 檔案已經不在：系統選單組不出來，改開程式自己的選單
            File.Delete(a);
            Assert.Equal(ShellMenu.Failed, ShellMenu.CountItems(false, a));
            Call(z, "ShowItemMenu", 0);
            Pick("開啟檔案位置");
            Assert.True(Until(() => Read(log).Contains("/select,") && Read(log).Contains("a.txt"), 5000));
        }

        [Fact]
        public void J23_ZoneMenuTabsPagesAndMerge()
        {
            ZoneWindow a = Zone("甲", 100, 100, 300, 200, "a.txt"), other = Zone("乙", 500, 100, 300, 200);
            ZoneMenu(a, "加入系統圖示", Shell.SystemItems[1][0]);
            Assert.Equal(2, a.ItemCount);
            using (new Answers("第二組")) ZoneMenu(a, "新增分頁籤");
            ZoneWindow tab = (ZoneWindow)Call(app, "WindowOf", app.Cfg.zones.Single(c => c.name == "第二組"));
            Assert.True(Shown(tab) && !Shown(a) && Ops.TabsOf(app.Cfg, a.Cfg).Count == 2);
            ZoneMenu(tab, "切換分頁籤", "甲");
            Assert.True(Shown(a) && !Shown(tab));
            ZoneMenu(a, "這個分頁籤往右移");
            Assert.Equal(a.Cfg, Ops.TabsOf(app.Cfg, a.Cfg)[1]);
            ZoneMenu(a, "把這個分頁籤拆出去");
            Assert.True(a.Cfg.group == "" && Shown(a) && Shown(tab));
            ZoneMenu(tab, "併入別的區域", "乙");
            Assert.True(tab.Cfg.group != "" && tab.Cfg.group == other.Cfg.group && tab.Cfg.x == 500);
            app.SwitchPage(Ops.AddPage(app.Cfg));
            app.SwitchPage(0);
            ZoneMenu(a, "移到桌面分頁", "第 2 頁");
            Assert.True(a.Cfg.page == 1 && !Shown(a));
            app.SwitchPage(1);
            ZoneMenu(a, "移到桌面分頁", "每一頁都顯示");
            app.SwitchPage(0);
            Assert.True(a.Cfg.page == -1 && Shown(a) && ConfigStore.Load().zones.Single(c => c.id == "甲").page == -1);
        }

        [Fact]
        public void J23_ZoneMenuLooksCollectAndFolder()
        {
            string log = RecordExplorer();
            ZoneWindow a = Zone("甲", 100, 100, 300, 200, "a.txt"), b = Zone("乙", 500, 100, 300, 200);
            ZoneMenu(a, "內建配色", Theme.All[2].label);
            ZoneMenu(a, "底色濃淡", "淡");
            ZoneMenu(a, "圖示大小", "大（64）");
            ZoneMenu(a, "文字大小", "放大");
            ZoneMenu(a, "標題文字大小", "放大");
            Assert.True(a.Cfg.color == Theme.All[2].key && a.Cfg.alpha == 80 && a.IconSizeNow == 64 && a.FontSizeNow == 13 && a.TitleSizeNow == 14);
            using (new Answers(DialogResult.Cancel)) ZoneMenu(a, "編輯區域色彩");
            Assert.True(a.Cfg.body == "" && a.Cfg.accent == "" && a.Cfg.alpha == 80);
            using (new Answers(DialogResult.Yes)) ZoneMenu(a, "套用此樣式到所有區域");
            Assert.True(b.Cfg.color == a.Cfg.color && b.Cfg.alpha == 80 && b.IconSizeNow == 64 && b.Cfg.titleSize == 14);
            ZoneMenu(a, "新出現的桌面圖示自動收進這裡", Ops.CatLabels[1]);
            ZoneMenu(b, "新出現的桌面圖示自動收進這裡", Ops.CatLabels[1]);
            Assert.True(a.Cfg.collect.Count == 0 && b.Cfg.collect.Single() == Ops.CatKeys[1]);
            ZoneMenu(a, "開啟這個區域的資料夾");
            Assert.True(Until(() => Read(log).Contains(Paths.ZoneDir(a.Cfg)), 5000));
            ZoneCfg s = ConfigStore.Load().zones.Single(c => c.id == "乙");
            Assert.True(s.alpha == 80 && s.collect.Contains(Ops.CatKeys[1]));
        }

        [Fact]
        public void J24_AutoCollectMovesQuietNewFilesButNotOwnOnes()
        {
            ZoneWindow z = Zone("連結", 100, 100, 300, 200, "舊.url");
            app.SetCollect(z.Cfg, "link", true);
            Until(() => false, 300);
            string own = Path.Combine(Paths.Desktop, "舊.url");
            app.NoteOut(Ops.MoveTo(Path.Combine(Paths.ZoneDir(z.Cfg), "舊.url"), Paths.Desktop, out _));
            tp.File(Paths.Desktop, "新.url");
            tp.File(Paths.Desktop, "文件.txt");
            Assert.True(Until(() => File.Exists(Path.Combine(Paths.ZoneDir(z.Cfg), "新.url")), 15000));
            Until(() => false, 1500);
            Assert.True(File.Exists(own) && File.Exists(Path.Combine(Paths.Desktop, "文件.txt")) && !File.Exists(Path.Combine(Paths.Desktop, "新.url")));
            Assert.True(Until(() => z.ItemCount == 1, 2000));
        }

        [Fact]
        public void J25_BinIconFollowsTheBinsState()
        {
            ZoneWindow z = Zone("甲", 100, 100, 300, 200);
            Shell.CreateSystemLink(Paths.ZoneDir(z.Cfg), Shell.RecycleBin, "資源回收筒");
            z.Reload();
            Assert.True(z.HasBin);
            string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Trash", "files");
            string junk = tp.File(trash, "垃圾_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                Call(app, "ApplyBinState", Shell.BinState());
                Assert.Equal(2, app.BinState);
                object item = ((System.Collections.IList)typeof(ZoneWindow).GetField("items", Any).GetValue(z))[0];
                Assert.EndsWith("|2", (string)item.GetType().GetField("key").GetValue(item));
            }
            finally { File.Delete(junk); }
        }

        // ---- 失敗的路線 ----

        [Fact]
        public void LockedLicenceRefusesDropAndPaste()
        {
            ZoneWindow z = Zone("甲", 100, 100, 300, 200, "a.txt");
            EndTrial();
            Assert.True(app.Locked);
            string desk = tp.File(Paths.Desktop, "桌面.txt"), other = tp.File(Path.Combine(tp.Root, "別處"), "b.txt");
            z.SimulateDrop(new[] { desk }, 0);
            z.PasteFiles(new[] { other }, true);
            Assert.True(File.Exists(desk) && File.Exists(other) && z.ItemCount == 1);
            Assert.Equal(new[] { "a.txt" }, Directory.GetFileSystemEntries(Paths.ZoneDir(z.Cfg)).Select(Path.GetFileName));
            Assert.True(Application.OpenForms.OfType<LicenseDialog>().Single().Visible);
        }

        [Fact]
        public void CutIsPastedOnlyOnce()
        {
            ZoneWindow a = Zone("甲", 100, 100, 300, 200, "a.txt"), b = Zone("乙", 500, 100, 300, 200);
            string src = Path.Combine(Paths.ZoneDir(a.Cfg), "a.txt");
            a.KeyAction(ZoneWindow.KeySelectAll);
            a.KeyAction(ZoneWindow.KeyCut);
            Assert.True(app.IsCut(src) && File.Exists(src));
            b.KeyAction(ZoneWindow.KeyPaste);
            Assert.True(!File.Exists(src) && File.Exists(Path.Combine(Paths.ZoneDir(b.Cfg), "a.txt")) && !app.IsCut(src));
            Assert.False(ZoneWindow.ClipboardHasFiles());
            a.KeyAction(ZoneWindow.KeyPaste);
            Assert.True(Until(() => a.ItemCount == 0, 3000) && b.ItemCount == 1 && Directory.GetFiles(Paths.ZoneDir(a.Cfg)).Length == 0);
        }
    }
}
