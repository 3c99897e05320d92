/*
 * Checks Config against config.ini files written into a fresh temporary folder by TempDir. Load
 * should read sections and keys in any case and keep defaults for missing or unreadable values.
 * SaveHotkeys should rewrite only the hotkey section and leave every other line and comment as it
 * was.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EasyWin.Tests
{
    public class ConfigTests
    {
        static string TempDir(string ini)
        {
            string dir = Path.Combine(Path.GetTempPath(), "easywin-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            if (ini != null) File.WriteAllText(Path.Combine(dir, "config.ini"), ini);
            return dir;
        }

        [Fact]
        public void LoadReadsKeysInAnyCaseAndKeepsDefaultsForMissingOnes()
        {
            // "abc" is not a number, so Timeout keeps the 3000 the test expects. "LOGIN" comes
            // back lowercased as "login", "mainMaximized=0" reads as false and "Caption=1" as
            // true. [main] is absent, so its shadow and centring defaults still apply.
            var cfg = Config.Load(TempDir("[APP]\nTitle=系统\nMode=LOGIN\nrememberlogin=true\nmainMaximized=0\ntimeout=abc\n" +
                "[login]\nURL=http://x/login\nwidth=420\nshadow=false\nCaption=1\n[Hotkey]\nLOCK=Ctrl+Alt+L\n"));
            Assert.Equal("系统", cfg.Title);
            Assert.Equal("login", cfg.Mode);
            Assert.True(cfg.RememberLogin);
            Assert.False(cfg.MainMaximized);
            Assert.Equal(3000, cfg.Timeout);
            Assert.Equal("http://x/login", cfg.Login.Url);
            Assert.Equal(420, cfg.Login.Width);
            Assert.False(cfg.Login.Shadow);
            Assert.True(cfg.Login.Caption);
            Assert.True(cfg.Main.Shadow && cfg.Main.ShadowSize > 0 && cfg.Main.Center);
            Assert.Equal("Ctrl+Alt+L", cfg.HotkeyLock);

            var none = Config.Load(TempDir(null));
            Assert.Equal("main", none.Mode);
            Assert.Equal("", none.Main.Url);
        }

        [Fact]
        public void SaveHotkeysChangesOnlyTheHotkeyLines()
        {
            string ini = "; top\n[app]\ntitle=管理系统\n\n[Hotkey]\nHide=Ctrl+H\n; note\nlock=\n\n[main]\nurl=u\n";
            string dir = TempDir(ini);
            // Hide and lock already exist, so they keep their spelling and place, and the "; note"
            // line between them stays. reload, back and forward are added after the section's last
            // line, before its blank line, and forward is written as "forward=" with an empty
            // value.
            var map = new Dictionary<string, string> { { "hide", "Ctrl+Alt+H" }, { "lock", "F9" }, { "reload", "F5" }, { "back", "Alt+Left" }, { "forward", "" } };
            Config.SaveHotkeys(dir, map);
            Assert.Equal(new[] { "; top", "[app]", "title=管理系统", "", "[Hotkey]", "Hide=Ctrl+Alt+H", "; note", "lock=F9",
                "reload=F5", "back=Alt+Left", "forward=", "", "[main]", "url=u" }, File.ReadAllLines(Path.Combine(dir, "config.ini")));
            Assert.Equal("F9", Config.Load(dir).HotkeyLock);

            string bare = TempDir("[app]\ntitle=t\n");
            // With no hotkey section, a blank line and a lowercase [hotkey] section are added at
            // the end, holding every key in the map's order.
            Config.SaveHotkeys(bare, map);
            Assert.Equal(new[] { "[app]", "title=t", "", "[hotkey]", "hide=Ctrl+Alt+H", "lock=F9", "reload=F5", "back=Alt+Left", "forward=" },
                File.ReadAllLines(Path.Combine(bare, "config.ini")));
        }
    }
}
