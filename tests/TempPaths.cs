/*
 * Test helper: points Paths (settings, zone store, desktop) at a fresh temporary folder for one
 * test, as SelfTest does, and puts them back afterwards. Tests run one at a time because Paths is
 * static.
 */
using System;
using System.IO;
using DeskZone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskZone.Tests
{
    public sealed class TempPaths : IDisposable
    {
        public readonly string Root;

        public TempPaths()
        {
            Root = Path.Combine(Path.GetTempPath(), "DeskZoneTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Paths.ConfigDir = Path.Combine(Root, "cfg");
            Paths.Store = Path.Combine(Root, "store");
            Paths.Desktop = Path.Combine(Root, "desktop");
            Directory.CreateDirectory(Paths.Store);
            Directory.CreateDirectory(Paths.Desktop);
        }

        // System.Drawing opens its X connection once, on first use, and libxcb gives up when a
        // signal of Mono's runtime interrupts that connect(); a few bounded tries open it for good.
        public static void OpenDisplay()
        {
            for (int i = 0; i < 20; i++)
                try { using (System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) return; }
                catch (NotSupportedException) { System.Threading.Thread.Sleep(50); }
        }

        public string File(string dir, string name, string text = "x")
        {
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, name);
            System.IO.File.WriteAllText(p, text);
            return p;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
            Paths.Reset();
        }
    }
}
