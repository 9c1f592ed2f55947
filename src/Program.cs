/*
 * Loads the settings, logs the server and device id, and then opens a borderless bar window sized
 * and placed from those settings. The window also takes its opacity, top-most flag, theme colour
 * and icon from them, and it runs as the application's main form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClassBoardWidget
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Settings st = Settings.Load();
            Log.Write("[启动] 服务器：" + st.Server + "  设备号：" + st.DeviceId);
            // 顶栏窗口：无边框；X/Y 未设置时放在主屏工作区顶部居中
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Form bar = new Form();
            bar.FormBorderStyle = FormBorderStyle.None;
            bar.StartPosition = FormStartPosition.Manual;
            // The value int.MinValue marks a coordinate that was never set. For example, a work
            // area at Left 0 that is 1920 wide, with W 800, gives X = (1920-800)/2 = 560.
            bar.Bounds = new Rectangle(st.X != int.MinValue ? st.X : wa.Left + (wa.Width - st.W) / 2,
                st.Y != int.MinValue ? st.Y : wa.Top, st.W, st.H);
            // OpacityPct is a percentage, so 80 becomes 0.8.
            bar.Opacity = st.OpacityPct / 100.0;
            bar.TopMost = st.TopMost;
            bar.BackColor = Theme.Bg;
            bar.Icon = AppIcon.Get();
            Application.Run(bar);
        }
    }
}
