using System;

namespace RallaZa
{
   internal sealed partial class GoldMineUISystem
   {
      //-------------------------------------------------------------------------------------
      // Creates the UI and system objects and hooks their events. Existing objects are kept
      // (a listener registered on them stays); without force, objects are only made while GoldMine runs.
      //-------------------------------------------------------------------------------------
      public static bool CreateGMObjects(bool bForce)
      {
         lock (myLock)
         {
            if (!GoldMineUISystem.IsGMUIorSysNull())
            {
               return true;
            }
            if (!bForce && !ThreadHelper.IsGMRunning())
            {
               return false;
            }
            try
            {
               GoldMineUISystem.GMUI = new GoldMine.UIClass();
               GoldMineUISystem.GMUI.GMEvent += new GoldMine.GMEventHandler(GoldMineUISystem.GMUI_GMEvent);
               GoldMineUISystem.GMSys = new GoldMine.GMSystemEvents();
               GoldMineUISystem.GMSys.GoldMineShutDown += new GoldMine.GoldMineShutDownHandler(GoldMineUISystem.GMSys_GoldMineShutDown);
               ThreadHelper.WriteLogFileLine("CreateGMObjects created the GM objects");
               return true;
            }
            catch (Exception ex)
            {
               ThreadHelper.LogException(ex);
               GoldMineUISystem.GMUI = null;
               GoldMineUISystem.GMSys = null;
               return false;
            }
         }
      }//CreateGMObjects()
   }
}
