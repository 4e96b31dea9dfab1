/*
 * Loads icon bitmaps on one background STA thread and caches them by key. Get answers from the
 * cache or queues a request, and pending ensures each key is queued only once. The worker, started
 * on the first miss, waits on gate, loads through Shell.LoadIcon, stores the result and calls the
 * request's done callback on the worker thread. The shared collections are touched only under
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DeskZone {
    // 圖示在背景執行緒取，磁碟慢時（U 盤、網路磁碟）不會卡住 UI 執行緒。貼回 UI 由呼叫端 BeginInvoke。
    public static class IconLoader {
        static readonly object gate = new object();
        static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        static readonly HashSet<string> pending = new HashSet<string>();
        static readonly Queue<Req> queue = new Queue<Req>();
        sealed class Req { public string key, path; public int size; public Action done; }
        public static string Key(string path, int size) {
            long t = 0;
            try { t = File.GetLastWriteTimeUtc(path).Ticks; }
            catch { }
            // The key joins the lowercased path, size and last-write ticks, so a rewritten file
            // gets a new entry; if the time cannot be read, 0 is used.
            return path.ToLowerInvariant() + "|" + size + "|" + t;
        }
        // 有快取立刻回；沒有立刻回 null，背景取好後呼叫 done（在工作執行緒裡，UI 端自己 BeginInvoke）
        public static Bitmap Get(string key, string path, int size, Action done) {
            lock (gate) {
                Bitmap b;
                if (cache.TryGetValue(key, out b)) return b;
                // A second Get for a pending key returns null and its done is dropped; only the
                // first caller is notified.
                if (!pending.Add(key)) return null;   // 已排隊過，等它通知
                queue.Enqueue(new Req { key = key, path = path, size = size, done = done });
                // The worker is created once, lazily, as a background thread so it does not keep
                // the process alive.
                if (worker == null) { worker = new Thread(Run); worker.IsBackground = true; worker.SetApartmentState(ApartmentState.STA); worker.Start(); }
                Monitor.Pulse(gate);
            }
            return null;
        }
        static Thread worker;
        public static int PendingCount { get { lock (gate) return pending.Count; } }
        static void Run() {
            for (;;) {
                Req r;
                lock (gate) {
                    while (queue.Count == 0) Monitor.Wait(gate);
                    r = queue.Dequeue();
                }
                Bitmap bmp = null;
                try { bmp = Shell.LoadIcon(r.path, r.size); }
                catch { }
                // A failed load caches null, so later Gets for that key return null from the cache
                // and are never queued again.
                // A file's entries from earlier write times are dropped and disposed, so a file
                // that is rewritten keeps one bitmap per size; keys of system items are left alone.
                string stem = r.path.ToLowerInvariant() + "|" + r.size + "|";
                lock (gate)
                {
                    if (r.key.StartsWith(stem, StringComparison.Ordinal))
                        foreach (string k in new List<string>(cache.Keys))
                            if (k != r.key && k.StartsWith(stem, StringComparison.Ordinal)) { if (cache[k] != null) cache[k].Dispose(); cache.Remove(k); }
                    cache[r.key] = bmp; pending.Remove(r.key);
                }
                // done runs outside the lock, and its exceptions are swallowed so the worker keeps
                // running.
                try { r.done(); } catch { }
            }
        }
    }
}
