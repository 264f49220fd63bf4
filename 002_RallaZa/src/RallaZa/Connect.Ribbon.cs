/*
 * Connects a COM add-in to a Word or Excel host and serves its menus and field insertion.
 * OnConnection works out the host from the executable path, notes whether it runs as a GM
 * sub-process, and points GoldMineUISystem's delegate hooks at this class's Invoke* methods. It
 * may offer to start GM, starts a watcher thread under Word, and builds either command-bar menus
 * (host version 11) or ribbon menus. GetCustomUI returns the ribbon XML, trimmed for the host, and
 * the Load* callbacks build dynamic menus whose button tags reach AddGMField through addGMDBField.
 * Under Word, AddWordGMField turns a tag into a macro name, adds a bookmark and inserts a field or
 * text. OnBeginShutdown and OnDisconnection remove the legacy menus and call
 * GMSys_GoldMineShutDown.
 */
using System;
using Extensibility;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System.Resources;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security;
using System.Xml;

namespace RallaZa
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	public partial class Connect : Object, Extensibility.IDTExtensibility2, IRibbonExtensibility
	{
        /// <summary>
        /// Ribbon image callback: looks up the named object in ThreadHelper.g_Resource, casts it to
        /// Icon and converts it to the IPictureDisp the host draws. A name that resolves to any
        /// other resource type makes the cast throw InvalidCastException.
        /// </summary>
        public stdole.IPictureDisp GetImage(string imageName)
        {
            return PictureConverter.IconToPictureDisp((Icon)ThreadHelper.g_Resource.GetObject(imageName));
        }

		#region IDTExtensibility2 Members
        		
        /// <summary>Implements the OnConnection for the Add-in object.</summary>
		void IDTExtensibility2.OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			// Pass the application / addin object instances around:
            // A thread's name can be set once only; the add-in may be loaded again in the same host.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "Primary";
            // A new DDE server is made on every connection; OnBeginShutdown and OnDisconnection
            // both drop this reference.
            myDDEServer = new TheDDEServer();
            addInInstance = addInInst;
            // Set before any form is shown, so that the start prompt below is drawn with visual
            // styles.
            System.Windows.Forms.Application.EnableVisualStyles();
            // Stays true only when the host executable is recognised as Word or Excel, and gates
            // the whole third try block, including all hook wiring.
            bool bFromPath = true;

            // Fetch the application object:
            try
            {
                // A failure while wrapping the host object or writing the entry log is only
                // logged, and the sub-process check and setup below still run.
                applicationObject = new OfficeObject("applicationObject", application);
                // Used only to build the InstanceProperties text; nothing else reads it.
                string sCompileType = "Release";

                // The host is found by the executable file name, compared without regard to case,
                // so a path ending in "WINWORD.EXE" matches the first test.
                if (System.Windows.Forms.Application.ExecutablePath.EndsWith("WinWord.exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    GoldMineUISystem.AppType = ApplicationType.Word;
                }
                else if (System.Windows.Forms.Application.ExecutablePath.EndsWith("Excel.exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    GoldMineUISystem.AppType = ApplicationType.Excel;
                }
                else
                {
                    // With an unknown host bFromPath is false, so no hooks, threads or menus are
                    // set up, and AppType stays Other, which GetCustomUI also rejects.
                    GoldMineUISystem.AppType = ApplicationType.Other;
                    bFromPath = false;
                }

                // InstanceProperties is stored on ThreadHelper so that OnDisconnection can write
                // the matching exit line.
                ThreadHelper.InstanceProperties = "GoldMine PLUS Office 2007 v" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " " + sCompileType + " (" + Assembly.GetCallingAssembly().Location + ")";
                ThreadHelper.WriteLogFileLine(GoldMineUISystem.AppType.ToString() + " " + System.Windows.Forms.Application.ProductVersion + " (" + System.Windows.Forms.Application.ExecutablePath + ")  Entry Point for " + ThreadHelper.InstanceProperties);
            }
            catch (Exception ex)
            {
                ThreadHelper.WriteLogFileLineErr(ex.ToString());
            }
            try
            {
                // A process with no main window handle while GM is running is taken to be a GM
                // sub-process; that flag later skips the start prompt.
                Process oCurr = Process.GetCurrentProcess();
                IntPtr ip = oCurr.MainWindowHandle;

                if (ip == IntPtr.Zero && ThreadHelper.IsGMRunning())
                {
                    bIsSubProc = true;
                    ThreadHelper.WriteLogFileLine("This instance of " + GoldMineUISystem.AppType.ToString() + " is running as a GM sub-proc");
                }
            }
            catch (Exception ex)
            {
                ThreadHelper.WriteLogFileLineErr(ex.ToString());
            }
            try
            {
                if (bFromPath)
                {
                    // Only run if the exe was launched from the Word or Excel Installation
                    // Setup the threads and watching only if we are starting Word
                    if (GoldMineUISystem.AppType == ApplicationType.Word)
                    {
                        // The delegates are kept in fields and handed to GMWatcher, so the watcher
                        // calls back into this class and GoldMineUISystem through them.
                        g_RegisterInterfaces = new delRegisterInterfaces(RegisterInterfaces);
                        g_SetGMUserName = new delSetGMUserName(GoldMineUISystem.setGMUserName);
                        g_GMSys_GoldMineShutdown = new delGMSys_GoldMineShutDown(GoldMineUISystem.GMSys_GoldMineShutDown);
                        g_IsGMUIorSysNull = new delIsGMUIorSysNull(GoldMineUISystem.IsGMUIorSysNull);
                        GMWatch = new GMWatcher(g_GMSys_GoldMineShutdown, g_SetGMUserName, g_RegisterInterfaces, g_IsGMUIorSysNull);
                        // The watch loop runs on its own named thread; OnDisconnection aborts it
                        // through tListenerWatch.
                        tListenerWatch = new Thread(new ThreadStart(GMWatch.LoopForWatchingGoldMine));
                        tListenerWatch.Name = "GoldMineLoop";
                        tListenerWatch.Start();
                    }

                    // GoldMineUISystem reaches the host only through these hooks, so they are set
                    // before the start prompt, RegisterInterfaces and the menu builders, any of
                    // which may call back through them.
                    GoldMineUISystem.dHandleWordMerge = new delHandleWordMerge(HandleWordMerge);
                    GoldMineUISystem.dInvokeSetProperty = new delInvokeSetProperty(InvokeSetProperty);
                    GoldMineUISystem.dInvokeStatusBarText = new delInvokeStatusBarText(InvokeStatusBarText);
                    GoldMineUISystem.dInvokeAppSetProperty = new delInvokeAppSetProperty(InvokeAppSetProperty);
                    GoldMineUISystem.dInvokeAppMethod = new delInvokeAppMethod(InvokeAppMethod);
                    GoldMineUISystem.dInvokeAppGetProperty = new delInvokeAppGetProperty(InvokeAppGetProperty);
                    GoldMineUISystem.dInvokeGetProperty1 = new delInvokeGetPropertyWithoutArgs(InvokeGetProperty);
                    GoldMineUISystem.dInvokeGetProperty2 = new delInvokeGetPropertyWithArgs(InvokeGetProperty);
                    GoldMineUISystem.dInvokeBookMarks = new delInvokeBookMarks(InvokeBookMarks);
                    GoldMineUISystem.dInvokeItem = new delInvokeItem(InvokeItem);
                    GoldMineUISystem.dGetBaseOfficeObject = new delGetBaseOfficeObject(GetBaseOfficeObject);
                    GoldMineUISystem.dVarRead = new delVarRead(VarRead);

                    // Ask for GoldMine startup if not running
                    if (!bIsSubProc)
                    {
                        // Prompts only when GM isn't running and neither saved setting has turned
                        // the prompt off.
                        if (!ThreadHelper.IsGMRunning() && !Properties.Settings.Default.DontAsk && !Properties.Settings.Default.ReallyDontAsk)
                        {
                            RallaZa.frmAskToStartGM frmStartGM = new RallaZa.frmAskToStartGM();
                            // The host's main window is wrapped as the owner, so the dialog stays
                            // modal to the host window.
                            frmStartGM.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
                            if (frmStartGM.bStartGM)
                            {
                                // After a requested start, the interfaces are registered at once
                                // with true; the plain RegisterInterfaces call at the end runs as
                                // well.
                                GoldMineUISystem.StartGM(true, true, string.Empty);
                                RegisterInterfaces(true);
                            }
                            // If GM still isn't running, whether the user declined or the start
                            // failed, GMSys_GoldMineShutDown is called.
                            if (!ThreadHelper.IsGMRunning())
                            {
                                GoldMineUISystem.GMSys_GoldMineShutDown();
                            }
                        }
                    }
                    if (GoldMineUISystem.AppType == ApplicationType.Word)
                    {
                        // A version from 11 up to but not including 12 gets command-bar menus;
                        // anything else, for example 12 or 16, runs OldOfficeMenus on a separate
                        // thread while the ribbon comes from GetCustomUI.
                        OfficeVer = GetAppVersion();
                        if (OfficeVer >= 11 && OfficeVer < 12)
                        {
                            // If Word 2003 then use the old menus
                            ThreadHelper.WriteLogFileLine("Office 2003 detected");
                            createWord11Menus();
                        }
                        else
                        {
                            // For Word 2007 or later use the new OpenXMl cached menus
                            Thread t = new Thread(new ThreadStart(OldOfficeMenus));
                            // The thread is neither named nor stored, so nothing waits for it or
                            // stops it.
                            t.Start();
                        }
                        // Only the Word host runs WordActivate after its menus are set up.
                        WordActivate();
                    }
                    else
                    {
                        OfficeVer = GetAppVersion();
                        if (OfficeVer >= 11 && OfficeVer < 12)
                        {
                            // If Excel 2003 then use the old menus
                            ThreadHelper.WriteLogFileLine("Office 2003 detected");
                            createExcel11Menus();
                        }
                        else
                        {
                            // For Excel 2007 or later use the new OpenXMl cached menus
                            Thread t = new Thread(new ThreadStart(OldOfficeMenus));
                            t.Start();
                        }
                    }
                    // Registration runs for both hosts once menus are set, and only then is the
                    // start-up flag cleared.
                    RegisterInterfaces();
                    bIsStartingUpWord = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from hook wiring, the prompt or menu setup is logged with a
                // "Handled" prefix and swallowed, so the host still finishes loading.
                ThreadHelper.WriteLogFileLine("Handled " + ex.ToString());
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface.
        /// Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
            // The DDE server reference is dropped first, before logging and thread shutdown.
            myDDEServer = null;

            // Log the Exit Point
            ThreadHelper.WriteLogFileLine(GoldMineUISystem.AppType.ToString() + " Exit point for " + ThreadHelper.InstanceProperties);
            // The watcher thread is aborted unless its state is exactly AbortRequested or Aborted,
            // and the reference is cleared so a second call does nothing.
            if (tListenerWatch != null && tListenerWatch.ThreadState != System.Threading.ThreadState.AbortRequested && tListenerWatch.ThreadState != System.Threading.ThreadState.Aborted)
            {
                tListenerWatch.Abort();
                tListenerWatch = null;
            }
            // Sets the shared disconnect flag on ThreadHelper once the watcher has been told to
            // stop.
            ThreadHelper.IsDisconnected = true;
            if (GMWatch != null)
            {
                GMWatch = null;
            }

            // We no longer need the DDE setting files since all apps have exited.
            if (lstFilesToDelete != null && lstFilesToDelete.Count > 0)
            {
                // Each file is deleted in its own try, so a file that is locked or already gone is
                // skipped silently and the rest are still tried.
                foreach (string sFile in lstFilesToDelete)
                {
                    try
                    {
                        System.IO.File.Delete(sFile);
                    }
                    catch
                    {
                    }
                }
            }

            // Removes the command-bar menus for the current host; an exception is logged and the
            // finally block still runs.
            try
            {
                if (GoldMineUISystem.AppType == ApplicationType.Word)
                {
                    deleteWord11Menus();
                }
                if (GoldMineUISystem.AppType == ApplicationType.Excel)
                {
                    deleteExcel11Menus();
                }
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
            finally
            {
                // Shutdown always runs, even after a failed menu removal, and the runtime wrapper
                // is released only when this object is a COM object.
                GoldMineUISystem.GMSys_GoldMineShutDown();
                if (Marshal.IsComObject(this)) Marshal.FinalReleaseComObject(this);
            }
        }

        /// <summary>
		/// Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
		/// Receives notification that the collection of Add-ins has changed.
		/// </summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref System.Array custom)
		{
		}
		
		/// <summary>
		/// Implements the OnStartupComplete method of the IDTExtensibility2 interface.
		/// Receives notification that the host application has completed loading.
		/// </summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref System.Array custom)
		{
		}

        /// <summary>
        /// Performs the same menu removal and shutdown as OnDisconnection but leaves the watcher
        /// thread and temporary files alone; OnDisconnection repeats both steps later.
        /// </summary>
        public void OnBeginShutdown(ref System.Array custom)
        {
            myDDEServer = null;

            try
            {
                if (GoldMineUISystem.AppType == ApplicationType.Word)
                {
                    deleteWord11Menus();
                }
                if (GoldMineUISystem.AppType == ApplicationType.Excel)
                {
                    deleteExcel11Menus();
                }
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
            finally
            {
                GoldMineUISystem.GMSys_GoldMineShutDown();
            }
        }

		#endregion

        /// <summary>
        /// Stores the ribbon handle; the Load* callbacks call m_Ribbon without a null check, so
        /// they rely on this having run first, while Invalidate checks for null.
        /// </summary>
        public void OnLoad(IRibbonUI ribbon)
        {
            this.m_Ribbon = ribbon;
        }

        /// <summary>
        /// Builds a button from a GMField; under Excel the NOTES field is skipped. With
        /// addFieldNameToID, sDB "CONTACT1" and sName "KEY1" give id "CONTACT1_KEY1" and tag
        /// "CONTACT1-&gt;KEY1", and a description "Account" gives the label "Account
        /// (CONTACT1-&gt;KEY1)".
        /// </summary>
        private void addFieldButton(XmlElement elParent, GMField field, string onAction, bool addFieldNameToID)
        {
            string sFieldDisplayName = field.sName;
            string sIDName = field.sDB;
            if (GoldMineUISystem.AppType == ApplicationType.Excel && field.sName.Equals("NOTES", StringComparison.InvariantCultureIgnoreCase))
            {
                return; // Notes field can't be used in Excel
            }
            if (addFieldNameToID)
            {
                sIDName = sIDName + "_" + field.sName;
                sFieldDisplayName = field.sDB + "->" + field.sName;
            }

            // The tag is taken before the description is added, so addGMDBField later receives the
            // bare "DB->Name" text that AddWordGMField parses.
            string sTag = sFieldDisplayName;
            if (!string.IsNullOrEmpty(field.sDescription))
            {
                sFieldDisplayName = field.sDescription + " (" + sFieldDisplayName + ")";
            }
            // A label starting with "&" gets a second "&", as ribbon labels treat a single
            // ampersand as an access-key marker.
            addFieldButton(elParent, sIDName, sTag, (sFieldDisplayName.StartsWith("&")) ? ("&" + sFieldDisplayName) : (sFieldDisplayName), onAction);
        }

        /// <summary>
        /// Overload for callers that have only a tag: the label is the tag, with a leading "&amp;"
        /// doubled.
        /// </summary>
        private void addFieldButton(XmlElement elParent, string id, string sTagLabel, string onAction)
        {
            addFieldButton(elParent, id, sTagLabel, (sTagLabel.StartsWith("&")) ? ("&" + sTagLabel) : (sTagLabel), onAction);
        }

        /// <summary>
        /// Creates a button element in the parent's own document; each attribute is written only
        /// when its value is non-empty, so a null tag and onAction give a plain placeholder label
        /// with no action.
        /// </summary>
        private void addFieldButton(XmlElement elParent, string id, string tag, string sLabel, string onAction)
        {
            XmlElement el = elParent.OwnerDocument.CreateElement("button");
            if (!string.IsNullOrEmpty(id))
            {
                el.SetAttribute("id", id);
            }
            if (!string.IsNullOrEmpty(tag))
            {
                el.SetAttribute("tag", tag);
            }
            if (!string.IsNullOrEmpty(sLabel))
            {
                el.SetAttribute("label", sLabel);
            }
            if (!string.IsNullOrEmpty(onAction))
            {
                el.SetAttribute("onAction", onAction);
            }
            elParent.AppendChild(el);
        }

        /// <summary>
        /// Dynamic-menu callback. Invalidating its own control first makes the host ask again the
        /// next time the menu opens, so the list follows GM's current state.
        /// </summary>
        public object LoadContactFields(IRibbonControl Control)
        {
            m_Ribbon.InvalidateControl("dmContactFields");
            // Create the root element
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml("<menu/>");

            // The fixed list is offered only when SafeToInitGMAPI, told whether the host is Word,
            // allows it and GM is running; otherwise a single placeholder is shown, plus a
            // shutdown if GM isn't running.
            if (ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word) && ThreadHelper.IsGMRunning())
            {
                // Every tag starts with "&", and that tag is what addGMDBField passes on;
                // AddWordGMField keeps such names as they are.
                addFieldButton(doc.DocumentElement, "gmCompany", "&Company", "Company", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmContact", "&Contact", "Contact", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmFirstName", "&FirstName", "First Name", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmLastName", "&LastName", "Last Name", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmLastFirstName", "&LastFirstName", "Last, First Name", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmPhone", "&Phone", "Phone 1", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmExt1", "&Ext1", "Phone 1 Extension", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gnPhone2", "&Phone2", "Phone 2", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmExt2", "&Ext2", "Phone 2 Extension", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmPhone3", "&Phone3", "Phone 3", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmExt4", "&Ext4", "Phone 3 Extension", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmFax", "&Fax", "Fax", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmExt3", "&Ext3", "Fax Extension", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmEmailAddress", "&EmailAddress", "Email Address", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmWebSite", "&WebSite", "Web Site", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmDear", "&Dear", "Dear", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmTitle", "&Title", "Title", "addGMDBField");
            }
            else
            {
                addFieldButton(doc.DocumentElement, "noContactFields", null, ThreadHelper.GetResourceText("txtNoDBFields"), null);
                if (!ThreadHelper.IsGMRunning())
                {
                    GoldMineUISystem.GMSys_GoldMineShutDown();
                }
            }

            // The namespace is added as a plain root attribute after the children exist, so the
            // returned text puts the whole menu in the customUI namespace even though the elements
            // were built without one.
            doc.DocumentElement.SetAttribute("xmlns", "http://schemas.microsoft.com/office/2006/01/customui");
            return doc.OuterXml;
        }

        /// <summary>
        /// Same pattern as LoadContactFields; under Excel the four combined name and address
        /// entries are left out and only the single-value fields are listed.
        /// </summary>
        public object LoadAddressFields(IRibbonControl Control)
        {
            m_Ribbon.InvalidateControl("dmAddressFields");
            // Create the root element
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml("<menu/>");

            if (ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word) && ThreadHelper.IsGMRunning())
            {
                if (GoldMineUISystem.AppType != ApplicationType.Excel)
                {
                    addFieldButton(doc.DocumentElement, "gmNameAddress", "&NameAddress", "Name and Address", "addGMDBField");
                    addFieldButton(doc.DocumentElement, "gmNameTitleAddress", "&NameTitleAddress", "Name, Title and Address", "addGMDBField");
                    addFieldButton(doc.DocumentElement, "gmFullAddress", "&FullAddress", "Full Address", "addGMDBField");
                    addFieldButton(doc.DocumentElement, "gmAddress", "&Address", "Address", "addGMDBField");
                }
                addFieldButton(doc.DocumentElement, "gmAddress1", "&Address1", "Address Line 1", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmAddress2", "&Address2", "Address Line 2", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmAddress3", "&Address3", "Address Line 3", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmCity", "&City", "City", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmCityStateZip", "&CityStateZip", "City, State ZIP", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmState", "&State", "State", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmZip", "&Zip", "ZIP/Postal Code", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmCountry", "&Country", "Country", "addGMDBField");
            }
            else{
                // Placeholder with no tag or action, so choosing it does nothing.
                addFieldButton(doc.DocumentElement, "noAddressFields", null, ThreadHelper.GetResourceText("txtNoDBFields"), null);
                if (!ThreadHelper.IsGMRunning())
                {
                    GoldMineUISystem.GMSys_GoldMineShutDown();
                }
            }

            doc.DocumentElement.SetAttribute("xmlns", "http://schemas.microsoft.com/office/2006/01/customui");
            return doc.OuterXml;
        }

        /// <summary>
        /// Same pattern again for user and system values; the signature entry is offered only
        /// outside Excel, as it inserts a picture into a Word document.
        /// </summary>
        public object LoadOtherFields(IRibbonControl Control)
        {
            m_Ribbon.InvalidateControl("dmOtherFields");
            // Create the root element
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml("<menu/>");

            if (ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word) && ThreadHelper.IsGMRunning())
            {
                addFieldButton(doc.DocumentElement, "gmUserFullName", "&UserFullName", "Full User Name", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmUserName", "&UserName", "User Name", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmCommonDir", "&CommonDir", "Common Alias", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmGoldDir", "&GoldDir", "Gold Alias", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmSysDir", "&SysDir", "System Directory", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmProgramDataDir", "&ProgramDataDir", "Program Data Directory", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmLicUsers", "&LicUsers", "License Count", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmSerialNo", "&SerialNo", "GoldMine Serial Number", "addGMDBField");
                addFieldButton(doc.DocumentElement, "gmVersion", "&Version", "GoldMine Version", "addGMDBField");
                if (GoldMineUISystem.AppType != ApplicationType.Excel)
                {
                    addFieldButton(doc.DocumentElement, "gmSignature", "&Signature", "Your Signature", "addGMDBField");
                }
            }
            else
            {
                addFieldButton(doc.DocumentElement, "noOtherFields", null, ThreadHelper.GetResourceText("txtNoDBFields"), null);
                if (!ThreadHelper.IsGMRunning())
                {
                    GoldMineUISystem.GMSys_GoldMineShutDown();
                }
            }

            doc.DocumentElement.SetAttribute("xmlns", "http://schemas.microsoft.com/office/2006/01/customui");
            return doc.OuterXml;
        }

        /// <summary>
        /// Lists the current GM user's user variables. TemplateFolder and ForceFilename are
        /// skipped. A key "Region" with value "West" gives id "gmUVRegion", tag
        /// "&amp;User_Var.Region" and label "&amp;&amp;User_Var.Region  (West)".
        /// </summary>
        public object LoadGMUserVars(IRibbonControl Control)
        {
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml("<menu/>");
            XmlElement el = doc.DocumentElement;

            HybridDictionary dictVars = new HybridDictionary();
           
            if (ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word) && ThreadHelper.IsGMRunning())
            {
                // The user name is refreshed before the lookup, because GetUserVarVariables is
                // keyed by gsUserName.
                GoldMineUISystem.setGMUserName(true);
                dictVars = GoldMineUISystem.GetUserVarVariables(GoldMineUISystem.gsUserName);
            }
            else
            {
                // Unlike the other menus, this branch calls shutdown whenever the API can't be
                // used, even if GM is running.
                GoldMineUISystem.GMSys_GoldMineShutDown();
            }

            if (dictVars.Count > 0)
            {
                foreach (System.Collections.DictionaryEntry de in dictVars)
                {
                    // Each entry has its own try, so an entry that can't be turned into text is
                    // logged and the rest are still listed.
                    try
                    {
                        if (!de.Key.ToString().Equals("TemplateFolder", StringComparison.InvariantCultureIgnoreCase)
                            && !de.Key.ToString().Equals("ForceFilename", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string sID = "gmUV" + de.Key.ToString();
                            string sTag = "&User_Var." + de.Key.ToString();
                            string sLabel = "&" + sTag + "  (" + de.Value.ToString() + ")";

                            addFieldButton(el, sID, sTag, sLabel, "addGMDBField");
                        }
                    }
                    catch (Exception ex2)
                    {
                        ThreadHelper.LogException(ex2);
                    }
                }
            }
            else
            {
                // Here the control is invalidated only when the list is empty, so a filled list is
                // not rebuilt on the next open.
                m_Ribbon.InvalidateControl("dmGMUserVars");
                addFieldButton(el, "noUserVars", null, ThreadHelper.GetResourceText("txtNoUserVars"), null);
            }
            el.SetAttribute("xmlns", "http://schemas.microsoft.com/office/2006/01/customui");
            return doc.OuterXml;
        }
        
        /// <summary>
        /// Clears the shared field list and reads it back after ReadGMFieldsOneWayOrAnother, so the
        /// menu shows whatever that call put in it; the document it returns is replaced by a fresh
        /// empty menu.
        /// </summary>
        public object LoadGMFields(IRibbonControl Control)
        {
            GoldMineUISystem.FieldList = new List<GMField>();
            XmlDocument doc = GoldMineUISystem.ReadGMFieldsOneWayOrAnother(true);
            doc = new XmlDocument();
            doc.LoadXml("<menu/>");
            XmlElement el = doc.DocumentElement;
            if (GoldMineUISystem.FieldList.Count > 0)
            {
                foreach (GMField field in GoldMineUISystem.FieldList)
                {
                    // Every field is added with its DB name in the id and tag, so AddWordGMField
                    // later receives "DB->Name" and can find the field's type.
                    addFieldButton(el, field, "addGMDBField", true);
                }
            }
            else
            {
                // As with user variables, only an empty list invalidates the control so the host
                // retries on the next open.
                m_Ribbon.InvalidateControl("dmGMFields");
                addFieldButton(el, "noDBFields", null, ThreadHelper.GetResourceText("txtNoDBFields"), null);
            }
            el.SetAttribute("xmlns", "http://schemas.microsoft.com/office/2006/01/customui");
            return doc.OuterXml;
        }

        /// <summary>
        /// Ribbon XML callback; it returns null unless the host version is 12 or later and a host
        /// type has been set, and in that case the host shows no custom ribbon.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            ThreadHelper.WriteLogFileLine("Entering GetCustomUI");
            string sOpenXMLMenu = null;
            //
            //   Office 2007 or later specific OpenXML menu rendering.
            //   Very different than Office 2003 custom toolbar 
            //   rendering.
            //

            if (OfficeVer >= 12 && GoldMineUISystem.AppType != default(ApplicationType))
            {
                // Make sure the custom menus are removed. We don't want to add the VSTO menus.
                if (GoldMineUISystem.AppType == ApplicationType.Word)
                {
                    // Command-bar menus are removed first, so that the ribbon host doesn't also
                    // show the legacy menus.
                    deleteWord11Menus();
                }
                else
                {
                    deleteExcel11Menus();
                }
                // Load the base UI (also known as Original Customization)  - Allows you to create your own custom buttons or call existing ones
                System.Xml.XmlDocument docUI = new XmlDocument();

                // The namespace is stripped from the resource text so that the unprefixed XPath
                // queries below match. Only an exact ` xmlns="…"` with one leading space is
                // removed; any other spelling leaves the namespace in place and the lookups find
                // nothing.
                docUI.LoadXml(ThreadHelper.GetResourceText("RIBBON_BASE").Replace(" xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\"",string.Empty));
                XmlElement el = docUI.DocumentElement;
                // The namespace is put back as a plain root attribute, so the returned text is
                // valid customUI XML again.
                el.SetAttribute("xmlns", "http://schemas.microsoft.com/office/2006/01/customui");

                // Under Excel, the two template buttons and the signature drop-down item are
                // removed; each lookup may come back null, and is then skipped.
                if (GoldMineUISystem.AppType == ApplicationType.Excel)
                {
                    // Remove the GM template fields which are Word Specific
                    XmlNode elRemove = docUI.SelectSingleNode("customUI/ribbon/tabs/tab/group/button[@id='SaveAsGMTemplate']");
                    if (elRemove != null)
                    {
                        elRemove.ParentNode.RemoveChild(elRemove);
                    }
                    elRemove = docUI.SelectSingleNode("customUI/ribbon/tabs/tab/group/button[@id='UpdateGMTemplate']");
                    if (elRemove != null)
                    {
                        elRemove.ParentNode.RemoveChild(elRemove);
                    }
                    elRemove = docUI.SelectSingleNode("customUI/ribbon/tabs/tab/group/dropDown/item[@id='gmSignature']");
                    if (elRemove != null)
                    {
                        elRemove.ParentNode.RemoveChild(elRemove);
                    }
                }
                else
                {
                    // Remove the GM Export fields which are Excel Specific
                    // ExcelExportBtn is in its own group.  We need to delete the whole group since a group can't exist without any child group
                    XmlNode elRemove = docUI.SelectSingleNode("customUI/ribbon/tabs/tab/group[button[@id='ExcelExportBtn']]");

                    if (elRemove != null)
                    {
                        elRemove.ParentNode.RemoveChild(elRemove);
                    }
                    
                    // Remove the Recalc All button which is Excel Specific           
                    elRemove = docUI.SelectSingleNode("customUI/ribbon/tabs/tab/group/button[@id='btnRecalc']");
                    // The recalculation button is removed only under Word.
                    if (elRemove != null)
                    {
                        elRemove.ParentNode.RemoveChild(elRemove);
                    }
                }

                sOpenXMLMenu = docUI.OuterXml;

                // Records that the ribbon XML has been produced; this is set only on the branch
                // that built it.
                ThreadHelper.GMMenuRendered = true;
            }
            // The full XML is logged only when there is some, so a host that gets null logs just
            // the entry line.
            if (!string.IsNullOrEmpty(sOpenXMLMenu))
            {
                ThreadHelper.WriteLogFileLine("Exiting GetCustomUI - " + sOpenXMLMenu);
            }

            return sOpenXMLMenu;
        }

        /// <summary>
        /// Parses a merge reply and looks up one value in it; text that isn't XML makes LoadXml
        /// throw.
        /// </summary>
        private string GetMergeValue(string sXML, string sField)
        {
            System.Xml.XmlDocument docMerge = new XmlDocument();
            docMerge.LoadXml(sXML);

            return GetMergeValue(docMerge, sField);
        }

        /// <summary>
        /// Looks for the child of the GMAPI root named by sField and returns its text with white
        /// space trimmed; it returns null when there is no such node. sField is used as XPath, so a
        /// name that isn't valid XPath throws.
        /// </summary>
        private string GetMergeValue(System.Xml.XmlDocument doc, string sField)
        {
            string sValue = null;

            System.Xml.XmlNode node = doc.SelectSingleNode("GMAPI/" + sField);

            if (node != null)
            {
                sValue = node.InnerText.Trim();
            }

            return sValue;
        }

        /// <summary>
        /// Orders fields by sDB with nulls first: null against "CONTACT1" gives -1, two nulls give
        /// 0, and two values use String.CompareTo, which depends on culture.
        /// </summary>
        static int CompareStringsByDB(GMField x, GMField y)
        {
            //
            // Compare Db values: 
            //

            // If x is null and y is not null, y
            // is greater. If x is null and y is
            // null, they're equal.
            if (x.sDB == null)
            {
                if (y.sDB == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                // If x is not null...
                //
                if (y.sDB == null)
                // ...and y is null, x is greater.
                {
                    return 1;
                }
                else
                {
                    // ...and y is not null, compare the
                    // two strings.
                    return x.sDB.CompareTo(y.sDB);
                }
            }
        }

        /// <summary>
        /// Returns the 1-based token. Runs of the delimiter are collapsed and trailing ones dropped
        /// first: with "|", "a||b|" becomes "a|b", so number 2 gives "b" and number 3 gives an
        /// empty string. Number 0 indexes -1 and throws.
        /// </summary>
        private string GetToken(string sString, int number)
        {
            string sToken = string.Empty;
            string s = sString;

            while (s.IndexOf(GoldMineUISystem.Delimeter + GoldMineUISystem.Delimeter) != -1)
            {
                s = s.Replace(GoldMineUISystem.Delimeter + GoldMineUISystem.Delimeter, GoldMineUISystem.Delimeter);
            }
            
            while (s.EndsWith(GoldMineUISystem.Delimeter))
            {
                s = s.Remove(s.LastIndexOf(GoldMineUISystem.Delimeter));
            }

            // The delimiter is swapped for a bell character so that Split can take one char even
            // when the delimiter is longer.
            string[] arrTemp = s.Replace(GoldMineUISystem.Delimeter, "\a").Split('\a');
            int numTokens = arrTemp.GetLength(0);

            if (numTokens >= number)
                sToken = arrTemp[number - 1];

            return sToken;
        }

        /// <summary>
        /// Returns the string at the nth position in a sting
        /// </summary>
        /// <param name="sString">The string to parse</param>
        /// <param name="number">The number of strings to look for</param>
        public string GetTokenAt(string sString, string sDelim, int number)
        {
            // Walks left to right, cutting one token per pass until the count reaches number. For
            // "a,b,c" with "," and number 2 it returns "b". Number 5, or 0, which never equals the
            // count, runs to the end and returns "c".
            string sToken = string.Empty;
            string s = sString;
            int nCount = 0;
            int nIndex = 0;

            do  {
                nIndex = s.IndexOf(sDelim);
                nCount++;
                if (nIndex != -1)
                {
                    sToken = s.Substring(0, nIndex);
                }
                else
                {
                    // With no delimiter left the remaining tail is the last token, so a number past
                    // the token count gives that last token.
                    sToken = s; // you are at the last token so pass back the remaining string - makes this work going from right to left
                }

                // When no delimiter is left, nIndex is -1 and the start index is one less than the
                // delimiter length; the loop test then ends the walk.
                s = s.Substring(nIndex + sDelim.Length);
                
             } while (nIndex != -1 && nCount != number);

            return sToken;
        }

        /// <summary>
        /// Resolves the GM.ini to use. It starts with GM.ini in the SysDir macro's folder, returns
        /// an empty string if that file is missing, and prefers the folder named by the RealINI key
        /// whenever that folder also holds a GM.ini.
        /// </summary>
        private string GetGmIniPath()
        {
            string sGmIniPath = string.Empty;
            if (ThreadHelper.IsGMRunning())
            {
                // Register this to fire when word actually does a Mail Merge
                GoldMineUISystem.RegisterWordMergeEvent();
                string sSysDir = ThreadHelper.FixPath(GoldMineUISystem.GetMacro("&SysDir"));
                sGmIniPath = sSysDir + "GM.ini";
                if (!System.IO.File.Exists(sGmIniPath))
                {
                    sGmIniPath = string.Empty;
                }
                else
                {
                    string sCustomIni = ThreadHelper.FixPath(ReadIni("GoldMine", "RealINI", string.Empty, sGmIniPath));
                    if (!string.IsNullOrEmpty(sCustomIni) && System.IO.File.Exists(sCustomIni + "GM.ini"))
                    {
                        sGmIniPath = sCustomIni + "GM.ini";
                    }
                }
            }
            else
            {
                // When GM isn't running, shutdown is called and the empty path is returned.
                GoldMineUISystem.GMSys_GoldMineShutDown();
            }
            return sGmIniPath;
        }

        /// <summary>
        /// Drop-down selection callback; the selected item's id is used as the field name, so ids
        /// such as "gmCompany" go through the "gm" prefix handling in AddWordGMField.
        /// </summary>
        public void getDatabaseMacro(IRibbonControl control, string id, int index)
        {
            AddGMField(id);
        }
        
        /// <summary>
        /// Makes the host ask again for every dynamic part of the ribbon; nothing happens before
        /// OnLoad has stored the handle.
        /// </summary>
        public void Invalidate(IRibbonControl control)
        {
            if (m_Ribbon != null)
            {
                m_Ribbon.Invalidate();
            }
        }

        /// <summary>
        /// Button callback for every generated field button; the button's tag, not its label, names
        /// the field.
        /// </summary>
        public void addGMDBField(IRibbonControl control)
        {
            AddGMField(control.Tag);
        }

        /// <summary>
        /// Both StartGM calls must succeed, each with its own prompt text; an empty tag stops after
        /// the first, and a host that is neither Word nor Excel inserts nothing.
        /// </summary>
        private void AddGMField(string sToParse)
        {
            if (GoldMineUISystem.StartGM(true, "GoldMine needs to be running to add a GoldMine field."))
            {
                if (!string.IsNullOrEmpty(sToParse))
                {
                    // Ensure GM Is Running
                    if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMInsField")))
                    {
                        if (GoldMineUISystem.AppType == ApplicationType.Word)
                        {
                            AddWordGMField(sToParse);
                        }
                        else if (GoldMineUISystem.AppType == ApplicationType.Excel)
                        {
                            AddExcelGMField(sToParse);
                        }
                    }
                }
            }
        }

        private string ChangePathToURI(string sPath)
        {
            try
            {
                if (string.IsNullOrEmpty(sPath))
                {
                    return string.Empty;
                }
                else
                {
                    Uri uri = new Uri(sPath);
                    return uri.ToString();
                }
            }
            catch
            {
                return sPath;
            }
        }
       
        private void AddWordGMField(string sToParse)
        {
            // The document, range, bookmark and field objects are fetched before the tag is
            // checked, so these host calls run even for header or prompt entries.
            object oDoc = InvokeAppGetProperty("ActiveDocument");
            object oSelection = InvokeAppSelection();
            object oRange = InvokeRange(oSelection);
            object oBookmarks = InvokeBookMarks(oDoc);
            object oFields = InvokeFields(oDoc);

            // Tags starting with HEADERSTART and the "choose a field" prompt text are not fields,
            // so nothing is inserted for them.
            if (!sToParse.StartsWith(HEADERSTART) && !sToParse.Equals(ThreadHelper.GetResourceText("txtChooseGMField"), StringComparison.InvariantCultureIgnoreCase))
            {
                string sMacro = sToParse.Trim(); // This has the "&" replaced with nothing unless in recursive call
                // User variables are recognised either by a menu id ("gmUV…") or by the tag form
                // ("&User_Var."), and never count as DB fields even when they contain "_".
                bool bIsUserVariable = sMacro.StartsWith("gmUV", StringComparison.InvariantCultureIgnoreCase) || sMacro.StartsWith("&User_Var.", StringComparison.InvariantCultureIgnoreCase);
                // A menu id is rebuilt into the tag form, so "gmUVRegion" becomes
                // "&User_Var.Region".
                if (bIsUserVariable && sMacro.StartsWith("gmUV", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Coming from menu and stripped "&" if at the beginning. 
                    // Need to put it back since we need this format internally
                    sMacro = "&User_Var." + sMacro.Substring(4);
                }
                // Everything from the first " (" on is cut off, so "&User_Var.Region  (West)"
                // becomes "&User_Var.Region".
                if (sMacro.IndexOf(" (") != -1)
                {
                    // Strip away the custom description if coming from menu.
                    sMacro = sMacro.Substring(0,sMacro.IndexOf(" (")).Trim();
                }

                bool bHasDBField = false;
                if (!bIsUserVariable)
                {
                    // "->" must come after at least one character; "CONTACT1->KEY1" becomes
                    // "CONTACT1_KEY1" here, and any name with "_" and no "->" is taken as already
                    // in native form.
                    bHasDBField = sMacro.IndexOf("->") > 0; // Standard consolidated DB field format already Replaced all the spaces with "|"s
                    if (bHasDBField)
                    {
                        // Strip the "->" off the string to turn it into a standard non "->" DB Field Name representation.
                        sMacro = sMacro.Replace("->", "_"); // Need to convert this back to "_" separator between DB and FieldName which is the true internal GM DB Field Name
                    }
                    else
                    {
                        bHasDBField = sMacro.IndexOf("_") != -1; // Pre-Formatted Native GoldMine DB Field Name
                    }
                }
                // Rebuilt at the first "_" only, so "CONTACT1_KEY1" gives "CONTACT1->KEY1" and
                // "CONTACT2_U_REGION" gives "CONTACT2->U_REGION".
                if (bHasDBField)
                {
                    // Replace the _ that indicates DBName/NameFieldName with -> that indicates the pair to the Word API and internal 
                    // strucutre for display:
                    // Only the first "_" separates them; a field's own name may hold more.
                    sMacro = sMacro.Substring(0, sMacro.IndexOf("_")) + "->" + sMacro.Substring(sMacro.IndexOf("_") + 1);
                }
                else
                {    
                    // Menu ids such as "gmCompany" become "&Company"; tags that already start with
                    // "&" pass through unchanged.
                    if (sMacro.StartsWith("gm"))
                    {
                        sMacro = "&" + sMacro.Substring(2); // Other cases
                    }
                }

                //
                // Bookmark Name validation table including '&'
                //  + Valid Characters: A through Z, a through z, 0 through 9, underscore character '_'.
                //  + A number cannot be used as the first character of the name. <-- This rule does not apply here. All bookmarks already have proper names.
                //  + Bookmark names cannot contain spaces. <-- We need to fix this rule for spaces.

                // Just a precaution, but we don't want to crash GM if the bookmark replace fails here:
                try
                {
                    // The bookmark is named from the macro with "&" and "->" removed and spaces
                    // turned to "_": "CONTACT1->KEY1" gives "CONTACT1KEY1" and "&User_Var.Region"
                    // gives "User_Var.Region". It marks the same range that receives the field.
                    InvokeAdd(oBookmarks, new object[] { 
                    sMacro.Replace("&",string.Empty).Replace("->",string.Empty).Replace(" ","_"),
                    oRange });
                }
                catch (Exception ex)
                {
                    // A failed bookmark is only logged; the finally block still inserts the field,
                    // so the field does not depend on the bookmark.
                    ThreadHelper.LogException(ex);
                }
                finally
                {
                    // The signature inserts a picture field that links to the signature file, and
                    // only when that file exists; otherwise nothing is inserted. The last argument
                    // is the preserve-formatting flag of the Word Fields.Add call.
                    if (sMacro.Equals("&Signature", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Here we import the signature from the GM Mail Merge Options setting
                        string sSigFile = GetSigFile();
                        if (File.Exists(sSigFile))
                        {
                            WdFieldType fldType = WdFieldType.wdFieldIncludePicture;
                            InvokeAdd(oFields, new object[] { oRange, fldType, "\"" + ChangePathToURI(sSigFile) + "\"", TRUE });
                        }
                    }
                    else if (bFlatText)
                    {
                        // No Dynamic Lookup, just write flat text
                        string sLiveMacro = GoldMineUISystem.GetMacro(sMacro);
                        // In flat-text mode the macro is resolved now and written as plain text; a
                        // null result leaves the range unchanged.
                        if (sLiveMacro != null)
                        {
                            InvokeSetProperty(oRange, "Text", sLiveMacro);
                        }
                    }
                    else
                    {
                        // UseDDE chooses a DDE field; otherwise a DDEAuto field is used and the "
                        // \t" switch is added to its code.
                        WdFieldType fldType = (Properties.Settings.Default.UseDDE) ? WdFieldType.wdFieldDDE : WdFieldType.wdFieldDDEAuto;
                        // Without a DB field, or with no loaded field list, the type can't be
                        // looked up, so the plain CHARFORMAT code is used; for "&Company" that is
                        // the data code for "&Company" followed by " \* CHARFORMAT".
                        if (!bHasDBField || GoldMineUISystem.FieldList == null || GoldMineUISystem.FieldList.Count == 0)
                        {
                            InvokeAdd(oFields, new object[] { 
                            oRange, fldType, "GOLDMINE DATA " + sMacro + " \\* CHARFORMAT" + ((Properties.Settings.Default.UseDDE)?string.Empty : " \\t"),
                            FALSE });
                        }
                        else
                        {
                            // We know what type of field this is now since we have populate the full structure of the db fields
                            string sDB = sMacro.Substring(0, sMacro.IndexOf("->"));
                            // Takes the field list's first entry whose name and DB both match
                            // without regard to case; the name is trimmed, the DB part is not.
                            string sName = sMacro.Substring(sMacro.IndexOf("->") + 2).Trim();
                            GMField _field = null;
                            foreach (GMField field in GoldMineUISystem.FieldList)
                            {
                                if (field.sName.Equals(sName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    if (field.sDB.Equals(sDB, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        _field = field;
                                        break;
                                    }
                                }
                            }
                            // A field that isn't found or whose sType isn't "N" gets the same
                            // plain code as above.
                            if (_field == null || !_field.sType.Equals("N"))
                            {
                                InvokeAdd(oFields, new object[] { 
                                oRange, fldType, "GOLDMINE DATA " + sMacro + " \\* CHARFORMAT" + ((Properties.Settings.Default.UseDDE)?string.Empty:" \\t"),
                                FALSE });
                            }
                            else
                            {
                                // We found the field and confirmed it is a Numeric field 
                                // Add the decimal symbols format
                                if (_field.nDec == 0)
                                {
                                    InvokeAdd(oFields, new object[] { 
                                    oRange, fldType, "GOLDMINE DATA " + sMacro + " \\* CHARFORMAT" + ((Properties.Settings.Default.UseDDE)?string.Empty : " \\t"),
                                    FALSE });
                                }
                                else
                                {
                                    // Numeric fields with decimals get a number picture instead of
                                    // CHARFORMAT: nDec 2 gives \# "#.##", plus " \t" when UseDDE
                                    // is off; nDec 0 keeps the plain code.
                                    string sFormatDecimal = "GOLDMINE DATA " + sMacro + " \\# \"#." + new string('#', _field.nDec) + "\"";
                                    if (!Properties.Settings.Default.UseDDE)
                                    {
                                        sFormatDecimal += " \\t";
                                    }
                                    InvokeAdd(oFields, new object[] { 
                                    oRange, fldType, sFormatDecimal, FALSE });                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
