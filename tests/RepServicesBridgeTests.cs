/*
 * Exercises the Bridge class end to end against a local ReportServer that each test instance
 * starts on a free loopback port, serving a catalog read from its own temporary directory.
 * Subscription calls are checked by loading the XML files the server writes under that directory's
 * Subscriptions folder. Dispose closes the server and deletes the directory. The registry test
 * creates a throwaway CLSID key and removes it in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Microsoft.Win32;
using RepServicesBridge;
using Xunit;

namespace Tests
{
    public class RepServicesBridgeTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" format gives each test instance its own directory, so catalogs and stored
        /// subscriptions never mix between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "rsb" + Guid.NewGuid().ToString("N"));
        readonly HttpListener server;
        readonly string url;
        readonly Bridge bridge = new Bridge();

        public RepServicesBridgeTests()
        {
            Directory.CreateDirectory(dir);
            // Only three of the seven entries are of type Report; the Folder, DataSource and
            // LinkedReport lines are there so GetReports can be seen to leave them out.
            File.WriteAllLines(Path.Combine(dir, "catalog.txt"), new[] { "Folder /A", "Report /A/R1", "Folder /A/Sub", "Report /A/Sub/R2",
                "DataSource /A/Db", "LinkedReport /A/L1", "Report /R3" });
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so the server
            // can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = ReportServer.Program.Start(port, dir);
            url = "http://127.0.0.1:" + port + "/ReportServer/ReportService.asmx";
        }

        public void Dispose()
        {
            // The listener is closed before its directory is deleted.
            server.Close();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// XmlDocument.Load throws if the subscription file does not exist, so this is only used on
        /// ids expected to be stored.
        /// </summary>
        XmlDocument Stored(string id)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(dir, "Subscriptions", id + ".xml"));
            return doc;
        }

        static string Get(XmlDocument doc, string field)
        {
            XmlNode n = doc.SelectSingleNode("/Subscription/" + field);
            return n == null ? null : n.InnerText;
        }

        /// <summary>
        /// Here false selects file-share delivery; the first trailing flag becomes FILEEXTN and the
        /// second does not appear in the stored parameters.
        /// </summary>
        string CreateFileShare(string report, short writeMode)
        {
            return bridge.CreateSubscription(false, url, report, "2030-01-07T08:00:00", "PDF", "sales", @"\\srv\out", "usr", "pwd", writeMode, false, true);
        }

        [Fact]
        public void GetReportsListsTheReportsOfTheWholeCatalogOnly()
        {
            // Order follows the catalog, and every path, the last included, ends with a semicolon;
            // /A/L1 is a LinkedReport and is excluded.
            Assert.Equal("/A/R1;/A/Sub/R2;/R3;", bridge.GetReports(url));
        }

        [Fact]
        public void GetReportsGivesNullWithoutReportsErrorOnAFaultAndThrowsWithoutAServer()
        {
            // The three outcomes are null when the catalog has no Report, an "Error:" string when
            // the server faults on a missing catalog, and a WebException once nothing listens.
            File.WriteAllLines(Path.Combine(dir, "catalog.txt"), new[] { "Folder /A", "DataSource /A/Db" });
            Assert.Null(bridge.GetReports(url));
            File.Delete(Path.Combine(dir, "catalog.txt"));
            Assert.StartsWith("Error:", bridge.GetReports(url));
            server.Close();
            Assert.Throws<WebException>(() => bridge.GetReports(url));
        }

        [Fact]
        public void FileShareSubscriptionCarriesTheDeliverySettingsScheduleAndWriteMode()
        {
            string id = CreateFileShare("/A/Sub/R2", 0);
            XmlDocument s = Stored(id);
            Assert.Equal("/A/Sub/R2", Get(s, "Report"));
            Assert.Equal("Report Server FileShare", Get(s, "Extension"));
            Assert.Equal(@"Save in \\srv\out as sales", Get(s, "Description"));
            Assert.Equal("TimedSubscription", Get(s, "EventType"));
            Assert.Equal("<ScheduleDefinition><StartDateTime>2030-01-07T08:00:00</StartDateTime></ScheduleDefinition>", Get(s, "MatchData"));
            // Write mode 0 is stored as None, 1 as OverWrite and -1 as AutoIncrement; the doubled
            // backslashes in the literal are the single-backslash path.
            Assert.Equal("FILENAME=sales FILEEXTN=False PATH=\\\\srv\\out RENDER_FORMAT=PDF USERNAME=usr PASSWORD=pwd WRITEMODE=None", Params(s));
            Assert.Equal("OverWrite", Get(Stored(CreateFileShare("/R3", 1)), "Parameter[@Name='WRITEMODE']"));
            Assert.Equal("AutoIncrement", Get(Stored(CreateFileShare("/R3", -1)), "Parameter[@Name='WRITEMODE']"));
        }

        /// <summary>
        /// Joins each Parameter as Name=InnerText in document order, separated by single spaces.
        /// </summary>
        static string Params(XmlDocument s)
        {
            string r = "";
            foreach (XmlElement p in s.SelectNodes("/Subscription/Parameter"))
                r += (r == "" ? "" : " ") + p.GetAttribute("Name") + "=" + p.InnerText;
            return r;
        }

        [Fact]
        public void EmailSubscriptionCarriesRecipientSubjectAndFlags()
        {
            // An empty subject leaves Description "" and stores the default subject with the
            // @ReportName and @ExecutionTime placeholders; a non-empty subject is used for both.
            XmlDocument s = Stored(bridge.CreateSubscription(true, url, "/A/R1", "2030-01-07T08:00:00", "MHTML", "a@b.c", "", "note", null, 1, false, true));
            Assert.Equal("Report Server Email", Get(s, "Extension"));
            Assert.Equal("", Get(s, "Description"));
            Assert.Equal("TO=a@b.c IncludeReport=False RenderFormat=MHTML Subject=@ReportName was executed at @ExecutionTime Comment=note IncludeLink=True Priority=NORMAL", Params(s));
            s = Stored(bridge.CreateSubscription(true, url, "/A/R1", "2030-01-07T08:00:00", "PDF", "a@b.c", "Figures", "note", null, 1, true, false));
            Assert.Equal("Figures", Get(s, "Description"));
            Assert.Equal("TO=a@b.c IncludeReport=True RenderFormat=PDF Subject=Figures Comment=note IncludeLink=False Priority=NORMAL", Params(s));
        }

        [Fact]
        public void UpdateSubscriptionReplacesSettingsInEitherMode()
        {
            string id = CreateFileShare("/R3", 0);
            // The update switches a file-share subscription to email delivery, keeps its report,
            // and returns null on success.
            Assert.Null(bridge.UpdateSubscription(true, url, "2031-05-01T10:00:00", "PDF", "x@y.z", "", "c", null, 0, true, true, id));
            XmlDocument s = Stored(id);
            Assert.Equal("/R3", Get(s, "Report"));
            Assert.Equal("<ScheduleDefinition><StartDateTime>2031-05-01T10:00:00</StartDateTime></ScheduleDefinition>", Get(s, "MatchData"));
            Assert.Equal("TO=x@y.z IncludeReport=True RenderFormat=PDF Subject=@ReportName was executed at @ExecutionTime Comment=c IncludeLink=True Priority=NORMAL", Params(s));
            Assert.Null(bridge.UpdateSubscription(false, url, "2031-05-01T10:00:00", "EXCEL", "f", @"\\h\s", "u", "p", 1, true, false, id));
            s = Stored(id);
            Assert.Equal(@"Save in \\h\s as f", Get(s, "Description"));
            Assert.Equal("FILENAME=f FILEEXTN=True PATH=\\\\h\\s RENDER_FORMAT=EXCEL USERNAME=u PASSWORD=p WRITEMODE=OverWrite", Params(s));
        }

        [Fact]
        public void DelSubscriptionRemovesItAndAnUnknownReportOrIdComesBackAsError()
        {
            string id = CreateFileShare("/A/R1", 0);
            Assert.Null(bridge.DelSubscription(url, id));
            Assert.False(File.Exists(Path.Combine(dir, "Subscriptions", id + ".xml")));
            // Deleting or updating an id that is already gone returns the same error string, and a
            // folder path given as the report is rejected with an item error.
            Assert.Equal("Error:The subscription '" + id + "' cannot be found.", bridge.DelSubscription(url, id));
            Assert.Equal("Error:The subscription '" + id + "' cannot be found.", bridge.UpdateSubscription(false, url, "2030-01-07T08:00:00", "PDF", "f", "p", "u", "p", 0, false, false, id));
            Assert.Equal("Error:The item '/A' cannot be found.", CreateFileShare("/A", 0));
        }

        [Fact]
        public void RegisterClassAddsControlAndCodeBaseAndUnregisterClassRemovesThem()
        {
            // RegisterClass takes the key name with its hive prefix, here HKEY_CLASSES_ROOT.
            string clsid = @"CLSID\{" + Guid.NewGuid() + "}";
            Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32").Close();
            try
            {
                Bridge.RegisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(clsid))
                {
                    Assert.NotNull(k.OpenSubKey("Control"));
                    // The CodeBase value is expected to equal the Bridge assembly's own CodeBase.
                    Assert.Equal(typeof(Bridge).Assembly.CodeBase, k.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }
                Bridge.UnregisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(clsid))
                {
                    Assert.Null(k.OpenSubKey("Control"));
                    Assert.Null(k.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }
            }
            finally
            {
                // Passing false means no exception if the key is already gone, so cleanup still
                // runs after a failed assertion.
                Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
            }
        }
    }
}
