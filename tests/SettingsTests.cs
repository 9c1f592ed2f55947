/*
 * Checks how Settings.Load combines config.txt, guid.txt, the ini file and school.txt. The tests
 * cover parsing of each file, skipping bad lines, clamping values into range, migrating legacy
 * heights, the school fallback, the background colour applied to Theme.Bg, and a save-then-load
 * round trip. Each test starts from the empty directory that CleanDir leaves.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace ClassBoardWidget.Tests
{
    public class SettingsTests : CleanDir
    {
        /// <summary>
        /// The ini file is written as UTF-8 without a BOM.
        /// </summary>
        static void Ini(string text) { File.WriteAllText(Settings.SettingsPath, text, new UTF8Encoding(false)); }

        [Fact]
        public void LoadReadsEveryFile()
        {
            // Only the first word becomes the server. Leading spaces, the trailing slash and the
            // note after the word are all dropped.
            File.WriteAllText(Settings.ConfigPath, "  http://board.test/api/  旧的备注\r\n");
            File.WriteAllText(Settings.GuidPath, "device-0001");
            Ini("x=10\ny=20\nw=900\nh=50\nopacity=80\ntopmost=0\nlocked=1\nbg=10,20,30\nrollmax=60\n");
            // school.txt is written in code page 936 here, and its first word is lower-cased.
            File.WriteAllBytes(Settings.SchoolPath, Encoding.GetEncoding(936).GetBytes("Sch-01 一中"));
            Settings s = Settings.Load();
            Assert.Equal("http://board.test/api", s.Server);
            Assert.Equal("device-0001", s.DeviceId);
            Assert.Equal(new[] { 10, 20, 900, 50, 80, 60 }, new[] { s.X, s.Y, s.W, s.H, s.OpacityPct, s.RollMax });
            Assert.False(s.AutoH);
            Assert.False(s.TopMost);
            Assert.True(s.Locked);
            Assert.Equal("sch-01", s.School);
            Assert.Equal("&sch=sch-01", s.SchoolQuery);
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), Theme.Bg.ToArgb());
        }

        [Fact]
        public void IniSkipsJunkAndClamps()
        {
            // Line by line: the "#" line, the line without "=" and the empty key are skipped. "W =
            // 5000" is matched with trimming and any case, then clamped to MaxW. X=abc leaves X
            // unset at int.MinValue. Opacity 10 rises to 40, hpct 100 rises to 250, and autoh=1
            // derives H from that HPct.
            Ini("# w=500\nno equals sign\n=700\nW = 5000\nX=abc\nopacity=10\nhpct=100\nautoh=1\n");
            Settings s = Settings.Load();
            Assert.Equal(Settings.MaxW, s.W);
            Assert.Equal(int.MinValue, s.X);
            Assert.Equal(40, s.OpacityPct);
            Assert.Equal(250, s.HPct);
            Assert.Equal(Settings.AutoHeight(250), s.H);

            Ini("w=100\nh=500\nopacity=96\nhpct=5000\n");
            s = Settings.Load();
            // HPct is capped at 900. Opacity 96 is stored as 100, as is 500 in the next case.
            Assert.Equal(new[] { Settings.MinW, Settings.MaxH, 100, 900 }, new[] { s.W, s.H, s.OpacityPct, s.HPct });
            Ini("h=5\nopacity=500\n");
            s = Settings.Load();
            Assert.Equal(new[] { Settings.MinH, 100 }, new[] { s.H, s.OpacityPct });
        }

        // auto = true：高度按屏幕自动算；否则用 h
        [Theory]
        [InlineData("h=50", false, 50)]
        [InlineData("h=34", true, 0)]
        [InlineData("h=64", true, 0)]
        [InlineData("h=64\nautoh=0", false, 34)]
        [InlineData("h=50\nautoh=1", true, 0)]
        public void LegacyHeightMigration(string ini, bool auto, int h)
        {
            Ini(ini);
            Settings s = Settings.Load();
            Assert.Equal(auto, s.AutoH);
            // When auto height is on and no hpct is given, the expected height is AutoHeight(420).
            // For example, h=34 or h=64 without autoh turns auto on, while h=64 with autoh=0 loads
            // as 34.
            Assert.Equal(auto ? Settings.AutoHeight(420) : h, s.H);
        }

        [Fact]
        public void SchoolFromIniBeforeSchoolTxt()
        {
            // CleanSchool keeps only lower-cased letters, digits, "-" and "_", and cuts the result
            // to 16 characters, which is why the second case ends at the "x".
            Assert.Equal("abc12", Settings.CleanSchool(" Abc 12! "));
            Assert.Equal("a-b_c0123456789x", Settings.CleanSchool("A-B_C0123456789XYZ"));
            Assert.Equal("", Settings.CleanSchool(null));

            File.WriteAllText(Settings.SchoolPath, "txt");
            Ini("school=INI");
            Assert.Equal("ini", Settings.Load().School);
            Ini("school=！！");
            // A school value in the ini that cleans to nothing falls back to school.txt.
            Assert.Equal("txt", Settings.Load().School);
            File.Delete(Settings.SchoolPath);
            Settings s = Settings.Load();
            Assert.Equal("", s.School);
            Assert.Equal("", s.SchoolQuery);
        }

        [Theory]
        [InlineData("#1,2,3", 1, 2, 3)]
        [InlineData(" 255 , 0 , 9 ", 255, 0, 9)]
        [InlineData("", 40, 44, 50)]
        [InlineData("1,2,3,4", 40, 44, 50)]
        [InlineData("256,0,0", 40, 44, 50)]
        [InlineData("-1,0,0", 40, 44, 50)]
        [InlineData("ff,0,0", 40, 44, 50)]
        public void BgParsingKeepsColourOnBadValue(string bg, int r, int g, int b)
        {
            // CleanDir resets Theme.Bg before each case, so any rejected value leaves the default
            // 40,44,50. Rejected values are a wrong count, a channel outside 0 to 255, or hex
            // digits.
            Settings.ApplyBg(bg);
            Assert.Equal(Color.FromArgb(r, g, b).ToArgb(), Theme.Bg.ToArgb());
        }

        [Theory]
        [InlineData(null, Settings.DefaultServer)]
        [InlineData(" \r\n", Settings.DefaultServer)]
        [InlineData("http://a.test//", "http://a.test")]
        public void ServerFromConfigFirstWord(string config, string server)
        {
            // A null config means no config.txt at all. Both trailing slashes of "//" are removed.
            if (config != null) File.WriteAllText(Settings.ConfigPath, config);
            Assert.Equal(server, Settings.Load().Server);
        }

        [Fact]
        public void MissingOrShortGuidIsReplacedAndKept()
        {
            string id = Settings.Load().DeviceId;
            Guid g;
            Assert.True(Guid.TryParse(id, out g));
            Assert.Equal(id, File.ReadAllText(Settings.GuidPath));
            Assert.Equal(id, Settings.Load().DeviceId);

            // Seven characters count as too short, so the id is replaced and the new one is
            // written back to the file.
            File.WriteAllText(Settings.GuidPath, "1234567");
            id = Settings.Load().DeviceId;
            Assert.NotEqual("1234567", id);
            Assert.Equal(id, File.ReadAllText(Settings.GuidPath));
        }

        [Fact]
        public void SaveThenLoadRoundTrip()
        {
            Settings a = Settings.Load();
            a.Server = "http://saved.test:8080/api";
            a.X = -5; a.Y = 7; a.W = 1000; a.H = 48; a.AutoH = false; a.HPct = 500;
            a.OpacityPct = 70; a.TopMost = false; a.Locked = true; a.Bg = "1,2,3"; a.RollMax = 30; a.School = "s_1";
            a.SaveServer();
            a.SaveSettings();
            // Resetting the colour first means that the check at the end proves Load applied the
            // saved bg again.
            Theme.Bg = Theme.BgDefault;
            Settings b = Settings.Load();
            Assert.Equal(a.Server, b.Server);
            Assert.Equal(a.DeviceId, b.DeviceId);
            Assert.Equal(new[] { -5, 7, 1000, 48, 500, 70, 30 }, new[] { b.X, b.Y, b.W, b.H, b.HPct, b.OpacityPct, b.RollMax });
            Assert.Equal(new[] { false, false, true }, new[] { b.AutoH, b.TopMost, b.Locked });
            Assert.Equal("1,2,3", b.Bg);
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), Theme.Bg.ToArgb());
            Assert.Equal("s_1", b.School);
            // Saving also writes the school to school.txt.
            Assert.Equal("s_1", File.ReadAllText(Settings.SchoolPath));
        }
    }
}
