/*
 * Finds the window holding the desktop icons by checking Progman first, then each top-level
 * WorkerW window in turn.
 */
using System;

namespace DeskZone {
    public static class Desktop {
        // 找 Explorer 放桌面圖示的 SHELLDLL_DefView：先看 Progman，再逐一找 WorkerW；找不到回 IntPtr.Zero
        public static IntPtr FindHost() {
            IntPtr pm = Native.FindWindow("Progman", null);
            IntPtr v = pm == IntPtr.Zero ? IntPtr.Zero : Native.FindWindowEx(pm, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (v != IntPtr.Zero) return v;
            IntPtr wrk = IntPtr.Zero;
            // Each call continues after the previous WorkerW; the search stops after 200 of them
            // or when none remain.
            for (int i = 0; i < 200; i++) {
                wrk = Native.FindWindowEx(IntPtr.Zero, wrk, "WorkerW", null);
                if (wrk == IntPtr.Zero) break;
                v = Native.FindWindowEx(wrk, IntPtr.Zero, "SHELLDLL_DefView", null);
                if (v != IntPtr.Zero) return v;
            }
            return IntPtr.Zero;
        }
    }
}
