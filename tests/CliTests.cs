/*
 * The program's command-line modes (jobs 1-5 of JOBS.md) run the way a user runs them: `mono
 * DeskZone.exe ...` from the test bin folder in this run's environment (display, the host
 * stand-in on the library path, MONO_IOMAP), with a private HOME or TMPDIR where the mode
 * touches them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DeskZone.Tests
{
    public class CliTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "DeskZoneCli_" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public CliTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        private static Process Start(string args, params string[] env)
        {
            var psi = new ProcessStartInfo("mono", "DeskZone.exe " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(typeof(App).Assembly.Location)
            };
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            for (int i = 0; i < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            return Process.Start(psi);
        }

        private static int Run(string args, out string output, params string[] env)
        {
            using (Process p = Start(args, env))
            {
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return p.ExitCode;
            }
        }

        private string Q(string name) { return "\"" + Path.Combine(dir, name) + "\""; }

        [Fact]
        public void J01_StartMigratesLegacySettingsAndRunsTheTrayApp()
        {
            string home = Path.Combine(dir, "home"), legacy = Path.Combine(home, ".config", "StarDeskZone");
            string store = Path.Combine(home, "星宇桌面整理"), cfg = Path.Combine(store, Paths.ConfigName);
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "config.json"),
                "{\"askedAutostart\":true,\"zones\":[{\"id\":\"z1\",\"name\":\"舊區\",\"folder\":\"舊區\",\"x\":100,\"y\":100,\"w\":300,\"h\":200}]}");
            string[] env = { "HOME", home, "MONO_REGISTRY_PATH", Path.Combine(home, ".mono", "registry"), "XDG_CONFIG_HOME", Path.Combine(home, ".config") };
            for (int run = 0; run < 2; run++)
            {
                using (Process p = Start("", env))
                {
                    // 讀得到舊設定的區域、建好它的資料夾、舊資料夾拿掉，而且程式還在跑
                    bool up = false;
                    for (int i = 0; i < 300 && !up && !p.HasExited; i++)
                    {
                        Thread.Sleep(100);
                        up = Directory.Exists(Path.Combine(store, "舊區")) && File.Exists(cfg) && File.ReadAllText(cfg).Contains("\"舊區\"");
                    }
                    Thread.Sleep(1000);
                    bool alive = !p.HasExited;
                    if (alive) p.Kill();
                    p.WaitForExit();
                    Assert.True(up && alive, "run " + run + ": started " + up + ", still running " + alive);
                    Assert.False(Directory.Exists(legacy));
                }
                // 下一次啟動從設定檔把區域找回來（資料夾也重建）
                Directory.Delete(Path.Combine(store, "舊區"), true);
            }
        }

        [Fact]
        public void J02_SelfTestWritesItsReportAndFailsOnlyWhereTheHostCannot()
        {
            string output;
            Assert.Equal(1, Run("--selftest " + Q("st.txt"), out output));
            string[] lines = File.ReadAllLines(Path.Combine(dir, "st.txt"));
            Assert.True(lines.Count(l => l.StartsWith("[PASS] ")) >= 30);
            // 這台沒有系統資料夾裡的記事本，也沒有 WScript.Shell（建捷徑時丟 NotImplementedException）
            foreach (string l in lines.Where(l => l.StartsWith("[FAIL] ")))
                Assert.True(l.StartsWith("[FAIL] LoadIcon ") || l.StartsWith("[FAIL] 測試中途丟出例外：System.NotImplementedException"), l);
            Assert.Contains("有 2 項沒過", lines);
        }

        [Fact]
        public void J03_ProbeStopsAtTheHostsMissingShortcutsAndCleansUp()
        {
            string tmp = Path.Combine(dir, "tmp"), output;
            Directory.CreateDirectory(tmp);
            Assert.Equal(1, Run("--probe " + Q("probe.txt") + " " + Q("shot.png"), out output, "TMPDIR", tmp));
            string report = File.ReadAllText(Path.Combine(dir, "probe.txt"));
            Assert.Contains("EXCEPTION: System.NotImplementedException", report);
            Assert.Contains("at DeskZone.Shell.CreateLink", report);
            Assert.EndsWith("exit code   = 1" + Environment.NewLine, report);
            Assert.Empty(Directory.GetFileSystemEntries(tmp, "DeskZoneProbe_*"));
        }

        [Fact]
        public void J04_LicenceCheckGivesTheVerdict()
        {
            string output;
            Assert.Equal(1, Run("--licensecheck 亂打的字", out output));
            Assert.Contains("授權無效", output);
            Assert.Contains("格式不對", output);
            string file = Path.Combine(dir, "lic.txt");
            File.WriteAllText(file, Convert.ToBase64String(Encoding.UTF8.GetBytes("deskzone|0000-0000-0000-0000|1")) + "." + Convert.ToBase64String(new byte[256]));
            Assert.Equal(1, Run("--licensecheck " + Q("lic.txt"), out output));
            Assert.Contains("簽章不符", output);
        }

        [Fact]
        public void J05_LicenceShotDrawsTheDialog()
        {
            string output, png = Path.Combine(dir, "locked.png");
            Assert.Equal(0, Run("--licenseshot " + Q("locked.png") + " locked", out output));
            byte[] head = File.ReadAllBytes(png).Take(4).ToArray();
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
            Assert.Equal(1, Run("--licenseshot " + Q("x.png") + " 其他", out output));
            Assert.False(File.Exists(Path.Combine(dir, "x.png")));
        }
    }
}
