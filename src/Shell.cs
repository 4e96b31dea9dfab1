/*
 * Wraps Windows shell calls for a desktop organizer: shortcut creation and reading, display names,
 * icons, recycle-bin state and change notifications, and opening, properties and recycling of
 * items. Ordinary shortcuts go through the late-bound WScript.Shell object. Shortcuts to items
 * without a file path are built from PIDLs, which come from parsing names or from a CIDA byte
 * block, and go through ShellLinkObject and IShellLinkW. Each PIDL obtained here is freed in a
 * finally block by the method that obtained it. VirtualTargetOf keeps its answers in the shared,
 * locked virtCache dictionary. Icons come from IShellItemImageFactory and are converted into
 * premultiplied-alpha bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
namespace DeskZone
{
    public static partial class Shell
    {
        /// <summary>
        /// Parsing name used by WatchRecycleBin and compared by IsBin; VirtualTargetOf produces
        /// names in this same ::{GUID} form.
        /// </summary>
        public const string RecycleBin = "::{645FF040-5081-101B-9F08-00AA002F954E}";

        [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string name, IntPtr pbc, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut);

        [DllImport("shell32.dll", EntryPoint = "SHGetNameFromIDList")]
        private static extern int SHGetNameFromIDList(IntPtr pidl, uint sigdn, out IntPtr name);

        [DllImport("shell32.dll", EntryPoint = "ILCombine")]
        private static extern IntPtr ILCombine(IntPtr a, IntPtr b);

        [DllImport("shell32.dll", EntryPoint = "ILGetSize")]
        private static extern uint ILGetSize(IntPtr pidl);

        [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBin", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotifyRegister")]
        private static extern uint SHChangeNotifyRegister(IntPtr hwnd, int sources, int events, uint msg, int count, ref SHChangeNotifyEntry entry);

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotifyDeregister")]
        private static extern bool SHChangeNotifyDeregister(uint id);
// ---- 系統項目 ----
        public static string DisplayName(string path)
        {
            // Any failure, or an empty display name from SHGetFileInfo, falls through to the plain
            // file name taken from the path.
            try
            {
                Native.SHFILEINFO fi = new Native.SHFILEINFO();
                IntPtr r = Native.SHGetFileInfo(path, 0, ref fi, (uint)Marshal.SizeOf(typeof(Native.SHFILEINFO)), Native.SHGFI_DISPLAYNAME);
                if (r != IntPtr.Zero && !string.IsNullOrEmpty(fi.szDisplayName)) return fi.szDisplayName;
            }
            catch { }
            return Path.GetFileName(path);
        }

        public static void Open(string path)
        {
            // The working directory is set to the item's folder; if the path cannot yield a
            // folder, that exception is swallowed and the item is still started.
            var psi = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true };
            try { psi.WorkingDirectory = Path.GetDirectoryName(path); } catch { }
            System.Diagnostics.Process.Start(psi);
        }

        public static string LinkTarget(string lnk)
        {
            // Any COM or binding failure returns null. ResolveFile and OpenLocation treat null or
            // empty as meaning there is no usable target.
            try
            {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = ((dynamic)shell).CreateShortcut(lnk);
                string target = (string)((dynamic)sc).TargetPath;
                Marshal.FinalReleaseComObject(sc);
                Marshal.FinalReleaseComObject(shell);
                return target;
            }
            catch { return null; }
        }

        /// <summary>
        /// Unlike LinkTarget, failures here propagate to the caller. Only the optional
        /// working-directory step is guarded.
        /// </summary>
        public static void CreateLink(string lnk, string target)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = ((dynamic)shell).CreateShortcut(lnk);
            ((dynamic)sc).TargetPath = target;
            // The working directory is only set for an existing file target, and is then the
            // file's folder. Directory targets leave it unset.
            try { if (File.Exists(target)) ((dynamic)sc).WorkingDirectory = Path.GetDirectoryName(target); } catch { }
            ((dynamic)sc).Save();
            Marshal.FinalReleaseComObject(sc);
            Marshal.FinalReleaseComObject(shell);
        }
// ---- 系統項目：捷徑 ----
        // 依 IDLIST 建「系統項目捷徑」：目標是回收筒／本機這類沒有檔案路徑的項目。
        // 這種捷徑存的是 IDLIST 不是路徑。已存在則沿用。
        // 名稱一律走 Ops.SafeName：真實顯示名可能含 \ / : * ? " < > |，不能直接當檔名。
        static string NameOfPidl(IntPtr pidl)
        {
            // The returned string is allocated by the shell and must be released with
            // FreeCoTaskMem, which the finally block does. Any failure yields null, so SafeName
            // falls back.
            IntPtr p;
            if (SHGetNameFromIDList(pidl, 0, out p) != 0 || p == IntPtr.Zero) return null;   // SIGDN_NORMALDISPLAY
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.FreeCoTaskMem(p); }
        }

        // 名稱取真實顯示名，取不到時用 fallback。
        public static string CreateLinkToPidl(IntPtr pidl, string dir, string fallbackName)
        {
            // Example: a dir of D:\Zone and a display name that SafeName leaves unchanged gives
            // D:\Zone\<name>.lnk. The existence check below makes repeated calls return the same
            // path without rewriting the file.
            string name = Ops.SafeName(NameOfPidl(pidl), fallbackName);
            string lnk = Path.Combine(dir, name + ".lnk");
            if (File.Exists(lnk)) return lnk;
            // The target folder is created on demand, so callers may pass a folder that does not
            // exist yet.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            object link = new ShellLinkObject();
            try
            {
                // A non-zero HRESULT from SetIDList aborts before anything is saved, so no
                // half-written .lnk is left behind.
                if (((IShellLinkW)link).SetIDList(pidl) != 0) throw new InvalidOperationException("無法建立捷徑");
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            }
            finally { Marshal.ReleaseComObject(link); }
            return lnk;
        }

        // 由剖析名稱（例如 ::{CLSID}）建。
        public static string CreateSystemLink(string dir, string parsingName, string fallbackName)
        {
            // The PIDL from SHParseDisplayName belongs to this method and is freed after
            // CreateLinkToPidl returns or throws.
            IntPtr pidl;
            uint attrs;
            if (SHParseDisplayName(parsingName, IntPtr.Zero, out pidl, 0, out attrs) != 0 || pidl == IntPtr.Zero)
                throw new InvalidOperationException("這台電腦上找不到這個系統項目");
            try { return CreateLinkToPidl(pidl, dir, fallbackName); }
            finally { Marshal.FreeCoTaskMem(pidl); }
        }

        public static List<string> CreateLinksFromIdList(byte[] cida, string dir)
        {
            // Each PIDL is freed whether or not its link was made. Failures are skipped silently,
            // so the list can hold fewer paths than the CIDA has items.
            var made = new List<string>();
            foreach (IntPtr full in AbsolutePidls(cida))
            {
                try { made.Add(CreateLinkToPidl(full, dir, "系統項目")); }
                catch { }
                finally { Marshal.FreeCoTaskMem(full); }
            }
            return made;
        }
// ---- IDLIST 的內容 ----
        // 結構（shlobj.h）：CIDA { UINT cidl; UINT aoffset[1]; }；
        //   索引 0 是「父項目」的絕對 PIDL，1..cidl 是相對它的子項目偏移。
        // 回傳絕對 PIDL 清單（新配置，呼叫端 Free）。
        static List<IntPtr> AbsolutePidls(byte[] cida)
        {
            // A buffer shorter than 8 bytes cannot hold the count and the parent offset, so an
            // empty list is returned.
            var list = new List<IntPtr>();
            if (cida == null || cida.Length < 8) return list;
            // Pinning keeps the array from moving while ILCombine reads from addresses computed
            // inside it.
            GCHandle pin = GCHandle.Alloc(cida, GCHandleType.Pinned);
            try
            {
                IntPtr cp = pin.AddrOfPinnedObject();
                int cidl = BitConverter.ToInt32(cida, 0);
                // Length check example: cidl = 2 needs 4 + 4*3 = 16 bytes, for the count plus the
                // parent offset and two child offsets. Counts above 200 are rejected outright.
                if (cidl <= 0 || cidl > 200 || cida.Length < 4 + 4 * (cidl + 1)) return list;
                int parentOff = BitConverter.ToInt32(cida, 4);
                for (int i = 1; i <= cidl; i++)
                {
                    int childOff = BitConverter.ToInt32(cida, 4 + 4 * i);
                    // Offsets must be positive and inside the buffer. An item with a bad offset is
                    // skipped while the rest are kept.
                    if (parentOff <= 0 || childOff <= 0 || parentOff >= cida.Length || childOff >= cida.Length) continue;
                    // ILCombine joins the parent and child into a new absolute PIDL. The caller
                    // owns every entry of the returned list.
                    IntPtr p = ILCombine(new IntPtr(cp.ToInt64() + parentOff), new IntPtr(cp.ToInt64() + childOff));
                    if (p != IntPtr.Zero) list.Add(p);
                }
            }
            finally { pin.Free(); }
            return list;
        }

        // 取桌面絕對剖析名稱（SIGDN_DESKTOPABSOLUTEPARSING）。
        static string ParsingNameOfPidl(IntPtr pidl)
        {
            // Works like NameOfPidl but asks for a different name form. The result is null on any
            // failure, and the shell string is always freed.
            IntPtr p;
            if (SHGetNameFromIDList(pidl, 0x80028000, out p) != 0 || p == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.FreeCoTaskMem(p); }
        }
// ---- PIDL → ::{GUID} ----
        // 只認 cb 為 0x14 或 0x3A、類型標記 0x1F 的項目，取其中的 GUID 組成 ::{GUID}；
        // 無法確認一律回 null。
        static string RegItemName(IntPtr pidl)
        {
            if (pidl == IntPtr.Zero) return null;
            // The first two bytes are the item's size, read as unsigned 16 bits.
            int cb = Marshal.ReadInt16(pidl) & 0xFFFF;
            if ((cb != 0x14 && cb != 0x3A) || Marshal.ReadByte(pidl, 2) != 0x1F || Marshal.ReadByte(pidl, 3) == 0) return null;
            // 這一段之後須緊接結尾（cb=0）。
            if (Marshal.ReadInt16(pidl, cb) != 0) return null;
            byte[] g = new byte[16];
            // The GUID occupies bytes 4 to 19. When cb is 0x14 (20), it ends exactly at the item's
            // end.
            Marshal.Copy(new IntPtr(pidl.ToInt64() + 4), g, 0, 16);
            // The "B" format with upper-casing gives the brace-wrapped, upper-case form also used
            // by RecycleBin and SystemItems.
            return "::" + new Guid(g).ToString("B").ToUpperInvariant();
        }

        // 是否有任何項目能解成 ::{...}
        public static bool IdListHasVirtual(byte[] cida)
        {
            // The loop does not stop at the first hit, so every PIDL in the list is still freed.
            bool any = false;
            foreach (IntPtr pidl in AbsolutePidls(cida))
                try { if (RegItemName(pidl) != null) any = true; } catch { }
                finally { Marshal.FreeCoTaskMem(pidl); }
            return any;
        }
        // 由剖析名稱建單一項目的 CIDA：cidl=1，父項目偏移 12（空 PIDL），子項目偏移 14（完整 PIDL）。
        public static byte[] MakeDragIdList(string parsingName)
        {
            IntPtr full;
            uint attrs;
            // Returns null when the name cannot be parsed, so callers must check before using it
            // as drag data.
            if (SHParseDisplayName(parsingName, IntPtr.Zero, out full, 0, out attrs) != 0 || full == IntPtr.Zero) return null;
            try
            {
                int glen = (int)ILGetSize(full);
                // Layout example: with glen = 20, the buffer is 34 bytes. Bytes 0 to 11 hold the
                // count and two offsets, bytes 12 and 13 stay zero and form the empty parent PIDL,
                // and the full PIDL starts at 14.
                byte[] buf = new byte[14 + glen];
                BitConverter.GetBytes(1).CopyTo(buf, 0);
                BitConverter.GetBytes(12).CopyTo(buf, 4);
                BitConverter.GetBytes(14).CopyTo(buf, 8);
                Marshal.Copy(full, buf, 14, glen);
                return buf;
            }
            finally { Marshal.FreeCoTaskMem(full); }
        }

        /// <summary>
        /// Case-insensitive, and a null argument simply returns false.
        /// </summary>
        public static bool IsBin(string virt) { return string.Equals(virt, RecycleBin, StringComparison.OrdinalIgnoreCase); }

        public static string VirtualTargetOf(string lnkPath)
        {
            // Only .lnk files are examined, and anything else returns null without touching the
            // cache.
            if (!string.Equals(Path.GetExtension(lnkPath), ".lnk", StringComparison.OrdinalIgnoreCase)) return null;
            string key = IconLoader.Key(lnkPath, 0);
            // Cache lookup happens under the lock, while loading the link happens outside it, so
            // slow COM work does not block other callers.
            lock (virtCache) { string hit; if (virtCache.TryGetValue(key, out hit)) return hit; }
            string found = null;
            object link = null;
            IntPtr pidl = IntPtr.Zero;
            try
            {
                link = new ShellLinkObject();
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnkPath, 0);
                // Only a zero HRESULT and a non-null PIDL lead to RegItemName. Otherwise found
                // stays null.
                if (((IShellLinkW)link).GetIDList(out pidl) == 0 && pidl != IntPtr.Zero)
                    found = RegItemName(pidl);
            }
            catch { }
            finally
            {
                if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
                if (link != null) Marshal.ReleaseComObject(link);
            }
            // Null results are cached too, so a shortcut that is not to a system item is not
            // loaded again for the same key.
            lock (virtCache) { virtCache[key] = found; }
            return found;
        }
        // ---- 回收筒狀態 ----
        // 唯讀、靠 SHQueryRecycleBin。回 0＝查詢失敗、1＝空、2＝非空。
        public static int BinState()
        {
            try
            {
                SHQUERYRBINFO info = new SHQUERYRBINFO();
                // cbSize must be filled in before the call, and it is sized from the managed
                // struct's marshaled layout.
                info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
                // A null root asks about the recycle bins of all drives together.
                if (SHQueryRecycleBin(null, ref info) != 0) return 0;
                // Only the item count is used. Any items give 2, and none gives 1.
                return info.i64NumItems > 0 ? 2 : 1;
            }
            catch { return 0; }
        }

        // 訂閱回收筒內容變動：SHChangeNotifyRegister。
        public static uint WatchRecycleBin(IntPtr hwnd, uint msg)
        {
            IntPtr pidl;
            uint attrs;
            // A return of 0 means registration did not happen, which UnwatchRecycleBin treats as
            // nothing to undo.
            if (SHParseDisplayName(RecycleBin, IntPtr.Zero, out pidl, 0, out attrs) != 0 || pidl == IntPtr.Zero) return 0;
            try
            {
                SHChangeNotifyEntry e = new SHChangeNotifyEntry();
                e.pidl = pidl;
                // Recursive watching asks for changes below the bin item as well as on the bin
                // itself.
                e.recursive = true;
                // SHCNRF_InterruptLevel | SHCNRF_ShellLevel；SHCNE_ALLEVENTS
                return SHChangeNotifyRegister(hwnd, 3, int.MaxValue, msg, 1, ref e);
            }
            finally { Marshal.FreeCoTaskMem(pidl); }
        }

        public static void UnwatchRecycleBin(uint id)
        {
            // Zero is the failure value from WatchRecycleBin, so it is ignored.
            if (id == 0) return;
            try { SHChangeNotifyDeregister(id); } catch { }
        }
        public static void OpenLocation(string path)
        {
            // 捷徑先解析到目標：使用者預期看見實體
            string select = path;
            if (string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
            {
                string tgt = LinkTarget(path);
                // Falls back to selecting the .lnk itself when the target is missing, empty or no
                // longer exists.
                if (!string.IsNullOrEmpty(tgt) && Ops.Exists(tgt)) select = tgt;
            }
            // The path is wrapped in quotes so that spaces survive as part of the /select
            // argument.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + select + "\"");
        }
        public static void Properties(string path)
        {
            Native.SHELLEXECUTEINFO si = new Native.SHELLEXECUTEINFO();
            si.cbSize = Marshal.SizeOf(typeof(Native.SHELLEXECUTEINFO));
            si.lpVerb = "properties";
            si.lpFile = path;
            si.nShow = Native.SW_SHOW;
            // This mask is required for the properties verb to open the shell's property sheet.
            si.fMask = Native.SEE_MASK_INVOKEIDLIST;
            Native.ShellExecuteEx(ref si);
        }
// ---- 取檔 ----
        // 傳來的東西如果是捷徑，目標路徑要取自捷徑本身。
        public static string ResolveFile(string path)
        {
            // Returns a path only for an existing file. Directories fail File.Exists and return
            // null, both directly and as shortcut targets.
            if (string.IsNullOrEmpty(path)) return null;
            if (string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
            {
                string t = LinkTarget(path);
                if (string.IsNullOrEmpty(t) || !File.Exists(t)) return null;
                return t;
            }
            if (!File.Exists(path)) return null;
            return path;
        }
        public static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // FileShare.ReadWrite lets a file that another process has open for writing still
                // be hashed.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] h = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(h.Length * 2);
                    // Each byte becomes two lower-case hex digits, so the result is 64 characters
                    // long.
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
        }
// ---- 開啟 ----
        public static void OpenUrl(string url)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        // 刪除一律送系統回收筒，不直接刪實體檔。
        public static void Recycle(string path)
        {
            // Folders are tested first. Any other path goes to DeleteFile, which reports its own
            // error if nothing exists there.
            if (Directory.Exists(path))
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
// ---- 取圖：IShellItemImageFactory ----
        public static Bitmap LoadIcon(string path, int size)
        {
            Native.IShellItemImageFactory factory = null;
            IntPtr hbm = IntPtr.Zero;
            try
            {
                Guid iid = typeof(Native.IShellItemImageFactory).GUID;
                int hr = Native.SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out factory);
                // A path the shell cannot parse, or a failed factory creation, yields null rather
                // than an exception.
                if (hr != 0 || factory == null) return null;
                Native.SIZE sz = new Native.SIZE();
                sz.cx = size; sz.cy = size;
                hr = factory.GetImage(sz, 0x04, out hbm);          // SIIGBF_ICONONLY
                if (hr != 0 || hbm == IntPtr.Zero) return null;
                // FromHBitmap copies the pixels before the finally block deletes hbm, so the
                // returned Bitmap does not depend on the GDI handle.
                return FromHBitmap(hbm);
            }
            finally
            {
                if (hbm != IntPtr.Zero) Native.DeleteObject(hbm);
                if (factory != null) Marshal.ReleaseComObject(factory);
            }
        }

        // 從 hbitmap 取 32 位元像素，自行判斷 alpha。
        private static Bitmap FromHBitmap(IntPtr hbm)
        {
            Native.BITMAP bm;
            Native.GetObject(hbm, Marshal.SizeOf(typeof(Native.BITMAP)), out bm);
            // The height is taken as an absolute value, so both bottom-up and top-down source
            // bitmaps give a positive row count.
            int w = bm.bmWidth, h = Math.Abs(bm.bmHeight);
            if (w <= 0 || h <= 0) return null;
            Native.BITMAPINFO bmi = new Native.BITMAPINFO();
            // A negative biHeight requests top-down rows, and 32 bits per pixel gives a stride of
            // w*4 with no padding. Together these let pix be copied straight into Scan0.
            bmi.biSize = 40; bmi.biWidth = w; bmi.biHeight = -h; bmi.biPlanes = 1; bmi.biBitCount = 32;
            byte[] pix = new byte[w * h * 4];
            IntPtr dc = Native.GetDC(IntPtr.Zero);
            try { Native.GetDIBits(dc, hbm, 0, (uint)h, pix, ref bmi, 0); }
            finally { Native.ReleaseDC(IntPtr.Zero, dc); }
            bool alphaUsed = false;
            for (int i = 3; i < pix.Length; i += 4) if (pix[i] != 0) { alphaUsed = true; break; }
            if (!alphaUsed)
                for (int i = 3; i < pix.Length; i += 4) pix[i] = 255;     // alpha 全為 0：視為不透明
            // 有色彩值大於 alpha 的像素，表示是非預乘 alpha。
            bool straight = false;
            // Example: a pixel with blue 200 and alpha 100 gives thr = 102, so the data counts as
            // straight alpha. The +2 allows for rounding in data that is already premultiplied.
            // After the all-zero case above, thr is 257 and no byte can exceed it.
            for (int i = 0; i < pix.Length && !straight; i += 4)
            {
                int thr = pix[i + 3] + 2;
                straight = pix[i] > thr || pix[i + 1] > thr || pix[i + 2] > thr;
            }
            if (straight)
            {
                for (int i = 0; i < pix.Length; i += 4)
                {
                    int a = pix[i + 3];
                    // Example: a colour of 200 with alpha 128 becomes 200*128/255 = 100, using
                    // integer division.
                    pix[i] = (byte)(pix[i] * a / 255);   // 預乘化
                    pix[i + 1] = (byte)(pix[i + 1] * a / 255);
                    pix[i + 2] = (byte)(pix[i + 2] * a / 255);
                }
            }
            // Format32bppPArgb stores bytes in the same blue, green, red, alpha order as the DIB,
            // so no channel reordering is needed.
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try { Marshal.Copy(pix, 0, bd.Scan0, pix.Length); }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }

        /// <summary>
        /// Pairs of label and parsing name. The second entry of each pair suits CreateSystemLink or
        /// MakeDragIdList.
        /// </summary>
        public static readonly string[][] SystemItems = new string[][]
        {
            new string[] { "本機", "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}" },
            new string[] { "資源回收筒", RecycleBin },
            new string[] { "網路", "::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}" },
            new string[] { "控制台", "::{26EE0668-A00A-44D7-9371-BEB064C98683}" },
            new string[] { "使用者的檔案", "::{59031A47-3F72-44A7-89C5-5595FE6B30EE}" }
        };

        /// <summary>
        /// Keyed case-insensitively on IconLoader.Key values. All access goes through lock on this
        /// same instance.
        /// </summary>
        private static readonly Dictionary<string, string> virtCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// COM calls these methods by vtable slot, so the declaration order must match the native
        /// interface. GetPath is declared so that the later slots line up.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            [PreserveSig]
            int GetPath(IntPtr file, int cch, IntPtr fd, uint flags);
            [PreserveSig]
            int GetIDList(out IntPtr pidl);
            [PreserveSig]
            int SetIDList(IntPtr pidl);
        }

        /// <summary>
        /// The field order must match the native entry that SHChangeNotifyRegister reads, which is
        /// a PIDL followed by a 4-byte BOOL.
        /// </summary>
        private struct SHChangeNotifyEntry
        {
            public IntPtr pidl;
            [MarshalAs(UnmanagedType.Bool)]
            public bool recursive;
        }

        /// <summary>
        /// The shell fills this struct. i64NumItems is the only field read after the call.
        /// </summary>
        private struct SHQUERYRBINFO
        {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }
    }
}
