/*
 * Runs a fixed sequence of checks against the organizer's core logic. Before any other call it
 * points Paths.ConfigDir, Store and Desktop into a fresh folder under the temp directory, so every
 * file operation lands there. Each check goes through Check, which appends a PASS or FAIL line to
 * the shared log and counts failures in the shared fail counter. Later sections reuse files, zones
 * and backups produced by earlier ones, so the order of the sections matters. Any exception aborts
 * the remaining checks and counts as one more failure. Finally the temp folder is removed, Paths
 * is restored, the log and a summary are written to the requested file, and the result becomes a 0
 * or 1 return value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace DeskZone
{
    /// <summary>
    /// /selftest 用：不開畫面、不改真的桌面。在一個暫存資料夾裡跑搬檔、捷徑、排序、
    /// 設定檔、分組這些必須正確的邏輯，把結果寫進指定的檔案。
    /// </summary>
    internal static partial class SelfTest
    {
        /// <summary>
        /// Shared report text. It is reset at the start of each Run, so Check may only be called
        /// while Run is in progress, including by the license gate it is handed to.
        /// </summary>
        static StringBuilder log;
        /// <summary>
        /// Number of failed checks, plus one when the run is aborted by an exception. Any nonzero
        /// value makes Run return 1.
        /// </summary>
        static int fail;

        /// <summary>
        /// Records one result line and never throws on a failure, so one broken check does not stop
        /// the ones after it.
        /// </summary>
        static void Check(bool ok, string name)
        {
            log.AppendLine((ok ? "[PASS] " : "[FAIL] ") + name);
            if (!ok) fail++;
        }

        /// <summary>
        /// True when the action throws an exception of type T (or one derived from it).
        /// </summary>
        static bool Throws<T>(Action a) where T : Exception
        {
            try { a(); } catch (Exception ex) { return ex is T; }
            return false;
        }

        /// <summary>
        /// Turns full paths into a comma-joined list of bare file names, so an ordering result can
        /// be compared as one string. For example, x\b and x\a give "b,a".
        /// </summary>
        static string Names(List<string> paths)
        {
            var n = new List<string>();
            foreach (var p in paths) n.Add(Path.GetFileName(p));
            return string.Join(",", n.ToArray());
        }

        /// <summary>
        /// Returns an exit-code style result: 0 when every check passed, 1 otherwise. The report
        /// file is written either way.
        /// </summary>
        public static int Run(string outFile)
        {
            log = new StringBuilder();
            fail = 0;
            // Eight hex characters of a new GUID give each run its own folder, so repeated runs do
            // not share files.
            string tmp = Path.Combine(Path.GetTempPath(), "DeskZoneSelfTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                // These overrides must come before any Ops, ConfigStore or LayoutBackup call,
                // since those locate their files through Paths. Only desk and Store are created
                // here; the cfg folder and the zone folder Z are not.
                Paths.ConfigDir = Path.Combine(tmp, "cfg");
                Paths.Store = Path.Combine(tmp, "store");
                Paths.Desktop = Path.Combine(tmp, "desktop");
                string desk = Paths.Desktop, zone = Path.Combine(Paths.Store, "Z");
                Directory.CreateDirectory(desk);
                Directory.CreateDirectory(Paths.Store);

                // ---------- 檔名 ----------
                Check(Ops.SafeName("a/b:c*?", "x") == "abc", "SafeName 去掉不合法字元");
                Check(Ops.SafeName("   ", "區域") == "區域", "SafeName 空白用預設名");
                Check(Ops.SafeName("名稱. ", "x") == "名稱", "SafeName 去掉結尾的點與空白");
                Check(Ops.SafeName("con", "x") == "_con", "SafeName 避開保留名稱");

                // ---------- 搬檔／複製 ----------
                string f1 = Path.Combine(desk, "a.lnk");
                File.WriteAllText(f1, "1");
                bool cd;
                string m1 = Ops.MoveTo(f1, zone, out cd);
                Check(m1 == Path.Combine(zone, "a.lnk") && File.Exists(m1) && !File.Exists(f1) && !cd && File.ReadAllText(m1) == "1",
                      "MoveTo 檔案搬進區域、原處消失、內容不變");

                File.WriteAllText(f1, "2");
                string m2 = Ops.MoveTo(f1, zone, out cd);
                Check(Path.GetFileName(m2) == "a (2).lnk" && File.ReadAllText(m1) == "1" && File.ReadAllText(m2) == "2",
                      "MoveTo 同名自動加 (2)，不覆蓋原有的");

                Check(Ops.MoveTo(m1, zone, out cd) == m1 && File.Exists(m1), "MoveTo 已經在區域裡的檔不動");

                string deskDir = Path.Combine(desk, "資料夾");
                Directory.CreateDirectory(Path.Combine(deskDir, "sub"));
                File.WriteAllText(Path.Combine(deskDir, "sub", "f.txt"), "x");
                // deskDir holds a nested sub\f.txt, so the check proves that the whole tree moves
                // and not just the top folder.
                string m3 = Ops.MoveTo(deskDir, zone, out cd);
                Check(File.Exists(Path.Combine(m3, "sub", "f.txt")) && !Directory.Exists(deskDir),
                      "MoveTo 資料夾連內容一起搬");

                // Both guarded moves must throw InvalidOperationException and must also leave the
                // source in place, which the Directory.Exists part confirms after the lambda.
                Check(Throws<InvalidOperationException>(() => { bool c; Ops.MoveTo(m3, Path.Combine(m3, "sub"), out c); }) && Directory.Exists(m3),
                      "MoveTo 擋下「把資料夾搬進自己裡面」");
                Check(Throws<InvalidOperationException>(() => { bool c; Ops.MoveTo(Paths.Store, desk, out c); }) && Directory.Exists(Paths.Store),
                      "MoveTo 擋下「把區域總資料夾當圖示搬走」");
                Check(Throws<FileNotFoundException>(() => { bool c; Ops.MoveTo(Path.Combine(desk, "沒有.txt"), zone, out c); }),
                      "MoveTo 來源不存在會報錯");

                // m2 is moved back so the desktop holds a real file. Later sections reuse m4 as a
                // plain desktop file for ShouldLinkInstead.
                string m4 = Ops.MoveTo(m2, desk, out cd);
                Check(File.Exists(m4) && !File.Exists(m2) && Path.GetDirectoryName(m4) == desk, "MoveTo 搬回桌面");

                // c1 stays in Z and is reused near the end as the sample file for the context-menu
                // counts and the second AdoptOrphans input.
                string c1 = Ops.CopyTo(m4, zone);
                Check(File.Exists(c1) && File.Exists(m4), "CopyTo 複製後原檔還在");

                // ---------- 區域順序 ----------
                var list = new List<string> { "a", "b", "c", "d" };
                // The target index counts positions before the item is taken out. Moving a from 0
                // to 3 lands it before d, giving bcad, and the returned index is its new slot 2.
                int at = Ops.MoveInList(list, 0, 3);
                Check(string.Join("", list.ToArray()) == "bcad" && at == 2, "MoveInList 往後移");

                list = new List<string> { "a", "b", "c", "d" };
                // Moving d from 3 to 0 gives dabc and returns 0.
                at = Ops.MoveInList(list, 3, 0);
                Check(string.Join("", list.ToArray()) == "dabc" && at == 0, "MoveInList 往前移");

                list = new List<string> { "a", "b", "c", "d" };
                // Target 2 is the slot right after b itself, so after removal b lands back at 1
                // and the list is unchanged.
                Ops.MoveInList(list, 1, 2);
                Check(string.Join("", list.ToArray()) == "abcd", "MoveInList 放回原位不變");

                // ---------- 區域內圖示排序 ----------
                string[] entries = { "x\\c", "x\\a", "x\\b", "x\\new10", "x\\new2" };
                // Names in the manual order come first, in that order. The rest follow sorted by
                // name, with digits compared as numbers, so new2 precedes new10.
                var o = Ops.OrderEntries(entries, "manual", new List<string> { "b", "a" });
                Check(Names(o) == "b,a,c,new2,new10", "OrderEntries 手動順序優先，新檔排最後");

                o = Ops.OrderEntries(new[] { "x\\檔10", "x\\檔2", "x\\檔1" }, "name", null);
                Check(Names(o) == "檔1,檔2,檔10", "OrderEntries 依名稱（數字照大小排）");

                // Sorting by type groups by extension first, so both .txt files come before .xlsx,
                // and names break ties within a type.
                o = Ops.OrderEntries(new[] { "x\\b.txt", "x\\a.xlsx", "x\\a.txt" }, "type", null);
                Check(Names(o) == "a.txt,b.txt,a.xlsx", "OrderEntries 依類型");

                // ---------- 排版 ----------
                GridLayout g = GridLayout.Compute(300, 7, 84, 98);
                // Worked example: 300 wide with 84-wide cells fits 3 columns (252), leaving 48, so
                // offX is 24 to centre them. Seven items need 3 rows, and 3 × 98 = 294.
                Check(g.cols == 3 && g.offX == 24 && g.Rows == 3 && g.ContentH == 294, "GridLayout 欄數／置中／總高");
                // Index 4 is column 1, row 1. The expected rectangle matches 10 + 24 + 84 = 118
                // across and 20 + 98 = 118 down, with the last two arguments acting as the origin.
                Check(g.Cell(4, 10, 20) == new Rectangle(118, 118, 84, 98), "GridLayout 第 5 格的位置");
                // Hit tests use the grid without an origin. (113,103) is column 1, row 1, so index
                // 4. (5,5) falls in the 24-pixel left margin. (193,197) is column 2, row 2, which
                // is index 8 and past the 7 items.
                Check(g.IndexAt(113, 103) == 4 && g.IndexAt(5, 5) == -1 && g.IndexAt(193, 197) == -1, "GridLayout 點擊命中與落空");
                // (158,0) lies in the right half of column 1, which spans 84 to 168 after the
                // margin, so the insert position is 2. A point far below clamps to the item count
                // 7, and the top-left corner gives 0.
                Check(g.InsertAt(158, 0) == 2 && g.InsertAt(0, 9999) == 7 && g.InsertAt(0, 0) == 0, "GridLayout 拖放插入位置");
                Check(GridLayout.Compute(10, 3, 84, 98).cols == 1, "GridLayout 再窄也至少一欄");

                // ---------- 設定檔 ----------
                var cfg = new AppCfg();
                cfg.iconSize = 64;
                var z1 = Ops.NewZone(cfg, new Rectangle(10, 20, 300, 200));
                z1.order.Add("捷徑 一.lnk");
                z1.color = "blue";
                z1.locked = true;
                cfg.zones.Add(z1);
                ConfigStore.Save(cfg);
                ConfigStore.Save(cfg);                      // 存兩次要能覆蓋備份而不出錯
                AppCfg back = ConfigStore.Load();
                Check(back.iconSize == 64 && back.zones.Count == 1 && back.zones[0].name == "區域 1"
                    && back.zones[0].x == 10 && back.zones[0].h == 200 && back.zones[0].color == "blue"
                    && back.zones[0].locked && back.zones[0].order.Count == 1 && back.zones[0].order[0] == "捷徑 一.lnk",
                    "設定檔存了再讀回來一致（含中文）");

                // A folder named 區域 2 now exists while cfg only has 區域 1, so NewZone must skip to
                // 區域 3. This empty folder is also one that AdoptOrphans must later ignore.
                Directory.CreateDirectory(Path.Combine(Paths.Store, "區域 2"));
                Check(Ops.NewZone(cfg, Rectangle.Empty).name == "區域 3", "NewZone 避開已存在的資料夾名稱");

                // Overwrites the config with unparsable text. Load must then return an empty
                // config instead of throwing, and keep the broken file beside it with a .bad
                // suffix.
                File.WriteAllText(Paths.ConfigFile, "{ 壞掉的");
                AppCfg bad = ConfigStore.Load();
                Check(bad.zones.Count == 0 && File.Exists(Paths.ConfigFile + ".bad"), "設定檔壞掉時從空白開始並留下備份");

                Directory.CreateDirectory(Path.Combine(Paths.Store, "空的"));
                // Store now holds Z, with the files moved and copied above, plus the empty 區域 2
                // and 空的, so exactly one zone is adopted. The second call finds Z already in
                // bad.zones and adopts nothing.
                int adopted = Ops.AdoptOrphans(bad, new Rectangle(0, 0, 1920, 1080), 1f);
                Check(adopted == 1 && bad.zones[0].folder == "Z" && Ops.AdoptOrphans(bad, new Rectangle(0, 0, 1920, 1080), 1f) == 0,
                    "AdoptOrphans 找回有內容的區域資料夾，空的不理");

                // ---------- 圖示 ----------
                using (Bitmap ico = Shell.LoadIcon(Path.Combine(Environment.SystemDirectory, "notepad.exe"), 48))
                {
                    // Samples every third pixel in both directions and stops at the first with
                    // alpha above 200, proving the icon is not fully transparent.
                    bool any = false;
                    if (ico != null)
                        for (int y = 0; y < ico.Height && !any; y += 3)
                            for (int x = 0; x < ico.Width && !any; x += 3)
                                any = ico.GetPixel(x, y).A > 200;
                    Check(ico != null && ico.Width == 48 && any, "LoadIcon 取得 48px 圖示且有不透明的像素");
                }

                // ---------- 「模糊桌布」底圖：把桌布縮成一塊模糊的色塊 ----------
                Rectangle wr;
                // The expected bitmap is one-eighth of the covered width, but never under 2
                // pixels, and its centre pixel must be fully opaque.
                using (Bitmap wall = WallBlur.Build(out wr))
                {
                    Check(wall != null && wr.Width > 0
                        && wall.Width == Math.Max(2, wr.Width / 8)
                        && wall.GetPixel(wall.Width / 2, wall.Height / 2).A == 255
                        && WallBlur.Signature().Length > 0,
                        "模糊背景：讀得到桌布並做出縮小的模糊底圖（"
                        + (wall == null ? "失敗" : wall.Width + "×" + wall.Height + "，涵蓋 " + wr.Width + "×" + wr.Height) + "）");
                }

                // ---------- 分頁 ----------
                AppCfg pcfg = new AppCfg();
                ZoneCfg p1 = Ops.NewZone(pcfg, new Rectangle(0, 0, 300, 200));
                pcfg.zones.Add(p1);
                ZoneCfg p2 = Ops.NewZone(pcfg, new Rectangle(400, 0, 300, 200));
                pcfg.zones.Add(p2);
                // With two zones and no pages added yet, the page count must come out as 1, and
                // page 0 is labelled by its number.
                Ops.Normalize(pcfg);
                bool okPages = pcfg.pageCount == 1 && Ops.Visible(pcfg, p1)
                    && Ops.PageLabel(pcfg, 0) == "第 1 頁";
                // Pages are numbered from 0, so the two new pages are n2 = 1 and n3 = 2. Only n2
                // gets a custom name, so the name for n3 stays empty.
                int n2 = Ops.AddPage(pcfg), n3 = Ops.AddPage(pcfg);
                pcfg.pageNames[n2] = "工作";              // 某一頁改過名字
                p2.page = n2;                             // 第二個區域搬到第 2 頁
                var p3 = Ops.NewZone(pcfg, Rectangle.Empty);
                pcfg.zones.Add(p3);
                p3.page = n3;
                var alw = Ops.NewZone(pcfg, Rectangle.Empty);
                pcfg.zones.Add(alw);
                // Page -1 marks a zone shown on every page, so alw stays visible whichever page is
                // current.
                alw.page = -1;
                okPages = okPages && pcfg.pageCount == 3 && Ops.Visible(pcfg, p1) && !Ops.Visible(pcfg, p2)
                    && Ops.Visible(pcfg, alw);
                pcfg.page = n2;                           // 切頁只改畫的哪一頁，與區域的內容無關
                okPages = okPages && !Ops.Visible(pcfg, p1) && Ops.Visible(pcfg, p2) && Ops.Visible(pcfg, alw)
                    && Ops.PageLabel(pcfg, n2) == "工作";
                // onN2 is never added to pcfg.zones; only the page it was assigned is checked.
                var onN2 = Ops.NewZone(pcfg, Rectangle.Empty);
                Check(okPages && onN2.page == n2, "桌面分頁：只顯示目前這一頁的區域，「每一頁都顯示」的例外；新區域建在目前這一頁");
                // Removing page 1 moves p2 to page 0, shifts p3 from 2 down to 1, leaves the -1
                // zone alone and makes 0 the current page. Removing page 0 then shifts p3 to 0.
                // The single remaining page cannot be removed.
                bool del2 = Ops.RemovePage(pcfg, n2);
                Check(del2 && pcfg.pageCount == 2 && p2.page == 0 && p3.page == 1 && p1.page == 0 && alw.page == -1
                    && pcfg.page == 0 && pcfg.pageNames.Count == 2 && pcfg.pageNames[1] == ""
                    && Ops.RemovePage(pcfg, 0)
                    && pcfg.pageCount == 1 && p3.page == 0 && !Ops.RemovePage(pcfg, 0),
                    "桌面分頁：刪掉一頁時區域搬到前一頁、後面的頁碼遞補、跳到區域搬去的那一頁；最後一頁刪不掉");

                // ---------- 分頁籤：疊成一格，一次只顯示一個 ----------
                var tcfg = new AppCfg();
                ZoneCfg ta = Ops.NewZone(tcfg, new Rectangle(10, 20, 300, 200));
                ta.color = "blue"; ta.fontSize = 16;
                tcfg.zones.Add(ta);
                ZoneCfg tb = Ops.NewZone(tcfg, new Rectangle(500, 500, 100, 100));
                tcfg.zones.Add(tb);
                // The new tab is expected right after ta in cfg.zones. It shares ta's geometry and
                // look but has its own id and folder, and it becomes the group's only active tab.
                ZoneCfg tc = Ops.AddTab(tcfg, ta);                       // 在 ta 的位置疊一個新籤
                bool b1 = ta.group != "" && tc.group == ta.group && tc.tabActive && !ta.tabActive
                    && tc.x == 10 && tc.w == 300 && tc.color == "blue" && tc.fontSize == 16
                    && tc.id != ta.id && tc.folder != ta.folder
                    && Ops.Visible(tcfg, tc) && !Ops.Visible(tcfg, ta) && Ops.Visible(tcfg, tb)
                    && Ops.TabsOf(tcfg, ta).Count == 2 && Ops.TabsOf(tcfg, ta)[0] == ta
                    && Ops.TabsOf(tcfg, tb).Count == 1
                    && tcfg.zones.IndexOf(tc) == tcfg.zones.IndexOf(ta) + 1;
                Check(b1, "分頁籤：新增的籤跟原本的疊在同一個位置、外觀相同、各有自己的資料夾，一次只顯示一個");

                ZoneCfg td = Ops.AddTab(tcfg, tc);                       // 再加一個：疊在一起，籤是 3 個
                // Order trace starting from ta, tc, td. Moving td left once gives ta, td, tc;
                // again gives td, ta, tc, and a third try fails. Moving ta right gives td, tc, ta
                // and it can go no further. tb has no group, so MoveTab refuses it.
                bool b2 = Ops.MoveTab(tcfg, td, -1)
                    && Ops.TabsOf(tcfg, ta)[1] == td && Ops.TabsOf(tcfg, ta)[2] == tc
                    && Ops.MoveTab(tcfg, td, -1)
                    && Ops.TabsOf(tcfg, ta)[0] == td && !Ops.MoveTab(tcfg, td, -1)     // 最左邊不能再挪
                    && Ops.MoveTab(tcfg, ta, 1) && Ops.TabsOf(tcfg, ta)[2] == ta && !Ops.MoveTab(tcfg, ta, 1)
                    && !Ops.MoveTab(tcfg, tb, 1) && tcfg.zones.Contains(tb)            // 獨立區域挪不動
                    && Ops.TabsOf(tcfg, ta).Count == 3;
                Check(b2, "分頁籤：往左往右挪一格，到頭就停，獨立區域不受影響");

                // 回到兩個籤、其中一個顯示中
                tcfg.zones.Remove(td);
                // Removing td leaves the group as tc, ta in that order, which is why ta may need
                // to be moved back to the front below.
                Ops.Normalize(tcfg);
                Ops.ActivateTab(tcfg, tc);
                if (Ops.TabsOf(tcfg, ta)[0] != ta) Ops.MoveTab(tcfg, ta, -1);      // 先把籤的順序放回原位
                tc.x = 77; tc.h = 444; tc.collapsed = true;              // 假裝顯示中的那個改了位置與高度
                // SyncTabs runs while tc is still active, so the edited position, height and
                // collapsed flag are what the group shares when ta becomes active.
                Ops.SyncTabs(tcfg);
                Ops.ActivateTab(tcfg, ta);                               // 切到另一個籤
                bool b3 = ta.x == 77 && ta.h == 444 && ta.collapsed && ta.tabActive && !tc.tabActive
                    && Ops.Visible(tcfg, ta) && tb.x == 500;
                Check(b3, "分頁籤：位置、大小、收合狀態整組共用，切換籤不會跳位置；別的區域不受影響");

                Ops.MergeInto(tcfg, tb, ta);                             // 併入別的區域：整組搬過去並切到剛併入的
                bool b4 = tb.group == ta.group && tb.tabActive && tb.x == 77 && Ops.TabsOf(tcfg, ta).Count == 3;
                // Detaching with 30 shifts tb from the group's x of 77 to 107 and clears its
                // group. Of the two tabs left, exactly one must be active.
                Ops.DetachTab(tcfg, tb, 30);                             // 拆出來單飛
                bool b5 = tb.group == "" && tb.x == 107 && Ops.TabsOf(tcfg, ta).Count == 2
                    && Ops.Visible(tcfg, tb) && (ta.tabActive ^ tc.tabActive);  // 剩下的兩個一定有一個顯示中
                // Removing tc leaves ta alone in its group. Normalize must then dissolve the
                // one-tab group, clearing group and tabActive while ta stays visible.
                tcfg.zones.Remove(tc);
                Ops.Normalize(tcfg);
                Check(b4 && b5 && ta.group == "" && !ta.tabActive && Ops.Visible(tcfg, ta),
                    "分頁籤：併入、拆出、解散後只剩一個時自動變回獨立區域，而且一定有一個顯示中的");

                Check(Paths.ZoneDir(new ZoneCfg { folder = "某區" }) == Path.Combine(Paths.Store, "某區"),
                    "ZoneDir 區域的實際位置在區域總資料夾底下");

                // ---------- 依修改日期排序的時間基準 ----------
                string dd = Path.Combine(tmp, "依日期");
                Directory.CreateDirectory(dd);
                string[] srcs = { "舊.txt", "新.txt", "中.txt" };
                int[] daysAgo = { 30, 1, 10 };
                var datedF = new List<string>();
                // Each file gets a last-write time a set number of days back (30, 1, 10), so
                // newest-first order is 新, 中, 舊 regardless of the order they were created.
                for (int i = 0; i < srcs.Length; i++)
                {
                    string p = Path.Combine(dd, srcs[i]);
                    File.WriteAllText(p, "x");
                    File.SetLastWriteTime(p, DateTime.Now.AddDays(-daysAgo[i]));
                    datedF.Add(p);
                }
                Check(Names(Ops.OrderEntries(datedF, "date", null)) == "新.txt,中.txt,舊.txt", "OrderEntries 依修改日期（新的在前）");

                // ---------- 系統圖示捷徑 ----------
                string usersLink = Shell.CreateSystemLink(dd, Shell.SystemItems[0][1], "本機");
                // SystemItems rows supply a name in [0] and a shell target in [1]. Creating the
                // same link twice must return the same path and leave only one .lnk in dd.
                using (Bitmap uico = Shell.LoadIcon(usersLink, 48))
                    Check(File.Exists(usersLink) && usersLink.EndsWith(".lnk") && uico != null
                        && Shell.CreateSystemLink(dd, Shell.SystemItems[0][1], "本機") == usersLink
                        && Directory.GetFiles(dd, "*.lnk").Length == 1,
                        "系統圖示：建得出「" + Path.GetFileNameWithoutExtension(usersLink) + "」的捷徑、拿得到圖示、重複加不會多一個");
                // Each system item is tried separately and exceptions are swallowed, so one
                // failure lowers the count instead of aborting the rest of the run.
                int made = 0;
                foreach (string[] s in Shell.SystemItems)
                    try { if (File.Exists(Shell.CreateSystemLink(dd, s[1], s[0]))) made++; } catch { }
                Check(made == Shell.SystemItems.Length, "系統圖示：五個都建得出來（成功 " + made + " 個）");

                string lnk0 = Path.Combine(dd, "記事本.lnk");
                Shell.CreateLink(lnk0, Path.Combine(Environment.SystemDirectory, "notepad.exe"));
                // Shell.RecycleBin, the parsing name of 資源回收筒, is reused below for icons,
                // menus and drag lists.
                string binLink = Shell.CreateSystemLink(dd, Shell.RecycleBin, "資源回收筒");
                // VirtualTargetOf must return the shell target for links made by CreateSystemLink.
                // An ordinary link to notepad and a plain text file must both give null.
                Check(Shell.IsBin(Shell.VirtualTargetOf(binLink))
                    && string.Equals(Shell.VirtualTargetOf(usersLink), Shell.SystemItems[0][1], StringComparison.OrdinalIgnoreCase)
                    && Shell.VirtualTargetOf(lnk0) == null && Shell.VirtualTargetOf(datedF[0]) == null,
                    "VirtualTargetOf 認得出系統圖示的捷徑，一般捷徑與一般檔案不會誤認");

                // LoadIcon is given the parsing name directly instead of a file path. BinState
                // must be nonzero, and the menu for that item must have more than 3 entries.
                using (Bitmap binIco = Shell.LoadIcon(Shell.RecycleBin, 48))
                    Check(binIco != null && binIco.Width == 48 && Shell.BinState() != 0
                        && ShellMenu.CountItems(false, new[] { Shell.RecycleBin }) > 3,
                        "資源回收筒本尊：圖示要得到、滿／空問得到、右鍵選單組得出來");

                // ---------- 建捷徑：程式、文件、資料夾 ----------
                string elsewhere = Path.Combine(tmp, "別的資料夾");
                Directory.CreateDirectory(elsewhere);
                // app, doc and existing are dummy files. Only their names, extensions and location
                // outside desk and Store matter to the checks.
                string app = Path.Combine(elsewhere, "brinolia-某工具.exe");
                string doc = Path.Combine(elsewhere, "報告.docx");
                string existing = Path.Combine(elsewhere, "現成的.lnk");
                File.WriteAllText(app, "x"); File.WriteAllText(doc, "x"); File.WriteAllText(existing, "x");
                // DropAction codes as the check expects them: 0 is move, 1 is make a link, 2 is
                // copy. Sources under desk or Store move, other files and folders get links, and
                // an existing .lnk is copied. Passing true always gives 0.
                Check(Ops.DropAction(Path.Combine(desk, "桌面上的.lnk"), false) == 0
                    && Ops.DropAction(Path.Combine(Paths.Store, "某區", "a.lnk"), false) == 0
                    && Ops.DropAction(app, false) == 1 && Ops.DropAction(elsewhere, false) == 1
                    && Ops.DropAction(existing, false) == 2 && Ops.DropAction(app, true) == 0
                    && Ops.DropAction(Path.Combine(desk, "桌面上的.lnk"), true) == 0,
                    "DropAction 桌面與區域來的用搬的、別處來的建捷徑、現成的捷徑用複製；按 Shift 一律搬");

                // A trailing backslash on a folder must not change the link name, and a drive root
                // gets a name built from its letter.
                Check(Ops.LinkNameFor(app) == "brinolia-某工具.lnk" && Ops.LinkNameFor(doc) == "報告.docx.lnk"
                    && Ops.LinkNameFor(elsewhere) == "別的資料夾.lnk" && Ops.LinkNameFor(elsewhere + "\\") == "別的資料夾.lnk"
                    && Ops.LinkNameFor("D:\\") == "磁碟 D.lnk" && !Ops.LinkNameFor(app).Contains("捷徑"),
                    "LinkNameFor 捷徑不加「捷徑」兩個字；程式去掉副檔名、文件保留副檔名");
                // 實際建一個連到程式的捷徑，檢查它指向那個程式、而且原檔留在原地。
                string appLink = Path.Combine(dd, Ops.LinkNameFor(app));
                Shell.CreateLink(appLink, app);
                // The link is read back through the WScript.Shell COM object with late binding, as
                // a separate reader, to confirm its working directory is the target's folder.
                var wsh = Type.GetTypeFromProgID("WScript.Shell");
                dynamic wob = Activator.CreateInstance(wsh);
                dynamic wsc = wob.CreateShortcut(appLink);
                string wd = (string)wsc.WorkingDirectory;
                Check(File.Exists(appLink) && File.Exists(app) && Ops.SamePath(Shell.LinkTarget(appLink), app)
                    && Ops.SamePath(wd, elsewhere) && Shell.DisplayName(appLink) == "brinolia-某工具",
                    "建出的捷徑指向原檔、原檔留在原地、「開始位置」是原檔所在的資料夾、顯示名稱沒有多餘的字");

                // 從桌面拖系統圖示進來時只有 PIDL、沒有路徑。用 MakeDragIdList 組出拖放用的 PIDL，
                // 確認認得出來，而且不會把一般檔案與資料夾誤認。
                string usersItem = Shell.SystemItems[4][1];
                Check(Shell.IdListHasVirtual(Shell.MakeDragIdList(usersItem))
                      && Shell.IdListHasVirtual(Shell.MakeDragIdList(Shell.RecycleBin))
                      && !Shell.IdListHasVirtual(Shell.MakeDragIdList(datedF[0]))
                      && !Shell.IdListHasVirtual(Shell.MakeDragIdList(dd)) && !Shell.IdListHasVirtual(null),
                      "IdListHasVirtual 從桌面拖「使用者」「資源回收筒」認得出是系統圖示，一般檔案與資料夾不會誤認");

                string virtOut = Path.Combine(tmp, "拖放建捷徑");
                // virtOut is not created beforehand. One drag list must yield exactly one link
                // whose virtual target is the same system item.
                var virtMade = Shell.CreateLinksFromIdList(Shell.MakeDragIdList(usersItem), virtOut);
                Check(virtMade.Count == 1 && File.Exists(virtMade[0]) && string.Equals(
                    Shell.VirtualTargetOf(virtMade[0]), usersItem, StringComparison.OrdinalIgnoreCase),
                    "拖「使用者」進來建出的是通往它的捷徑（" + (virtMade.Count == 1 ? Path.GetFileName(virtMade[0]) : "失敗") + "）");

                // 個人資料夾、Windows、文件、磁碟根目錄以及包住它們的資料夾算保護路徑，一般資料夾不算。
                Check(Ops.IsProtectedDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                      && Ops.IsProtectedDir(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
                      && Ops.IsProtectedDir(Path.GetPathRoot(Environment.SystemDirectory))
                      && Ops.IsProtectedDir(Environment.GetFolderPath(Environment.SpecialFolder.Personal))
                      && Ops.IsProtectedDir(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))
                      && !Ops.IsProtectedDir(dd),
                    "IsProtectedDir 個人資料夾、Windows、文件、磁碟根目錄及包住它們的資料夾都算，一般資料夾不算");

                // 包住桌面的資料夾、磁碟根目錄不搬，改成建捷徑。
                string plainDir = Path.Combine(desk, "普通資料夾");
                Directory.CreateDirectory(plainDir);
                // With true, a plain desktop folder moves, but the same folder becomes a link with
                // false. With false, the file m4 still does not become a link. In a mixed list,
                // one qualifying path such as tmp is enough to make the result true.
                Check(Ops.ShouldLinkInstead(new[] { tmp }, true)
                      && Ops.ShouldLinkInstead(new[] { Path.GetPathRoot(tmp) }, true)
                      && !Ops.ShouldLinkInstead(new[] { plainDir }, true)
                      && Ops.ShouldLinkInstead(new[] { plainDir }, false)
                      && !Ops.ShouldLinkInstead(new[] { m4 }, false)
                      && Ops.ShouldLinkInstead(new[] { m4, tmp }, true),
                    "ShouldLinkInstead 包住桌面的資料夾（如「使用者」）、磁碟根目錄、不准搬的資料夾改成建捷徑");

                // ---------- 區域靠齊 ----------
                var snapOthers = new List<Rectangle> { new Rectangle(100, 100, 200, 150) };
                // Worked example for the first check below. The other zone's right edge is 300,
                // plus a gap of 4, so x 306 snaps to 304. Top 110 is within 10 of 100, so y snaps
                // to 100. This matches reading 10 as the snap distance and 4 as the gap.
                var snapRooms = new List<Rectangle> { new Rectangle(0, 0, 1920, 1040) };
                // 移動的靠齊
                Check(Ops.SnapMove(new Rectangle(306, 110, 100, 80), snapOthers, snapRooms, 10, 4) == new Point(304, 100),
                    "SnapMove 靠近別的區域：左邊貼到它右邊（留間隙）、上緣對齊");
                Check(Ops.SnapMove(new Rectangle(600, 400, 100, 80), snapOthers, snapRooms, 10, 4) == new Point(600, 400),
                    "SnapMove 附近沒東西就不動");
                // Screen edges snap without a gap. x 5 goes to 0. At (1815,955), the right edge
                // 1915 and the bottom 1035 are within 10 of 1920 and 1040, giving (1820,960).
                Check(Ops.SnapMove(new Rectangle(5, 500, 100, 80), snapOthers, snapRooms, 10, 4) == new Point(0, 500)
                      && Ops.SnapMove(new Rectangle(1815, 955, 100, 80), snapOthers, snapRooms, 10, 4) == new Point(1820, 960),
                    "SnapMove 貼齊螢幕工作區的邊");
                // (304,700) lines up horizontally but is far below the other zone's 100 to 250
                // span, so nothing moves. In the SnapDelta check that follows, top edge 256
                // targets the other zone's bottom 250 plus the gap 4, which is 254, a delta of -2;
                // side 1 has nothing in range.
                Check(Ops.SnapMove(new Rectangle(304, 700, 100, 80), snapOthers, snapRooms, 10, 4) == new Point(304, 700),
                    "SnapMove 另一個方向離太遠的區域不會把它吸過去");
                // 單邊靠齊（調大小）
                Check(Ops.SnapDelta(new Rectangle(100, 256, 200, 100), 4, snapOthers, snapRooms, 10, 4) == -2
                      && Ops.SnapDelta(new Rectangle(100, 256, 200, 100), 1, snapOthers, snapRooms, 10, 4) == 0,
                    "SnapDelta 單邊：上緣貼到上面那個的下緣");
                // 吸到別的區域時帶走壓住的（靠齊的本意就是把它們貼在一起）
                var attach = new List<Rectangle>
                {
                    new Rectangle(0, 0, 100, 50),     // 0 被拖的
                    new Rectangle(0, 54, 100, 50),    // 1 壓在下面（重疊）
                    new Rectangle(0, 108, 100, 50),   // 2 再下面的一個
                    new Rectangle(200, 54, 100, 50),  // 3 旁邊、沒壓到
                    new Rectangle(50, 300, 100, 50),  // 4 遠處
                };
                // Each rectangle in the pile starts 4 below the bottom of the one above (50 to 54,
                // 104 to 108), so dragging index 0 takes 1 and 2. Index 3 does not overlap
                // horizontally, and index 4 is far away.
                var ab = Ops.AttachedBelow(attach, 0, 4, 2);
                var ab2 = Ops.AttachedBelow(attach, 1, 4, 2);
                Check(ab.Count == 2 && ab.Contains(1) && ab.Contains(2)
                    && ab2.Count == 1 && ab2[0] == 2 && Ops.AttachedBelow(attach, 2, 4, 2).Count == 0,
                    "AttachedBelow 拖最上面帶走整疊、拖中間只帶走底下的、旁邊與遠處的不算");

                // ---------- 規則整理 ----------
                Check(Ops.InboxCategory("程式.lnk", false, false) == "link" && Ops.InboxCategory("網站.URL", false, false) == "link"
                      && Ops.InboxCategory("報告.docx", false, false) == "doc" && Ops.InboxCategory("照片.JPG", false, false) == "image"
                      && Ops.InboxCategory("影片.mp4", false, false) == "media" && Ops.InboxCategory("備份.7z", false, false) == "archive"
                      && Ops.InboxCategory("setup.exe", false, false) == "program" && Ops.InboxCategory("不認得.xyz", false, false) == "other"
                      && Ops.InboxCategory("沒副檔名", false, false) == "other" && Ops.InboxCategory("新增資料夾.jpg", true, false) == "folder",
                    "InboxCategory 各類型分得對");
                // Files still being written, such as a .crdownload suffix, a ~$ prefix or .tmp, go
                // to wait instead of a real category.
                Check(Ops.InboxCategory("安裝檔.exe.crdownload", false, false) == "wait"
                      && Ops.InboxCategory("~$報告.docx", false, false) == "wait" && Ops.InboxCategory("x.tmp", false, false) == "wait",
                    "InboxCategory 下載到一半的暫存檔先等");
                // A null category means the item is never collected. The third argument marks the
                // item as hidden.
                Check(Ops.InboxCategory("desktop.ini", false, false) == null && Ops.InboxCategory("藏起來.lnk", false, true) == null,
                    "InboxCategory 隱藏檔與 desktop.ini 不收");
                var rz1 = new ZoneCfg(); var rz2 = new ZoneCfg();
                var rcfg = new List<ZoneCfg> { rz1, rz2 };
                // SetCollect keeps each category on a single zone. InboxRoute returns the list
                // index of the zone collecting a category, or -1 when none does.
                Ops.SetCollect(rcfg, rz1, "link", true);
                Ops.SetCollect(rcfg, rz2, "image", true);
                bool rok = Ops.InboxRoute(rcfg, "link") == 0 && Ops.InboxRoute(rcfg, "image") == 1 && Ops.InboxRoute(rcfg, "doc") == -1;
                Ops.SetCollect(rcfg, rz2, "link", true);                 // 改給另一個區域收時，原本的就不收了
                rok = rok && Ops.InboxRoute(rcfg, "link") == 1 && rz1.collect.Count == 0 && rz2.collect.Count == 2;
                Ops.SetCollect(rcfg, rz2, "link", false);
                Check(rok && Ops.InboxRoute(rcfg, "link") == -1, "InboxRoute 依類型分流，同一類只歸一個區域");

                // ---------- 版面備份 ----------
                var lcfg = new AppCfg();
                var la = Ops.NewZone(lcfg, new Rectangle(10, 20, 300, 200));
                la.order.Add("a.lnk");
                lcfg.zones.Add(la);
                // bak1 captures la with its NewZone look at (10,20,300,200). That is why the
                // restore expects ink, an empty body and font size 12.
                string bak1 = LayoutBackup.Save(lcfg, "手動");
                la.x = 999; la.w = 50; la.color = "red"; la.body = "#123456"; la.fontSize = 20; la.collapsed = true;
                la.name = "改過名"; la.order.Add("b.lnk");
                var lb2 = Ops.NewZone(lcfg, new Rectangle(1, 2, 3, 4));  // 備份之後才加的區域不該被還原掉
                lcfg.zones.Add(lb2);
                // ApplyLayout returns how many zones it updated. lb2 has no entry in the backup,
                // so it keeps x 1, and the edited name and icon order are left alone.
                int restored = Ops.ApplyLayout(lcfg, LayoutBackup.Load(bak1));
                Check(restored == 1 && la.x == 10 && la.w == 300 && la.color == "ink" && la.body == "" && la.fontSize == 12
                    && !la.collapsed && la.name == "改過名" && la.order.Count == 2 && lb2.x == 1,
                    "版面還原：位置與外觀回來；名稱、圖示順序、後來新增的區域不動");
                // Only bak1 exists at this point. Its label length and its first 14 characters are
                // used later to show that the timestamp survives a rename.
                Check(LayoutBackup.List().Count == 1 && LayoutBackup.Label(bak1).EndsWith("（手動）") && LayoutBackup.Label(bak1).Length == 18
                      && Ops.ApplyLayout(lcfg, null) == 0, "版面備份清單與顯示名稱");

                // ---------- 區域被弄丟之後：還原要把區域與裡面的圖示一起搬回來 ----------
                var dcfg = new AppCfg();
                var dz = Ops.NewZone(dcfg, new Rectangle(50, 60, 400, 300));
                dz.name = "常用"; dz.folder = "常用"; dz.color = "blue"; dz.fontSize = 15; dz.collect.Add("link");
                dcfg.zones.Add(dz);
                string dzDir = Paths.ZoneDir(dz);
                Directory.CreateDirectory(dzDir);
                string[] dr = { "乙.lnk", "甲.lnk", "丙資料夾" };
                File.WriteAllText(Path.Combine(dzDir, dr[0]), "2");
                File.WriteAllText(Path.Combine(dzDir, dr[1]), "1");
                Directory.CreateDirectory(Path.Combine(dzDir, dr[2]));
                dz.order.AddRange(dr);
                dz.order.Add("後來不見的.lnk");                          // 解散時不在區域裡的，還原時不該抓桌面上的舊檔
                var loaded = LayoutBackup.Load(LayoutBackup.Save(dcfg, "還原測試"));

                // 把圖示全部搬回桌面、區域本身連資料夾都刪掉，模擬「使用者把整個區域打掉再解散」
                foreach (string nm in dr) { bool skip; Ops.MoveTo(Path.Combine(dzDir, nm), desk, out skip); }
                // After the icons are back on the desktop, the zone folder is deleted outright and
                // the zone is dropped from dcfg, so only the backup still describes it.
                Directory.Delete(dzDir, true);
                dcfg.zones.Clear();
                File.WriteAllText(Path.Combine(desk, "本來就在桌面.lnk"), "x");  // 桌面上其他和區域無關的東西不能被卷進來

                // pulled counts icons taken back from the desktop: 乙, 甲 and 丙資料夾, so 3. lost
                // counts saved names not found there: 後來不見的.lnk, so 1. ApplyLayout then restores
                // the look.
                int recreated = Ops.RestoreMissingZones(dcfg, loaded, out int pulled, out int lost);
                int applied = Ops.ApplyLayout(dcfg, loaded);
                Check(Ops.CountMissingZones(new AppCfg(), loaded) == 1 && recreated == 1 && applied == 1
                    && pulled == 3 && lost == 1 && dcfg.zones.Count == 1 && dcfg.zones[0].id == dz.id
                    && dcfg.zones[0].name == "常用" && dcfg.zones[0].x == 50 && dcfg.zones[0].color == "blue" && dcfg.zones[0].fontSize == 15
                    && dcfg.zones[0].collect.Contains("link")
                    && File.ReadAllText(Path.Combine(dzDir, "甲.lnk")) == "1"
                    && Directory.Exists(Path.Combine(dzDir, "丙資料夾"))
                    && !File.Exists(Path.Combine(desk, "乙.lnk"))                // 當時的圖示搬回去了
                    && File.Exists(Path.Combine(desk, "本來就在桌面.lnk"))       // 桌面上其他東西沒動
                    && dcfg.zones[0].order[0] == "乙.lnk" && dcfg.zones[0].order[1] == "甲.lnk",
                    "全部解散後還原：區域重建、當時的圖示從桌面搬回去、順序與外觀回來、桌面上其他東西不動");
                // A second restore finds the zone already present by id, so it recreates nothing
                // and pulls nothing.
                Check(Ops.RestoreMissingZones(dcfg, loaded, out pulled, out lost) == 0 && dcfg.zones.Count == 1 && pulled == 0,
                    "還原：還存在的區域不會被重複建立，也不會再去桌面抓東西");
                // The restore-test backup is deleted so the cleanup count below starts with only
                // bak1. When loaded is null, null is passed.
                LayoutBackup.Delete(loaded == null ? null : LayoutBackup.List().Find(f => LayoutBackup.Kind(f) == "還原測試"));

                // ---------- 改備份名字：名字寫進檔名、其他不動 ----------
                string named = LayoutBackup.Rename(bak1, "過年前 的/版面");
                // The slash is dropped from the new name, so Kind reads it without the slash. A
                // blank name is refused with null.
                Check(named != null && File.Exists(named) && !File.Exists(bak1) && LayoutBackup.IsNamed(named)
                      && LayoutBackup.Kind(named) == "過年前 的版面"
                      && LayoutBackup.Label(named).EndsWith("（過年前 的版面）")
                      && LayoutBackup.Label(named).StartsWith(LayoutBackup.Label(bak1).Substring(0, 14))   // 日期時間不變
                      && LayoutBackup.Load(named) != null && LayoutBackup.Rename(named, "  ") == null
                      && !LayoutBackup.IsNamed(bak1),
                    "版面備份改名：名字寫進檔名、日期時間不變、內容讀得回來");

                // 清理：超過 10 份時只清沒取名的，有名字的留著
                for (int i = 0; i < 13; i++)
                {
                    // Each of the thirteen automatic backups has today's yyyyMMdd stamp in its
                    // file name replaced by an earlier one. If the renamed file already exists,
                    // the new save is deleted instead.
                    string f = LayoutBackup.Save(lcfg, "自動");
                    string ren = Path.Combine(Path.GetDirectoryName(f),
                        Path.GetFileName(f).Replace(DateTime.Now.ToString("yyyyMMdd"), "2020" + i.ToString("00") + "01"));
                    if (!File.Exists(ren)) File.Move(f, ren); else File.Delete(f);
                }
                // That makes 14 unnamed backups plus the named one, so the cleanup this save
                // triggers must keep 10 unnamed backups and the named one.
                LayoutBackup.Save(lcfg, "手動");                         // 這個會觸發清理
                int named2 = 0, auto2 = 0;
                foreach (string f in LayoutBackup.List()) { if (LayoutBackup.IsNamed(f)) named2++; else auto2++; }
                Check(named2 == 1 && auto2 == 10 && File.Exists(named), "版面備份超過 10 份只清沒取名的，取過名字的不會被自動刪掉");

                // ---------- 配色 ----------
                var tz = new ZoneCfg();
                Check(Theme.For(tz).key == "ink", "Theme 沒自訂顏色時用內建配色");
                tz.body = "#f0f0f0";
                Theme lightTheme = Theme.For(tz);
                // A light custom body (240 grey) must get dark text with luminance under 0.3 and
                // no text shadow.
                Check(lightTheme.body.R == 240 && Theme.Luminance(lightTheme.text) < 0.3 && !lightTheme.shadow,
                    "Theme 淺色底自動配深色字");
                tz.body = "#102040"; tz.accent = "#ff8800";
                Theme darkTheme = Theme.For(tz);
                // A dark body gets light text above 0.8 luminance plus a shadow. The custom accent
                // #ff8800 is used as given, so R is 255 and G is 136.
                Check(Theme.Luminance(darkTheme.text) > 0.8 && darkTheme.shadow && darkTheme.accent.R == 255 && darkTheme.accent.G == 136,
                    "Theme 深色底自動配淺色字，強調色照自訂的");
                // Parsing accepts mixed case and ToHex writes lowercase. Non-hex text is rejected.
                Check(Theme.FromHex("#D4a94A", out Color pc) && Theme.ToHex(pc) == "#d4a94a" && !Theme.FromHex("xyz", out pc) && !Theme.FromHex("", out pc),
                    "Theme 色碼解析");
                bool hsvOk = true;
                foreach (int argb in new[] { 0x1A1A20, 0xD4A94A, 0xFF0000, 0x00FF7F, 0x808080, 0xFFFFFF, 0x000000 })
                {
                    // The sample ints carry no alpha byte, so alpha is forced to 255 before the
                    // round trip. Each channel may drift by at most 1 through the doubles.
                    Color c = Color.FromArgb(255, Color.FromArgb(argb));
                    Hsv.FromColor(c, out double h, out double s, out double v);
                    Color b = Hsv.ToColor(h, s, v);
                    if (Math.Abs(b.R - c.R) > 1 || Math.Abs(b.G - c.G) > 1 || Math.Abs(b.B - c.B) > 1) hsvOk = false;
                }
                Check(hsvOk, "Hsv 顏色轉換來回一致");

                // ---------- 右鍵選單 ----------
                int sm1 = ShellMenu.CountItems(true, new[] { c1 });          // 單選：有「查 VirusTotal」+ 分隔線
                Check(sm1 > 4, "ShellMenu 組得出系統右鍵選單（共 " + sm1 + " 項）");
                int sm0 = ShellMenu.CountItems(false, new[] { c1 });         // 多選：不該多一項
                // For the same file, switching the first argument from true to false must remove
                // exactly two entries.
                Check(sm1 - sm0 == 2, "ShellMenu 單選檔案時底部多出「查 VirusTotal」一項加一條分隔線");
                int smN = ShellMenu.CountItems(false, new[] { c1, m1 });
                Check(smN > 4, "ShellMenu 多選兩個檔案也組得出選單（共 " + smN + " 項）");

                // ---------- SHA-256 ----------
                string hf = Path.Combine(desk, "sha.txt");
                // Written without a byte-order mark, so the file holds exactly the three bytes of
                // abc. Their SHA-256 is the standard lowercase hex digest checked next.
                File.WriteAllText(hf, "abc", new UTF8Encoding(false));
                Check(Shell.Sha256(hf) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                    "Sha256 算出正確雜湊值");

                // ---------- 捷徑解析（AI 要拿到原檔路徑）----------
                Check(Ops.SamePath(Shell.ResolveFile(appLink), app)
                      && Shell.ResolveFile(hf) == hf
                      && Shell.ResolveFile(binLink) == null,
                    "ResolveFile 捷徑跟到目標、一般檔回自己、系統捷徑回 null");

                // ---------- 授權 ----------
                Quarolix.License.LicenseGate.RunSelfTest(Check, "deskzone");

                // Informational only: whether the desktop icon host window is found does not count
                // as a pass or a fail.
                log.AppendLine("[INFO] 桌面圖示層視窗：" + (Desktop.FindHost() != IntPtr.Zero ? "找得到" : "找不到（沒有登入桌面的環境屬正常）"));
            }
            catch (Exception ex)
            {
                // Any exception ends the remaining checks and counts as one more failure. The full
                // exception text goes into the report.
                fail++;
                log.AppendLine("[FAIL] 測試中途丟出例外：" + ex);
            }
            finally
            {
                // Errors while deleting the temp folder are ignored so they cannot hide the
                // report. Paths.Reset runs even after an exception.
                try { Directory.Delete(tmp, true); } catch { }
                Paths.Reset();
            }
            log.AppendLine();
            log.AppendLine(fail == 0 ? "全部通過" : "有 " + fail + " 項沒過");
            // The report is written as UTF-8 with a byte-order mark. A write failure is swallowed,
            // leaving the return value as the only result.
            try { File.WriteAllText(outFile, log.ToString(), new UTF8Encoding(true)); } catch { }
            return fail == 0 ? 0 : 1;
        }
    }
}
