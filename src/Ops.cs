/*
 * The organizer's rules, kept free of windows so the self-test can run them: safe file names,
 * moving and copying items between the desktop and zone folders, what a drop does, item order,
 * new and adopted zones, desktop pages, tab groups, snapping rectangles to each other and to the
 * work areas, the auto-collect categories and the layout restore. Every method works on the
 * AppCfg and ZoneCfg objects it is given and on the folders named by Paths; none of them saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace DeskZone
{
    public static class Ops
    {
        // ---- 檔名 ----

        private static readonly string[] Reserved = { "con", "prn", "aux", "nul",
            "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
            "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9" };

        // 變成能當檔名的字：拿掉不合法字元、結尾的點與空白；空了用 fallback；保留名稱前面加底線
        public static string SafeName(string name, string fallback)
        {
            // Characters below 32 and the nine characters not allowed in file names are dropped,
            // not replaced. For example, "a:b?" becomes "ab".
            var sb = new System.Text.StringBuilder();
            foreach (char c in name ?? "")
                if (c >= 32 && "\\/:*?\"<>|".IndexOf(c) < 0) sb.Append(c);
            // Trim runs before the trailing dots and spaces are removed, so "notes. ." ends as
            // "notes". A name made only of illegal characters, dots or spaces becomes empty and
            // gets the fallback.
            string s = sb.ToString().Trim().TrimEnd('.', ' ');
            if (s.Length == 0) return fallback;
            int dot = s.IndexOf('.');
            // Only the part before the first dot is checked, and it must match exactly. "con.txt"
            // becomes "_con.txt", while "console" is left alone.
            if (Array.IndexOf(Reserved, (dot < 0 ? s : s.Substring(0, dot)).ToLowerInvariant()) >= 0) s = "_" + s;
            return s;
        }

        /// <summary>
        /// Normalises a path for comparison. If GetFullPath rejects it, the raw text is used.
        /// Trailing separators are stripped so "C:\a\" and "C:\a" compare equal.
        /// </summary>
        private static string Full(string p)
        {
            try { p = Path.GetFullPath(p); } catch { }
            return p.TrimEnd('\\', '/');
        }

        // 同一個位置：完整路徑、不分大小寫、結尾的分隔符號不算
        public static bool SamePath(string a, string b)
        {
            if (a == null || b == null) return false;
            return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
        }

        // child 在 root 底下（不含 root 本身）
        private static bool IsUnder(string child, string root)
        {
            if (string.IsNullOrEmpty(child) || string.IsNullOrEmpty(root)) return false;
            string c = Full(child), r = Full(root);
            // The length test needs at least one character after the separator, so a path equal to
            // root is rejected. The separator check stops "C:\ab" from counting as under "C:\a".
            return c.Length > r.Length + 1 && c.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                && (c[r.Length] == '\\' || c[r.Length] == '/');
        }

        public static bool Exists(string p) { return File.Exists(p) || Directory.Exists(p); }

        /// <summary>
        /// A case-insensitive linear search that returns the first match or -1. The manual-order
        /// sort uses it to match file names regardless of case.
        /// </summary>
        public static int IndexOfName(List<string> list, string name)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // 同名時加 (2)、(3)…：a.lnk → a (2).lnk
        public static string UniquePath(string dir, string name)
        {
            string p = Path.Combine(dir, name);
            string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            // Counting starts at 2 and stops at the first name no file or folder uses. With
            // "a.lnk" and "a (2).lnk" present, the result is "a (3).lnk".
            for (int n = 2; Exists(p); n++) p = Path.Combine(dir, stem + " (" + n + ")" + ext);
            return p;
        }

        /// <summary>
        /// Trailing separators go first, so a folder path ending in a slash still yields its last
        /// name instead of an empty string.
        /// </summary>
        private static string NameOf(string src) { return Path.GetFileName(src.TrimEnd('\\', '/')); }

        // 搬進 dir，回傳新路徑；已經在 dir 裡就不動。沒有權限搬走（公用桌面）時改複製一份，needsCopy = true
        public static string MoveTo(string src, string dir, out bool needsCopy)
        {
            needsCopy = false;
            // The checks run in this order: missing source, the store folder itself, then a folder
            // moved into itself or one of its descendants. Each one throws with a message the
            // caller can show.
            if (!Exists(src)) throw new FileNotFoundException("找不到「" + NameOf(src) + "」", src);
            if (SamePath(src, Paths.Store)) throw new InvalidOperationException("區域總資料夾不能當圖示搬走");
            if (SamePath(src, dir) || IsUnder(dir, src)) throw new InvalidOperationException("資料夾不能搬進自己裡面");
            // An item already directly inside dir is returned unchanged, so dropping it back into
            // its own zone makes no "(2)" duplicate.
            if (SamePath(Path.GetDirectoryName(Full(src)), dir)) return src;
            Directory.CreateDirectory(dir);
            // dest is chosen before any move, so a name clash gives a numbered name rather than a
            // failed Move.
            string dest = UniquePath(dir, NameOf(src));
            try
            {
                if (Directory.Exists(src))
                {
                    // 不同磁碟之間 Directory.Move 不能用：複製整個資料夾再刪掉原本的
                    try { Directory.Move(src, dest); }
                    catch (IOException) { CopyTree(src, dest); Directory.Delete(src, true); }
                }
                else File.Move(src, dest);
            }
            catch (UnauthorizedAccessException)
            {
                // When the move is refused, the same dest receives a copy and the source stays in
                // place. needsCopy tells the caller the original still exists.
                if (Directory.Exists(src)) CopyTree(src, dest); else File.Copy(src, dest);
                needsCopy = true;
            }
            return dest;
        }

        // 複製一份進 dir（同名自動加 (2)），原檔不動
        public static string CopyTo(string src, string dir)
        {
            Directory.CreateDirectory(dir);
            string dest = UniquePath(dir, NameOf(src));
            if (Directory.Exists(src)) CopyTree(src, dest); else File.Copy(src, dest);
            return dest;
        }

        /// <summary>
        /// Recursive copy: files at each level come first, then each subfolder goes into a
        /// same-named folder under dest. File.Copy here does not overwrite, so dest must be a fresh
        /// path, as UniquePath provides.
        /// </summary>
        private static void CopyTree(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dest, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(src)) CopyTree(d, Path.Combine(dest, Path.GetFileName(d)));
        }

        // ---- 拖放 ----

        // 0 = 搬、1 = 建捷徑、2 = 複製。桌面與區域來的用搬的、別處的現成捷徑複製、其他建捷徑；按 Shift 一律搬
        public static int DropAction(string path, bool shift)
        {
            // Shift overrides every other rule, even for items from elsewhere on disk.
            if (shift) return 0;
            // IsUnder excludes the folder itself, so only items inside the desktop, the store or
            // the common desktop are moved. For example, "C:\Users\x\Desktop\a.txt" is moved,
            // while a file on another drive gets a shortcut.
            if (IsUnder(path, Paths.Desktop) || IsUnder(path, Paths.Store)
                || IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)))
                return 0;
            // Outside those folders, an existing .lnk is copied instead of linked to, so no
            // shortcut to a shortcut is made. Any other item returns 1.
            return string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        }

        /// <summary>
        /// Only files with these extensions lose the extension in the link name.
        /// </summary>
        private static readonly string[] ProgramExts = { ".exe", ".com", ".bat", ".cmd", ".msc" };

        // 捷徑的檔名：程式去掉副檔名、文件保留副檔名、磁碟根目錄叫「磁碟 D」，不加「捷徑」兩個字
        public static string LinkNameFor(string path)
        {
            string t = path.TrimEnd('\\', '/');
            // A bare drive root such as "d:\" trims to "d:" and becomes "磁碟 D.lnk".
            if (t.Length == 2 && t[1] == ':') return "磁碟 " + char.ToUpperInvariant(t[0]) + ".lnk";
            string name = SafeName(Path.GetFileName(t), "磁碟");
            // A folder keeps a dotted name intact. "C:\tools\app.exe" gives "app.lnk", while
            // "report.pdf" gives "report.pdf.lnk".
            if (!Directory.Exists(t) && Array.IndexOf(ProgramExts, Path.GetExtension(name).ToLowerInvariant()) >= 0)
                name = Path.GetFileNameWithoutExtension(name);
            return name + ".lnk";
        }

        // 個人資料夾、Windows、文件、磁碟根目錄，以及包住它們的資料夾
        public static bool IsProtectedDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // The separator is added back after Full trims it, so a drive root is compared as
            // "C:\" and GetPathRoot returns that same root.
            string full = Full(dir) + Path.DirectorySeparatorChar;
            if (SamePath(full, Path.GetPathRoot(full))) return true;
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.Personal })
            {
                string p = Environment.GetFolderPath(sf);
                // IsUnder(p, full) also protects ancestors: "C:\Users" counts as protected because
                // the user profile lies inside it.
                if (p.Length > 0 && (SamePath(full, p) || IsUnder(p, full))) return true;
            }
            return false;
        }

        // 包住桌面或區域總資料夾的資料夾、保護路徑、不准搬的資料夾：改成建捷徑
        public static bool ShouldLinkInstead(string[] paths, bool allowMove)
        {
            foreach (string p in paths)
            {
                // Only folders can force a shortcut; files never do. One matching folder makes the
                // whole drop a link.
                if (!Directory.Exists(p)) continue;
                // A folder that contains the desktop or the store would otherwise be moved
                // together with the program's own folders.
                if (!allowMove || IsProtectedDir(p) || SamePath(p, Paths.Desktop) || IsUnder(Paths.Desktop, p)
                    || IsUnder(Paths.Store, p))
                    return true;
            }
            return false;
        }

        // ---- 順序 ----

        // to 是拿出來之前的位置；回傳放下後的索引
        public static int MoveInList(List<string> list, int from, int to)
        {
            // Example: [A,B,C,D], from 0, to 3 (before D). After removal the list is [B,C,D]. to
            // drops to 2 because the slots shifted left, giving [B,C,A,D] and returning 2.
            string item = list[from];
            list.RemoveAt(from);
            if (to > from) to--;
            // Out-of-range targets clamp to the ends, so any to past the end appends.
            to = Math.Max(0, Math.Min(list.Count, to));
            list.Insert(to, item);
            return to;
        }

        // 名稱比較：數字照大小排（檔2 在 檔10 前面）
        private static int NaturalCompare(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Digit runs compare as numbers without parsing. Leading zeros are stripped, the
                // shorter run is the smaller number, and equal lengths compare digit by digit. So
                // "檔2" sorts before "檔10", "07" equals "7", and long runs cannot overflow.
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                    int c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    // Non-digit characters compare one at a time, ignoring case.
                    int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one name runs out, the one with fewer characters left sorts first, so "a" comes
            // before "a1".
            return (a.Length - i).CompareTo(b.Length - j);
        }

        private static int ByName(string a, string b) { return NaturalCompare(Path.GetFileName(a), Path.GetFileName(b)); }

        private static DateTime Written(string p)
        {
            // An unreadable time becomes MinValue, which puts that item last in newest-first
            // order.
            try { return Directory.Exists(p) ? Directory.GetLastWriteTime(p) : File.GetLastWriteTime(p); }
            catch { return DateTime.MinValue; }
        }

        // sort：manual（手動順序在前，其餘依名稱）、name、type、date（新的在前）
        public static List<string> OrderEntries(IEnumerable<string> entries, string sort, List<string> order)
        {
            var list = new List<string>(entries);
            // Every sort breaks ties with ByName. Any sort value other than name, type and date,
            // including null, uses the manual order.
            if (sort == "name") list.Sort(ByName);
            else if (sort == "type")
                list.Sort(delegate(string a, string b)
                {
                    int c = string.Compare(Path.GetExtension(a), Path.GetExtension(b), StringComparison.OrdinalIgnoreCase);
                    return c != 0 ? c : ByName(a, b);
                });
            else if (sort == "date")
                list.Sort(delegate(string a, string b)
                {
                    int c = Written(b).CompareTo(Written(a));
                    return c != 0 ? c : ByName(a, b);
                });
            else
            {
                List<string> saved = order ?? new List<string>();
                list.Sort(delegate(string a, string b)
                {
                    // Saved entries are file names matched case-insensitively. Listed items keep
                    // their saved positions and come before unlisted ones, which sort by name.
                    // With saved [c, a] and entries a, b, c, the result is c, a, b.
                    int ia = IndexOfName(saved, Path.GetFileName(a)), ib = IndexOfName(saved, Path.GetFileName(b));
                    if (ia >= 0 && ib >= 0) return ia.CompareTo(ib);
                    if (ia >= 0 || ib >= 0) return ia >= 0 ? -1 : 1;
                    return ByName(a, b);
                });
            }
            return list;
        }

        // ---- 區域 ----

        // 新區域：名稱「區域 N」在設定與區域總資料夾裡都沒人用，建在目前這一頁；不加進 cfg
        public static ZoneCfg NewZone(AppCfg cfg, Rectangle r)
        {
            string name;
            // n counts up until neither a store folder nor any zone's name or folder uses "區域 n".
            // With zones "區域 1" and "區域 2", the result is "區域 3".
            for (int n = 1; ; n++)
            {
                name = "區域 " + n;
                bool used = Exists(Path.Combine(Paths.Store, SafeName(name, "區域")));
                foreach (ZoneCfg z in cfg.zones)
                    if (string.Equals(z.name, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(z.folder, SafeName(name, "區域"), StringComparison.OrdinalIgnoreCase)) used = true;
                if (!used) break;
            }
            // The caller must add the zone to cfg.zones. The folder is only named here, not
            // created.
            return new ZoneCfg
            {
                id = Guid.NewGuid().ToString("N"), name = name, folder = SafeName(name, "區域"),
                x = r.X, y = r.Y, w = r.Width, h = r.Height, page = cfg.page
            };
        }

        // 區域總資料夾裡有內容、卻沒有區域在用的資料夾：變回區域，放在工作區左上角
        public static int AdoptOrphans(AppCfg cfg, Rectangle workArea, float scale)
        {
            int n = 0;
            string[] dirs;
            // A missing or unreadable store folder means there is nothing to adopt.
            try { dirs = Directory.GetDirectories(Paths.Store); } catch { return 0; }
            foreach (string d in dirs)
            {
                string folder = Path.GetFileName(d);
                bool owned = false;
                foreach (ZoneCfg z in cfg.zones) if (string.Equals(z.folder, folder, StringComparison.OrdinalIgnoreCase)) owned = true;
                // Folders already used by a zone (compared case-insensitively) and empty folders
                // are skipped.
                if (owned || Directory.GetFileSystemEntries(d).Length == 0) continue;
                // Each adopted zone sits 30 scaled pixels further down and right than the previous
                // one. At scale 1.5, the third orphan (n = 2) is placed 120 pixels from the
                // work-area corner.
                int off = (int)((20 + 30 * n) * scale);
                cfg.zones.Add(new ZoneCfg
                {
                    id = Guid.NewGuid().ToString("N"), name = folder, folder = folder, page = cfg.page,
                    x = workArea.X + off, y = workArea.Y + off, w = (int)(420 * scale), h = (int)(300 * scale)
                });
                n++;
            }
            return n;
        }

        // 頁數與頁名、目前頁碼、分頁籤組：只剩一個就解散，每組剛好一個顯示中
        public static void Normalize(AppCfg cfg)
        {
            if (cfg.pageNames == null) cfg.pageNames = new List<string>();
            // The page count is at least 1 and large enough for the highest zone page. Zones on
            // page -1 add nothing to it.
            int pages = Math.Max(1, cfg.pageCount);
            foreach (ZoneCfg z in cfg.zones) pages = Math.Max(pages, z.page + 1);
            cfg.pageCount = pages;
            while (cfg.pageNames.Count < pages) cfg.pageNames.Add("");
            // With the padding above, pageNames ends with exactly pageCount entries, which
            // PageLabel and AddPage rely on.
            if (cfg.pageNames.Count > pages) cfg.pageNames.RemoveRange(pages, cfg.pageNames.Count - pages);
            // The current page is clamped into range; with 3 pages, page 4 becomes 2.
            cfg.page = Math.Max(0, Math.Min(pages - 1, cfg.page));
            foreach (ZoneCfg z in cfg.zones)
            {
                if (z.group == null) z.group = "";
                List<ZoneCfg> tabs = TabsOf(cfg, z);
                // A group with only one member is dissolved.
                if (tabs.Count < 2) { z.group = ""; z.tabActive = false; continue; }
                // The first active tab in cfg.zones order stays active, or the first tab if none
                // is. All others are cleared, so each group ends with exactly one shown.
                ZoneCfg active = tabs.Find(t => t.tabActive) ?? tabs[0];
                foreach (ZoneCfg t in tabs) t.tabActive = t == active;
            }
        }

        // ---- 桌面分頁 ----

        // 在目前這一頁（或每一頁都顯示），而且是獨立區域或組裡顯示中的那一個
        public static bool Visible(AppCfg cfg, ZoneCfg z)
        {
            // Page -1 means the zone is shown on every page.
            return (z.page == -1 || z.page == cfg.page) && (z.group == "" || z.tabActive);
        }

        public static string PageLabel(AppCfg cfg, int p)
        {
            // Out-of-range p and empty names fall back to a 1-based label, so page 0 reads "第 1
            // 頁".
            string n = p >= 0 && p < cfg.pageNames.Count ? cfg.pageNames[p] : "";
            return string.IsNullOrEmpty(n) ? "第 " + (p + 1) + " 頁" : n;
        }

        public static int AddPage(AppCfg cfg)
        {
            // Normalize runs first so pageNames matches pageCount before the new name is appended.
            // The current page does not change.
            Normalize(cfg);
            cfg.pageCount++;
            cfg.pageNames.Add("");
            return cfg.pageCount - 1;
        }

        // 這一頁的區域搬到前一頁（第一頁就搬到下一頁），後面的頁碼遞補，跳到區域搬去的那一頁；最後一頁刪不掉
        public static bool RemovePage(AppCfg cfg, int p)
        {
            // Removing the only page, or an index out of range, is refused.
            if (cfg.pageCount <= 1 || p < 0 || p >= cfg.pageCount) return false;
            // Example with 3 pages, removing page 1: zones on 1 go to 0 and zones on 2 become 1.
            // Removing page 0 keeps its zones on 0 and moves page 1 down to join them. Zones on
            // page -1 are never touched.
            int dest = p == 0 ? 0 : p - 1;
            foreach (ZoneCfg z in cfg.zones)
            {
                if (z.page == p) z.page = dest;
                else if (z.page > p) z.page--;
            }
            if (p < cfg.pageNames.Count) cfg.pageNames.RemoveAt(p);
            cfg.pageCount--;
            cfg.page = dest;
            Normalize(cfg);
            return true;
        }

        // ---- 分頁籤 ----

        public static List<ZoneCfg> TabsOf(AppCfg cfg, ZoneCfg z)
        {
            // An ungrouped zone is its own single tab. Grouped tabs come back in cfg.zones order,
            // which is the tab order that MoveTab and AddTab change.
            if (string.IsNullOrEmpty(z.group)) return new List<ZoneCfg> { z };
            return cfg.zones.FindAll(t => t.group == z.group);
        }

        private static void CopyBox(ZoneCfg from, ZoneCfg to)
        {
            to.x = from.x; to.y = from.y; to.w = from.w; to.h = from.h; to.collapsed = from.collapsed;
        }

        private static void CopyLook(ZoneCfg from, ZoneCfg to)
        {
            to.color = from.color; to.body = from.body; to.accent = from.accent; to.alpha = from.alpha;
            to.iconSize = from.iconSize; to.fontSize = from.fontSize; to.titleSize = from.titleSize;
        }

        // 在 src 的位置疊一個新籤：外觀相同、自己的資料夾，排在 src 後面並顯示它
        public static ZoneCfg AddTab(AppCfg cfg, ZoneCfg src)
        {
            // NewZone supplies a fresh id, name and folder. Its empty rectangle is then
            // overwritten by src's box.
            ZoneCfg n = NewZone(cfg, Rectangle.Empty);
            CopyBox(src, n);
            CopyLook(src, n);
            n.locked = src.locked;
            n.page = src.page;
            // A standalone src gets a new group id here, which makes it the first tab.
            if (src.group == "") src.group = Guid.NewGuid().ToString("N");
            n.group = src.group;
            int at = cfg.zones.IndexOf(src);
            // Inserting right after src places the new tab next to it in tab order.
            cfg.zones.Insert(at < 0 ? cfg.zones.Count : at + 1, n);
            ActivateTab(cfg, n);
            return n;
        }

        // 籤往左（-1）或往右（1）挪一格；到頭或獨立區域回 false
        public static bool MoveTab(AppCfg cfg, ZoneCfg z, int dir)
        {
            List<ZoneCfg> tabs = TabsOf(cfg, z);
            int i = tabs.IndexOf(z), j = i + dir;
            if (z.group == "" || tabs.Count < 2 || j < 0 || j >= tabs.Count) return false;
            // Swapping the two entries in cfg.zones swaps their tab order. Zones lying between
            // them in the list keep their places.
            int a = cfg.zones.IndexOf(z), b = cfg.zones.IndexOf(tabs[j]);
            cfg.zones[a] = tabs[j];
            cfg.zones[b] = z;
            return true;
        }

        public static void ActivateTab(AppCfg cfg, ZoneCfg target)
        {
            // Only target is marked active in its group. For an ungrouped zone, this just sets its
            // own flag.
            foreach (ZoneCfg t in TabsOf(cfg, target)) t.tabActive = t == target;
        }

        // 顯示中那一籤的位置、大小、收合狀態給整組
        public static void SyncTabs(AppCfg cfg)
        {
            // Each active tab pushes its box to the other tabs of its group, so the tabs stay
            // stacked; Normalize leaves one active tab per group.
            foreach (ZoneCfg z in cfg.zones)
                if (z.group != "" && z.tabActive)
                    foreach (ZoneCfg t in TabsOf(cfg, z)) if (t != z) CopyBox(z, t);
        }

        // src 連同它那一組併進 target 的組，切到 src
        public static void MergeInto(AppCfg cfg, ZoneCfg src, ZoneCfg target)
        {
            // src's whole group moves, not just src.
            List<ZoneCfg> moving = TabsOf(cfg, src);
            if (target.group == "") target.group = Guid.NewGuid().ToString("N");
            foreach (ZoneCfg t in moving)
            {
                // Members are removed before TabsOf(target) runs, so the insertion point is after
                // target's own last tab, not after a moved tab. Each moved tab takes target's page
                // and box.
                cfg.zones.Remove(t);
                t.group = target.group;
                t.page = target.page;
                CopyBox(target, t);
            }
            List<ZoneCfg> tabs = TabsOf(cfg, target);
            cfg.zones.InsertRange(cfg.zones.IndexOf(tabs[tabs.Count - 1]) + 1, moving);
            // Activating src leaves the merged group with exactly one shown tab.
            ActivateTab(cfg, src);
        }

        // 拆出來變成獨立區域，位置錯開 offset；剩下的組一定有一個顯示中
        public static void DetachTab(AppCfg cfg, ZoneCfg z, int offset)
        {
            if (z.group == "") return;
            z.group = "";
            z.tabActive = false;
            z.x += offset; z.y += offset;
            // Normalize dissolves a group left with one tab, or picks a new active tab if z was
            // the one shown.
            Normalize(cfg);
        }

        // ---- 靠齊 ----

        private const int EL = 1, ER = 2, ET = 4, EB = 8;

        // 單邊最近的吸附目標（距離 dist 以內），沒有回 int.MaxValue
        private static int Nearest(Rectangle r, int edge, List<Rectangle> others, List<Rectangle> rooms, int dist, int gap)
        {
            // Left and right edges need vertical overlap with a neighbour; top and bottom edges
            // need horizontal overlap.
            bool horiz = edge == EL || edge == ER;
            int at = edge == EL ? r.Left : edge == ER ? r.Right : edge == ET ? r.Top : r.Bottom;
            var targets = new List<int>();
            if (others != null)
                foreach (Rectangle o in others)
                {
                    // 另一個方向要對得上（允許 dist 的距離），不然不吸
                    bool facing = horiz ? r.Top <= o.Bottom + dist && r.Bottom >= o.Top - dist
                                        : r.Left <= o.Right + dist && r.Right >= o.Left - dist;
                    if (!facing) continue;
                    // Each neighbour offers two targets: sitting beside it with gap between, or
                    // lining up with its same-side edge. Example: left edge at 105, neighbour's
                    // right at 100, gap 10 gives target 110, an offset of +5.
                    if (edge == EL) { targets.Add(o.Right + gap); targets.Add(o.Left); }
                    else if (edge == ER) { targets.Add(o.Left - gap); targets.Add(o.Right); }
                    else if (edge == ET) { targets.Add(o.Bottom + gap); targets.Add(o.Top); }
                    else { targets.Add(o.Top - gap); targets.Add(o.Bottom); }
                }
            // Work-area edges offer only alignment, with no gap and no overlap test.
            if (rooms != null)
                foreach (Rectangle w in rooms)
                    targets.Add(edge == EL ? w.Left : edge == ER ? w.Right : edge == ET ? w.Top : w.Bottom);
            int best = int.MaxValue;
            foreach (int t in targets)
                if (Math.Abs(t - at) <= dist && Math.Abs(t - at) < Math.Abs(best)) best = t - at;
            return best;
        }

        private static int Closer(int a, int b)
        {
            // The smaller magnitude wins, and a wins ties. If neither edge found a target, no
            // movement is made.
            int d = Math.Abs(a) <= Math.Abs(b) ? a : b;
            return d == int.MaxValue ? 0 : d;
        }

        // 移動：左右邊、上下邊各自吸到最近的目標
        public static Point SnapMove(Rectangle r, List<Rectangle> others, List<Rectangle> rooms, int dist, int gap)
        {
            // Both edges on each axis are tried and only the shorter pull is applied, so the
            // rectangle keeps its size while moving.
            int dx = Closer(Nearest(r, EL, others, rooms, dist, gap), Nearest(r, ER, others, rooms, dist, gap));
            int dy = Closer(Nearest(r, ET, others, rooms, dist, gap), Nearest(r, EB, others, rooms, dist, gap));
            return new Point(r.X + dx, r.Y + dy);
        }

        // 調大小：只吸 edge 那一邊，回傳要移動的量
        public static int SnapDelta(Rectangle r, int edge, List<Rectangle> others, List<Rectangle> rooms, int dist, int gap)
        {
            int d = Nearest(r, edge, others, rooms, dist, gap);
            return d == int.MaxValue ? 0 : d;
        }

        // 緊貼在 rects[top] 底下（間隙 gap，誤差 tol）、一層一層疊下去的那些
        public static List<int> AttachedBelow(List<Rectangle> rects, int top, int gap, int tol)
        {
            // Breadth-first search: each rectangle found is searched in turn for rectangles below
            // it, so a whole stacked column is collected.
            var chain = new List<int> { top };
            for (int k = 0; k < chain.Count; k++)
            {
                Rectangle m = rects[chain[k]];
                for (int j = 0; j < rects.Count; j++)
                {
                    Rectangle r = rects[j];
                    // A rectangle qualifies when its top is within tol of the current one's bottom
                    // plus gap and the two overlap horizontally.
                    if (chain.Contains(j) || Math.Abs(r.Top - (m.Bottom + gap)) > tol) continue;
                    if (r.Left < m.Right && r.Right > m.Left) chain.Add(j);
                }
            }
            // The starting index is removed, so the result holds only the rectangles below it, in
            // the order found.
            chain.RemoveAt(0);
            return chain;
        }

        // ---- 自動收納 ----

        public static readonly string[] CatKeys = { "link", "doc", "image", "media", "archive", "program", "folder", "other" };
        /// <summary>
        /// Labels pair with CatKeys by index.
        /// </summary>
        public static readonly string[] CatLabels = { "捷徑", "文件", "圖片", "影音", "壓縮檔", "程式", "資料夾", "其他" };

        /// <summary>
        /// The six extension lists pair by index with the first six CatKeys. "folder" and "other"
        /// have no list and are decided in InboxCategory.
        /// </summary>
        private static readonly string[][] CatExts =
        {
            new[] { ".lnk", ".url" },
            new[] { ".txt", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".csv", ".rtf", ".odt", ".ods", ".odp", ".md" },
            new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".svg", ".ico" },
            new[] { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg" },
            new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz" },
            new[] { ".exe", ".msi", ".bat", ".cmd", ".com" },
        };

        // 類別鍵；下載中、暫存檔回 "wait"；隱藏檔與 desktop.ini 回 null（不收）
        public static string InboxCategory(string name, bool isDir, bool hidden)
        {
            // The checks run in order: hidden items and desktop.ini are skipped, folders are
            // caught before any extension test, then temporary or partial downloads wait.
            if (hidden || string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase)) return null;
            if (isDir) return "folder";
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (name.StartsWith("~$") || ext == ".tmp" || ext == ".crdownload" || ext == ".part" || ext == ".partial" || ext == ".download")
                return "wait";
            // Extensions are lowercased before lookup. An unknown or missing extension falls
            // through to "other".
            for (int i = 0; i < CatExts.Length; i++)
                if (Array.IndexOf(CatExts[i], ext) >= 0) return CatKeys[i];
            return "other";
        }

        // 同一類只歸一個區域：交給 target 時別的區域就不收了
        public static void SetCollect(List<ZoneCfg> zones, ZoneCfg target, string cat, bool on)
        {
            // Turning a category on removes it from every zone, target included, before adding it
            // once. So only target owns it and never twice. Turning it off touches only target.
            foreach (ZoneCfg z in zones) if (on || z == target) z.collect.Remove(cat);
            if (on) target.collect.Add(cat);
        }

        public static int InboxRoute(List<ZoneCfg> zones, string cat)
        {
            // The first zone in list order that holds cat wins; -1 when no zone collects it.
            return zones.FindIndex(z => z.collect.Contains(cat));
        }

        // ---- 版面還原 ----

        private static ZoneCfg ById(List<ZoneCfg> zones, string id)
        {
            return string.IsNullOrEmpty(id) ? null : zones.Find(z => z.id == id);
        }

        // 依 id 找到的區域：位置、大小、顏色、透明度、圖示與文字大小、鎖定、收合回到備份的樣子
        public static int ApplyLayout(AppCfg cfg, AppCfg old)
        {
            if (old == null || old.zones == null) return 0;
            int n = 0;
            // Zones are matched by id. Name, folder, order, page and group keep their current
            // values. The number of matched zones is returned.
            foreach (ZoneCfg z in cfg.zones)
            {
                ZoneCfg o = ById(old.zones, z.id);
                if (o == null) continue;
                CopyBox(o, z);
                CopyLook(o, z);
                z.locked = o.locked;
                n++;
            }
            return n;
        }

        public static int CountMissingZones(AppCfg cfg, AppCfg old)
        {
            if (old == null || old.zones == null) return 0;
            // Counts backup zones whose id no longer exists in cfg.
            return old.zones.FindAll(o => ById(cfg.zones, o.id) == null).Count;
        }

        // 備份裡有、現在沒有的區域重建回來，當時裝的圖示照順序從桌面搬回去；桌面上找不到的算 lost
        public static int RestoreMissingZones(AppCfg cfg, AppCfg old, out int pulled, out int lost)
        {
            pulled = 0; lost = 0;
            if (old == null || old.zones == null) return 0;
            int made = 0;
            foreach (ZoneCfg o in old.zones)
            {
                if (ById(cfg.zones, o.id) != null) continue;
                // The recreated zone keeps its old id, so later layout restores match it. collect
                // is copied into a new list rather than shared with the backup.
                var z = new ZoneCfg { id = o.id, name = o.name, folder = o.folder, sort = o.sort, page = o.page,
                    group = o.group ?? "", tabActive = o.tabActive, collect = new List<string>(o.collect ?? new List<string>()) };
                CopyBox(o, z);
                CopyLook(o, z);
                z.locked = o.locked;
                // If a current zone already uses the folder name, it is replaced by UniquePath's
                // numbered name whenever that folder exists in the store.
                foreach (ZoneCfg other in cfg.zones)
                    if (string.Equals(other.folder, z.folder, StringComparison.OrdinalIgnoreCase))
                        z.folder = Path.GetFileName(UniquePath(Paths.Store, z.folder));
                string dir = Paths.ZoneDir(z);
                Directory.CreateDirectory(dir);
                // Each name in the backup's order is looked for on the desktop. Found items move
                // into the zone folder in that order, and missing ones count as lost. An exception
                // from MoveTo leaves the method.
                foreach (string name in o.order ?? new List<string>())
                {
                    string src = Path.Combine(Paths.Desktop, name);
                    if (!Exists(src)) { lost++; continue; }
                    bool copied;
                    z.order.Add(Path.GetFileName(MoveTo(src, dir, out copied)));
                    pulled++;
                }
                cfg.zones.Add(z);
                made++;
            }
            // Normalize repairs page count and tab groups, since a restored tab may come back
            // without its partners.
            Normalize(cfg);
            return made;
        }
    }
}
