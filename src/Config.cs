/*
 * Reads config.ini from a folder into a Config, with one WindowOptions each for the login and main
 * windows, and writes the hotkey section back. Load parses the file once into a case-insensitive
 * map from section to keys. Every field then asks that map through one lookup and falls back to
 * the value it already holds, so a missing file, section, key or unreadable number leaves the
 * initial values in place. SaveHotkeys edits the raw lines instead, so comments, order and other
 * sections survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EasyWin
{
    // The look and the page of one window ([login] or [main] in config.ini).
    class WindowOptions
    {
        public string Url = "";
        public string Title = "";
        public int Width;
        public int Height;
        public bool Border;
        /// <summary>
        /// These defaults are not zero, so a section without these keys still gets a 12-pixel
        /// shadow and a centred window. ReadWindow builds a fresh instance for each section, so
        /// [login] never inherits values from [main].
        /// </summary>
        public bool Shadow = true;
        public int ShadowSize = 12;
        public int Round;
        public bool Center = true;
        public bool Caption;
        public bool Transparent;
        public bool Acrylic;
        public string Style = "";
        public string Script = "";
    }

    // config.ini beside the exe: [app], [login], [main] and [hotkey].
    class Config
    {
        const string FileName = "config.ini";

        public string Title = "管理系统";
        public string Icon = "";
        public string About = "";
        public string Mode = "main";
        public bool RememberLogin;
        public string SuccessUrlFlag = "";
        public string LoginUrlFlag = "";
        public bool MainMaximized;
        public int Timeout = 3000;
        public WindowOptions Login = new WindowOptions();
        public WindowOptions Main = new WindowOptions();
        public string HotkeyHide = "";
        public string HotkeyLock = "";
        public string HotkeyReload = "";
        public string HotkeyBack = "";
        public string HotkeyForward = "";

        public static Config Load(string dir)
        {
            var cfg = new Config();
            string path = Path.Combine(dir, FileName);
            if (!File.Exists(path)) return cfg;
            var ini = Parse(File.ReadAllLines(path, Encoding.UTF8));
            // Looks up the section and the key, both without regard to case because of Parse, and
            // returns def when either is missing. The Bool and Int calls pass null, so their own
            // default applies.
            Func<string, string, string, string> str = (sec, key, def) =>
            {
                Dictionary<string, string> s;
                string v;
                return ini.TryGetValue(sec, out s) && s.TryGetValue(key, out v) ? v : def;
            };
            cfg.Title = str("app", "title", cfg.Title);
            cfg.Icon = str("app", "icon", cfg.Icon);
            cfg.About = str("app", "about", cfg.About);
            // Lowercased so that "Login" in the file still matches the login mode.
            cfg.Mode = str("app", "mode", cfg.Mode).ToLowerInvariant();
            cfg.RememberLogin = Bool(str("app", "rememberlogin", null), cfg.RememberLogin);
            cfg.SuccessUrlFlag = str("app", "successurlflag", cfg.SuccessUrlFlag);
            cfg.LoginUrlFlag = str("app", "loginurlflag", cfg.LoginUrlFlag);
            cfg.MainMaximized = Bool(str("app", "mainmaximized", null), cfg.MainMaximized);
            cfg.Timeout = Int(str("app", "timeout", null), cfg.Timeout);
            cfg.Login = ReadWindow(str, "login");
            cfg.Main = ReadWindow(str, "main");
            cfg.HotkeyHide = str("hotkey", "hide", cfg.HotkeyHide);
            cfg.HotkeyLock = str("hotkey", "lock", cfg.HotkeyLock);
            cfg.HotkeyReload = str("hotkey", "reload", cfg.HotkeyReload);
            cfg.HotkeyBack = str("hotkey", "back", cfg.HotkeyBack);
            cfg.HotkeyForward = str("hotkey", "forward", cfg.HotkeyForward);
            return cfg;
        }

        static WindowOptions ReadWindow(Func<string, string, string, string> str, string sec)
        {
            var o = new WindowOptions();
            o.Url = str(sec, "url", o.Url);
            o.Title = str(sec, "title", o.Title);
            o.Width = Int(str(sec, "width", null), o.Width);
            o.Height = Int(str(sec, "height", null), o.Height);
            o.Border = Bool(str(sec, "border", null), o.Border);
            o.Shadow = Bool(str(sec, "shadow", null), o.Shadow);
            o.ShadowSize = Int(str(sec, "shadowsize", null), o.ShadowSize);
            o.Round = Int(str(sec, "round", null), o.Round);
            o.Center = Bool(str(sec, "center", null), o.Center);
            o.Caption = Bool(str(sec, "caption", null), o.Caption);
            o.Transparent = Bool(str(sec, "transparent", null), o.Transparent);
            o.Acrylic = Bool(str(sec, "acrylic", null), o.Acrylic);
            o.Style = str(sec, "style", o.Style);
            o.Script = str(sec, "script", o.Script);
            return o;
        }

        // Writes the five hotkeys into dir's config.ini; every other line stays as it was.
        public static void SaveHotkeys(string dir, Dictionary<string, string> map)
        {
            string path = Path.Combine(dir, FileName);
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0]);
            // Holds the keys still to be written; each is removed once it is rewritten in place.
            // Whatever remains is inserted at the end of the section, so all five keys are present
            // after saving.
            var pending = new List<string> { "hide", "lock", "reload", "back", "forward" };
            int section = -1, end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                // A header line does one of two things. It closes a [hotkey] section already
                // found, which sets end to its index and stops the scan. Otherwise, if it is
                // [hotkey], it records the index where the section starts.
                if (t.StartsWith("["))
                {
                    if (section >= 0) { end = i; break; }
                    if (string.Equals(t.Trim('[', ']').Trim(), "hotkey", StringComparison.OrdinalIgnoreCase)) section = i;
                    continue;
                }
                int eq = t.IndexOf('=');
                if (section < 0 || eq <= 0 || t.StartsWith(";") || t.StartsWith("#")) continue;
                string key = t.Substring(0, eq).Trim().ToLowerInvariant();
                if (!pending.Contains(key)) continue;
                // The key keeps its written case but loses surrounding spaces, and the old value
                // is replaced. A second occurrence of the same key is no longer pending, so it
                // stays unchanged.
                lines[i] = t.Substring(0, eq).Trim() + "=" + Value(map, key);
                pending.Remove(key);
            }
            // With no [hotkey] section, one is appended with all five keys below it. A blank
            // separator line goes first unless the file already ends with one.
            if (section < 0)
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                lines.Add("[hotkey]");
                end = lines.Count;
            }
            // Missing keys go after the section's last non-empty line.
            while (end > section + 1 && lines[end - 1].Trim() == "") end--;
            // Example with lines "[hotkey]", "hide=F1", "", "[main]" and map {hide=F3, lock=F2}:
            // section is 0 and end is 3, and stepping back over the blank line makes end 2. hide
            // becomes "hide=F3" in place, then lock=F2, reload=, back= and forward= are inserted
            // at indexes 2 to 5, ahead of the blank line.
            foreach (string key in pending) lines.Insert(end++, key + "=" + Value(map, key));
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }

        static string Value(Dictionary<string, string> map, string key)
        {
            string v;
            // A missing or null entry is saved as an empty value, "key=".
            return map.TryGetValue(key, out v) && v != null ? v : "";
        }

        static Dictionary<string, Dictionary<string, string>> Parse(string[] lines)
        {
            // Section and key lookups ignore case. A section header seen twice adds to the same
            // dictionary, and a key seen twice keeps its last value.
            var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> cur = null;
            foreach (string raw in lines)
            {
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith(";") || t.StartsWith("#")) continue;
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    string name = t.Substring(1, t.Length - 2).Trim();
                    if (!ini.TryGetValue(name, out cur))
                        ini[name] = cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = t.IndexOf('=');
                if (cur != null && eq > 0) cur[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
            }
            return ini;
        }

        static bool Bool(string s, bool def)
        {
            if (s == null) return def;
            s = s.Trim().ToLowerInvariant();
            // Accepts only 1, 0, true and false, in any case; anything else, such as "yes", keeps
            // the default.
            if (s == "1" || s == "true") return true;
            if (s == "0" || s == "false") return false;
            return def;
        }

        static int Int(string s, int def)
        {
            int v;
            // Surrounding spaces are ignored, but any other text fails the parse, so "800px" keeps
            // the default.
            return s != null && int.TryParse(s.Trim(), out v) ? v : def;
        }
    }
}
