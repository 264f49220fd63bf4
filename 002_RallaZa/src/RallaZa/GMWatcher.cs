using System;
using System.Threading;

namespace RallaZa
{
    /// <summary>
    /// Watches, on its own thread, whether the CRM runs: when it starts the interfaces are
    /// registered and the user name read again; when it stops its objects are shut down.
    /// The loop ends once the add-in is disconnected.
    /// </summary>
    internal class GMWatcher
    {
        private const int POLL_MS = 1000;

        private delGMSys_GoldMineShutDown dShutDown;
        private delSetGMUserName dSetGMUserName;
        private delRegisterInterfaces dRegisterInterfaces;
        private delIsGMUIorSysNull dIsGMUIorSysNull;

        public GMWatcher(delGMSys_GoldMineShutDown shutDown, delSetGMUserName setGMUserName, delRegisterInterfaces registerInterfaces, delIsGMUIorSysNull isGMUIorSysNull)
        {
            dShutDown = shutDown;
            dSetGMUserName = setGMUserName;
            dRegisterInterfaces = registerInterfaces;
            dIsGMUIorSysNull = isGMUIorSysNull;
        }

        public void LoopForWatchingGoldMine()
        {
            // Unknown until the first poll, so a CRM already running at start is no change
            bool? bWasRunning = null;
            while (!ThreadHelper.IsDisconnected)
            {
                try
                {
                    bool bRunning = ThreadHelper.IsGMRunning();
                    if (bRunning && bWasRunning == false)
                    {
                        ThreadHelper.WriteLogFileLine("GMWatcher: GoldMine started");
                        dRegisterInterfaces();
                        dSetGMUserName(true);
                    }
                    else if (!bRunning && bWasRunning == true && !dIsGMUIorSysNull())
                    {
                        ThreadHelper.WriteLogFileLine("GMWatcher: GoldMine stopped");
                        dShutDown();
                    }
                    bWasRunning = bRunning;
                }
                catch (Exception e)
                {
                    ThreadHelper.LogException(e);
                }
                Thread.Sleep(POLL_MS);
            }
        }
    }
}
