/*
 * Shows the shell's own context menu for one or more paths, with an app item on top and an
 * optional VirusTotal item at the bottom, and reports which entry was picked. Run turns the paths
 * into PIDLs, binds to the first path's parent folder, asks it for IContextMenu and lets it fill a
 * popup menu. It then tracks the menu and either returns an app-level code or invokes the shell
 * command itself. While the menu is open, the static active2/active3 fields hold the menu object
 * so the owner's window procedure can forward drawing and submenu messages through HandleMsg.
 * CountItems builds the same menu without showing it, to count entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace DeskZone {
    // 彈系統原生右鍵選單，不是畫出來的假選單。
    public static class ShellMenu {
        /// <summary>
        /// Results of Show; CountItems returns either Failed or an item count instead.
        /// </summary>
        public const int Failed = -1, Nothing = 0, TopItem = 1, ShellDid = 2, VirusTotal = 4;
        /// <summary>
        /// IdTop and IdVt sit below IdFirst and the shell's items get ids IdFirst..IdLast, so any
        /// pick at or above IdFirst belongs to the shell and pick - IdFirst is its command offset.
        /// </summary>
        const uint IdTop = 1, IdVt = 3, IdFirst = 256, IdLast = 32767;   // VirusTotal 用 shell 範圍以下的 id，避免撞到
        // 系統選單做 ownerdraw/子選單時，shell 會把訊息送進 IContextMenu3::HandleMenuMsg2（不是標準 HandleMenuMsg）
        static IContextMenu2 active2;
        /// <summary>
        /// Both fields are set only while TrackPopupMenuEx runs and are cleared in its finally;
        /// they are static, so HandleMsg serves one open menu at a time.
        /// </summary>
        static IContextMenu3 active3;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHParseDisplayName(string name, IntPtr pbc, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut);
        [DllImport("shell32.dll")]
        static extern int SHBindToParent(IntPtr pidl, ref Guid riid, out IntPtr ppv, out IntPtr pidlLast);
        [DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr hmenu);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool InsertMenu(IntPtr hmenu, uint pos, uint flags, UIntPtr id, string text);
        [DllImport("user32.dll")] static extern int TrackPopupMenuEx(IntPtr hmenu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
        [DllImport("user32.dll")] static extern short GetKeyState(int vk);
        [DllImport("user32.dll")] static extern int GetMenuItemCount(IntPtr hmenu);
        [DllImport("shell32.dll")] static extern IntPtr ILFindLastID(IntPtr pidl);

        // 選單開著時，在 owner 的 WndProc 裡先呼叫，把選單訊息轉給 shell。
        public static bool HandleMsg(int msg, IntPtr w, IntPtr l, out IntPtr result) {
            result = IntPtr.Zero;
            // No menu is being tracked, so the caller handles the message as usual.
            if (active2 == null && active3 == null) return false;
            // WM_INITMENUPOPUP, WM_DRAWITEM, WM_MEASUREITEM, WM_MENUCHAR
            if (msg != 279 && msg != 43 && msg != 44 && msg != 288) return false;
            try {
                if (active3 != null) {
                    // A failing HRESULT returns false so the owner falls back to default
                    // processing; IContextMenu3 is tried first because only HandleMenuMsg2 fills
                    // result, which WM_MENUCHAR needs.
                    if (active3.HandleMenuMsg2((uint)msg, w, l, out result) != 0) return false;
                } else {
                    if (active2.HandleMenuMsg((uint)msg, w, l) != 0) return false;
                }
            } catch { return false; }
            // For WM_DRAWITEM and WM_MEASUREITEM the handled result is 1 (TRUE); other messages
            // keep what HandleMenuMsg2 set, or zero.
            if (msg == 43 || msg == 44) result = (IntPtr)1;
            return true;
        }

        /// <summary>
        /// Shows the menu at a screen point for owner; rename or delete comes back true only when
        /// the picked shell verb was rename, or delete with interceptDelete set, and in that case
        /// the shell command is not invoked.
        /// </summary>
        public static int Show(string[] paths, string workDir, Point screen, IntPtr owner, string topLabel, bool interceptDelete, bool addVt,
                               out bool rename, out bool delete) {
            return Run(paths, workDir, screen, owner, topLabel, false, interceptDelete, addVt, out rename, out delete);
        }
        public static int CountItems(bool addVt, params string[] paths) {
            // Paths beginning with "::" get an empty work directory instead of
            // Path.GetDirectoryName; paths[0] is read here, so the array must be non-empty.
            bool r, d; string dir = paths[0].StartsWith("::") ? "" : Path.GetDirectoryName(paths[0]);
            // Dry run with no owner: the menu is built but never shown, and its item count is
            // returned.
            return Run(paths, dir, Point.Empty, IntPtr.Zero, "x", true, false, addVt, out r, out d);
        }

        static int Run(string[] paths, string workDir, Point screen, IntPtr owner, string topLabel, bool dry, bool interceptDelete, bool addVt,
                       out bool rename, out bool delete) {
            rename = false; delete = false;
            if (paths == null || paths.Length == 0) return Failed;
            IntPtr hmenu = IntPtr.Zero, folderPtr = IntPtr.Zero, rawMenu = IntPtr.Zero;
            List<IntPtr> pidls = new List<IntPtr>();
            object folder = null, menu = null;
            try {
                IntPtr[] items = new IntPtr[paths.Length];
                for (int i = 0; i < paths.Length; i++) {
                    uint sfgao;
                    IntPtr pidl;
                    // One path that fails to parse aborts the whole menu; PIDLs already parsed are
                    // still freed in finally.
                    if (SHParseDisplayName(paths[i], IntPtr.Zero, out pidl, 0, out sfgao) != 0 || pidl == IntPtr.Zero) return Failed;
                    pidls.Add(pidl);
                    // ILFindLastID points inside the full PIDL, so items stays valid only while
                    // pidls is not yet freed.
                    items[i] = ILFindLastID(pidl);
                }
                Guid iid = typeof(IShellFolder).GUID, imenu = typeof(IContextMenu).GUID;
                IntPtr last;
                // Only the first path's parent is bound, and every item's last id is handed to
                // that folder, so the paths are expected to share one parent.
                if (SHBindToParent(pidls[0], ref iid, out folderPtr, out last) != 0 || folderPtr == IntPtr.Zero) return Failed;
                folder = Marshal.GetObjectForIUnknown(folderPtr);
                IShellFolder sf = (IShellFolder)folder;
                if (sf.GetUIObjectOf(owner, (uint)items.Length, items, ref imenu, IntPtr.Zero, out rawMenu) != 0 || rawMenu == IntPtr.Zero) return Failed;
                menu = Marshal.GetObjectForIUnknown(rawMenu);
                IContextMenu cm = (IContextMenu)menu;
                hmenu = CreatePopupMenu();
                // The top item goes at position 0 and a separator at 1, which is why the shell is
                // told to insert from position 2.
                InsertMenu(hmenu, 0, Native.MF_BYPOSITION, (UIntPtr)IdTop, topLabel);
                InsertMenu(hmenu, 1, Native.MF_BYPOSITION | Native.MF_SEPARATOR, UIntPtr.Zero, null);
                // 16 = CMF_CANRENAME
                uint qf = 16u | (((GetKeyState(Native.VK_SHIFT) < 0) ? Native.CMF_EXTENDEDVERBS : 0));
                // Shift held (GetKeyState negative, high bit set) adds extended verbs; a negative
                // HRESULT from QueryContextMenu means failure.
                if (cm.QueryContextMenu(hmenu, 2, IdFirst, IdLast, qf) < 0) return Failed;
                if (addVt) {
                    // Counted after the shell has inserted its items, so the separator and
                    // VirusTotal item always come last.
                    int pos = GetMenuItemCount(hmenu);
                    InsertMenu(hmenu, (uint)pos++, Native.MF_BYPOSITION | Native.MF_SEPARATOR, UIntPtr.Zero, null);
                    InsertMenu(hmenu, (uint)pos++, Native.MF_BYPOSITION, (UIntPtr)IdVt, "查 VirusTotal（SHA256）");
                }
                // Example: 9 shell entries with addVt gives 1 + 1 + 9 + 1 + 1 = 13.
                if (dry) return GetMenuItemCount(hmenu);
                active3 = menu as IContextMenu3;
                active2 = menu as IContextMenu2;
                int pick;
                // TPM_RETURNCMD makes the call return the chosen id instead of posting WM_COMMAND,
                // with 0 for a dismissed menu; the finally clears the active fields even if
                // tracking throws.
                try { pick = TrackPopupMenuEx(hmenu, Native.TPM_RETURNCMD | Native.TPM_RIGHTBUTTON, screen.X, screen.Y, owner, IntPtr.Zero); }
                finally { active2 = null; active3 = null; }
                if (pick == 0) return Nothing;
                if (pick == IdTop) return TopItem;
                if (pick == IdVt) return VirusTotal;
                // Ids between the app's own and IdFirst are never assigned, so they count as no
                // pick.
                if (pick < IdFirst) return Nothing;
                // Example: pick 300 gives shell command offset 44.
                uint cmd = (uint)(pick - IdFirst);
                // 520 bytes hold the 260 UTF-16 characters passed as cch.
                IntPtr vb = Marshal.AllocCoTaskMem(520);
                try {
                    try {
                        // A zeroed first character makes a verb that is never written read back as
                        // an empty string.
                        Marshal.WriteInt16(vb, 0, 0);
                        if (cm.GetCommandString((UIntPtr)cmd, Native.GCS_VERBW, IntPtr.Zero, vb, 260) == 0) {
                            string verb = Marshal.PtrToStringUni(vb);
                            // Rename is reported to the caller rather than run by the shell.
                            if (string.Equals(verb, "rename", StringComparison.OrdinalIgnoreCase)) { rename = true; return ShellDid; }
                            if (interceptDelete && string.Equals(verb, "delete", StringComparison.OrdinalIgnoreCase)) { delete = true; return ShellDid; }
                        }
                    } catch { }
                } finally { Marshal.FreeCoTaskMem(vb); }
                // Any other pick, and any verb lookup that fails or throws, is carried out by the
                // shell.
                CMINVOKECOMMANDINFOEX info = new CMINVOKECOMMANDINFOEX();
                info.cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFOEX));
                // The UNICODE flag makes the shell read the W fields; PTINVOKE makes it use
                // ptInvoke.
                info.fMask = Native.CMIC_MASK_UNICODE | Native.CMIC_MASK_PTINVOKE;
                info.hwnd = owner;
                // The verb is passed as the command offset cast to a pointer, in both the ANSI and
                // the wide field.
                info.lpVerb = (IntPtr)cmd;
                info.lpVerbW = (IntPtr)cmd;
                info.lpDirectory = workDir;
                info.lpDirectoryW = workDir;
                info.nShow = Native.SW_SHOWNORMAL;
                info.ptInvoke.x = screen.X; info.ptInvoke.y = screen.Y;
                cm.InvokeCommand(ref info);
                // ShellDid is returned whatever InvokeCommand reports.
                return ShellDid;
            } finally {
                if (hmenu != IntPtr.Zero) DestroyMenu(hmenu);
                // Each RCW and its raw pointer hold separate references, so both are released; the
                // PIDLs from SHParseDisplayName are CoTaskMem allocations and are freed last.
                if (menu != null) Marshal.ReleaseComObject(menu);
                if (folder != null) Marshal.ReleaseComObject(folder);
                if (rawMenu != IntPtr.Zero) Marshal.Release(rawMenu);
                if (folderPtr != IntPtr.Zero) Marshal.Release(folderPtr);
                foreach (IntPtr p in pidls) Marshal.FreeCoTaskMem(p);
            }
        }

        /// <summary>
        /// Field order and types must match the shell's CMINVOKECOMMANDINFOEX layout; cbSize from
        /// Marshal.SizeOf tells the shell the extended form with W fields and ptInvoke is being
        /// passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct CMINVOKECOMMANDINFOEX {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public IntPtr lpVerb;
            [MarshalAs(UnmanagedType.LPStr)] public string lpParameters;
            [MarshalAs(UnmanagedType.LPStr)] public string lpDirectory;
            public int nShow;
            public uint dwHotKey;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.LPStr)] public string lpTitle;
            public IntPtr lpVerbW;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpParametersW;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpDirectoryW;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpTitleW;
            public Native.POINT ptInvoke;
        }

        /// <summary>
        /// COM interop interfaces do not inherit vtable slots, so IContextMenu2 and IContextMenu3
        /// repeat the earlier methods in the same order; PreserveSig keeps HRESULTs as return
        /// values for the checks in Run and HandleMsg.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E4-0000-0000-C000-000000000046")]
        interface IContextMenu {
            [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint index, uint idFirst, uint idLast, uint flags);
            [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
            [PreserveSig] int GetCommandString(UIntPtr id, uint type, IntPtr reserved, IntPtr name, uint cch);
        }
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F4-0000-0000-C000-000000000046")]
        interface IContextMenu2 {
            [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint index, uint idFirst, uint idLast, uint flags);
            [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
            [PreserveSig] int GetCommandString(UIntPtr id, uint type, IntPtr reserved, IntPtr name, uint cch);
            [PreserveSig] int HandleMenuMsg(uint msg, IntPtr w, IntPtr l);
        }
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719")]
        interface IContextMenu3 {
            [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint index, uint idFirst, uint idLast, uint flags);
            [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
            [PreserveSig] int GetCommandString(UIntPtr id, uint type, IntPtr reserved, IntPtr name, uint cch);
            [PreserveSig] int HandleMenuMsg(uint msg, IntPtr w, IntPtr l);
            [PreserveSig] int HandleMenuMsg2(uint msg, IntPtr w, IntPtr l, out IntPtr result);
        }
        /// <summary>
        /// Declared only up to GetUIObjectOf, the one method called; the earlier slots must stay in
        /// order so its vtable offset is right.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E6-0000-0000-C000-000000000046")]
        interface IShellFolder {
            [PreserveSig] int ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr eaten, out IntPtr pidl, IntPtr attrs);
            [PreserveSig] int EnumObjects(IntPtr hwnd, int flags, out IntPtr penum);
            [PreserveSig] int BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
            [PreserveSig] int BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
            [PreserveSig] int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);
            [PreserveSig] int CreateViewObject(IntPtr hwnd, ref Guid riid, out IntPtr ppv);
            [PreserveSig] int GetAttributesOf(uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, ref uint attrs);
            [PreserveSig] int GetUIObjectOf(IntPtr hwnd, uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, ref Guid riid, IntPtr reserved, out IntPtr ppv);
        }
    }
}
