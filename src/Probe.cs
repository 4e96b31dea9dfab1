/*
 * Runs an end-to-end self-test of the desktop panel app inside a throwaway temp folder, with no
 * user data involved. It points the app's config, store and desktop paths into that folder, seeds
 * one panel with sample files and links, and builds its window. It then drives the window through
 * each feature in turn and appends one true/false line per check to a report, saving PNG snapshots
 * beside the given image path as it goes. Each check leaves the panel close to its earlier state
 * so that the next one starts from known sizes and order. The finally block deletes the temp
 * folder and resets the paths, and the report is written with the exit code last.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DeskZone
{
    static class Probe
    {
        /// <summary>
        /// Returns 0 when every check passes and the panel renders as a child of the host window, 2
        /// when the checks pass and rendering works but the window is not parented that way, and 1
        /// otherwise. Any exception also yields 1.
        /// </summary>
        public static int Run(string outFile, string pngFile, int holdSeconds)
        {
            var sb = new System.Text.StringBuilder();
            // Uses eight hex characters of a new GUID so that separate runs never share a temp
            // folder.
            string tmp = Path.Combine(Path.GetTempPath(), "DeskZoneProbe_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Starts at failure so that a throw before the final verdict still reports 1.
            int code = 1;
            App app = null;
            try
            {
                // Redirects every app path into the temp folder before the App is created, so the
                // app reads and writes only there.
                Paths.ConfigDir = Path.Combine(tmp, "cfg");
                Paths.Store = Path.Combine(tmp, "store");
                Paths.Desktop = Path.Combine(tmp, "desktop");
                // The sample panel's folder is named by its relative folder string, which must
                // match z.folder below.
                string folder = Path.Combine(Paths.Store, "測試區");
                Directory.CreateDirectory(folder);
                Directory.CreateDirectory(Paths.Desktop);
                File.WriteAllText(Path.Combine(folder, "說明文件.txt"), "x");
                File.WriteAllText(Path.Combine(folder, "報表.csv"), "a,b");
                Directory.CreateDirectory(Path.Combine(folder, "資料夾"));
                string sysDir = Environment.SystemDirectory;
                Shell.CreateLink(Path.Combine(folder, "記事本.lnk"), Path.Combine(sysDir, "notepad.exe"));
                Shell.CreateLink(Path.Combine(folder, "名稱很長很長很長很長很長的小算盤捷徑.lnk"), Path.Combine(sysDir, "calc.exe"));
                app = new App(true);

                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                var z = new ZoneCfg();
                z.id = "probe"; z.name = "測試區"; z.folder = "測試區";
                // Position and size are scaled by the app's display scale; for example, at Scale
                // 1.5 the panel sits 120 px in from the work area's corner and measures 630 by
                // 450.
                z.x = wa.X + (int)(80 * app.Scale);
                z.y = wa.Y + (int)(80 * app.Scale);
                z.w = (int)(420 * app.Scale);
                z.h = (int)(300 * app.Scale);
                app.Cfg.zones.Add(z);
                app.BuildWindows();

                DateTime start = DateTime.Now;
                // Pumps messages for up to Math.Max(5, holdSeconds) seconds. With holdSeconds 0 it
                // exits early, once 1.5 s have passed and no icons are queued. With holdSeconds 3
                // it runs the full 5 s.
                while ((DateTime.Now - start).TotalSeconds < Math.Max(5, holdSeconds))
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                    double el = (DateTime.Now - start).TotalSeconds;
                    if (holdSeconds == 0 && el > 1.5 && IconLoader.PendingCount == 0) break;
                }

                ZoneWindow zw = app.FirstZone;
                // True only when the window handle exists and its Win32 parent is the app's host
                // window.
                bool parented = zw != null && zw.IsHandleCreated && Native.GetParent(zw.Handle) == app.Host;
                sb.AppendLine("scale       = " + app.Scale);
                sb.AppendLine("host        = 0x" + app.Host.ToInt64().ToString("X"));
                sb.AppendLine("child mode  = " + (zw != null && zw.IsChild));
                sb.AppendLine("parent ok   = " + parented);
                sb.AppendLine("render ok   = " + (zw != null && zw.RenderOk));
                sb.AppendLine("icons wait  = " + IconLoader.PendingCount);
                if (zw != null)
                {
                    string incoming = Path.Combine(Paths.Desktop, "拖進來.txt");
                    File.WriteAllText(incoming, "x");
                    int before = zw.ItemCount;
                    // Drops a new desktop file at index 0; the check expects it to be moved, not
                    // copied, into the panel folder and placed first in the order.
                    zw.SimulateDrop(new string[] { incoming }, 0);
                    bool dropped = zw.ItemCount == before + 1 &&
                                   !File.Exists(incoming) &&
                                   File.Exists(Path.Combine(folder, "拖進來.txt")) &&
                                   z.order[0] == "拖進來.txt";
                    string exist = z.order[z.order.Count - 1];
                    // Dropping a file that is already in the panel acts as a reorder. The check
                    // expects it to move to the front, the item count to stay the same, and the
                    // sort mode to switch to manual.
                    zw.SimulateDrop(new string[] { Path.Combine(folder, exist) }, 0);
                    bool reordered = z.order[0] == exist && z.order[1] == "拖進來.txt" &&
                                     zw.ItemCount == before + 1 && z.sort == "manual";
                    sb.AppendLine("drop in     = " + dropped);

                    string proj = Path.Combine(tmp, "專案資料夾");
                    Directory.CreateDirectory(proj);
                    string srcExe = Path.Combine(proj, "brinolia-測試工具.exe");
                    File.Copy(Path.Combine(sysDir, "notepad.exe"), srcExe);
                    int bareBefore = zw.ItemCount;
                    // The executable is dropped twice on purpose. The check expects a single link
                    // in the panel, the original exe left in place, and one extra item, so a
                    // repeat drop must not add a second link.
                    zw.SimulateDrop(new string[] { srcExe }, 0);
                    zw.SimulateDrop(new string[] { srcExe }, 0);
                    string linked = Path.Combine(folder, "brinolia-測試工具.lnk");
                    bool asLink = File.Exists(srcExe) &&
                                  File.Exists(linked) &&
                                  !File.Exists(Path.Combine(folder, "brinolia-測試工具.exe")) &&
                                  zw.ItemCount == bareBefore + 1 &&
                                  Ops.SamePath(Shell.LinkTarget(linked), srcExe) &&
                                  z.order[0] == "brinolia-測試工具.lnk";
                    sb.AppendLine("drop as link= " + asLink);
                    // The link-drop result is folded into the drop result, so it counts toward the
                    // exit code without a variable of its own.
                    dropped = dropped && asLink;
                    File.Delete(linked);
                    // Reload is needed after deleting the link directly on disk, so that the item
                    // list matches the folder again.
                    zw.Reload();

                    sb.AppendLine("reorder     = " + reordered);

                    using (var bmp = zw.RenderBitmap())
                        bmp.Save(pngFile, System.Drawing.Imaging.ImageFormat.Png);

                    // Keeps the stored expanded height; collapsing must not overwrite z.h.
                    int expanded = z.h;
                    zw.SetCollapsed(true);
                    int colH;
                    // Removes the extension from the image path and adds a suffix, so each
                    // snapshot lands next to the main PNG.
                    using (var bmp2 = zw.RenderBitmap()) { colH = bmp2.Height; bmp2.Save(Path.ChangeExtension(pngFile, null) + "_collapsed.png", System.Drawing.Imaging.ImageFormat.Png); }
                    string staged = Path.Combine(Paths.Desktop, "收合時拖進來.txt");
                    File.WriteAllText(staged, "x");
                    // Dropping while collapsed, at index ItemCount, is expected to append the file
                    // to the end of the order.
                    zw.SimulateDrop(new string[] { staged }, zw.ItemCount);
                    // A collapsed render shorter than half the expanded height counts as
                    // collapsed, as long as the stored height and collapsed flag remain correct.
                    bool colOk = zw.RenderOk && colH < expanded / 2 && z.h == expanded &&
                                 z.collapsed && z.order[z.order.Count - 1] == "收合時拖進來.txt";
                    zw.SetCollapsed(false);
                    using (var bmp3 = zw.RenderBitmap()) colOk = colOk && bmp3.Height == expanded && zw.RenderOk;
                    sb.AppendLine("collapse    = " + colOk);

                    using (var cp = new ColorEditor(Color.FromArgb(0x10, 0x40, 0x70), Color.FromArgb(0xFF, 0xC0, 0x40), 170, app.Scale))
                    {
                        // Placing the editor far off-screen lets it create a handle and lay out
                        // for DrawToBitmap without appearing on the visible desktop.
                        cp.Location = new Point(-32000, -32000);
                        cp.Show();
                        Application.DoEvents();
                        using (var bmp = new Bitmap(cp.Width, cp.Height))
                        {
                            cp.DrawToBitmap(bmp, new Rectangle(0, 0, cp.Width, cp.Height));
                            bmp.Save(Path.ChangeExtension(pngFile, null) + "_coloreditor.png", System.Drawing.Imaging.ImageFormat.Png);
                        }
                        cp.Close();
                    }

                    // Custom colours are written straight into the config, so an explicit Render
                    // is needed before the snapshot.
                    z.body = "#e8e2d0"; z.accent = "#7a3b12"; z.alpha = 230;
                    zw.Render();
                    using (var bmp4 = zw.RenderBitmap()) bmp4.Save(Path.ChangeExtension(pngFile, null) + "_custom.png", System.Drawing.Imaging.ImageFormat.Png);
                    sb.AppendLine("custom color= " + zw.RenderOk);

                    zw.SetFontSize(20);
                    using (var bmpF = zw.RenderBitmap()) bmpF.Save(Path.ChangeExtension(pngFile, null) + "_bigfont.png", System.Drawing.Imaging.ImageFormat.Png);
                    // Out-of-range sizes probe the clamps: the check expects 999 to become 28 and
                    // -5 to become 9.
                    zw.SetFontSize(999);
                    bool fontOk = z.fontSize == 28 && zw.RenderOk;
                    zw.SetFontSize(-5);
                    fontOk = fontOk && z.fontSize == 9 && zw.RenderOk;
                    sb.AppendLine("font size   = " + fontOk);

                    zw.SetFontSize(12);
                    zw.SetCollapsed(true);
                    // Measures the collapsed height at title size 12 first. A larger title should
                    // make the collapsed bar taller, which gives a size-independent test.
                    int colBefore; using (var b0 = zw.RenderBitmap()) colBefore = b0.Height;
                    zw.SetCollapsed(false);
                    zw.SetTitleSize(22);
                    using (var bmpT = zw.RenderBitmap()) bmpT.Save(Path.ChangeExtension(pngFile, null) + "_title.png", System.Drawing.Imaging.ImageFormat.Png);
                    zw.SetCollapsed(true);
                    int colAfter; using (var a0 = zw.RenderBitmap()) colAfter = a0.Height;
                    zw.SetCollapsed(false);
                    zw.SetTitleSize(999);
                    // The title clamps mirror the font ones, 28 and 9, and are read through
                    // TitleSizeNow.
                    bool titleOk = colAfter > colBefore && zw.TitleSizeNow == 28 && zw.RenderOk;
                    zw.SetTitleSize(-5);
                    titleOk = titleOk && zw.TitleSizeNow == 9;
                    // Restores a mid-range title size so that later snapshots are comparable.
                    zw.SetTitleSize(13);
                    sb.AppendLine("title size  = " + titleOk + "（收合高度 " + colBefore + " → " + colAfter + "）");
                    fontOk = fontOk && titleOk;

                    zw.SetFontSize(12);
                    zw.SetIconSize(96);
                    bool iconOk = zw.IconSizeNow == 96 && zw.RenderOk;
                    // Gives the icon loader up to about 3 s, 150 steps of 20 ms, to finish the
                    // larger icons before the snapshot.
                    for (int w = 0; w < 150 && IconLoader.PendingCount > 0; w++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                    Application.DoEvents();
                    using (var bmpI = zw.RenderBitmap()) bmpI.Save(Path.ChangeExtension(pngFile, null) + "_bigicon.png", System.Drawing.Imaging.ImageFormat.Png);
                    zw.SetIconSize(9999);
                    // The check expects icon sizes to clamp to the range 16 to 128.
                    iconOk = iconOk && zw.IconSizeNow == 128;
                    zw.SetIconSize(1);
                    iconOk = iconOk && zw.IconSizeNow == 16 && zw.RenderOk;
                    sb.AppendLine("icon size   = " + iconOk);
                    zw.SetIconSize(48);

                    // A band from the origin to 5000,5000 covers every item, so all of them should
                    // be selected. The tiny band at the origin that follows should select none.
                    zw.ApplyBand(new Point(0, 0), new Point(5000, 5000), false);
                    bool multiOk = zw.SelectedCount == zw.ItemCount && zw.ItemCount >= 3;
                    zw.ApplyBand(new Point(0, 0), new Point(1, 1), false);
                    multiOk = multiOk && zw.SelectedCount == 0;
                    // The check expects select-all to select every item and clear to empty the
                    // selection. After delete, only the item count is checked.
                    zw.KeyAction(ZoneWindow.KeySelectAll);
                    multiOk = multiOk && zw.SelectedCount == zw.ItemCount;
                    zw.KeyAction(ZoneWindow.KeyClear);
                    multiOk = multiOk && zw.SelectedCount == 0;
                    zw.KeyAction(ZoneWindow.KeyDelete);
                    multiOk = multiOk && zw.ItemCount >= 3;
                    string bulkA = z.order[z.order.Count - 2];
                    string bulkB = z.order[z.order.Count - 1];
                    // Two items dropped together at index 0 should lead the order in the order
                    // they were passed.
                    zw.SimulateDrop(new string[] { Path.Combine(folder, bulkA), Path.Combine(folder, bulkB) }, 0);
                    multiOk = multiOk && z.order[0] == bulkA && z.order[1] == bulkB &&
                              zw.ItemCount == z.order.Count;
                    sb.AppendLine("multi select= " + multiOk);

                    var w2 = new ZoneCfg();
                    w2.id = "probe2";
                    w2.name = "底下的";
                    w2.folder = "底下的";
                    w2.x = z.x;
                    w2.w = z.w;
                    w2.h = (int)(120 * app.Scale);
                    // Places the second panel exactly 4 scaled pixels below the first, the gap the
                    // stacking rule keeps.
                    w2.y = z.y + z.h + (int)Math.Round(ZoneWindow.SnapGap * app.Scale);
                    ZoneWindow zw2 = app.AddZoneForProbe(w2);
                    int yUnder = w2.y, hFull = z.h;
                    zw.SetCollapsed(true);
                    // Collapsing the upper panel should pull the lower one up by more than half
                    // the upper panel's full height and keep the 4-pixel gap under its collapsed
                    // bottom. Expanding it should restore the original y.
                    int slide = yUnder - w2.y;
                    bool stackOk = slide > hFull / 2 && w2.y == zw.ScreenRect.Bottom + (int)Math.Round(ZoneWindow.SnapGap * app.Scale);
                    zw.SetCollapsed(false);
                    stackOk = stackOk && w2.y == yUnder;
                    // A locked lower panel must stay where it is when the panel above collapses.
                    w2.locked = true;
                    zw.SetCollapsed(true);
                    stackOk = stackOk && w2.y == yUnder;
                    zw.SetCollapsed(false);
                    w2.locked = false;
                    sb.AppendLine("stack follow= " + stackOk);

                    string copyFile = Path.Combine(folder, "說明文件.txt");
                    int copyBefore2 = zw2.ItemCount; int copyBefore1 = zw.ItemCount;
                    // With the move flag false, the paste copies: the source stays, the copy is
                    // selected, and a second paste of the same name gets the suffix " (2)".
                    zw2.PasteFiles(new string[] { copyFile }, false);
                    bool copyOk = File.Exists(copyFile) && File.Exists(Path.Combine(Paths.ZoneDir(w2), "說明文件.txt")) &&
                                  zw2.ItemCount == copyBefore2 + 1 && zw2.SelectedCount == 1;
                    zw2.PasteFiles(new string[] { copyFile }, false);
                    copyOk = copyOk && File.Exists(Path.Combine(Paths.ZoneDir(w2), "說明文件 (2).txt")) &&
                             zw2.ItemCount == copyBefore2 + 2;
                    zw.PasteFiles(new string[] { copyFile }, false);
                    copyOk = copyOk && File.Exists(Path.Combine(folder, "說明文件 (2).txt"));
                    // Moving the " (2)" file from the first panel into a folder that already holds
                    // a " (2)" file should produce " (2) (2)". The first panel should then be back
                    // at its earlier count, and the target should hold exactly three matching
                    // files.
                    zw2.PasteFiles(new string[] { Path.Combine(folder, "說明文件 (2).txt") }, true);
                    zw.Reload();
                    copyOk = copyOk && !File.Exists(Path.Combine(folder, "說明文件 (2).txt")) &&
                             File.Exists(Path.Combine(Paths.ZoneDir(w2), "說明文件 (2) (2).txt")) &&
                             Directory.GetFiles(Paths.ZoneDir(w2), "說明文件*").Length == 3 &&
                             zw.ItemCount == copyBefore1;
                    // Pasting a path that does not exist is only exercised; any exception here
                    // would fail the whole run.
                    zw2.PasteFiles(new string[] { Path.Combine(folder, "已經不存在.txt") }, true);
                    foreach (string f in Directory.GetFiles(Paths.ZoneDir(w2), "說明文件*")) File.Delete(f);
                    zw2.Reload();
                    sb.AppendLine("copy/paste  = " + copyOk);

                    // The copy/paste result is folded into the stacking result, since no copy flag
                    // of its own appears in the final verdict.
                    stackOk = stackOk && copyOk;

                    Shell.CreateSystemLink(folder, Shell.SystemItems[0][1], "本機");
                    Shell.CreateSystemLink(folder, Shell.SystemItems[1][1], "資源回收筒");
                    app.Cfg.linkArrow = true;
                    zw.Reload();
                    // After adding the system links and turning on the link-arrow option, waits
                    // for icons to load before saving the arrow snapshot.
                    for (int w = 0; w < 150 && IconLoader.PendingCount > 0; w++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                    Application.DoEvents();
                    using (var bmpA = zw.RenderBitmap()) bmpA.Save(Path.ChangeExtension(pngFile, null) + "_arrow.png", System.Drawing.Imaging.ImageFormat.Png);
                    app.Cfg.linkArrow = false;
                    zw.SetCollapsed(false);

                    // The added tab is expected to take over the panel's x position and width. The
                    // new tab window, rather than the original, should then be the visible one.
                    ZoneCfg z2 = Ops.AddTab(app.Cfg, z);
                    z2.name = "第二組";
                    Directory.CreateDirectory(Paths.ZoneDir(z2));
                    File.WriteAllText(Path.Combine(Paths.ZoneDir(z2), "只在第二組.txt"), "x");
                    var tabWin = new ZoneWindow(app, z2, app.Host);
                    app.AddZoneWindowForProbe(tabWin);
                    app.ApplyVisibility();
                    for (int w = 0; w < 100 && IconLoader.PendingCount > 0; w++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                    Application.DoEvents();
                    using (var bmp5 = tabWin.RenderBitmap()) bmp5.Save(Path.ChangeExtension(pngFile, null) + "_tabs.png", System.Drawing.Imaging.ImageFormat.Png);

                    z.name = "便攜版程式";
                    z2.name = "磁碟工具";
                    tabWin.SetTitleSize(28);
                    using (var bmp6 = tabWin.RenderBitmap()) bmp6.Save(Path.ChangeExtension(pngFile, null) + "_tabs_big.png", System.Drawing.Imaging.ImageFormat.Png);
                    tabWin.SetTitleSize(13);
                    z.name = "測試區";
                    bool tabsOk = tabWin.ItemCount == 1 && Native.IsWindowVisible(tabWin.Handle) && !Native.IsWindowVisible(zw.Handle) &&
                                  z2.x == z.x && z2.w == z.w;
                    // Switching back to the first tab should swap which window is visible. A newly
                    // added page should hide both windows, and returning to page 0 should show
                    // only the active tab.
                    app.SwitchTab(z);
                    tabsOk = tabsOk && Native.IsWindowVisible(zw.Handle) && !Native.IsWindowVisible(tabWin.Handle);
                    int p2 = Ops.AddPage(app.Cfg);
                    app.SwitchPage(p2);
                    Application.DoEvents();
                    tabsOk = tabsOk && !Native.IsWindowVisible(zw.Handle) && !Native.IsWindowVisible(tabWin.Handle);
                    app.SwitchPage(0);
                    Application.DoEvents();
                    tabsOk = tabsOk && Native.IsWindowVisible(zw.Handle) && !Native.IsWindowVisible(tabWin.Handle);
                    // Detaching is expected to clear the group on both configs and leave the
                    // detached window visible on its own.
                    app.DetachTab(tabWin);
                    tabsOk = tabsOk && z.group == "" && z2.group == "" && Native.IsWindowVisible(tabWin.Handle);
                    sb.AppendLine("tabs & pages= " + tabsOk);

                    HotkeyHelp.SaveSnapshot(Path.ChangeExtension(pngFile, null) + "_hotkeys.png", app.Scale);

                    Rectangle screen;
                    // Blur snapshots are taken only when a map can be built; otherwise the report
                    // just records false. Body, accent and alpha are saved and put back
                    // afterwards.
                    Bitmap map = WallBlur.Build(out screen);
                    if (map != null)
                    {
                        WallBlur.Swap(map, screen);
                        app.Cfg.blur = true;
                        string savedBody = z.body, savedAccent = z.accent;
                        int savedAlpha = z.alpha;
                        z.body = ""; z.accent = ""; z.color = "ink"; z.alpha = 150;
                        using (var bmpB = zw.RenderBitmap()) bmpB.Save(Path.ChangeExtension(pngFile, null) + "_blur.png", System.Drawing.Imaging.ImageFormat.Png);
                        z.alpha = 80;
                        using (var bmpC = zw.RenderBitmap()) bmpC.Save(Path.ChangeExtension(pngFile, null) + "_blur_light.png", System.Drawing.Imaging.ImageFormat.Png);
                        z.body = savedBody; z.accent = savedAccent; z.alpha = savedAlpha;
                        app.Cfg.blur = false;
                        WallBlur.Clear();
                    }
                    sb.AppendLine("blur map    = " + (map != null));

                    app.Cfg.frameless = true;
                    using (var bmpF = zw.RenderBitmap()) bmpF.Save(Path.ChangeExtension(pngFile, null) + "_frameless.png", System.Drawing.Imaging.ImageFormat.Png);
                    using (var bmpF = zw.RenderBitmap())
                    {
                        // Samples a pixel near the bottom centre of the frameless render; an alpha
                        // of 1 to 3 is reported as ok. This line is informational and does not
                        // affect the exit code.
                        Color pa = bmpF.GetPixel(bmpF.Width / 2, bmpF.Height - 12);
                        sb.AppendLine("frameless bg alpha = " + pa.A + (pa.A >= 1 && pa.A <= 3 ? " (ok)" : " (WRONG)"));
                    }
                    zw.SetCollapsed(true);
                    using (var bmpG = zw.RenderBitmap()) bmpG.Save(Path.ChangeExtension(pngFile, null) + "_frameless_collapsed.png", System.Drawing.Imaging.ImageFormat.Png);
                    zw.SetCollapsed(false);
                    app.Cfg.frameless = false;
                    zw.Render();

                    // Enables link collection on the first panel and image collection on the
                    // second. The 300 ms pause comes before the new desktop files are created.
                    app.SetCollect(z, "link", true);
                    app.SetCollect(w2, "image", true);
                    System.Threading.Thread.Sleep(300);
                    Shell.CreateLink(Path.Combine(Paths.Desktop, "新裝的程式.lnk"), Path.Combine(sysDir, "mspaint.exe"));
                    File.WriteAllText(Path.Combine(Paths.Desktop, "一般文件.txt"), "x");
                    File.WriteAllText(Path.Combine(Paths.Desktop, "截圖.png"), "x");
                    string movedName = "記事本.lnk";
                    // Moves a link out to the desktop and passes the result to NoteOut. The check
                    // expects that link to stay on the desktop even though link collection is on.
                    app.NoteOut(Ops.MoveTo(Path.Combine(folder, movedName), Paths.Desktop, out _));
                    DateTime until = DateTime.Now;
                    // Pumps messages for 12 s so that collection can act on the new desktop files.
                    while ((DateTime.Now - until).TotalSeconds < 12)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(30);
                    }
                    // The new link should be collected into the first panel and the PNG into the
                    // second, while the text file stays on the desktop.
                    bool autoOk =
                        File.Exists(Path.Combine(Paths.ZoneDir(w2), "截圖.png")) && !File.Exists(Path.Combine(folder, "截圖.png")) &&
                        File.Exists(Path.Combine(folder, "新裝的程式.lnk")) && !File.Exists(Path.Combine(Paths.Desktop, "新裝的程式.lnk")) &&
                        File.Exists(Path.Combine(Paths.Desktop, "一般文件.txt")) &&
                        Ops.Exists(Path.Combine(Paths.Desktop, movedName)) && !Ops.Exists(Path.Combine(folder, movedName));
                    sb.AppendLine("auto collect= " + autoOk);
                    using (var bmp7 = zw.RenderBitmap()) bmp7.Save(Path.ChangeExtension(pngFile, null) + "_inbox.png", System.Drawing.Imaging.ImageFormat.Png);
                    // Every recorded check must pass. After that, the window's render state and
                    // its child/parent status decide between 0 and 2.
                    code = (dropped && reordered && colOk && fontOk && iconOk && multiOk && autoOk && stackOk && tabsOk)
                        ? (zw.RenderOk && zw.IsChild && parented ? 0 : (zw.RenderOk ? 2 : 1)) : 1;
                }
                app.ExitNow();
            }
            catch (Exception ex)
            {
                sb.AppendLine("EXCEPTION: " + ex);
                code = 1;
                // A failed check still shuts the app down, so its windows and watchers let go of
                // the temp folder before it is deleted.
                if (app != null) try { app.ExitNow(); } catch { }
            }
            finally
            {
                // Cleanup errors are ignored so that the report is still written; Paths.Reset
                // follows so the redirected paths do not outlive the probe.
                try { Directory.Delete(tmp, true); } catch { }
                Paths.Reset();
            }
            sb.AppendLine("exit code   = " + code);
            // Writes UTF-8 with a byte order mark, since the report contains non-ASCII names.
            File.WriteAllText(outFile, sb.ToString(), new System.Text.UTF8Encoding(true));
            return code;
        }
    }
}
