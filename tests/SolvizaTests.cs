/*
 * Runs the frmCinstaller wizard end to end on its own STA thread, then reads back the
 * tab-separated table files it changed. Each test gets a fresh temporary data folder holding a
 * copy of the sample data and the zipped sample package, and that folder is named by GM_DATA.
 * Dispose deletes the folder. Run shows the form, selects a template and presses Next before
 * handing the form to the test's steps. While it runs, a timer on the same thread closes every
 * other form and records its text in messages. Install drives the later panels, and Rows and Row
 * parse the result tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using SOLVIZA;
using Xunit;

namespace Tests
{
    // Drives the installer wizard against the CRM stand-in. Tests that set GM_DATA share the collection.
    [Collection("GM_DATA")]
    public class SolvizaTests : IDisposable
    {
        /// <summary>
        /// Per-test data folder; every table file and package path below is resolved against it.
        /// </summary>
        readonly string data;
        /// <summary>
        /// Texts of the dialogs closed by the timer in Run, in the order they were closed.
        /// </summary>
        readonly List<string> messages = new List<string>();

        public SolvizaTests()
        {
            string src = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output one directory at a time until it reaches the folder
            // that contains 003_SOLVIZA.
            while (!Directory.Exists(Path.Combine(src, "003_SOLVIZA")))
                src = Path.GetDirectoryName(src.TrimEnd('/', '\\'));
            // A GUID suffix keeps concurrent or leftover runs from sharing a folder.
            data = Path.Combine(Path.GetTempPath(), "gm-solviza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            foreach (string f in Directory.GetFiles(Path.Combine(src, "stubs", "GoldMine", "SampleData")))
                File.Copy(f, Path.Combine(data, Path.GetFileName(f)));
            // GM_DATA is process-wide, which is why the class joins the GM_DATA collection so
            // these tests do not run in parallel with others that set it.
            Environment.SetEnvironmentVariable("GM_DATA", data);
            // The package goes into the CRM's program folder (&ExeDir), where the wizard looks for it.
            new FastZip().CreateZip(Path.Combine(data, "Sample.gm"), Path.Combine(src, "003_SOLVIZA", "sample"), true, null);
        }

        public void Dispose()
        {
            // Recursive delete also removes the packages and backups the tests created.
            Directory.Delete(data, true);
        }

        static T Get<T>(Form form, string name) where T : Control
        {
            // Searches nested containers as well and takes the first match; an unknown name throws
            // because the array is empty.
            return (T)form.Controls.Find(name, true)[0];
        }

        static void Wait(Func<bool> done)
        {
            // Polls every 20 ms for up to 30 seconds, pumping messages so the wizard's own thread
            // keeps running. The final check fails the test if the condition never became true.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        // Runs the wizard on a thread of its own, choosing the template; message boxes are closed and their texts kept.
        void Run(string template, Action<frmCinstaller> steps)
        {
            Exception error = null;
            Thread t = new Thread(delegate ()
            {
                try
                {
                    // A Windows Forms timer fires on this thread's message loop, so it also ticks
                    // while a modal message box is open and blocking the steps.
                    System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
                    closer.Interval = 50;
                    closer.Tick += delegate
                    {
                        // Copies OpenForms first because closing a form changes the collection
                        // during enumeration.
                        List<Form> open = new List<Form>();
                        foreach (Form f in Application.OpenForms)
                            open.Add(f);
                        foreach (Form f in open)
                        {
                            if (f is frmCinstaller) continue;
                            // Reads the private msgbox_text field when the dialog type has one;
                            // otherwise the form's title is recorded.
                            FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            messages.Add(fi != null ? (string)fi.GetValue(f) : f.Text);
                            f.Close();
                        }
                    };
                    closer.Start();
                    frmCinstaller form = new frmCinstaller();
                    form.Show();
                    ComboBox cmb = Get<ComboBox>(form, "cmbTemplateLists");
                    cmb.SelectedItem = template;
                    // Setting an item that is not in the list leaves nothing selected, so this
                    // fails early for an unknown template name.
                    Assert.Equal(template, cmb.SelectedItem);
                    Get<Button>(form, "btnNext").PerformClick();
                    steps(form);
                    form.Close();
                    closer.Stop();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // Windows Forms controls need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The wizard gets 90 seconds. An exception caught on its thread is rethrown here
            // wrapped, so assertion failures inside steps reach the test runner.
            Assert.True(t.Join(90000), "the wizard hung");
            if (error != null)
                throw new Exception("wizard", error);
        }

        // Checks the named additions (and deletions), types YES and waits for the finish panel.
        void Install(frmCinstaller form, string[] additions, string[] deletions)
        {
            // This Next moves to the options panel, after Run's Next has already left the template
            // choice.
            Get<Button>(form, "btnNext").PerformClick();
            CheckedListBox add = Get<CheckedListBox>(form, "clAdditions"), del = Get<CheckedListBox>(form, "clDeletions");
            // Names must match the item text exactly, including any trailing space; an unmatched
            // name gives index -1 and SetItemChecked throws.
            foreach (string s in additions)
                add.SetItemChecked(add.Items.IndexOf(s), true);
            foreach (string s in deletions)
                del.SetItemChecked(del.Items.IndexOf(s), true);
            Get<Button>(form, "btnNext").PerformClick();
            // YES in the backup box is what lets the last Next start the install.
            Get<TextBox>(form, "txtBackup").Text = "YES";
            Get<Button>(form, "btnNext").PerformClick();
            // The install is finished when the Cancel button's caption has become Finish.
            Wait(delegate { return Get<Button>(form, "btnCancel").Text == "Finish"; });
        }

        List<Dictionary<string, string>> Rows(string table)
        {
            // The first line is the header, so data rows start at index 1.
            string[] lines = File.ReadAllLines(Path.Combine(data, table + ".tsv"));
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] v = lines[i].Split('\t');
                Dictionary<string, string> r = new Dictionary<string, string>();
                foreach (string c in lines[0].Split('\t'))
                    r[c] = v[r.Count];
                rows.Add(r);
            }
            return rows;
        }

        Dictionary<string, string> Row(string table, string field, string value)
        {
            // Returns null when no row has that value in the field.
            return Rows(table).Find(delegate (Dictionary<string, string> r) { return r[field] == value; });
        }

        [Fact]
        public void RowSectionsGoIntoTheirTablesAfterTheDeletions()
        {
            // Seeds one mail row whose MAILREF matches a template in the package, to show that it
            // gets replaced.
            File.WriteAllText(Path.Combine(data, "MAILBOX.tsv"), "MAILREF\tRFC822\tRECID\nLead Follow-up\tSubject: old\tMB0000000000001\n");
            Run("Sample", delegate (frmCinstaller form)
            {
                Assert.Equal("Sample Customization", Get<Label>(form, "lbMainTitle").Text);
                // The options list offers 12 additions for this package.
                Assert.Equal(12, Get<CheckedListBox>(form, "clAdditions").Items.Count);
                Install(form, new string[] { "Fields ", "F2 Lookups ", "E-Mail Templates ", "InfoCenter(tm) ", "Automated Processes(tm) ", "Filters ", "Import/Export Profiles ", "Scripts " }, new string[] { "F2 Lookups" });
            });
            // The old lookups were deleted before the new ones were added.
            Assert.Equal(new string[] { "Trade Show", "Web Site" }, Rows("LOOKUP").ConvertAll(delegate (Dictionary<string, string> r) { return r["ENTRY"]; }));
            // The field definition added by the package has type N.
            Assert.Equal("N", Row("CONTUDEF", "FIELD_NAME", "UBUDGET")["FIELD_TYPE"]);
            // Maintenance ran after the fields were added: they are columns of CONTACT2 now.
            Assert.Contains(messages, delegate (string m) { return m.Contains("needs to rebuild"); });
            // USOURCE now exists as a column of the first CONTACT2 row and holds an empty value.
            Assert.Equal(string.Empty, Rows("CONTACT2")[0]["USOURCE"]);
            // The e-mail template with the same MAILREF was updated, not added again.
            Assert.Equal("Subject: Thank you for your interest", Assert.Single(Rows("MAILBOX"))["RFC822"]);
            Assert.NotNull(Row("INFOMINE", "DSCRIPTION", "Lead Sources"));
            Assert.NotNull(Row("FILTERS", "FILTRNAME", "Trade Show Leads"));
            Assert.NotNull(Row("IMPEXP", "PROFNAME", "Lead Import"));
            Assert.NotNull(Row("SCRIPTSW", "SCRIPTNAME", "Lead Call"));
            Dictionary<string, string> track = Row("TRACKS", "TRACKNAME", "New Lead");
            // Track events point at their track through TRACKID, which equals the track's RECID;
            // the package adds two for New Lead.
            Assert.Equal(2, Rows("TRACKEVT").FindAll(delegate (Dictionary<string, string> r) { return r["TRACKID"] == track["RECID"]; }).Count);
            // The package's temporary extraction folder, named after the template, is removed once
            // the wizard finishes.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "Sample")));
        }

        [Fact]
        public void FilesAreCopiedAndRegisteredAndLookupIniIsBackedUp()
        {
            DateTime now = DateTime.Now;
            // Builds the name the wizard gives a backup made today: month and day without leading
            // zeros, a two-digit year, then .SOLVIZA.bak.
            string bak = Path.Combine(data, "Lookup.ini." + now.Month + "_" + now.Day + "_" + now.ToString("yy") + ".SOLVIZA.bak");
            File.WriteAllText(bak, "older");
            // Kept so the new backup can be compared with the file as it was before the install.
            string old = File.ReadAllText(Path.Combine(data, "Lookup.ini"));
            Run("Sample", delegate (frmCinstaller form)
            {
                Install(form, new string[] { "Document Templates ", "GoldMine Reports ", "Lookup.ini / Predial.ini" }, new string[0]);
            });
            // The TEMPLATE column holds the path of the copied document, and that file is read
            // back.
            Assert.Contains("Welcome.", File.ReadAllText(Row("FORMS", "FILENAME", "Welcome.rtf")["TEMPLATE"]));
            Assert.Contains("Leads by Source", File.ReadAllText(Row("REPORTS", "REPNAME", "Leads by Source")["FILEPATH"]));
            Assert.StartsWith("[USOURCE]", File.ReadAllText(Path.Combine(data, "Lookup.ini")));
            // A backup of the same day is kept; the new one gets one more ".bak".
            Assert.Equal("older", File.ReadAllText(bak));
            Assert.Equal(old, File.ReadAllText(bak + ".bak"));
        }

        [Fact]
        public void NextWithNothingCheckedStaysOnTheOptions()
        {
            Run("Sample", delegate (frmCinstaller form)
            {
                Get<Button>(form, "btnNext").PerformClick();
                Get<Button>(form, "btnNext").PerformClick();
                // The warning comes from a message box, so the test waits until the timer has
                // closed it.
                Wait(delegate { return messages.Count > 0; });
                Assert.Equal("You need to check at least one action.", messages[0]);
                Assert.True(Get<Panel>(form, "pnOptions").Visible);
                Assert.False(Get<Panel>(form, "pnBackup").Visible);
            });
        }

        [Fact]
        public void APackageWithoutAManifestClosesTheWizard()
        {
            // The package's only folder holds just a readme, so there is no manifest inside.
            string src = Path.Combine(data, "pkg");
            Directory.CreateDirectory(Path.Combine(src, "Empty"));
            File.WriteAllText(Path.Combine(src, "Empty", "Readme.txt"), "no manifest");
            new FastZip().CreateZip(Path.Combine(data, "Empty.gm"), src, true, null);
            Run("Empty", delegate (frmCinstaller form)
            {
                // The wizard closes itself, which may leave the form disposed or only hidden.
                Wait(delegate { return form.IsDisposed || !form.Visible; });
            });
            Assert.Contains(messages, delegate (string m) { return m.Contains("cannot find the Manifest"); });
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "Empty")));
        }

        [Fact]
        public void AnMssqlCollectionGetsTheMssqlVariantOfAPackage()
        {
            string ini = Path.Combine(data, "GM.ini");
            // Switches the collection's engine in GM.ini so the MSSQL variant of the package is
            // picked.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("Engine=FIREBIRD", "Engine=MSSQL"));
            File.Move(Path.Combine(data, "Sample.gm"), Path.Combine(data, "Sample.gmmssql"));
            string src = Path.Combine(data, "pkg");
            Directory.CreateDirectory(Path.Combine(src, "Sample"));
            File.WriteAllText(Path.Combine(src, "Sample", "Readme.txt"), "no manifest");
            // A Firebird variant without a manifest would close the wizard with a message, so an
            // empty messages list shows it was not used.
            new FastZip().CreateZip(Path.Combine(data, "Sample.gmfirebird"), src, true, null);
            Run("Sample", delegate (frmCinstaller form)
            {
                Assert.Equal("Sample Customization", Get<Label>(form, "lbMainTitle").Text);
            });
            Assert.Empty(messages);
        }
    }
}
