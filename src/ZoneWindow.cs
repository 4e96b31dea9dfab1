/*
 * Shows one desktop zone as a movable, resizable box. It lists the entries of the zone's folder,
 * draws everything itself into a premultiplied 32-bit bitmap and pushes that bitmap to a layered
 * window with UpdateLayeredWindow, so the box can be partly transparent. A FileSystemWatcher and
 * the drop, paste, rename and delete handlers all end in Reload. Reload rebuilds the item list
 * from disk, prunes the selection and rewrites Cfg.order, then calls Render. Mouse handlers run a
 * small state machine (Move, Resize, Band, plus a pending item drag), and drops and pastes share
 * BringIn. Because items is replaced on every Reload, selection, rename targets and click targets
 * are held as paths rather than indexes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DeskZone
{
    // 一個可以移動、縮放的透明區域。
    // 圖示與文字由這個視窗自己畫出來，整張圖再透過 UpdateLayeredWindow 貼上去（可以半透明）。
    public class ZoneWindow : Control
    {
        /// <summary>
        /// Reload cuts the ordered list to this many entries and counts the rest in more, which the
        /// title then reports; for example, 520 entries leave 500 shown and more = 20.
        /// </summary>
        public const int MaxItems = 500; // 一個區域最多列這麼多
        // ---- 視窗邊緣命中 ----
        private const int EL = 1, ER = 2, ET = 4, EB = 8;

        // ---- 拖放的識別標記 ----
        private const string DragTag = "DeskZone.SourceZone";
        /// <summary>
        /// Shell clipboard format read as a MemoryStream. OnDragEnter checks it for virtual items,
        /// and OnDragDrop builds shortcuts from it when there is no usable file list.
        /// </summary>
        private const string IdListFormat = "Shell IDList Array";

        // ---- 吸附 ----
        public const int SnapDistance = 10; // 多近才吸（邏輯像素）
        /// <summary>
        /// Both snap values are logical pixels; OnMouseMove scales them with S before handing them
        /// to Ops.SnapMove and Ops.SnapDelta.
        /// </summary>
        public const int SnapGap = 4;       // 吸上去後留多大的縫（好看）

        // ---- 大小上下限 ----
        public const int TitleMin = 9, TitleMax = 28, TitleDefault = 13;
        /// <summary>
        /// IconStep is the step of the menu's enlarge/shrink entries; SetIconSize clamps every
        /// request to IconMin..IconMax.
        /// </summary>
        public const int IconMin = 16, IconMax = 128, IconStep = 4;
        /// <summary>
        /// FontDefault is also the point where cells start to widen: CellW adds 3 logical pixels
        /// for every font size above 12.
        /// </summary>
        public const int FontMin = 9, FontMax = 28, FontDefault = 12;

        // 滑鼠在收合區域上停多久（毫秒）才展開／移開後靜置多久才收回，避免閃爍
        private const int PeekOpenMs = 100, PeekCloseMs = 450;

        /// <summary>
        /// Recomputed on every Reload; when true, entering the box asks the app to refresh the
        /// bin's state so its icon key can change.
        /// </summary>
        private bool hasBin; // 這個區域裡有沒有資源回收筒的捷徑
        /// <summary>
        /// Zero when everything fits; TabText and the title line show it in place of the collapsed
        /// count.
        /// </summary>
        private int more;    // 因為超過 MaxItems 而沒放進來的個數（提醒使用者）
        public bool HasBin { get { return hasBin; } }

        /// <summary>
        /// Action codes passed to KeyAction by whatever handles keyboard shortcuts for the zone.
        /// </summary>
        public const int KeyDelete = 1;
        public const int KeyRename = 2;
        public const int KeyOpen = 3;
        public const int KeySelectAll = 4;
        public const int KeyClear = 5;
        public const int KeyCopy = 6;
        public const int KeyCut = 7;
        public const int KeyPaste = 8;
        public const int KeyTabLeft = 9;
        public const int KeyTabRight = 10;
        /// <summary>
        /// Put on the clipboard together with the zone id only when cutting; Paste itself decides
        /// move or copy from Preferred DropEffect.
        /// </summary>
        private const string CutMarker = "DeskZone.Cut"; // 剪下的記號：貼一次就清掉

        // ---------------------------------------------------------------
        // 狀態
        // ---------------------------------------------------------------
        public readonly ZoneCfg Cfg;
        /// <summary>
        /// Result of the last UpdateLayeredWindow call; false means the window did not receive the
        /// new image.
        /// </summary>
        public bool RenderOk;

        private readonly App app;
        /// <summary>
        /// IntPtr.Zero means the box is a top-level popup; otherwise it is created as a child of
        /// this window.
        /// </summary>
        private readonly IntPtr host;           // 疊在桌面上時的父視窗
        /// <summary>
        /// Fixed at construction; picks the window style, z-order handling and coordinate
        /// conversion in ApplyBounds.
        /// </summary>
        private readonly bool child;
        /// <summary>
        /// Replaced as a whole by Reload, so an index into it is only good until the next reload;
        /// that is why pending actions remember paths.
        /// </summary>
        private List<Item> items = new List<Item>();
        private int scrollY;
        private int hover = -1;
        /// <summary>
        /// -1 means no insertion line is drawn; otherwise the drop lands before the item at this
        /// index, and items.Count means after the last one.
        /// </summary>
        private int insertMark = -1;            // 拖放時顯示插入線位置：0..items.Count
        /// <summary>
        /// Selected paths compared case-insensitively; Reload keeps only the paths that are still
        /// listed.
        /// </summary>
        private readonly HashSet<string> sel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string anchor;                  // Shift 選取的錨點
        /// <summary>
        /// Set when a press lands on an item that is already part of a multi-selection; OnMouseUp
        /// narrows the selection to it if no drag started.
        /// </summary>
        private string collapseTo;              // 按住要拖多個、但放開還沒拖動時：鬆手後改選單筆
        private bool bandMoved;
        /// <summary>
        /// Content coordinates: x from the content's left edge, y from its top plus scrollY, so the
        /// band stays attached to the items while scrolling.
        /// </summary>
        private Point bandA, bandB;             // 內容座標系
        private HashSet<string> bandBase;       // 橡皮筋開始時原本已選的（Ctrl 拉時保留）
        /// <summary>
        /// OnMouseDown compares the time since this press with the double-click time, so the second
        /// press of a double-click never arms a rename.
        /// </summary>
        private DateTime lastItemDown = DateTime.MinValue;
        private readonly Timer renameTimer = new Timer();

        /// <summary>
        /// Move and Resize drag the window, Band is rubber-band selection, None means no press is
        /// being tracked.
        /// </summary>
        private enum Mode { None, Move, Resize, Band }
        private Mode mode = Mode.None;
        /// <summary>
        /// EL/ER/ET/EB bits from EdgeAt captured at the press; only the edges set here follow the
        /// mouse during a resize.
        /// </summary>
        private int edges;
        /// <summary>
        /// Press position in screen coordinates; every move or resize step is computed from this
        /// point and downBounds, so rounding does not build up.
        /// </summary>
        private Point downScreen;
        private Rectangle downBounds;
        /// <summary>
        /// Set by any move or resize step; OnMouseUp saves the config once and clears it.
        /// </summary>
        private bool boundsDirty;
        /// <summary>
        /// True between pressing an item and either moving past the drag threshold (starts a drag)
        /// or releasing.
        /// </summary>
        private bool dragPending;               // 按到圖示但還沒決定是「選取」還是「拖曳」
        private Point dragStart;
        private FileSystemWatcher fsw;
        private readonly Timer reloadTimer;
        private readonly Timer renderTimer;
        private readonly Timer osdTimer;        // 提示訊息
        private string osd;                     // 顯示的文字；null 就不畫
        /// <summary>
        /// Zones attached below, captured at the press of a title drag; followerStart holds their
        /// starting positions at matching indexes.
        /// </summary>
        private List<ZoneWindow> followers;     // 移動時一起跟著動的下方區域
        private List<Point> followerStart;
        private bool peek;                      // 收合成一條時，只有游標進來才短暫展開
        /// <summary>
        /// Adds one timer interval per tick; compared with PeekOpenMs while closed and with
        /// PeekCloseMs while open.
        /// </summary>
        private int peekMs;                     // 已經放了多久的游標
        private readonly Timer peekTimer;
        private bool mouseIn;                   // 滑鼠在不在區域窗範圍內（不含選單）
        /// <summary>
        /// Static, so the 400 ms throttle for switching tabs during a drag holds across every zone.
        /// </summary>
        private static DateTime lastTabHop = DateTime.MinValue; // 拖曳懸在標籤上的最近一次換頁時間（節流用）
        private bool menuHere;                  // 這個區域自己開的右鍵選單還沒關
        /// <summary>
        /// The bare state of the last drawing; SyncFrame compares it with Revealed to know when the
        /// frame must be shown or hidden.
        /// </summary>
        private bool lastBare;                  // 上一次繪製時是不是「裸圖示」（用來偵測切換）
        private string renameCand;              // 沒放開就會改名的那一項（用路徑記，不用 index）
        /// <summary>
        /// Set in OnDragEnter and read in DragFeedback and OnDragDrop; OnDragDrop resets it after
        /// reading.
        /// </summary>
        private bool dragAsLink;                // 這次外面拖進來的東西一律放捷徑
        private bool dragOutside;               // 這次拖曳裡有要改放捷徑的外部檔案

        /// <summary>
        /// Handles are needed before anything can be placed or drawn: ApplyBounds and Render do
        /// nothing without one, so CreateControl comes before them.
        /// </summary>
        public ZoneWindow(App app, ZoneCfg cfg, IntPtr host)
        {
            this.app = app;
            Cfg = cfg;
            this.host = host;
            // The host handle decides once whether this is a child window or a popup.
            child = host != IntPtr.Zero;

            // Opaque plus empty paint handlers: the visible pixels come only from
            // UpdateLayeredWindow, so normal painting has nothing to do.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            AllowDrop = true;

            // Debounce: every QueueReload restarts this timer, so a burst of watcher events leads
            // to one Reload 250 ms after the last event.
            reloadTimer = new Timer { Interval = 250 };
            reloadTimer.Tick += delegate { reloadTimer.Stop(); Reload(); };
            // Coalesces render requests, such as icon-load callbacks, into one Render at most
            // every 40 ms.
            renderTimer = new Timer { Interval = 40 };
            renderTimer.Tick += delegate { renderTimer.Stop(); Render(); };
            // One-shot: hides the on-screen message 1.1 seconds after the last ShowOsd.
            osdTimer = new Timer { Interval = 1100 };
            osdTimer.Tick += delegate { osdTimer.Stop(); osd = null; Render(); };
            // Its interval is set in OnMouseUp just before it is started.
            renameTimer.Tick += delegate { RenameTick(); };
            peekTimer = new Timer { Interval = 40 };
            peekTimer.Tick += delegate { PeekTick(); };

            // Forces the handle now so ApplyBounds, Reload and Render below can act.
            CreateControl();
            // The show flag comes from the app, so a zone that should be hidden stays hidden at
            // start.
            ApplyBounds(app.ShouldShow(Cfg));
            Reload();
            StartWatcher();
        }

        // 這一組分頁籤各自的標籤位置（由左到右排在標題列上）；加起來太寬就按比例縮小
        private List<KeyValuePair<ZoneCfg, Rectangle>> TabRects()
        {
            List<KeyValuePair<ZoneCfg, Rectangle>> rs = new List<KeyValuePair<ZoneCfg, Rectangle>>();
            List<ZoneCfg> tabs = Ops.TabsOf(app.Cfg, Cfg);
            // With fewer than two tabs the list is empty; PaintAll then draws a plain title and
            // OtherTabAt always returns null.
            if (tabs.Count < 2) return rs;
            // Tabs run between the chevron on the left and a matching S(26) margin on the right.
            int x0 = S(26); // 左側留給收合箭頭
            int x1 = Cfg.w - S(26);
            int avail = Math.Max(1, x1 - x0);
            int[] naturals = new int[tabs.Count];
            int total = 0;
            // Measures with a throwaway 1×1 bitmap and the same bold font the current tab uses, so
            // widths match the drawing.
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font f = new Font("Microsoft JhengHei UI", S(TitleSize), FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat fmt = new StringFormat(StringFormatFlags.NoWrap))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                for (int i = 0; i < tabs.Count; i++)
                {
                    SizeF sz = g.MeasureString(TabText(tabs[i]), f, new PointF(0, 0), fmt);
                    // Natural width is the text plus S(22) of padding, rounded up.
                    naturals[i] = (int)Math.Ceiling(sz.Width) + S(22); // 文字＋左右各 S(11)
                    total += naturals[i];
                }
            }
            // Shrinks all tabs by one factor when they don't fit; with avail 300 and total 400, k
            // = 0.75, so a 160-pixel tab becomes 120.
            float k = total > avail ? (float)avail / total : 1f;
            int x = x0;
            for (int i = 0; i < tabs.Count; i++)
            {
                // The S(28) floor can push the row past x1; the next check then clips that tab to
                // the space left, but never below S(10), so the last tabs can still overrun x1.
                int wd = Math.Max(S(28), (int)(naturals[i] * k));
                if (x + wd > x1) wd = Math.Max(S(10), x1 - x);
                // Rectangle width is wd minus S(2) to leave a gap, and it starts S(2) below the
                // top of the title bar.
                rs.Add(new KeyValuePair<ZoneCfg, Rectangle>(tabs[i], new Rectangle(x, S(2), wd - S(2), TitleH - S(2))));
                x += wd;
            }
            return rs;
        }

        // 標籤上顯示的文字：目前這一頁加上幾個圖示、還超出幾個
        private string TabText(ZoneCfg c)
        {
            // Other tabs show only their name; counts and the overflow note belong to the current
            // tab alone.
            string label = c.name;
            if (c != Cfg) return label;
            // The overflow note wins over the collapsed count; the count is added only while
            // collapsed.
            if (more > 0) label += "（還有 " + more + " 個未顯示）";
            else if (Cfg.collapsed) label += "（" + items.Count + "）";
            return label;
        }

        // 游標在不在另一個分頁籤的標籤上（實際落點，不看 Ctrl／Shift 鍵）
        private ZoneCfg OtherTabAt(Point p)
        {
            // Frameless mode has no tab strip to hit, and anything below the title bar is never a
            // tab.
            if (p.Y >= TitleH || app.Cfg.frameless) return null;
            foreach (KeyValuePair<ZoneCfg, Rectangle> kv in TabRects())
                if (kv.Key != Cfg && kv.Value.Contains(p)) return kv.Key;
            return null;
        }

        public bool IsChild { get { return child; } }

        // 螢幕上的矩形（收合時只算標題列的高）
        public Rectangle ScreenRect { get { return new Rectangle(Cfg.x, Cfg.y, Cfg.w, BaseH); } }

        /// <summary>
        /// Used for zones dragged along by another; it writes the new position into Cfg but leaves
        /// saving to the caller.
        /// </summary>
        public void MoveTo(int x, int y)
        {
            Cfg.x = x; Cfg.y = y;
            ApplyBounds(false);
            // 底下畫著模糊的壁紙時，移動後要重畫；關著模糊就不重畫
            if (app.Cfg.blur) Render();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // When CreateParams is read before the constructor body has assigned Cfg, the base
                // parameters are returned unchanged.
                if (Cfg == null) return cp;
                // For a child this sets the real parent; for a popup host is zero.
                cp.Parent = host;
                // Layered is required for UpdateLayeredWindow; the extra bits for popups keep the
                // box from taking activation, as their comment names.
                cp.ExStyle = 0x00000004 /*WS_EX_NOPARENTNOTIFY*/ | 0x00080000 /*WS_EX_LAYERED*/ | (child ? 0 : 0x08000080 /*NOACTIVATE | TOOLWINDOW*/);
                cp.Style = child ? unchecked((int)0x44000000) : unchecked((int)0x80000000); // WS_CHILD / WS_POPUP
                // The window is created at the zone width and current visible height, which is
                // only the title bar when folded.
                cp.Width = Cfg.w; cp.Height = WinH;
                return cp;
            }
        }

        // ---------------------------------------------------------------
        // 幾何（邏輯像素乘上縮放）
        // ---------------------------------------------------------------
        private int S(float n) { return (int)Math.Round(n * app.Scale); }
        // 標題文字／分頁標籤的大小（9～28，預設 13）
        private int TitleSize { get { return Math.Max(TitleMin, Math.Min(TitleMax, Cfg.titleSize > 0 ? Cfg.titleSize : TitleDefault)); } }

        /// <summary>
        /// At the default size 13 the floor of 28 applies; at a 1.25 scale that gives S(28) = 35
        /// pixels.
        /// </summary>
        private int TitleH { get { return S(Math.Max(28, TitleSize + 15)); } } // 標題列高度跟著字大：字大 24→ 標題列 39
        private int Pad { get { return S(6); } }
        /// <summary>
        /// A zone's own icon size wins when it is above zero; otherwise the app-wide size is used,
        /// and both are clamped to 16..128.
        /// </summary>
        private int IconSize { get { return Math.Max(IconMin, Math.Min(IconMax, Cfg.iconSize > 0 ? Cfg.iconSize : app.Cfg.iconSize)); } }
        private int IconPx { get { return S(IconSize); } }
        /// <summary>
        /// Cfg.fontSize is clamped with no fallback, so a stored 0 reads as 9.
        /// </summary>
        private int FontSize { get { return Math.Max(FontMin, Math.Min(FontMax, Cfg.fontSize)); } }
        /// <summary>
        /// About 2.7 lines of text plus 2; at font 12 and scale 1 this is S(34.4) = 34 pixels.
        /// </summary>
        private int LabelH { get { return S(FontSize * 2.7f + 2); } }
        /// <summary>
        /// At icon 48, font 12 and scale 1 a cell is 48 + 36 = 84 wide; at font 16 it gains S(12)
        /// and becomes 96.
        /// </summary>
        private int CellW { get { return IconPx + S(36) + S(Math.Max(0, FontSize - FontDefault) * 3); } } // 字越大格子越寬
        /// <summary>
        /// With icon 48 and font 12 at scale 1: 8 + 48 + 4 + 34 + 4 = 98 pixels per row.
        /// </summary>
        private int CellH { get { return S(8) + IconPx + S(4) + LabelH + S(4); } }
        /// <summary>
        /// Resizing never makes the box narrower than one cell plus padding on both sides.
        /// </summary>
        private int MinW { get { return CellW + Pad * 2; } }
        /// <summary>
        /// Resizing keeps at least S(40) of content height below the title bar.
        /// </summary>
        private int MinH { get { return TitleH + S(40); } }
        // peek = 收合成一條時，游標靠近才短暫展開
        private bool Folded { get { return Cfg.collapsed && !peek; } }
        /// <summary>
        /// Height of the actual window: only the title bar when folded, but the full Cfg.h while
        /// peeking, even though Cfg.collapsed stays true.
        /// </summary>
        private int WinH { get { return Folded ? TitleH : Cfg.h; } }
        // 吸附、相鄰區域要用的「真正螢幕上」的高
        private int BaseH { get { return Cfg.collapsed ? TitleH : Cfg.h; } }

        // 「收合成一條時，游標靠近展開」的狀態機
        private void PeekTick()
        {
            // Stops the timer and undoes any peek once the zone is expanded or hover peeking is
            // turned off.
            if (!Cfg.collapsed || !app.Cfg.hoverPeek) { EndPeek(); peekTimer.Stop(); return; }
            Point p = Cursor.Position;
            // Any held button or active move/resize counts as dragging, which both delays opening
            // and prevents closing.
            bool dragging = MouseButtons != 0 || mode != Mode.None; // 別縮起來（使用者正在拖東西／改大小）
            if (!peek)
            {
                Native.POINT c = default(Native.POINT); c.x = p.X; c.y = p.Y;
                // WindowFromPoint must return this handle, so a cursor over a window covering the
                // strip does not count.
                bool over = IsHandleCreated && Native.WindowFromPoint(c) == Handle;
                if (!over) { peekMs = 0; peekTimer.Stop(); return; }
                // Keeps the timer running but restarts the count, so the strip opens only after
                // the button is released.
                if (dragging) { peekMs = 0; return; }
                // At 40 ms a tick, the count reaches 120 on the third tick, passing PeekOpenMs of
                // 100.
                peekMs += peekTimer.Interval;
                if (peekMs < PeekOpenMs) return;
                // Setting peek makes Folded false, so ApplyBounds grows the window to Cfg.h;
                // scroll is clamped because the visible content height changed.
                peekMs = 0; peek = true;
                ApplyBounds(false);
                ClampScroll(); Render();
                return;
            }
            // The close test uses the full expanded box grown by S(8) on every side, so brushing
            // the edge does not close it.
            Rectangle area = new Rectangle(Cfg.x, Cfg.y, Cfg.w, Cfg.h);
            area.Inflate(S(8), S(8));
            // While the cursor is inside, a button is held, a menu is open or any Form is open
            // (such as a rename or color dialog), the count starts over.
            if (area.Contains(p) || dragging || app.MenuActive || Application.OpenForms.Count > 0)
            { peekMs = 0; return; }
            peekMs += peekTimer.Interval;
            // About 12 ticks (480 ms) outside in a row are needed before the box folds back.
            if (peekMs < PeekCloseMs) return;
            EndPeek();
            peekTimer.Stop();
        }

        /// <summary>
        /// Hover and insertion mark are cleared because the cells they point at are about to be
        /// hidden.
        /// </summary>
        private void EndPeek()
        {
            peekMs = 0;
            if (!peek) return;
            peek = false; hover = -1; insertMark = -1;
            ApplyBounds(false); Render();
        }

        /// <summary>
        /// Matches the arrow PaintAll draws around x = 15 in the title bar.
        /// </summary>
        private bool OnChevron(Point p) { return p.Y < TitleH && p.X >= S(4) && p.X < S(26); }

        /// <summary>
        /// Built from Cfg.h even when folded, so callers that must not hit-test hidden content
        /// check Folded themselves.
        /// </summary>
        private Rectangle ContentRect
        {
            get
            {
                int y = TitleH + S(4);
                // Width and height never drop below 1, so grid math always gets a positive area.
                return new Rectangle(Pad, y, Math.Max(1, Cfg.w - Pad * 2), Math.Max(1, Cfg.h - y - Pad));
            }
        }

        private GridLayout Grid()
        {
            Rectangle r = ContentRect;
            // Layout is recomputed on each call from the current width, item count and cell size;
            // nothing is cached.
            return GridLayout.Compute(r.Width, items.Count, CellW, CellH);
        }

        /// <summary>
        /// Zero when all rows fit; for 800 pixels of rows in a 200-pixel view it is 600.
        /// </summary>
        private int MaxScroll() { return Math.Max(0, Grid().ContentH - ContentRect.Height); }
        private void ClampScroll() { scrollY = Math.Max(0, Math.Min(MaxScroll(), scrollY)); }

        private int IndexAt(Point p)
        {
            Rectangle r = ContentRect;
            // -1 when folded or outside the content area, which covers the title bar and padding.
            if (Folded || !r.Contains(p)) return -1;
            // Converts to content coordinates and adds scrollY so the hit test works on scrolled
            // rows.
            return Grid().IndexAt(p.X - r.X, (p.Y - r.Y) + scrollY);
        }

        // 插入線要落在哪一格前面（0..items.Count）
        private int InsertIndexAt(Point p)
        {
            // Unlike IndexAt there is no content-area check, so any point maps to some slot
            // through GridLayout.InsertAt.
            Rectangle r = ContentRect;
            return Grid().InsertAt(p.X - r.X, (p.Y - r.Y) + scrollY);
        }

        // ---------------------------------------------------------------
        // 位置與外觀
        // ---------------------------------------------------------------
        private void ApplyBounds(bool show)
        {
            // Does nothing without a handle; the constructor creates the handle before calling
            // this.
            if (!IsHandleCreated) return;
            Native.POINT p = default(Native.POINT); p.x = Cfg.x; p.y = Cfg.y;
            // A child window is placed in its host's client coordinates, so the screen position in
            // Cfg is converted first.
            if (child) Native.ScreenToClient(host, ref p);
            // Children go to the top of the host's stack; popups go to the bottom, which WndProc
            // also enforces on every later move.
            Native.SetWindowPos(Handle, child ? Native.HWND_TOP : Native.HWND_BOTTOM,
                p.x, p.y, Cfg.w, WinH,
                (uint)(Native.SWP_NOACTIVATE | (show ? Native.SWP_SHOWWINDOW : 0)));
        }

        public void SetShown(bool v)
        {
            if (!IsHandleCreated) return;
            if (v) { ApplyBounds(false); Render(); }
            else if (peek) { peek = false; peekMs = 0; } // 藏起來時收回暫時展開的狀態
            Native.ShowWindow(Handle, v ? 8 /*SW_SHOWNA*/ : 0 /*SW_HIDE*/);
        }

        public void Raise()
        {
            // Only child windows are raised; popups always stay at the bottom.
            if (IsHandleCreated && child) Native.SetWindowPos(Handle, Native.HWND_TOP, 0, 0, 0, 0,
                (uint)(Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE));
        }

        // 收合 / 展開標題列。下方區域一起跟著動，不然會重疊蓋住
        public void SetCollapsed(bool v)
        {
            // Returns when nothing changes, so zones below are never moved twice.
            if (Cfg.collapsed == v) return;
            // The zones below are found before the height changes, so the list matches the current
            // layout.
            List<ZoneWindow> below = app.ZonesAttachedBelow(this);
            int oldH = BaseH;
            Cfg.collapsed = v; peek = false; peekMs = 0; hover = -1; insertMark = -1;
            ApplyBounds(false);
            Render();
            // With Cfg.h 300 and TitleH 28, collapsing gives dy = -272 and every zone below moves
            // up 272 pixels; expanding moves them back down.
            int dy = BaseH - oldH;
            if (dy != 0)
                foreach (ZoneWindow z in below) z.MoveTo(z.Cfg.x, z.Cfg.y + dy);
        }

        // ---------------------------------------------------------------
        // 資料夾管理
        // ---------------------------------------------------------------
        public void Reload()
        {
            // Watcher or timer callbacks can arrive after the window is gone.
            if (IsDisposed) return;
            string dir = Paths.ZoneDir(Cfg);
            List<string> entries = new List<string>();
            try
            {
                // Creating the folder first makes an empty zone a normal case; a failure to list
                // the folder leaves whatever entries were collected so far.
                Directory.CreateDirectory(dir);
                foreach (string e in Directory.GetFileSystemEntries(dir))
                {
                    // 隱藏＋系統檔（像 desktop.ini）不是圖示
                    // An entry deleted or locked meanwhile is still listed, so the saved order
                    // keeps every item; a deleted one drops out on the reload its deletion queues.
                    FileAttributes a = 0;
                    try { a = File.GetAttributes(e); } catch { }
                    // Only entries that are both hidden and system are skipped; a file that is
                    // only hidden is still listed.
                    if ((a & FileAttributes.Hidden) != 0 && (a & FileAttributes.System) != 0) continue;
                    entries.Add(e);
                }
            }
            catch { }

            // The new selection keeps only paths that are still listed, so deleted or moved files
            // drop out of it.
            HashSet<string> prevSel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ops.OrderEntries applies the sort mode and the saved manual order.
            List<string> ordered = Ops.OrderEntries(entries, Cfg.sort, Cfg.order);
            if (ordered.Count > MaxItems)
            {
                more = ordered.Count - MaxItems;
                ordered.RemoveRange(MaxItems, ordered.Count - MaxItems);
            }
            else more = 0;
            // Cleared before the loop and set again if any listed item is a bin shortcut.
            hasBin = false;
            List<Item> list = new List<Item>();
            List<string> names = new List<string>();
            foreach (string path in ordered)
            {
                Item it = new Item();
                it.path = path;
                // The shell's display name is shown, which may hide the extension.
                it.label = Shell.DisplayName(path);
                string ext = Path.GetExtension(path);
                // Only .lnk and .url files get the shortcut badge in PaintAll.
                it.isLink = string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(ext, ".url", StringComparison.OrdinalIgnoreCase);
                // Non-null when the entry points at a system item; its icon is then loaded from
                // that target.
                it.virt = Shell.VirtualTargetOf(path);
                if (it.virt != null)
                {
                    // For the bin the key also carries app.BinState, so a state change gives a new
                    // cache key and a fresh icon.
                    it.iconSrc = it.virt;
                    // 回收筒的圖示跟著筒的狀態變（空／有東西），換狀態時用不同的鍵才會重抓
                    it.key = "virt|" + it.virt + "|" + IconPx + (Shell.IsBin(it.virt) ? "|" + app.BinState : "");
                    if (Shell.IsBin(it.virt)) hasBin = true;
                }
                else { it.iconSrc = path; it.key = IconLoader.Key(path, IconPx); }
                if (sel.Contains(path)) prevSel.Add(path);
                list.Add(it);
                // Only file names are kept for Cfg.order, so the order stays valid if the store
                // folder moves.
                names.Add(Path.GetFileName(path));
            }
            // Replacing the list invalidates every index held elsewhere, which is why hover is
            // reset below.
            items = list;
            sel.Clear();
            foreach (string p in prevSel) sel.Add(p);
            // Compares the new name order with the saved one so the config is saved only when the
            // order really changed, not on every watcher reload.
            bool changed = names.Count != Cfg.order.Count;
            for (int i = 0; !changed && i < names.Count; i++)
                changed = names[i] != Cfg.order[i];
            // The saved order becomes exactly the names listed, in display order.
            Cfg.order = names;
            if (changed) app.SaveSoon();
            hover = -1;

            // The item count may have shrunk, so the scroll offset is pulled back into range
            // before drawing.
            ClampScroll();
            Render();
        }

        private void StartWatcher()
        {
            // Any earlier watcher is stopped so only one ever watches this zone.
            StopWatcher();
            try
            {
                string dir = Paths.ZoneDir(Cfg);
                Directory.CreateDirectory(dir);
                fsw = new FileSystemWatcher(dir);
                // Name and write changes are enough to notice entries being added, removed,
                // renamed or edited.
                fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                FileSystemEventHandler onChange = delegate { QueueReload(); };
                fsw.Created += onChange;
                fsw.Deleted += onChange;
                // Deletions are also reported to the app by their folder-relative name.
                fsw.Deleted += delegate(object s, FileSystemEventArgs e) { app.NoteOut(e.Name); };
                fsw.Changed += onChange;
                // Renamed has its own delegate type, so it cannot reuse onChange; a parameterless
                // anonymous method fits it.
                fsw.Renamed += delegate { QueueReload(); };
                // Events are enabled only after all handlers are attached; if any step throws, fsw
                // is set to null and the zone simply stops auto-reloading.
                fsw.EnableRaisingEvents = true;
            }
            catch { fsw = null; }
        }

        private void StopWatcher()
        {
            if (fsw == null) return;
            try { fsw.EnableRaisingEvents = false; fsw.Dispose(); } catch { }
            fsw = null;
        }

        private void QueueReload()
        {
            // Watcher events arrive on worker threads, so BeginInvoke moves the timer restart onto
            // the UI thread.
            try
            {
                // The handle can still be destroyed between this check and BeginInvoke; the
                // surrounding catch swallows that.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke((MethodInvoker)delegate
                    {
                        reloadTimer.Stop(); reloadTimer.Start();
                    });
            }
            catch { }
        }

        private void QueueRender()
        {
            try
            {
                // Passed to IconLoader.Get as its callback, so late icon loads lead to one Render
                // within 40 ms.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke((MethodInvoker)delegate
                    {
                        renderTimer.Stop(); renderTimer.Start();
                    });
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // 繪製
        // ---------------------------------------------------------------
        // 把畫面畫到一個點陣圖上（可供測試檢查）
        public Bitmap RenderBitmap()
        {
            // Bitmaps need at least 1×1, so a zero size is raised to 1.
            int w = Math.Max(1, Cfg.w), h = Math.Max(1, WinH);
            // Premultiplied format, matching AC_SRC_ALPHA in Render, which expects premultiplied
            // pixels; the caller owns the returned bitmap.
            Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp)) PaintAll(g, w, h);
            return bmp;
        }

        public void Render()
        {
            if (!IsHandleCreated || IsDisposed) return;
            using (Bitmap bmp = RenderBitmap())
            {
                // Screen DC, memory DC and a GDI copy of the bitmap are all needed for one
                // UpdateLayeredWindow call and all released in finally.
                IntPtr screenDc = Native.GetDC(IntPtr.Zero);
                IntPtr memDc = Native.CreateCompatibleDC(screenDc);
                // Converts to a GDI bitmap; the fully transparent background argument leaves
                // transparent pixels unchanged.
                IntPtr hBmp = bmp.GetHbitmap(Color.FromArgb(0));
                IntPtr oldBmp = Native.SelectObject(memDc, hBmp);
                try
                {
                    Native.SIZE size; size.cx = bmp.Width; size.cy = bmp.Height;
                    Native.POINT src = default(Native.POINT); src.x = 0; src.y = 0;
                    Native.BLENDFUNCTION blend = default(Native.BLENDFUNCTION);
                    blend.SourceConstantAlpha = 255;
                    blend.AlphaFormat = 1; // AC_SRC_ALPHA
                    // A null destination point keeps the window where ApplyBounds placed it; the
                    // size comes from the bitmap, and ULW_ALPHA uses per-pixel alpha.
                    RenderOk = Native.UpdateLayeredWindow(Handle, screenDc, IntPtr.Zero, ref size,
                        memDc, ref src, 0, ref blend, Native.ULW_ALPHA);
                }
                finally
                {
                    // The old bitmap is put back into the memory DC before the GDI bitmap is
                    // deleted, then the DCs are released.
                    Native.SelectObject(memDc, oldBmp);
                    Native.DeleteObject(hBmp);
                    Native.DeleteDC(memDc);
                    Native.ReleaseDC(IntPtr.Zero, screenDc);
                }
            }
        }

        private void PaintAll(Graphics g, int w, int h)
        {
                // Theme comes from the zone's config on every draw, so color changes show on the
                // next Render.
                Theme theme = Theme.For(Cfg);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Anything not painted stays fully transparent and lets the desktop show through.
                g.Clear(Color.Transparent);

                // Bare mode is shown only while not moving or resizing; starting a move or resize
                // reveals the frame.
                bool bare = app.Cfg.frameless && !Revealed; // 裸圖示：不畫標題列／底色／外框
                // Saved for SyncFrame, which compares it with Revealed to decide when to redraw.
                lastBare = bare;
                // Body alpha is clamped to 40..255, so the box never becomes fully invisible.
                int alpha = Math.Max(40, Math.Min(255, Cfg.alpha));

                // The half-pixel inset keeps the 1-pixel outline on whole pixels.
                using (GraphicsPath rr = Gfx.RoundRect(new RectangleF(0.5f, 0.5f, w - 1f, h - 1f), S(10)))
                {
                    // 半透明底：先把模糊過的壁紙畫在後面，讓透明度顯示出模糊的背景
                    if (!bare && app.Cfg.blur && WallBlur.Ready)
                    {
                        g.SetClip(rr);
                        // Takes the blurred wallpaper at the box's screen position and draws it at
                        // 0,0, so the box seems to blur what lies beneath.
                        WallBlur.Draw(g, new Rectangle(Cfg.x, Cfg.y, w, h), new Rectangle(0, 0, w, h));
                        g.ResetClip();
                    }
                    // In bare mode the body gets alpha 1 rather than 0; fully transparent pixels
                    // of a per-pixel-alpha layered window do not receive the mouse.
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(bare ? 1 : alpha, theme.body))) g.FillPath(brush, rr);
                    if (!bare)
                    {
                        g.SetClip(rr);
                        // Title band is 60 steps more opaque than the body, capped at 255; body
                        // alpha 150 gives 210.
                        using (SolidBrush tb = new SolidBrush(Color.FromArgb(Math.Min(255, alpha + 60), theme.title)))
                            g.FillRectangle(tb, 0, 0, w, TitleH);
                        g.ResetClip();
                        using (Pen p = new Pen(Color.FromArgb(110, theme.accent), 1f)) g.DrawPath(p, rr);
                    }
                }

                // A bare, collapsed strip has no title bar, so only a shadowed name and item count
                // are drawn.
                if (bare && Cfg.collapsed)
                {
                    // 裸圖示又收合成一條：只畫「標題＋數量」
                    string sum = Cfg.name + "（" + items.Count + "）";
                    using (Font f = new Font("Microsoft JhengHei UI", S(TitleSize), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush tb = new SolidBrush(Color.FromArgb(255, 242, 240, 234)))
                    using (SolidBrush db = new SolidBrush(Color.FromArgb(190, 0, 0, 0)))
                    using (StringFormat fmt = new StringFormat(StringFormatFlags.NoWrap))
                    {
                        fmt.Alignment = StringAlignment.Center; fmt.LineAlignment = StringAlignment.Center;
                        fmt.Trimming = StringTrimming.EllipsisCharacter;
                        RectangleF lr = new RectangleF(S(8), 0, Math.Max(1, w - S(16)), TitleH);
                        // Shadow offset grows with scale but is at least one pixel.
                        RectangleF sr = lr; sr.Offset(Math.Max(1f, app.Scale), Math.Max(1f, app.Scale));
                        g.DrawString(sum, f, db, sr, fmt);
                        g.DrawString(sum, f, tb, lr, fmt);
                    }
                }

                if (!bare)
                {
                    // 標題列
                    using (Font f = new Font("Microsoft JhengHei UI", S(TitleSize), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush tb = new SolidBrush(theme.accent))
                    using (StringFormat fmt = new StringFormat(StringFormatFlags.NoWrap))
                    {
                        fmt.Alignment = StringAlignment.Center; fmt.LineAlignment = StringAlignment.Center;
                        fmt.Trimming = StringTrimming.EllipsisCharacter;
                        string title = Cfg.name;
                        if (more > 0) title += "（還有 " + more + " 個未顯示）";
                        else if (Cfg.collapsed) title += "（" + items.Count + "）";

                        // 有多個分頁籤時畫成並排的標籤，目前那一個加底色與底線
                        List<KeyValuePair<ZoneCfg, Rectangle>> rs = TabRects();
                        // Without tabs the title is centered between the chevron and an equal
                        // margin on the right.
                        if (rs.Count == 0)
                        {
                            g.DrawString(title, f, tb, new RectangleF(S(26), 0, Math.Max(1, w - S(52)), TitleH), fmt);
                        }
                        else
                        {
                            // Inactive tabs use a font one size smaller, never below TitleMin, and
                            // a fainter brush.
                            using (Font tf = new Font("Microsoft JhengHei UI", S(Math.Max(TitleMin, TitleSize - 1)), FontStyle.Regular, GraphicsUnit.Pixel))
                            using (SolidBrush otb = new SolidBrush(Color.FromArgb(150, theme.accent)))
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(46, theme.accent)))
                            using (Pen line = new Pen(theme.accent, Math.Max(2, app.Scale * 2)))
                            {
                                foreach (KeyValuePair<ZoneCfg, Rectangle> kv in rs)
                                {
                                    // The current tab gets a filled rounded background and an
                                    // underline.
                                    bool cur = kv.Key == Cfg;
                                    Rectangle r = kv.Value;
                                    if (cur)
                                    {
                                        using (GraphicsPath rp = Gfx.RoundRect(r, S(5))) g.FillPath(fill, rp);
                                        g.DrawLine(line, r.Left + S(6), r.Bottom - 1, r.Right - S(6), r.Bottom - 1);
                                    }
                                    string label = TabText(kv.Key);
                                    g.DrawString(label, cur ? f : tf, cur ? tb : otb,
                                        new RectangleF(r.X + S(3), r.Y, r.Width - S(6), r.Height), fmt);
                                }
                            }
                        }

                        // 收合箭頭
                        float cx = S(15), cy = TitleH / 2f, ak = S(4);
                        // Collapsed shows a right-pointing triangle, expanded a down-pointing one,
                        // both around the chevron's center.
                        PointF[] arrow = Cfg.collapsed
                            ? new[] { new PointF(cx - ak * 0.6f, cy - ak), new PointF(cx + ak * 0.8f, cy), new PointF(cx - ak * 0.6f, cy + ak) }
                            : new[] { new PointF(cx - ak, cy - ak * 0.6f), new PointF(cx + ak, cy - ak * 0.6f), new PointF(cx, cy + ak * 0.8f) };
                        g.FillPolygon(tb, arrow);

                        // A small padlock drawn near the right end when position and size are
                        // locked.
                        if (Cfg.locked)
                        {
                            int lx = w - S(22), ly = TitleH / 2 - S(1);
                            g.FillRectangle(tb, lx, ly, S(10), S(8));
                            using (Pen p = new Pen(theme.accent, Math.Max(1, app.Scale * 1.6f)))
                                g.DrawArc(p, lx + S(2), ly - S(5), S(6), S(10), 180, 180);
                        }
                    }
                }

                // Folded strips end here, so the message bubble and scrollbar are not drawn
                // either.
                if (Folded) return; // 收合時不畫區域內容

                // 圖示與文字
                Rectangle content = ContentRect;
                GridLayout grid = Grid();
                // Clipping to the content area cuts off rows that are scrolled partly out of view.
                g.SetClip(content);
                using (Font f = new Font("Microsoft JhengHei UI", S(FontSize), FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush textBrush = new SolidBrush(bare ? Color.FromArgb(255, 242, 240, 234) : theme.text))
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(190, 0, 0, 0)))
                using (StringFormat fmt = new StringFormat(StringFormatFlags.LineLimit))
                {
                    fmt.Alignment = StringAlignment.Center;
                    fmt.Trimming = StringTrimming.EllipsisCharacter;
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Cell positions come from the grid, shifted up by scrollY.
                        Rectangle cell = grid.Cell(i, content.X, content.Y - scrollY);
                        // Rows wholly above or below the view are skipped.
                        if (cell.Bottom < content.Top || cell.Top > content.Bottom) continue; // 看不到的略過

                        bool isSel = sel.Contains(items[i].path);
                        // Selection is always shown; hover only when frameless is off.
                        if (isSel || (i == hover && !app.Cfg.frameless))
                        {
                            RectangleF box = new RectangleF(cell.X + 2, cell.Y + 2, cell.Width - 4, cell.Height - 4);
                            using (GraphicsPath bp = Gfx.RoundRect(box, S(6)))
                            using (SolidBrush hb = new SolidBrush(Color.FromArgb(isSel ? 80 : 40, theme.accent)))
                                g.FillPath(hb, bp);
                        }

                        int iconX = cell.X + (cell.Width - IconPx) / 2;
                        int iconY = cell.Y + S(8);
                        Item it = items[i];
                        // When no image is returned, nothing is drawn for the icon in this frame;
                        // QueueRender is handed over as the callback.
                        Image img = IconLoader.Get(it.key, it.iconSrc, IconPx, QueueRender);
                        if (img != null && app.IsCut(it.path))
                        {
                            using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes())
                            {
                                System.Drawing.Imaging.ColorMatrix m = new System.Drawing.Imaging.ColorMatrix();
                                // Matrix33 scales alpha, so an icon that is cut but not yet pasted
                                // is drawn at 40% opacity.
                                m.Matrix33 = 0.4f; // 剪下還沒貼上的圖示畫成半透明
                                ia.SetColorMatrix(m);
                                g.DrawImage(img, new Rectangle(iconX, iconY, IconPx, IconPx),
                                    0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
                            }
                        }
                        else if (img != null) g.DrawImage(img, new Rectangle(iconX, iconY, IconPx, IconPx));

                        // 捷徑在圖示左下角畫一個白底的藍色箭頭小方塊
                        if (it.isLink && it.virt == null && app.Cfg.linkArrow)
                        {
                            // Badge is 36% of the icon but at least S(10); at a 48-pixel icon it
                            // is about 17 pixels.
                            float body = Math.Max(S(10), IconPx * 0.36f);
                            float boxX = iconX, boxY = iconY + IconPx - body;
                            using (GraphicsPath bp = Gfx.RoundRect(new RectangleF(boxX, boxY, body, body), body * 0.18f))
                            using (SolidBrush wht = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
                            using (Pen bdr = new Pen(Color.FromArgb(150, 90, 90, 90), 1f))
                            using (Pen ar = new Pen(Color.FromArgb(255, 30, 111, 217), Math.Max(1.5f, body * 0.13f)))
                            {
                                g.FillPath(wht, bp); g.DrawPath(bdr, bp);
                                ar.StartCap = LineCap.Round; ar.EndCap = LineCap.Round; ar.LineJoin = LineJoin.Round;
                                // The arrow is drawn inside the badge from inset and stem
                                // fractions of its size, so it scales with the icon.
                                float inset = body * 0.28f, stem = body * 0.72f;
                                g.DrawLine(ar, boxX + inset, boxY + stem, boxX + stem, boxY + inset);
                                g.DrawLines(ar, new[] { new PointF(boxX + body * 0.42f, boxY + inset), new PointF(boxX + stem, boxY + inset), new PointF(boxX + stem, boxY + body * 0.58f) });
                            }
                        }
                        else
                        {
                            // 其他圖示疊一層淡淡的圓角底
                            using (GraphicsPath bp = Gfx.RoundRect(new RectangleF(iconX, iconY, IconPx, IconPx), S(8)))
                            using (SolidBrush ib = new SolidBrush(Color.FromArgb(50, theme.text)))
                                g.FillPath(ib, bp);
                        }
                        // 文字陰影：淺色底上比較看得清楚
                        RectangleF lr = new RectangleF(cell.X + S(2), iconY + IconPx + S(4), cell.Width - S(4), LabelH);
                        // The shadow is shifted by at least a pixel and drawn under the label when
                        // the theme asks for it or in bare mode.
                        if (theme.shadow || bare) { RectangleF sr = lr; sr.Offset(Math.Max(1f, app.Scale), Math.Max(1f, app.Scale)); g.DrawString(it.label, f, shadow, sr, fmt); }
                        g.DrawString(it.label, f, textBrush, lr, fmt);
                    }

                    // 拖放插入線
                    if (insertMark >= 0)
                    {
                        // In an empty zone the line sits at the first cell's left edge.
                        Rectangle cellRect;
                        int x;
                        if (items.Count == 0)
                        {
                            cellRect = grid.Cell(0, content.X, content.Y - scrollY);
                            x = cellRect.X + S(2);
                        }
                        else if (insertMark >= items.Count)
                        {
                            // When the mark is past the last item, the line goes on the right edge
                            // of the last cell.
                            cellRect = grid.Cell(items.Count - 1, content.X, content.Y - scrollY);
                            x = cellRect.Right - S(2);
                        }
                        else
                        {
                            // Otherwise it sits just inside the left edge of the cell it will be
                            // placed before.
                            cellRect = grid.Cell(insertMark, content.X, content.Y - scrollY);
                            x = cellRect.X + S(1);
                        }
                        using (Pen p = new Pen(theme.accent, Math.Max(2f, app.Scale * 2.5f)))
                            g.DrawLine(p, x, cellRect.Y + S(6), x, cellRect.Bottom - S(6));
                    }

                    // 橡皮筋
                    if (mode == Mode.Band && bandMoved)
                    {
                        // The band is stored in content coordinates, so it is shifted back by the
                        // content origin and scroll before drawing.
                        Rectangle r = BandRect();
                        r.Offset(content.X, content.Y - scrollY);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(45, theme.accent))) g.FillRectangle(b, r);
                        using (Pen p = new Pen(Color.FromArgb(220, theme.accent), Math.Max(1, app.Scale))) g.DrawRectangle(p, r.X, r.Y, Math.Max(1, r.Width - 1), Math.Max(1, r.Height - 1));
                    }

                    // The empty hint appears only in framed mode; a bare, empty zone draws nothing
                    // in its content.
                    if (items.Count == 0 && !bare)
                    {
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(170, theme.text)))
                        using (StringFormat cfmt = new StringFormat())
                        {
                            cfmt.Alignment = StringAlignment.Center; cfmt.LineAlignment = StringAlignment.Center;
                            g.DrawString("把桌面圖示拖進來", f, b, content, cfmt);
                        }
                    }
                }
                // The clip is cleared so the message bubble and scrollbar can draw outside the
                // content area.
                g.ResetClip();

                // 提示訊息（畫在區域中央）
                if (osd != null)
                {
                    using (Font f = new Font("Microsoft JhengHei UI", S(24), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat fmt = new StringFormat(StringFormatFlags.NoWrap))
                    {
                        fmt.Alignment = StringAlignment.Center; fmt.LineAlignment = StringAlignment.Center;
                        // The bubble is at most w - S(12) wide and centered in the area below the
                        // title, never less than S(4) below it.
                        SizeF ts = g.MeasureString(osd, f);
                        float bw = Math.Min(w - S(12), ts.Width + S(36)), bh = ts.Height + S(16);
                        RectangleF box = new RectangleF((w - bw) / 2f, TitleH + Math.Max(S(4), ((h - TitleH) - bh) / 2f), bw, bh);
                        using (GraphicsPath bp = Gfx.RoundRect(box, bh / 2f))
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(235, 20, 20, 26)))
                        using (Pen br = new Pen(Color.FromArgb(230, 187, 86), Math.Max(1, app.Scale * 1.5f)))
                        using (SolidBrush tb = new SolidBrush(Color.FromArgb(242, 216, 138)))
                        {
                            g.FillPath(fill, bp); g.DrawPath(br, bp);
                            g.DrawString(osd, f, tb, box, fmt);
                        }
                    }
                }

                // 捲軸
                int maxScroll = MaxScroll();
                // The scrollbar appears only when rows overflow and the box is framed.
                if (maxScroll > 0 && !bare)
                {
                    float trackH = content.Height, contentH = grid.ContentH;
                    // Thumb height matches the visible fraction, but is at least S(18); a
                    // 200-pixel track over 800 pixels of rows gives 50.
                    float barH = Math.Max(S(18), trackH * trackH / contentH);
                    // The thumb moves along the free travel in proportion; with scrollY 300 of
                    // maxScroll 600 and 150 free pixels it sits 75 below the content top.
                    float barY = content.Y + (trackH - barH) * scrollY / maxScroll;
                    using (GraphicsPath bp = Gfx.RoundRect(new RectangleF(w - S(5), barY, S(3), barH), S(2)))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(150, theme.accent)))
                        g.FillPath(b, bp);
                }
        }

        // ---------------------------------------------------------------
        // 互動
        // ---------------------------------------------------------------
        private int EdgeAt(Point p)
        {
            // A locked zone reports no edges, so it can neither be resized nor show resize
            // cursors.
            if (Cfg.locked) return 0;
            // The side and bottom grab bands are S(6) wide; the top band is only S(4).
            int e = S(6), l = 0;
            if (p.X < e) l |= EL;
            if (p.X >= Cfg.w - e) l |= ER;
            // A collapsed strip can only be widened, so top and bottom edges are never reported.
            if (Cfg.collapsed) return l;
            if (p.Y < S(4)) l |= ET;
            if (p.Y >= Cfg.h - e) l |= EB;
            return l;
        }

        private static Cursor CursorFor(int e)
        {
            // Corner pairs get diagonal cursors; a single edge gets a horizontal or vertical one.
            if (e == (EL | ET) || e == (ER | EB)) return Cursors.SizeNWSE;
            if (e == (ER | ET) || e == (EL | EB)) return Cursors.SizeNESW;
            if ((e & (EL | ER)) != 0) return Cursors.SizeWE;
            if ((e & (ET | EB)) != 0) return Cursors.SizeNS;
            return Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right)
            {
                // 按在沒選到的圖示上 → 先改選那一個圖示，選單的動作才會對著它（和檔案總管一樣）；
                // 按在空白處 → 清掉選取
                int ri = e.Y >= TitleH ? IndexAt(e.Location) : -1;
                if (ri < 0) { if (sel.Count > 0) { sel.Clear(); Render(); } }
                else if (!sel.Contains(items[ri].path)) SelectOnly(items[ri].path);
                // The menu itself opens from OnMouseUp.
                return;
            }
            renameTimer.Stop(); renameCand = null; // 按下任何地方先取消，免得改名對話框跳出來覆蓋真正要做的事（拖、開啟）
            // Only a left press activates the zone in the app.
            if (e.Button == MouseButtons.Left) app.Activate(this);
            // The second press of a double-click stops here; OnMouseDoubleClick handles it.
            if (e.Button != MouseButtons.Left || e.Clicks > 1) return;

            // Checks run in this order: another tab, then the chevron, then edges and the title
            // bar, then items.
            ZoneCfg other = OtherTabAt(e.Location);
            if (other != null) { app.SwitchTab(other); return; }

            if (OnChevron(e.Location)) { SetCollapsed(!Cfg.collapsed); app.Save(); return; }

            int hit = EdgeAt(e.Location);
            // An edge or the title bar starts a resize or move; a locked zone returns without
            // setting a mode, so the press does nothing.
            if (hit != 0 || e.Y < TitleH)
            {
                if (Cfg.locked) return;
                mode = hit != 0 ? Mode.Resize : Mode.Move;
                edges = hit;
                downScreen = Cursor.Position;
                // The starting rectangle uses Cfg.h even when collapsed; EdgeAt then allows only
                // left and right edges.
                downBounds = new Rectangle(Cfg.x, Cfg.y, Cfg.w, Cfg.h);
                followers = null;
                if (mode == Mode.Move)
                {
                    // Only a move drags the zones attached below; a resize leaves them where they
                    // are.
                    followers = app.ZonesAttachedBelow(this);
                    followerStart = new List<Point>();
                    foreach (ZoneWindow z in followers) followerStart.Add(new Point(z.Cfg.x, z.Cfg.y));
                }
                // In frameless mode this redraws so the frame appears as soon as the move or
                // resize begins.
                SyncFrame();
                return;
            }

            int idx = IndexAt(e.Location);
            bool ctrl = (ModifierKeys & Keys.Control) != 0;
            bool shift = (ModifierKeys & Keys.Shift) != 0;
            collapseTo = null;
            dragStart = e.Location;

            if (idx < 0)
            {
                // A folded strip has no content to band-select.
                if (Folded) return;
                // Without Ctrl a fresh band replaces the selection; with Ctrl the current
                // selection is kept as bandBase.
                if (!ctrl && sel.Count > 0) { sel.Clear(); Render(); }
                mode = Mode.Band;
                bandMoved = false;
                bandA = bandB = ToContent(e.Location);
                // A separate copy, because ApplyBand clears and refills sel on every move.
                bandBase = new HashSet<string>(sel, StringComparer.OrdinalIgnoreCase);
                return;
            }

            string path = items[idx].path;
            if (ctrl)
            {
                // Ctrl toggles the item and makes it the anchor; a drag can start only if the item
                // ends up selected.
                if (!sel.Remove(path)) sel.Add(path);
                anchor = path;
                dragPending = sel.Contains(path);
            }
            else if (shift && anchor != null && IndexOfPath(anchor) >= 0)
            {
                // Shift selects the range between the anchor and the clicked item, both included;
                // anchor at 2 and click at 6 select 2..6 and keep the anchor.
                int a = IndexOfPath(anchor);
                int lo = Math.Min(a, idx), hi = Math.Max(a, idx);
                sel.Clear();
                for (int i = lo; i <= hi; i++) sel.Add(items[i].path);
                dragPending = true;
            }
            else
            {
                // 已選多個時按下：先保留群選，放開時若沒拖動再改選這一個（Finder／Windows 的行為）
                if (sel.Count == 1 && sel.Contains(path) && OnLabel(idx, e.Location) && (DateTime.Now - lastItemDown).TotalMilliseconds > SystemInformation.DoubleClickTime)
                    renameCand = path;
                // A press on an item already in a multi-selection keeps the group for a possible
                // drag; other presses select only this item.
                if (sel.Contains(path) && sel.Count > 1) collapseTo = path;
                else { sel.Clear(); sel.Add(path); }
                // The clicked item becomes the anchor for a later Shift range.
                anchor = path;
                dragPending = true;
            }
            lastItemDown = DateTime.Now;
            Render();
        }

        // 「裸圖示」模式下，移動／縮放時才把外框畫出來
        private bool Revealed { get { return mode == Mode.Move || mode == Mode.Resize; } }
        /// <summary>
        /// Redraws only when the last drawn bare state no longer matches the current move or resize
        /// state.
        /// </summary>
        private void SyncFrame() { if (app.Cfg.frameless && lastBare == Revealed) Render(); }

        // 按的位置是不是在圖示下方的文字區
        private bool OnLabel(int idx, Point p)
        {
            // True when the press is below the icon, that is, on the label area of the cell.
            Rectangle content = ContentRect;
            Rectangle cell = Grid().Cell(idx, content.X, content.Y - scrollY);
            // The icon ends at the cell top plus S(8) plus the icon size, the same offsets
            // PaintAll uses.
            return p.Y >= cell.Y + S(8) + IconPx;
        }

        private void RenameTick()
        {
            // One-shot: stopped and the candidate cleared before anything else.
            renameTimer.Stop();
            string cand = renameCand; renameCand = null;
            // Skips the rename if a move, resize or band started, or a menu opened, after the
            // timer was armed.
            if (cand == null || mode != Mode.None || app.MenuActive) return; // 剛剛才決定要開始拖放／右鍵選單了，省略改名
            int idx = IndexOfPath(cand);
            // The item must still be listed and be the only selection.
            if (idx >= 0 && sel.Count == 1 && sel.Contains(cand)) RenameItem(idx);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Asks the app to refresh the bin state soon so a bin icon can change.
            if (hasBin) app.QueryBinSoon();
        }

        private void SelectOnly(string path)
        {
            sel.Clear(); sel.Add(path);
            anchor = path;
            Render();
        }

        /// <summary>
        /// Linear, case-insensitive search; -1 when the path is no longer listed.
        /// </summary>
        private int IndexOfPath(string path)
        {
            for (int i = 0; i < items.Count; i++)
                if (string.Equals(items[i].path, path, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Returns paths in display order, not set order, and leaves out selected paths that are no
        /// longer listed.
        /// </summary>
        private List<string> SelectedPaths()
        {
            List<string> r = new List<string>();
            foreach (Item it in items)
                if (sel.Contains(it.path)) r.Add(it.path);
            return r;
        }

        public int SelectedCount { get { return sel.Count; } }

        public void ClearSelection()
        {
            if (sel.Count == 0) return;
            sel.Clear(); Render();
        }

        /// <summary>
        /// Callers outside the class use this to show a short message in the box.
        /// </summary>
        public void Toast(string text)
        {
            ShowOsd(text);
            Render();
        }

        /// <summary>鍵盤動作：刪除／重新命名／開啟／全選／清空選取／複製／剪下／貼上／分頁籤左右移</summary>
        public void KeyAction(int act)
        {
            // 收合起來也能移動分頁籤
            if (act == KeyTabLeft || act == KeyTabRight) { app.MoveTab(this, act == KeyTabLeft ? -1 : 1); return; }
            // The selection is read once; only the actions below that need it use it.
            List<string> paths = SelectedPaths();
            if (act == KeyPaste) { Paste(); return; }
            if (act == KeyCopy || act == KeyCut) { CopySelection(act == KeyCut); return; }
            if (act == KeySelectAll)
            {
                // Select-all is ignored while folded, so hidden items never get selected.
                if (Folded) return;
                foreach (Item it in items) sel.Add(it.path);
                Render();
                return;
            }
            if (act == KeyClear) { ClearSelection(); return; }
            // Rename, open and delete all need something selected.
            if (paths.Count == 0) return;
            if (act == KeyRename)
            {
                // Renaming acts only when exactly one item is selected.
                if (paths.Count == 1) RenameItem(IndexOfPath(paths[0]));
            }
            else if (act == KeyOpen)
            {
                // More than eight items need confirmation; opening stops at the first failure
                // after one message.
                if (paths.Count > 8 && !app.Confirm("要一次開啟這 " + paths.Count + " 個項目嗎？")) return;
                foreach (string p in paths)
                    try { Shell.Open(p); }
                    catch (Exception ex) { app.Notify("開不起來：" + Path.GetFileName(p) + "\n" + ex.Message); break; }
            }
            else if (act == KeyDelete)
            {
                // One item is named in the question; more show only a count.
                string what = paths.Count == 1 ? "「" + Shell.DisplayName(paths[0]) + "」" : "這 " + paths.Count + " 個項目";
                if (!app.Confirm("要把" + what + "丟到資源回收筒嗎？")) return;
                foreach (string p in paths)
                    try { if (Ops.Exists(p)) Shell.Recycle(p); }
                    catch (Exception ex) { app.Notify("刪不掉：" + Path.GetFileName(p) + "\n" + ex.Message); break; }
                // Reloads after the last recycle, including after a failure stopped the loop.
                Reload();
            }
        }

        private Point ToContent(Point p)
        {
            Rectangle content = ContentRect;
            // Clamps to the content edges so a band dragged outside stops at the border; y also
            // gets scrollY added.
            int x = Math.Max(content.Left, Math.Min(content.Right, p.X));
            int y = Math.Max(content.Top, Math.Min(content.Bottom, p.Y));
            return new Point(x - content.X, (y - content.Y) + scrollY);
        }

        private Rectangle BandRect()
        {
            // Normalizes the two corners so the band works in any drag direction.
            return Rectangle.FromLTRB(Math.Min(bandA.X, bandB.X), Math.Min(bandA.Y, bandB.Y),
                Math.Max(bandA.X, bandB.X), Math.Max(bandA.Y, bandB.Y));
        }

        // 依橡皮筋範圍設定選取（兩點都是內容座標）
        public void ApplyBand(Point a, Point b, bool keepBase)
        {
            // Stores the corners so PaintAll can draw the band.
            bandA = a; bandB = b;
            Rectangle r = BandRect();
            GridLayout grid = Grid();
            // The selection is rebuilt from scratch on each call, so shrinking the band deselects
            // items again.
            sel.Clear();
            if (keepBase && bandBase != null)
                foreach (string p in bandBase) sel.Add(p);
            for (int i = 0; i < items.Count; i++)
            {
                // Cells are taken at origin 0,0, which is content coordinates, the same system the
                // band uses.
                Rectangle cell = grid.Cell(i, 0, 0);
                // Each cell shrinks by S(6) and S(4) before the test, so the band must reach into
                // an item, not just touch its padding.
                cell.Inflate(-S(6), -S(4));
                if (cell.IntersectsWith(r)) sel.Add(items[i].path);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The first move after entering counts as entering for SyncFrame.
            if (!mouseIn) { mouseIn = true; SyncFrame(); }
            // Hovering a folded strip starts the peek timer; PeekTick then decides whether to open
            // it.
            if (Folded && app.Cfg.hoverPeek && !peekTimer.Enabled) { peekMs = 0; peekTimer.Start(); }
            if (mode == Mode.Band)
            {
                Size drag = SystemInformation.DragSize;
                // The band appears only after the mouse moves past the system drag size, so a
                // plain click on empty space just clears the selection.
                if (!bandMoved && Math.Abs(e.X - dragStart.X) < drag.Width && Math.Abs(e.Y - dragStart.Y) < drag.Height) return;
                bandMoved = true;
                // Whether the old selection is kept depends on Ctrl at each move, not only at the
                // press.
                ApplyBand(bandA, ToContent(e.Location), (ModifierKeys & Keys.Control) != 0);
                Render();
                return;
            }

            if (mode != Mode.None)
            {
                Point cp = Cursor.Position;
                // Offsets are measured from the press position in screen coordinates.
                int dx = cp.X - downScreen.X, dy = cp.Y - downScreen.Y;
                Rectangle b = downBounds;
                Rectangle vs = SystemInformation.VirtualScreen;
                // Holding Alt turns snapping off for this step.
                bool snap = (ModifierKeys & Keys.Alt) == 0; // 按住 Alt 暫時不吸附
                // The followers list is handed over only for a move; work areas let the box snap
                // to screen edges too.
                List<Rectangle> others = snap ? app.OtherZoneRects(this, mode == Mode.Move ? followers : null) : null;
                List<Rectangle> wa = snap ? App.WorkAreas() : null; // 也吸到螢幕工作區的邊
                int snapDist = S(SnapDistance), snapGap = S(SnapGap);

                if (mode == Mode.Move)
                {
                    int x = b.X + dx, y = b.Y + dy;
                    // Snapping uses BaseH, the real on-screen height, so a peeking strip snaps
                    // like a collapsed one.
                    if (snap) { Point s = Ops.SnapMove(new Rectangle(x, y, Cfg.w, BaseH), others, wa, snapDist, snapGap); x = s.X; y = s.Y; }
                    // At least S(60) of the box stays on the virtual screen horizontally.
                    Cfg.x = Math.Max(vs.Left - b.Width + S(60), Math.Min(vs.Right - S(60), x));
                    // The top never goes above the screen, and the title bar always stays above
                    // the screen's bottom edge.
                    Cfg.y = Math.Max(vs.Top, Math.Min(vs.Bottom - TitleH, y));
                    ApplyBounds(false);
                    if (app.Cfg.blur) Render(); // 模糊底要跟著位置重畫
                    if (followers != null)
                        for (int i = 0; i < followers.Count; i++)
                            followers[i].MoveTo(followerStart[i].X + Cfg.x - b.X, followerStart[i].Y + Cfg.y - b.Y);
                }
                else
                {
                    // Each edge starts from the press rectangle; only the dragged edges take the
                    // mouse offset.
                    int l = b.Left, t = b.Top, r = b.Right, bo = b.Bottom;
                    if ((edges & EL) != 0) l = b.Left + dx;
                    if ((edges & ER) != 0) r = b.Right + dx;
                    if ((edges & ET) != 0) t = b.Top + dy;
                    if ((edges & EB) != 0) bo = b.Bottom + dy;
                    if (snap)
                    {
                        // A normalized, at least 1×1 rectangle is handed to SnapDelta, even while
                        // edges cross.
                        Rectangle rect = Rectangle.FromLTRB(Math.Min(l, r - 1), Math.Min(t, bo - 1), r, bo);
                        if ((edges & EL) != 0) l += Ops.SnapDelta(rect, EL, others, wa, snapDist, snapGap);
                        if ((edges & ER) != 0) r += Ops.SnapDelta(rect, ER, others, wa, snapDist, snapGap);
                        if ((edges & ET) != 0) t += Ops.SnapDelta(rect, ET, others, wa, snapDist, snapGap);
                        if ((edges & EB) != 0) bo += Ops.SnapDelta(rect, EB, others, wa, snapDist, snapGap);
                    }
                    // Minimum size is applied after snapping and moves the dragged edge; dragging
                    // the left edge past the right stops it at r - MinW.
                    if ((edges & EL) != 0) l = Math.Min(l, r - MinW);
                    if ((edges & ER) != 0) r = Math.Max(r, l + MinW);
                    if ((edges & ET) != 0) t = Math.Min(t, bo - MinH);
                    if ((edges & EB) != 0) bo = Math.Max(bo, t + MinH);
                    // Cfg is updated during the drag; the save waits for the mouse-up.
                    Cfg.x = l; Cfg.y = t; Cfg.w = r - l; Cfg.h = bo - t;
                    ApplyBounds(false);
                    ClampScroll();
                    Render();
                }
                // Marks the change so OnMouseUp saves once.
                boundsDirty = true;
                return;
            }

            if (dragPending && e.Button == MouseButtons.Left)
            {
                Size drag = SystemInformation.DragSize;
                // The same system drag threshold decides when a press on an item becomes a drag.
                if (Math.Abs(e.X - dragStart.X) >= drag.Width || Math.Abs(e.Y - dragStart.Y) >= drag.Height)
                {
                    dragPending = false;
                    collapseTo = null;
                    renameCand = null; // 已經變成拖曳，取消預備的改名
                    // BeginItemDrag blocks inside DoDragDrop until the drop ends.
                    if (sel.Count > 0) BeginItemDrag();
                }
                return;
            }

            // With no button-driven action, the cursor and hover follow the mouse.
            int ed = EdgeAt(e.Location);
            Cursor cur = CursorFor(ed);
            if (Cursor != cur) Cursor = cur;

            // Hover is only set below the title bar and away from resize edges.
            int h = (ed == 0 && e.Y >= TitleH) ? IndexAt(e.Location) : -1;
            if (h != hover) { hover = h; Render(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A release always ends a pending drag.
            dragPending = false;

            if (mode == Mode.Band)
            {
                // Band selection needs no save; only the band is cleared.
                mode = Mode.None; bandBase = null;
                Render();
                return;
            }

            if (mode != Mode.None)
            {
                mode = Mode.None;
                // Only a move or resize that changed something is saved.
                if (boundsDirty) { boundsDirty = false; app.Save(); }
                SyncFrame(); // 放手之後收回外框
                return;
            }

            // A press on a member of a multi-selection with no drag after it narrows the selection
            // to that item.
            if (e.Button == MouseButtons.Left && collapseTo != null)
            {
                string p = collapseTo; collapseTo = null;
                SelectOnly(p);
            }

            // 在已選圖示的文字上單擊並放開 → 等過了雙擊時間才開始改名，雙擊就不會被當成改名
            if (e.Button == MouseButtons.Left && renameCand != null)
            {
                int rh = IndexAt(e.Location);
                if (rh >= 0 && string.Equals(items[rh].path, renameCand, StringComparison.OrdinalIgnoreCase))
                {
                    // The rename waits a little longer than the double-click time; a second press
                    // in that time stops the timer in OnMouseDown.
                    renameTimer.Interval = SystemInformation.DoubleClickTime + 80;
                    renameTimer.Start();
                }
                else renameCand = null;
            }

            // The index is read now; the menu opens after this handler returns.
            if (e.Button == MouseButtons.Right)
            {
                int idx = e.Y >= TitleH ? IndexAt(e.Location) : -1;
                BeginInvoke((MethodInvoker)delegate
                {
                    if (IsDisposed) return;
                    // The item list may have been reloaded in between, so the index is checked
                    // again.
                    if (idx >= 0 && idx < items.Count) ShowItemMenu(idx);
                    else ShowZoneMenu();
                });
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing mouseIn lets the next mouse move count as entering again.
            mouseIn = false;
            if (hover != -1) { hover = -1; Render(); }
            SyncFrame();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left) return;
            // Double-clicking the chevron does nothing; the first press already toggled collapse.
            if (OnChevron(e.Location)) return;
            // A double-click on the title bar renames the zone or the current tab.
            if (e.Y < TitleH) { RenameZone(); return; }
            int idx = IndexAt(e.Location);
            if (idx >= 0) OpenItem(idx);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            HandledMouseEventArgs he = e as HandledMouseEventArgs;
            // Marks the wheel as handled so it is not passed on.
            if (he != null) he.Handled = true; // 滾輪事件自己處理掉
            // Folded strips and Ctrl+wheel do not scroll here.
            if (Folded || (ModifierKeys & Keys.Control) != 0) return;
            int old = scrollY;
            // One notch (120) scrolls half a cell; with CellH 98 that is 49 pixels, down for a
            // negative Delta.
            scrollY -= e.Delta * CellH / 240;
            ClampScroll();
            if (scrollY != old) { hover = -1; Render(); }
        }

        private void BeginItemDrag()
        {
            DataObject data = new DataObject();
            // Dragged paths come in display order.
            List<string> files = SelectedPaths();
            if (files.Count == 0) return; // 沒有東西可拖就不開始
            // Each path is reported to the app before the drag, so files dropped on the desktop
            // are treated as sent by this program.
            foreach (string p in files) app.NoteOut(p); // 拖出去當作自己發的，免得桌面又收回來
            // FileDrop is set as a string[] (what SetFileDropList stores on Windows; Mono's stores
            // the StringCollection itself, which the GetData(FileDrop) as string[] readers miss).
            data.SetData(DataFormats.FileDrop, files.ToArray());
            // The zone id is included so the drop target can tell which zone the drag came from.
            data.SetData(DragTag, Cfg.id);
            // Copy, move and link are all offered; the target picks the effect.
            DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            // The files may have left the folder during the drag, so a reload is queued.
            QueueReload();
        }

        private void DragFeedback(DragEventArgs e)
        {
            // While the app is locked, nothing can be dropped.
            if (app.Locked) { e.Effect = DragDropEffects.None; return; }
            // Hovering another tab switches to it at most once every 400 ms; this event then shows
            // no effect.
            ZoneCfg hop = OtherTabAt(PointToClient(new Point(e.X, e.Y)));
            if (hop != null)
            {
                // 拖曳到別的分頁籤上＝換到那一頁。拖放事件會不斷進來，所以節流別閃跳。
                if ((DateTime.Now - lastTabHop).TotalMilliseconds > 400)
                {
                    lastTabHop = DateTime.Now;
                    e.Effect = DragDropEffects.None; insertMark = -1;
                    app.SwitchTab(hop);
                    return;
                }
            }
            // A link is wanted when OnDragEnter asked for one, or when outside files are being
            // dragged and KeyState bit 4 (Shift) is not held.
            bool wantLink = dragAsLink || (dragOutside && (e.KeyState & 4) == 0);
            if (wantLink)
                e.Effect = (e.AllowedEffect & DragDropEffects.Link) != 0 ? DragDropEffects.Link : DragDropEffects.Copy;
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = (e.AllowedEffect & DragDropEffects.Move) != 0 ? DragDropEffects.Move
                         : (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
            else if (e.Data.GetDataPresent(IdListFormat) && (e.AllowedEffect & DragDropEffects.Link) != 0)
                e.Effect = DragDropEffects.Link;
            else { e.Effect = DragDropEffects.None; return; }

            // 收合的區域在拖曳經過時暫時展開
            if (Folded && app.Cfg.hoverPeek) { peek = true; peekMs = 0; ApplyBounds(false); ClampScroll(); peekTimer.Start(); }

            // A folded strip always adds at the end; otherwise the slot under the cursor is used.
            int m = Folded ? items.Count : InsertIndexAt(PointToClient(new Point(e.X, e.Y)));
            // Redraws only when the insertion line moves.
            if (m != insertMark) { insertMark = m; Render(); }
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // Resets the link flag for each new drag before checking the new data.
            dragAsLink = false;
            try
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Ops.ShouldLinkInstead decides from the file list and whether the source allows
                // moving.
                dragAsLink = files != null && Ops.ShouldLinkInstead(files, (e.AllowedEffect & DragDropEffects.Move) != 0);
                dragOutside = false;
                if (files != null) foreach (string f in files)
                    if (!Ops.SamePath(Path.GetDirectoryName(f), Paths.ZoneDir(Cfg)) && Ops.DropAction(f, false) == 1) dragOutside = true;
                MemoryStream ms;
                // With a file list and no link planned yet, virtual items in the shell ID list
                // also switch the drop to links.
                if (!dragAsLink && files != null && (ms = e.Data.GetData(IdListFormat) as MemoryStream) != null)
                    dragAsLink = Shell.IdListHasVirtual(ms.ToArray());
            }
            catch { }
            // Feedback is given on enter as well as on every DragOver.
            DragFeedback(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            DragFeedback(e);
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            if (insertMark != -1) { insertMark = -1; Render(); }
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            // A locked app refuses the drop, clears the mark and lets GuardLocked respond.
            if (app.Locked)
            {
                e.Effect = DragDropEffects.None; insertMark = -1; Render(); app.GuardLocked();
                return;
            }
            // The slot shown during the drag is used if there is one; otherwise it is computed
            // from the drop point.
            int ins = insertMark >= 0 ? insertMark : InsertIndexAt(PointToClient(new Point(e.X, e.Y)));
            insertMark = -1;

            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            bool allowMove = (e.AllowedEffect & DragDropEffects.Move) != 0;
            // The effect stays None; files are moved, copied or linked here by BringIn.
            e.Effect = DragDropEffects.None;
            string dir = Paths.ZoneDir(Cfg);

            // The link flag is read once and cleared for the next drag.
            bool linkIt = dragAsLink;
            dragAsLink = false;

            // Shortcut path: taken when there is no file list or links were planned.
            if (files == null || files.Length == 0 || linkIt)
            {
                try
                {
                    MemoryStream ms = e.Data.GetData(IdListFormat) as MemoryStream;
                    List<string> made = null;
                    // First tries shortcuts from the shell ID list; an empty result falls back to
                    // the file list.
                    if (ms != null) made = Shell.CreateLinksFromIdList(ms.ToArray(), dir);
                    if (made == null || made.Count == 0)
                    {
                        if (files != null)
                        {
                            made = new List<string>();
                            foreach (string f in files)
                            {
                                // A drive root such as D:\ has no file name, so its colon and
                                // backslashes are removed to make a label.
                                string label = Path.GetFileName(f.TrimEnd('\\'));
                                if (string.IsNullOrEmpty(label)) label = f.Replace(":", "").Replace("\\", "");
                                // SafeName gives a usable file name, with a fallback word when
                                // nothing is left.
                                string lp = Path.Combine(dir, Ops.SafeName(label, "資料夾") + ".lnk");
                                // An existing shortcut with the same name is kept and counted as
                                // placed.
                                if (!File.Exists(lp)) Shell.CreateLink(lp, f);
                                made.Add(lp);
                            }
                        }
                    }
                    if (made != null)
                    {
                        List<string> newOrder = new List<string>(Cfg.order);
                        foreach (string m in made)
                        {
                            string nm = Path.GetFileName(m);
                            // New names go in at the drop slot, and the slot advances after each
                            // so several items keep their order; names already listed are skipped.
                            if (Ops.IndexOfName(newOrder, nm) < 0) newOrder.Insert(Math.Min(ins++, newOrder.Count), nm);
                        }
                        Cfg.order = newOrder;
                        if (made.Count > 0) app.SaveSoon();
                    }
                }
                catch (Exception ex) { Program.LogError(ex); }
                // Reloads even after a failure, so whatever was created shows up.
                Reload();
                return;
            }

            List<string> order = new List<string>(Cfg.order);
            List<string> problems = new List<string>();
            int copied = 0;
            // KeyState bit 4 is held as alt and decides between a shortcut and a move in
            // Ops.DropAction.
            bool alt = (e.KeyState & 4) != 0; // Shift

            foreach (string f in files)
            {
                try
                {
                    // Files already in this folder are only reordered and the sort switches to
                    // manual.
                    if (Ops.SamePath(Path.GetDirectoryName(f), dir))
                    {
                        // 區域內部拖曳只調順序，不搬檔
                        int i = Ops.IndexOfName(order, Path.GetFileName(f));
                        // MoveInList returns the new index; the next item goes right after it.
                        if (i >= 0) ins = Ops.MoveInList(order, i, Math.Min(ins, order.Count)) + 1;
                        Cfg.sort = "manual";
                        continue;
                    }
                    // Any other file is linked, copied or moved in by BringIn, and its resulting
                    // name is added at the slot.
                    string r = BringIn(f, dir, allowMove, alt, ref copied);
                    if (Ops.IndexOfName(order, Path.GetFileName(r)) < 0)
                    { if (ins > order.Count) ins = order.Count; order.Insert(ins++, Path.GetFileName(r)); }
                }
                catch (Exception ex) { problems.Add(Path.GetFileName(f) + "：" + ex.Message); }
            }

            // The new order is stored before Reload so the added names are listed where they were
            // dropped.
            Cfg.order = order;
            Reload();
            app.SaveSoon();

            // Only the count and the first problem are shown.
            if (problems.Count > 0)
                app.Notify("有 " + problems.Count + " 個放不進來\n" + problems[0]);
            else if (copied > 0)
                app.Notify(copied + " 個圖示在「公用桌面」，要系統管理員才移得走，已改成複製一份進來。桌面上原本那個可以自己刪掉。");
        }

        // 拖進來 / 貼上共用；回傳放到區域裡的路徑
        private string BringIn(string f, string dir, bool wantMove, bool shift, ref int copied)
        {
            // Action 1 makes a shortcut, 2 copies, and anything else moves unless the caller did
            // not ask for a move.
            int action = Ops.DropAction(f, shift);
            if (action == 1)
            {
                // 改放捷徑：在區域裡建一個指向原檔的捷徑；同名捷徑已經指向別處就另取名字
                string lp = Path.Combine(dir, Ops.LinkNameFor(f));
                // An existing shortcut pointing at the same target is reused; one pointing
                // elsewhere makes this one take a unique name.
                if (File.Exists(lp) && !Ops.SamePath(Shell.LinkTarget(lp), f)) lp = Ops.UniquePath(dir, Path.GetFileName(lp));
                if (!File.Exists(lp)) Shell.CreateLink(lp, f);
                return lp;
            }
            // Copies when the action asks for a copy or when moving was not requested.
            if (action == 2 || !wantMove) return Ops.CopyTo(f, dir);
            bool needsCopy;
            // When MoveTo had to copy instead of move, the count lets OnDragDrop explain why.
            string moved = Ops.MoveTo(f, dir, out needsCopy);
            if (needsCopy) copied++;
            return moved;
        }

        // ---------------------------------------------------------------
        // 剪貼簿
        // ---------------------------------------------------------------
        public void CopySelection(bool cut)
        {
            List<string> paths = SelectedPaths();
            if (paths.Count == 0) return;
            try
            {
                DataObject data = new DataObject();
                // A string[], as in BeginItemDrag, so Paste reads it back on every platform.
                data.SetData(DataFormats.FileDrop, paths.ToArray());
                // Preferred DropEffect is a 4-byte value; cut writes 2 (move) and copy writes 5,
                // and Paste tests only bit 2 of the first byte.
                data.SetData("Preferred DropEffect", new MemoryStream(new byte[] { (byte)(cut ? 2 : 5), 0, 0, 0 }));
                if (cut) data.SetData(CutMarker, Cfg.id);
                // The data is copied to the clipboard so it stays after the program exits.
                Clipboard.SetDataObject(data, true);
                // The app records the cut paths so PaintAll dims them; a copy clears that record.
                app.SetCut(cut ? paths : null);
                ShowOsd((cut ? "已剪下 " : "已複製 ") + paths.Count + " 個");
                Render();
            }
            catch (Exception ex) { app.Notify((cut ? "剪下" : "複製") + "失敗：" + ex.Message); }
        }

        public static bool ClipboardHasFiles()
        {
            try { return Clipboard.ContainsFileDropList(); } catch { return false; }
        }

        public void Paste()
        {
            string[] files = null;
            bool cut = false;
            try
            {
                IDataObject data = Clipboard.GetDataObject();
                if (data == null) return;
                files = data.GetData(DataFormats.FileDrop) as string[];
                MemoryStream ms = data.GetData("Preferred DropEffect") as MemoryStream;
                // Cut is detected only from the drop-effect bit; a missing value means copy.
                if (ms != null && ms.Length >= 1) cut = (ms.ToArray()[0] & 2) != 0;
            }
            catch (Exception ex) { app.Notify("讀不到剪貼簿：" + ex.Message); return; }
            if (files == null || files.Length == 0) return;

            // Pasting does the real work; for a cut that pasted something the clipboard and the
            // app's cut record are cleared afterwards so it cannot be pasted twice.
            if (PasteFiles(files, cut) > 0 && cut)
            {
                // 剪下只能貼一次
                try { Clipboard.Clear(); } catch { }
                app.SetCut(null);
            }
        }

        /// <summary>
        /// Returns how many items were pasted.
        /// </summary>
        public int PasteFiles(string[] files, bool cut)
        {
            // A locked app refuses the paste.
            if (app.GuardLocked()) return 0;
            string dir = Paths.ZoneDir(Cfg);
            List<string> order = new List<string>(Cfg.order);
            List<string> problems = new List<string>();
            List<string> made = new List<string>();
            int copied = 0;

            foreach (string f in files)
            {
                try
                {
                    // Sources that no longer exist are reported instead of failing.
                    if (!Ops.Exists(f)) { problems.Add(Path.GetFileName(f) + "：原本的檔案已經不在了"); continue; }
                    // Shift is always false here, so only Ops.DropAction and the cut flag decide
                    // between link, copy and move.
                    string r = BringIn(f, dir, cut, false, ref copied); // 剪下的就搬，複製的就複製
                    made.Add(r);
                    // Pasted names are added at the end of the order.
                    if (Ops.IndexOfName(order, Path.GetFileName(r)) < 0) order.Add(Path.GetFileName(r));
                }
                catch (Exception ex) { problems.Add(Path.GetFileName(f) + "：" + ex.Message); }
            }

            Cfg.order = order;
            // The selection becomes the new items before Reload, so Reload's pruning keeps them
            // selected.
            sel.Clear();
            foreach (string p in made) sel.Add(p);
            Reload();
            app.SaveSoon();

            if (problems.Count > 0) app.Notify("有 " + problems.Count + " 個貼不進來\n" + problems[0]);
            else ShowOsd("已貼上 " + made.Count + " 個");
            Render();
            return made.Count;
        }

        public int ItemCount { get { return items.Count; } } // 測試用：拖放後裡面有幾項

        // 模擬把檔案拖進區域的指定位置（自動化測試用；走同一條拖放路線）
        public void SimulateDrop(string[] files, int insertAt)
        {
            // Setting insertMark first makes OnDragDrop use this slot instead of a mouse position.
            insertMark = insertAt;
            // KeyState is 0, and Move is both allowed and proposed, so files from outside are
            // moved unless Ops.DropAction picks a copy or link.
            OnDragDrop(new DragEventArgs(
                new DataObject(DataFormats.FileDrop, files), 0, 0, 0,
                DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Move));
        }

        private void OpenItem(int idx)
        {
            // Indexes out of range are ignored.
            if (idx < 0 || idx >= items.Count) return;
            try { Shell.Open(items[idx].path); }
            catch (Exception ex) { app.Notify("開不起來：" + ex.Message); }
        }

        // 編輯框顯示在圖示附近（螢幕座標）
        private Rectangle LabelRectOnScreen(int idx)
        {
            Rectangle content = ContentRect;
            Rectangle cell = Grid().Cell(idx, content.X, content.Y - scrollY);
            // The edit box is S(40) wider than the cell and sits just under the icon.
            Rectangle r = new Rectangle(cell.X - S(20), cell.Y + S(8) + IconPx + S(2), cell.Width + S(40), S(24));
            return RectangleToScreen(r);
        }

        public void RenameZone()
        {
            // 編輯框蓋在標題列上；有分頁籤時蓋在目前那一個標籤上
            Rectangle r = RectangleToScreen(new Rectangle(S(8), S(2), Math.Max(S(160), Cfg.w - S(16)), TitleH - S(4)));
            // With tabs, the edit box moves onto the current tab and is at least S(140) wide.
            foreach (KeyValuePair<ZoneCfg, Rectangle> kv in TabRects())
                if (kv.Key == Cfg) r = RectangleToScreen(new Rectangle(kv.Value.X, S(2), Math.Max(S(140), kv.Value.Width), TitleH - S(4)));
            // A null result means the user cancelled.
            string name = InputPopup.Ask(r, Cfg.name);
            if (name == null) return;
            name = name.Trim();
            if (name.Length == 0 || name == Cfg.name) return;
            // The folder name is a sanitized form of the new name.
            string folder = Ops.SafeName(name, "區域");

            // The watcher is stopped before the folder moves and restarted afterwards on the new
            // folder.
            StopWatcher();
            try
            {
                // The folder is renamed only when its sanitized name differs beyond letter case.
                if (!string.Equals(folder, Cfg.folder, StringComparison.OrdinalIgnoreCase))
                {
                    // UniquePath avoids a clash with another zone's folder in the store.
                    string dest = Ops.UniquePath(Paths.Store, folder);
                    Directory.Move(Paths.ZoneDir(Cfg), dest);
                    Cfg.folder = Path.GetFileName(dest);
                }
                Cfg.name = name;
            }
            catch (Exception ex) { app.Notify("改名失敗：" + ex.Message); }
            // The watcher restarts, the config is saved and the list reloaded even when the rename
            // failed.
            StartWatcher();
            app.Save();
            Reload();
        }

        private void RenameItem(int idx)
        {
            if (idx < 0 || idx >= items.Count) return;
            Item it = items[idx];
            // Folders keep their full name; files may be edited without their extension.
            bool isDir = Directory.Exists(it.path);
            string fileName = Path.GetFileName(it.path);
            string ext = isDir ? "" : Path.GetExtension(fileName);
            // The extension is shown for editing only when the display label already ends with it;
            // for report.docx shown as "report", the user edits "report" and .docx is added back.
            bool hasExt = ext.Length > 0 && it.label.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
            string label = hasExt || isDir ? fileName : Path.GetFileNameWithoutExtension(fileName);

            string name = InputPopup.Ask(LabelRectOnScreen(idx), label);
            if (name == null) return;
            // 檔名裡不能用的字元交給 SafeName 處理；顯示名稱沒有副檔名時把原本的副檔名接回去
            string newName = Ops.SafeName(name, label) + (hasExt ? "" : ext);
            if (newName == fileName) return;
            string dest = Path.Combine(Paths.ZoneDir(Cfg), newName);
            // A name already in use is refused, except for a change that only differs in letter
            // case.
            if (Ops.Exists(dest) && !string.Equals(newName, fileName, StringComparison.OrdinalIgnoreCase))
            { app.Notify("這個區域裡已經有「" + newName + "」了"); return; }
            try
            {
                if (isDir) Directory.Move(it.path, dest);
                else File.Move(it.path, dest);
                int i = Ops.IndexOfName(Cfg.order, fileName);
                // The new name replaces the old one in place, so the item keeps its position.
                if (i >= 0) Cfg.order[i] = newName;
            }
            catch (Exception ex) { app.Notify("改名失敗：" + ex.Message); }
            Reload();
            app.SaveSoon();
        }

        private void MoveItemToDesktop(int idx)
        {
            if (idx < 0 || idx >= items.Count) return;
            // The path that lands on the desktop is reported to the app as sent out by this
            // program.
            try { bool needsCopy; app.NoteOut(Ops.MoveTo(items[idx].path, Paths.Desktop, out needsCopy)); }
            catch (Exception ex) { app.Notify("移不回桌面：" + ex.Message); }
            Reload();
        }

        private void DeleteItem(int idx)
        {
            if (idx < 0 || idx >= items.Count) return;
            if (!app.Confirm("要把「" + items[idx].label + "」丟到資源回收筒嗎？")) return;
            try { Shell.Recycle(items[idx].path); }
            catch (Exception ex) { app.Notify("刪不掉：" + ex.Message); }
            Reload();
        }

        // 解散區域：把所有圖示搬回桌面，再刪掉資料夾
        public List<string> MoveAllToDesktop()
        {
            // Watching stops so emptying the folder does not trigger reloads; on failure Dissolve
            // starts it again.
            StopWatcher();
            List<string> problems = new List<string>();
            string dir = Paths.ZoneDir(Cfg);
            try
            {
                foreach (string f in Directory.GetFileSystemEntries(dir))
                {
                    // desktop.ini is left behind and not moved.
                    if (string.Equals(Path.GetFileName(f), "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    try { bool needsCopy; app.NoteOut(Ops.MoveTo(f, Paths.Desktop, out needsCopy)); }
                    catch (Exception ex) { problems.Add(Path.GetFileName(f) + "：" + ex.Message); }
                }
                // The folder is deleted only if every entry moved out.
                if (problems.Count == 0) Directory.Delete(dir, true);
            }
            catch (Exception ex) { problems.Add(ex.Message); }
            return problems;
        }

        private void Dissolve()
        {
            if (!app.Confirm("要解散「" + Cfg.name + "」嗎？\n\n裡面的 " + items.Count + " 個圖示會搬回桌面，不會刪除。"))
                return;
            List<string> problems = MoveAllToDesktop();
            if (problems.Count > 0)
            {
                app.Notify("有 " + problems.Count + " 個搬不回桌面，區域先保留\n" + problems[0]);
                StartWatcher();
                Reload();
                return;
            }
            // Only a fully emptied zone is removed from the app.
            app.RemoveZone(this);
        }

        // ---------------------------------------------------------------
        // 右鍵選單
        // ---------------------------------------------------------------
        // 圖示上的右鍵選單：先試 Windows 自己的系統選單（加上本程式的幾個項目）；開不出來就改用簡單選單。
        // ShellMenu.Show 的回傳值：-1 失敗、0 沒選／系統自己處理、1 移回桌面／拿掉、4 線上檢查檔案
        private void ShowItemMenu(int idx)
        {
            if (idx < 0 || idx >= items.Count) return;
            string path = items[idx].path;
            // When the right-clicked item is part of the selection, the menu acts on the whole
            // selection; otherwise only on that item.
            List<string> paths = sel.Contains(path) ? SelectedPaths() : new List<string> { path };
            bool multi = paths.Count > 1;

            // A system target is used only for a single item, and the shell menu is then shown for
            // that target.
            string virt = multi ? null : items[idx].virt;
            string[] ctxPaths = virt != null ? new[] { virt } : paths.ToArray();
            string detachText = virt != null ? "從這個區域拿掉" : "移回桌面" + (multi ? "（" + paths.Count + " 個）" : "");

            // The file behind the item is looked up only for a single, non-system item; the check
            // entry depends on it.
            string realTarget = !multi && virt == null ? Shell.ResolveFile(path) : null;
            bool webCheck = realTarget != null; // 拿得到實體檔案才顯示「檢查這個檔案」
            // MenuActive tells PeekTick and RenameTick that a menu is open, and it is cleared in
            // finally even if the menu throws.
            app.MenuActive = true; menuHere = true; // 系統選單開著的時候記下來
            bool rename, removeLink; int r;
            try
            {
                try { r = ShellMenu.Show(ctxPaths, Paths.ZoneDir(Cfg), Cursor.Position, app.MenuOwner(), detachText, virt != null, webCheck, out rename, out removeLink); }
                catch (Exception ex) { Program.LogError(ex); r = ShellMenu.Failed; rename = false; removeLink = false; }
            }
            finally { app.MenuActive = false; menuHere = false; }
            // The zone can be removed while the menu is open.
            if (IsDisposed) return;
            // A failed shell menu falls back to the plain WinForms menu.
            if (r == ShellMenu.Failed) { ShowSimpleItemMenu(idx); return; }
            if (Shell.IsBin(virt))
                app.QueryBinSoon(); // 筒裡可能剛清空或加了東西：馬上查一次
            if (r == ShellMenu.Nothing) return;
            if (r == ShellMenu.VirusTotal)
            {
                string target = realTarget;
                if (string.IsNullOrEmpty(target)) { app.Notify("找不到可以檢查的實體檔案"); return; }
                // Hashing can take a while, so it runs on the thread pool; the result opens a web
                // page keyed by the file's SHA-256, and errors are sent back to the UI thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { Shell.OpenUrl("https://www.virustotal.com/gui/file/" + Shell.Sha256(target)); }
                    catch (Exception ex) { MethodInvoker mi = delegate { app.Notify("算不出雜湊值：" + ex.Message); }; try { BeginInvoke(mi); } catch { } }
                });
                return;
            }
            // For a system item, detaching deletes only the shortcut file in the zone.
            if (virt != null && (r == ShellMenu.TopItem || removeLink))
            {
                try { File.Delete(path); } catch (Exception ex) { app.Notify("拿不掉：" + ex.Message); }
                Reload();
                return;
            }
            // The clicked item is looked up again by path, because the list may have reloaded
            // while the menu was open.
            int idx0 = IndexOfPath(path);
            if (r == ShellMenu.TopItem && multi)
            {
                // 群選時「移回桌面」對每一個選到的項目都做
                List<string> problems = new List<string>();
                // Multi-selection detach moves every item that still exists and reports only the
                // first problem.
                foreach (string p in paths)
                    try { if (Ops.Exists(p)) { bool needsCopy; app.NoteOut(Ops.MoveTo(p, Paths.Desktop, out needsCopy)); } }
                    catch (Exception ex) { problems.Add(Path.GetFileName(p) + "：" + ex.Message); }
                if (problems.Count > 0) app.Notify("有 " + problems.Count + " 個移不回桌面\n" + problems[0]);
                Reload();
            }
            else if (idx0 >= 0 && r == ShellMenu.TopItem) MoveItemToDesktop(idx0);
            else if (idx0 >= 0 && rename) RenameItem(idx0);
            else QueueReload();
        }

        private void ShowSimpleItemMenu(int idx)
        {
            // The item is looked up again by path when an entry is clicked, because the list may
            // reload while the menu is open.
            string path = items[idx].path;
            ContextMenuStrip m = new ContextMenuStrip();
            ToolStripMenuItem open = Mi("開啟", delegate(object s, EventArgs e) { OpenItem(IndexOfPath(path)); });
            Font bold = new Font(open.Font, FontStyle.Bold);
            open.Font = bold;
            m.Disposed += delegate { bold.Dispose(); };
            m.Items.Add(open);
            m.Items.Add(Mi("開啟檔案位置", delegate(object s, EventArgs e)
            { try { Shell.OpenLocation(path); } catch (Exception ex) { app.Notify(ex.Message); } }));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Mi("重新命名", delegate(object s, EventArgs e) { RenameItem(IndexOfPath(path)); }));
            m.Items.Add(Mi("移回桌面", delegate(object s, EventArgs e) { MoveItemToDesktop(IndexOfPath(path)); }));
            m.Items.Add(Mi("刪除（丟到資源回收筒）", delegate(object s, EventArgs e) { DeleteItem(IndexOfPath(path)); }));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Mi("內容", delegate(object s, EventArgs e)
            { try { Shell.Properties(path); } catch (Exception ex) { app.Notify(ex.Message); } }));
            app.ShowMenu(m);
        }

        /// <summary>
        /// Changing the sort reloads right away and saves.
        /// </summary>
        private void SetSort(string s) { Cfg.sort = s; Reload(); app.Save(); }

        public int IconSizeNow { get { return IconSize; } }

        // 畫在區域中央的提示訊息，過一下就消失
        private void ShowOsd(string text)
        {
            // Each message restarts the 1.1-second timer; callers then Render to show it.
            osd = text;
            osdTimer.Stop();
            osdTimer.Start();
        }

        public void Collected(int n)
        {
            ShowOsd("收進 " + n + " 個新圖示");
            Reload();
        }

        /// <summary>
        /// n = 128 with bounds 16..128 gives the maximum note; anything between gives an empty
        /// string.
        /// </summary>
        private static string LimitNote(int n, int min, int max) { return n >= max ? "（最大）" : (n <= min ? "（最小）" : ""); }

        public void SetIconSize(int n)
        {
            n = Math.Max(IconMin, Math.Min(IconMax, n));
            ShowOsd("圖示 " + n + LimitNote(n, IconMin, IconMax));
            // An unchanged size that the zone already owns only redraws to show the message.
            if (n == IconSize && Cfg.iconSize > 0) { Render(); return; }
            // Icon cache keys include the pixel size, so the list is reloaded to pick up new keys.
            Cfg.iconSize = n;  // 自己記這個區域；之後不再跟著全域設定走
            Reload();
            app.SaveSoon();
        }

        public int FontSizeNow { get { return FontSize; } }

        public int TitleSizeNow { get { return TitleSize; } }

        public void SetTitleSize(int n)
        {
            n = Math.Max(TitleMin, Math.Min(TitleMax, n));
            ShowOsd("標題 " + n + LimitNote(n, TitleMin, TitleMax));
            if (n == TitleSize) { Render(); return; }
            // 標題列高度跟著字大，收合時區域高度會變：照 SetCollapsed 的做法，把下方緊貼的區域一起移動
            List<ZoneWindow> below = app.ZonesAttachedBelow(this);
            int oldH = BaseH;
            // All tabs of the group take the same title size, so the shared title bar stays one
            // height.
            foreach (ZoneCfg z in Ops.TabsOf(app.Cfg, Cfg)) z.titleSize = n; // 同一組分頁籤一併跟上
            hover = -1;
            ApplyBounds(false); ClampScroll(); Render();
            // A taller or shorter title bar changes the collapsed height, so zones below are
            // shifted by the difference.
            int dy = BaseH - oldH;
            if (dy != 0) foreach (ZoneWindow z in below) z.MoveTo(z.Cfg.x, z.Cfg.y + dy);
            app.SaveSoon();
        }

        public void SetFontSize(int n)
        {
            n = Math.Max(FontMin, Math.Min(FontMax, n));
            ShowOsd("文字 " + n + LimitNote(n, FontMin, FontMax));
            // An unchanged size only redraws to show the message.
            if (n == Cfg.fontSize) { Render(); return; }
            Cfg.fontSize = n;
            hover = -1;
            ClampScroll(); // 格子高了，原來的捲動可能超過新範圍
            Render();
            app.SaveSoon();
        }

        private void EditColors()
        {
            // The old colors are kept so a cancelled dialog can restore them.
            string bodyBackup = Cfg.body, accentBackup = Cfg.accent;
            int alphaBackup = Cfg.alpha;
            Theme t = Theme.For(Cfg);
            using (ColorEditor ed = new ColorEditor(t.body, t.accent, Cfg.alpha, app.Scale))
            {
                // 編輯器放在區域右邊；放不下就放左邊，再不行就靠工作區右緣
                Rectangle wa = Screen.FromPoint(new Point(Cfg.x + Cfg.w / 2, Cfg.y)).WorkingArea;
                // The editor goes right of the box, else left of it, else against the work area's
                // right edge, and is kept inside the work area vertically.
                int px = Cfg.x + Cfg.w + S(12);
                if (px + ed.Width > wa.Right) px = Cfg.x - ed.Width - S(12);
                if (px < wa.Left) px = wa.Right - ed.Width - S(12);
                int py = Math.Max(wa.Top, Math.Min(wa.Bottom - ed.Height, Cfg.y));
                ed.Location = new Point(px, py);
                // Each change in the editor is written to Cfg and drawn at once as a live preview.
                ed.Changed = delegate
                {
                    Cfg.body = Theme.ToHex(ed.Body);
                    Cfg.accent = Theme.ToHex(ed.Accent);
                    Cfg.alpha = ed.Alpha;
                    Render();
                };
                // OK saves and keeps the new colors; any other result falls through to the restore
                // below.
                if (ed.ShowDialog() == DialogResult.OK) { app.Save(); return; }
            }
            if (IsDisposed) return;
            Cfg.body = bodyBackup; Cfg.accent = accentBackup; Cfg.alpha = alphaBackup;
            Render();
        }

        private void ShowZoneMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add(Mi("新增區域（在桌面拖出範圍）", delegate(object s, EventArgs e) { app.NewZoneInteractive(); }));
            ToolStripMenuItem sys = new ToolStripMenuItem("加入系統圖示");
            // Each system item pairs a label with a target for Shell.CreateSystemLink.
            foreach (string[] si in Shell.SystemItems)
            {
                string label = si[0], target = si[1];
                sys.DropDownItems.Add(Mi(label, delegate(object s, EventArgs e)
                {
                    if (app.GuardLocked()) return;
                    try { Shell.CreateSystemLink(Paths.ZoneDir(Cfg), target, label); Reload(); }
                    catch (Exception ex) { app.Notify("加不進來：" + ex.Message); }
                }));
            }
            m.Items.Add(sys);
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem paste = Mi("貼上", delegate(object s, EventArgs e) { Paste(); });
            // Paste is enabled only when the clipboard holds files right now.
            paste.Enabled = ClipboardHasFiles();
            paste.ShortcutKeyDisplayString = "Ctrl+V";
            m.Items.Add(paste);
            m.Items.Add(new ToolStripSeparator());
            List<ZoneCfg> tabs = Ops.TabsOf(app.Cfg, Cfg);
            bool grouped = tabs.Count > 1;
            m.Items.Add(Mi("新增分頁籤（同一個位置再放一組圖示）", delegate(object s, EventArgs e) { app.AddTab(this); }));
            if (grouped)
            {
                ToolStripMenuItem sw = new ToolStripMenuItem("切換分頁籤");
                foreach (ZoneCfg z in tabs)
                {
                    ZoneCfg target = z;
                    ToolStripMenuItem it = Mi(z.name, delegate(object s, EventArgs e) { if (target != Cfg) app.SwitchTab(target); });
                    it.Checked = z == Cfg;
                    sw.DropDownItems.Add(it);
                }
                m.Items.Add(sw);
                int ti = tabs.IndexOf(Cfg);
                ToolStripMenuItem left = Mi("這個分頁籤往左移", delegate(object s, EventArgs e) { app.MoveTab(this, -1); });
                left.ShortcutKeyDisplayString = "Ctrl+←"; left.Enabled = ti > 0;
                ToolStripMenuItem right = Mi("這個分頁籤往右移", delegate(object s, EventArgs e) { app.MoveTab(this, 1); });
                right.ShortcutKeyDisplayString = "Ctrl+→"; right.Enabled = ti < tabs.Count - 1;
                m.Items.Add(left); m.Items.Add(right);
                m.Items.Add(Mi("把這個分頁籤拆出去，變成獨立的區域", delegate(object s, EventArgs e) { app.DetachTab(this); }));
            }
            // 併進別的區域（當成它的分頁籤）
            ToolStripMenuItem mergeM = new ToolStripMenuItem("併入別的區域，成為它的分頁籤");
            foreach (ZoneCfg z in app.Cfg.zones)
            {
                if (z == Cfg) continue;
                // Tabs of this zone's own group are not offered as merge targets.
                if (grouped && z.group == Cfg.group) continue; // 同組就是自己人
                // From other groups only the active tab is listed, so each group appears once.
                if (z.group != "" && !z.tabActive) continue;   // 別組沒顯示的分頁籤不列出來
                ZoneCfg target = z;
                List<ZoneCfg> tz = Ops.TabsOf(app.Cfg, z);
                string t = z.name + (tz.Count > 1 ? " 等 " + tz.Count + " 個分頁籤" : "");
                // With more than one desktop page, each target shows which page it is on.
                if (app.Cfg.pageCount > 1 && z.page >= 0) t += "（" + Ops.PageLabel(app.Cfg, z.page) + "）";
                mergeM.DropDownItems.Add(Mi(t, delegate(object s, EventArgs e) { app.MergeTab(this, target); }));
            }
            mergeM.Enabled = mergeM.DropDownItems.Count > 0;
            m.Items.Add(mergeM);
            // 移到別的桌面分頁
            if (app.Cfg.pageCount > 1)
            {
                ToolStripMenuItem pageM = new ToolStripMenuItem("移到桌面分頁");
                for (int i = 0; i < app.Cfg.pageCount; i++)
                {
                    int target = i;
                    ToolStripMenuItem it = Mi(Ops.PageLabel(app.Cfg, target), delegate(object s, EventArgs e) { app.MoveZoneToPage(this, target); });
                    it.Checked = Cfg.page == target;
                    pageM.DropDownItems.Add(it);
                }
                pageM.DropDownItems.Add(new ToolStripSeparator());
                // Page -1 means the zone shows on every page.
                ToolStripMenuItem allPages = Mi("每一頁都顯示", delegate(object s, EventArgs e) { app.MoveZoneToPage(this, -1); });
                allPages.Checked = Cfg.page < 0;
                pageM.DropDownItems.Add(allPages);
                m.Items.Add(pageM);
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Mi(grouped ? "重新命名這個分頁籤" : "重新命名這個區域", delegate(object s, EventArgs e) { RenameZone(); }));

            ToolStripMenuItem sort = new ToolStripMenuItem("排列方式");
            string[] sortKeys = { "manual", "name", "type", "date" };
            string[] sortLabels = { "手動排列（拖曳調整）", "依名稱", "依類型", "依修改日期（新的在前）" };
            for (int i = 0; i < sortKeys.Length; i++)
            {
                string k = sortKeys[i];
                ToolStripMenuItem it = Mi(sortLabels[i], delegate(object s, EventArgs e) { SetSort(k); });
                it.Checked = Cfg.sort == k;
                sort.DropDownItems.Add(it);
            }
            m.Items.Add(sort);

            m.Items.Add(Mi("編輯區域色彩（色盤／吸管／透明度）…", delegate(object s, EventArgs e) { EditColors(); }));
            // Custom body or accent colors mean no built-in theme is ticked.
            bool custom = !string.IsNullOrEmpty(Cfg.body) || !string.IsNullOrEmpty(Cfg.accent);
            ToolStripMenuItem themes = new ToolStripMenuItem("內建配色");
            foreach (Theme t in Theme.All)
            {
                string k = t.key;
                // Picking a built-in theme clears the custom colors so the theme fully applies.
                ToolStripMenuItem it = Mi(t.label, delegate(object s, EventArgs e) { Cfg.color = k; Cfg.body = ""; Cfg.accent = ""; Render(); app.Save(); });
                it.Checked = !custom && Cfg.color == k;
                themes.DropDownItems.Add(it);
            }
            m.Items.Add(themes);

            ToolStripMenuItem isz = new ToolStripMenuItem("圖示大小（目前 " + IconSize + "）");
            ToolStripMenuItem ibig = Mi("放大 ＋", delegate(object s, EventArgs e) { SetIconSize(IconSize + IconStep); });
            ToolStripMenuItem ismall = Mi("縮小 －", delegate(object s, EventArgs e) { SetIconSize(IconSize - IconStep); });
            ibig.Enabled = IconSize < IconMax; ismall.Enabled = IconSize > IconMin;
            isz.DropDownItems.Add(ibig);
            isz.DropDownItems.Add(ismall);
            isz.DropDownItems.Add(new ToolStripSeparator());
            int[] istops = { 32, 48, 64, 96 };
            string[] ilabels = { "小（32）", "中（48）", "大（64）", "特大（96）" };
            for (int i = 0; i < istops.Length; i++)
            {
                int v = istops[i];
                ToolStripMenuItem it = Mi(ilabels[i], delegate(object s, EventArgs e) { SetIconSize(v); });
                it.Checked = IconSize == v;
                isz.DropDownItems.Add(it);
            }
            isz.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem iconHint = new ToolStripMenuItem("快速鍵：游標放在區域上，按 Ctrl＋Alt 加 數字鍵盤的 ＋ 或 －");
            iconHint.Enabled = false;
            isz.DropDownItems.Add(iconHint);
            m.Items.Add(isz);

            ToolStripMenuItem tsz = new ToolStripMenuItem("標題文字大小（目前 " + TitleSize + "）");
            ToolStripMenuItem tbig = Mi("放大 ＋", delegate(object s, EventArgs e) { SetTitleSize(TitleSize + 1); });
            ToolStripMenuItem tsmall = Mi("縮小 －", delegate(object s, EventArgs e) { SetTitleSize(TitleSize - 1); });
            tbig.Enabled = TitleSize < TitleMax; tsmall.Enabled = TitleSize > TitleMin;
            tsz.DropDownItems.Add(tbig);
            tsz.DropDownItems.Add(tsmall);
            tsz.DropDownItems.Add(Mi("還原預設（" + TitleDefault + "）", delegate(object s, EventArgs e) { SetTitleSize(TitleDefault); }));
            tsz.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem titleHint = new ToolStripMenuItem("快速鍵：游標放在區域上，按 Ctrl＋Shift 加 數字鍵盤的 ＋ 或 －");
            titleHint.Enabled = false;
            tsz.DropDownItems.Add(titleHint);
            m.Items.Add(tsz);

            ToolStripMenuItem fsz = new ToolStripMenuItem("文字大小（目前 " + FontSize + "）");
            ToolStripMenuItem big = Mi("放大 ＋", delegate(object s, EventArgs e) { SetFontSize(FontSize + 1); });
            ToolStripMenuItem small = Mi("縮小 －", delegate(object s, EventArgs e) { SetFontSize(FontSize - 1); });
            big.Enabled = FontSize < FontMax; small.Enabled = FontSize > FontMin;
            fsz.DropDownItems.Add(big);
            fsz.DropDownItems.Add(small);
            fsz.DropDownItems.Add(Mi("還原預設（" + FontDefault + "）", delegate(object s, EventArgs e) { SetFontSize(FontDefault); }));
            fsz.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem fontHint = new ToolStripMenuItem("快速鍵：游標放在區域上，按 Ctrl 加 數字鍵盤的 ＋ 或 －");
            fontHint.Enabled = false;
            fsz.DropDownItems.Add(fontHint);
            m.Items.Add(fsz);

            ToolStripMenuItem hz = new ToolStripMenuItem("底色濃淡");
            int[] alphas = { 80, 150, 210, 255 };
            string[] alabels = { "淡", "中", "濃", "不透明" };
            for (int i = 0; i < alphas.Length; i++)
            {
                int a = alphas[i];
                ToolStripMenuItem it = Mi(alabels[i], delegate(object s, EventArgs e) { Cfg.alpha = a; Render(); app.Save(); });
                it.Checked = Cfg.alpha == a;
                hz.DropDownItems.Add(it);
            }
            m.Items.Add(hz);

            m.Items.Add(Mi("套用此樣式到所有區域", delegate(object s, EventArgs e) { app.ApplyStyleToAll(this); }));

            ToolStripMenuItem collect = new ToolStripMenuItem("新出現的桌面圖示自動收進這裡");
            collect.Checked = Cfg.collect.Count > 0;
            for (int i = 0; i < Ops.CatKeys.Length; i++)
            {
                string key = Ops.CatKeys[i];
                bool mine = Cfg.collect.Contains(key);
                string label = Ops.CatLabels[i];
                // Categories collected by another zone show that zone's name.
                if (!mine) foreach (ZoneCfg z in app.Cfg.zones)
                        if (z != Cfg && z.collect.Contains(key)) label += "（目前收進「" + z.name + "」）";
                // Each entry turns its category on or off for this zone through the app.
                ToolStripMenuItem it = Mi(label, delegate(object s, EventArgs e) { app.SetCollect(Cfg, key, !mine); });
                it.Checked = mine;
                collect.DropDownItems.Add(it);
            }
            collect.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem none = Mi("這個區域都不收", delegate(object s, EventArgs e) { app.SetCollect(Cfg, null, false); });
            none.Enabled = Cfg.collect.Count > 0;
            collect.DropDownItems.Add(none);
            ToolStripMenuItem note = new ToolStripMenuItem("捷徑出現約 2 秒後收，其他類型靜置 8 秒後才收");
            note.Enabled = false;
            collect.DropDownItems.Add(note);
            m.Items.Add(collect);

            // Locking only toggles the flag; EdgeAt and OnMouseDown read it.
            ToolStripMenuItem lockIt = Mi("鎖定位置與大小", delegate(object s, EventArgs e) { Cfg.locked = !Cfg.locked; Render(); app.Save(); });
            lockIt.Checked = Cfg.locked;
            m.Items.Add(lockIt);

            ToolStripMenuItem col = Mi("收合成標題列", delegate(object s, EventArgs e) { SetCollapsed(!Cfg.collapsed); app.Save(); });
            col.Checked = Cfg.collapsed;
            m.Items.Add(col);

            m.Items.Add(Mi("開啟這個區域的資料夾", delegate(object s, EventArgs e)
            {
                try { Process.Start("explorer.exe", "\"" + Paths.ZoneDir(Cfg) + "\""); }
                catch (Exception ex) { app.Notify(ex.Message); }
            }));

            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Mi("解散這個區域（圖示搬回桌面）", delegate(object s, EventArgs e) { Dissolve(); }));
            menuHere = true;
            // When the menu closes, the frame state is synced again if the zone still exists.
            m.Closed += delegate { menuHere = false; if (!IsDisposed) SyncFrame(); };
            app.ShowMenu(m);
        }

        private static ToolStripMenuItem Mi(string text, EventHandler onClick)
        {
            ToolStripMenuItem it = new ToolStripMenuItem(text);
            // A null handler gives an entry that does nothing when clicked.
            if (onClick != null) it.Click += onClick;
            return it;
        }

        // ---------------------------------------------------------------
        // 視窗訊息
        protected override void WndProc(ref Message m)
        {
            // WM_CONTEXTMENU：右鍵選單由滑鼠事件自己開，這裡不往下傳
            if (m.Msg == 0x007B) { m.Result = IntPtr.Zero; return; }
            // 滑鼠按到區域時不要搶走焦點（MA_NOACTIVATE），前景的程式維持原樣
            if (m.Msg == Native.WM_MOUSEACTIVATE) { m.Result = new IntPtr(3); return; }
            // 不是子視窗時：每次改變位置都一併壓到最底層，留在其他視窗後面
            if (!child && m.Msg == Native.WM_WINDOWPOSCHANGING)
            {
                // The WINDOWPOS structure is read, changed and written back in place, so every
                // position change also sends the popup to the bottom.
                Native.WINDOWPOS wp = (Native.WINDOWPOS)Marshal.PtrToStructure(m.LParam, typeof(Native.WINDOWPOS));
                wp.hwndInsertAfter = Native.HWND_BOTTOM;
                wp.flags &= ~4u; // 拿掉 SWP_NOZORDER
                Marshal.StructureToPtr(wp, m.LParam, false);
            }
            // All other messages, and the changed position message, go through normal handling.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Nothing is painted here; what shows on screen comes only from Render.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }

        protected override void Dispose(bool disposing)
        {
            // The watcher and all timers are released with the control so none of their callbacks
            // fire after disposal.
            if (disposing) { StopWatcher(); reloadTimer.Dispose(); renderTimer.Dispose(); osdTimer.Dispose(); peekTimer.Dispose(); renameTimer.Dispose(); }
            base.Dispose(disposing);
        }

        // ---------------------------------------------------------------
        private class Item
        {
            /// <summary>
            /// Full path in the zone folder; it is the key for selection, cut marks and rename
            /// targets.
            /// </summary>
            public string path;
            public string label;
            /// <summary>
            /// Icon cache key; it includes the pixel size, and for the bin also its state.
            /// </summary>
            public string key;
            public bool isLink;
            /// <summary>
            /// Where the icon is loaded from: the system target for virtual items, otherwise the
            /// file itself.
            /// </summary>
            public string iconSrc;
            public string virt; // 指向系統項目（例如資源回收筒）時的目標
        }
    }
}
