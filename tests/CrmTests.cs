using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>Each test gets a copy of the sample data; the CRM program (gmw) runs on it where a test needs it and is ended after.</summary>
    public abstract class CrmTests : IDisposable
    {
        protected static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly string data;
        private readonly int waitSeconds;
        private Process gmw;

        [DllImport("libwinapi.so")]
        protected static extern IntPtr FindWindowA(string cls, string name);

        protected CrmTests(string prefix, int waitSeconds)
        {
            this.waitSeconds = waitSeconds;
            data = GoldMine.SampleData.CopyTo(Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N")));
        }

        public void Dispose()
        {
            // The CRM program a job started (Launch) is known by the pid it writes.
            try { if (gmw == null) gmw = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(data, "gmw.pid")).Trim())); } catch (Exception) { }
            if (gmw != null && !gmw.HasExited) { gmw.Kill(); gmw.WaitForExit(10000); }
            Until(() => FindWindowA("GMFrame", null) == IntPtr.Zero, waitSeconds);
            Directory.Delete(data, true);
        }

        protected static void Until(Func<bool> done, int seconds = 60)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; ) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            Assert.True(done(), "timed out");
        }

        protected void StartCrm()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "gmw.exe") + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["GM_DATA"] = data;
            // Right after Xvfb starts, gmw now and then cannot open the display; it is started again then.
            for (int i = 0; i < 3 && (gmw == null || gmw.HasExited); i++)
            {
                gmw = Process.Start(psi);
                Until(() => gmw.HasExited || FindWindowA("GMFrame", null) != IntPtr.Zero, waitSeconds);
            }
            Assert.False(gmw.HasExited, "gmw did not start");
        }
    }
}
