/*
 * Drives the HTTP helpers against a local TestServer and checks the Js accessors that read
 * JavaScriptSerializer output. The text, image, download and multipart upload calls are each
 * checked against the exact bytes the server sends or receives, and a 404 is expected to surface
 * as a WebException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace ClassBoardWidget.Tests
{
    public class NetTests
    {
        [Fact]
        public void GetTextReadsJsonThroughJs()
        {
            byte[] json = Encoding.UTF8.GetBytes("{\"title\":\"放学通知\",\"id\":42,\"urgent\":true,\"list\":[{\"id\":1},{\"id\":2}]}");
            // Any path other than /api/msgs gets null from the handler, which TestServer answers
            // with a 404.
            using (TestServer srv = new TestServer(r => r.Url.AbsolutePath == "/api/msgs" ? json : null))
            {
                // JavaScriptSerializer returns nested dictionaries and object arrays, and Js.Obj
                // is what turns the root into a map for the typed getters.
                var d = Js.Obj(new JavaScriptSerializer().DeserializeObject(Net.GetText(srv.Url + "api/msgs", 5000)));
                Assert.Equal("放学通知", Js.Str(d, "title"));
                Assert.Equal(42, Js.Int(d, "id"));
                Assert.True(Js.Bool(d, "urgent"));
                object[] list = Js.Arr(d, "list");
                Assert.Equal(2, list.Length);
                Assert.Equal(2, Js.Int(Js.Obj(list[1]), "id"));
            }
        }

        [Fact]
        public void JsDefaultsWhenAbsentOrOtherType()
        {
            // Each entry tests one mismatch: a null value, a string that only starts with digits,
            // a string "1" where a bool is asked for, and an ArrayList where the serializer would
            // give an array.
            var d = new Dictionary<string, object> { { "n", null }, { "s", "12x" }, { "one", "1" }, { "list", new ArrayList { "a", "b" } } };
            Assert.Equal(new object[] { "a", "b" }, Js.Arr(d, "list"));
            Assert.Empty(Js.Arr(d, "s"));
            Assert.Empty(Js.Arr(d, "n"));
            Assert.Empty(Js.Arr(null, "list"));
            Assert.Equal("", Js.Str(d, "n") + Js.Str(d, "absent"));
            Assert.Equal("12x", Js.Str(d, "s"));
            // "12x" reads as 0 rather than a partial 12, and a missing key reads as 0 as well.
            Assert.Equal(0, Js.Int(d, "s") + Js.Int(d, "absent"));
            // Only a real bool counts, so the string "1" reads as false.
            Assert.False(Js.Bool(d, "one") || Js.Bool(d, "absent"));
            Assert.Empty(Js.Obj("not a map"));
        }

        [Fact]
        public void GetImageReturnsDetachedBitmap()
        {
            byte[] png;
            using (Bitmap b = new Bitmap(3, 2))
            using (MemoryStream ms = new MemoryStream())
            {
                // A single coloured pixel lets the test prove that the pixel data was decoded, not
                // just the size.
                b.SetPixel(2, 1, Color.FromArgb(255, 10, 20, 30));
                b.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            using (TestServer srv = new TestServer(r => png))
            using (Image img = Net.GetImage(srv.Url + "logo.png", 5000))
            {
                // GetPixel after GetImage has returned shows that the bitmap no longer needs the
                // response stream, which GDI+ images loaded from a stream otherwise keep using.
                Bitmap bmp = Assert.IsType<Bitmap>(img);
                Assert.Equal(new Size(3, 2), bmp.Size);
                Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), bmp.GetPixel(2, 1).ToArgb());
            }
        }

        [Fact]
        public void DownloadWritesFile()
        {
            byte[] data = new byte[50000];
            // A fixed seed makes every run send the same 50000 bytes.
            new Random(1).NextBytes(data);
            string path = Path.GetTempFileName();
            using (TestServer srv = new TestServer(r => data))
                Net.Download(srv.Url + "f.bin", path, 5000);
            Assert.Equal(data, File.ReadAllBytes(path));
            File.Delete(path);
        }

        [Fact]
        public void PostFileSendsOneMultipartField()
        {
            // The bytes include 255, CR LF and "--", so the body must be sent raw and must not be
            // mistaken for a boundary line.
            byte[] data = { 0, 1, 2, 255, 13, 10, 45, 45 };
            string got = null;
            using (TestServer srv = new TestServer(r =>
            {
                string boundary = r.ContentType.Substring(r.ContentType.IndexOf("boundary=") + 9);
                MemoryStream ms = new MemoryStream();
                r.InputStream.CopyTo(ms);
                // Code page 28591 maps each byte to one char, so the binary part survives the trip
                // to a string unchanged.
                string body = Encoding.GetEncoding(28591).GetString(ms.ToArray());
                // The boundary is chosen by the sender, so it is replaced with --B to make the
                // expected text fixed.
                got = r.HttpMethod + " " + r.ContentType.Split(';')[0] + "\n" + body.Replace("--" + boundary, "--B");
                return Encoding.UTF8.GetBytes("{\"ok\":true,\"url\":\"/f/1\"}");
            }))
            {
                string resp = Net.PostFile(srv.Url + "upload", "file", "a.wav", "audio/wav", data, 5000);
                Assert.Equal("{\"ok\":true,\"url\":\"/f/1\"}", resp);
            }
            Assert.Equal("POST multipart/form-data\n--B\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.wav\"\r\n"
                + "Content-Type: audio/wav\r\n\r\n" + Encoding.GetEncoding(28591).GetString(data) + "\r\n--B--\r\n", got);
        }

        [Fact]
        public void NotFoundThrows()
        {
            using (TestServer srv = new TestServer(r => null))
            {
                // The 404 from a null handler surfaces as a WebException whose Response still
                // carries the status code.
                WebException ex = Assert.Throws<WebException>(() => Net.GetText(srv.Url + "missing", 5000));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
            }
        }
    }
}
