/*
 * Wraps HttpWebRequest for the widget's network calls: fetching text, fetching an image, saving a
 * file to disk and posting a single multipart file. Each call builds a fresh request, uses one
 * timeout value for both obtaining the response and reading the stream, and lets WebException and
 * other errors propagate to the caller. Every call blocks the calling thread until the transfer
 * finishes or times out.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace ClassBoardWidget
{
    // ------------------------- 简易 HTTP -------------------------
    static class Net
    {
        public static string GetText(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Timeout covers obtaining the response and ReadWriteTimeout covers each read on the
            // stream; both take the same millisecond value.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "ClassBoardWidget/3.0 (Windows)";
            // Opens a new connection for each request instead of reusing a pooled one.
            req.KeepAlive = false;
            // The body is decoded as UTF-8 whatever charset the response declares.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static Image GetImage(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "ClassBoardWidget/3.0 (Windows)";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            {
                // The stream is buffered fully first because an Image created by FromStream needs
                // its stream open for as long as the image lives. Copying into a new Bitmap lets
                // both streams be disposed.
                resp.GetResponseStream().CopyTo(ms);
                ms.Position = 0;
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img); // 拷贝一份脱离流
            }
        }

        public static void Download(string url, string savePath, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "ClassBoardWidget/3.0 (Windows)";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rstream = resp.GetResponseStream())
            using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
            {
                // Copies in 16 KiB chunks straight to disk; FileMode.Create replaces any existing
                // file at savePath.
                byte[] buf = new byte[16384];
                int n;
                while ((n = rstream.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
            }
        }

        // 上传一个文件字段（multipart/form-data）；data 为文件内容字节；返回服务端响应整段文本
        public static string PostFile(string url, string field, string fileName, string contentType, byte[] data, int timeoutMs)
        {
            // The boundary is built from the current tick count in hex, which makes it unlikely to
            // appear inside the payload.
            string boundary = "----CBW" + DateTime.Now.Ticks.ToString("x");
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field + "\"; filename=\"" + fileName + "\"\r\nContent-Type: " + contentType + "\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "ClassBoardWidget/4.7 (Windows)";
            req.KeepAlive = false;
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            // The length is fixed before writing. For example, a 100-byte head, 5000 data bytes
            // and a 40-byte tail declare 5140, and exactly those three buffers are then written in
            // that order.
            req.ContentLength = head.Length + data.Length + tail.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(head, 0, head.Length);
                s.Write(data, 0, data.Length);
                s.Write(tail, 0, tail.Length);
            }
            // The response body is returned as UTF-8 text with no interpretation.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
