// Stand-in for the CRM's COM API objects (UI, GoldMineData, GMSystemEvents), answering from the GM_DATA folder;
// making one starts the CRM program as COM activation does (Ini.StartCrm).
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("gmw"), InternalsVisibleTo("OfficeStandIn")]

namespace GoldMine
{
    public delegate bool GMEventHandler(string sXml);
    public delegate void GoldMineShutDownHandler();

    public interface UI
    {
        string ExecuteCommand(string xml);
        event GMEventHandler GMEvent;
    }

    // Raises GMEvent with each request the CRM program queued in GM_DATA/events, once RegisterWordMerge was called.
    public class UIClass : UI
    {
        public event GMEventHandler GMEvent;
        Timer timer;
        int busy;

        public UIClass() { Ini.StartCrm(); }

        public string ExecuteCommand(string xml) { return Api.Execute(xml, this); }

        internal void Listen(bool on)
        {
            lock (this)
            {
                if (on && timer == null) timer = new Timer(Poll, null, 200, 200);
                if (!on && timer != null) { timer.Dispose(); timer = null; }
            }
        }

        void Poll(object state)
        {
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                GMEventHandler h = GMEvent;
                string dir = Path.Combine(Table.DataDir, "events");
                if (h == null || !Directory.Exists(dir)) return;
                string[] files = Directory.GetFiles(dir, "*.xml");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files)
                {
                    string taken = f + ".taken";
                    try { File.Move(f, taken); } catch (IOException) { continue; }
                    string xml = File.ReadAllText(taken);
                    File.Delete(taken);
                    h(xml);
                }
            }
            catch (Exception) { }
            finally { busy = 0; }
        }

        // Used by the CRM program: queues a request for the listening UI objects.
        internal static void Post(string xml)
        {
            string dir = Path.Combine(Table.DataDir, "events");
            Directory.CreateDirectory(dir);
            Table.WriteAtomic(Path.Combine(dir, DateTime.UtcNow.Ticks.ToString("D20") + "-" + Table.NewId(6) + ".xml"), xml);
        }
    }

    public interface GoldMineData
    {
        string ExecuteCommand(string xml);
    }

    public class GoldMineDataClass : GoldMineData
    {
        public GoldMineDataClass() { Ini.StartCrm(); }

        public string ExecuteCommand(string xml) { return Api.Execute(xml, null); }
    }

    // Raises GoldMineShutDown once, when the CRM program (GM_DATA/gmw.pid) is no longer running.
    public class GMSystemEvents
    {
        GoldMineShutDownHandler handlers;
        Timer timer;

        public GMSystemEvents() { Ini.StartCrm(); }

        public event GoldMineShutDownHandler GoldMineShutDown
        {
            add { lock (this) { handlers += value; if (timer == null) timer = new Timer(Poll, null, 500, 500); } }
            remove { lock (this) { handlers -= value; } }
        }

        void Poll(object state)
        {
            GoldMineShutDownHandler h;
            lock (this)
            {
                if (timer == null || Ini.CrmRunning()) return;
                timer.Dispose();
                timer = null;
                h = handlers;
            }
            try { if (h != null) h(); } catch (Exception) { }
        }
    }
}
