using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Xl = Microsoft.Office.Interop.Excel;

namespace Tests
{
    // The Excel jobs of 002: the add-in tells Excel by the program's name, so each job runs in a program named
    // Excel.exe that joins Connect to the Excel stand-in as the host does (OnConnection, GetCustomUI, OnLoad), then
    // calls the ribbon callbacks. Dialogs are answered in order from the "say:" arguments; the CRM stand-in (gmw)
    // runs on the sample data where a job needs it.
    [Collection("GM_DATA")]
    public class RallaZaExcelTests : CrmTests
    {
        /// <summary>
        /// Every say: argument is queued before any command runs, wherever it stands. The answers
        /// go to dialogs in the order the dialogs open, and Cancel is used once the queue is empty.
        /// Drive runs from a 100 ms timer, which keeps ticking inside a modal dialog's message
        /// loop. It takes the newest open form, prints it, and posts the answer with BeginInvoke so
        /// it runs from the message loop; pending keeps the same form from being answered twice
        /// meanwhile. The waiting-to-log-in form is reported once and left open.
        /// </summary>
        private const string Probe = @"
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Reflection; using System.Windows.Forms;
using Extensibility; using Microsoft.Office.Core; using Xl = Microsoft.Office.Interop.Excel;
class Ctl : IRibbonControl { public string Id { get; set; } public string Tag { get; set; } public object Context { get { return null; } } }
class Rib : IRibbonUI { public void Invalidate() {} public void InvalidateControl(string id) {} }
class P {
  static Queue<string> answers = new Queue<string>(); static bool pending, waited;
  static object F(object o, string n) { return o.GetType().GetField(n, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o); }
  static void Drive() {
    if (pending || Application.OpenForms.Count == 0) return;
    Form f = Application.OpenForms[Application.OpenForms.Count - 1];
    if (f is RallaZa.frmWaitingToLogIn) { if (!waited) Console.WriteLine(""DIALOG frmWaitingToLogIn""); waited = true; return; }
    string a = answers.Count > 0 ? answers.Dequeue() : ""Cancel"";
    FieldInfo mt = f.GetType().GetField(""msgbox_text"", BindingFlags.Instance | BindingFlags.NonPublic);
    Console.WriteLine(""DIALOG "" + f.GetType().Name + "" "" + (mt != null ? mt.GetValue(f) : f.Text));
    if (f is RallaZa.frmPrefs) foreach (string n in new[] { ""grpFax"", ""grpMergePrefs"", ""gbDDESettings"", ""grpBoxMissing"" }) Console.WriteLine(""PREFS "" + n + "" "" + ((Control)F(f, n)).Visible);
    pending = true;
    f.BeginInvoke((Action)delegate { pending = false; Answer(f, a); });
  }
  static void Answer(Form f, string a) {
    DialogResult r; string[] p = a.Split(':');
    if (f is RallaZa.frmExcelImport) {
      if (p[0] == ""range"") ((ListBox)F(f, ""lbRanges"")).Text = p[1];
      else if (p[0] == ""map"") { ((ListBox)F(f, ""lbExcelFields"")).SelectedIndex = int.Parse(p[1]); ((ListBox)F(f, ""lbGMFields"")).Text = p[2]; ((Button)F(f, ""btnAddMapping"")).PerformClick(); }
      else if (p[0] == ""next"") ((Button)F(f, ""btnNext"")).PerformClick();
      else { f.Close(); return; }
      foreach (string n in new[] { ""pnlWelcome"", ""pnlRange"", ""pnlMap"", ""pnlFinish"" }) if (((Control)F(f, n)).Visible) Console.WriteLine(""SCREEN "" + n);
      foreach (string n in new[] { ""lbRanges"", ""lbExcelFields"", ""lbMappedFields"" }) { Console.Write(""LIST "" + n + "":""); foreach (object o in ((ListBox)F(f, n)).Items) Console.Write("" ["" + o + ""]""); Console.WriteLine(); }
    } else if (f.GetType().Name == ""DialogForm"" && a != ""Cancel"") {
      foreach (Control k in f.Controls) if (k.GetType() == typeof(ComboBox) && ((ComboBox)k).DropDownStyle == ComboBoxStyle.DropDown) k.Text = a;
      foreach (Control k in f.Controls) if (k is Button && k.Text.Replace(""&"", """") == ""Save"") ((Button)k).PerformClick();
    } else if (Enum.TryParse(a, out r)) f.DialogResult = r; else f.Close();
  }
  static void Crm(string call, string data) { new GoldMine.UIClass().ExecuteCommand(""<GMAPI call='"" + call + ""'>"" + data + ""</GMAPI>""); }
  [STAThread]
  static void Main(string[] args) {
    Timer t = new Timer(); t.Interval = 100; t.Tick += delegate { Drive(); }; t.Start();
    foreach (string cmd in args) if (cmd.StartsWith(""say:"")) answers.Enqueue(cmd.Substring(4));
    Xl.Application app = new Xl.Application();
    RallaZa.Connect c = new RallaZa.Connect();
    Array custom = new object[0];
    ((IDTExtensibility2)c).OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
    c.GetCustomUI(""Microsoft.Excel.Workbook""); c.OnLoad(new Rib());
    Ctl ctl = new Ctl();
    foreach (string cmd in args) {
      string v = cmd.Substring(cmd.IndexOf(':') + 1); string[] p = v.Split(':');
      try {
        switch (cmd.Split(':')[0]) {
          case ""open"": app.Open(v); break;
          case ""new"": app.NewWorkbook(); break;
          case ""down"": app.ActiveCell.get_Offset(1, 0).Select(); break;
          case ""type"": app.ActiveCell.Formula = v; break;
          case ""fields"": c.LoadGMFields(ctl); break;
          case ""flat"": c.onTbFlat(ctl, true); break;
          case ""field"": c.addGMDBField(new Ctl { Tag = v }); break;
          case ""recalc"": c.On2007Recalc(ctl); break;
          case ""savelink"": c.SaveLinkDoc(ctl); break;
          case ""export"": c.ExcelExport(ctl); break;
          case ""setup"": c.onSetup(ctl); break;
          case ""about"": c.onAbout(ctl); break;
          case ""gm"": Environment.SetEnvironmentVariable(""GM_EXE"", Environment.GetEnvironmentVariable(""GMW"").Trim('""')); c.OnGM(ctl); break;
          case ""goto"": Crm(""RecordObj"", ""<data name=\""Command\"">goto</data><data name=\""Argument\"">"" + v + ""</data>""); break;
          case ""login"": Crm(""Login"", ""<data name=\""User\"">"" + p[0] + ""</data><data name=\""pass\"">"" + p[1] + ""</data>""); break;
        }
        if (cmd == ""cell"" || cmd.StartsWith(""field:"") || cmd.StartsWith(""open:"")) Console.WriteLine(""CELL "" + app.ActiveCell.Formula + ""|"" + app.ActiveCell.Value2 + ""|"" + app.ActiveCell.NumberFormat);
      } catch (Exception e) { Console.WriteLine(""ERROR "" + e); }
    }
    ((IDTExtensibility2)c).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    Console.Out.Flush();
    Environment.Exit(0);
  }
}";

        /// <summary>
        /// Null until the first Excel call of this test compiles the probe; later calls reuse the
        /// same executable.
        /// </summary>
        private string probeExe;

        public RallaZaExcelTests() : base("gm-xl-", 30)
        {
            Environment.SetEnvironmentVariable("GM_DATA", data);
        }

        /// <summary>Runs the Excel program with the commands; returns its output lines.</summary>
        private List<string> Excel(params string[] commands)
        {
            if (probeExe == null)
            {
                string[] refs = { "System.dll", "System.Windows.Forms.dll", "RallaZa.dll", "OfficeStandIn.dll", "GoldMine.dll", "Microsoft.VisualStudio.Interop.dll" };
                // The first two references are resolved by name among the framework assemblies;
                // from index 2 on they get their full path in the test's bin folder.
                for (int i = 2; i < refs.Length; i++) refs[i] = Path.Combine(bin, refs[i]);
                // The executable lands in the data folder, so it goes away when Dispose deletes
                // that folder.
                CompilerParameters cp = new CompilerParameters(refs, Path.Combine(data, "Excel.exe"));
                cp.GenerateExecutable = true;
                CompilerResults cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, Probe);
                // A compile error fails the test with the text of the first error.
                Assert.False(cr.Errors.HasErrors, cr.Errors.Count > 0 ? cr.Errors[0].ToString() : "");
                probeExe = cp.OutputAssembly;
            }
            string args = "\"" + probeExe + "\"";
            // Each command is quoted, so a value with spaces, such as map:2: E-Mail Address,
            // reaches the probe as one argument.
            foreach (string c in commands) args += " \"" + c + "\"";
            ProcessStartInfo psi = new ProcessStartInfo("mono", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["MONO_PATH"] = bin;
            // The gm command strips these quotes again before passing the path on as GM_EXE.
            psi.EnvironmentVariables["GMW"] = "\"" + Path.Combine(bin, "gmw.exe") + "\"";
            // Settings, the registry and temp copies stay in the data folder.
            psi.EnvironmentVariables["HOME"] = data;
            psi.EnvironmentVariables["TMPDIR"] = data;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(data, ".config");
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(data, ".local");
            using (Process p = Process.Start(psi))
            {
                // Both pipes are drained at once; a child that fills an unread stderr pipe can
                // block and never exit.
                System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                // After two minutes the probe is killed; the read then ends, and the wait below
                // still gets whatever was printed.
                if (!p.WaitForExit(120000)) p.Kill();
                Assert.True(output.Wait(10000), "Excel did not finish");
                // Lines can keep a trailing carriage return, which Lines strips.
                List<string> lines = new List<string>(output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                // The probe prints any exception a command threw as an ERROR line, so a failed
                // command fails the test here.
                Assert.DoesNotContain(lines, l => l.StartsWith("ERROR"));
                return lines;
            }
        }

        private static List<string> Lines(List<string> lines, string prefix)
        {
            // With prefix "CELL ", the line "CELL London|London|General" plus a carriage return
            // becomes "London|London|General".
            return lines.FindAll(l => l.StartsWith(prefix)).ConvertAll(l => l.Substring(prefix.Length).TrimEnd('\r'));
        }

        /// <summary>
        /// Builds, for example, Crm("RecordObj", "Command", "goto", "Argument", id) into a GMAPI
        /// element with call RecordObj and one data element per name and value pair, then runs it
        /// in this process. Names and values must come in pairs.
        /// </summary>
        private static XmlDocument Crm(string call, params string[] nameValues)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"" + call + "\"/>");
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                XmlElement e = doc.CreateElement("data");
                e.SetAttribute("name", nameValues[i]);
                e.InnerText = nameValues[i + 1];
                doc.DocumentElement.AppendChild(e);
            }
            // The request document is reloaded with the reply, so callers read the answer from the
            // returned document.
            doc.LoadXml(new GoldMine.UIClass().ExecuteCommand(doc.OuterXml));
            return doc;
        }

        private static string Field(XmlDocument reply, string name)
        {
            // Takes the first data element of that name anywhere in the reply; returns null when
            // there is none.
            XmlNode n = reply.SelectSingleNode("//data[@name='" + name + "']");
            return n == null ? null : n.InnerText;
        }

        /// <summary>A workbook in the Excel stand-in: rows of cells from A1 ("a|b|c"), named ranges ("Name=A1:B2").</summary>
        private static Xl.Application Sheet(string[] rows, params string[] names)
        {
            Xl.Application app = new Xl.Application();
            app.NewWorkbook();
            for (int i = 0; i < rows.Length; i++)
            {
                string[] cells = rows[i].Split('|');
                // Cells are set by offsets from the active cell, which is A1 in the new workbook:
                // rows[i] split on | fills row i, with cell j in column j.
                for (int j = 0; j < cells.Length; j++) app.ActiveCell.get_Offset(i, j).Formula = cells[j];
            }
            // Each entry splits on = into the range name and its address, as in Contacts=A1:D2.
            foreach (string n in names) app.ActiveWorkbook.Names.Add(n.Split('=')[0], n.Split('=')[1]);
            return app;
        }

        private static string Workbook(string file, string[] rows, params string[] names)
        {
            // All optional arguments are null; the tests then work from the saved file.
            Sheet(rows, names).ActiveWorkbook.SaveAs(file, null, null, null, null, null, Xl.XlSaveAsAccessMode.xlNoChange, null, null, null, null, null);
            return file;
        }

        private static Xl.Application Open(string file)
        {
            Xl.Application app = new Xl.Application();
            app.Open(file);
            return app;
        }

        private static string Text(string name)
        {
            // The add-in's own message text, so the dialog checks follow whatever the resources
            // say.
            return new RalraVelOfficeResources.GMResources().GetString(name);
        }

        private static string Prop(Xl.Workbook wb, string name)
        {
            // Gives the property's value as a string, such as the CONTSUPP record id under RECNO,
            // or null when no custom property has that name.
            foreach (Microsoft.Office.Core.DocumentProperty p in (Microsoft.Office.Core.DocumentProperties)wb.CustomDocumentProperties)
                if (p.Name == name) return Convert.ToString(p.Value);
            return null;
        }

        private static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        private static object Call(object o, string name, params object[] args)
        {
            // Only non-public instance methods are found, as with GetMappingDict and
            // isExcelFieldNameExportable.
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        /// <summary>The export wizard over a workbook with a third header of spaces, shown as ExcelExport shows it.</summary>
        private static RallaZa.frmExcelImport Wizard(params string[] names)
        {
            // Headers are in row 1 and one data row is in row 2. One=A1:D2 therefore spans all
            // four columns, while Two=C1:D2 spans only the blank header and CITY.
            Xl.Application app = Sheet(new[] { "CONTACT2|CONTACT|  |CITY", "Dan|Delta||Leeds" }, names);
            RallaZa.frmExcelImport f = new RallaZa.frmExcelImport();
            f.App = app;
            f.ActiveWorkbook = app.ActiveWorkbook;
            // The form is shown modeless, so tests click its buttons and read its lists in this
            // process instead of through the probe.
            f.Show();
            return f;
        }

        private static string Screen(Form f)
        {
            // Single also fails the test when no panel, or more than one, is visible.
            return new[] { "pnlWelcome", "pnlRange", "pnlMap", "pnlFinish" }.Single(n => Get<Control>(f, n).Visible);
        }

        private static void Click(Form f, string button)
        {
            Get<Button>(f, button).PerformClick();
        }

        private static string[] Items(Form f, string list)
        {
            return Get<ListBox>(f, list).Items.Cast<object>().Select(o => o.ToString()).ToArray();
        }

        // ---- the jobs ----

        [Fact]
        public void InsertFieldWritesFormulaDateFormulaOrFlatValue()
        {
            StartCrm();
            // The fields land in A1 to A3. Flat is switched on only before the last field, so the
            // first two keep formulas and only &City is written as its value.
            List<string> cells = Lines(Excel("new", "fields", "field:CONTACT1->COMPANY", "down", "field:CONTACT2->UBIRTHDAY", "down", "flat", "field:&City"), "CELL ");
            Assert.Equal("=TRIM(GMMacro(\"CONTACT1->COMPANY\"))|Acme Ltd|General", cells[0]);
            XmlDocument birthday = new XmlDocument();
            // The expected date is the CRM's own answer to the same macro, so the check holds
            // whatever date the sample data has and however the culture writes it.
            birthday.LoadXml(new GoldMine.UIClass().ExecuteCommand("<GMAPI call=\"Macro\">dtoc(CONTACT2->UBIRTHDAY)</GMAPI>"));
            string[] date = cells[1].Split('|');
            Assert.Equal("=GMMacro(\"dtoc(CONTACT2->UBIRTHDAY)\")", date[0]);
            Assert.Equal(birthday.DocumentElement.FirstChild.InnerText, date[1]);
            // The date cell takes the current culture's short date pattern as its number format.
            Assert.Equal(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, date[2]);
            Assert.Equal("London|London|General", cells[2]);
        }

        [Fact]
        public void RecalcAndOpeningAWorkbookFollowTheCurrentContact()
        {
            // Saved while the first contact was current; the CRM then moves to the second.
            string file = Workbook(Path.Combine(data, "stale.xlsx"), new[] { "=TRIM(GMMacro(\"&Company\"))" });
            // Moves the session to the second contact through the API in this process, while no
            // CRM program runs.
            Crm("RecordObj", "Command", "goto", "Argument", "C1MUELL00000002");
            // Without the CRM, the opened workbook keeps the value it was saved with; the single
            // dialog this run raises is answered No.
            Assert.Equal(new[] { "=TRIM(GMMacro(\"&Company\"))|Acme Ltd|General" }, Lines(Excel("say:No", "open:" + file), "CELL "));
            StartCrm();
            // Opening recalculates to the second contact. The goto then moves to the third
            // contact, which the cell shows only after recalc.
            List<string> cells = Lines(Excel("open:" + file, "goto:C1JONES00000003", "cell", "recalc", "cell"), "CELL ");
            // Field 1 of each CELL line is the cell's value.
            Assert.Equal(new[] { "Beta GmbH", "Beta GmbH", "Gamma Inc" }, cells.ConvertAll(c => c.Split('|')[1]));
        }

        [Fact]
        public void SaveAsLinkedWorkbookUnderTheForcedName()
        {
            string ini = Path.Combine(data, "MASTER.ini");
            // With ForceFilename on, savelink asks for no name and saves under Templates/MASTER
            // with a generated one.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("ForceFilename=0", "ForceFilename=1"));
            StartCrm();
            Excel("new", "fields", "field:CONTACT1->COMPANY", "down", "field:&User_Var.Region", "savelink");
            string[] saved = Directory.GetFiles(Path.Combine(data, "Templates", "MASTER"));
            // The first save is named from today's date and the counter 0001, with the extension
            // in upper case.
            Assert.Equal(new[] { DateTime.Now.ToString("yyyyMMdd") + "_0001.XLSX" }, Array.ConvertAll(saved, Path.GetFileName));
            Xl.Application app = Open(saved[0]);
            // The saved copy holds values, not GMMacro formulas: A1 holds the company and A2 the
            // user variable.
            Assert.Equal("Acme Ltd", app.ActiveCell.Formula);
            Assert.Equal("North", app.ActiveCell.get_Offset(1, 0).Formula);
            // RECNO names the CONTSUPP row the save created. It is a link row (RECTYPE L) on the
            // current contact's account, and its LINKEDDOC starts with the saved path followed by
            // a tilde.
            XmlDocument link = Crm("ReadRecord", "TableName", "CONTSUPP", "RecID", Prop(app.ActiveWorkbook, "RECNO"));
            Assert.Equal("A2001010100001SMITH", Field(link, "ACCOUNTNO"));
            Assert.Equal("L", Field(link, "RECTYPE"));
            Assert.StartsWith("Filename=" + saved[0] + "~", Field(link, "LINKEDDOC"));
        }

        [Fact]
        public void SaveAsLinkedWorkbookUnderAChosenName()
        {
            StartCrm();
            string file = Path.Combine(data, "chosen.xlsx");
            // The path is the only say answer. The probe types it into the Save As dialog's
            // editable combo box and clicks Save, and no other dialog opens.
            Assert.Equal(new[] { "DialogForm Save As" }, Lines(Excel("new", "fields", "field:CONTACT1->COMPANY", "say:" + file, "savelink"), "DIALOG "));
            Xl.Workbook wb = Open(file).ActiveWorkbook;
            // The workbook carries SaveLink 1, and its RECNO leads to a CONTSUPP row whose
            // LINKEDDOC starts with this file's path.
            Assert.Equal("1", Prop(wb, "SaveLink"));
            Assert.StartsWith("Filename=" + file + "~", Field(Crm("ReadRecord", "TableName", "CONTSUPP", "RecID", Prop(wb, "RECNO")), "LINKEDDOC"));
        }

        [Fact]
        public void ExportMapsTheNamedRangeUntilJetStopsTheFinish()
        {
            string file = Workbook(Path.Combine(data, "list.xls"), new[] { "COMPANY|CONTACT|E-Mail|CITY", "Delta Ltd|Dan Delta|dan@delta.example|Leeds" }, "Contacts=A1:D2");
            StartCrm();
            // The answers are, in order: next on the welcome screen, Yes to the range-name
            // warning, two mappings (E-Mail is index 2 of the Excel list), next to the finish
            // screen, next again to finish, and OK to the read failure.
            List<string> lines = Excel("open:" + file, "say:next", "say:Yes", "say:map:0:COMPANY", "say:map:2: E-Mail Address", "say:next", "say:next", "say:OK", "export");
            // One named range: Next goes straight to the mapping screen; "E-Mail" is not a plain name, so the wizard asks.
            Assert.Equal(new[] { "frmExcelImport", "MessageBoxForm " + Text("txtInvalidRangeChar"), "frmExcelImport", "frmExcelImport", "frmExcelImport", "frmExcelImport", "MessageBoxForm " + Text("txtCantReadExcel") },
                Lines(lines, "DIALOG ").ConvertAll(d => d.StartsWith("frmExcelImport") ? "frmExcelImport" : d));
            Assert.Equal(new[] { "pnlMap", "pnlMap", "pnlMap", "pnlFinish" }, Lines(lines, "SCREEN "));
            Assert.Contains("lbExcelFields: [COMPANY (Column1)] [CONTACT (Column2)] [E-Mail (Column3)] [CITY (Column4)]", Lines(lines, "LIST "));
            // The Excel side shows the header as E-Mail, while the CRM side keeps the field name
            // with its leading space.
            Assert.Contains("lbMappedFields: [COMPANY<==>COMPANY] [E-Mail<==> E-Mail Address]", Lines(lines, "LIST "));
            // Finish reads the range through Jet (OleDb), which Mono does not have: nothing reaches the CRM.
            XmlDocument found = new XmlDocument();
            found.LoadXml(new GoldMine.UIClass().ExecuteCommand("<GMAPI call=\"SQLSTREAM\">SELECT COMPANY FROM CONTACT1 WHERE COMPANY='Delta Ltd'</GMAPI>"));
            Assert.Equal("0", found.DocumentElement.FirstChild.InnerText);
        }

        [Fact]
        public void SetupShowsTheExcelLayoutAboutShowsAndLaunchStartsTheCrm()
        {
            // No CRM is running, so the first dialog asks to start it and gets No. The preferences
            // from setup get Cancel and About gets OK. Then gm starts the CRM from GMW, and its
            // waiting-to-log-in form stays open until the probe exits.
            List<string> lines = Excel("say:No", "say:Cancel", "say:OK", "new", "setup", "about", "gm");
            Assert.Equal(new[] { "frmAskToStartGM", "frmPrefs", "AboutBox1", "frmWaitingToLogIn" }, Lines(lines, "DIALOG ").ConvertAll(d => d.Split(' ')[0]));
            // In the Excel layout only grpBoxMissing is visible.
            Assert.Equal(new[] { "grpFax False", "grpMergePrefs False", "gbDDESettings False", "grpBoxMissing True" }, Lines(lines, "PREFS "));
            // The CRM that gm started outlives the probe's exit; Dispose ends it.
            Assert.NotEqual(IntPtr.Zero, FindWindowA("GMFrame", null));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void FieldNamesParseIntoUserVariablesDatabaseFieldsAndMacros()
        {
            StartCrm();
            // Each field goes one row further down, and one CELL line comes back per field
            // command.
            List<string> cells = Lines(Excel("new", "fields", "field:gmUVRegion", "down", "field:CONTACT1->COMPANY (Company)", "down", "field:contact1_company", "down",
                "field:Contact2_UBirthday", "down", "field:_Contact", "down", "field:gmCity"), "CELL ");
            // gmUV plus a name becomes a user variable and gm plus a name becomes a plain & macro.
            // A table_field name becomes table->field with its case kept, and a trailing label in
            // brackets is dropped. A CONTACT2 date field is wrapped in dtoc, and _Contact inserts
            // nothing: formula and value stay empty.
            Assert.Equal("=TRIM(GMMacro(\"&User_Var.Region\"))|North|General", cells[0]);
            Assert.Equal("=TRIM(GMMacro(\"CONTACT1->COMPANY\"))|Acme Ltd|General", cells[1]);
            Assert.Equal("=TRIM(GMMacro(\"contact1->company\"))|Acme Ltd|General", cells[2]);
            Assert.StartsWith("=GMMacro(\"dtoc(Contact2->UBirthday)\")", cells[3]);
            Assert.Equal("||General", cells[4]);
            Assert.Equal("=TRIM(GMMacro(\"&City\"))|London|General", cells[5]);
        }

        [Fact]
        public void ExportRefusesOtherFilesNoRangesUnsavedWorkbooksAndNonMasterUsers()
        {
            string list = Workbook(Path.Combine(data, "list.xls"), new[] { "COMPANY" }, "Contacts=A1:A1");
            string bare = Workbook(Path.Combine(data, "bare.xlsx"), new[] { "COMPANY" });
            StartCrm();
            // The five answers go to the five message boxes in order. The new workbook is refused
            // as not an Excel workbook, and bare.xlsx for having no named range. list.xls is
            // unsaved after type:x, and No to the first question ends that export. After logging
            // in as JOE the question comes again; Yes lets the export reach the master-user check,
            // which refuses.
            List<string> lines = Excel("say:OK", "say:OK", "say:No", "say:Yes", "say:OK",
                "new", "export", "open:" + bare, "export", "open:" + list, "type:x", "export", "login:JOE:joe", "export");
            Assert.Equal(new[] { Text("txtNotExcelWorkBook"), Text("txtNoNamedRange"), Text("txtExcelNotSavedQuestion"), Text("txtExcelNotSavedQuestion"), Text("txtNotExcelMaster") },
                Lines(lines, "DIALOG MessageBoxForm "));
            // None of the refusals opens the wizard.
            Assert.DoesNotContain(lines, l => l.StartsWith("DIALOG frmExcelImport"));
        }

        [Fact]
        public void WizardSkipsTheRangeScreenOnlyForASingleNamedRange()
        {
            // With one named range, Next goes straight from welcome to mapping; Back returns to
            // welcome, where Back is disabled.
            using (RallaZa.frmExcelImport f = Wizard("One=A1:D2"))
            {
                Assert.Equal("pnlWelcome", Screen(f));
                Click(f, "btnNext");
                Assert.Equal("pnlMap", Screen(f));
                Click(f, "btnBack");
                Assert.Equal("pnlWelcome", Screen(f));
                Assert.False(Get<Button>(f, "btnBack").Enabled);
            }
            using (RallaZa.frmExcelImport f = Wizard("One=A1:B2", "Two=C1:D2"))
            {
                Click(f, "btnNext");
                Assert.Equal("pnlRange", Screen(f));
                Assert.Equal(new[] { "One", "Two" }, Items(f, "lbRanges"));
                // The first range is preselected.
                Assert.Equal("One", Get<ListBox>(f, "lbRanges").Text);
                Get<ListBox>(f, "lbRanges").Text = "Two";
                Click(f, "btnNext");
                Assert.Equal("pnlMap", Screen(f));
                // Two=C1:D2 holds the blank header and CITY. The blank one is left out, and CITY
                // is numbered Column2, its place within the range.
                Assert.Equal(new[] { "CITY (Column2)" }, Items(f, "lbExcelFields"));
                Click(f, "btnBack");
                Assert.Equal("pnlRange", Screen(f));
                Click(f, "btnBack");
                Assert.Equal("pnlWelcome", Screen(f));
            }
        }

        [Fact]
        public void MappingTakesEachExcelColumnOnceAndKeepsItsRange()
        {
            using (RallaZa.frmExcelImport f = Wizard("One=A1:D2", "Two=C1:D2"))
            {
                // With two ranges, the first Next lands on the range screen, where One stays
                // selected, and the second lands on mapping.
                Click(f, "btnNext");
                Click(f, "btnNext");
                // Blank headers (spaces only) are left out but keep their column number; the CRM's fields follow the two address entries.
                Assert.Equal(new[] { "CONTACT2 (Column1)", "CONTACT (Column2)", "CITY (Column4)" }, Items(f, "lbExcelFields"));
                string[] gm = Items(f, "lbGMFields");
                Assert.Equal(new[] { " E-Mail Address", " Website Address" }, gm.Take(2));
                Assert.Contains("UBIRTHDAY", gm);
                Assert.DoesNotContain("MERGECODES", gm);
                ListBox xl = Get<ListBox>(f, "lbExcelFields"), crm = Get<ListBox>(f, "lbGMFields");
                // Each pair is an Excel list index and a CRM field. The third pair maps CONTACT a
                // second time and adds nothing, which leaves three mappings. The first add also
                // moves both lists on by one entry.
                string[,] maps = { { "0", "CONTACT" }, { "1", "COMPANY" }, { "1", "CITY" }, { "2", " E-Mail Address" } };
                for (int i = 0; i < maps.GetLength(0); i++)
                {
                    xl.SelectedIndex = int.Parse(maps[i, 0]);
                    crm.Text = maps[i, 1];
                    int at = crm.SelectedIndex;
                    Click(f, "btnAddMapping");
                    if (i == 0) Assert.Equal(new[] { 1, at + 1 }, new[] { xl.SelectedIndex, crm.SelectedIndex });
                }
                Assert.Equal(new[] { "CONTACT2<==>CONTACT", "CONTACT<==>COMPANY", "CITY<==> E-Mail Address" }, Items(f, "lbMappedFields"));
                HybridDictionary dict = (HybridDictionary)Call(f, "GetMappingDict");
                // Keyed by the Excel header, the dictionary holds the CRM name with its leading
                // space removed.
                Assert.Equal("E-Mail Address", dict["CITY"]);
                Assert.Equal("COMPANY", dict["CONTACT"]);
                // Of these four names only FIRST_NAME passes. The others start with a digit or an
                // underscore, or contain a hyphen.
                Assert.Equal(new[] { true, false, false, false }, new[] { "FIRST_NAME", "2ndPhone", "E-Mail", "_X" }.Select(n => (bool)Call(f, "isExcelFieldNameExportable", n)));
                // Back to the same range keeps the mappings; another range starts afresh.
                Click(f, "btnBack");
                Click(f, "btnNext");
                Assert.Equal(3, Items(f, "lbMappedFields").Length);
                Click(f, "btnBack");
                Get<ListBox>(f, "lbRanges").Text = "Two";
                Click(f, "btnNext");
                Assert.Empty(Items(f, "lbMappedFields"));
            }
        }
    }
}
