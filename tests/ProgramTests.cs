/*
 * Runs the built exe under mono in a fresh temporary directory holding only a config.txt. It waits
 * until guid.txt and the GBK log exist, then checks that the process is still alive and that the
 * start-up line names the configured server and the generated device id. The process is always
 * killed and the directory removed afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ClassBoardWidget.Tests
{
    public class ProgramTests : CleanDir
    {
        // 在 Xvfb 显示上运行构建出的 exe（单独的目录），等 guid.txt 和启动日志出现后结束它
        [Fact]
        public void StartWritesGuidAndLogAndKeepsWindowOpen()
        {
            // A separate directory gives the exe its own settings, guid and log files, away from
            // those the other tests clean up.
            string dir = Path.Combine(Path.GetTempPath(), "cbw_start_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Application.StartupPath, "ClassBoardWidget.exe"), Path.Combine(dir, "ClassBoardWidget.exe"));
            // The trailing slash here shows up trimmed in the expected log line.
            File.WriteAllText(Path.Combine(dir, "config.txt"), "http://127.0.0.1:1/");
            string guid = Path.Combine(dir, "guid.txt"), log = Path.Combine(dir, "运行日志.txt");
            Process p = Process.Start(new ProcessStartInfo("mono", "ClassBoardWidget.exe") { WorkingDirectory = dir, UseShellExecute = false });
            try
            {
                // The p.HasExited part ends the wait early if the process crashes, and the
                // assertion below then reports it.
                WaitFor(() => File.Exists(guid) && File.Exists(log) || p.HasExited, 30000);
                // The extra two seconds check that the window's message loop keeps the process
                // running and does not exit straight after start-up.
                System.Threading.Thread.Sleep(2000);
                Assert.False(p.HasExited);
                Assert.Contains("  [启动] 服务器：http://127.0.0.1:1  设备号：" + File.ReadAllText(guid) + "\r\n",
                    File.ReadAllText(log, Encoding.GetEncoding(936)));
            }
            finally
            {
                if (!p.HasExited) p.Kill();
                p.WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
