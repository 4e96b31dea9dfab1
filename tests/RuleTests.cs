/*
 * The rules the jobs rest on, one group per test: Ops (names, moving and copying, drops, order,
 * zones, pages, tabs, snapping, auto-collect, layout restore), GridLayout, Theme, ConfigStore and
 * LayoutBackup. Every file operation lands in a temporary folder through TempPaths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace DeskZone.Tests
{
    /// <summary>
    /// xUnit builds a fresh instance of this class for every test and calls Dispose after it, so
    /// each test gets its own TempPaths tree and nothing on disk carries over between tests.
    /// </summary>
    public class RuleTests : IDisposable
    {
        private readonly TempPaths tp = new TempPaths();
        public void Dispose() { tp.Dispose(); }

        /// <summary>
        /// Reduces full paths to bare file names joined by commas, so an ordering assertion can
        /// compare one string such as "a.doc,b9.txt" instead of a list of temporary paths.
        /// </summary>
        private static string Names(List<string> paths)
        {
            return string.Join(",", paths.ConvertAll(p => Path.GetFileName(p)).ToArray());
        }

        [Fact]
        public void NamesAndPaths()
        {
            // Expects the characters < > | " and the trailing dots and spaces to be dropped, a
            // reserved device name such as LPT1 to get a leading underscore, and null to fall back
            // to the second argument.
            Assert.Equal("報告", Ops.SafeName("報<告>|\" . ", "x"));
            Assert.Equal("_LPT1.txt", Ops.SafeName("LPT1.txt", "x"));
            Assert.Equal("預設", Ops.SafeName(null, "預設"));
            // SamePath is expected to ignore a trailing separator and letter case, and to return
            // false rather than throw when one side is null.
            Assert.True(Ops.SamePath(Paths.Store + Path.DirectorySeparatorChar, Paths.Store.ToUpperInvariant()));
            Assert.False(Ops.SamePath(null, Paths.Store));
            // With "a.txt" and "a (2).txt" both taken, UniquePath must skip to "(3)"; a free name
            // such as "b.txt" comes back unchanged.
            tp.File(Paths.Store, "a.txt");
            tp.File(Paths.Store, "a (2).txt");
            Assert.Equal("a (3).txt", Path.GetFileName(Ops.UniquePath(Paths.Store, "a.txt")));
            Assert.Equal("b.txt", Path.GetFileName(Ops.UniquePath(Paths.Store, "b.txt")));
            Assert.Equal(1, Ops.IndexOfName(new List<string> { "x", "A.TXT" }, "a.txt"));
        }

        [Fact]
        public void MoveAndCopyWithTheirRefusals()
        {
            // The zone folder "Z" is not created here, so the first MoveTo also has to create its
            // target.
            string zone = Path.Combine(Paths.Store, "Z");
            string f = tp.File(Paths.Desktop, "a.lnk", "1");
            bool copied;
            // A move within one volume is expected to leave copied false, with the source gone and
            // only the returned path existing.
            string m = Ops.MoveTo(f, zone, out copied);
            Assert.True(File.Exists(m) && !File.Exists(f) && !copied);
            tp.File(Paths.Desktop, "a.lnk", "2");
            // A second desktop file with the same name must not overwrite the first, so it lands
            // as "a (2).lnk"; moving an item already inside its zone returns its own path.
            Assert.Equal("a (2).lnk", Path.GetFileName(Ops.MoveTo(f, zone, out copied)));
            Assert.Equal(m, Ops.MoveTo(m, zone, out copied));

            string dir = Path.Combine(Paths.Desktop, "資料夾");
            tp.File(Path.Combine(dir, "sub"), "f.txt");
            string md = Ops.MoveTo(dir, zone, out copied);
            Assert.True(File.Exists(Path.Combine(md, "sub", "f.txt")) && !Directory.Exists(dir));
            // Moving a folder into its own subfolder and moving the Store itself must both throw
            // InvalidOperationException, a missing source throws FileNotFoundException, and the
            // check below shows none of these refusals deleted anything.
            Assert.Throws<InvalidOperationException>(() => Ops.MoveTo(md, Path.Combine(md, "sub"), out copied));
            Assert.Throws<InvalidOperationException>(() => Ops.MoveTo(Paths.Store, Paths.Desktop, out copied));
            Assert.Throws<FileNotFoundException>(() => Ops.MoveTo(Path.Combine(Paths.Desktop, "沒有.txt"), zone, out copied));
            Assert.True(Directory.Exists(md) && Directory.Exists(Paths.Store));

            // The zone now holds "a.lnk" and "a (2).lnk", so the copy becomes "a (3).lnk" with the
            // first file's content "1" while the original stays in place; copying a folder keeps
            // its subfolders and leaves the source.
            string c = Ops.CopyTo(m, zone);
            Assert.Equal("a (3).lnk", Path.GetFileName(c));
            Assert.True(File.Exists(m) && File.ReadAllText(c) == "1");
            string cd = Ops.CopyTo(md, Paths.Desktop);
            Assert.True(File.Exists(Path.Combine(cd, "sub", "f.txt")) && Directory.Exists(md));
        }

        [Fact]
        public void DropsLinksAndProtectedFolders()
        {
            // The "別處" folder sits under the temp root but outside Desktop and Store, so its files
            // stand for items dropped from elsewhere.
            string elsewhere = Path.Combine(tp.Root, "別處");
            string exe = tp.File(elsewhere, "工具.exe"), lnk = tp.File(elsewhere, "現成.lnk");
            // Expected codes: 0 for paths already under Desktop or Store, 1 for an outside
            // executable, 2 for an outside shortcut, and passing true turns the shortcut case into
            // 0.
            Assert.Equal(0, Ops.DropAction(Path.Combine(Paths.Desktop, "a.txt"), false));
            Assert.Equal(0, Ops.DropAction(Path.Combine(Paths.Store, "Z", "a.txt"), false));
            Assert.Equal(1, Ops.DropAction(exe, false));
            Assert.Equal(2, Ops.DropAction(lnk, false));
            Assert.Equal(0, Ops.DropAction(lnk, true));
            Assert.Equal("工具.lnk", Ops.LinkNameFor(exe));
            // A trailing separator must not yield an empty name; the folder's own name is used for
            // the .lnk.
            Assert.Equal("別處.lnk", Ops.LinkNameFor(elsewhere + Path.DirectorySeparatorChar));

            string plain = Path.Combine(Paths.Desktop, "普通");
            Directory.CreateDirectory(plain);
            // A plain desktop folder plus an executable gives false with the flag true, while the
            // same folder alone with the flag false gives true.
            Assert.False(Ops.ShouldLinkInstead(new[] { plain, exe }, true));
            Assert.True(Ops.ShouldLinkInstead(new[] { plain }, false));
            Assert.True(Ops.ShouldLinkInstead(new[] { tp.Root }, true));        // 包住桌面的資料夾
            // Drive roots and the user profile count as protected, and an ordinary desktop folder
            // does not.
            Assert.True(Ops.IsProtectedDir(Path.GetPathRoot(tp.Root)));
            Assert.True(Ops.IsProtectedDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            Assert.False(Ops.IsProtectedDir(plain));
        }

        [Fact]
        public void OrderOfItems()
        {
            var list = new List<string> { "a", "b", "c", "d" };
            // Moving "a" from index 0 to insertion point 4 returns 3 because removing it first
            // shifts the end of the list down by one, leaving "bcda".
            Assert.Equal(3, Ops.MoveInList(list, 0, 4));
            Assert.Equal("bcda", string.Concat(list));

            string dir = Path.Combine(tp.Root, "序");
            var files = new List<string>();
            string[] names = { "b10.txt", "b9.txt", "a.doc", "c.txt" };
            // Ages in days per file: b10 3, b9 1, a.doc 9, c.txt 2; "date" order is newest first,
            // so b9, c, b10, a.doc.
            int[] daysAgo = { 3, 1, 9, 2 };
            for (int i = 0; i < names.Length; i++)
            {
                files.Add(tp.File(dir, names[i]));
                File.SetLastWriteTime(files[i], DateTime.Now.AddDays(-daysAgo[i]));
            }
            // Manual order matches names case-insensitively ("C.TXT" finds c.txt), skips the stale
            // "gone.txt", and appends unlisted files in name order, where b9 sorts before b10 by
            // number rather than by character.
            Assert.Equal("c.txt,a.doc,b9.txt,b10.txt", Names(Ops.OrderEntries(files, "manual", new List<string> { "C.TXT", "gone.txt" })));
            Assert.Equal("a.doc,b9.txt,b10.txt,c.txt", Names(Ops.OrderEntries(files, "name", null)));
            // "type" sorts by extension first, so .doc comes ahead of the .txt files, which then
            // follow name order.
            Assert.Equal("a.doc,b9.txt,b10.txt,c.txt", Names(Ops.OrderEntries(files, "type", null)));
            Assert.Equal("b9.txt,c.txt,b10.txt,a.doc", Names(Ops.OrderEntries(files, "date", null)));
        }

        [Fact]
        public void NewAdoptedAndNormalizedZones()
        {
            var cfg = new AppCfg();
            cfg.zones.Add(new ZoneCfg { id = "a", name = "區域 1", folder = "x" });
            // "區域 1" is taken by a configured zone and "區域 2" by a folder on disk, so NewZone must
            // skip both and pick "區域 3" for name and folder; it returns the zone without adding it
            // to cfg.
            Directory.CreateDirectory(Path.Combine(Paths.Store, "區域 2"));
            cfg.page = 0;
            ZoneCfg n = Ops.NewZone(cfg, new Rectangle(1, 2, 3, 4));
            Assert.Equal("區域 3", n.name);
            Assert.Equal("區域 3", n.folder);
            Assert.True(n.id != "" && n.w == 3 && !cfg.zones.Contains(n));

            tp.File(Path.Combine(Paths.Store, "舊的"), "a.txt");
            // The folder "舊的" holds a file and no zone refers to it, so AdoptOrphans is expected
            // to turn it into one new zone placed inside the given 100,50 area.
            Assert.Equal(1, Ops.AdoptOrphans(cfg, new Rectangle(100, 50, 800, 600), 1f));
            ZoneCfg adopted = cfg.zones[1];
            Assert.True(adopted.folder == "舊的" && adopted.x >= 100 && adopted.y >= 50 && adopted.w > 0);

            // Normalize must raise pageCount to 3 so page 2 exists, clamp page 7 down to 2, fill a
            // name per page, clear a group that has a single member, and keep only the first of
            // two active tabs in a group.
            var g = new AppCfg { pageCount = 0, page = 7 };
            g.zones.Add(new ZoneCfg { group = "g1", page = 2 });
            g.zones.Add(new ZoneCfg { group = "g2", tabActive = true });
            g.zones.Add(new ZoneCfg { group = "g2", tabActive = true });
            Ops.Normalize(g);
            Assert.True(g.pageCount == 3 && g.pageNames.Count == 3 && g.page == 2);
            Assert.True(g.zones[0].group == "" && g.zones[1].tabActive && !g.zones[2].tabActive);
        }

        [Fact]
        public void DesktopPages()
        {
            var cfg = new AppCfg();
            ZoneCfg a = new ZoneCfg(), b = new ZoneCfg(), every = new ZoneCfg { page = -1 };
            cfg.zones.AddRange(new[] { a, b, every });
            // AddPage returns the new zero-based index 1, and the default label counts from 1, so
            // it reads "第 2 頁" until a custom name replaces it.
            int p1 = Ops.AddPage(cfg);
            Assert.True(p1 == 1 && cfg.pageCount == 2 && Ops.PageLabel(cfg, p1) == "第 2 頁");
            cfg.pageNames[p1] = "工作";
            b.page = p1;
            cfg.page = p1;
            Assert.True(!Ops.Visible(cfg, a) && Ops.Visible(cfg, b) && Ops.Visible(cfg, every) && Ops.PageLabel(cfg, 1) == "工作");
            // Removing page 0 shifts zones and names on later pages down by one, leaves the
            // every-page value -1 alone, and clamps the current page; the last remaining page
            // cannot be removed.
            Assert.True(Ops.RemovePage(cfg, 0));
            Assert.True(a.page == 0 && b.page == 0 && every.page == -1 && cfg.page == 0 && cfg.pageNames[0] == "工作");
            Assert.False(Ops.RemovePage(cfg, 0));
        }

        [Fact]
        public void TabGroups()
        {
            var cfg = new AppCfg();
            ZoneCfg a = Ops.NewZone(cfg, new Rectangle(10, 20, 300, 200));
            a.color = "red"; a.alpha = 80;
            cfg.zones.Add(a);
            ZoneCfg other = Ops.NewZone(cfg, new Rectangle(600, 20, 100, 100));
            cfg.zones.Add(other);
            // AddTab is expected to share the group, copy colour and alpha, give the tab its own
            // folder, become the active tab and sit directly after its source in cfg.zones, at
            // index 1 ahead of "other".
            ZoneCfg b = Ops.AddTab(cfg, a);
            Assert.True(b.group == a.group && b.tabActive && !a.tabActive && b.color == "red" && b.alpha == 80 && b.folder != a.folder);
            Assert.Equal(1, cfg.zones.IndexOf(b));
            // MoveTab fails once the tab is already first and for a zone in no group.
            Assert.True(Ops.MoveTab(cfg, b, -1) && Ops.TabsOf(cfg, a)[0] == b && !Ops.MoveTab(cfg, b, -1) && !Ops.MoveTab(cfg, other, 1));

            b.y = 99; b.collapsed = true;
            // SyncTabs copies y and the collapsed state from the active tab b to the rest of the
            // group, and the ungrouped zone keeps y 20.
            Ops.SyncTabs(cfg);
            Ops.ActivateTab(cfg, a);
            Assert.True(a.y == 99 && a.collapsed && a.tabActive && !b.tabActive && other.y == 20);

            // A merged zone becomes the active tab and takes the group's position, hence y 99.
            Ops.MergeInto(cfg, other, a);
            Assert.True(other.group == a.group && other.tabActive && other.y == 99 && Ops.TabsOf(cfg, a).Count == 3);
            // Detaching offsets x by 30 from the group's x of 10, giving 40, and leaves exactly
            // one of the two remaining tabs active.
            Ops.DetachTab(cfg, other, 30);
            Assert.True(other.group == "" && other.x == 40 && (a.tabActive ^ b.tabActive));
            // Detaching the second-last tab dissolves the group, so a loses its group and active
            // flag, and both zones are visible on their own.
            Ops.DetachTab(cfg, b, 30);
            Assert.True(a.group == "" && !a.tabActive && Ops.Visible(cfg, a) && Ops.Visible(cfg, b));
        }

        [Fact]
        public void Snapping()
        {
            // Worked case for the assertion below: the moving box's right edge 93 snaps to the
            // other box's left edge 100 less the 4 gap, x -4, which beats the room edge 0 seven
            // pixels away, and its bottom 245 aligns with 250, y 170.
            var others = new List<Rectangle> { new Rectangle(100, 100, 200, 150) };
            var rooms = new List<Rectangle> { new Rectangle(0, 0, 1000, 800) };
            // 右邊貼到別人的左邊（留縫）、下緣對齊
            Assert.Equal(new Point(-4, 170), Ops.SnapMove(new Rectangle(-7, 165, 100, 80), others, rooms, 10, 4));
            // Nothing lies within 10 pixels of this box, and no room list is passed, so the
            // position is returned unchanged.
            Assert.Equal(new Point(20, 400), Ops.SnapMove(new Rectangle(20, 400, 100, 80), others, null, 10, 4));
            // Growing the bottom edge 94 by 8 would pass the other box's top at 100; the result 2
            // stops it at 96, leaving the 4 gap.
            Assert.Equal(2, Ops.SnapDelta(new Rectangle(120, 40, 50, 54), 8, others, rooms, 10, 4));
            var stack = new List<Rectangle> { new Rectangle(0, 0, 100, 50), new Rectangle(50, 55, 100, 50), new Rectangle(0, 200, 100, 50) };
            // Rectangle 1 starts 5 pixels below rectangle 0's bottom at 50 and overlaps it
            // horizontally, while rectangle 2 starts 150 pixels below, so only index 1 is
            // returned.
            Assert.Equal(new List<int> { 1 }, Ops.AttachedBelow(stack, 0, 4, 2));
        }

        [Fact]
        public void AutoCollectCategoriesAndRouting()
        {
            // Keys and labels are parallel arrays, so their lengths must match.
            Assert.Equal(Ops.CatKeys.Length, Ops.CatLabels.Length);
            Assert.Equal("link", Ops.InboxCategory("a.URL", false, false));
            Assert.Equal("archive", Ops.InboxCategory("a.zip", false, false));
            Assert.Equal("folder", Ops.InboxCategory("a.zip", true, false));
            // A ".part" suffix gives "wait" whatever comes before it, the desktop.ini file name is
            // ignored in any case, and a folder always falls into "folder".
            Assert.Equal("wait", Ops.InboxCategory("a.zip.part", false, false));
            Assert.Null(Ops.InboxCategory("DESKTOP.INI", false, false));
            Assert.Null(Ops.InboxCategory("a.zip", true, true));
            var a = new ZoneCfg(); var b = new ZoneCfg();
            var zones = new List<ZoneCfg> { a, b };
            // A category belongs to one zone at a time: giving "doc" to b takes it from a, so
            // InboxRoute returns b's index 1, and "image" still routes to index 0.
            Ops.SetCollect(zones, a, "doc", true);
            Ops.SetCollect(zones, a, "image", true);
            Ops.SetCollect(zones, b, "doc", true);
            Assert.True(Ops.InboxRoute(zones, "doc") == 1 && Ops.InboxRoute(zones, "image") == 0 && !a.collect.Contains("doc"));
            Ops.SetCollect(zones, a, "doc", false);                  // 關掉別人的類別不影響別人
            Assert.Equal(1, Ops.InboxRoute(zones, "doc"));
        }

        [Fact]
        public void LayoutRestore()
        {
            var cfg = new AppCfg();
            ZoneCfg keep = Ops.NewZone(cfg, new Rectangle(10, 10, 200, 100));
            cfg.zones.Add(keep);
            ZoneCfg gone = Ops.NewZone(cfg, new Rectangle(300, 10, 200, 100));
            gone.name = "常用"; gone.folder = "常用"; gone.color = "blue";
            gone.order.AddRange(new[] { "b.lnk", "a.lnk", "不見了.lnk" });
            cfg.zones.Add(gone);
            // The backup is saved to a file and read back before the edits below, so old is a
            // snapshot that later changes to cfg do not touch.
            AppCfg old = LayoutBackup.Load(LayoutBackup.Save(cfg, "手動"));

            keep.x = 500; keep.locked = true; keep.name = "新名字";
            cfg.zones.Remove(gone);
            tp.File(Paths.Desktop, "a.lnk", "A");
            tp.File(Paths.Desktop, "b.lnk", "B");
            // The restored zone cannot reuse the "常用" folder, now owned by zone "x", so it must
            // get another folder.
            tp.File(Path.Combine(Paths.Store, "常用"), "佔用.txt");    // 舊資料夾名已被別的區域佔用
            cfg.zones.Add(new ZoneCfg { id = "x", folder = "常用" });

            Assert.Equal(1, Ops.CountMissingZones(cfg, old));
            int pulled, lost;
            // Restoring pulls the two desktop shortcuts named in the saved order, counts the
            // missing third as lost, and keeps the saved order minus the missing name.
            Assert.Equal(1, Ops.RestoreMissingZones(cfg, old, out pulled, out lost));
            ZoneCfg back = cfg.zones.Find(z => z.id == gone.id);
            Assert.True(pulled == 2 && lost == 1 && back.folder != "常用" && back.color == "blue");
            Assert.Equal(new List<string> { "b.lnk", "a.lnk" }, back.order);
            Assert.Equal("B", File.ReadAllText(Path.Combine(Paths.ZoneDir(back), "b.lnk")));
            // ApplyLayout returns 2, one per zone it matches, restoring position and lock but
            // keeping the current name; a null backup changes nothing and returns 0.
            Assert.Equal(2, Ops.ApplyLayout(cfg, old));
            Assert.True(keep.x == 10 && !keep.locked && keep.name == "新名字");
            Assert.Equal(0, Ops.ApplyLayout(cfg, null));
        }

        [Fact]
        public void GridLayoutCellsAndHits()
        {
            // 200 wide fits three 60-pixel cells with 20 left over, centred as offX 10; five items
            // need two rows of 50, so ContentH is 100.
            GridLayout g = GridLayout.Compute(200, 5, 60, 50);
            Assert.True(g.cols == 3 && g.offX == 10 && g.Rows == 2 && g.ContentH == 100);
            // Item 4 falls in row 1, column 1, so x = 10 + 60 = 70 and y = 50.
            Assert.Equal(new Rectangle(70, 50, 60, 50), g.Cell(4, 0, 0));
            // Point 15,60 is in column 0, row 1, giving item 3; x 195 lies past the grid's right
            // edge at 190.
            Assert.Equal(3, g.IndexAt(15, 60));
            Assert.Equal(-1, g.IndexAt(195, 10));
            Assert.Equal(-1, g.IndexAt(135, 60));   // 第 6 格沒有項目
            // x 60 is past the middle of column 0 (10 to 70), so the insertion point is 1; far
            // right of row 1 would be 6, clamped to the item count 5.
            Assert.Equal(1, g.InsertAt(60, 10));
            Assert.Equal(5, g.InsertAt(190, 60));
        }

        [Fact]
        public void ThemesAndColours()
        {
            Assert.Equal("blue", Theme.For(new ZoneCfg { color = "blue" }).key);
            // An unknown colour key falls back to "ink".
            Assert.Equal("ink", Theme.For(new ZoneCfg { color = "沒這個" }).key);
            // A white custom body is expected to switch off the shadow and pick dark text,
            // luminance under 0.3.
            Theme light = Theme.For(new ZoneCfg { color = "blue", body = "#ffffff" });
            Assert.True(light.body == Color.FromArgb(255, 255, 255) && !light.shadow && Theme.Luminance(light.text) < 0.3);
            Theme accentOnly = Theme.For(new ZoneCfg { accent = "#00ff00" });
            // Setting only an accent keeps the body of the first built-in theme.
            Assert.True(accentOnly.accent.G == 255 && accentOnly.body == Theme.All[0].body);
            Color c;
            // Five hex digits and a non-hex digit are both rejected; ToHex writes two lowercase
            // digits per channel.
            Assert.False(Theme.FromHex("#12345", out c));
            Assert.False(Theme.FromHex("#12345g", out c));
            Assert.Equal("#0a0b0c", Theme.ToHex(Color.FromArgb(10, 11, 12)));
            double h, s, v;
            // Pure blue maps to hue 240 with full saturation and value, and hue 60 at full
            // saturation and value is yellow.
            Hsv.FromColor(Color.FromArgb(255, 0, 0, 255), out h, out s, out v);
            Assert.True(Math.Abs(h - 240) < 0.01 && s == 1 && v == 1);
            Assert.Equal(Color.FromArgb(255, 255, 255, 0).ToArgb(), Hsv.ToColor(60, 1, 1).ToArgb());
        }

        [Fact]
        public void SettingsFile()
        {
            var cfg = new AppCfg { inboxZone = "z1", inboxMode = "all" };
            cfg.zones.Add(new ZoneCfg { id = "z1", name = "收件", group = "g" });
            ConfigStore.Save(cfg);
            // Saving twice in a row must still load cleanly.
            ConfigStore.Save(cfg);
            AppCfg back = ConfigStore.Load();
            // 舊的 inboxZone 設定變成那個區域收全部類別；只剩一個籤的組解散
            Assert.True(back.inboxZone == "" && back.zones[0].collect.Count == Ops.CatKeys.Length && back.zones[0].group == "");
            // A null order in the file must come back as a non-null list.
            File.WriteAllText(Paths.ConfigFile, "{ \"zones\": [ {\"order\": null} ] }");
            Assert.NotNull(ConfigStore.Load().zones[0].order);
            // Unparseable JSON yields an empty config, and the broken text is kept beside the file
            // with a ".bad" suffix.
            File.WriteAllText(Paths.ConfigFile, "not json");
            Assert.Empty(ConfigStore.Load().zones);
            Assert.Equal("not json", File.ReadAllText(Paths.ConfigFile + ".bad"));
        }

        [Fact]
        public void LayoutBackups()
        {
            var cfg = new AppCfg();
            string f = LayoutBackup.Save(cfg, "手動");
            Assert.True(!LayoutBackup.IsNamed(f) && LayoutBackup.Kind(f) == "手動" && LayoutBackup.Label(f).EndsWith("（手動）"));
            // The underscore in "年_底" comes back as a space in the kind; a blank name gives null,
            // and renaming to the current name returns the same path.
            string named = LayoutBackup.Rename(f, "年_底");
            Assert.True(named != null && LayoutBackup.Kind(named) == "年 底" && LayoutBackup.IsNamed(named));
            Assert.Null(LayoutBackup.Rename(named, "  "));
            Assert.Equal(named, LayoutBackup.Rename(named, "年 底"));
            // Twelve automatic backups are written with timestamps on days 1 to 9; one more save
            // gives thirteen, and List is expected to keep ten of them plus the named one,
            // dropping the oldest, 20200101-000010.
            for (int i = 0; i < 12; i++)
                File.WriteAllText(Path.Combine(Paths.ConfigDir, "brinolia-桌面整理_版面備份_2020010" + (i % 9 + 1) + "-0000" + (10 + i) + "_自動.json"), "{}");
            LayoutBackup.Save(cfg, "自動");
            List<string> all = LayoutBackup.List();
            Assert.Equal(11, all.Count);
            Assert.Contains(named, all);                             // 取過名字的不算在 10 份裡
            Assert.DoesNotContain(all, p => p.Contains("20200101-000010"));
            // Loading a file that does not exist returns null rather than throwing.
            Assert.Null(LayoutBackup.Load(Path.Combine(Paths.ConfigDir, "沒有.json")));
        }
    }
}
