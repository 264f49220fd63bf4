// Stand-in for the CRM's database and settings: tables as tab-separated files <NAME>.tsv in the GM_DATA folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GoldMine
{
    internal class Row : Dictionary<string, string>
    {
        public Row() : base(StringComparer.OrdinalIgnoreCase) { }
        public string Get(string key) { string v; return TryGetValue(key, out v) && v != null ? v : string.Empty; }
    }

    internal class Table
    {
        public readonly string Name;
        public readonly List<string> Columns = new List<string>();
        public readonly List<Row> Rows = new List<Row>();

        Table(string name) { Name = name.ToUpperInvariant(); }

        public static string DataDir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("GM_DATA");
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) throw new InvalidOperationException("GM_DATA does not name a data folder");
                return d.TrimEnd('/');
            }
        }

        public static string FileOf(string name) { return Path.Combine(DataDir, name.Trim().ToUpperInvariant() + ".tsv"); }
        public static bool Exists(string name) { return File.Exists(FileOf(name)); }

        // A missing table loads empty (no columns); Save creates it.
        public static Table Load(string name)
        {
            Table t = new Table(name.Trim());
            string f = FileOf(name);
            if (!File.Exists(f)) return t;
            string[] lines = File.ReadAllLines(f, Encoding.UTF8);
            if (lines.Length == 0) return t;
            t.Columns.AddRange(lines[0].Split('\t'));
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] v = lines[i].Split('\t');
                Row r = new Row();
                for (int c = 0; c < t.Columns.Count; c++) r[t.Columns[c]] = c < v.Length ? Unescape(v[c]) : string.Empty;
                t.Rows.Add(r);
            }
            return t;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder(string.Join("\t", Columns.ToArray())).Append('\n');
            foreach (Row r in Rows)
            {
                for (int c = 0; c < Columns.Count; c++) sb.Append(c > 0 ? "\t" : string.Empty).Append(Escape(r.Get(Columns[c])));
                sb.Append('\n');
            }
            WriteAtomic(FileOf(Name), sb.ToString());
        }

        public bool Has(string column) { return Columns.Exists(delegate (string c) { return c.Equals(column, StringComparison.OrdinalIgnoreCase); }); }

        public void AddColumn(string column)
        {
            if (Has(column)) return;
            Columns.Add(column.ToUpperInvariant());
            foreach (Row r in Rows) r[column] = string.Empty;
        }

        public Row Find(string column, string value)
        {
            return Rows.Find(delegate (Row r) { return r.Get(column).Trim() == (value ?? string.Empty).Trim(); });
        }

        public List<Row> FindAll(string column, string value)
        {
            return Rows.FindAll(delegate (Row r) { return r.Get(column).Trim() == (value ?? string.Empty).Trim(); });
        }

        // Sets a field, adding the column when the table has none of that name.
        public void Set(Row r, string column, string value) { AddColumn(column); r[column] = value ?? string.Empty; }

        // Adds a row with every column; a row without RECID gets a new one.
        public Row Insert(Row values)
        {
            Row r = new Row();
            AddColumn("RECID");
            foreach (string c in Columns) r[c] = string.Empty;
            foreach (KeyValuePair<string, string> kv in values) Set(r, kv.Key, kv.Value);
            if (r.Get("RECID").Length == 0) r["RECID"] = NewId(15);
            Rows.Add(r);
            return r;
        }

        public static string NewId(int len) { return Guid.NewGuid().ToString("N").ToUpperInvariant().Substring(0, len); }

        internal static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

        internal static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        public static void WriteAtomic(string file, string text)
        {
            string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
        }
    }

    // key=value files: the ini files and session.ini (the CRM program's current user and contact).
    internal static class Ini
    {
        public static string Read(string file, string section, string key)
        {
            if (!File.Exists(file)) return null;
            bool inSection = section == null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string l = raw.Trim();
                if (l.StartsWith("[")) { inSection = section != null && l.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase); continue; }
                int eq = l.IndexOf('=');
                if (inSection && eq > 0 && l.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return l.Substring(eq + 1).Trim();
            }
            return null;
        }

        public static string SessionFile { get { return Path.Combine(Table.DataDir, "session.ini"); } }
        public static string Session(string key) { return Read(SessionFile, null, key) ?? string.Empty; }

        public static void SetSession(string key, string value)
        {
            List<string> lines = new List<string>(File.Exists(SessionFile) ? File.ReadAllLines(SessionFile) : new string[0]);
            lines.RemoveAll(delegate (string l) { return l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase); });
            lines.Add(key + "=" + value);
            Table.WriteAtomic(SessionFile, string.Join("\n", lines.ToArray()) + "\n");
        }

        public static string User
        {
            get
            {
                string u = Session("USER");
                if (u.Length > 0) return u;
                Table t = Table.Load("USERS");
                return t.Rows.Count > 0 ? t.Rows[0].Get("USERNAME") : string.Empty;
            }
        }

        // The CRM program writes its process id to gmw.pid while it runs.
        public static string PidFile { get { return Path.Combine(Table.DataDir, "gmw.pid"); } }

        public static bool CrmRunning()
        {
            try
            {
                if (!File.Exists(PidFile)) return false;
                return !Process.GetProcessById(int.Parse(File.ReadAllText(PidFile).Trim())).HasExited;
            }
            catch { return false; }
        }

        // As COM activation starts a local server: an API object made while the CRM program is not running starts
        // the program that GM_EXE names (the LocalServer32 entry) and waits until it runs, for at most 20 seconds.
        public static void StartCrm()
        {
            string exe = Environment.GetEnvironmentVariable("GM_EXE");
            if (string.IsNullOrEmpty(exe) || CrmRunning()) return;
            // Like a server that COM starts, the program does not write to the caller's output.
            using (Process p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                for (DateTime end = DateTime.Now.AddSeconds(20); !CrmRunning() && !p.HasExited && DateTime.Now < end; ) System.Threading.Thread.Sleep(100);
            }
        }
    }
}
