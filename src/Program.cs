/*
 * Picks a command-line mode or starts the tray app. Each mode returns its exit code at once. A
 * normal start holds a named mutex so only one instance runs per session, and errors go to one log
 * file through LogError.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Quarolix.License;

namespace DeskZone
{
    static class Program
    {
        public static string ExeDir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }

        [STAThread]
        static int Main(string[] args)
        {
            // This is set before any mode branch, so license errors in command-line runs are
            // logged too.
            LicenseGate.ErrorLog = LogError;
            if (args.Length >= 1 && args[0] == "--selftest")
                return SelfTest.Run(args.Length >= 2 ? args[1] : Path.Combine(ExeDir, "selftest_result.txt"));
            if (args.Length >= 2 && args[0] == "--licensecheck")
                return LicenseGate.CliCheck(args[1], "deskzone", "brinolia-桌面整理");
            if (args.Length >= 3 && args[0] == "--licenseshot")
            {
                Application.EnableVisualStyles();
                return LicenseDialog.Shot(args[1], args[2], "deskzone", "brinolia-桌面整理", "區域裡的檔案照常可以開啟、拖回桌面；「全部解散並結束」也照常可以用。\n"
                    + "暫停使用的是：新增區域、把檔案放進區域、自動收納、還原版面。", "全部解散並結束");
            }

            // SetCompatibleTextRenderingDefault must run before any window is created, so the
            // probe and app paths come after it.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length >= 3 && args[0] == "--probe")
                return Probe.Run(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 0);

            bool createdNew;
            // The using keeps the mutex held until Application.Run returns. A second launch sees
            // createdNew false, shows the notice and exits with 0.
            using (new Mutex(true, @"Local\StarDeskZone_SingleInstance", out createdNew))
            {
                if (!createdNew) { MessageBox.Show("桌面整理已經在執行了。\n\n請看螢幕右下角的系統匣（時鐘旁邊），在圖示上按右鍵。", "brinolia-桌面整理", MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
                Paths.MigrateLegacy();
                // UI-thread exceptions go to LogError instead of the default error dialog.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => LogError(e.Exception);
                Application.Run(new App(false));
            }
            return 0;
        }

        public static void LogError(Exception ex)
        {
            // Any failure while logging is swallowed, so error handling itself cannot throw.
            try { Directory.CreateDirectory(Paths.ConfigDir); File.AppendAllText(Paths.ErrorLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + ex + "\r\n\r\n", Encoding.UTF8); }
            catch { }
        }
    }
}
