/*
 * The hidden window behind the tray app. It is never shown; its handle exists from the
 * constructor on so it can be the BeginInvoke target, the owner of menus and the receiver of the
 * recycle-bin change message, clipboard updates and the menu messages a shell context menu needs
 * while it is open.
 */
using System;
using System.Windows.Forms;

namespace DeskZone
{
    public class HelperForm : Form
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        private readonly App app;

        public HelperForm(App app)
        {
            this.app = app;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Text = App.Name;
            CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            // 系統右鍵選單開著時，選單的繪製／子選單訊息先交給 shell
            IntPtr r;
            if (ShellMenu.HandleMsg(m.Msg, m.WParam, m.LParam, out r)) { m.Result = r; return; }
            if (m.Msg == App.BinNotifyMsg) { app.QueryBinSoon(); return; }
            if (m.Msg == WM_CLIPBOARDUPDATE) app.ClipboardChanged();
            base.WndProc(ref m);
        }
    }
}
