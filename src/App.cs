/*
 * Runs the organizer as a tray application context that owns the shared AppCfg and one ZoneWindow
 * per zone config. Each window is embedded in the desktop host window, or made top-level after
 * embedding fails to render. Global low-level mouse and keyboard hooks turn desktop double-clicks,
 * double Esc, PageUp/PageDown and zone shortcuts into work posted to the hidden helper form's UI
 * thread. Config edits are saved at once through Save or batched through SaveSoon, and debounce
 * timers drive rebuilds, raising, blurred backgrounds and recycle-bin queries. A desktop
 * FileSystemWatcher feeds an inbox that later moves quiet files into collecting zones, and ExitNow
 * tears everything down in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeskZone
{
    /// <summary>
    /// Every method that touches zones or Cfg expects the helper form's UI thread. That is why
    /// hook, watcher and worker-thread callbacks all come back through helper.BeginInvoke instead
    /// of acting directly.
    /// </summary>
    public class App : ApplicationContext
    {
        /// <summary>
        /// Used as the dialog caption, the tray text prefix, the startup shortcut file name and the
        /// product name given to the license gate.
        /// </summary>
        public const string Name = "brinolia-桌面整理";

        // 授權
        public const string LicProduct = "deskzone";
        /// <summary>
        /// Passed to the license gate as the note shown while locked. In this class the matching
        /// blocks are GuardLocked in NewZoneInteractive, AddTab and RestoreLayout, plus the Locked
        /// check in InboxTick.
        /// </summary>
        public const string LicLockedNote =
            "區域裡的檔案照常可以開啟、拖回桌面；「全部解散並結束」也照常可以用。\n" +
            "暫停使用的是：新增區域、把檔案放進區域、自動收納、還原版面。";
        /// <summary>
        /// Caption for the extra button in the license dialog. ShowLicense wires that button to
        /// RestoreAllAndExit, so dissolving stays reachable while locked.
        /// </summary>
        public const string LicExitText = "全部解散並結束";

        /// <summary>
        /// Per-user Run key from the older autostart scheme. It is now only read by LegacyRunOn and
        /// cleared by RemoveLegacyRun and MigrateAutostart.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunValue = "StarDeskZone";

        /// <summary>
        /// Message id handed to Shell.WatchRecycleBin together with the helper form's handle when
        /// the recycle-bin watch is registered.
        /// </summary>
        public const int BinNotifyMsg = 32775;   // WM_APP + 7

        /// <summary>
        /// Single shared config object. Zone windows hold references to its ZoneCfg entries, so it
        /// is edited in place rather than replaced.
        /// </summary>
        public AppCfg Cfg;
        /// <summary>
        /// Desktop host window that zone windows are parented to. IntPtr.Zero means they are
        /// created as floating top-level windows.
        /// </summary>
        public IntPtr Host;
        /// <summary>
        /// DPI X divided by 96 and never below 1, so 144 DPI gives 1.5. Every pixel constant in
        /// this class is multiplied by it.
        /// </summary>
        public float Scale = 1f;                 // 系統縮放比例

        /// <summary>
        /// Self-check mode. The constructor stops after creating the timers, the config starts
        /// empty instead of loaded, blur and bin queries return early, and ExitNow neither saves
        /// nor restores icons.
        /// </summary>
        private readonly bool probe;
        /// <summary>
        /// Hidden form whose handle is the foreground target for zone shortcuts, the owner for
        /// menus and the thread that every BeginInvoke lands on.
        /// </summary>
        private readonly HelperForm helper;
        private NotifyIcon tray;
        /// <summary>
        /// Normally parallel to Cfg.zones. CheckWindows treats any count mismatch between the two
        /// as broken and rebuilds.
        /// </summary>
        private readonly List<ZoneWindow> zones = new List<ZoneWindow>();

        /// <summary>
        /// Fires every 3 seconds to run CheckWindows, which rebuilds lost windows, re-raises
        /// covered ones and notices wallpaper changes.
        /// </summary>
        private readonly System.Windows.Forms.Timer watchdog;
        /// <summary>
        /// One-shot 1.5 second debounce for BuildWindows, restarted by ScheduleRebuild. While it is
        /// pending the watchdog stands down.
        /// </summary>
        private readonly System.Windows.Forms.Timer rebuildTimer;
        /// <summary>
        /// One-shot 1 second debounce behind SaveSoon. Several quick edits produce one write.
        /// </summary>
        private readonly System.Windows.Forms.Timer saveTimer;
        /// <summary>
        /// One-shot 400 ms timer started on unhide, giving the zones a second Raise after the first
        /// immediate one.
        /// </summary>
        private readonly System.Windows.Forms.Timer raiseTimer;
        /// <summary>
        /// ToggleHidden ignores calls within 500 ms of this time. This keeps two triggers for the
        /// same gesture from cancelling each other.
        /// </summary>
        private DateTime lastToggle = DateTime.MinValue;

        /// <summary>
        /// Stays null in probe mode and until the constructor creates it. Locked reads null as
        /// unlocked.
        /// </summary>
        internal Quarolix.License.LicenseGate Lic;
        /// <summary>
        /// Remembers that the dialog was already shown for the current locked period, so each
        /// change into locked shows it only once.
        /// </summary>
        private bool licShownLocked;

        private IntPtr hook = IntPtr.Zero;
        /// <summary>
        /// Kept in a field so the delegate passed to SetWindowsHookEx stays alive and is not
        /// collected while the hook is installed.
        /// </summary>
        private Native.HookProc hookProc;

        private IntPtr keyHook = IntPtr.Zero;
        private Native.HookProc keyProc;
        /// <summary>
        /// First-click state for desktop double-click detection. It holds the hook timestamp and
        /// screen point of the last left-button-down that landed on the desktop.
        /// </summary>
        private bool haveDown;
        private uint downTime;
        private Native.POINT downPt;

        /// <summary>
        /// Time of the last lone Esc press with the desktop focused. MinValue means no first press
        /// is waiting for a partner.
        /// </summary>
        private DateTime escLast = DateTime.MinValue;
        private bool escHeld;                    // 這輪按壓的下降緣有沒有已經處理過（擋掉鍵的自動重複）
        private DateTime escQuietUntil = DateTime.MinValue;   // 觸發一次之後安靜這段時間
        private bool forceTopLevel;               // 寄生失敗後改用浮層，就不再嘗試寄生
        private bool drawing;
        private bool purge;                      // 刪除時為 true：跳過預設的「結束時儲存」，配置檔留空即下次不復原
        /// <summary>
        /// Set by ShowMenu and cleared when the menu closes. While true, the keyboard hook ignores
        /// Esc toggles, page keys and zone shortcuts.
        /// </summary>
        public bool MenuActive;
        /// <summary>
        /// True only while hidden through the double-Esc path. ApplyDesktopIcons then leaves the
        /// desktop icons showing.
        /// </summary>
        private bool hiddenZonesOnly;

        // 剪下
        private readonly HashSet<string> cutPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 上一個操作的區域（鍵盤快捷鍵作用在它上面）
        public ZoneWindow ActiveZone;

        // 模糊背景
        private bool blurBuilding;
        /// <summary>
        /// Set when RebuildBlur is called during a build, so the finished build immediately starts
        /// one more.
        /// </summary>
        private bool blurAgain;
        /// <summary>
        /// Accumulates force requests from BlurSoon until the next tick. A forced tick rebuilds
        /// even if the wallpaper signature is unchanged.
        /// </summary>
        private bool blurForce;
        private System.Windows.Forms.Timer blurTimer;
        /// <summary>
        /// Wallpaper signature that the current blurred bitmap was built from. CheckWindows and
        /// BlurSoon compare against it to detect real wallpaper changes.
        /// </summary>
        private string blurSig = "";

        /// <summary>
        /// The order matters here: config, helper handle and timers come first, and only outside
        /// probe mode do orphan adoption, tray, license, windows, hooks, inbox, blur and watchers
        /// follow.
        /// </summary>
        public App(bool probe)
        {
            this.probe = probe;
            XyTheme.Load();
            // Scale is computed from the screen DPI before the config is loaded, because
            // AdoptOrphans and ClampToScreen size things with it.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Scale = Math.Max(1f, g.DpiX / 96f);
            Cfg = probe ? new AppCfg() : ConfigStore.Load();
            Cfg.hidden = false;   // 不能把程式關掉的時候是隱藏狀態存起來，下次開啟就永遠叫不出來了
            Directory.CreateDirectory(Paths.Store);

            helper = new HelperForm(this);
            // Reading Handle forces the helper window to be created now. BeginInvoke, the
            // clipboard listener and the bin watch all need a real handle.
            _ = helper.Handle;

            // 集中送往磁碟而不是每改一個數字就寫一次
            saveTimer = new System.Windows.Forms.Timer(); saveTimer.Interval = 1000;
            // Stop comes first so that one tick produces exactly one Save, however many SaveSoon
            // calls came before it.
            saveTimer.Tick += delegate { saveTimer.Stop(); Save(); };

            rebuildTimer = new System.Windows.Forms.Timer(); rebuildTimer.Interval = 1500;
            rebuildTimer.Tick += delegate { rebuildTimer.Stop(); BuildWindows(); };

            // 重新顯示後稍等一下再把區域整個提上來一次
            raiseTimer = new System.Windows.Forms.Timer(); raiseTimer.Interval = 400;
            raiseTimer.Tick += delegate
            {
                raiseTimer.Stop();
                // Skips the delayed raise if the zones were hidden again during the 400 ms wait.
                if (!Cfg.hidden)
                    foreach (ZoneWindow z in zones) z.Raise();
            };

            watchdog = new System.Windows.Forms.Timer(); watchdog.Interval = 3000;
            watchdog.Tick += delegate { CheckWindows(); };

            // Probe mode stops here, leaving no tray, license, hooks, watchers or windows. Callers
            // add windows through the probe helpers instead.
            if (probe) return;

            // Returns how many leftover zones were put back in the config. The count is kept until
            // after the tray exists, because Notify does nothing before that.
            int adopted = Ops.AdoptOrphans(Cfg, Screen.PrimaryScreen.WorkingArea, Scale);
            // Writes the adopted zones to disk at once, before anything else can fail.
            Save();
            MigrateAutostart();
            BuildTray();
            // The license gate is created before BuildWindows so that Locked is accurate once
            // zones and the inbox start working.
            Lic = new Quarolix.License.LicenseGate(helper, LicProduct, Name, UpdatedText(), LicLockedNote);
            Lic.Changed += delegate { OnLicenseChanged(); };
            Lic.Start();
            BuildWindows();
            watchdog.Start();
            UpdateHook();
            InstallKeyHook();
            UpdateInbox();
            // Cfg.blur comes from the saved config, so a blurred background is rebuilt on start
            // only when it was on last time.
            if (Cfg.blur) RebuildBlur();

            // Registers the helper for clipboard-update notifications, which lets ClipboardChanged
            // clear the cut marks. Failure just leaves the marks until the next SetCut.
            try { Native.AddClipboardFormatListener(helper.Handle); }
            catch { }

            try { binWatch = Shell.WatchRecycleBin(helper.Handle, BinNotifyMsg); }
            catch (Exception ex) { Program.LogError(ex); }
            // Starts one bin query right away so BinState has a value before any change
            // notification arrives.
            QueryBinSoon();

            // Cfg.hidden was forced to false above, so this puts back desktop icons left hidden by
            // a previous run that set iconsHiddenByUs.
            ApplyDesktopIcons();

            if (adopted > 0)
                Notify("找回 " + adopted + " 個之前的區域，已經放回桌面左上角。");
            // FirstRun is posted rather than called, so its dialogs run from the message loop
            // after construction has finished.
            if (!Cfg.askedAutostart) helper.BeginInvoke((MethodInvoker)FirstRun);
        }

        /// <summary>
        /// First zone window in build order, or null when there is none.
        /// </summary>
        public ZoneWindow FirstZone { get { return zones.Count > 0 ? zones[0] : null; } }

        public void AddZoneWindowForProbe(ZoneWindow w) { zones.Add(w); }

        // 程序化新增區域（自我檢查用）
        public ZoneWindow AddZoneForProbe(ZoneCfg c)
        {
            // Same steps as NewZoneInteractive without the overlay, the license guard or saving:
            // the folder is created first, then the config entry, then the window.
            Directory.CreateDirectory(Paths.ZoneDir(c));
            Cfg.zones.Add(c);
            var w = new ZoneWindow(this, c, Host);
            zones.Add(w);
            return w;
        }

        /// <summary>區域太小就放大到最小尺寸；跑出虛擬螢幕就拉回來。</summary>
        private void ClampToScreen(ZoneCfg c)
        {
            // The minimum is 110×70 scaled, so 165×105 at a Scale of 1.5. A zone whose left edge
            // is within 60 px of the right edge of the virtual screen is pulled back so that its
            // right edge touches that border.
            Rectangle vs = SystemInformation.VirtualScreen;
            int minW = (int)(110 * Scale), minH = (int)(70 * Scale);
            if (c.w < minW) c.w = minW;
            if (c.h < minH) c.h = minH;
            if (c.x > vs.Right - 60) c.x = vs.Right - c.w;
            // This catches a zone whose right edge reaches less than 60 px into the virtual screen
            // on the left, and moves it to that left border. The top and bottom checks work the
            // same way, with 40 px on the bottom.
            if (c.x + c.w < vs.Left + 60) c.x = vs.Left;
            if (c.y > vs.Bottom - 40) c.y = vs.Bottom - c.h;
            if (c.y < vs.Top) c.y = vs.Top;
        }

        // ---- 視窗 ----

        public void BuildWindows()
        {
            // Old windows are disposed whatever state they are in. A failing Dispose must not stop
            // the rebuild.
            foreach (ZoneWindow z in zones)
                try { z.Dispose(); } catch { }
            zones.Clear();

            // Once forceTopLevel is set it stays set for the life of the process, so later
            // rebuilds never try embedding again.
            Host = forceTopLevel ? IntPtr.Zero : Desktop.FindHost();
            foreach (ZoneCfg c in Cfg.zones)
            {
                ClampToScreen(c);
                var w = new ZoneWindow(this, c, Host);
                // With forceTopLevel set, the recursive call uses a zero Host and skips this
                // check. The fallback therefore recurses at most once.
                if (Host != IntPtr.Zero && !w.RenderOk)
                {
                    // 內嵌過去卻畫不出來：退回浮層後重來一遍
                    w.Dispose();
                    forceTopLevel = true;
                    BuildWindows();
                    return;
                }
                zones.Add(w);
            }
            // New windows get their shown state from ShouldShow, so hidden mode and other pages
            // stay correct after a rebuild.
            ApplyVisibility();
        }

        // ---- 分頁可見性 ----

        public bool ShouldShow(ZoneCfg z)
        {
            // Hidden mode overrides everything. Otherwise Ops.Visible decides from the zone
            // config, for example its page.
            return !Cfg.hidden && Ops.Visible(Cfg, z);
        }

        /// <summary>
        /// Must run after any change to Cfg.hidden, Cfg.page, tab activation or a zone's page, or
        /// windows keep their old shown state.
        /// </summary>
        public void ApplyVisibility()
        {
            foreach (ZoneWindow z in zones)
                z.SetShown(ShouldShow(z.Cfg));
        }

        private ZoneWindow WindowOf(ZoneCfg c)
        {
            // Matches by reference, so it only finds windows built from the live ZoneCfg objects
            // in Cfg.zones.
            foreach (ZoneWindow w in zones) if (w.Cfg == c) return w;
            return null;
        }

        public void SwitchPage(int p)
        {
            // With one page there is nothing to switch to, and PageUp/PageDown never reach here
            // because KeyHook also requires more than one page.
            if (Cfg.pageCount <= 1) return;
            // Wraps in both directions. With 3 pages, -1 becomes ((−1 % 3) + 3) % 3 = 2 and 3
            // becomes 0, so the page keys cycle.
            p = ((p % Cfg.pageCount) + Cfg.pageCount) % Cfg.pageCount;
            if (p == Cfg.page) return;
            Cfg.page = p;
            // Switching pages while hidden also unhides, and clears the zones-only flag so the
            // desktop icons come back.
            if (Cfg.hidden) { Cfg.hidden = false; hiddenZonesOnly = false; ApplyDesktopIcons(); }
            ApplyVisibility();
            SaveSoon();
            // Toast text is the page label, a full-width space and a 1-based position such as "2 /
            // 3".
            PageToast.Show(Ops.PageLabel(Cfg, p) + "\u3000" + (p + 1) + " / " + Cfg.pageCount, Scale);
        }

        private void AddPage()
        {
            int p = Ops.AddPage(Cfg);
            // Saved at once because SwitchPage only schedules a save, and it returns early if the
            // new page is already the current one.
            Save();
            SwitchPage(p);
        }

        private void RenamePage()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = (int)(300 * Scale);
            // The input box is centred horizontally in the primary working area, with its top at
            // the vertical middle.
            var r = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + wa.Height / 2, w, (int)(30 * Scale));
            string name = InputPopup.Ask(r, Cfg.pageNames[Cfg.page]);
            // Null means the popup was cancelled. An empty trimmed name is stored as it is.
            if (name == null) return;
            Cfg.pageNames[Cfg.page] = name.Trim();
            Save();
        }

        private void DeletePage()
        {
            int p = Cfg.page;
            int n = 0;
            foreach (ZoneCfg z in Cfg.zones) if (z.page == p) n++;
            // Deleting is refused when only one page exists. The count above is only used for the
            // confirmation text.
            if (Cfg.pageCount <= 1) return;
            // 這一頁上的區域會搬到前一頁，不刪檔案
            int dest = p == 0 ? 1 : p - 1;
            if (!Confirm("要刪除「" + Ops.PageLabel(Cfg, p) + "」這個桌面分頁嗎？\n\n"
                + (n > 0 ? "上面的 " + n + " 個區域不會被刪，會搬到「" + Ops.PageLabel(Cfg, dest) + "」。" : "這一頁上沒有區域。")))
                return;
            // RemovePage returning false leaves everything unsaved and unchanged on screen.
            if (!Ops.RemovePage(Cfg, p)) return;
            Save();
            ApplyVisibility();
        }

        // 點分頁籤：換到目標區域
        public void SwitchTab(ZoneCfg target)
        {
            // Tabs are synced before activation so Ops sees the current group members and their
            // state.
            Ops.SyncTabs(Cfg);
            Ops.ActivateTab(Cfg, target);
            ApplyVisibility();
            ZoneWindow w = WindowOf(target);
            // Activate clears selections in the other zones and brings the helper to the
            // foreground, so keyboard shortcuts then go to this tab.
            if (w != null) Activate(w);
            SaveSoon();
        }

        // 新增一張分頁
        public void AddTab(ZoneWindow src)
        {
            // Adding a tab creates a new zone, so it is blocked while unlicensed.
            if (GuardLocked()) return;
            Ops.SyncTabs(Cfg);
            // Ops.AddTab builds the new config from src.Cfg. Its folder exists before a window is
            // opened on it, and the config is saved before that window is created.
            ZoneCfg n = Ops.AddTab(Cfg, src.Cfg);
            Directory.CreateDirectory(Paths.ZoneDir(n));
            Save();
            var w = new ZoneWindow(this, n, Host);
            zones.Add(w);
            ApplyVisibility();
            // src is re-rendered so its tab strip shows the new tab. The new window then asks for
            // a name straight away.
            src.Render();
            w.RenameZone();
        }

        // 分頁籤換位置
        public void MoveTab(ZoneWindow w, int dir)
        {
            List<ZoneCfg> list = Ops.TabsOf(Cfg, w.Cfg);
            // A lone tab has nothing to swap with.
            if (list.Count < 2) return;
            Ops.MoveTab(Cfg, w.Cfg, dir);
            // The list is read again after the move, so the toast shows the new 1-based position,
            // for example "1 / 3" after moving left from second place.
            list = Ops.TabsOf(Cfg, w.Cfg);
            w.Toast("分頁籤位置 " + (list.IndexOf(w.Cfg) + 1) + " / " + list.Count);
            SaveSoon();
        }

        // 把目前這張單獨拆成新的區域
        public void DetachTab(ZoneWindow w)
        {
            Ops.SyncTabs(Cfg);
            // The offset of 28 px scaled is passed to Ops.DetachTab with the detached config.
            Ops.DetachTab(Cfg, w.Cfg, (int)(28 * Scale));
            Save();
            ApplyVisibility();
            // Every window is re-rendered because both the old group's tab strip and the detached
            // zone change.
            foreach (ZoneWindow z in zones) z.Render();
        }

        // 把這張併進目標區域
        public void MergeTab(ZoneWindow w, ZoneCfg target)
        {
            Ops.SyncTabs(Cfg);
            // After the merge the source becomes one of target's tabs. Visibility is reapplied so
            // only the active tab in the group stays shown.
            Ops.MergeInto(Cfg, w.Cfg, target);
            Save();
            ApplyVisibility();
            foreach (ZoneWindow z in zones) z.Render();
        }

        // 搬到別的桌面分頁
        public void MoveZoneToPage(ZoneWindow w, int page)
        {
            // Every tab in w's group moves together, so the group lands on the new page as one
            // unit.
            foreach (ZoneCfg z in Ops.TabsOf(Cfg, w.Cfg)) z.page = page;
            Save();
            ApplyVisibility();
        }

        // ---- 看門狗 ----
        // 桌面的宿主視窗被重建後，舊的區域視窗會失去顯示，這時整批重建

        private void CheckWindows()
        {
            // Stands down during zone drawing and while a debounced rebuild is pending, so it
            // never competes with those.
            if (drawing || rebuildTimer.Enabled) return;
            if (Cfg.zones.Count == 0) return;
            IntPtr host = forceTopLevel ? IntPtr.Zero : Desktop.FindHost();
            // When embedded and the host cannot be found, for example while Explorer restarts,
            // this tick does nothing and the next one tries again.
            if (!forceTopLevel && host == IntPtr.Zero) return;

            bool broken = zones.Count != Cfg.zones.Count;
            foreach (ZoneWindow z in zones)
            {
                if (!z.IsHandleCreated) { broken = true; continue; }
                // An embedded zone whose parent is no longer the current host belongs to a
                // recreated host, and all windows are rebuilt.
                if (z.IsChild && Native.GetParent(z.Handle) != host) { broken = true; continue; }
            }
            if (broken) { BuildWindows(); return; }

            // 沒壞就看區域有沒有被蓋住
            RaiseIfCovered(host);
            // 桌布真的換了才重算底圖
            if (Cfg.blur && !blurBuilding && WallBlur.Signature() != blurSig)
                BlurSoon(false);
        }

        private void RaiseIfCovered(IntPtr host)
        {
            // Covering only matters when embedded. In top-level mode host is zero and this
            // returns.
            if (host == IntPtr.Zero || Cfg.hidden) return;
            if (zones.Count == 0) return;
            // Only the first child in the host's z-order is checked. If it is any of our zones,
            // everything is assumed to be in front.
            IntPtr top = Native.GetWindow(host, 5);   // GW_CHILD：最上層的子視窗
            if (top == IntPtr.Zero) return;
            foreach (ZoneWindow z in zones)
                if (z.IsHandleCreated && z.Handle == top) return;
            foreach (ZoneWindow z in zones) z.Raise();
        }

        public void ScheduleRebuild()
        {
            // Restarting the timer makes a burst of calls produce one BuildWindows 1.5 s after the
            // last call.
            rebuildTimer.Stop();
            rebuildTimer.Start();
        }

        // ---- 雙擊桌面空白處隱藏 ----

        private void UpdateHook()
        {
            // Installs or removes the mouse hook to match Cfg.dblClickHide. Calling it twice with
            // the same setting changes nothing, because a non-zero hook means installed.
            if (Cfg.dblClickHide && hook == IntPtr.Zero)
            {
                hookProc = MouseHook;
                hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, hookProc,
                    Native.GetModuleHandle(null), 0);
            }
            else if (!Cfg.dblClickHide && hook != IntPtr.Zero)
            {
                Native.UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
        }

        private static bool OnDesktop(Native.POINT pt, out IntPtr list)
        {
            // Returns true for a point on the host itself, with list left zero, or on a
            // SysListView32 child of the host, with list set to that child. Every other window
            // returns false.
            list = IntPtr.Zero;
            IntPtr w = Native.WindowFromPoint(pt);
            if (w == IntPtr.Zero) return false;
            IntPtr host = Desktop.FindHost();
            if (host == IntPtr.Zero) return false;
            if (w == host) return true;
            if (Native.GetParent(w) != host) return false;
            var cls = new System.Text.StringBuilder(64);
            Native.GetClassName(w, cls, 64);
            if (cls.ToString() != "SysListView32") return false;
            list = w;
            return true;
        }

        private IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
        {
            // Only left-button-down messages are inspected. Every message, handled or not, still
            // goes on to CallNextHookEx.
            if (code >= 0 && wParam.ToInt64() == Native.WM_LBUTTONDOWN)
            {
                try
                {
                    var info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                    IntPtr list;
                    // A click off the desktop, during drawing or with no zones resets the pairing,
                    // so a click elsewhere between two desktop clicks breaks the double-click.
                    if (drawing || Cfg.zones.Count == 0 || !OnDesktop(info.pt, out list))
                    {
                        haveDown = false;
                    }
                    else if (haveDown
                        && (info.time - downTime) <= Native.GetDoubleClickTime()
                        && Math.Abs(info.pt.x - downPt.x) <= Native.GetSystemMetrics(Native.SM_CXDOUBLECLK)
                        && Math.Abs(info.pt.y - downPt.y) <= Native.GetSystemMetrics(Native.SM_CYDOUBLECLK))
                    {
                        haveDown = false;
                        // The action is posted so the hook returns quickly. list is captured for
                        // the icon-selection check in DesktopDoubleClicked.
                        helper.BeginInvoke((MethodInvoker)(() => DesktopDoubleClicked(list)));
                    }
                    else
                    {
                        haveDown = true;
                        downTime = info.time;
                        downPt = info.pt;
                    }
                }
                catch { }
            }
            return Native.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        // ---- 連按兩下 Esc 只隱藏／顯示區域 ----

        private void InstallKeyHook()
        {
            // Installed once in the constructor and removed only in ExitNow. It is not tied to
            // escHide, because page keys and shortcuts use it too.
            if (keyHook != IntPtr.Zero) return;
            // 全域的低階鍵盤 hook：lParam 開頭就是虛擬鍵碼
            keyProc = KeyHook;
            keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyProc,
                Native.GetModuleHandle(null), 0);
        }

        // 滑鼠正停在哪個區域上
        private ZoneWindow ZoneUnderCursor()
        {
            Native.POINT p = new Native.POINT { x = Cursor.Position.X, y = Cursor.Position.Y };
            // Only a window whose handle is exactly a zone's own handle counts as being over that
            // zone.
            IntPtr w = Native.WindowFromPoint(p);
            if (w == IntPtr.Zero) return null;
            foreach (ZoneWindow z in zones)
                if (z.IsHandleCreated && z.Handle == w) return z;
            return null;
        }

        // 現在是不是「桌面這一邊」拿着鍵盤：前景是 HELPER、Progman 或 WorkerW
        private bool DesktopHasFocus()
        {
            IntPtr fw = Native.GetForegroundWindow();
            if (fw == IntPtr.Zero) return false;
            // The helper counts as the desktop side because Activate and ShowMenu make it the
            // foreground window when a zone is used.
            if (fw == helper.Handle) return true;
            var sb = new System.Text.StringBuilder(32);
            Native.GetClassName(fw, sb, 32);
            string cls = sb.ToString();
            return cls == "Progman" || cls == "WorkerW";
        }

        private IntPtr KeyHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                long m = wParam.ToInt64();
                // KEYUP 時把「下降緣已處理」的標記放開
                if (m == Native.WM_KEYUP || m == Native.WM_SYSKEYUP)
                {
                    try
                    {
                        // Only Esc releases clear escHeld, so the next Esc down is seen as a new
                        // press.
                        if (Marshal.ReadInt32(lParam) == Native.VK_ESCAPE) escHeld = false;
                    }
                    catch { }
                }
                if (m == Native.WM_KEYDOWN || m == Native.WM_SYSKEYDOWN)
                {
                    try
                    {
                        int vk = Marshal.ReadInt32(lParam);
                        if (vk == Native.VK_ESCAPE && Cfg.escHide && !drawing && !MenuActive && Cfg.zones.Count > 0)
                        {
                            // 一次按壓只處理一個下降緣
                            DateTime now = DateTime.Now;
                            // Auto-repeat sends more key-downs while the key is held. Only the
                            // first one after a release passes, because escHeld stays true until
                            // the key-up.
                            bool first = !escHeld;
                            escHeld = true;
                            if (first && now >= escQuietUntil)
                            {
                                if (DesktopHasFocus())
                                {
                                    // A second fresh press within the system double-click time
                                    // toggles with zonesOnly set. With 500 ms, presses at 0 and
                                    // 300 ms toggle, and escQuietUntil then blocks new toggles for
                                    // 900 ms. Esc is not swallowed by this branch.
                                    if ((now - escLast).TotalMilliseconds <= Native.GetDoubleClickTime())
                                    {
                                        escLast = DateTime.MinValue;
                                        escQuietUntil = now.AddMilliseconds(900);
                                        helper.BeginInvoke((MethodInvoker)(() => ToggleHidden(true)));
                                    }
                                    else escLast = now;
                                }
                                else escLast = DateTime.MinValue;
                            }
                        }
                        // 桌面分頁快速鍵：先點一下桌面，再按 PageUp／PageDown
                        if ((vk == Native.VK_PAGEDOWN || vk == Native.VK_PAGEUP) && Cfg.pageCount > 1
                            && !drawing && !MenuActive && DesktopHasFocus())
                        {
                            // to may fall outside 0..pageCount−1. SwitchPage wraps it. Returning 1
                            // swallows the key so the desktop never receives it.
                            int to = Cfg.page + (vk == Native.VK_PAGEDOWN ? 1 : -1);
                            helper.BeginInvoke((MethodInvoker)(() => SwitchPage(to)));
                            return new IntPtr(1);
                        }
                        // 鍵盤快捷鍵作用在上一個操作的區域：只在前景是 HELPER 時處理，處理了就吞掉
                        {
                            ZoneWindow az = ActiveZone;
                            // Shortcuts only apply to a live zone still in the list, and only
                            // while the helper is the foreground window, which Activate arranges.
                            if (az != null && !az.IsDisposed && zones.Contains(az)
                                && !Cfg.hidden && !drawing && !MenuActive
                                && Native.GetForegroundWindow() == helper.Handle)
                            {
                                // GetAsyncKeyState is negative when the high bit is set, meaning
                                // the key is down right now.
                                bool ctrl = Native.GetAsyncKeyState(Native.VK_CONTROL) < 0;
                                int act = 0;
                                if (vk == Native.VK_F2) act = ZoneWindow.KeyRename;
                                else if (vk == Native.VK_DELETE) act = ZoneWindow.KeyDelete;
                                else if (vk == Native.VK_ESCAPE) act = ZoneWindow.KeyClear;
                                else if (vk == 13) act = ZoneWindow.KeyOpen;   // Enter
                                else if (vk == 0x41 && ctrl) act = ZoneWindow.KeySelectAll;        // Ctrl+A
                                else if (vk == 0x43 && ctrl) act = ZoneWindow.KeyCopy;             // Ctrl+C
                                else if (vk == 0x58 && ctrl) act = ZoneWindow.KeyCut;              // Ctrl+X
                                else if (vk == 0x56 && ctrl) act = ZoneWindow.KeyPaste;            // Ctrl+V
                                else if (vk == Native.VK_LEFT && ctrl && Ops.TabsOf(Cfg, az.Cfg).Count > 1) act = ZoneWindow.KeyTabLeft;    // Ctrl+←
                                else if (vk == Native.VK_RIGHT && ctrl && Ops.TabsOf(Cfg, az.Cfg).Count > 1) act = ZoneWindow.KeyTabRight; // Ctrl+→
                                // Select-all, paste and the tab moves work without a selection.
                                // The others need selected items; otherwise the key passes through
                                // untouched, and so does any key that maps to no code.
                                if (act != 0 && (act == ZoneWindow.KeySelectAll || act == ZoneWindow.KeyPaste
                                    || act == ZoneWindow.KeyTabLeft || act == ZoneWindow.KeyTabRight || az.SelectedCount > 0))
                                {
                                    helper.BeginInvoke((MethodInvoker)(() => { if (!az.IsDisposed) az.KeyAction(act); }));
                                    return new IntPtr(1);
                                }
                            }
                        }
                        // Ctrl + 加減鍵：調整滑鼠底下那個區域
                        int step = (vk == 107 || vk == 187) ? 1 : ((vk == 109 || vk == 189) ? -1 : 0);
                        if (step != 0 && Native.GetAsyncKeyState(Native.VK_CONTROL) < 0 && !Cfg.hidden && !drawing)
                        {
                            // Ctrl+Alt＝圖示大小、Ctrl+Shift＝標題文字大小、Ctrl＝文字大小
                            bool alt = Native.GetAsyncKeyState(Native.VK_MENU) < 0;
                            bool shiftKey = Native.GetAsyncKeyState(Native.VK_SHIFT) < 0;
                            ZoneWindow z = ZoneUnderCursor();
                            if (z != null)
                            {
                                helper.BeginInvoke((MethodInvoker)(() =>
                                {
                                    if (z.IsDisposed) return;
                                    // The modifiers were read when the key went down and are
                                    // captured for the posted call. Icon size changes by 4 per
                                    // step, and text sizes change by 1.
                                    if (alt) z.SetIconSize(z.IconSizeNow + step * 4);
                                    else if (shiftKey) z.SetTitleSize(z.TitleSizeNow + step);
                                    else z.SetFontSize(z.FontSizeNow + step);
                                }));
                                return new IntPtr(1);
                            }
                        }
                    }
                    catch { }
                }
            }
            return Native.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        private void DesktopDoubleClicked(IntPtr list)
        {
            // list is zero when the click landed on the host itself. In that case there are no
            // desktop icons to check and the toggle happens at once.
            if (list != IntPtr.Zero)
            {
                // 桌面上有選取的圖示時，這次雙擊是點在圖示上，不是空白處
                IntPtr selected;
                IntPtr cnt = Native.SendMessageTimeout(list, Native.LVM_GETSELECTEDCOUNT,
                    IntPtr.Zero, IntPtr.Zero, Native.SMTO_ABORTIFHUNG, 300, out selected);
                // 300ms 拿不到計數就不處理
                if (cnt == IntPtr.Zero || selected != IntPtr.Zero) return;
            }
            ToggleHidden();
        }

        // ---- 設定存檔 ----

        public void Save()
        {
            // Tabs are synced so the saved file reflects the current group state. Write failures
            // are logged and not thrown, so callers carry on.
            Ops.SyncTabs(Cfg);
            try { ConfigStore.Save(Cfg); }
            catch (Exception ex) { Program.LogError(ex); }
        }

        public void SaveSoon()
        {
            // Restarting the timer delays the write until 1 s after the last call.
            saveTimer.Stop();
            saveTimer.Start();
        }

        // ---- 開機自動啟動 ----

        private static string StartupLink
        {
            // Shortcut in the current user's Startup folder, named after the program. Its
            // existence is what AutostartOn reports.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Name + ".lnk"); }
        }

        private static bool LegacyRunOn()
        {
            try
            {
                // Opened read-only. A missing key, a missing value or any error counts as off.
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue(RunValue) != null;
            }
            catch { return false; }
        }

        private static void RemoveLegacyRun()
        {
            try
            {
                // Opened writable. The value is deleted only if present, and errors are logged
                // instead of thrown.
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (k != null && k.GetValue(RunValue) != null) k.DeleteValue(RunValue, false);
            }
            catch (Exception ex) { Program.LogError(ex); }
        }

        private static bool AutostartOn()
        {
            // The shortcut is checked first. The legacy value still counts as on until it is
            // migrated away.
            try { if (File.Exists(StartupLink)) return true; }
            catch { }
            return LegacyRunOn();
        }

        private void SetAutostart(bool on)
        {
            try
            {
                // Turning autostart on or off always clears the legacy Run value, so afterwards
                // only the shortcut decides. Errors are shown to the user in a balloon.
                if (on) Shell.CreateLink(StartupLink, Application.ExecutablePath);
                else if (File.Exists(StartupLink)) File.Delete(StartupLink);
                RemoveLegacyRun();
            }
            catch (Exception ex) { Notify("開機自動啟動設定失敗：" + ex.Message); }
        }

        // 舊版用登錄的 Run 值：有的話改成啟動資料夾裡的捷徑
        private void MigrateAutostart()
        {
            // Runs once at start. Once the value is removed, later starts return here immediately.
            if (!LegacyRunOn()) return;
            try
            {
                Shell.CreateLink(StartupLink, Application.ExecutablePath);
                RemoveLegacyRun();
            }
            catch (Exception ex) { Program.LogError(ex); }
        }

        // ---- 授權 ----

        public bool Locked { get { return Lic != null && Lic.Locked; } }

        // 沒授權時擋下改動版面的操作並顯示授權視窗
        public bool GuardLocked()
        {
            // Returns true when the caller must stop. Showing the license dialog is a side effect
            // of refusing.
            if (!Locked) return false;
            ShowLicense();
            return true;
        }

        public void ShowLicense()
        {
            if (Lic == null) return;
            // The dialog's exit button calls RestoreAllAndExit, so files can be moved back even
            // while locked.
            Quarolix.License.LicenseDialog.ShowFor(Lic, Scale, LicExitText, delegate { RestoreAllAndExit(); });
        }

        private void OnLicenseChanged()
        {
            // The tray tooltip carries the license status, so it is refreshed on every change.
            if (tray != null) tray.Text = TrayTip();
            if (Lic.Locked && !licShownLocked)
            {
                licShownLocked = true;
                ShowLicense();
            }
            else if (!Lic.Locked) licShownLocked = false;
            if (Lic.ShouldNagToday()) ShowLicense();
        }

        private string TrayTip()
        {
            string t = Name + " 更新:" + UpdatedText();
            if (Lic != null) t += "\n" + Lic.ShortStatus();
            // Kept within 63 characters, the length NotifyIcon.Text accepts on this framework.
            return t.Length <= 63 ? t : t.Substring(0, 63);
        }

        // ---- 對話方塊 ----

        public bool Confirm(string text)
        {
            // The topmost option keeps the box above the zones and the desktop, since no owner
            // window is passed. Yes returns true.
            return MessageBox.Show(text, Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1, (MessageBoxOptions)0x40000) == DialogResult.Yes;   // MB_TOPMOST
        }

        private void Info(string text)
        {
            MessageBox.Show(text, Name, MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, (MessageBoxOptions)0x40000);   // MB_TOPMOST
        }

        public void Notify(string text)
        {
            // Does nothing before BuildTray has run and in probe mode. Balloon failures are
            // ignored.
            if (tray == null) return;
            try { tray.ShowBalloonTip(5000, Name, text, ToolTipIcon.Info); }
            catch { }
        }

        public void ShowMenu(ContextMenuStrip m)
        {
            // The helper is made the foreground window before the menu is shown. ShowMenu pairs
            // that with MenuActive, which keeps the keyboard hook quiet until the menu closes.
            Native.SetForegroundWindow(helper.Handle);
            MenuActive = true;
            m.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e)
            {
                MenuActive = false;
                // Dispose is posted so that it runs after the Closed event has finished, not
                // inside it.
                helper.BeginInvoke((MethodInvoker)(() => m.Dispose()));
            };
            m.Show(Cursor.Position);
        }

        // ---- 模糊背景 ----

        public void RebuildBlur()
        {
            // Turning blur off clears the shared bitmap and re-renders every zone without it.
            if (!Cfg.blur) { WallBlur.Clear(); foreach (ZoneWindow z in zones) z.Render(); return; }
            // Only one build runs at a time. A request during a build is remembered and replayed
            // when the build completes.
            if (blurBuilding) { blurAgain = true; return; }
            blurBuilding = true;
            // The signature is recorded before the build starts. A wallpaper change during the
            // build therefore still shows up as a difference later.
            blurSig = WallBlur.Signature();   // 記下這次底圖是用哪張桌布做的
            var th = new Thread(delegate()
            {
                Rectangle area;
                Bitmap src = WallBlur.Build(out area);
                try
                {
                    helper.BeginInvoke((MethodInvoker)(() =>
                    {
                        blurBuilding = false;
                        // If blur was switched off while building, the new bitmap is dropped.
                        // Otherwise it goes to WallBlur.Swap and every zone re-renders.
                        if (!Cfg.blur) { if (src != null) src.Dispose(); return; }
                        if (src != null) WallBlur.Swap(src, area);
                        foreach (ZoneWindow z in zones) z.Render();
                        if (blurAgain) { blurAgain = false; RebuildBlur(); }
                    }));
                }
                catch { if (src != null) src.Dispose(); }
            });
            th.IsBackground = true;
            // The worker is a background STA thread, so it never keeps the process alive on exit.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        // 延後重建底圖，連續觸發只算一次
        public void BlurSoon(bool force)
        {
            if (!Cfg.blur || probe) return;
            // Force requests are ORed together. One forced call within the window makes the next
            // tick rebuild unconditionally.
            blurForce |= force;
            if (blurTimer == null)
            {
                blurTimer = new System.Windows.Forms.Timer();
                blurTimer.Interval = 900;
                blurTimer.Tick += delegate
                {
                    blurTimer.Stop();
                    // An unforced tick rebuilds only when the wallpaper signature differs from the
                    // one the current bitmap was made from.
                    bool f = blurForce || WallBlur.Signature() != blurSig;
                    blurForce = false;
                    if (f) RebuildBlur();
                };
            }
            blurTimer.Stop();
            blurTimer.Start();
        }

        // ---- 回收筒狀態 ----
        public int BinState;
        /// <summary>
        /// Registration id returned by Shell.WatchRecycleBin and passed back to UnwatchRecycleBin
        /// on exit. It is reset to 0 afterwards.
        /// </summary>
        private uint binWatch;
        private System.Windows.Forms.Timer binTimer;

        // 回收筒內容變了：稍等一下，在背景查一次狀態
        public void QueryBinSoon()
        {
            // Debounced to 700 ms. Shell.BinState runs on a thread-pool thread and the result
            // comes back to the UI thread.
            if (probe) return;
            if (binTimer == null)
            {
                binTimer = new System.Windows.Forms.Timer();
                binTimer.Interval = 700;
                binTimer.Tick += delegate
                {
                    binTimer.Stop();
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        int s = Shell.BinState();
                        try { helper.BeginInvoke((MethodInvoker)(() => ApplyBinState(s))); }
                        catch { }
                    });
                };
            }
            binTimer.Stop();
            binTimer.Start();
        }

        private void ApplyBinState(int s)
        {
            // A result of 0 is ignored, and an unchanged state causes no reload. Only zones with
            // HasBin are reloaded.
            if (s == 0 || s == BinState) return;
            BinState = s;
            foreach (ZoneWindow z in zones)
                if (z.HasBin) z.Reload();
        }

        // ---- 剪下 ----
        // 檔案本身沒有「已剪下」的屬性，用記憶中的集合來顯示

        public bool IsCut(string path) { return cutPaths.Count > 0 && cutPaths.Contains(path); }

        /// <summary>
        /// Replaces the whole cut set. Passing null clears it.
        /// </summary>
        public void SetCut(List<string> paths)
        {
            bool had = cutPaths.Count > 0;
            cutPaths.Clear();
            if (paths != null) foreach (string p in paths) cutPaths.Add(p);
            // Zones re-render only when cut marks appear or disappear. Clearing an already empty
            // set draws nothing.
            if (had || cutPaths.Count > 0)
                foreach (ZoneWindow z in zones) z.Render();
        }

        public void ClipboardChanged()
        {
            if (cutPaths.Count == 0) return;
            bool still = false;
            // The marks stay only while the clipboard still holds the "DeskZone.Cut" format. If
            // the clipboard is busy they stay untouched until the next change.
            try { still = Clipboard.ContainsData("DeskZone.Cut"); }
            catch { return; }   // 剪貼簿被佔用時不動
            if (!still) SetCut(null);
        }

        // 換成這個區域：其他區域的選取清掉
        public void Activate(ZoneWindow z)
        {
            // Selections elsewhere are cleared only when the active zone actually changes.
            // Re-activating the same zone keeps multi-item selections.
            if (ActiveZone != z)
                foreach (ZoneWindow w in zones)
                    if (w != z) w.ClearSelection();
            ActiveZone = z;
            // Making the helper the foreground window is what lets KeyHook route F2, Delete, Enter
            // and the Ctrl shortcuts to this zone.
            Native.SetForegroundWindow(helper.Handle);
        }

        public IntPtr MenuOwner()
        {
            // Returns the helper handle as owner for native menus, brought to the foreground first
            // like ShowMenu does.
            Native.SetForegroundWindow(helper.Handle);
            return helper.Handle;
        }

        private static string UpdatedText()
        {
            // Last-write date of the executable, formatted without leading zeros. It is empty if
            // the file cannot be read.
            try { return File.GetLastWriteTime(Application.ExecutablePath).ToString("yyyy-M-d"); }
            catch { return ""; }
        }

        // ---- 系統匣 ----

        private void BuildTray()
        {
            tray = new NotifyIcon();
            try
            {
                // The small icon comes from the executable's own icon. The generic application
                // icon is used if that fails.
                using (Icon ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                    tray.Icon = new Icon(ic, SystemInformation.SmallIconSize);
            }
            catch { tray.Icon = SystemIcons.Application; }
            tray.Text = Name + " 更新:" + UpdatedText();
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // The menu is rebuilt on every open, so check marks, the license line and the
                // backup list always match the current state.
                FillTrayMenu(tray.ContextMenuStrip);
                e.Cancel = false;
            };
            tray.MouseDoubleClick += delegate(object s, MouseEventArgs e)
            {
                // A left double-click on the tray icon toggles everything, desktop icons included,
                // not just the zones.
                if (e.Button == MouseButtons.Left) ToggleHidden();
            };
            tray.Visible = true;
        }

        /// <summary>
        /// Builds a menu item with a check state and an optional click handler. A null handler
        /// gives an item that does nothing.
        /// </summary>
        private static ToolStripMenuItem MI(string text, bool check, EventHandler onClick)
        {
            var it = new ToolStripMenuItem(text);
            it.Checked = check;
            if (onClick != null) it.Click += onClick;
            return it;
        }

        /// <summary>
        /// Disposes the items of a menu that is rebuilt, with their drop-downs and the bold fonts
        /// set on them; each item leaves the menu as it is disposed, measuring its text with its
        /// font as it goes, so a bold font is disposed only after its item.
        /// </summary>
        private static void DisposeItems(ToolStripItemCollection items)
        {
            ToolStripItem[] old = new ToolStripItem[items.Count];
            items.CopyTo(old, 0);
            foreach (ToolStripItem it in old)
            {
                ToolStripMenuItem sub = it as ToolStripMenuItem;
                if (sub != null && sub.HasDropDownItems) { DisposeItems(sub.DropDownItems); sub.DropDown.Dispose(); }
                Font bold = it.Font.Bold ? it.Font : null;
                it.Dispose();
                if (bold != null) bold.Dispose();
            }
        }

        private void FillTrayMenu(ContextMenuStrip m)
        {
            // Old items are disposed and cleared before rebuilding, because this runs on every
            // open.
            DisposeItems(m.Items);
            m.Items.Clear();
            if (Lic != null)
            {
                ToolStripMenuItem lic = MI(Lic.ShortStatus(), false, delegate { ShowLicense(); });
                // The license line is drawn bold red while locked, to draw the eye.
                if (Lic.Locked)
                {
                    lic.Font = new Font(lic.Font, FontStyle.Bold);
                    lic.ForeColor = Color.FromArgb(190, 50, 40);
                }
                m.Items.Add(lic);
                m.Items.Add(new ToolStripSeparator());
            }

            ToolStripMenuItem add = MI("新增區域（在桌面拖出範圍）", false, delegate { NewZoneInteractive(); });
            add.Font = new Font(add.Font, FontStyle.Bold);
            m.Items.Add(add);
            m.Items.Add(MI(Cfg.hidden ? "顯示全部" : "隱藏全部", false, delegate { ToggleHidden(); }));

            // True only with at least one zone and every zone locked. Clicking sets all zones to
            // the opposite, so with 3 zones and 2 locked the click locks all 3.
            bool allLocked = Cfg.zones.Count > 0;
            foreach (ZoneCfg z in Cfg.zones) if (!z.locked) allLocked = false;
            m.Items.Add(MI("全部鎖定（防止不小心拖動）", allLocked, delegate
            {
                foreach (ZoneCfg z in Cfg.zones) z.locked = !allLocked;
                foreach (ZoneWindow w in zones) w.Render();
                Save();
            }));

            // Same rule as locking: the item is checked only if every zone is collapsed, and
            // clicking collapses or expands them all together.
            bool allCollapsed = Cfg.zones.Count > 0;
            foreach (ZoneCfg z in Cfg.zones) if (!z.collapsed) allCollapsed = false;
            m.Items.Add(MI("全部收合成標題列", allCollapsed, delegate
            {
                foreach (ZoneWindow w in zones) w.SetCollapsed(!allCollapsed);
                Save();
            }));

            // 桌面分頁
            var pages = new ToolStripMenuItem("桌面分頁（目前：" + Ops.PageLabel(Cfg, Cfg.page) + "）");
            for (int i = 0; i < Cfg.pageCount; i++)
            {
                // A copy of i is taken for the click handler. A for-loop variable is shared across
                // iterations, so capturing i would make every item switch to pageCount.
                int p = i;
                int n = 0;
                foreach (ZoneCfg z in Cfg.zones)
                    if (z.page == p && (z.group == "" || z.tabActive)) n++;
                pages.DropDownItems.Add(MI(Ops.PageLabel(Cfg, p) + "（" + n + " 個區域）", p == Cfg.page,
                    delegate { SwitchPage(p); }));
            }
            pages.DropDownItems.Add(new ToolStripSeparator());
            pages.DropDownItems.Add(MI("新增一頁", false, delegate { AddPage(); }));
            pages.DropDownItems.Add(MI("幫目前這一頁取名字…", false, delegate { RenamePage(); }));
            ToolStripMenuItem del = MI("刪除目前這一頁…", false, delegate { DeletePage(); });
            del.Enabled = Cfg.pageCount > 1;
            pages.DropDownItems.Add(del);
            pages.DropDownItems.Add(new ToolStripSeparator());
            var hint = new ToolStripMenuItem("快速鍵：先點一下桌面，再按 PageUp／PageDown 換頁");
            hint.Enabled = false;
            pages.DropDownItems.Add(hint);
            m.Items.Add(pages);

            // 版面備份與還原
            var backups = new ToolStripMenuItem("版面備份與還原");
            backups.DropDownItems.Add(MI("備份目前的版面", false, delegate
            {
                try
                {
                    Save();
                    Notify("版面已備份：" + LayoutBackup.Label(LayoutBackup.Save(Cfg, "手動")));
                }
                catch (Exception ex) { Notify("備份失敗：" + ex.Message); }
            }));
            // Backups are listed fresh on each open. Each one gets a submenu to restore, rename or
            // delete it.
            List<string> list = LayoutBackup.List();
            if (list.Count > 0) backups.DropDownItems.Add(new ToolStripSeparator());
            foreach (string q in list)
            {
                string f = q;
                var one = new ToolStripMenuItem(LayoutBackup.Label(f));
                one.DropDownItems.Add(MI("還原到這個版面", false, delegate { RestoreLayout(f); }));
                one.DropDownItems.Add(MI("改名…", false, delegate { RenameBackup(f); }));
                one.DropDownItems.Add(MI("刪除", false, delegate { DeleteBackup(f); }));
                one.MouseUp += delegate(object s, MouseEventArgs e)
                {
                    // A right-click on a backup opens its submenu as well, because a right-click
                    // would otherwise do nothing on an item without a click handler.
                    if (e.Button == MouseButtons.Right) one.ShowDropDown();
                };
                backups.DropDownItems.Add(one);
            }
            if (list.Count > 0)
            {
                backups.DropDownItems.Add(new ToolStripSeparator());
                backups.DropDownItems.Add(MI("全部刪除…", false, delegate { DeleteAllBackups(); }));
            }
            m.Items.Add(backups);

            m.Items.Add(MI("游標移到收合的區域上自動展開", Cfg.hoverPeek, delegate
            {
                Cfg.hoverPeek = !Cfg.hoverPeek;
                Save();
            }));
            m.Items.Add(MI("模糊背景（區域底下的桌布變成毛玻璃）", Cfg.blur, delegate
            {
                Cfg.blur = !Cfg.blur;
                Save();
                RebuildBlur();
            }));
            m.Items.Add(MI("無框模式：只顯示圖示（外框與底色全部隱藏）", Cfg.frameless, delegate
            {
                Cfg.frameless = !Cfg.frameless;
                Save();
                foreach (ZoneWindow w in zones) w.Render();
            }));
            m.Items.Add(MI("捷徑圖示顯示小箭頭", Cfg.linkArrow, delegate
            {
                Cfg.linkArrow = !Cfg.linkArrow;
                Save();
                foreach (ZoneWindow w in zones) w.Render();
            }));
            m.Items.Add(new ToolStripSeparator());

            // The autostart state is read when the menu is built. Clicking sets the opposite of
            // what was shown.
            bool auto = AutostartOn();
            m.Items.Add(MI("開機自動啟動", auto, delegate { SetAutostart(!auto); }));
            m.Items.Add(MI("雙擊桌面空白處隱藏／顯示全部", Cfg.dblClickHide, delegate
            {
                Cfg.dblClickHide = !Cfg.dblClickHide;
                UpdateHook();
                Save();
            }));
            m.Items.Add(MI("連按兩下 Esc 只隱藏／顯示區域（桌面圖示不動）", Cfg.escHide, delegate
            {
                Cfg.escHide = !Cfg.escHide;
                Save();
            }));
            m.Items.Add(MI("隱藏時連桌面圖示一起藏", Cfg.hideDesktopIcons, delegate
            {
                Cfg.hideDesktopIcons = !Cfg.hideDesktopIcons;
                ApplyDesktopIcons();
                Save();
            }));
            m.Items.Add(MI("開啟區域資料夾", false, delegate
            {
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Paths.Store + "\""); }
                catch { }
            }));
            m.Items.Add(MI("快捷鍵說明", false, delegate { HotkeyHelp.Open(Scale); }));

            var theme = new ToolStripMenuItem("版面顏色（目前：" + XyTheme.P.Name + "）");
            for (int v = 0; v < XyTheme.All.Length; v++)
            {
                // Per-iteration copy for the handler, for the same reason as the page items.
                int t = v;
                theme.DropDownItems.Add(MI(XyTheme.All[v].Name, v == XyTheme.Index, delegate
                {
                    XyTheme.Save(t);
                    HotkeyHelp.Repaint();
                }));
            }
            m.Items.Add(theme);
            m.Items.Add(MI("關於", false, delegate { About(); }));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MI("全部解散並結束（圖示全部搬回桌面）", false, delegate { RestoreAllAndExit(); }));
            m.Items.Add(MI("結束", false, delegate { ExitAsk(); }));
        }

        // ---- 隱藏／顯示 ----

        private void ToggleHidden()
        {
            // Used by the tray, desktop double-clicks and new-zone paths: hides or shows the
            // zones, and also the desktop icons when that setting is on.
            ToggleHidden(false);
        }

        private void ToggleHidden(bool zonesOnly)
        {
            // Calls within 500 ms of the previous toggle are dropped, so one gesture cannot toggle
            // twice.
            if ((DateTime.Now - lastToggle).TotalMilliseconds < 500) return;
            lastToggle = DateTime.Now;
            Cfg.hidden = !Cfg.hidden;
            // The zones-only flag is only true while hidden. Showing again always clears it.
            hiddenZonesOnly = Cfg.hidden && zonesOnly;
            ApplyVisibility();
            ApplyDesktopIcons();
            if (!Cfg.hidden)
            {
                // On show, zones are raised now and again after 400 ms, in case other windows came
                // up over them in between.
                foreach (ZoneWindow z in zones) z.Raise();
                raiseTimer.Stop();
                raiseTimer.Start();
            }
            Save();
        }

        // 隱藏時連桌面圖示一起藏；只還原我們自己藏起來的
        private void ApplyDesktopIcons()
        {
            try
            {
                IntPtr host = Desktop.FindHost();
                if (host == IntPtr.Zero) return;
                IntPtr list = Native.FindWindowEx(host, IntPtr.Zero, "SysListView32", null);
                if (list == IntPtr.Zero) return;
                bool visible = Native.IsWindowVisible(list);
                // Desktop icons should be hidden only in a full hide with the setting on, and
                // never in a zones-only hide.
                bool hide = Cfg.hidden && Cfg.hideDesktopIcons && !hiddenZonesOnly;
                bool toggle = false;
                // The command below flips the icon state instead of setting it, so it is only sent
                // when the current visibility differs from the wanted one.
                if (hide && visible)
                {
                    toggle = true;
                    Cfg.iconsHiddenByUs = true;
                }
                else if (!hide && !visible && Cfg.iconsHiddenByUs)
                {
                    toggle = true;
                    Cfg.iconsHiddenByUs = false;
                }
                else if (!hide && visible) Cfg.iconsHiddenByUs = false;
                if (!toggle) return;
                IntPtr r;
                // WM_COMMAND 0x7402：切換「顯示桌面圖示」
                Native.SendMessageTimeout(host, 0x0111, new IntPtr(0x7402), IntPtr.Zero,
                    Native.SMTO_ABORTIFHUNG, 1000, out r);
            }
            catch (Exception ex) { Program.LogError(ex); }
        }

        private void About()
        {
            // Shows the storage and config paths, plus the license status and request code when a
            // license gate exists.
            Info(Name + "\n更新:" + UpdatedText()
                + "\n\n在桌面圈出區域，把圖示拖進去。\n區域裡的圖示不歸 Windows 桌面管，自動排列、重新排序都不會把它們弄亂。"
                + "\n\n區域裡的檔案實際放在：\n" + Paths.Store
                + "\n\n設定檔（區域的位置與外觀）：\n" + Paths.ConfigFile + "\n\n"
                + (Lic != null
                    ? Lic.ShortStatus() + "\n申請碼：" + Lic.Id.Code + (Lic.LicId != "" ? "\u3000授權編號：" + Lic.LicId : "") + "\n\n"
                    : "")
                + "https://desktop-tools.example");
        }

        private void FirstRun()
        {
            Info("歡迎使用 " + Name + "\n\n1. 等一下畫面會變暗，按住滑鼠左鍵拖出一個範圍，就是一個區域。\n2. 把桌面上的圖示拖進區域裡。\n3. 拖標題列可以移動，拖邊緣可以改大小，在區域上按右鍵有更多功能。\n\n之後要再新增區域：在右下角系統匣的圖示上按右鍵。");
            // Autostart is offered only on the first run. askedAutostart is set whatever the
            // answer, so the question never comes back.
            if (Confirm("要讓它開機自動啟動嗎？（建議選「是」）\n\n區域裡的圖示是這支程式畫出來的，程式沒開的時候在桌面上看不到。"))
                SetAutostart(true);
            Cfg.askedAutostart = true;
            Save();
            // A first run with no zones goes straight into drawing the first zone.
            if (Cfg.zones.Count == 0) NewZoneInteractive();
        }

        // 在桌面拖出範圍新增一個區域
        public void NewZoneInteractive()
        {
            if (GuardLocked()) return;
            // drawing blocks re-entry, and it also keeps the watchdog, hooks and inbox idle while
            // the overlay is open.
            if (drawing) return;
            drawing = true;
            Rectangle r;
            try
            {
                using (var overlay = new DrawOverlay(Scale))
                {
                    if (overlay.ShowDialog() != DialogResult.OK) return;
                    r = overlay.Result;
                }
            }
            finally { drawing = false; }

            ZoneCfg c = Ops.NewZone(Cfg, r);
            Directory.CreateDirectory(Paths.ZoneDir(c));
            Cfg.zones.Add(c);
            // If everything was hidden, it is shown again so the new zone is visible at once.
            if (Cfg.hidden) ToggleHidden();
            Save();
            // With no windows yet, Host is looked up again, because the watchdog does nothing
            // while there are no zones and Host may be out of date.
            if (zones.Count == 0)
                Host = forceTopLevel ? IntPtr.Zero : Desktop.FindHost();
            var w = new ZoneWindow(this, c, Host);
            zones.Add(w);
            w.RenameZone();
        }

        public List<Rectangle> OtherZoneRects(ZoneWindow self, List<ZoneWindow> alsoSkip)
        {
            var list = new List<Rectangle>();
            // Returns the screen rectangles of the other visible zones, minus self and anything in
            // alsoSkip. It is empty while hidden.
            if (Cfg.hidden) return list;
            foreach (ZoneWindow z in zones)
                if (z != self && ShouldShow(z.Cfg) && (alsoSkip == null || !alsoSkip.Contains(z)))
                    list.Add(z.ScreenRect);
            return list;
        }

        public static List<Rectangle> WorkAreas()
        {
            var list = new List<Rectangle>();
            // One entry per monitor, using working areas so taskbars are left out.
            foreach (Screen s in Screen.AllScreens) list.Add(s.WorkingArea);
            return list;
        }

        // 緊貼在 top 底下、會跟著一起移動的區域（沒鎖定、正在顯示的）
        public List<ZoneWindow> ZonesAttachedBelow(ZoneWindow top)
        {
            // Candidates are top at index 0 plus every other unlocked, visible zone.
            // Ops.AttachedBelow works on parallel rectangles and returns indices into cand.
            var cand = new List<ZoneWindow>();
            var rects = new List<Rectangle>();
            cand.Add(top);
            rects.Add(top.ScreenRect);
            foreach (ZoneWindow z in zones)
            {
                if (z != top && !z.Cfg.locked && ShouldShow(z.Cfg))
                {
                    cand.Add(z);
                    rects.Add(z.ScreenRect);
                }
            }
            // At a Scale of 1.5 the allowed gap is round(6) = 6 px and the tolerance is ceil(3) =
            // 3 px.
            int gap = (int)Math.Round(ZoneWindow.SnapGap * Scale);
            var result = new List<ZoneWindow>();
            foreach (int i in Ops.AttachedBelow(rects, 0, gap, (int)Math.Ceiling(2f * Scale)))
                result.Add(cand[i]);
            return result;
        }

        // ---- 區域自動收納 ----
        // 監看桌面上新出現的檔案，安靜一段時間後搬進負責這一類的區域。
        private readonly Dictionary<string, DateTime> inboxFirst = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// inboxFirst holds when each desktop path was first seen and inboxLast when it last
        /// changed. Both are only touched on the UI thread, and a path is forgotten from both
        /// together.
        /// </summary>
        private readonly Dictionary<string, DateTime> inboxLast = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File names, not full paths, that this program moved onto the desktop, with the time of
        /// the move. They are read under a lock.
        /// </summary>
        private readonly Dictionary<string, DateTime> recentOut = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private FileSystemWatcher deskWatcher;
        private System.Windows.Forms.Timer inboxTimer;

        // 這支程式自己把檔案搬回桌面的時候記下來。
        // 「全部解散」會把裡面的檔案全部搬回桌面；要是這時候還在監看中，又會被自己
        // 原路搬回區域裡。
        public void NoteOut(string fileName)
        {
            // Only the file name is kept, so a file of that name appearing on the desktop is
            // recognised whatever folder it came from.
            if (string.IsNullOrEmpty(fileName)) return;
            lock (recentOut) recentOut[Path.GetFileName(fileName)] = DateTime.Now;
        }
        private bool WasMovedOut(string fileName)
        {
            DateTime t;
            lock (recentOut)
                return recentOut.TryGetValue(fileName, out t) && (DateTime.Now - t).TotalSeconds < 60;
        }

        public void SetCollect(ZoneCfg target, string category, bool on)
        {
            // A null category clears all of target's categories. Otherwise Ops updates the zone
            // list, then watching starts or stops to match.
            if (category == null) target.collect.Clear();
            else Ops.SetCollect(Cfg.zones, target, category, on);
            UpdateInbox();
            Save();
        }

        private void UpdateInbox()
        {
            bool any = false;
            // The inbox runs only while at least one zone collects something.
            foreach (ZoneCfg z in Cfg.zones) if (z.collect.Count > 0) { any = true; break; }
            if (!any)
            {
                // With nothing to collect, the watcher is disposed and pending entries are
                // dropped, so turning collection back on starts fresh.
                if (deskWatcher != null) { try { deskWatcher.Dispose(); } catch { } deskWatcher = null; }
                if (inboxTimer != null) inboxTimer.Stop();
                inboxLast.Clear();
                inboxFirst.Clear();
                return;
            }
            if (inboxTimer == null)
            {
                inboxTimer = new System.Windows.Forms.Timer();
                inboxTimer.Interval = 1000;
                inboxTimer.Tick += delegate { InboxTick(); };
            }
            inboxTimer.Start();
            // The watcher is created only once. If creating it fails it stays null, and the next
            // UpdateInbox tries again.
            if (deskWatcher != null) return;
            try
            {
                // 監看桌面本身（檔案直接落在這裡）
                deskWatcher = new FileSystemWatcher(Paths.Desktop);
                deskWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                deskWatcher.Created += delegate(object s, FileSystemEventArgs e) { InboxEvent(e.FullPath, null, true); };
                deskWatcher.Changed += delegate(object s, FileSystemEventArgs e) { InboxEvent(e.FullPath, null, false); };
                deskWatcher.Renamed += delegate(object s, RenamedEventArgs e) { InboxEvent(e.FullPath, e.OldFullPath, false); };
                deskWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex) { Program.LogError(ex); deskWatcher = null; }
        }

        private void InboxEvent(string path, string oldPath, bool created)
        {
            try
            {
                // Watcher events come on a worker thread. Posting to the UI thread keeps both
                // dictionaries single-threaded.
                helper.BeginInvoke((MethodInvoker)(() =>
                {
                    DateTime now = DateTime.Now;
                    if (oldPath != null)
                    {
                        DateTime first;
                        // A rename carries the first-seen time over to the new path only for paths
                        // already tracked. Untracked renames are ignored.
                        if (!inboxFirst.TryGetValue(oldPath, out first)) return;
                        inboxFirst.Remove(oldPath); inboxLast.Remove(oldPath);
                        inboxFirst[path] = first;
                        inboxLast[path] = now;
                        return;
                    }
                    if (created)
                    {
                        // A repeated create keeps the original first-seen time and only refreshes
                        // the last-event time.
                        if (!inboxFirst.ContainsKey(path)) inboxFirst[path] = now;
                        inboxLast[path] = now;
                    }
                    else if (inboxFirst.ContainsKey(path)) inboxLast[path] = now;
                }));
            }
            catch { }
        }

        private static bool FileIsFree(string path)
        {
            // Folders always count as free. Files must open with no sharing, which fails while
            // another process still has them open.
            if (Directory.Exists(path)) return true;
            try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { } return true; }
            catch { return false; }
        }

        private void InboxTick()
        {
            // Nothing runs while there are no entries or while a zone is being drawn.
            if (inboxFirst.Count == 0 || drawing) return;
            if (Locked) return;   // 自動收納也算「把檔案放進區域」，沒授權時先不動
            DateTime now = DateTime.Now;
            var touched = new Dictionary<ZoneWindow, int>();
            // Iterates over a copy of the keys, because entries are removed inside the loop.
            foreach (string full in new List<string>(inboxFirst.Keys))
            {
                bool remove = false;
                try
                {
                    string fn = Path.GetFileName(full);
                    // Entries are dropped when the file is gone, when more than 10 minutes have
                    // passed since it was first seen, or when this program just moved it out
                    // itself.
                    if (!Ops.Exists(full) || (now - inboxFirst[full]).TotalMinutes > 10 || WasMovedOut(fn))
                    {
                        remove = true;
                    }
                    else
                    {
                        FileAttributes attr = File.GetAttributes(full);
                        bool hidden = (attr & (FileAttributes.Hidden | FileAttributes.System)) != 0;
                        string kind = Ops.InboxCategory(fn, (attr & FileAttributes.Directory) != 0, hidden);
                        // 捷徑安靜 2 秒、其他安靜 8 秒才搬
                        double quiet = (kind == "link") ? 2.0 : 8.0;
                        // "wait" entries and null categories are never routed. The index refers to
                        // Cfg.zones and is mapped back to that zone's window.
                        int idx = (kind == null || kind == "wait") ? -1 : Ops.InboxRoute(Cfg.zones, kind);
                        ZoneWindow target = null;
                        if (idx >= 0)
                            foreach (ZoneWindow z in zones) if (z.Cfg == Cfg.zones[idx]) target = z;
                        if (kind == null) remove = true;
                        else if (kind != "wait")   // wait：先掛著不搬
                        {
                            if (target == null) remove = true;
                            else if ((now - inboxLast[full]).TotalSeconds >= quiet && FileIsFree(full))
                            {
                                bool clash;
                                Ops.MoveTo(full, Paths.ZoneDir(target.Cfg), out clash);
                                int c;
                                touched.TryGetValue(target, out c);
                                // Counts moved files per window so each zone gets one Collected
                                // call with its total after the loop.
                                touched[target] = c + 1;
                                remove = true;
                            }
                        }
                    }
                }
                catch (Exception ex) { Program.LogError(ex); remove = true; }
                if (remove) { inboxFirst.Remove(full); inboxLast.Remove(full); }
            }
            foreach (var kv in touched) kv.Key.Collected(kv.Value);
        }

        // ---- 版面備份 ----

        // 幫一份備份改名
        private void RenameBackup(string file)
        {
            Point at = Cursor.Position;
            int w = (int)(280 * Scale);
            Rectangle wa = Screen.FromPoint(at).WorkingArea;
            // The box is centred on the cursor, clamped to that screen's working area, and placed
            // 40 px scaled above the cursor but never above the top of the working area.
            int nx = Math.Max(wa.Left, Math.Min(wa.Right - w, at.X - w / 2));
            int ny = Math.Max(wa.Top, at.Y - (int)(40 * Scale));
            string name = InputPopup.Ask(new Rectangle(nx, ny, w, (int)(30 * Scale)),
                LayoutBackup.IsNamed(file) ? LayoutBackup.Kind(file) : "");
            // A cancelled or blank name leaves the backup as it was.
            if (name == null || name.Trim().Length == 0) return;
            try
            {
                string done = LayoutBackup.Rename(file, name.Trim());
                // Rename returning null means the name was rejected or already taken, and the user
                // is told.
                if (done == null) Notify("改名失敗：名字不能用，或已經有同名的備份。");
            }
            catch (Exception ex) { Notify("改名失敗：" + ex.Message); }
        }


        // 刪除一份備份
        private void DeleteBackup(string file)
        {
            if (!Confirm("要刪除這份版面備份嗎？\n\n" + LayoutBackup.Label(file)
                + "\n\n只刪這份備份，目前的版面不受影響。"))
                return;
            // Only the backup file is deleted. The config and the zones are not touched.
            try { File.Delete(file); }
            catch (Exception ex) { Notify("刪不掉：" + ex.Message); }
        }

        // 「版面備份與還原」底下的「全部刪除」
        private void DeleteAllBackups()
        {
            List<string> list = LayoutBackup.List();
            if (list.Count == 0) return;
            int named = 0;
            // Named backups are counted so the confirmation can warn that they will go too.
            foreach (string f in list) if (LayoutBackup.IsNamed(f)) named++;
            if (!Confirm("要刪除全部 " + list.Count + " 份版面備份嗎？"
                + (named > 0 ? "\n\n其中 " + named + " 份是你取過名字的，也會一起刪掉。" : "")
                + "\n\n只刪備份，目前的版面不受影響。刪掉之後就沒辦法還原到這些版面了。"))
                return;
            int fail = 0;
            foreach (string f in list)
            {
                try { File.Delete(f); }
                catch { fail++; }
            }
            // Failures are counted and reported instead of stopping the loop.
            Notify(fail == 0 ? "已刪除 " + list.Count + " 份版面備份。" : "刪除了 " + (list.Count - fail) + " 份，有 " + fail + " 份刪不掉。");
        }

        // 還原到指定一份備份。
        // 是「回到那個版面」，不是「把備份裡的區域貼進來」：區域照備份的樣子重排，
        // 但還存在的區域裡的圖示不會動。
        private void RestoreLayout(string file)
        {
            // The steps are: load, count zones that would be recreated, confirm, back up the
            // current layout, recreate missing zones, apply the layout, then rebuild windows,
            // icons and inbox.
            if (GuardLocked()) return;
            AppCfg old = LayoutBackup.Load(file);
            // An unreadable backup stops here before anything is changed.
            if (old == null) { Notify("這份備份讀不出來。"); return; }

            int lost = Ops.CountMissingZones(Cfg, old);
            if (!Confirm("要把版面還原到 " + LayoutBackup.Label(file) + " 的樣子嗎？\n\n"
                + "會還原：每個區域的位置、大小、顏色、圖示與文字大小、鎖定與收合狀態。\n"
                + "不會動：還存在的區域裡的圖示、區域名稱、備份之後才新增的區域。\n"
                + (lost > 0 ? "\n這份備份裡有 " + lost + " 個區域現在已經被解散了，會重新建回來，\n並把它們當時裝的圖示從桌面搬回去（桌面上找不到的就略過）。\n" : "")
                + "\n目前的版面會先自動備份一份，還原後不滿意可以再換回來。"))
                return;

            // 先留底
            if (Cfg.zones.Count > 0)
                try { LayoutBackup.Save(Cfg, "自動"); }
                catch (Exception ex) { Program.LogError(ex); }

            int rb = 0, mv = 0, made = 0;
            // mv receives the number of icons moved back and rb the number not found on the
            // desktop. If recreating fails, the layout is still applied to the zones that exist.
            try { made = Ops.RestoreMissingZones(Cfg, old, out mv, out rb); }
            catch (Exception ex) { Program.LogError(ex); Notify("重建區域時出錯：" + ex.Message); }
            int applied = Ops.ApplyLayout(Cfg, old);
            // Restoring always leaves the zones visible.
            if (Cfg.hidden) Cfg.hidden = false;
            Save();
            BuildWindows();
            ApplyDesktopIcons();
            UpdateInbox();
            // The user gets a message even when nothing applied, so a restore never ends without a
            // message.
            if (applied == 0) { Notify("這份備份裡沒有可以還原的區域。"); return; }
            if (made > 0)
                Notify("已還原 " + applied + " 個區域，其中 " + made + " 個是重新建回來的，搬回 "
                    + mv + " 個圖示" + (rb > 0 ? "；有 " + rb + " 個在桌面上找不到，已略過。" : "。"));
            else
                Notify("已還原 " + applied + " 個區域的版面。");
        }

        // ---- 把一個區域的樣式套用到其他區域 ----
        // 只動「怎麼看」，不動每個區域的內容與位置
        public void ApplyStyleToAll(ZoneWindow src)
        {
            // With only one zone there is nothing to apply the style to.
            if (zones.Count < 2) { Notify("目前只有這一個區域。"); return; }
            if (!Confirm("要把「" + src.Cfg.name + "」的樣式套用到其他 " + (zones.Count - 1) + " 個區域嗎？"
                + "\n\n會套用：顏色、底色不透明度、圖示大小、文字大小、標題文字大小。"
                + "\n不會動：位置、大小、名稱、排列方式、鎖定與收合狀態。"))
                return;
            // The current layout is backed up first, so the change can be undone through layout
            // backups.
            try { LayoutBackup.Save(Cfg, "自動"); } catch (Exception ex) { Program.LogError(ex); }
            // The icon size comes from the window's live value, while the other style fields are
            // copied from src.Cfg.
            int iSize = src.IconSizeNow;
            foreach (ZoneWindow z in zones)
            {
                if (z == src) continue;
                ZoneCfg c = z.Cfg;
                c.color = src.Cfg.color;
                c.body = src.Cfg.body;
                c.accent = src.Cfg.accent;
                c.alpha = src.Cfg.alpha;
                c.fontSize = src.Cfg.fontSize;
                c.titleSize = src.Cfg.titleSize;
                c.iconSize = iSize;
                z.Reload();
            }
            Save();
        }

        public void RemoveZone(ZoneWindow w)
        {
            // The zone is taken out of both lists before Normalize, so the remaining configs are
            // normalized without it.
            zones.Remove(w);
            Cfg.zones.Remove(w.Cfg);
            if (ActiveZone == w) ActiveZone = null;
            Ops.Normalize(Cfg);
            ApplyVisibility();
            foreach (ZoneWindow z in zones) z.Render();
            UpdateInbox();
            Save();
            // Disposal is posted so the window is not destroyed while the current call, which may
            // have come from one of its own handlers, is still running.
            helper.BeginInvoke((MethodInvoker)(() =>
            {
                try { w.Dispose(); }
                catch { }
            }));
        }

        // ---- 全部解散並結束 ----
        // 所有區域裡的圖示搬回桌面；搬不回的列出來，配置檔留著
        private void RestoreAllAndExit()
        {
            // Exit path that tries to move every file back to the desktop. A zone that cannot be
            // fully emptied is kept, together with its config.
            if (!Confirm("要解散所有區域並結束程式嗎？\n\n所有區域裡的圖示都會搬回桌面（不會刪除），開機自動啟動也會一併取消。"
                 + "\n\n解散前會自動留一份版面備份。之後想恢復，重新開啟程式，"
                 + "\n從系統匣的「版面備份與還原」選那一份，區域和圖示就會回來。"))
                return;

            // 先留一份版面備份，之後才能用「還原版面」找回來
            if (Cfg.zones.Count > 0)
                try { Save(); LayoutBackup.Save(Cfg, "自動"); }
                catch (Exception ex) { Program.LogError(ex); }

            var skipped = new List<string>();
            // 搬得完的區域就拆掉；搬不完的留著
            foreach (ZoneWindow z in new List<ZoneWindow>(zones))
            {
                var miss = z.MoveAllToDesktop();
                // Only a zone with no leftover files loses its config and window. Any zone with
                // leftovers stays in Cfg and reappears on the next start.
                if (miss.Count == 0) { zones.Remove(z); Cfg.zones.Remove(z.Cfg); z.Dispose(); }
                else skipped.AddRange(miss);
            }
            Save();
            // Dissolving also turns autostart off.
            SetAutostart(false);

            if (skipped.Count > 0)
            {
                // 跳過的檔案還在區域資料夾裡 → 配置檔留著，下次開啟就又出來
                Info("有 " + skipped.Count + " 個搬不回桌面，還留在：\n" + Paths.Store
                    + "\n\n" + string.Join("\n", skipped.GetRange(0, Math.Min(8, skipped.Count)).ToArray()));
            }
            else purge = true;
            ExitNow();
        }

        private void ExitAsk()
        {
            // Confirmation is only needed when zones exist, since they disappear until the next
            // start.
            if (Cfg.zones.Count > 0
                && !Confirm("結束之後，區域和裡面的圖示會暫時從桌面消失，下次開啟程式就會回來。\n\n（檔案都還在 " + Paths.Store + "）\n\n要結束嗎？"))
                return;
            ExitNow();
        }

        public void ExitNow()
        {
            // Timers and hooks stop first so no callback runs into half-disposed windows during
            // teardown.
            watchdog.Stop();
            saveTimer.Stop();
            if (hook != IntPtr.Zero) { Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
            if (keyHook != IntPtr.Zero) { Native.UnhookWindowsHookEx(keyHook); keyHook = IntPtr.Zero; }
            if (deskWatcher != null) { try { deskWatcher.Dispose(); } catch { } deskWatcher = null; }
            if (inboxTimer != null) inboxTimer.Stop();
            // Unwatching happens whatever the state, and binWatch is zeroed afterwards.
            Shell.UnwatchRecycleBin(binWatch); binWatch = 0;

            // 結束前把我們藏起來的桌面圖示放回來，隱藏狀態本身照舊
            if (!probe && Cfg.iconsHiddenByUs)
            {
                // Icons hidden by this program are shown again by applying with hidden false.
                // Cfg.hidden is then put back, so the flag itself is saved unchanged.
                bool was = Cfg.hidden;
                Cfg.hidden = false;
                ApplyDesktopIcons();
                Cfg.hidden = was;
            }

            if (purge)
            {
                // 真的刪掉配置檔：下次開啟也不會復原這次的區域
                try
                {
                    // The config and its temporary file are deleted. The storage folder goes only
                    // when it is empty, and errors are ignored.
                    File.Delete(Paths.ConfigFile);
                    File.Delete(Paths.ConfigFile + ".tmp");
                    if (Directory.GetFileSystemEntries(Paths.Store).Length == 0)
                        Directory.Delete(Paths.Store);
                }
                catch { }
            }
            else if (!probe) Save();

            // The tray icon is hidden before disposal so it does not stay in the tray after the
            // process ends.
            if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            foreach (ZoneWindow z in zones)
                try { z.Dispose(); } catch { }
            zones.Clear();
            // Ends this application context's message loop, which lets the program exit.
            ExitThread();
        }
    }
}
