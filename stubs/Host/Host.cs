// Stand-in for the Word and Excel program windows: loads the add-in and shows its ribbon or command bars over the document.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Extensibility;
using Microsoft.Office.Core;

namespace OfficeHost
{
    /// <summary>The ribbon control handed to the add-in's callbacks.</summary>
    public class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// No code here sets Context, so callbacks get null, unlike Office, which passes the window
        /// that shows the ribbon.
        /// </summary>
        public object Context { get; set; }
    }

    /// <summary>The host window: a ribbon row built from the add-in's customUI XML, its command bars, then the document.</summary>
    public abstract class HostForm : Form, IRibbonUI
    {
        protected readonly string version;
        protected readonly MenuStrip menu = new MenuStrip();
        private readonly FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly Panel bars = new Panel { Dock = DockStyle.Top, AutoSize = true };
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        private readonly Dictionary<string, List<Action>> refresh = new Dictionary<string, List<Action>>();
        private readonly Timer timer = new Timer { Interval = 1000 };
        private object connect;
        private string loadImage;
        private bool barsPending;

        protected HostForm(string[] args)
        {
            version = "12.0";
            foreach (string a in args) if (IsSwitch(a)) version = a.Substring(2) + ".0";
            Size = new Size(1000, 640);
            StatusStrip strip = new StatusStrip();
            strip.Items.Add(status);
            Controls.Add(strip);
            Controls.Add(bars);
            Controls.Add(ribbon);
            Controls.Add(menu);
            MainMenuStrip = menu;
            // The add-in may change the document from its own threads; a view that fails is redrawn on the next tick.
            timer.Tick += (s, e) => { try { ShowDocument(); } catch (Exception) { } };
        }

        /// <summary>/v11 (any /v and a number) gives that version.</summary>
        private static bool IsSwitch(string a) { int n; return a.StartsWith("/v", StringComparison.OrdinalIgnoreCase) && int.TryParse(a.Substring(2), out n); }

        protected static string FileArg(string[] args)
        {
            foreach (string a in args) if (!IsSwitch(a)) return a;
            return null;
        }

        protected abstract object App { get; }
        protected abstract CommandBars CommandBars { get; }
        protected abstract string RibbonId { get; }
        protected abstract void ShowDocument();

        /// <summary>Adds a menu of the host's own commands; each runs, then the document is shown again.</summary>
        protected void AddMenu(string caption, params object[] itemsAndActions)
        {
            ToolStripMenuItem m = new ToolStripMenuItem(caption);
            for (int i = 0; i < itemsAndActions.Length; i += 2)
            {
                Action act = (Action)itemsAndActions[i + 1];
                m.DropDownItems.Add((string)itemsAndActions[i], null, (s, e) => Run(act));
            }
            menu.Items.Add(m);
        }

        protected void Run(Action act)
        {
            try { act(); status.Text = ""; }
            catch (Exception e) { Fail(e); }
            if (!IsDisposed) ShowDocument();
        }

        /// <summary>Loads RallaZa.Connect from the program's folder and connects it as Office does at startup.</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ShowDocument();
            Run(delegate
            {
                string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RallaZa.dll");
                connect = Activator.CreateInstance(Assembly.LoadFrom(dll).GetType("RallaZa.Connect", true));
                Array custom = new object[0];
                IDTExtensibility2 ext = (IDTExtensibility2)connect;
                CommandBars.Changed += (s, a) => { if (!barsPending && IsHandleCreated) { barsPending = true; BeginInvoke((Action)ShowCommandBars); } };
                // The third argument, which Office fills with the add-in's COMAddIn object, is
                // null in this stub.
                ext.OnConnection(App, ext_ConnectMode.ext_cm_Startup, null, ref custom);
                ext.OnStartupComplete(ref custom);
                ShowCommandBars();
                if (double.Parse(version, CultureInfo.InvariantCulture) >= 12)
                {
                    string xml = ((IRibbonExtensibility)connect).GetCustomUI(RibbonId);
                    if (!string.IsNullOrEmpty(xml)) BuildRibbon(xml);
                }
            });
            timer.Start();
        }

        /// <summary>Closing: OnBeginShutdown, then OnDisconnection.</summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            if (connect != null)
            {
                Array custom = new object[0];
                try
                {
                    ((IDTExtensibility2)connect).OnBeginShutdown(ref custom);
                    ((IDTExtensibility2)connect).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
            base.OnFormClosed(e);
        }

        /// <summary>Calls the add-in's public method of that name.</summary>
        private object Call(string name, params object[] args)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try { return connect.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, connect, args); }
            catch (Exception e) { Fail(e); }
            return null;
        }

        /// <summary>Shows the error in the status bar and writes it to stderr.</summary>
        private void Fail(Exception e)
        {
            if (e is TargetInvocationException) e = e.InnerException;
            status.Text = e.Message;
            Console.Error.WriteLine(e);
        }

        private void Act(string name, params object[] args) { Run(() => Call(name, args)); }

        void IRibbonUI.Invalidate() { foreach (string id in refresh.Keys) InvalidateControl(id); }
        public void InvalidateControl(string ControlID)
        {
            List<Action> list;
            if (refresh.TryGetValue(ControlID ?? "", out list) && IsHandleCreated) BeginInvoke((Action)delegate { foreach (Action a in list) a(); });
        }

        private void OnRefresh(string id, Action a)
        {
            if (!refresh.ContainsKey(id)) refresh[id] = new List<Action>();
            refresh[id].Add(a);
            a();
        }

        private void BuildRibbon(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            loadImage = doc.DocumentElement.GetAttribute("loadImage");
            foreach (XmlElement tab in doc.SelectNodes("//*[local-name()='tab']"))
            {
                ribbon.Controls.Add(new Label { Text = tab.GetAttribute("label"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 12, 3, 3) });
                foreach (XmlElement group in tab.SelectNodes("*[local-name()='group']"))
                {
                    FlowLayoutPanel box = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BorderStyle = BorderStyle.FixedSingle };
                    box.Controls.Add(new Label { Text = group.GetAttribute("label") + ":", AutoSize = true, Margin = new Padding(3, 9, 0, 0) });
                    foreach (XmlElement el in group.ChildNodes.OfType<XmlElement>())
                    {
                        Control c = MakeControl(el);
                        if (c != null) box.Controls.Add(c);
                    }
                    ribbon.Controls.Add(box);
                }
            }
            Call(doc.DocumentElement.GetAttribute("onLoad"), this);
        }

        private static RibbonControl Ctl(XmlElement e) { return new RibbonControl { Id = e.GetAttribute("id"), Tag = e.GetAttribute("tag") }; }

        private Control MakeControl(XmlElement e)
        {
            RibbonControl rc = Ctl(e);
            string label = e.GetAttribute("label"), onAction = e.GetAttribute("onAction");
            // Only these element kinds are built, and others such as editBox or gallery are
            // skipped. The getEnabled, getVisible and screentip attributes, which Office applies,
            // are ignored.
            switch (e.LocalName)
            {
                case "button":
                    Button b = new Button { Text = label, AutoSize = true };
                    b.Click += (s, a) => Act(onAction, rc);
                    return Decorate(b, e, rc);
                case "toggleButton":
                case "checkBox":
                    CheckBox cb = new CheckBox { Text = label, AutoSize = true, Appearance = e.LocalName == "checkBox" ? Appearance.Normal : Appearance.Button };
                    cb.Click += (s, a) => Act(onAction, rc, cb.Checked);
                    if (e.HasAttribute("getPressed")) OnRefresh(rc.Id, () => cb.Checked = Convert.ToBoolean(Call(e.GetAttribute("getPressed"), rc)));
                    return Decorate(cb, e, rc);
                case "dropDown":
                // A comboBox is built like a dropDown: a fixed list that calls onAction with the
                // item id and index. Office makes a comboBox editable and calls its onChange with
                // the text.
                case "comboBox":
                    FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                    p.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 0, 0) });
                    ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
                    // Only items written in the XML are listed. Office can also fill a dropDown
                    // through getItemCount and getItemLabel, which are not called here.
                    List<XmlElement> items = new List<XmlElement>(e.ChildNodes.OfType<XmlElement>());
                    foreach (XmlElement it in items) combo.Items.Add(it.GetAttribute("label"));
                    combo.SelectionChangeCommitted += (s, a) => Act(onAction, rc, items[combo.SelectedIndex].GetAttribute("id"), combo.SelectedIndex);
                    p.Controls.Add(combo);
                    return p;
                case "dynamicMenu":
                case "menu":
                case "splitButton":
                    Button m = new Button { Text = label + " \u25be", AutoSize = true };
                    m.Click += (s, a) =>
                    {
                        ContextMenuStrip cms = new ContextMenuStrip();
                        FillMenu(cms.Items, e, rc);
                        cms.Show(m, 0, m.Height);
                    };
                    return Decorate(m, e, rc);
                case "labelControl":
                    return Decorate(new Label { Text = label, AutoSize = true }, e, rc);
            }
            return null;
        }

        /// <summary>getLabel and getImage when named; image through loadImage.</summary>
        private Control Decorate(Control c, XmlElement e, RibbonControl rc)
        {
            if (e.HasAttribute("getLabel")) OnRefresh(rc.Id, () => c.Text = Convert.ToString(Call(e.GetAttribute("getLabel"), rc)));
            ButtonBase b = c as ButtonBase;
            if (b != null && (e.HasAttribute("getImage") || (e.HasAttribute("image") && !string.IsNullOrEmpty(loadImage))))
                OnRefresh(rc.Id, () =>
                {
                    bool own = e.HasAttribute("getImage");
                    object arg = own ? (object)rc : e.GetAttribute("image");
                    Image img = null;
                    // A picture that does not come back as an image leaves the button without one.
                    try { img = connect.GetType().InvokeMember(own ? e.GetAttribute("getImage") : loadImage, BindingFlags.InvokeMethod, null, connect, new[] { arg }) as Image; }
                    catch (Exception) { }
                    if (img != null) { b.Image = img; b.TextImageRelation = TextImageRelation.ImageBeforeText; }
                });
            return c;
        }

        /// <summary>The menu's items: its own children, or for a dynamic menu the XML its getContent returns now.</summary>
        private void FillMenu(ToolStripItemCollection to, XmlElement e, RibbonControl rc)
        {
            XmlElement src = e;
            if (e.LocalName == "dynamicMenu")
            {
                string xml = Convert.ToString(Call(e.GetAttribute("getContent"), rc));
                if (string.IsNullOrEmpty(xml)) return;
                XmlDocument d = new XmlDocument();
                d.LoadXml(xml);
                src = d.DocumentElement;
            }
            foreach (XmlElement k in src.ChildNodes.OfType<XmlElement>())
            {
                RibbonControl kc = Ctl(k);
                string onAction = k.GetAttribute("onAction");
                if (k.LocalName == "menuSeparator") { to.Add(new ToolStripSeparator()); continue; }
                if (k.LocalName == "menu" || k.LocalName == "dynamicMenu" || k.LocalName == "splitButton")
                {
                    ToolStripMenuItem sub = new ToolStripMenuItem(k.GetAttribute("label"));
                    sub.DropDownItems.Add("...");
                    sub.DropDownOpening += (s, a) => { sub.DropDownItems.Clear(); FillMenu(sub.DropDownItems, k, kc); };
                    to.Add(sub);
                    continue;
                }
                ToolStripMenuItem item = new ToolStripMenuItem(k.GetAttribute("label"));
                bool toggle = k.LocalName == "toggleButton" || k.LocalName == "checkBox";
                if (toggle && k.HasAttribute("getPressed")) item.Checked = Convert.ToBoolean(Call(k.GetAttribute("getPressed"), kc));
                item.Click += (s, a) => { if (toggle) Act(onAction, kc, !item.Checked); else Act(onAction, kc); };
                to.Add(item);
            }
        }

        /// <summary>The visible command bars that hold controls, as a menu strip (menu bar) or tool strips.</summary>
        private void ShowCommandBars()
        {
            barsPending = false;
            bars.Controls.Clear();
            foreach (CommandBar b in CommandBars)
            {
                if (!b.Visible || b.Controls.Count == 0) continue;
                ToolStrip ts = b.MenuBar ? new MenuStrip() : new ToolStrip();
                // Each control of a visible bar is shown and clickable, because its own Visible
                // and Enabled are not read. Office hides or greys out such controls.
                foreach (CommandBarControl c in b.Controls) ts.Items.Add(BarItem(c, b.MenuBar));
                ts.Dock = DockStyle.Top;
                bars.Controls.Add(ts);
                ts.BringToFront();
            }
        }

        private ToolStripItem BarItem(CommandBarControl c, bool inMenu)
        {
            CommandBarPopup popup = c as CommandBarPopup;
            CommandBarComboBox combo = c as CommandBarComboBox;
            if (popup != null)
            {
                ToolStripMenuItem m = new ToolStripMenuItem(popup.Caption);
                foreach (CommandBarControl k in popup.Controls)
                {
                    if (k.BeginGroup && m.DropDownItems.Count > 0) m.DropDownItems.Add(new ToolStripSeparator());
                    m.DropDownItems.Add(BarItem(k, true));
                }
                return m;
            }
            if (combo != null)
            {
                ToolStripComboBox box = new ToolStripComboBox { ToolTipText = combo.Caption, Width = 200 };
                box.Items.AddRange(combo.Items.ToArray());
                box.Text = combo.Text;
                box.SelectedIndexChanged += (s, a) => { if (box.SelectedIndex >= 0) Run(() => { combo.Text = (string)box.SelectedItem; combo.Execute(); box.Text = combo.Text; }); };
                return box;
            }
            ToolStripItem item = inMenu ? (ToolStripItem)new ToolStripMenuItem(c.Caption) : new ToolStripButton(c.Caption);
            item.Click += (s, a) => Run(c.Execute);
            return item;
        }

        /// <summary>A one-line question; null when cancelled.</summary>
        protected static string Prompt(string title, string value)
        {
            using (Form f = new Form { Text = title, ClientSize = new Size(420, 70), FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                TextBox t = new TextBox { Text = value, Left = 8, Top = 8, Width = 404 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 256, Top = 38 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 337, Top = 38 };
                f.Controls.AddRange(new Control[] { t, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? t.Text : null;
            }
        }
    }
}
