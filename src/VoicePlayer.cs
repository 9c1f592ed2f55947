/*
 * Plays a voice message by downloading it to the temp folder and driving the Windows MCI string
 * interface, or by handing the file to its default program when MCI has no device for it or cannot
 * open it. Toggle and PlayAsync take Lk, bump the generation counter and queue a worker. Workers
 * run one at a time under PlayLk, and a worker whose generation was superseded before it got the
 * lock exits without playing. While a clip plays, the worker polls MCI status and the shared
 * _playing flag, so Stop from another thread ends the loop. StopCore then closes the MCI alias and
 * deletes the temp file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ClassBoardWidget
{
    // ------------------------- 语音消息（MCI 播放）-------------------------
    // 步骤：下载到临时目录 → MCI 打开/播放 → 播完（或再次点击）停止并删除临时文件
    static class VoicePlayer
    {
        private static readonly object Lk = new object();
        private static readonly object PlayLk = new object();   // 播放线程逐个运行：旧线程收完尾，新的才开始
        private static int _gen = 0;   // 每次开始播放或 Stop 加一；排队时已被取代的线程不再播放
        /// <summary>
        /// volatile because the polling worker reads it while other threads clear it; the finally
        /// block in each worker resets it to false.
        /// </summary>
        private static volatile bool _playing = false;
        private static string _mciAlias = ""; // MCI：播放 wav 用 type waveaudio，播放 mp3 用 type mpegvideo
        /// <summary>
        /// Set only after a successful MCI open, so StopCore deletes only files that MCI opened.
        /// </summary>
        private static string _tempFile = "";

        /// <summary>
        /// mciSendString returns 0 on success and a nonzero MCI error code otherwise; ret receives
        /// text replies such as the mode string.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int mciSendString(string command, StringBuilder ret, int retLen, IntPtr hwnd);

        public static bool Playing { get { return _playing; } }

        /// <summary>切换播放（正在播放时调用此方法则停止）</summary>
        public static void Toggle(string url, string ext)
        {
            lock (Lk)
            {
                // A call made while a clip is playing only stops it; the next call starts a new
                // clip.
                if (_playing) { StopCore(); return; }
                string e = string.IsNullOrEmpty(ext) ? "wav" : ext;
                // The incremented value is captured for the worker, so a later start or Stop makes
                // this queued job skip playback.
                int g = ++_gen;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    lock (PlayLk)
                    {
                        if (g != _gen) return;
                        // Errors from the download or from MCI are logged, and _playing is cleared
                        // however Play exits.
                        try { Play(url, e); }
                        catch (Exception ex) { Log.Error("播放语音", ex); }
                        finally { _playing = false; }
                    }
                });
            }
        }

        /// <summary>先停掉旧播放再播新的</summary>
        public static void PlayAsync(string url, string ext)
        {
            lock (Lk)
            {
                // Unlike Toggle, this stops an active clip and still starts the new one.
                if (_playing) StopCore();
                string e = string.IsNullOrEmpty(ext) ? "wav" : ext;
                int g = ++_gen;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    lock (PlayLk)
                    {
                        if (g != _gen) return;
                        try { Play(url, e); }
                        catch (Exception ex) { Log.Error("播放语音", ex); }
                        finally { _playing = false; }
                    }
                });
            }
        }

        // 扩展名只留小写字母与数字，避免拼进路径和 MCI 命令时出问题
        static string CleanExt(string ext)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (ext ?? "").ToLowerInvariant())
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
            // For example, ".MP3" becomes "mp3", and input with no letters or digits falls back to
            // "wav".
            return sb.Length > 0 ? sb.ToString() : "wav";
        }

        private static void Play(string url, string ext)
        {
            // Clears any alias or temp file left from a previous clip before this clip claims the
            // shared fields.
            StopCore();
            _playing = true;
            ext = CleanExt(ext);

            // 按扩展名选用 MCI 设备；没有对应设备的格式只接受系统登记为音频的类型
            string device = ext == "wav" ? "type waveaudio" : (ext == "mp3" || ext == "wma" || ext == "m4a" || ext == "aac" ? "type mpegvideo" : "");
            if (device.Length == 0 && !IsAudioType(ext))
            {
                Log.Write("[语音] 不支持的文件类型：" + ext);
                return;
            }

            // 1. 下载到系统临时目录
            string tempDir = Path.GetTempPath();
            string datePrefix = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The name combines a second-resolution timestamp with the cleaned extension, in the
            // form board_voice_<yyyyMMddHHmmss>.mp3.
            string filePath = Path.Combine(tempDir, "board_voice_" + datePrefix + "." + ext);

            // Uses a 15-second timeout; a failed download throws to the worker, which logs it.
            Net.Download(url, filePath, 15000);

            // 2. 用上面选好的 MCI 设备尝试播放
            if (device.Length > 0)
            {
                // The tick-based alias gives each open a distinct MCI name, so a leftover alias
                // cannot collide with the new one.
                string alias = "cbvoice_" + DateTime.Now.Ticks;
                StringBuilder ret = new StringBuilder(256);
                int err = mciSendString("open \"" + filePath + "\" " + device + " alias " + alias, ret, 256, IntPtr.Zero);
                if (err == 0)
                {
                    // Recorded only after a successful open, so StopCore knows what to close and
                    // delete.
                    _mciAlias = alias; _tempFile = filePath;
                    mciSendString("play " + alias, null, 0, IntPtr.Zero);
                    // 轮询等待播放结束（或被停止）
                    while (_playing)
                    {
                        var s = new StringBuilder(64);
                        mciSendString("status " + alias + " mode", s, 64, IntPtr.Zero);
                        string mode = s.ToString();
                        // Leaves the loop once MCI reports any mode other than playing, such as
                        // stopped at the end of the clip; the 300 ms sleep bounds how late the end
                        // is noticed.
                        if (mode.IndexOf("playing") < 0) break;
                        Thread.Sleep(300);
                    }
                    // Closes the device and removes the temp file whether the clip ended on its
                    // own or Stop cleared _playing.
                    StopCore();
                    return;
                }
                // MCI 打开失败则回退
                try { System.Diagnostics.Process.Start(filePath); }
                catch (Exception ex) { Log.Error("播放语音", ex); }
            }
            else
            {
                // 其它音频格式：交给系统默认程序打开
                try { System.Diagnostics.Process.Start(filePath); }
                catch (Exception ex) { Log.Error("播放语音", ex); }
            }
        }

        // 查系统登记的文件类型：PerceivedType 为 audio 或 Content Type 为 audio/*
        private static bool IsAudioType(string ext)
        {
            try
            {
                // Looks up HKEY_CLASSES_ROOT\.ext; a missing key or any registry error counts as
                // not audio.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("." + ext))
                {
                    if (k == null) return false;
                    string perceived = k.GetValue("PerceivedType") as string;
                    string ctype = k.GetValue("Content Type") as string;
                    return string.Equals(perceived, "audio", StringComparison.OrdinalIgnoreCase)
                        || (ctype != null && ctype.StartsWith("audio/", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch { return false; }
        }

        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>
        /// Bumping the generation also cancels workers still waiting on PlayLk, not just the one
        /// that is playing.
        /// </summary>
        public static void Stop() { lock (Lk) { _gen++; StopCore(); } }
        static void StopCore()
        {
            _playing = false;
            if (_mciAlias.Length > 0)
            {
                // stop followed by close releases the MCI device. Errors are ignored here so the
                // temp file is still removed.
                try { mciSendString("stop " + _mciAlias, null, 0, IntPtr.Zero); mciSendString("close " + _mciAlias, null, 0, IntPtr.Zero); } catch { }
                _mciAlias = "";
            }
            if (_tempFile.Length > 0) { TryDelete(_tempFile); _tempFile = ""; }
        }
    }
}
