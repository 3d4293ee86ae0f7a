using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OtcLauncher
{
    /// <summary>
    /// launcher.ini: one key=value a line, keys being the member names in lower case, booleans
    /// 1 or 0. Blank lines and lines starting with ';' or '#' are ignored. A missing file or key
    /// leaves the default: "" for text, 4 connections, both switches off.
    /// </summary>
    class Config
    {
        public string Title = "", Website = "", Register = "", Discord = "";
        public string NewsUrl = "", ManifestUrl = "", Clients = "", Exe = "", Args = "";
        public int Parallel = 4;
        public bool AutoStart, AutoClose;

        public static Config Load(string ini)
        {
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.Exists(ini) ? File.ReadAllLines(ini) : new string[0])
            {
                string key = KeyOf(line);
                if (key != null) v[key] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            Func<string, string> get = delegate(string key) { string s; return v.TryGetValue(key, out s) ? s : ""; };
            var c = new Config();
            c.Title = get("title");
            c.Website = get("website");
            c.Register = get("register");
            c.Discord = get("discord");
            c.NewsUrl = get("newsurl");
            c.ManifestUrl = get("manifesturl");
            c.Clients = get("clients");
            c.Exe = get("exe");
            c.Args = get("args");
            int p;
            if (int.TryParse(get("parallel"), NumberStyles.Integer, CultureInfo.InvariantCulture, out p))
                c.Parallel = Math.Max(1, Math.Min(8, p));
            c.AutoStart = get("autostart") == "1";
            c.AutoClose = get("autoclose") == "1";
            return c;
        }

        /// <summary>
        /// Sets one key in the file. Every other line stays as it was; a key the file lacks is
        /// appended, and a missing file is created.
        /// </summary>
        public static void Save(string ini, string key, string value, Config cfg)
        {
            var lines = new List<string>(File.Exists(ini) ? File.ReadAllLines(ini) : new string[0]);
            int i = lines.FindIndex(delegate(string l) { return string.Equals(KeyOf(l), key, StringComparison.OrdinalIgnoreCase); });
            if (i >= 0) lines[i] = key + "=" + value;
            else lines.Add(key + "=" + value);
            File.WriteAllLines(ini, lines.ToArray());
        }

        /// <summary>The key of a key=value line; null for blank lines, comments and other text.</summary>
        static string KeyOf(string line)
        {
            string t = line.Trim();
            int eq = t.IndexOf('=');
            if (t.Length == 0 || t[0] == ';' || t[0] == '#' || eq <= 0) return null;
            return t.Substring(0, eq).Trim();
        }
    }

    /// <summary>One game client the player can pick.</summary>
    class ClientEntry
    {
        public string Name = "";
        public string Exe = "";

        public override string ToString() { return Name; }

        /// <summary>
        /// "Name|exe" items separated by ';'. An item without a name is named after its exe, and
        /// empty items are skipped.
        /// </summary>
        public static List<ClientEntry> Parse(string clients)
        {
            var list = new List<ClientEntry>();
            foreach (string item in (clients ?? "").Split(';'))
            {
                int bar = item.IndexOf('|');
                string name = bar >= 0 ? item.Substring(0, bar).Trim() : "";
                string exe = item.Substring(bar + 1).Trim();
                if (exe.Length == 0) continue;
                list.Add(new ClientEntry { Name = name.Length > 0 ? name : exe, Exe = exe });
            }
            return list;
        }
    }
}
