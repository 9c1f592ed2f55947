using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// 设置、日志和临时文件都在测试 exe 旁边，测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassBoardWidget.Tests
{
    /// <summary>测试里的 HTTP 服务端：127.0.0.1 上的 HttpListener；handler 返回 null 即 404。</summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener _l = new HttpListener();
        public readonly string Url;

        public TestServer(Func<HttpListenerRequest, byte[]> handler)
        {
            // Binding a TcpListener to port 0 makes the system pick a free port. It is released at
            // once so that HttpListener can claim the same port.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
            t.Stop();
            _l.Prefixes.Add(Url);
            _l.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose has closed the listener, which ends the loop
                    // and the thread.
                    try { c = _l.GetContext(); } catch { return; }
                    byte[] body = handler(c.Request);
                    // A null reply becomes a 404 with an empty body.
                    if (body == null) c.Response.StatusCode = 404;
                    else c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { _l.Close(); }
    }

    /// <summary>每个测试前清掉 exe 旁边的设置和日志文件，并恢复默认背景色。</summary>
    public abstract class CleanDir
    {
        protected CleanDir()
        {
            // File.Delete does not throw for a file that does not exist, so a first run with
            // nothing there works.
            foreach (string f in new[] { Settings.ConfigPath, Settings.GuidPath, Settings.SettingsPath, Settings.SchoolPath, Log.Path })
                File.Delete(f);
            Theme.Bg = Theme.BgDefault;
        }

        protected static string ReadLog()
        {
            // A missing log reads as empty text, so Contains checks simply fail instead of
            // throwing.
            return File.Exists(Log.Path) ? File.ReadAllText(Log.Path, System.Text.Encoding.GetEncoding(936)) : "";
        }

        protected static void WaitFor(Func<bool> cond, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond() && DateTime.Now < end) Thread.Sleep(20);
            // The condition is checked once more after the loop, so a timeout fails with the
            // message instead of passing silently.
            Assert.True(cond(), "等待超时");
        }
    }
}
