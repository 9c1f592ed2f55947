/*
 * Holds the widget's shared colours, its persisted configuration and a small diagnostic log.
 * Settings.Load reads several text files beside the executable, normalises and clamps what it
 * finds, and pushes any custom background into Theme.Bg, which is the only colour field that is
 * not readonly. SaveServer and SaveSettings write the values back to the same files. AutoHeight
 * and ScaleOf turn the stored height percentage into a pixel height and a drawing scale factor.
 * Log appends timestamped lines to a file in the same folder and swallows every exception inside
 * Write.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ClassBoardWidget
{
    // ------------------------- 配色 -------------------------
    static class Theme
    {
        /// <summary>
        /// ApplyBg replaces this with a custom "R,G,B" value, while BgDefault keeps the stock
        /// colour.
        /// </summary>
        public static Color Bg = Color.FromArgb(40, 44, 50);            // #282C32
        public static readonly Color BgDefault = Color.FromArgb(40, 44, 50);
        public static readonly Color Border = Color.FromArgb(74, 80, 90);              // #4A505A
        public static readonly Color Text = Color.FromArgb(240, 243, 246);             // #F0F3F6
        public static readonly Color Dim = Color.FromArgb(150, 158, 170);              // #969EAA
        public static readonly Color Accent = Color.FromArgb(255, 209, 102);           // #FFD166
        public static readonly Color Red = Color.FromArgb(255, 92, 82);                // #FF5C52
        public static readonly Color Teal = Color.FromArgb(143, 230, 200);             // #8FE6C8
        public static readonly Color Warn = Color.FromArgb(255, 138, 128);             // #FF8A80
        public static readonly Color PopupBg = Color.FromArgb(30, 34, 40);             // #1E2228
        public static readonly Color ChipBg = Color.FromArgb(88, 95, 106);             // #585F6A
        public static readonly Color Badge = Color.FromArgb(255, 193, 7);              // #FFC107
        public static readonly Color BadgeDim = Color.FromArgb(122, 96, 14);           // #7A600E
        public static readonly Color Urgent = Color.FromArgb(232, 62, 48);             // #E83E30
        public static readonly Color UrgentDim = Color.FromArgb(112, 32, 26);          // #70201A
    }

    static class AppIcon
    {
        /// <summary>
        /// Stays null until the first Get and is cached from then on.
        /// </summary>
        private static Icon _ico = null;

        /// <summary>客户端自己的应用图标（与 exe 图标一致）。</summary>
        public static Icon Get()
        {
            // The icon is extracted only once. If extraction throws or yields nothing, the generic
            // system application icon is cached instead, so later calls never touch the executable
            // again.
            if (_ico == null)
            {
                try { _ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { }
                if (_ico == null) _ico = SystemIcons.Application;
            }
            return _ico;
        }
    }

    /// <summary>后台运行日志：写到 exe 同目录的「运行日志.txt」。</summary>
    static class Log
    {
        /// <summary>
        /// Recomputed from the startup folder on each access; Write reads it once per call inside
        /// the lock.
        /// </summary>
        public static string Path
        {
            get { return System.IO.Path.Combine(Application.StartupPath, "运行日志.txt"); }
        }

        /// <summary>
        /// Serialises the size check, the delete and the append, so writers on different threads
        /// neither interleave lines nor race the delete.
        /// </summary>
        static readonly object _lk = new object();

        public static void Write(string msg)
        {
            try
            {
                lock (_lk)
                {
                    string p = Path;
                    // 文件太大就从头截断，避免无限增长
                    FileInfo fi = new FileInfo(p);
                    // Once the file passes 256 KiB (262144 bytes) it is deleted outright and the
                    // next append starts a fresh file, so all earlier history is lost rather than
                    // trimmed.
                    if (fi.Exists && fi.Length > 256 * 1024) File.Delete(p);
                    // Written in code page 936 (GBK), the same encoding ReadTextSmart falls back
                    // to, with a month-day time stamp and CRLF line endings.
                    File.AppendAllText(p,
                        DateTime.Now.ToString("MM-dd HH:mm:ss") + "  " + msg + "\r\n", Encoding.GetEncoding(936));
                }
            }
            catch { }
        }

        /// <summary>
        /// A null exception still produces one line. Otherwise the type and message go on one line
        /// and the stack trace, if there is one, on a second.
        /// </summary>
        public static void Error(string where, Exception ex)
        {
            if (ex == null) { Write("[错误] " + where + "（未知异常）"); return; }
            Write("[错误] " + where + " → " + ex.GetType().Name + "：" + ex.Message);
            string st = ex.StackTrace;
            // Line breaks are flattened to " | " so the whole stack trace occupies a single log
            // line.
            if (!string.IsNullOrEmpty(st)) Write("       " + st.Replace("\r", "").Replace("\n", " | "));
        }
    }

    // ------------------------- 设置（位置 / 服务器）-------------------------
    sealed class Settings
    {
        public string Server = "";
        public string DeviceId = "";     // 设备唯一号
        public string School = "";   // 学校代码：多学校共享一套系统时区分，默认空 = 单学校
        /// <summary>
        /// X and Y stay int.MinValue when settings.ini has no x or y line. The W and H defaults
        /// already fall inside the Min/Max ranges declared below.
        /// </summary>
        public int X = int.MinValue, Y = int.MinValue, W = 840, H = 34;
        public bool AutoH = true;    // 高度是否按屏幕自动算
        /// <summary>
        /// Load clamps this to 250..900. With 420, a 1080-pixel screen gives round(1080 × 0.042) =
        /// 45 and a 1440-pixel screen gives 60.
        /// </summary>
        public int HPct = 420;       // H = 屏幕高 × 万分比（默认 4.20%，约在 1080p/1440p 上是 45/60 px）
        public int OpacityPct = 100;
        public bool TopMost = true;
        public bool Locked;
        public string Bg = "";     // 自定义背景色 "R,G,B"；空=默认配色
        public int RollMax = 45;
        public const string DefaultServer = "http://broadcast.school.example";

        /// <summary>
        /// All configuration files live beside the executable, so the folder must be writable for
        /// the Save methods to work; their failures are silently ignored.
        /// </summary>
        public static string Dir { get { return Application.StartupPath; } }
        public static string ConfigPath { get { return Path.Combine(Dir, "config.txt"); } }
        public static string GuidPath { get { return Path.Combine(Dir, "guid.txt"); } }
        public static string SettingsPath { get { return Path.Combine(Dir, "settings.ini"); } }
        public static string SchoolPath { get { return Path.Combine(Dir, "school.txt"); } }

        /// <summary>读短文本文件：先按 UTF-8 严格解码，解不出来就当中文系统的 GBK。</summary>
        public static string ReadTextSmart(string path)
        {
            // The whole file is read into memory, which suits the one-line files used here:
            // server, device id and school code.
            byte[] b = File.ReadAllBytes(path);
            string s;
            // The throwing UTF-8 decoder raises on any invalid byte sequence, and that exception
            // is what triggers the GBK fallback; a lenient decoder would insert replacement
            // characters instead. The result has line breaks turned into spaces and is trimmed, so
            // a multi-line file becomes one line.
            try { s = new UTF8Encoding(false, true).GetString(b); }
            catch { s = Encoding.GetEncoding(936).GetString(b); }
            return s.Replace("\r", "").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Builds settings in a fixed order: server, device id, settings.ini, then school.txt,
        /// followed by migration of old height values and clamping. Each read is wrapped
        /// separately, so a missing or broken file only leaves its own fields at their defaults.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            // hLegacy becomes true when settings.ini holds an h other than 34 or 64. autoH stays
            // null when no autoh key exists.
            bool hLegacy = false;
            bool? autoH = null;
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string line = ReadTextSmart(ConfigPath);
                    int sp = line.IndexOf(' ');
                    // Only the first space-separated token is kept and trailing slashes are
                    // dropped, so a line "srv/ extra" yields "srv".
                    s.Server = (sp > 0 ? line.Substring(0, sp) : line).Trim().TrimEnd('/');
                }
            }
            catch { }
            try
            {
                if (File.Exists(GuidPath))
                    s.DeviceId = ReadTextSmart(GuidPath);
            }
            catch { }
            // Fewer than 8 characters, including a missing file, counts as invalid. A new GUID is
            // then written back so the id survives restarts; if that write fails, another GUID is
            // made on the next start.
            if (s.DeviceId.Length < 8)   // 读不到有效设备号：随机生成一个并保存
            {
                s.DeviceId = Guid.NewGuid().ToString();
                try { File.WriteAllText(GuidPath, s.DeviceId, new UTF8Encoding(false)); } catch { }
            }
            try
            {
                if (File.Exists(SettingsPath))
                {
                    foreach (string raw in File.ReadAllLines(SettingsPath, Encoding.UTF8))
                    {
                        string t = raw.Trim();
                        // Blank lines and # comments are skipped, and so are lines with no '=' or
                        // an empty key. Keys are case-insensitive, and a repeated key overrides
                        // earlier ones because assignments follow file order.
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        int eq = t.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = t.Substring(0, eq).Trim().ToLower();
                        string v = t.Substring(eq + 1).Trim();
                        // An unparseable number keeps the current value through ParseInt; a flag
                        // is true only for the exact value "1".
                        if (k == "x") s.X = ParseInt(v, s.X);
                        else if (k == "y") s.Y = ParseInt(v, s.Y);
                        else if (k == "w") s.W = ParseInt(v, s.W);
                        else if (k == "h") { s.H = ParseInt(v, s.H); if (s.H != 34 && s.H != 64) hLegacy = true; }
                        else if (k == "autoh") autoH = (v == "1");
                        else if (k == "hpct") s.HPct = ParseInt(v, s.HPct);
                        else if (k == "opacity") s.OpacityPct = ParseInt(v, s.OpacityPct);
                        else if (k == "topmost") s.TopMost = (v == "1");
                        else if (k == "locked") s.Locked = (v == "1");
                        else if (k == "bg") s.Bg = v;
                        else if (k == "rollmax") s.RollMax = ParseInt(v, s.RollMax);
                        else if (k == "school") s.School = CleanSchool(v);
                    }
                }
            }
            catch { }
            try
            {
                // school.txt is consulted only when settings.ini gave no usable school code, so
                // settings.ini wins when both exist.
                if (s.School.Length == 0 && File.Exists(SchoolPath))
                    s.School = CleanSchool(ReadTextSmart(SchoolPath));
            }
            catch { }
            if (s.Server.Length == 0) s.Server = DefaultServer;
            // 64 is folded into 34 before the height mode is decided. With no autoh key, a stored
            // h of 34 or 64 leaves AutoH true and is replaced by the computed height, while any
            // other h turns auto mode off.
            if (s.H == 64) s.H = 34;    // 高度 64 收回到 34
            // 高度模式：有 autoh 就按它；没有时新装机 = 自动（h=34 视为旧值，迁移到自动）
            if (autoH.HasValue)
                s.AutoH = autoH.Value;
            else if (hLegacy)
                s.AutoH = false;
            // Clamped before AutoHeight so the computed height uses the bounded percentage. For
            // example, hpct=100 becomes 250, which gives 27 px on a 1080 screen, and AutoHeight
            // then lifts that to MinH 30.
            if (s.HPct < 250) s.HPct = 250;     // 下限 2.50%
            if (s.HPct > 900) s.HPct = 900;     // 上限 9.00%
            if (s.AutoH)
                s.H = AutoHeight(s.HPct);
            // 透明度 96 视为 100
            if (s.OpacityPct == 96) s.OpacityPct = 100;
            // These final range checks apply in every mode, manual heights included: W goes to
            // 320..1600, H to 30..120 and opacity to 40..100.
            if (s.W < MinW) s.W = MinW;
            if (s.W > MaxW) s.W = MaxW;
            if (s.H < MinH) s.H = MinH;
            if (s.H > MaxH) s.H = MaxH;
            if (s.OpacityPct < 40) s.OpacityPct = 40;
            if (s.OpacityPct > 100) s.OpacityPct = 100;
            // Writes to the shared Theme.Bg; an empty or malformed bg leaves the current colour
            // unchanged.
            ApplyBg(s.Bg);      // 顺便应用自定义背景色
            return s;
        }

        /// <summary>自动高度：按主屏高度的万分比算像素。</summary>
        public static int AutoHeight(int hpct)
        {
            // Falls back to 1080 if the primary screen cannot be read. For example, hpct 420 on a
            // 1440-pixel screen gives round(60.48) = 60, which is then kept within 30..120.
            int screenH = 1080;
            try { Rectangle b = Screen.PrimaryScreen.Bounds; if (b.Height > 0) screenH = b.Height; }
            catch { }
            int h = (int)Math.Round(screenH * (hpct / 10000.0));
            if (h < MinH) h = MinH;
            if (h > MaxH) h = MaxH;
            return h;
        }

        /// <summary>整体缩放倍数：用 h ÷ 34。</summary>
        public static double ScaleOf(int h)
        {
            // Ratio to the 34-pixel base: h=45 gives about 1.32 and h=120 about 3.53. The 0.6..3.6
            // clamp bounds the factor even for heights outside the ranges Load enforces.
            double r = h / BaseH;
            if (r < 0.6) r = 0.6;
            if (r > 3.6) r = 3.6;     // 放到 120 的时候整体约 3.5 倍
            return r;
        }

        /// <summary>把 "R,G,B" 解析成背景色；空或格式不对就不改。</summary>
        public static void ApplyBg(string v)
        {
            // A leading # is tolerated, but the value must still be three decimal components.
            // "#30,40,50" applies, while a hex form like "A0B0C0" splits into a single part and is
            // ignored.
            v = (v ?? "").Trim().TrimStart('#');
            string[] p = v.Split(',');
            if (p.Length != 3) return;
            int r, g, b;
            // All three parts must parse and lie in 0..255, otherwise nothing changes; "10, 20
            // ,300" is rejected as a whole.
            if (int.TryParse(p[0].Trim(), out r) && int.TryParse(p[1].Trim(), out g) && int.TryParse(p[2].Trim(), out b)
                && r >= 0 && r <= 255 && g >= 0 && g <= 255 && b >= 0 && b <= 255)
                Theme.Bg = Color.FromArgb(r, g, b);
        }

        public void SaveServer()
        {
            try
            {
                // Overwrites config.txt with the server alone, so any extra tokens that followed
                // the first space in the old line are lost.
                File.WriteAllText(ConfigPath, Server, new UTF8Encoding(false));
            }
            catch { }
        }

        public void SaveSettings()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# 教室大屏小窗客户端设置（可手工修改，保存后重启客户端生效）");
            sb.AppendLine("# 窗口位置与大小：以像素为单位，X/Y 是左上角坐标。");
            sb.AppendLine("# 顶栏高度：autoh=1 → 按屏幕分辨率自动算（h 里写的是算出来的结果，仅供查看）；");
            sb.AppendLine("#          autoh=0 → 用 h 的值。hpct = 高度占屏幕高度的万分比（420 = 4.20%）。");
            sb.AppendLine("# 顶栏宽度：w 是上限（按 1080p 基准写），自动高度模式下会按同一比例放大。");
            sb.AppendLine("# 字号与间距不再是固定值：会按「h / 34」等比放大，所以调高度就等于整条顶栏放大。");
            // Each value is written as a key=value line that Load parses back. In auto mode, h
            // records the computed height only for reference, and Load recomputes it rather than
            // using it.
            sb.AppendLine("autoh=" + (AutoH ? "1" : "0"));
            sb.AppendLine("hpct=" + HPct);
            sb.AppendLine("x=" + X);
            sb.AppendLine("y=" + Y);
            sb.AppendLine("w=" + W);
            sb.AppendLine("h=" + H);
            sb.AppendLine("opacity=" + OpacityPct);
            sb.AppendLine("topmost=" + (TopMost ? "1" : "0"));
            sb.AppendLine("locked=" + (Locked ? "1" : "0"));
            sb.AppendLine("bg=" + (Bg ?? ""));
            sb.AppendLine("rollmax=" + RollMax);
            sb.AppendLine("# 学校代码：多学校共用一套系统时填（由平台管理员分配），单学校留空");
            sb.AppendLine("school=" + (School ?? ""));
            // Both writes swallow errors. school.txt mirrors the school code so that Load's
            // fallback sees the same value.
            try { File.WriteAllText(SettingsPath, sb.ToString(), new UTF8Encoding(false)); }
            catch { }
            try { File.WriteAllText(SchoolPath, School ?? "", new UTF8Encoding(false)); }
            catch { }
        }

        /// <summary>学校代码规范化：只留小写字母／数字／- _，最长 16 位。</summary>
        public static string CleanSchool(string s)
        {
            // Filtering runs before the 16-character cap, so dropped characters don't count toward
            // it; "  My School_01 " becomes "myschool_01".
            if (s == null) return "";
            s = s.Trim().ToLower();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length && sb.Length < 16; i++)
            {
                char c = s[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>附到 API 请求里的学校参数（默认学校 = 空）。</summary>
        public string SchoolQuery { get { return School.Length > 0 ? "&sch=" + Uri.EscapeDataString(School) : ""; } }

        /// <summary>
        /// Returns def for any text int.TryParse rejects, including blanks and values outside the
        /// int range.
        /// </summary>
        private static int ParseInt(string v, int def)
        {
            int n;
            return int.TryParse(v, out n) ? n : def;
        }

        /// <summary>
        /// These limits are shared by Load and AutoHeight.
        /// </summary>
        public const int MinW = 320, MaxW = 1600;   // 顶栏尺寸范围（像素）
        public const int MinH = 30, MaxH = 120;
        public const double BaseH = 34.0;           // 字号／行距放大的基准（h=34 时倍数=1）
    }
}
