/*
 * Runs the add-in's Word scenarios ("jobs"), each in its own mono process whose program is named
 * WinWord.exe, and checks a few parsing and formatting rules directly in the test process. Word
 * compiles a small launcher once and starts it with this test assembly and a job name. It points
 * GM_DATA, HOME, TMPDIR and the XDG folders at the test's data folder. The launcher calls Job,
 * which invokes the private static method of that name. Each job calls Join to connect a Connect
 * to a new Word Application, drives the add-in's callbacks, then checks document text, custom
 * properties and the CRM tables read back from their .tsv files. A WinForms timer answers dialogs
 * with queued answers and records each question in asked, which the jobs compare in order.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Extensibility;
using Microsoft.Office.Core;
using RallaZa;
using Xunit;
using Wd = Microsoft.Office.Interop.Word;

namespace Tests
{
    // The Word jobs of 002. The add-in tells Word by the program's name, so each job runs in a program named WinWord.exe
    // that calls Job(name): the job joins Connect to the Word stand-in as the host does (OnConnection, GetCustomUI,
    // OnLoad), clicks the callbacks and checks the document and the CRM stand-in's tables. Dialogs are answered in order.
    [Collection("GM_DATA")]
    public class RallaZaWordTests : CrmTests
    {
        /// <summary>
        /// The launcher loads the assembly named by its first argument and runs Job with the
        /// second. Any exception, including a failed Assert inside the job, is written to standard
        /// error and becomes exit code 1, which Word reports. Main is STAThread, as the WinForms
        /// dialogs and timer need.
        /// </summary>
        private const string Probe = "class P { [System.STAThread] static void Main(string[] a) { int rc = 0; try { System.Reflection.Assembly.LoadFrom(a[0])"
            + ".GetType(\"Tests.RallaZaWordTests\").GetMethod(\"Job\").Invoke(null, new object[] { a[1] }); } catch (System.Exception e) { System.Console.Error.WriteLine(e); rc = 1; } System.Environment.Exit(rc); } }";
        /// <summary>
        /// Path of the compiled launcher, built on first use and reused by every test in this
        /// process.
        /// </summary>
        private static string probe;

        public RallaZaWordTests() : base("gm-wd-", 60) { }

        /// <summary>Runs the job in the program named WinWord.exe on this test's data; settings and temp files stay there too.</summary>
        private void Word(string job)
        {
            // Probe is a constant string, so it is interned and is one object process-wide;
            // locking it lets only one test compile the launcher.
            lock (Probe)
            {
                if (probe == null)
                {
                    string dir = Path.Combine(Path.GetTempPath(), "rallaza-wd-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    // Only System.dll is referenced. Everything else is reached by reflection at
                    // run time through LoadFrom and MONO_PATH, so one launcher serves every job.
                    CompilerParameters cp = new CompilerParameters(new[] { "System.dll" }, Path.Combine(dir, "WinWord.exe")) { GenerateExecutable = true };
                    CompilerResults cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, Probe);
                    Assert.False(cr.Errors.HasErrors, cr.Errors.Count > 0 ? cr.Errors[0].ToString() : "");
                    probe = cp.OutputAssembly;
                }
            }
            // The arguments are the launcher, this test assembly's path and the job name.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + probe + "\" \"" + typeof(RallaZaWordTests).Assembly.Location + "\" " + job);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            // The working folder, GM_DATA, HOME and TMPDIR all point at this test's data folder,
            // so settings, temp files and CRM tables never mix between tests.
            psi.WorkingDirectory = data;
            foreach (string v in new[] { "GM_DATA", "HOME", "TMPDIR" }) psi.EnvironmentVariables[v] = data;
            // LaunchSetupAbout later searches the .local folder set here for the saved
            // user.config.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(data, ".config");
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(data, ".local");
            psi.EnvironmentVariables["MONO_PATH"] = bin;
            // The path is stored quoted so it can be placed straight into a mono command line.
            // Merge uses it to run the CRM program, and LaunchSetupAbout uses it as GM_EXE.
            psi.EnvironmentVariables["GMW"] = "\"" + Path.Combine(bin, "gmw.exe") + "\"";
            using (Process p = Process.Start(psi))
            {
                // Standard error is read asynchronously so a chatty job cannot block on a full
                // pipe; the text becomes the failure message.
                System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
                bool ended = p.WaitForExit(180000);
                if (!ended) p.Kill();
                // The message tells a failure from a hang. Standard error is included only if it
                // completes within five seconds.
                Assert.True(ended && p.ExitCode == 0, job + (ended ? " failed: " : " hung: ") + (err.Wait(5000) ? err.Result : ""));
            }
        }

        // ---- the jobs ----

        [Fact]
        public void FieldMenusListMacrosUserVariablesAndCrmFields()
        {
            StartCrm();
            Word("Menus");
        }

        [Fact]
        public void InsertFieldAddsDdeFieldsNumericPictureFlatTextAndSignature()
        {
            StartCrm();
            Word("Insert");
        }

        [Fact]
        public void ClassicMenuListsFieldsInItsComboAndInsertsThePick()
        {
            StartCrm();
            Word("Classic");
        }

        [Fact]
        public void SaveAsTemplateMakesAFormAndUpdateRegistersItsFieldsAgain()
        {
            StartCrm();
            Word("Template");
        }

        [Fact]
        public void SaveAsLinkedDocumentUnderTheForcedName()
        {
            string ini = Path.Combine(data, "MASTER.ini");
            // ForceFilename is switched on in MASTER.ini before the CRM starts, so the link is
            // saved under a generated name with no Save As dialog.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("ForceFilename=0", "ForceFilename=1"));
            StartCrm();
            Word("LinkForced");
        }

        [Fact]
        public void RelinkingToAnotherContactRemovesTheOldLink()
        {
            StartCrm();
            Word("Relink");
        }

        [Fact]
        public void SavingInWordOffersTemplateOrLinkAndUpdatesATemplate()
        {
            StartCrm();
            Word("BeforeSave");
        }

        [Fact]
        public void MergeForOneContactEditsPrintsLinksAndWritesHistory()
        {
            StartCrm();
            Word("MergeOne");
        }

        [Fact]
        public void GroupMergeExportsTheContactsUntilJetStopsIt()
        {
            StartCrm();
            Word("MergeGroup");
        }

        [Fact]
        public void LaunchWaitsForTheCrmSetupStoresEncryptedCredentialsAbout()
        {
            // There is no StartCrm here: the job starts the CRM program itself through OnGM.
            Word("LaunchSetupAbout");
            // Indexing with [0] throws if no user.config was written, so this line also proves the
            // settings were saved.
            string config = Directory.GetFiles(Path.Combine(data, ".local"), "user.config", SearchOption.AllDirectories)[0];
            Assert.Contains("<setting name=\"GMUser\"", File.ReadAllText(config));
            // A user name is stored, but not as the plain text JOE typed into the form.
            Assert.DoesNotContain("JOE", File.ReadAllText(config));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void FieldNamesParseIntoMacros()
        {
            string c2 = Path.Combine(data, "CONTACT2.tsv");
            // Adds a U_SHOE column to CONTACT2: the header line gets the name, and data row i gets
            // "4" followed by i. The first contact therefore holds 41, the value FieldNames
            // expects.
            File.WriteAllLines(c2, File.ReadAllLines(c2).Select((l, i) => l + "\t" + (i == 0 ? "U_SHOE" : "4" + i)));
            StartCrm();
            Word("FieldNames");
        }

        [Fact]
        public void DatesInMergeValuesFollowTheFieldsPicture()
        {
            // Calls the private DetermineIfDateAndFormat(value, field code, field name) by
            // reflection, on a fresh Connect each time.
            MethodInfo m = typeof(Connect).GetMethod("DetermineIfDateAndFormat", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<string, string, string, object> date = (v, code, name) => m.Invoke(new Connect(), new object[] { v, code, name });
            DateTime d = new DateTime(2024, 3, 15);
            // A \@ picture in the code sets the format. WDATE's second argument picks the long
            // date (3), the short date (5), or the short day name, a comma and the short date (7).
            Assert.Equal("2024-03-15", date("20240315", "CONTACT2->UBIRTHDAY \\@ \"yyyy-MM-dd\" \\* MERGEFORMAT", "UBIRTHDAY"));
            Assert.Equal(d.ToLongDateString(), date("20240315", "WDATE(CONTACT2->UBIRTHDAY,3)", "UBIRTHDAY"));
            Assert.Equal(d.ToShortDateString(), date("20240315", "WDATE(CONTACT2->UBIRTHDAY,5)", "UBIRTHDAY"));
            Assert.Equal(d.ToString("ddd") + ", " + d.ToShortDateString(), date("20240315", "WDATE(CONTACT2->UBIRTHDAY,7)", "UBIRTHDAY"));
            // A plain field, or a macro whose value already parses as a DateTime, falls back to
            // the short date.
            Assert.Equal(d.ToShortDateString(), date("20240315", "CONTACT2->UBIRTHDAY", "UBIRTHDAY"));
            Assert.Equal(d.ToShortDateString(), date(d.ToString(), "&Birthday", "&Birthday"));
            // A value that is not a valid yyyyMMdd date (here month 13) or not a date at all comes
            // back unchanged.
            Assert.Equal("20241399", date("20241399", "CONTACT2->UBIRTHDAY", "UBIRTHDAY"));
            Assert.Equal("Acme Ltd", date("Acme Ltd", "&Company", "&Company"));
        }

        [Fact]
        public void LinkTokensAreCutAtTheDelimiterToTheLastOne()
        {
            Connect connect = new Connect();
            // Token numbers start at 1: token 1 is the text before the first "~", and token 2 is
            // the text after it.
            Assert.Equal("Filename=a.doc", connect.GetTokenAt("Filename=a.doc~Sync=1", "~", 1));
            Assert.Equal("Sync=1", connect.GetTokenAt("Filename=a.doc~Sync=1", "~", 2));
        }

        [Fact]
        public void MergeDataParsesFlagsAndKeepsOnlyRecordsThatExist()
        {
            StartCrm();
            Word("MergeData");
        }

        [Fact]
        public void ForcedFileNamesAndPathsFollowTheSettings()
        {
            StartCrm();
            Word("Forced");
        }

        // ---- what runs in the program named WinWord.exe ----

        private static Wd.Application app;
        /// <summary>
        /// State of the job process: the Word Application and Connect set by Join, and one shared
        /// ribbon control for callbacks that need no id or tag.
        /// </summary>
        private static Connect c;
        private static readonly Ctl x = new Ctl();
        /// <summary>
        /// say holds dialog answers in the order the dialogs appear. files holds names handed to
        /// Save As dialogs.
        /// </summary>
        private static readonly Queue<string> say = new Queue<string>(), files = new Queue<string>();
        /// <summary>
        /// asked records each question or form seen. invalidated records each ribbon control id the
        /// add-in refreshes.
        /// </summary>
        private static readonly List<string> asked = new List<string>(), invalidated = new List<string>();
        /// <summary>
        /// Forms already answered, so a dialog that is still closing is never answered twice.
        /// </summary>
        private static readonly HashSet<Form> answered = new HashSet<Form>();
        /// <summary>
        /// Read in the job process, where Word has set GM_DATA to the test's data folder.
        /// </summary>
        private static readonly string gm = Environment.GetEnvironmentVariable("GM_DATA");

        /// <summary>
        /// Callbacks read Tag or Id; Context is always null.
        /// </summary>
        private class Ctl : IRibbonControl { public string Id { get; set; } public string Tag { get; set; } public object Context { get { return null; } } }
        /// <summary>
        /// Only InvalidateControl is recorded, so Menus can check which menus a refresh rebuilds; a
        /// full Invalidate is ignored.
        /// </summary>
        private class Rib : IRibbonUI { public void Invalidate() { } public void InvalidateControl(string id) { invalidated.Add(id); } }

        public static void Job(string name)
        {
            // Only non-public static methods are searched. An unknown name makes GetMethod return
            // null and the call throws, which the launcher reports as a failure.
            typeof(RallaZaWordTests).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        /// <summary>Starts Word of that version with a new document and the add-in; the dialogs get the answers in order.</summary>
        private static void Join(string version, params string[] answers)
        {
            foreach (string a in answers) say.Enqueue(a);
            // A WinForms timer ticks on the message loop, including the loop of a modal dialog, so
            // Answer runs every 100 ms while a dialog is shown.
            Timer t = new Timer { Interval = 100 };
            t.Tick += delegate { Answer(); };
            t.Start();
            // Word's built-in dialogs go through this hook instead of forms. Each title is
            // recorded. Properties gets "Offer" as its first value, which becomes the form's DESC
            // in Template. Any other dialog takes the next queued file name, if there is one.
            // Every dialog returns true as if confirmed.
            Wd.Dialogs.Answer = (title, values) => { asked.Add(title); if (title == "Properties") values[0] = "Offer"; else if (files.Count > 0) values[0] = files.Dequeue(); return true; };
            app = new Wd.Application { Version = version };
            app.Documents.Add("");
            c = new Connect();
            Array custom = new object[0];
            ((IDTExtensibility2)c).OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            ((IDTExtensibility2)c).OnStartupComplete(ref custom);
            // Version 11.0 has no ribbon, so the classic path stops after the startup events.
            // Later versions also fetch the customUI and hand over a ribbon that records
            // invalidations.
            if (version == "11.0") return;
            c.GetCustomUI("Microsoft.Word.Document");
            c.OnLoad(new Rib());
        }

        private static void Answer()
        {
            // Only the topmost open form is handled, and only once its handle exists.
            if (Application.OpenForms.Count == 0) return;
            Form f = Application.OpenForms[Application.OpenForms.Count - 1];
            if (!f.IsHandleCreated || answered.Contains(f)) return;
            // The waiting-to-log-in form is recorded once and left open. It consumes no answer.
            if (f is frmWaitingToLogIn) { if (!asked.Contains("frmWaitingToLogIn")) asked.Add("frmWaitingToLogIn"); return; }
            // Message boxes keep their text in a private msgbox_text field. The recorded entry is
            // that text, otherwise the yes/no form's label, otherwise the form's type name.
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            // Once the queue is empty, every further dialog is cancelled.
            string a = say.Count > 0 ? say.Dequeue() : "Cancel";
            asked.Add(text != null ? (string)text.GetValue(f) : f is frmYesNoWithDontAsk ? ((frmYesNoWithDontAsk)f).lblMessage.Text : f.GetType().Name);
            answered.Add(f);
            // The reply is queued to the form's message loop instead of being set inside the tick.
            // Forms other than the preferences form get the answer parsed as a DialogResult name,
            // so answers there must be names such as Yes, No, OK or Cancel.
            f.BeginInvoke((Action)delegate
            {
                // Records the About box's version line, found as the control whose text starts
                // with the version label.
                if (f is AboutBox1) foreach (Control k in f.Controls) if (k.Text.StartsWith(Text("txtVersion"))) asked.Add(k.Text);
                // The preferences form ignores DialogResult; the answer word drives it. The
                // recorded entry is the user, password and DDE box as the form opened.
                if (f is frmPrefs)
                {
                    frmPrefs p = (frmPrefs)f;
                    asked.Add(p.txtUser.Text + " " + p.txtPass.Text + " " + ((CheckBox)Field(p, "cbUseDDE")).Checked);
                    if (a == "badpath")
                    {
                        // Saving on close with a folder that does not exist keeps the form open.
                        ((RadioButton)Field(p, "rdUseOther")).Checked = true;
                        ((TextBox)Field(p, "txtUsePath")).Text = Path.Combine(gm, "none");
                        p.Close();
                        // Records whether the form is still visible after Close. The CRM path
                        // option is then restored so the closing below succeeds.
                        asked.Add("open " + p.Visible);
                        ((RadioButton)Field(p, "rdUseGM")).Checked = true;
                    }
                    // Any word other than save closes the form as it is, badpath included.
                    if (a != "save") { p.Close(); return; }
                    // save ticks the don't-ask box, enters JOE and joe, ticks DDE and clicks Save.
                    p.chkDontAskMeAgain.Checked = true;
                    p.txtUser.Text = "JOE";
                    p.txtPass.Text = "joe";
                    ((CheckBox)Field(p, "cbUseDDE")).Checked = true;
                    ((Button)Field(p, "btnSave")).PerformClick();
                }
                else f.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), a);
            });
        }

        /// <summary>
        /// Reads a non-public instance field by name. A missing field makes GetField return null
        /// and the read throws.
        /// </summary>
        private static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }
        /// <summary>
        /// Jobs compare against the add-in's resource strings instead of literal texts.
        /// </summary>
        private static string Text(string name) { return new RalraVelOfficeResources.GMResources().GetString(name); }
        private static Ctl Tag(string tag) { return new Ctl { Tag = tag }; }
        private static void Keys(string text) { app.Selection.TypeText(text); }

        private static System.Configuration.ApplicationSettingsBase Settings
        {
            // The add-in's Settings.Default, reached by reflection by type name.
            get { return (System.Configuration.ApplicationSettingsBase)typeof(Connect).Assembly.GetType("RallaZa.Properties.Settings").GetProperty("Default").GetValue(null, null); }
        }

        private static object Setting(string name, object value = null)
        {
            // A null value only reads. Any other value is written to the in-memory settings first
            // and then read back.
            if (value != null) Settings[name] = value;
            return Settings[name];
        }

        private static object Call(string method, params object[] args)
        {
            // Picks the first non-public instance method with this name and argument count whose
            // first parameter is object or exactly the first argument's type. When there are no
            // arguments, or the first is null, the name and count alone decide. Only the first
            // parameter is compared.
            foreach (MethodInfo m in typeof(Connect).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
                if (m.Name == method && m.GetParameters().Length == args.Length && (args.Length == 0 || m.GetParameters()[0].ParameterType == typeof(object) || args[0] == null || m.GetParameters()[0].ParameterType == args[0].GetType()))
                    return m.Invoke(c, args);
            // No match raises MissingMethodException.
            throw new MissingMethodException(method);
        }

        /// <summary>The document's text, with field codes or with field results.</summary>
        private static string Shown(Wd.Document doc, bool codes)
        {
            // Switches the window's field-code view and relies on the document's ToString for the
            // text in that view; the view stays switched afterwards.
            doc.ActiveWindow.View.ShowFieldCodes = codes;
            return doc.ToString();
        }

        private static string Prop(Wd.Document doc, string name)
        {
            // Custom property names are matched case-insensitively. A missing property gives null,
            // which lets jobs wait until RECNO appears.
            foreach (DocumentProperty p in (DocumentProperties)doc.CustomDocumentProperties) if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return Convert.ToString(p.Value);
            return null;
        }

        /// <summary>Rows of a CRM stand-in table, read from its file.</summary>
        private static List<Dictionary<string, string>> Rows(string table)
        {
            // Rereads the file on every call, so rows written by the CRM program are seen. Line
            // one is the header, and short rows get "" for missing columns.
            string[] lines = File.ReadAllLines(Path.Combine(gm, table + ".tsv"));
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            for (int i = 1; i < lines.Length; i++)
            {
                Dictionary<string, string> r = new Dictionary<string, string>();
                string[] cols = lines[0].Split('\t'), v = lines[i].Split('\t');
                for (int j = 0; j < cols.Length; j++) r[cols[j]] = j < v.Length ? v[j] : "";
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>
        /// Row gives null when no row has that RECID, which shows a record was deleted. Macros
        /// lists the MACRO column of one form's FORMFLDS rows, in file order.
        /// </summary>
        private static Dictionary<string, string> Row(string table, string recid) { return Rows(table).Find(r => r["RECID"] == recid); }
        private static List<string> Macros(string formNo) { return Rows("FORMFLDS").FindAll(r => r["FORMID"] == formNo).ConvertAll(r => r["MACRO"]); }

        /// <summary>The letter typed with CRM fields picked from the ribbon menus.</summary>
        private static void Letter()
        {
            // With the first contact current, this text reads "Dear John," then a line holding
            // 2500, as LinkForced checks.
            Keys("Dear ");
            c.addGMDBField(Tag("&Dear"));
            Keys(",\r");
            c.LoadGMFields(x);
            c.addGMDBField(Tag("CONTACT2->UCREDITLIM"));
            Keys("\r");
        }

        /// <summary>A template with a DDEAUTO field per macro, one a line, saved from a Word without the add-in; a macro with a space carries its own switches, or none.</summary>
        private static string MakeTemplate(params string[] macros)
        {
            // A separate Application, never connected to Connect, builds the template. Each line
            // starts with the macro's first word and a colon, which is the label the printout
            // later shows.
            Wd.Application w = new Wd.Application();
            Wd.Document doc = w.Documents.Add("");
            foreach (string m in macros)
            {
                w.Selection.TypeText(m.Split(' ')[0] + ": ");
                // The signature becomes an INCLUDEPICTURE of Sig/MASTER.PNG in the data folder,
                // given as a file URI.
                if (m == "&Signature") doc.Fields.Add(w.Selection.Range, Wd.WdFieldType.wdFieldIncludePicture, "\"" + new Uri(Path.Combine(gm, "Sig", "MASTER.PNG")) + "\"", true);
                else doc.Fields.Add(w.Selection.Range, Wd.WdFieldType.wdFieldDDEAuto, "GOLDMINE DATA " + (m.Contains(" ") ? m : m + " \\* CHARFORMAT \\t"), false);
                w.Selection.TypeText("\r");
            }
            // Saved as letter.dot in the data folder; the full name is returned.
            doc.SaveAs(Path.Combine(gm, "letter.dot"));
            return doc.FullName;
        }

        /// <summary>Has the CRM program post a merge of the template for its current contact; waits until done and no merge runs.</summary>
        private static void Merge(string template, string args, Func<bool> done)
        {
            // Runs the CRM program with --merge and waits up to 30 seconds. The merge then reaches
            // this process on its own.
            Process.Start("mono", Environment.GetEnvironmentVariable("GMW") + " --merge \"" + template + "\" " + args).WaitForExit(30000);
            // The thread list is fetched once by reflection; the same list object is polled until
            // done() holds and no merge thread remains.
            System.Collections.IList running = (System.Collections.IList)typeof(Connect).Assembly.GetType("RallaZa.ThreadHelper").GetField("listThreads").GetValue(null);
            Until(() => done() && running.Count == 0);
        }

        private static void Menus()
        {
            Join("12.0");
            // Each dynamic menu's XML holds one element per item; its tag and label are joined by
            // a space.
            Func<object, List<string>> tags = xml =>
            {
                XmlDocument d = new XmlDocument();
                d.LoadXml((string)xml);
                List<string> l = new List<string>();
                foreach (XmlElement b in d.DocumentElement.ChildNodes) l.Add(b.GetAttribute("tag") + " " + b.GetAttribute("label"));
                return l;
            };
            Assert.Contains("&Company Company", tags(c.LoadContactFields(x)));
            Assert.Contains("&NameAddress Name and Address", tags(c.LoadAddressFields(x)));
            Assert.Contains("&Signature Your Signature", tags(c.LoadOtherFields(x)));
            // User variables come in file order. The label repeats the name with && and adds the
            // value in parentheses.
            Assert.Equal(new[] { "&User_Var.REGION &&User_Var.REGION  (North)", "&User_Var.DEPT &&User_Var.DEPT  (Sales)" }, tags(c.LoadGMUserVars(x)));
            List<string> fields = tags(c.LoadGMFields(x));
            Assert.Equal(19, fields.Count);
            Assert.Equal("CONTACT1->ADDRESS1 Address 1 (CONTACT1->ADDRESS1)", fields[0]);
            Assert.Contains("CONTACT2->UCREDITLIM Credit Limit (CONTACT2->UCREDITLIM)", fields);
            invalidated.Clear();
            // A refresh invalidates the user-variable menu, then the field menu, and nothing else.
            c.On2007Refresh(x);
            Assert.Equal(new[] { "dmGMUserVars", "dmGMFields" }, invalidated);
        }

        private static void Insert()
        {
            Join("12.0");
            c.LoadGMFields(x);
            c.addGMDBField(Tag("&Contact"));
            Keys(" ");
            c.addGMDBField(Tag("CONTACT2->UCREDITLIM"));
            Keys(" ");
            c.getMacroField(x, "gmCompany", 1);
            Keys(" ");
            c.addGMDBField(Tag("&Signature"));
            c.onTbFlat(x, true);
            c.addGMDBField(Tag("&City"));
            c.onTbFlat(x, false);
            Setting("UseDDE", true);
            c.addGMDBField(Tag("&Dear"));
            Wd.Document doc = app.ActiveDocument;
            // The expected codes trace each insert. &Contact gives DDEAUTO with CHARFORMAT and \t.
            // The numeric CONTACT2 field gets a \# "#.##" picture. gmCompany maps to &Company.
            // &Signature becomes an INCLUDEPICTURE of the user's signature file. In flat mode,
            // &City is typed as its value, London. With UseDDE on, &Dear is a DDE field without
            // \t.
            Assert.Equal("{ DDEAUTO GOLDMINE DATA &Contact \\* CHARFORMAT \\t } { DDEAUTO GOLDMINE DATA CONTACT2->UCREDITLIM \\# \"#.##\" \\t } "
                + "{ DDEAUTO GOLDMINE DATA &Company \\* CHARFORMAT \\t } { INCLUDEPICTURE \"" + new Uri(Path.Combine(gm, "Sig", "MASTER.PNG")) + "\" }London"
                + "{ DDE GOLDMINE DATA &Dear \\* CHARFORMAT }", Shown(doc, true));
            // With codes hidden, each field shows its value and the picture adds no text.
            Assert.Equal("John Smith 2500 Acme Ltd LondonJohn", Shown(doc, false));
        }

        private static void Classic()
        {
            // Version 11.0 takes the classic menu path: there is no ribbon, and a popup is added
            // to the menu bar.
            Join("11.0");
            CommandBarPopup menu = (CommandBarPopup)app.CommandBars.ActiveMenuBar.Controls[1];
            Assert.Equal("&GoldMine", menu.Caption);
            CommandBarControl insert = menu.Controls.Cast<CommandBarControl>().First(k => k.Caption == Text("txtFieldsControlCaption"));
            CommandBarControl flat = menu.Controls.Cast<CommandBarControl>().First(k => k.Caption == Text("txtFieldDynamic"));
            insert.Execute();
            // Running the insert item shows a command bar that holds the field combo box.
            CommandBar bar = app.CommandBars.Cast<CommandBar>().First(b => b.Controls.Cast<CommandBarControl>().Any(k => k is CommandBarComboBox));
            CommandBarComboBox combo = bar.Controls.Cast<CommandBarControl>().OfType<CommandBarComboBox>().First();
            Assert.Equal(Text("txtChooseGMField"), combo.Text);
            // Section headers start with an underscore. Items are indented ten spaces, and fields
            // show their caption in parentheses.
            Assert.Equal("_" + Text("txtUserDataHeader"), combo.Items[0]);
            Assert.Contains("          &User_Var.REGION", combo.Items);
            Assert.Contains("          CONTACT2->UCREDITLIM (Credit Limit)", combo.Items);
            int listed = combo.Items.Count;
            bar.Controls.Cast<CommandBarControl>().First(k => k.Caption == Text("txtRefresh")).Execute();
            // Refresh rebuilds the list without adding duplicates.
            Assert.Equal(listed, combo.Items.Count);
            // A header pick inserts nothing, which is why two spaces end up between the two
            // fields.
            foreach (string pick in new[] { "          &Contact (Contact)", "_" + Text("txtAddressHeader"), "          CONTACT2->UCREDITLIM (Credit Limit)" })
            {
                combo.Text = pick;
                combo.Execute();
                Keys(" ");
            }
            flat.Execute();
            // Once flat mode is on, the toggle shows the flat-text caption, and &City is then
            // typed as London.
            Assert.Equal(Text("txtFieldFlat"), flat.Caption);
            combo.Text = "          &City (City)";
            combo.Execute();
            Assert.Equal("{ DDEAUTO GOLDMINE DATA &Contact \\* CHARFORMAT \\t }  { DDEAUTO GOLDMINE DATA CONTACT2->UCREDITLIM \\# \"#.##\" \\t } London", Shown(app.ActiveDocument, true));
        }

        private static void Template()
        {
            Join("12.0", "Yes");
            Letter();
            c.SaveAsGMTemplate(x);
            Wd.Document doc = app.ActiveDocument;
            // The dialogs, in order: Properties (answered Offer by the hook), Save As, then the
            // force-printer question, answered Yes.
            Assert.Equal(new[] { "Properties", "Save As", Text("txtForcePrinter") }, asked);
            // No file name is queued, so Save As keeps its name and the form lands in the user's
            // template folder.
            Assert.Equal(Path.Combine(gm, "Templates", "MASTER", "Document1.doc"), doc.FullName);
            Assert.Equal("Stand-in printer", Prop(doc, "MergePrinter"));
            string form = Prop(doc, "FormNo");
            Assert.Equal("Word.Document.8|" + doc.FullName + "|Offer", Row("FORMS", form)["APPNAME"] + "|" + Row("FORMS", form)["TEMPLATE"] + "|" + Row("FORMS", form)["DESC"]);
            // FORMFLDS lists the letter's macros in order, with &Dear upper-cased, followed by
            // &Fax, &Contact, &Company and &AccountNo.
            Assert.Equal(new[] { "&DEAR", "CONTACT2->UCREDITLIM", "&Fax", "&Contact", "&Company", "&AccountNo" }, Macros(form));
            Assert.True(doc.Saved);
            app.Selection.EndKey(Wd.WdUnits.wdStory);
            c.addGMDBField(Tag("&City"));
            // Protection is set first so the check can show UpdateGMTemplate puts the same
            // protection back.
            doc.Protect(Wd.WdProtectionType.wdAllowOnlyReading);
            c.UpdateGMTemplate(x);
            Assert.Equal(Wd.WdProtectionType.wdAllowOnlyReading, doc.ProtectionType);
            // &CITY goes after the letter's own fields and before the added ones, and the saved
            // file contains the new field.
            Assert.Equal(new[] { "&DEAR", "CONTACT2->UCREDITLIM", "&CITY", "&Fax", "&Contact", "&Company", "&AccountNo" }, Macros(form));
            Assert.Contains("GOLDMINE DATA &City", File.ReadAllText(doc.FullName));
        }

        private static void LinkForced()
        {
            Join("12.0", "OK");
            Letter();
            c.SaveLinkDoc(x);
            Wd.Document doc = app.ActiveDocument;
            // The forced name is the day as yyyyMMdd plus a counter starting at 0001, with
            // upper-case .DOCX for version 12.0, in the MASTER template folder.
            string file = Path.Combine(gm, "Templates", "MASTER", DateTime.Now.ToString("yyyyMMdd") + "_0001.DOCX");
            // Only the saved-as notice appears; there is no Save As dialog.
            Assert.Equal(new[] { Text("txtFileSavedAs") }, asked);
            Assert.Equal(file, doc.FullName);
            Assert.Equal("Dear John,\r2500\r", Shown(app.Documents.Open(file), true));
            Dictionary<string, string> link = Row("CONTSUPP", Prop(doc, "RECNO"));
            // LINKEDDOC starts with Filename= and the path, followed by more ~-separated tokens.
            Assert.Equal("A2001010100001SMITH L", link["ACCOUNTNO"] + " " + link["RECTYPE"]);
            Assert.StartsWith("Filename=" + file + "~", link["LINKEDDOC"]);
        }

        private static void Relink()
        {
            string template = MakeTemplate("&Dear");
            Join("12.0", "Yes", "Yes");
            files.Enqueue(Path.Combine(gm, "smith.doc"));
            // As the checks show, Action 1 with this flag saves the merge to the queued name and
            // links it to the current contact. The job waits until the active document carries
            // RECNO.
            Merge(template, "--Action=1 --Flag=1000000", () => app.Documents.Count > 0 && Prop(app.ActiveDocument, "RECNO") != null);
            string old = Prop(app.ActiveDocument, "RECNO");
            Assert.StartsWith("Filename=" + Path.Combine(gm, "smith.doc"), Row("CONTSUPP", old)["LINKEDDOC"]);
            // Moves the CRM's current record through its API, so the next link goes to that
            // contact.
            new GoldMine.UIClass().ExecuteCommand("<GMAPI call=\"RecordObj\"><data name=\"Command\">goto</data><data name=\"Argument\">C1JONES00000003</data></GMAPI>");
            files.Enqueue(Path.Combine(gm, "jones.doc"));
            c.SaveLinkDoc(x);
            // The merge asks template-or-save and then Save As. SaveLinkDoc warns about the
            // different contact and then asks Save As. The two Yes answers go to the two
            // questions.
            Assert.Equal(new[] { Text("txtTemplateOrSaveAs"), "Save As", Text("txtDiffContactLink"), "Save As" }, asked);
            // Relinking removes the old contact's CONTSUPP row.
            Assert.Null(Row("CONTSUPP", old));
            Dictionary<string, string> link = Row("CONTSUPP", Prop(app.ActiveDocument, "RECNO"));
            Assert.Equal("A2001010100003JONES", link["ACCOUNTNO"]);
            Assert.StartsWith("Filename=" + Path.Combine(gm, "jones.doc") + "~", link["LINKEDDOC"]);
        }

        private static void BeforeSave()
        {
            // The answers, in order: save as template (Yes), force printer (No), then for the
            // second letter template (No) and link (Yes), then for the third letter Cancel.
            Join("12.0", "Yes", "No", "No", "Yes", "Cancel");
            Letter();
            app.ActiveDocument.Save();
            string form = Prop(app.ActiveDocument, "FormNo");
            Assert.True(File.Exists(app.ActiveDocument.FullName));
            c.addGMDBField(Tag("&City"));
            // Saving an existing form asks nothing and updates its FORMFLDS.
            app.ActiveDocument.Save();
            Assert.Contains("&CITY", Macros(form));
            app.Documents.Add("");
            Letter();
            app.ActiveDocument.Save();
            Assert.Equal("A2001010100001SMITH", Row("CONTSUPP", Prop(app.ActiveDocument, "RECNO"))["ACCOUNTNO"]);
            app.Documents.Add("");
            Letter();
            app.ActiveDocument.Save();
            // Cancel on the question stops the save, so the third letter stays unsaved.
            Assert.False(app.ActiveDocument.Saved);
            Assert.Equal(new[] { Text("txtSaveAsTemplateOnSave"), "Properties", "Save As", Text("txtForcePrinter"),
                Text("txtSaveAsTemplateOnSave"), Text("txtSaveAsLinkOnSave"), "Save As", Text("txtSaveAsTemplateOnSave") }, asked);
        }

        private static void MergeOne()
        {
            string template = MakeTemplate("&Dear", "CONTACT2->UCREDITLIM", "&CityStateZip", "&Company ", "LOWER(CONTACT1->ACCOUNTNO)", "CONTACT2->UBIRTHDAY \\@ \"yyyy-MM-dd\"", "&Signature");
            Join("12.0", "Yes", "Yes");
            // Blank documents left open are closed before the template opens.
            app.Documents.Add("");
            string[] printed = null;
            // Action 2 prints. The job waits for a printout file listing the printer, followed by
            // each line with its merged value.
            Merge(template, "--Action=2", () => (printed = Directory.GetFiles(gm, "*.printout.txt", SearchOption.AllDirectories)).Length > 0);
            // The blank document is gone; only the merged one stays open.
            Assert.Equal(1, app.Documents.Count);
            // The numeric field prints with two decimals, LOWER gives the lower-case account
            // number, the birthday follows its \@ picture, and the signature line shows no text.
            Assert.Equal("Printer: Stand-in printer\n\n&Dear: John\nCONTACT2->UCREDITLIM: 2500.00\n&CityStateZip: London, SW1A 1AA\n&Company: Acme Ltd\n"
                + "LOWER(CONTACT1->ACCOUNTNO): a2001010100001smith\nCONTACT2->UBIRTHDAY: 1970-03-12\n&Signature: \n\n\n\f", File.ReadAllText(printed[0]).Replace("\r", ""));
            files.Enqueue(Path.Combine(gm, "linked.doc"));
            Merge(template, "--Action=1 --Flag=1000000", () => File.Exists(Path.Combine(gm, "linked.doc")));
            Assert.Equal("A2001010100001SMITH", Row("CONTSUPP", Prop(app.ActiveDocument, "RECNO"))["ACCOUNTNO"]);
            int history = Rows("CONTHIST").Count;
            // This flag writes a history row instead. Its REF is the template's file name with the
            // contact name in parentheses.
            Merge(template, "--Action=1 --Flag=0100000", () => Rows("CONTHIST").Count > history);
            Dictionary<string, string> h = Rows("CONTHIST")[history];
            Assert.Equal("A2001010100001SMITH FORM LNK letter.dot(John Smith)", h["ACCOUNTNO"] + " " + h["ACTVCODE"] + " " + h["RESULTCODE"] + " " + h["REF"]);
            int open = app.Documents.Count;
            files.Enqueue(Path.Combine(gm, "edited.doc"));
            // Action 4 edits. The number of open documents stays the same, and the saved file
            // holds values as text plus the signature picture's path.
            Merge(template, "--Action=4 --Flag=1000000", () => File.Exists(Path.Combine(gm, "edited.doc")));
            Assert.Equal(open, app.Documents.Count);
            Assert.Contains("&Dear: John\r", Shown(app.Documents.Open(Path.Combine(gm, "edited.doc")), true));
            Assert.Contains("\nI\t0\t" + Path.Combine(gm, "Sig", "MASTER.PNG") + "\n", File.ReadAllText(Path.Combine(gm, "edited.doc")));
            // Both Yes answers go to the template-or-save questions of the two saving merges.
            Assert.Equal(new[] { Text("txtTemplateOrSaveAs"), "Save As", Text("txtTemplateOrSaveAs"), "Save As" }, asked);
        }

        private static void MergeGroup()
        {
            string template = MakeTemplate("&Dear", "&Company", "CONTACT1->CITY", "CITY");
            Join("12.0");
            string[] dbf = null;
            // Range 2 merges a group. The job waits for the exported GM*.DBF file.
            Merge(template, "--Action=2 --Range=2", () => (dbf = Directory.GetFiles(gm, "GM*.DBF")).Length > 0);
            // Bytes 4 to 7 of a DBF header hold the record count: three contacts were exported.
            Assert.Equal(3, BitConverter.ToInt32(File.ReadAllBytes(dbf[0]), 4));
            Wd.Document doc = app.ActiveDocument;
            // A group merge registers the form's fields with &Contact, &Company and &AccountNo
            // first, then the template's macros, with &Dear upper-cased.
            Assert.Equal(new[] { "&Contact", "&Company", "&AccountNo", "&DEAR", "CONTACT1->CITY", "CITY" }, Macros(Prop(doc, "FormNo")));
            // The next step builds a Jet database from the export (ADOX, OleDb): there is none here, so the merge ends.
            Assert.Empty(Directory.GetFiles(gm, "*.mdb"));
            // The template's fields stay in the document, and no dialog was shown.
            Assert.Contains("{ DDEAUTO GOLDMINE DATA &Dear", Shown(doc, true));
            Assert.Empty(asked);
        }

        private static void LaunchSetupAbout()
        {
            // GM_EXE names the CRM program, as the registry names a COM server's program: making the API objects starts it.
            Environment.SetEnvironmentVariable("GM_EXE", Environment.GetEnvironmentVariable("GMW").Trim('"'));
            // The answers, in order: the start question (No), three preferences forms (save,
            // Cancel, badpath), the save-changes and invalid-path questions raised by the badpath
            // close (Yes, OK), and the About box (OK). The waiting form takes none.
            Join("12.0", "No", "save", "Cancel", "badpath", "Yes", "OK", "OK");
            c.OnGM(x);
            // A window of class GMFrame exists, so the CRM program was started.
            Assert.NotEqual(IntPtr.Zero, FindWindowA("GMFrame", null));
            Assert.Equal(true, typeof(Connect).Assembly.GetType("RallaZa.ThreadHelper").GetField("IsListenerRegistered").GetValue(null));
            c.onSetup(x);
            // The stored user is not the plain text typed into the form.
            Assert.NotEqual("JOE", Setting("GMUser"));
            Assert.NotEmpty((string)Setting("GMUser"));
            // Reload rereads the settings from disk, which proves DontAsk was saved.
            Settings.Reload();
            Assert.Equal(true, Setting("DontAsk"));
            c.onSetup(x);
            c.onSetup(x);
            c.onAbout(x);
            Assert.Equal(new[] { Text("txtFrmStartGMQuestion"), "frmWaitingToLogIn", "frmPrefs", "  False", "frmPrefs", "JOE joe True", "frmPrefs", "JOE joe True",
                Text("txtSettingsChangedSave"), Text("txtCustomPathInvalid"), "open True", "AboutBox1",
                Text("txtVersion") + " " + typeof(Connect).Assembly.GetName().Version }, asked);
        }

        private static void FieldNames()
        {
            Join("12.0");
            // Tags in many spellings: ribbon ids, names with captions, underscore forms, indented
            // combo items, a section header and the placeholder text.
            foreach (string tag in new[] { "gmUVRegion", "CONTACT1->COMPANY (Company)", "contact1_city", "CONTACT2_UINTEREST", "gmPhone1", "          &Contact (Contact)",
                "_" + Text("txtContacDataHeader"), Text("txtChooseGMField"), "&User_Var.Dept", "CONTACT2_U_SHOE", "CONTACT2->U_SHOE (Shoe size)" })
            {
                c.addGMDBField(Tag(tag));
                Keys("|");
            }
            List<string> codes = new List<string>();
            foreach (Wd.Field f in app.ActiveDocument.Fields) codes.Add(f.Code.Text);
            // The header and the placeholder insert no field, so eleven tags give nine fields.
            // Case is kept as given (contact1->city), while an underscore between table and field
            // becomes ->.
            Assert.Equal(new[] { "&User_Var.Region", "CONTACT1->COMPANY", "contact1->city", "CONTACT2->UINTEREST", "&Phone1", "&Contact", "&User_Var.Dept", "CONTACT2->U_SHOE", "CONTACT2->U_SHOE" },
                codes.ConvertAll(s => s.Substring(" DDEAUTO GOLDMINE DATA ".Length, s.IndexOf(" \\") - " DDEAUTO GOLDMINE DATA ".Length)));
            // The two empty slots come from the header and the placeholder; the U_SHOE value 41
            // comes from the column added by the test.
            Assert.Equal("North|Acme Ltd|London|Hardware|+44 20 7946 0101|John Smith|||Sales|41|41|", Shown(app.ActiveDocument, false));
            // A merge edit unlinks every CRM field of a range into its text.
            app.Selection.HomeKey(Wd.WdUnits.wdStory);
            app.Selection.EndKey(Wd.WdUnits.wdStory, Wd.WdMovementType.wdExtend);
            // Calls the private GenericUnlinkFields with the whole document selected and the
            // merge-edit action.
            Call("GenericUnlinkFields", app.Selection, FormActionType.MergeEdit);
            Assert.Equal(0, app.ActiveDocument.Fields.Count);
            // With no fields left, the codes view shows the same text the results did.
            Assert.Equal("North|Acme Ltd|London|Hardware|+44 20 7946 0101|John Smith|||Sales|41|41|", Shown(app.ActiveDocument, true));
        }

        private static void MergeData()
        {
            Join("12.0");
            // Wraps the elements in a MergeDoc GMAPI event and parses them with the private
            // GetMergeData.
            Func<string, MergeData> parse = xml => (MergeData)Call("GetMergeData", "<GMAPI event=\"MergeDoc\">" + xml + "</GMAPI>");
            MergeData m = parse("<Action>2</Action><Range>1</Range><Scope>1</Scope><File> a.dot </File><Flag>0110000</Flag><HistRecID>CSSMITHLINK0006</HistRecID>");
            // Action 2 reads as Print and Scope 1 as Additional. The file name is trimmed. Flag
            // 0110000 gives link False, history True, hot link True and running False.
            Assert.Equal("Print Additional a.dot False True True False", m.iAction + " " + m.iScope + " " + m.sGMFile + " " + m.bGMLinkToDoc + " " + m.bGMSaveHist + " " + m.bGMAllowHotLink + " " + m.bGMAPRunning);
            // The given HistRecID ends up in sLinkRecID, and sHistRecID stays empty.
            Assert.Equal("CSSMITHLINK0006|", m.sLinkRecID + "|" + m.sHistRecID);
            m = parse("<Action>3</Action><Flag>1</Flag><LinkRecID>NOSUCHRECORD001</LinkRecID><HistRecID>CHSMITH00000001</HistRecID>");
            // A LinkRecID with no CONTSUPP row is dropped. Action 3 reads as Fax, Range defaults
            // to ThisContact, the fax number comes from the contact, and the HistRecID is kept.
            Assert.Equal("Fax ThisContact True False +44 20 7946 0102 |CHSMITH00000001", m.iAction + " " + m.iRange + " " + m.bGMLinkToDoc + " " + m.bGMSaveHist + " " + m.sFaxNo + " " + m.sLinkRecID + "|" + m.sHistRecID);
            m = parse("<Action>5</Action><Range>2</Range><LinkRecID>CSJONESEVE00004</LinkRecID>");
            // Under Action 5 the given link id is cleared and its CONTSUPP row deleted.
            Assert.Equal("", m.sLinkRecID);
            Assert.Null(Row("CONTSUPP", "CSJONESEVE00004"));
            m = parse("<Action>2</Action><Flag>1000001</Flag><LinkRecID>CSSMITHLINK0006</LinkRecID>");
            // Flag 1000001 turns linking off and also deletes the given link row.
            Assert.Equal("False ", m.bGMLinkToDoc + " " + m.sLinkRecID);
            Assert.Null(Row("CONTSUPP", "CSSMITHLINK0006"));
            // Cut-off XML gives an Unknown action instead of an exception.
            Assert.Equal(FormActionType.Unknown, parse("<Action>2").iAction);
        }

        private static void Forced()
        {
            Join("12.0");
            string mine = Path.Combine(gm, "Templates", "MASTER") + "/";
            // With the default location, the forced path is the user's MASTER folder under
            // Templates with a trailing slash, and the folder is created if missing.
            Assert.Equal(mine, Call("GetForcedPath"));
            Assert.True(Directory.Exists(mine));
            Setting("FileLocIndex", 1);
            // FileLocIndex 1 uses the data folder itself, and 2 uses FileLocation.
            Assert.Equal(gm + "/", Call("GetForcedPath"));
            Directory.CreateDirectory(Path.Combine(gm, "mine"));
            Setting("FileLocIndex", 2);
            Setting("FileLocation", Path.Combine(gm, "mine"));
            Assert.Equal(Path.Combine(gm, "mine") + "/", Call("GetForcedPath"));
            string day = DateTime.Now.ToString("yyyyMMdd");
            // With no Title, the name is the day followed by _0001.DOCX.
            Assert.Equal(day + "_0001.DOCX", Call("GetForcedFileName", mine, true));
            ((DocumentProperties)app.ActiveDocument.BuiltInDocumentProperties).Item("Title").Value = "Offer";
            File.WriteAllText(mine + "Offer_" + day + "_0001.DOCX", "");
            // With a Title, the name gets a Title_ prefix and skips taken numbers: 0001 exists, so
            // 0002 is used.
            Assert.Equal("Offer_" + day + "_0002.DOCX", Call("GetForcedFileName", mine, true));
            // Passing false leaves the title out of the name.
            Assert.Equal(day + "_0001.DOCX", Call("GetForcedFileName", mine, false));
            app.Version = "11.0";
            // Version 11.0 uses .DOC. The counter is back at 0001 because only the .DOCX file
            // exists.
            Assert.Equal("Offer_" + day + "_0001.DOC", Call("GetForcedFileName", mine, true));
        }
    }
}
