/*
 * Checks that the add-in picks its host type and ribbon from the name of the program that loads
 * it, and that disconnecting ends its watcher thread so a new instance can connect again. Connect
 * compiles the Probe source into a fresh temp folder as WinWord.exe or Excel.exe and runs it under
 * mono. It then caches the printed lines per host, so every Word test reads the same run. The
 * tests pick those lines by position. A separate test calls three asserter types directly.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs classes that share the GM_DATA collection one after another, never in parallel.
    /// </summary>
    [Collection("GM_DATA")]
    public class RallaZaTests
    {
        // The add-in tells Word from Excel by the program's file name, so it is connected from a small
        // program named WinWord.exe / Excel.exe that hands it the host stand-in's Application, as the hosts do.
        private const string Probe = @"
using System; using System.Reflection; using System.Threading; using Extensibility;
class P {
  static void Main(string[] a) {
    Assembly rz = typeof(RallaZa.Connect).Assembly;
    Type st = rz.GetType(""RallaZa.Properties.Settings"");
    st.GetProperty(""ReallyDontAsk"").SetValue(st.GetProperty(""Default"").GetValue(null, null), true, null);
    object app = a[0] == ""Word"" ? (object)new Microsoft.Office.Interop.Word.Application() : new Microsoft.Office.Interop.Excel.Application();
    RallaZa.Connect c = new RallaZa.Connect();
    Array custom = new object[0];
    ((IDTExtensibility2)c).OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
    Console.WriteLine(rz.GetType(""RallaZa.GoldMineUISystem"").GetField(""AppType"").GetValue(null));
    Console.WriteLine(c.GetCustomUI(""x""));
    Thread w = (Thread)typeof(RallaZa.Connect).GetField(""tListenerWatch"", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
    bool alive = w != null && w.IsAlive;
    ((IDTExtensibility2)c).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    Console.WriteLine(alive + "" "" + (w != null && w.Join(5000)));
    RallaZa.Connect again = new RallaZa.Connect();
    ((IDTExtensibility2)again).OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
    Console.WriteLine(""connected again"");
    ((IDTExtensibility2)again).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    Environment.Exit(0);
  }
}";

        /// <summary>
        /// Holds the output lines of each host's run, keyed by "Word" or "Excel". It is filled once
        /// per host and shared by all tests.
        /// </summary>
        private static readonly Dictionary<string, string[]> runs = new Dictionary<string, string[]>();

        /// <summary>Lines: AppType, customUI XML, "watcher alive before, ended after", "connected again" once loaded anew.</summary>
        private static string[] Connect(string host)
        {
            // The whole compile-and-run happens under the lock. If two tests ask for the same host
            // at once, only one process starts and the other test gets the cached lines.
            lock (runs)
            {
                string[] lines;
                // A failed compile or run throws before anything is stored, so a later call tries
                // again.
                if (runs.TryGetValue(host, out lines)) return lines;
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                // A GUID-named folder per run lets the fixed exe name be reused without colliding
                // with another run.
                string dir = Path.Combine(Path.GetTempPath(), "rallaza-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                // The add-in goes by this file name. Any host other than "Word" becomes Excel.exe.
                string exe = Path.Combine(dir, host == "Word" ? "WinWord.exe" : "Excel.exe");
                // The probe compiles against the assemblies in the test's bin folder. MONO_PATH
                // below makes the runtime load them from that same folder.
                CompilerParameters cp = new CompilerParameters(new[] { "System.dll", Path.Combine(bin, "RallaZa.dll"), Path.Combine(bin, "OfficeStandIn.dll"), Path.Combine(bin, "Microsoft.VisualStudio.Interop.dll") }, exe);
                cp.GenerateExecutable = true;
                CompilerResults cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, Probe);
                // On failure, the first compiler error becomes the assert message.
                Assert.False(cr.Errors.HasErrors, cr.Errors.Count > 0 ? cr.Errors[0].ToString() : "");
                ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + host);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.EnvironmentVariables["MONO_PATH"] = bin;
                using (Process p = Process.Start(psi))
                {
                    // Output is read asynchronously before waiting, so a child that fills the pipe
                    // cannot block while the test waits for it to exit.
                    System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
                    // A probe still running after 60 seconds is killed. That closes the pipe, so
                    // the read below normally completes and the index checks in the tests fail
                    // instead of hanging.
                    if (!p.WaitForExit(60000)) p.Kill();
                    Assert.True(output.Wait(10000), host + " probe did not finish");
                    // Empty entries are dropped, so a trailing newline adds no line. A '\r' can
                    // remain at line ends, which is why the tests Trim each line.
                    lines = output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
                // The folder is removed only after a successful run; the exe is not needed once
                // its output is cached.
                Directory.Delete(dir, true);
                runs[host] = lines;
                return lines;
            }
        }

        /// <summary>
        /// Collects every id attribute at any depth of the customUI XML, so the checks do not
        /// depend on how controls are nested.
        /// </summary>
        private static List<string> RibbonIds(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            List<string> ids = new List<string>();
            foreach (XmlAttribute a in doc.SelectNodes("//@id")) ids.Add(a.Value);
            return ids;
        }

        [Fact]
        public void WordHostConnectsAsWordWithTheWordRibbon()
        {
            string[] lines = Connect("Word");
            Assert.Equal("Word", lines[0].Trim());
            List<string> ids = RibbonIds(lines[1]);
            Assert.Contains("SaveAsGMTemplate", ids);
            Assert.Contains("UpdateGMTemplate", ids);
            Assert.Contains("gmSignature", ids);
            Assert.Contains("dmGMFields", ids);
            // Controls that belong only to the other host must be absent, which shows each ribbon
            // is chosen per host rather than combined.
            Assert.DoesNotContain("ExcelExportBtn", ids);
            Assert.DoesNotContain("btnRecalc", ids);
        }

        [Fact]
        public void ExcelHostConnectsAsExcelWithTheExcelRibbon()
        {
            string[] lines = Connect("Excel");
            Assert.Equal("Excel", lines[0].Trim());
            List<string> ids = RibbonIds(lines[1]);
            Assert.Contains("ExcelExportBtn", ids);
            Assert.Contains("btnRecalc", ids);
            Assert.Contains("dmGMFields", ids);
            Assert.DoesNotContain("SaveAsGMTemplate", ids);
            Assert.DoesNotContain("UpdateGMTemplate", ids);
            Assert.DoesNotContain("gmSignature", ids);
        }

        [Fact]
        public void DisconnectingEndsTheWatcherThreadAndTheAddInConnectsAgain()
        {
            // Both calls reuse the cached Word run. "True True" means the watcher thread was alive
            // after connecting and ended within five seconds of disconnecting.
            Assert.Equal("True True", Connect("Word")[2].Trim());
            Assert.Equal("connected again", Connect("Word")[3].Trim());
        }

        [Fact]
        public void AsserterPiecesAnswerTheirConditions()
        {
            // The contains check is case-sensitive: "bc" is found in "abcd" but "BC" is not. An
            // empty string and an empty array both count as empty.
            Assert.True(new NUnit.Framework.ContainsAsserter("bc", "abcd", "m").Test());
            Assert.False(new NUnit.Framework.ContainsAsserter("BC", "abcd", "m").Test());
            Assert.True(new NUnit.Framework.NaNAsserter(double.NaN, "m").Test());
            Assert.False(new NUnit.Framework.NaNAsserter(1.5, "m").Test());
            Assert.True(new NUnit.Framework.NotEmptyAsserter("x", "m").Test());
            Assert.False(new NUnit.Framework.NotEmptyAsserter(string.Empty, "m").Test());
            Assert.False(new NUnit.Framework.NotEmptyAsserter(new int[0], "m").Test());
        }
    }
}
