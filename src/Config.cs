/*
 * Keeps the organizer's settings on disk. Paths picks a working folder next to the desktop folder,
 * or the legacy app-data folder when that folder cannot be written. ConfigStore reads and writes
 * the JSON settings there, and LayoutBackup drops timestamped copies of the same settings into
 * that folder. The static constructor runs Reset before any path is read, and calling Reset again
 * recomputes the paths. Load returns defaults until MigrateLegacy has copied an older file, and a
 * Save made before then creates the settings file, after which migration is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DeskZone {
public class ZoneCfg {
    /// <summary>
    /// Field initializers act as defaults for any key missing from the JSON, because the serializer
    /// builds the object first and then sets only the members it finds.
    /// </summary>
    public string id = ""; public string name = ""; public string folder = ""; public string color = "ink"; public string body = ""; public string accent = ""; public int alpha = 150; public int fontSize = 12; public int titleSize = 13; public string sort = "manual";
    public List<string> order = new List<string>(); public List<string> collect = new List<string>(); public string group = "";
    public int x, y, w, h, iconSize; public bool locked, collapsed; public int page; public bool tabActive;

    /// <summary>
    /// JavaScriptSerializer needs a public parameterless constructor to rebuild this type.
    /// </summary>
    public ZoneCfg() {}
}

public class AppCfg {
    public int version = 1; public bool askedAutostart;
    public int iconSize = 48; public bool dblClickHide = true; public bool hideDesktopIcons = true;
    public string inboxZone = ""; public string inboxMode = "links"; public bool hoverPeek = true; public bool escHide = true;
    public int pageCount = 1; public List<string> pageNames = new List<string>(); public bool hidden; public bool linkArrow; public bool frameless; public bool blur; public int page; public bool iconsHiddenByUs;
    public List<ZoneCfg> zones = new List<ZoneCfg>();

    public AppCfg() {}
}

// 工作資料夾與設定檔路徑。
public static class Paths {
    public const string ConfigName = "brinolia-桌面整理_設定.json";
    public const string ErrorLogName = "brinolia-桌面整理_錯誤紀錄.log";
    public static string ConfigDir, Desktop, Store;
    static Paths() { Reset(); }
    public static string LegacyDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StarDeskZone"); } }
    private static bool Writable(string dir) {
        try { string t = Path.Combine(dir, ".dz_write_test"); File.WriteAllText(t, ""); File.Delete(t); return true; } catch { return false; }
    }
    public static void Reset() {
        Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string parent = null;
        // Trimming a trailing backslash makes GetDirectoryName return the desktop's parent rather
        // than the desktop itself; if no parent comes back, the Documents folder is used.
        try { parent = Path.GetDirectoryName(Desktop.TrimEnd('\\')); } catch {}
        if (string.IsNullOrEmpty(parent)) parent = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        Store = Path.Combine(parent, "星宇桌面整理");
        try { Directory.CreateDirectory(Store); } catch {}
        // Only ConfigDir falls back; Store keeps the desktop-side path, so ZoneDir does not follow
        // the fallback.
        ConfigDir = Writable(Store) ? Store : LegacyDir;
    }
    private static string ExeDir { get { try { return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location); } catch { return null; } } }
    public static string ConfigFile { get { return Path.Combine(ConfigDir, ConfigName); } }
    public static string ErrorLog { get { return Path.Combine(ConfigDir, ErrorLogName); } }

    /// <summary>
    /// Returns true only when an older file was copied in; it does nothing when the working folder
    /// is the legacy one or settings already exist.
    /// </summary>
    public static bool MigrateLegacy() {
        try {
            if (Ops.SamePath(ConfigDir, LegacyDir) || File.Exists(ConfigFile)) return false;
            string ex = ExeDir, fromExe = string.IsNullOrEmpty(ex) ? null : Path.Combine(ex, ConfigName);
            string fromAppData = Path.Combine(LegacyDir, "config.json");
            // A copy beside the executable wins over the app-data config.json.
            string src = (fromExe != null && File.Exists(fromExe)) ? fromExe : (File.Exists(fromAppData) ? fromAppData : null);
            if (src == null) return false;
            // Copy does not overwrite. The sources are removed only after it succeeds, and cleanup
            // failures are ignored.
            File.Copy(src, ConfigFile);
            try { if (fromExe != null && File.Exists(fromExe)) File.Delete(fromExe); } catch {}
            try { if (Directory.Exists(LegacyDir)) Directory.Delete(LegacyDir, true); } catch {}
            return true;
        } catch { return false; }
    }

    public static string ZoneDir(ZoneCfg z) { return Path.Combine(Store, z.folder); }
}

// 設定檔讀寫。
public static class ConfigStore {
    /// <summary>
    /// Any read or parse exception copies the file to ".bad", overwriting an earlier one, and
    /// returns defaults. A null result returns defaults without that copy.
    /// </summary>
    public static AppCfg Load() {
        try {
            if (File.Exists(Paths.ConfigFile)) {
                string json = File.ReadAllText(Paths.ConfigFile, Encoding.UTF8);
                AppCfg c = new JavaScriptSerializer().Deserialize<AppCfg>(json);
                if (c != null) {
                    if (c.zones == null) c.zones = new List<ZoneCfg>();
                    foreach (ZoneCfg z in c.zones) {
                        if (z.order == null) z.order = new List<string>();
                        if (z.collect == null) z.collect = new List<string>();
                        // The old inbox setting becomes that zone's collect list, only when the
                        // list is still empty. Clearing inboxZone afterwards means the conversion
                        // runs once the next Save stores the result.
                        if (!string.IsNullOrEmpty(c.inboxZone) && z.id == c.inboxZone && z.collect.Count == 0) {
                            if (c.inboxMode == "all") z.collect.AddRange(Ops.CatKeys); else z.collect.Add("link");
                        }
                    }
                    c.inboxZone = "";
                    Ops.Normalize(c);
                    return c;
                }
            }
        } catch { try { File.Copy(Paths.ConfigFile, Paths.ConfigFile + ".bad", true); } catch {} }
        return new AppCfg();
    }

    /// <summary>
    /// Writes a temporary file and then swaps it in, so an interrupted write leaves the previous
    /// settings whole. Exceptions reach the caller.
    /// </summary>
    public static void Save(AppCfg c) {
        Directory.CreateDirectory(Paths.ConfigDir);
        string json = new JavaScriptSerializer().Serialize(c);
        string tmp = Paths.ConfigFile + ".tmp";
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        if (File.Exists(Paths.ConfigFile)) File.Replace(tmp, Paths.ConfigFile, null);
        else File.Move(tmp, Paths.ConfigFile);
    }
}

// 版面備份：改版面前先把整套設定複製進工作資料夾（不含檔案本身），萬一改壞了可以挑一份寫回去。
public static class LayoutBackup {
    /// <summary>
    /// Backup names are this prefix, a 15-character yyyyMMdd-HHmmss stamp, an underscore and a
    /// kind, which is where the +15 and +16 offsets come from.
    /// </summary>
    private const string Prefix = "brinolia-桌面整理_版面備份_";
    public const int Keep = 10; // 自動備份留最近幾份；使用者自己命名過的不算在內、也不會被砍。

    public static string Save(AppCfg cfg, string kind) {
        Directory.CreateDirectory(Paths.ConfigDir);
        // Two saves of the same kind within one second share a name, and the later one overwrites.
        string name = Prefix + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + kind + ".json";
        File.WriteAllText(Path.Combine(Paths.ConfigDir, name), new JavaScriptSerializer().Serialize(cfg), new UTF8Encoding(false));
        int unnamed = 0;
        // List is newest first, so counting only unnamed files keeps the ten newest and deletes
        // the rest. With 12 unnamed backups, the two oldest go. Named files are neither counted
        // nor deleted.
        foreach (string f in List()) {
            if (!IsNamed(f) && ++unnamed > Keep) { try { File.Delete(f); } catch {} }
        }
        return Path.Combine(Paths.ConfigDir, name);
    }

    public static void Delete(string file) { if (!string.IsNullOrEmpty(file)) File.Delete(file); }

    /// <summary>
    /// Returns the text after the stamp and underscore, or an empty string when the name lacks the
    /// prefix or has nothing after the stamp.
    /// </summary>
    public static string Kind(string file) {
        string n = Path.GetFileNameWithoutExtension(file);
        if (!n.StartsWith(Prefix) || n.Length <= Prefix.Length + 16) return "";
        return n.Substring(Prefix.Length + 16);
    }
    /// <summary>
    /// Anything other than the two fixed kind strings or an empty string counts as a user-given
    /// name.
    /// </summary>
    public static bool IsNamed(string file) { string k = Kind(file); return k != "手動" && k != "自動" && k != ""; }

    // 幫備份取名（存原因在檔名裡）；回傳新檔路徑，失敗回 null。
    public static string Rename(string file, string name) {
        string n = Path.GetFileNameWithoutExtension(file);
        if (!File.Exists(file) || !n.StartsWith(Prefix) || n.Length < Prefix.Length + 15) return null;
        // Underscores become spaces before Ops.SafeName. An empty result gives null, and a longer
        // name is cut to 30 characters and trimmed.
        name = Ops.SafeName((name ?? "").Replace("_", " "), "");
        if (name.Length == 0) return null;
        if (name.Length > 30) name = name.Substring(0, 30).Trim();
        // Keeps the prefix and stamp so the backup keeps its place in the sort order; any earlier
        // kind is replaced.
        string dest = Path.Combine(Path.GetDirectoryName(file), n.Substring(0, Prefix.Length + 15) + "_" + name + ".json");
        // Renaming to the current name counts as success, while a clash with another file returns
        // null.
        if (string.Equals(dest, file, StringComparison.OrdinalIgnoreCase)) return file;
        if (File.Exists(dest)) return null;
        File.Move(file, dest);
        return dest;
    }

    public static List<string> List() {
        List<string> l = new List<string>();
        try { l.AddRange(Directory.GetFiles(Paths.ConfigDir, Prefix + "*.json")); } catch {}
        // Descending ordinal order on file names puts the newest stamp first. If the folder cannot
        // be read, the list is empty.
        l.Sort(delegate(string a, string b) { return string.CompareOrdinal(Path.GetFileName(b), Path.GetFileName(a)); });
        return l;
    }

    public static AppCfg Load(string file) {
        // Unlike ConfigStore.Load, this fills no null lists and returns null when reading or
        // parsing fails.
        try { return new JavaScriptSerializer().Deserialize<AppCfg>(File.ReadAllText(file, Encoding.UTF8)); } catch { return null; }
    }

    // 檔名：brinolia-桌面整理_版面備份_年月日-時分秒_原因.json；顯示用要把格式顯示回來。
    public static string Label(string file) {
        string n = Path.GetFileNameWithoutExtension(file);
        if (!n.StartsWith(Prefix) || n.Length < Prefix.Length + 15) return n;
        n = n.Substring(Prefix.Length);
        string kind = n.Length > 16 ? n.Substring(16) : "";
        // Stamp "yyyyMMdd-HHmmss" shows as "MM-dd HH:mm:ss". The year and the dash at index 8 are
        // skipped, and the kind is added in full-width parentheses.
        return n.Substring(4, 2) + "-" + n.Substring(6, 2) + " " + n.Substring(9, 2) + ":" + n.Substring(11, 2) + ":" + n.Substring(13, 2) + (kind.Length > 0 ? "（" + kind + "）" : "");
    }
}
}
