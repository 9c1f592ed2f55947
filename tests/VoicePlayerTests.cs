/*
 * Plays generated silent WAV clips from a TestServer through VoicePlayer. The tests time the
 * Playing flag against the clip length and watch the board_voice_ temporary files. They check that
 * Toggle and Stop end playback at once, that a new PlayAsync is not cut short by the old clip's
 * thread, that unsupported types are logged and skipped, and that nothing logs an error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace ClassBoardWidget.Tests
{
    public class VoicePlayerTests : CleanDir
    {
        // 8 kHz、8 位、单声道的静音 wav
        static byte[] Wav(int ms)
        {
            // At 8000 samples a second and one byte per sample, a millisecond is 8 bytes, so 1500
            // ms gives 12000 data bytes.
            int n = 8 * ms;
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            // The RIFF size counts everything after its own field: the 36 header bytes plus the
            // data.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The format fields are chunk size 16, PCM 1, one channel, 8000 Hz, 8000 bytes a
            // second, block align 1 and 8 bits.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            // For 8-bit PCM, 128 is the zero level, so the clip is silence.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n); w.Write(Enumerable.Repeat((byte)128, n).ToArray());
            return m.ToArray();
        }

        static string[] TempFiles() { return Directory.GetFiles(Path.GetTempPath(), "board_voice_*"); }

        [Fact]
        public void TogglePlaysForClipLengthThenCleansUp()
        {
            byte[] wav = Wav(1500);
            using (TestServer srv = new TestServer(r => wav))
            {
                string[] before = TempFiles();
                VoicePlayer.Toggle(srv.Url + "v.wav", "wav");
                // Waiting for both the flag and a new temporary file makes sure the download has
                // finished before timing starts.
                WaitFor(() => VoicePlayer.Playing && TempFiles().Except(before).Any(), 5000);
                string file = TempFiles().Except(before).Single();
                DateTime start = DateTime.Now;
                WaitFor(() => !VoicePlayer.Playing, 5000);
                // A 1.5 s clip must keep Playing set for roughly its own length, here between 1.1
                // and 3 seconds.
                Assert.InRange((DateTime.Now - start).TotalMilliseconds, 1100, 3000);
                WaitFor(() => !File.Exists(file), 1000);
            }
            Assert.DoesNotContain("[错误]", ReadLog());
        }

        [Fact]
        public void SecondToggleOrStopEndsPlaybackAtOnce()
        {
            byte[] wav = Wav(10000);
            using (TestServer srv = new TestServer(r => wav))
            {
                string url = srv.Url + "v.wav";
                PlayThenStop(() => VoicePlayer.Toggle(url, "wav"), () => VoicePlayer.Toggle(url, "wav"));
                PlayThenStop(() => VoicePlayer.PlayAsync(url, null), VoicePlayer.Stop);
            }
            Assert.DoesNotContain("[错误]", ReadLog());
        }

        // 正在播放时再调 PlayAsync：旧的播放线程收尾时不能停掉新的这一段
        [Fact]
        public void PlayAsyncWhilePlayingPlaysTheNewClipToItsEnd()
        {
            byte[] longWav = Wav(10000), shortWav = Wav(1500);
            using (TestServer srv = new TestServer(r => r.Url.AbsolutePath == "/b.wav" ? shortWav : longWav))
            {
                string[] before = TempFiles();
                VoicePlayer.PlayAsync(srv.Url + "a.wav", "wav");
                WaitFor(() => VoicePlayer.Playing && TempFiles().Except(before).Any(), 5000);
                Thread.Sleep(400);
                // The second clip is short, so if the first clip's thread cleared Playing or
                // stopped playback, this wait would end far below 1100 ms.
                VoicePlayer.PlayAsync(srv.Url + "b.wav", "wav");
                WaitFor(() => VoicePlayer.Playing, 5000);
                DateTime start = DateTime.Now;
                WaitFor(() => !VoicePlayer.Playing, 5000);
                Assert.InRange((DateTime.Now - start).TotalMilliseconds, 1100, 3000);
                // Both downloaded files must be gone, the first clip's file included.
                WaitFor(() => !TempFiles().Except(before).Any(), 1000);
            }
            Assert.DoesNotContain("[错误]", ReadLog());
        }

        static void PlayThenStop(Action play, Action stop)
        {
            string[] before = TempFiles();
            play();
            WaitFor(() => VoicePlayer.Playing && TempFiles().Except(before).Any(), 5000);
            Thread.Sleep(400);
            stop();
            // Stop and the second Toggle take effect before they return: the flag is already false
            // and the temporary file is already removed.
            Assert.False(VoicePlayer.Playing);
            Assert.Empty(TempFiles().Except(before));
            Thread.Sleep(1000);   // 等播放线程的轮询退出，再开始下一段
        }

        [Fact]
        public void UnsupportedTypeIsLoggedAndSkipped()
        {
            string[] before = TempFiles();
            // Port 1 is never contacted, because the unsupported type is rejected before any
            // download, so no temporary file appears.
            VoicePlayer.Toggle("http://127.0.0.1:1/v.xyz", "xyz");
            WaitFor(() => ReadLog().Contains("[语音] 不支持的文件类型：xyz"), 5000);
            WaitFor(() => !VoicePlayer.Playing, 1000);
            Assert.Empty(TempFiles().Except(before));
        }
    }
}
