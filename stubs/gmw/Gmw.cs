// Stand-in for the CRM program: an X11 window of class GMFrame that shows the current contact and posts merge requests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

namespace GoldMine
{
    class Gmw : Form
    {
        readonly ListBox contacts = new ListBox();
        readonly Label details = new Label();
        readonly TextBox template = new TextBox();
        readonly ComboBox action = new ComboBox();
        readonly List<string[]> ids = new List<string[]>();
        readonly Timer timer = new Timer();
        DateTime loaded;
        bool busy;

        // gmw [--user NAME] [--merge TEMPLATE [--Name=value ...]]; with a gmw already running, --merge only posts.
        [STAThread]
        static int Main(string[] args)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GM_DATA"))) { Console.Error.WriteLine("Set GM_DATA to the data folder."); return 2; }
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("GM_DATA"));
            if (!File.Exists(Table.FileOf("CONTACT1"))) SampleData.CopyTo(Table.DataDir);
            string file = null;
            Dictionary<string, string> fields = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--merge" && i + 1 < args.Length) file = args[++i];
                else if (args[i] == "--user" && i + 1 < args.Length) Ini.SetSession("USER", args[++i].ToUpperInvariant());
                else if (args[i].StartsWith("--") && args[i].Contains("=")) fields[args[i].Substring(2, args[i].IndexOf('=') - 2)] = args[i].Substring(args[i].IndexOf('=') + 1);
            }
            bool running = Ini.CrmRunning();
            if (file != null) PostMerge(file, fields);
            if (running) return file != null ? 0 : 1;
            Ini.SetSession("EXEDIR", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            try { Application.Run(new Gmw()); }
            finally { File.Delete(Ini.PidFile); }
            return 0;
        }

        // A merge request for the template and the current contact, in the elements the add-in reads.
        static void PostMerge(string file, Dictionary<string, string> fields)
        {
            Ctx c = Ctx.Current();
            string cs = c.CS.Get("RECID");
            XmlDocument x = new XmlDocument();
            x.LoadXml("<GMAPI event=\"MergeDoc\"/>");
            string[] defaults = { "Action", "4", "Range", "1", "Scope", cs.Length > 0 ? "1" : "0", "File", file, "Flag", "0000000", "LinkRecID", "",
                "RP", c.C1["RECID"], "MergeCode", "", "HistRecID", "", "FormRecID", "", "C1RecID", c.C1["RECID"], "CSRecID", cs };
            for (int i = 0; i < defaults.Length; i += 2)
                x.DocumentElement.AppendChild(x.CreateElement(defaults[i])).InnerText = fields.ContainsKey(defaults[i]) ? fields[defaults[i]] : defaults[i + 1];
            UIClass.Post(x.OuterXml);
        }

        Gmw()
        {
            Text = "CRM stand-in (" + Ini.User + ")";
            ClientSize = new Size(640, 360);
            contacts.Dock = DockStyle.Left;
            contacts.Width = 260;
            contacts.SelectedIndexChanged += delegate
            {
                if (busy || contacts.SelectedIndex < 0) return;
                Ini.SetSession("CONTACT1", ids[contacts.SelectedIndex][0]);
                Ini.SetSession("CONTSUPP", ids[contacts.SelectedIndex][1]);
                ShowCurrent();
            };
            details.Dock = DockStyle.Fill;
            details.Padding = new Padding(8);
            Panel bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 32;
            template.SetBounds(4, 4, 330, 24);
            action.SetBounds(340, 4, 160, 24);
            action.DropDownStyle = ComboBoxStyle.DropDownList;
            action.Items.AddRange(new object[] { "1 Link", "2 Print", "3 Fax", "4 Merge/Edit", "5 Reply" });
            action.SelectedIndex = 3;
            Button merge = new Button();
            merge.Text = "Merge";
            merge.SetBounds(506, 4, 120, 24);
            merge.Click += delegate
            {
                Dictionary<string, string> f = new Dictionary<string, string>();
                f["Action"] = action.Text.Substring(0, 1);
                if (template.Text.Length > 0) PostMerge(template.Text, f);
            };
            bar.Controls.AddRange(new Control[] { template, action, merge });
            Controls.AddRange(new Control[] { details, contacts, bar });
            timer.Interval = 500;
            timer.Tick += delegate { Tick(); };
            timer.Start();
            Tick();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SetWmClass(Handle);
            // The program counts as running (Ini.CrmRunning) once its GMFrame window is there.
            File.WriteAllText(Ini.PidFile, Process.GetCurrentProcess().Id.ToString());
        }

        // Follows the session (the add-in may move to another record), new contacts, and message boxes the API asks for.
        void Tick()
        {
            if (busy) return;
            busy = true;
            try
            {
                if (File.GetLastWriteTimeUtc(Table.FileOf("CONTACT1")) != loaded || File.GetLastWriteTimeUtc(Table.FileOf("CONTSUPP")) > loaded) LoadContacts();
                Ctx c = Ctx.Current();
                string[] cur = { c.C1["RECID"], c.CS.Get("RECID") };
                int i = ids.FindIndex(delegate (string[] id) { return id[0] == cur[0] && id[1] == cur[1]; });
                if (i >= 0 && i != contacts.SelectedIndex) { contacts.SelectedIndex = i; ShowCurrent(); }
                string dir = Path.Combine(Table.DataDir, "msgbox");
                string[] reqs = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.req") : new string[0];
                Array.Sort(reqs, StringComparer.Ordinal);
                foreach (string req in reqs)
                {
                    string ans = Path.ChangeExtension(req, ".ans");
                    if (File.Exists(ans)) continue;
                    string[] q = File.ReadAllText(req).Split(new char[] { '\n' }, 2);
                    int style;
                    int.TryParse(q[0], out style);
                    DialogResult r = MessageBox.Show(this, q.Length > 1 ? q[1] : string.Empty, Text, (MessageBoxButtons)style);
                    Table.WriteAtomic(ans, ((int)r).ToString());
                }
            }
            catch (Exception) { }
            finally { busy = false; }
        }

        void LoadContacts()
        {
            loaded = File.GetLastWriteTimeUtc(Table.FileOf("CONTACT1"));
            if (File.GetLastWriteTimeUtc(Table.FileOf("CONTSUPP")) > loaded) loaded = File.GetLastWriteTimeUtc(Table.FileOf("CONTSUPP"));
            Table cs = Table.Load("CONTSUPP");
            contacts.Items.Clear();
            ids.Clear();
            foreach (Row c1 in Table.Load("CONTACT1").Rows)
            {
                contacts.Items.Add(c1.Get("COMPANY") + " - " + c1.Get("CONTACT"));
                ids.Add(new string[] { c1["RECID"], string.Empty });
                foreach (Row r in cs.FindAll("ACCOUNTNO", c1["ACCOUNTNO"]))
                {
                    if (r.Get("RECTYPE") != "C") continue;
                    contacts.Items.Add("      + " + r.Get("CONTACT") + " (" + r.Get("TITLE") + ")");
                    ids.Add(new string[] { c1["RECID"], r["RECID"] });
                }
            }
        }

        void ShowCurrent()
        {
            Ctx c = Ctx.Current();
            Row r = c.CS.Get("RECID").Length > 0 ? c.CS : c.C1;
            string text = r.Get("CONTACT") + "\n" + r.Get("TITLE") + "\n" + c.C1.Get("COMPANY") + "\n";
            foreach (string f in new string[] { "ADDRESS1", "ADDRESS2", "ADDRESS3" }) if (r.Get(f).Length > 0) text += r.Get(f) + "\n";
            text += (r.Get("CITY") + " " + r.Get("STATE") + " " + r.Get("ZIP")).Trim() + "\n" + r.Get("COUNTRY") + "\n\nPhone: " + r.Get(r.ContainsKey("PHONE1") ? "PHONE1" : "PHONE")
                + "\nFax: " + r.Get("FAX") + "\nAccount: " + c.C1["ACCOUNTNO"] + "\nRecord: " + r["RECID"];
            details.Text = text;
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);
        [DllImport("libX11.so.6")] static extern int XSetClassHint(IntPtr d, IntPtr w, IntPtr hint);
        [DllImport("libX11.so.6")] static extern int XFree(IntPtr p);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

        // Mono's windows carry no WM_CLASS: give the top-level X window above the form's handle class "GMFrame".
        static void SetWmClass(IntPtr w)
        {
            IntPtr d = XOpenDisplay(IntPtr.Zero), root, parent, children;
            int n;
            if (d == IntPtr.Zero) return;
            while (XQueryTree(d, w, out root, out parent, out children, out n) != 0)
            {
                if (children != IntPtr.Zero) XFree(children);
                if (parent == root) break;
                w = parent;
            }
            IntPtr hint = Marshal.AllocHGlobal(2 * IntPtr.Size), name = Marshal.StringToHGlobalAnsi("gmw"), cls = Marshal.StringToHGlobalAnsi("GMFrame");
            Marshal.WriteIntPtr(hint, name);
            Marshal.WriteIntPtr(hint, IntPtr.Size, cls);
            XSetClassHint(d, w, hint);
            XCloseDisplay(d);
            Marshal.FreeHGlobal(hint);
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(cls);
        }
    }
}
