/*
 * Checks the log file through its bytes. Lines are appended in code page 936 with a timestamp
 * prefix and CRLF endings, the file starts over once it has grown past 256 KB, and Log.Error
 * writes an exception as one message line plus one folded stack line.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ClassBoardWidget.Tests
{
    public class LogTests : CleanDir
    {
        [Fact]
        public void WriteAppendsGbkLineWithTimestamp()
        {
            Log.Write("启动 one");
            Log.Write("第二行");
            byte[] bytes = File.ReadAllBytes(Log.Path);
            string text = Encoding.GetEncoding(936).GetString(bytes);
            Assert.Matches(new Regex(@"^\d\d-\d\d \d\d:\d\d:\d\d  启动 one\r\n\d\d-\d\d \d\d:\d\d:\d\d  第二行\r\n$"), text);
            // Re-encoding the decoded text gives the same bytes only if the file is plain
            // code-page-936 text with nothing that fails to decode.
            Assert.Equal(Encoding.GetEncoding(936).GetBytes(text), bytes);
        }

        [Fact]
        public void LogRestartsPast256KB()
        {
            // A file of exactly 256 KB is not yet past the limit, so the first write still
            // appends. Only the second write finds the file too large and starts it over.
            File.WriteAllBytes(Log.Path, new byte[256 * 1024]);
            Log.Write("保留");
            Assert.True(new FileInfo(Log.Path).Length > 256 * 1024);
            Log.Write("重新开始");
            Assert.EndsWith("  重新开始\r\n", ReadLog());
            Assert.True(new FileInfo(Log.Path).Length < 100);
        }

        [Fact]
        public void ErrorFoldsStackOntoOneLine()
        {
            try { Settings.ReadTextSmart(Path.Combine(Settings.Dir, "没有这个文件.txt")); }
            catch (Exception ex) { Log.Error("读取", ex); }
            Log.Error("空", null);
            string[] lines = ReadLog().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The exception produces two lines, the message and then its stack joined by " | ",
            // while the null exception produces one line, so three lines in all.
            Assert.Equal(3, lines.Length);
            Assert.Contains("  [错误] 读取 → FileNotFoundException：", lines[0]);
            Assert.Matches(new Regex(@"^[-\d: ]+  at .* \| .*ReadTextSmart"), lines[1]);
            Assert.EndsWith("  [错误] 空（未知异常）", lines[2]);
        }
    }
}
