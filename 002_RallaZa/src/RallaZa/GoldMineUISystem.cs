/*
 * Wraps the GoldMine COM interfaces for an Office add-in: it builds small GMAPI XML requests,
 * sends them through a shared UI object or a per-call data object, and parses the XML replies into
 * strings, dictionaries, field lists and ribbon dropDown elements. Most public methods first test
 * IsGMRunning, then call RegisterWordMergeEvent so the shared COM objects exist and the Word merge
 * listener is registered, and call GMSys_GoldMineShutDown to release those objects when GoldMine
 * is gone. The static GMUI, GMSys, FieldList and gsUserName are shared by every caller, and myLock
 * serialises shutdown and macro evaluation. Office-side actions go through delegate fields that
 * this class only invokes, so they must be assigned before history, merge or ribbon code runs.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop;
using System.Collections;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RallaZa
{
   internal sealed partial class GoldMineUISystem
   {
      #region Member_Variables

      /// <summary>
      /// Shared GoldMine UI COM object; null means none is held, and GMSys_GoldMineShutDown
      /// releases it and resets it to null.
      /// </summary>
      private static GoldMine.UI GMUI = null;
      /// <summary>
      /// Second shared COM object; it is only tested for null and released here, and together with
      /// GMUI it decides what IsGMUIorSysNull reports.
      /// </summary>
      private static GoldMine.GMSystemEvents GMSys = null;
      /// <summary>
      /// Separator found in the hidden bookmark text read by InsertHistory, where each occurrence
      /// is turned into a tab before the text is split into fields.
      /// </summary>
      public static string Delimeter = "#*#";

      /// <summary>
      /// Field list shared by AddGMDataFields and AddUserVarFields; each builder replaces it, so it
      /// holds whatever the last builder produced.
      /// </summary>
      public  static List<GMField> FieldList = null;

      private static bool bWarnedAboutVersion = false;
      /// <summary>
      /// Cached GoldMine user name; setGMUserName fills it from the &amp;Username macro or from the
      /// stored setting, and LinkDoc and AddUserVarFields read it.
      /// </summary>
      public static string gsUserName = string.Empty;

      /// <summary>
      /// Monitor used by GMSys_GoldMineShutDown and GetMacro; C# locks are re-entrant, so GetMacro
      /// can call the shutdown while holding it on the same thread.
      /// </summary>
      public static object myLock = new Object();

      // delegate instances
      public static delHandleWordMerge dHandleWordMerge = null;
      /// <summary>
      /// Office-side delegates are null here and never assigned in this class; InsertHistory,
      /// ProcessAP, RemoveLinkedDoc and ReadGMFieldsOneWayOrAnother invoke them and need them set
      /// first.
      /// </summary>
      public static delInvokeSetProperty dInvokeSetProperty = null;
      public static delInvokeStatusBarText dInvokeStatusBarText = null;
      public static delInvokeAppSetProperty dInvokeAppSetProperty = null;
      public static delInvokeAppMethod dInvokeAppMethod = null;
      public static delInvokeAppGetProperty dInvokeAppGetProperty = null;
      public static delInvokeGetPropertyWithoutArgs dInvokeGetProperty1 = null;
      public static delInvokeGetPropertyWithArgs dInvokeGetProperty2 = null;
      public static delInvokeBookMarks dInvokeBookMarks = null;
      public static delInvokeItem dInvokeItem = null;
      public static delGetBaseOfficeObject dGetBaseOfficeObject = null;
      public static delVarRead dVarRead = null;


      // application type
      public static ApplicationType AppType = ApplicationType.Other;

      #endregion

      #region GoldMine_UI_Initialization

      /// <summary>
      /// Brings the GoldMine main window to the front if it is running, after making sure the
      /// listener is registered; otherwise releases the COM objects.
      /// </summary>
      public static void SetGMFocus()
      {
         if (ThreadHelper.IsGMRunning())
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            // FindWindowA takes a window class name first and a title second, so the window is
            // found by class name alone.
            IntPtr hndl = ThreadHelper.FindWindowA("GMFRAME", null);
            ThreadHelper.SetForegroundWindow(hndl);
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();

         }
      }

      /// <summary>
      /// Returns true only when both GMUI and GMSys are null; a single live object is enough to
      /// make it return false, which callers use to decide whether creation or shutdown is needed.
      /// </summary>
      public static bool IsGMUIorSysNull()
      {
         if (GoldMineUISystem.GMUI != null || GoldMineUISystem.GMSys != null)
         {
            return false;
         }

         return true;
      }
      /// <summary>
      /// Uses false for the overload's flag; RegisterWordMergeEvent and StartGM pass their own
      /// value, taken from the settings or the force flags.
      /// </summary>
      public static bool CreateGMObjects()
      {
         return GoldMineUISystem.CreateGMObjects(false);
      }

      /// <summary>
      /// <para>Checks if the running GM instance is a 'master' instance. If it's not, the GM user probably cannot 
      /// use user variables, and so we will tweak those fields a little.</para>
      /// </summary>
      //-------------------------------------------------------------------------------------
      public static bool IsMaster()
      {
         // Stays false when GoldMine is not running, when initialisation is not safe, or when the
         // reply does not carry both "1" values.
         bool bRet = false;
         if (ThreadHelper.IsGMRunning() && ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word))
         {
            XmlDocument doc = new XmlDocument();
            // GMDataExecute returns an empty string when nothing was executed, and LoadXml would
            // then throw, so this method relies on getting a reply.
            doc.LoadXml(GoldMineUISystem.GMDataExecute("<GMAPI call=\"UserAccess\"/>"));
            // Both tests must pass: the first child's code attribute shows the call worked, and
            // the text under the second child gives the access flag, so code "1" with a flag of
            // "0" still means not master.
            if (doc.DocumentElement.ChildNodes[0].Attributes["code"].InnerText == "1" && doc.DocumentElement.ChildNodes[1].FirstChild.InnerText == "1")
            {
               bRet = true;
            }
         }
         return bRet;

      }

      #endregion
      #region GoldMine_Connect_Methods
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      private static void RegisterWordMergeAfterDelay()
      {
         // Waits one second on the worker thread before registering, so the caller of
         // RegisterWordMergeDelay returns at once.
         Thread.Sleep(1000);
         RegisterWordMergeEvent();
      }//RegisterWordMergeAfterDelay()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void RegisterWordMergeDelay()
      {
         // Starts the delayed registration on a separate thread; nothing waits for it, so callers
         // cannot assume the listener is registered on return.
         Thread t = new Thread(new ThreadStart(RegisterWordMergeAfterDelay));
         t.Start();
         t = null;
      }//RegisterWordMergeDelay()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void RegisterWordMergeEvent()
      {
         // Passes false, so object creation follows only the DontAsk setting.
         RegisterWordMergeEvent(false);
      }//RegisterWordMergeEvent()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void RegisterWordMergeEvent(bool bForceGMUI)
      {
         // COM objects are created only when neither shared object exists and
         // SafeToInitGMAPISilently agrees; a failure is logged and the listener step below still
         // runs.
         if (GoldMineUISystem.IsGMUIorSysNull() && ThreadHelper.SafeToInitGMAPISilently())
         {
            // The force flag and the DontAsk setting are combined, so either one being true passes
            // true to CreateGMObjects.
            if (!GoldMineUISystem.CreateGMObjects(bForceGMUI || RallaZa.Properties.Settings.Default.DontAsk))
            {
               ThreadHelper.WriteLogFileLine("Couldn't create the GM objects!");
            }
         }


         // Registration is attempted only for Word, only once while IsListenerRegistered is false,
         // and only while GoldMine runs, so repeated calls are cheap.
         if (GoldMineUISystem.AppType == ApplicationType.Word && !ThreadHelper.IsListenerRegistered && ThreadHelper.IsGMRunning())
         {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(GoldMineUISystem.GMUIExecute("<GMAPI call=\"RegisterWordMerge\"/>"));
            // The flag comes from the first attribute of the reply's first child, so only a code
            // of "1" marks the listener as registered and any other reply allows a retry on the
            // next call.
            ThreadHelper.IsListenerRegistered = doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1";
            if (ThreadHelper.IsListenerRegistered)
            {
               ThreadHelper.WriteLogFileLine("Office Event Listener is registered to GM!");
            }
            else
            {
               ThreadHelper.WriteLogFileLine("Office Event Listener is not registered to GM!");
            }
         }
      }//RegisterWordMergeEvent()

      #endregion
      #region GoldMine_WordMerge_Handling
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      private static bool CheckIfMergeDoc(string sXML)
      {
         // Parses the raw event text and delegates to the XmlDocument overload; malformed XML
         // throws here.
         XmlDocument doc = new XmlDocument();
         doc.LoadXml(sXML);
         return CheckIfMergeDoc(doc);
      }//CheckIfMergeDoc()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      private static bool CheckIfMergeDoc(XmlDocument doc)
      {
         // A root without an event attribute is not a merge; the value "MergeDoc" matches
         // regardless of case, so "mergedoc" also counts.
         if (doc.DocumentElement.Attributes["event"] != null && doc.DocumentElement.Attributes["event"].InnerText.Equals("MergeDoc", StringComparison.InvariantCultureIgnoreCase))
            return true;
         else
            return false;

      }//CheckIfMergeDoc()



      //-------------------------------------------------------------------------------------
      // called by GM when the Word Merge Ribbon is clicked
      //-------------------------------------------------------------------------------------
      private static bool GMUI_GMEvent(string sXml)
      {
         ThreadHelper.WriteLogFileLine("GM is sending an event");
         // Any event text containing the quoted word Ping, in any case, is acknowledged without
         // further work.
         if (sXml.IndexOf("\"Ping\"", StringComparison.InvariantCultureIgnoreCase) == -1)
         {
            if (GoldMineUISystem.CheckIfMergeDoc(sXml))
            {
               try
               {
                  ThreadHelper.WriteLogFileLine("Event from GM indicates a new merge");
                  // The thread is created before starting so its ManagedThreadId can be written
                  // into the event record first.
                  Thread thMerge = new Thread(new ThreadStart(GoldMineUISystem.dHandleWordMerge.Invoke));
                  XmlDocument doc = new XmlDocument();
                  doc.LoadXml(sXml);
                  // A GUID with its dashes removed gives a 32-character hex tag, stored on the
                  // event and used in the thread name so each merge thread and its record can be
                  // matched.
                  string sGuid = Guid.NewGuid().ToString().Replace("-", string.Empty);
                  doc.DocumentElement.SetAttribute("GUID", sGuid);
                  // The id is stored with a trailing bar, so ThreadOrder grows as a bar-terminated
                  // list, for example "12|15|" after two merges.
                  string sThread = thMerge.ManagedThreadId + "|";
                  doc.DocumentElement.SetAttribute("Thread", sThread);
                  // The tagged event and its place in ThreadOrder are recorded before Start, so
                  // they already exist when the new thread begins running the merge handler.
                  ThreadHelper.listThreads.Add(doc.OuterXml);
                  ThreadHelper.ThreadOrder += sThread;
                  thMerge.Name = "Merge" + sGuid;
                  thMerge.Start();
               }
               catch (Exception ex)
               {
                  // Failures are logged rather than thrown, so GoldMine always receives true for
                  // the event.
                  ThreadHelper.LogException(ex);
               }
            }
         }
         return true;
      }//GMUI_GMEvent()
      #endregion

      #region GoldMine_COM_Objects_Creation_TearDown
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void GMSys_GoldMineShutDown()
      {
         // Held for the whole teardown so a concurrent GetMacro or second shutdown cannot use or
         // release the COM objects halfway.
         lock (myLock)
         {
            // Does nothing when both objects are already null, which makes repeated shutdown calls
            // harmless.
            if (!GoldMineUISystem.IsGMUIorSysNull())
            {
               ThreadHelper.WriteLogFileLine("GMSys_GoldMineShutDown entry");
               try
               {
                  if (GoldMineUISystem.GMUI != null)
                  {
                     // The listener is unregistered only while GoldMine still runs; otherwise the
                     // release proceeds without the call.
                     if (ThreadHelper.IsListenerRegistered && ThreadHelper.IsGMRunning())
                     {
                        try
                        {
                           // Sends RegisterWordMerge with the value 0, the counterpart of the
                           // registration request in RegisterWordMergeEvent.
                           GoldMineUISystem.GMUIExecute("<GMAPI call=\"RegisterWordMerge\">0</GMAPI>");
                           ThreadHelper.WriteLogFileLine("GMSys_GoldMineShutDown unregistered for Word Listener");
                           ThreadHelper.IsListenerRegistered = false;
                           ThreadHelper.WriteLogFileLine("GMSys_GoldMineShutDown unregistered GM Event callback");
                        }
                        catch (Exception ex)
                        {
                           ThreadHelper.LogException(ex);
                        }
                     }
                     // Full release drops every runtime reference to the UI COM object; the field
                     // is nulled afterwards so nothing reuses it.
                     Marshal.FinalReleaseComObject(GoldMineUISystem.GMUI);
                  }
               }
               catch (Exception ex)
               {
                  ThreadHelper.LogException(ex);
               }
               // Separate try block so a failure while releasing GMUI does not stop GMSys from
               // being released.
               try
               {
                  if (GoldMineUISystem.GMSys != null)
                  {
                     ThreadHelper.WriteLogFileLine("GMSys_GoldMineShutDown unregistered GM SysEvent callback");
                  }
                  if (GoldMineUISystem.GMSys != null)
                  {
                     Marshal.FinalReleaseComObject(GoldMineUISystem.GMSys);
                  }
               }
               catch (Exception ex)
               {
                  ThreadHelper.LogException(ex);
               }
               // Fields and the listener flag are reset even when a release threw, so the next
               // call starts from a clean state and re-creates the objects.
               GoldMineUISystem.GMUI = null;
               GoldMineUISystem.GMSys = null;
               ThreadHelper.IsListenerRegistered = false;
               ThreadHelper.WriteLogFileLine("GMSys_GoldMineShutDown exit");
            }//if

         }//lock
      }//GMSys_GoldMineShutDown()



      #endregion

      #region GoldMine_XML_Helper_Methods
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      private static int helpGetSimpleXmlRet(XmlDocument doc, ref string sMessage)
      {
         // Reads the common reply shape: the text of the root's first child becomes the message,
         // and that child's first attribute becomes the returned code.
         int iRet = 0;
         sMessage = doc.DocumentElement.FirstChild.InnerText;
         // Convert.ToInt32 throws FormatException when that attribute is not numeric, so a reply
         // without a numeric code surfaces as an exception to the caller.
         iRet = Convert.ToInt32(doc.DocumentElement.FirstChild.Attributes[0].InnerText);
         return iRet;
      }//helpGetSimpleXmlRet()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      private static void helpAddDataNode(XmlElement elParent, string sName, string sValue)
      {
         // Adds the node even when the value is null or empty, so the element is always present in
         // the request.
         helpAddDataNode(elParent, sName, sValue, true);
      }//helpAddDataNode()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      private static void helpAddDataNode(XmlElement elParent, string sName, string sValue, bool bAddIfEmpty)
      {
         // With bAddIfEmpty false, a null or empty value adds nothing; with it true, an element is
         // always added and a null value becomes empty text.
         if ((sValue != null && sValue != string.Empty) || bAddIfEmpty)
         {
            // Each value becomes <data name="sName">sValue</data> under the parent, the element
            // shape used by every GMAPI request here.
            XmlElement el = elParent.OwnerDocument.CreateElement("data");
            el.InnerText = sValue == null ? string.Empty : sValue;
            el.SetAttribute("name", sName);
            elParent.AppendChild(el);
         }
      }//helpAddDataNode()
      #endregion

      #region GoldMine_COM_Method_Wrappers
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string GMUIExecute(string sXmlIn)
      {
         // Stays empty when GoldMine is not running, when no UI object could be had, or when the
         // call throws; callers that load it as XML then get an XmlException.
         string sRet = string.Empty;

         try
         {
            bool bWeCreatedIt = false;
            // A UI object is created on demand only when none is shared, GoldMine runs and
            // initialisation is safe; a creation failure leaves GMUI null.
            if (GoldMineUISystem.GMUI == null && ThreadHelper.IsGMRunning() && ThreadHelper.SafeToInitGMAPISilently())
            {
               try
               {
                  GoldMineUISystem.GMUI = new GoldMine.UIClass();
                  bWeCreatedIt = true;
               }
               catch
               {
                  GoldMineUISystem.GMUI = null;
               }
            }
            if (ThreadHelper.IsGMRunning() && GoldMineUISystem.GMUI != null)
            {
               sRet = GoldMineUISystem.GMUI.ExecuteCommand(sXmlIn);
               ThreadHelper.WriteLogFileLine("GMUI ExecuteCommand " + sXmlIn + "\nresults in\n" + sRet);
            }
            else if (!IsGMUIorSysNull())
            {
               GoldMineUISystem.GMSys_GoldMineShutDown();
            }

            // A UI object created just for this call is not kept: the shutdown releases it and any
            // GMSys, unregisters the listener and clears both fields.
            if (bWeCreatedIt && GoldMineUISystem.GMUI != null)
            {
               GoldMineUISystem.GMSys_GoldMineShutDown();
            }
         }
         catch (Exception ex)
         {
            ThreadHelper.LogException(ex);
         }//try
         return sRet;
      }//GMUIExecute()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string GMDataExecute(string sXmlIn)
      {
         string sRet = string.Empty;
         try
         {

            // Each data call creates its own GoldMineData object and releases it afterwards, so no
            // data object is kept between calls.
            if (ThreadHelper.IsGMRunning())
            {
               while (ThreadHelper.IsThreadActive) Thread.Sleep(100);

               GoldMine.GoldMineData gmd = new GoldMine.GoldMineDataClass();
               sRet = gmd.ExecuteCommand(sXmlIn);
               ThreadHelper.WriteLogFileLine("GMData ExecuteCommand " + sXmlIn + "\nresults in\n" + sRet);
               Marshal.ReleaseComObject(gmd);
               gmd = null;

            }


         }
         catch (Exception ex)
         {
            ThreadHelper.LogException(ex);
         }//try

         return sRet;
      }//GMDataExecute(string sXmlIn) 
      
      
      #endregion

      #region GoldMine_DatabaseMethods
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool GetDbEngineData(string sTable, ref bool isMSSQL, ref string sDBOwner, ref string sDBName)
      {
         // Returns true only on a code "1" reply; the ref values are written only then, and owner
         // and name only for MSSQL, so callers keep their defaults otherwise.
         if (ThreadHelper.IsGMRunning())
         {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"getDbEngineType\"/>");
            // An empty or null table name is sent as Contact1.
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Table", !string.IsNullOrEmpty(sTable) ? sTable : "Contact1");
            // The reply replaces the request in the same document, so the XPath queries below read
            // the reply.
            doc.LoadXml(GoldMineUISystem.GMDataExecute(doc.OuterXml));
            if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
            {
               // TYPE is compared case-insensitively with MSSQL; any other engine type leaves
               // isMSSQL false.
               isMSSQL = (doc.SelectSingleNode("GMAPI/data/data[@name=\"TYPE\"]")).InnerText.Equals("MSSQL", StringComparison.InvariantCultureIgnoreCase);
               if (isMSSQL)
               {
                  sDBOwner = (doc.SelectSingleNode("GMAPI/data/data[@name=\"DBOWNER\"]")).InnerText;
                  sDBName = (doc.SelectSingleNode("GMAPI/data/data[@name=\"DBNAME\"]")).InnerText;
               }
               return true;
            }
         }
         else
         {
            GMSys_GoldMineShutDown();
         }
         return false;
      }//GetDbEngineData()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static XmlDocument LoadGMFields()
      {

         bool bIsMSSQL = false;
         string sDBName = string.Empty;
         string sDBOwner = string.Empty;
         // Engine data is read for contudef, the table queried below; without it no query is run
         // and null is returned.
         if (GetDbEngineData("contudef", ref bIsMSSQL, ref sDBOwner, ref sDBName))
         {
            // Selects the CONTACT1 and CONTACT2 field definitions, leaving out NOTES in upper or
            // lower case, ordered by description so the list reads in description order.
            String sSql = "SELECT dbfname, field_name, field_type, fielddesc, field_dec FROM {0}.{1}.contudef WHERE (dbfname='CONTACT1' OR dbfname='CONTACT2') AND field_name <> 'NOTES' AND field_name <> 'notes' ORDER BY fielddesc, dbfname, field_name";
            if (!bIsMSSQL)
            {
               // Non-MSSQL engines get an unqualified table: "FROM {0}.{1}.contudef" becomes "FROM
               // contudef".
               sSql = sSql.Replace("{0}.{1}.", string.Empty);
            }
            else
            {
               // Empty parts are removed before formatting: with DBName empty and owner "dbo",
               // "{0}.{1}.contudef" becomes "{1}.contudef" and then "dbo.contudef"; with both set
               // to "db1" and "dbo" it becomes "db1.dbo.contudef".
               if (string.IsNullOrEmpty(sDBName))
               {
                  sSql = sSql.Replace("{0}.", string.Empty);
               }
               if (string.IsNullOrEmpty(sDBOwner))
               {
                  sSql = sSql.Replace("{1}.", string.Empty);
               }
               sSql = string.Format(sSql, sDBName, sDBOwner);
            }
            return GoldMineUISystem.PerformSQLQuery(sSql);
         }

         return null;
      }//LoadGMFields()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static HybridDictionary ReadContact(string sRecIdOrAccountNo)
      {
         // Reads the primary contact first, falling back to the supplementary record only when
         // that yields nothing.
         return ReadContact(sRecIdOrAccountNo, false);
      }//ReadContact()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static HybridDictionary ReadContact(string sRecIdOrAccountNo, bool bSkipContact1)
      {
         HybridDictionary hdRet = new HybridDictionary();

         // A null or empty identifier returns an empty dictionary without calling GoldMine.
         if (string.IsNullOrEmpty(sRecIdOrAccountNo))
         {
            return hdRet;
         }

         XmlDocument doc = new XmlDocument();
         if (!bSkipContact1)
         {
            doc.LoadXml("<GMAPI call=\"ReadContact\"/>");
            // The trimmed length picks the key: 15 characters or fewer is sent as RecID, longer as
            // AccountNo, so a 14-character value goes as RecID and a 20-character one as
            // AccountNo; the untrimmed value is what gets sent.
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, sRecIdOrAccountNo.Trim().Length <= 15 ? "RecID" : "AccountNo", sRecIdOrAccountNo);
            doc.LoadXml(GoldMineUISystem.GMDataExecute(doc.OuterXml));

            XmlNodeList xmlNodeList = doc.SelectNodes("GMAPI/data/data");
            foreach (XmlNode node in xmlNodeList)
            {
               try
               {
                  // HybridDictionary.Add throws on a duplicate key or when a node has no
                  // attribute; the empty catch skips such nodes, so the first value for a name is
                  // kept.
                  hdRet.Add(node.Attributes[0].InnerText, node.InnerText);
               }
               catch
               { }
            }
         }
         // Runs when bSkipContact1 is set or the primary read returned no fields; the identifier
         // is then treated as a CONTSUPP record id.
         if (hdRet.Count == 0)
         {
            hdRet = GoldMineUISystem.ReadRecord("CONTSUPP", sRecIdOrAccountNo);
            if (hdRet.Count > 0)
            {
               bool bIsMSSQL = false;
               string sDBName = string.Empty;
               string sDBOwner = string.Empty;
               // Engine data for contsupp decides the SQL dialect and whether the table name is
               // qualified.
               if (GetDbEngineData("contsupp", ref bIsMSSQL, ref sDBOwner, ref sDBName))
               {
                  // Selects one e-mail detail row of record type P linked to the identifier; the
                  // address is split across contsupref and address1.
                  String sSql = "SELECT TOP 1 contsupref, address1 FROM {0}.{1}.contsupp WHERE u_contact='E-MAIL ADDRESS' AND rectype='P' AND linkacct = '{2}'";
                  if (!bIsMSSQL)
                  {
                     // Non-MSSQL rewrites "SELECT TOP " to "SELECT FIRST ", drops the qualifier
                     // and renumbers the link placeholder from {2} to {0}, so a single Format
                     // argument fills it.
                     sSql = sSql.Replace("{0}.{1}.", string.Empty).Replace("SELECT TOP ", "SELECT FIRST ").Replace("{2}", "{0}");
                     // Single quotes are doubled before insertion, so O'Neil becomes O''Neil
                     // inside the quoted literal.
                     sSql = string.Format(sSql, sRecIdOrAccountNo.Replace("'", "''"));
                  }
                  else
                  {
                     sSql = string.Format(sSql, sDBName, sDBOwner, sRecIdOrAccountNo.Replace("'", "''"));
                  }

                  doc = GoldMineUISystem.PerformSQLQuery(sSql);
                  // A failed query or a stopped system gives no document, and no e-mail.
                  XmlNode resultNode = doc == null ? null : doc.SelectSingleNode("GMAPI/data/data/data/data[@name='CONTSUPREF']");
                  if (resultNode != null)
                  {
                     string sEmail = resultNode.InnerText;
                     resultNode = doc.SelectSingleNode("GMAPI/data/data/data/data[@name='ADDRESS1']");
                     if (resultNode != null)
                     {
                        sEmail += resultNode.InnerText;
                     }
                     hdRet.Add("EMAIL", sEmail.Trim());
                  }
               }
            }
         }
         return hdRet;
      }//ReadContact()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static HybridDictionary ReadRecord(string sTable, string sRecID)
      {
         // Returns an empty dictionary when the reply has no data nodes; duplicate or
         // attribute-less nodes are skipped as in ReadContact.
         HybridDictionary hdRet = new HybridDictionary();

         XmlDocument doc = new XmlDocument();
         doc.LoadXml("<GMAPI call=\"ReadRecord\"/>");
         GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "RecID", sRecID);
         GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "TableName", sTable);
         // The reply is parsed without a running check here; an empty reply from GMDataExecute
         // makes LoadXml throw to the caller.
         doc.LoadXml(GoldMineUISystem.GMDataExecute(doc.OuterXml));

         XmlNodeList xmlNodeList = doc.SelectNodes("GMAPI/data/data");
         foreach (XmlNode node in xmlNodeList)
         {
            try
            {
               hdRet.Add(node.Attributes[0].InnerText, node.InnerText);
            }
            catch { }
         }
         return hdRet;
      }//ReadRecord()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void ReadAdditionalContactAndParent(ref MergeData mergeData, ref HybridDictionary dictCS, ref HybridDictionary dictParent)
      {
         // read the secondary contact and get the parent contact
         dictCS = GoldMineUISystem.ReadContact(mergeData.sCSRecID, true);
         // Without an ACCOUNTNO in the secondary record, no parent is read and dictParent is left
         // as the caller passed it.
         if (dictCS.Contains("ACCOUNTNO"))
         {
            // Read the parent contact
            dictParent = GoldMineUISystem.ReadContact(dictCS["ACCOUNTNO"].ToString());

            if (dictParent != null && dictParent.Count > 0)
            {
               if (dictParent.Contains("RECID"))
               {
                  // The parent's RECID becomes the merge's primary record id, so later history
                  // writing can find the primary contact.
                  mergeData.sC1RecID = dictParent["RECID"].ToString();
               }
               // append the values to the CS. first we add ones the CS doesn't have
               foreach (DictionaryEntry de in dictParent)
               {
                  // Parent fields fill only the keys the secondary record lacks, and user fields
                  // starting with U_ are never copied, so the secondary's own values always win.
                  if (!dictCS.Contains(de.Key.ToString()) && !de.Key.ToString().StartsWith("U_"))
                  {
                     ThreadHelper.WriteLogFileLine("Appending " + de.Key.ToString() + " from primary contact to secondary.");
                     // The secondary dictionary is modified in place, which is why it is already
                     // complete before the address comparison below.
                     dictCS.Add(de.Key.ToString(), de.Value.ToString());
                  }
               }

               // now, determine whether the address of the CS is different
               bool bInclusiveCSAddr = false;
               {
                  bool bContactIsDifferent = false;
                  if (dictCS.Contains("ADDRESS1") && !string.IsNullOrEmpty(dictCS["ADDRESS1"].ToString()))
                  {
                     bInclusiveCSAddr = true;
                  }
                  if (dictCS.Contains("ADDRESS2") && !string.IsNullOrEmpty(dictCS["ADDRESS2"].ToString()))
                  {
                     bInclusiveCSAddr = true;
                  }
                  if (dictCS.Contains("ADDRESS3") && !string.IsNullOrEmpty(dictCS["ADDRESS3"].ToString()))
                  {
                     bInclusiveCSAddr = true;
                  }
                  // CITY is compared first; a city present only in the secondary record counts as
                  // different, and the comparison ignores case.
                  if (dictCS.Contains("CITY") && !string.IsNullOrEmpty(dictCS["CITY"].ToString()))
                  {
                     if (dictParent.Contains("CITY"))
                     {
                        bContactIsDifferent = !dictCS["CITY"].ToString().Equals(dictParent["CITY"].ToString(), StringComparison.InvariantCultureIgnoreCase);
                     }
                     else
                     {
                        bContactIsDifferent = true;
                     }
                  }
                  // STATE, ZIP and COUNTRY are compared only while no difference has been found,
                  // so the first mismatch decides; each is skipped when either side lacks it.
                  if (dictCS.Contains("STATE") && !string.IsNullOrEmpty(dictCS["STATE"].ToString()) && dictParent.Contains("STATE") && !bContactIsDifferent)
                  {
                     bContactIsDifferent = !dictCS["STATE"].ToString().Equals(dictParent["STATE"].ToString(), StringComparison.InvariantCultureIgnoreCase);
                  }
                  if (dictCS.Contains("ZIP") && !string.IsNullOrEmpty(dictCS["ZIP"].ToString()) && dictParent.Contains("ZIP") && !bContactIsDifferent)
                  {
                     bContactIsDifferent = !dictCS["ZIP"].ToString().Equals(dictParent["ZIP"].ToString(), StringComparison.InvariantCultureIgnoreCase);
                  }
                  if (dictCS.Contains("COUNTRY") && !string.IsNullOrEmpty(dictCS["COUNTRY"].ToString()) && dictParent.Contains("COUNTRY") && !bContactIsDifferent)
                  {
                     bContactIsDifferent = !dictCS["COUNTRY"].ToString().Equals(dictParent["COUNTRY"].ToString(), StringComparison.InvariantCultureIgnoreCase);
                  }
                  // Example: secondary city "boston" and parent "Boston" are equal, so the
                  // parent's location fields replace the secondary's; "Austin" against "Boston"
                  // keeps the secondary's own.
                  if (!bContactIsDifferent)
                  {
                     // Street lines are copied only when the secondary has none of its own; a
                     // missing parent key makes the indexer return null, which is then stored.
                     if (dictParent.Contains("ADDRESS1") && !bInclusiveCSAddr)
                     {
                        if (dictCS.Contains("ADDRESS1")) dictCS["ADDRESS1"] = dictParent["ADDRESS1"];
                        else dictCS.Add("ADDRESS1", dictParent["ADDRESS1"]);

                        if (dictCS.Contains("ADDRESS2")) dictCS["ADDRESS2"] = dictParent["ADDRESS2"];
                        else dictCS.Add("ADDRESS2", dictParent["ADDRESS2"]);

                        if (dictCS.Contains("ADDRESS3")) dictCS["ADDRESS3"] = dictParent["ADDRESS3"];
                        else dictCS.Add("ADDRESS3", dictParent["ADDRESS3"]);
                     }
                     // Unlike the street lines, CITY, STATE, ZIP and COUNTRY are copied whenever
                     // the parent has them, even if the secondary has street lines.
                     if (dictParent.Contains("CITY"))
                     {
                        if (dictCS.Contains("CITY")) dictCS["CITY"] = dictParent["CITY"];
                        else dictCS.Add("CITY", dictParent["CITY"]);
                     }
                     if (dictParent.Contains("STATE"))
                     {
                        if (dictCS.Contains("STATE")) dictCS["STATE"] = dictParent["STATE"];
                        else dictCS.Add("STATE", dictParent["STATE"]);
                     }
                     if (dictParent.Contains("ZIP"))
                     {
                        if (dictCS.Contains("ZIP")) dictCS["ZIP"] = dictParent["ZIP"];
                        else dictCS.Add("ZIP", dictParent["ZIP"]);
                     }
                     if (dictParent.Contains("COUNTRY"))
                     {
                        if (dictCS.Contains("COUNTRY")) dictCS["COUNTRY"] = dictParent["COUNTRY"];
                        else dictCS.Add("COUNTRY", dictParent["COUNTRY"]);
                     }
                  }
               }
            }
         }
         // Both dictionaries are stored on the merge data whether or not a parent was found, so
         // later calls reuse them instead of reading again.
         mergeData.dictSecondaryContact = dictCS;
         mergeData.dictPrimaryContact = dictParent;
      }//ReadAdditionalContactAndParent

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static XmlDocument PerformSQLQuery(string sSQL)
      {
         XmlDocument doc = null;
         if (ThreadHelper.IsGMRunning())
         {
            // Creates the shared objects and registers the listener first if neither object exists
            // yet.
            if (IsGMUIorSysNull())
            {
               GoldMineUISystem.RegisterWordMergeEvent();
            }
            doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"SQLSTREAM\"/>");

            try
            {
               // The SQL text becomes the root element's text, and the XML writer escapes
               // characters such as < and & in it.
               doc.DocumentElement.InnerText = sSQL;
               doc.LoadXml(GoldMineUISystem.GMDataExecute(doc.OuterXml));
               // A code other than "1" is logged but the reply document is still returned, so
               // callers must check for their own result nodes.
               if (doc.DocumentElement.FirstChild.Attributes[0].InnerText != "1")
               {
                  ThreadHelper.WriteLogFileLine("Error occurred for SQL call. SQL:\n" + sSQL + "\nError:\n" + doc.DocumentElement.FirstChild.InnerText);
               }
            }
            catch (Exception ex)
            {
               // An empty reply makes LoadXml throw and lands here, so a failed call returns null
               // rather than a partial document.
               ThreadHelper.WriteLogFileLine(ex.ToString());
               doc = null;
            }//try
         }
         else
         {
            GMSys_GoldMineShutDown();
         }
         return doc;
      }//PerformSQLQuery()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string ReadValueFromRecID(string sTable, string sField, string sRecID)
      {
         // Null means the record or field could not be read; an empty sRecID returns null without
         // any call.
         string sRet = null;
         if (ThreadHelper.IsGMRunning() && !string.IsNullOrEmpty(sRecID))
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"Open\"/>");
            // The table name is the request body; on success, the first child's text is the area
            // handle used by Move, Read and Close.
            doc.DocumentElement.InnerText = sTable;
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
            {
               string sArea = doc.DocumentElement.FirstChild.InnerText;
               try
               {
                  // move to the record
                  doc.LoadXml("<GMAPI call=\"Move\"/>");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                  // GOTO with the record id as Parameter positions the opened area on that record
                  // before the field is read.
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Command", "GOTO");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Parameter", sRecID);
                  doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
                  if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
                  {
                     doc.LoadXml("<GMAPI call=\"Read\"/>");
                     GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                     GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Field", sField);
                     doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
                     if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
                     {
                        // Only a code "1" read returns the value; failures anywhere leave the
                        // result null.
                        sRet = doc.DocumentElement.FirstChild.InnerText;
                     }
                  }
               }
               finally
               {
                  // close the table
                  doc.LoadXml("<GMAPI call=\"Close\"/>");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                  GoldMineUISystem.GMUIExecute(doc.OuterXml);
               }
            }
         }
         else if (!ThreadHelper.IsGMRunning())
         {
            if (GoldMineUISystem.GMUI != null || GoldMineUISystem.GMSys != null)
            {
               GoldMineUISystem.GMSys_GoldMineShutDown();
            }
         }

         return sRet;
      }//ReadValueFromRecID()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool RecordExistsInTable(string sTable, string sRecID)
      {
         // Stays false on every failure, including an empty id or a table that cannot be opened.
         bool bRet = false;
         if (ThreadHelper.IsGMRunning() && !string.IsNullOrEmpty(sRecID))
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"Open\"/>");
            doc.DocumentElement.InnerText = sTable;
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
            {
               string sArea = doc.DocumentElement.FirstChild.InnerText;
               try
               {
                  // move to the record
                  doc.LoadXml("<GMAPI call=\"Move\"/>");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Command", "GOTO");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Parameter", sRecID);
                  doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
                  // Found only when the GOTO call succeeded and its reply text is "1"; a code "1"
                  // with other text means the record was not found.
                  if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1" && doc.DocumentElement.FirstChild.InnerText == "1")
                  {
                     bRet = true;
                  }
               }
               finally
               {
                  // close the table
                  doc.LoadXml("<GMAPI call=\"Close\"/>");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                  GoldMineUISystem.GMUIExecute(doc.OuterXml);
               }
            }
         }
         // Checked independently of the branch above, so stale objects are released whenever
         // GoldMine is no longer running.
         if (!ThreadHelper.IsGMRunning())
         {
            if (GoldMineUISystem.GMUI != null || GoldMineUISystem.GMSys != null)
            {
               GoldMineUISystem.GMSys_GoldMineShutDown();
            }
         }

         return bRet;
      }//RecordExistsInTable()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool deleteRecID(string sTable, string sRecID)
      {
         // True once a Delete request has been sent after a successful positioning, false
         // otherwise.
         bool bRet = false;
         if (ThreadHelper.IsGMRunning() && !string.IsNullOrEmpty(sRecID))
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"Open\"/>");
            doc.DocumentElement.InnerText = sTable;
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
            {
               string sArea = doc.DocumentElement.FirstChild.InnerText;
               try
               {
                  // go to the top
                  doc.LoadXml("<GMAPI call=\"Move\"/>");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                  // TOP first puts the area on its first record before GOTO jumps to the target.
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Command", "TOP");
                  doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
                  // move to the record to delete
                  doc.LoadXml("<GMAPI call=\"Move\"/>");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Command", "GOTO");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Parameter", sRecID);
                  doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));

                  // Only the reply text "1" triggers the delete, so a GOTO that does not land on
                  // the record leaves the table unchanged.
                  if (doc.DocumentElement.FirstChild.InnerText == "1")
                  {
                     doc.LoadXml("<GMAPI call=\"Delete\"/>");
                     GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                     GoldMineUISystem.GMUIExecute(doc.OuterXml);
                     // The Delete reply is not read; the method returns true as soon as the
                     // request has been sent.
                     bRet = true;
                  }
               }
               finally
               {
                  // close the table
                  doc.LoadXml("<GMAPI call=\"Close\"/>");
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Area", sArea);
                  GoldMineUISystem.GMUIExecute(doc.OuterXml);
               }
            }

         }//if
         if (!ThreadHelper.IsGMRunning())
         {
            if (GoldMineUISystem.GMUI != null || GoldMineUISystem.GMSys != null)
            {
               GoldMineUISystem.GMSys_GoldMineShutDown();
            }
         }
         return bRet;
      }//deleteRecID(string sTable, string sRecID)
      #endregion

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      #region GoldMine_User_Variables_And_Fields
      private static int CompareFields(GMField x, GMField y)
      {
         // Orders fields by sSorter using the culture-aware string comparison of CompareTo.
         return x.sSorter.CompareTo(y.sSorter);

      }
      /// <summary>
      /// Field definitions are reused from the stored settings XML unless it is missing, empty or
      /// older than two minutes, or bForce is set while GoldMine runs; the chosen document then
      /// rebuilds FieldList.
      /// </summary>
      public static XmlDocument ReadGMFieldsOneWayOrAnother(bool bForce)
      {
         ThreadHelper.WriteLogFileLine("Entering ReadGMFieldsOneWayOrAnother().");
         XmlDocument doc = null;
         doc = RallaZa.Properties.Settings.Default.StoredXML;
         // Age of the stored copy; read 3 minutes ago gives 3.0, which is above 2.0 and triggers a
         // re-read.
         TimeSpan ts = DateTime.Now - RallaZa.Properties.Settings.Default.LastReadXML;
         // && binds tighter than ||: the condition is (safe to init and (no stored XML or stale))
         // or (bForce and GoldMine running), so bForce alone does not force a read.
         if (ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word) && (doc == null || doc.DocumentElement == null || ts.TotalMinutes > 2.0) || bForce && ThreadHelper.IsGMRunning())
         {
            try
            {
               // Status text and screen updating are cosmetic; their failures are swallowed so a
               // missing delegate or host error does not stop the field read.
               GoldMineUISystem.dInvokeStatusBarText.Invoke("Please wait, reading GoldMine fields");
               if (GoldMineUISystem.AppType != ApplicationType.Excel)
               {
                  GoldMineUISystem.dInvokeAppSetProperty.Invoke("ScreenUpdating", false);
               }
            }
            catch { }
            try
            {
               if (ThreadHelper.SafeToInitGMAPISilently())
               {
                  // The return value is ignored; LoadGMFields then decides success by giving back
                  // null or a document.
                  GoldMineUISystem.CreateGMObjects(bForce || RallaZa.Properties.Settings.Default.DontAsk);
                  doc = GoldMineUISystem.LoadGMFields();
               }
               else
               {
                  doc = null;
               }
               // When nothing came back and GoldMine is not running, the user may be asked to
               // start it, and the read is retried once after a successful start.
               if (doc == null || doc.DocumentElement == null)
               {
                  if (!ThreadHelper.IsGMRunning() && ThreadHelper.SafeToInitGMAPISilently())
                  {
                     if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMReadFields")))
                     {
                        doc = GoldMineUISystem.LoadGMFields();
                     }
                  }
               }
               // Restores screen updating and clears the status text in its own try, so a failure
               // here does not discard the document already read.
               try
               {
                  if (GoldMineUISystem.AppType != ApplicationType.Excel)
                  {
                     GoldMineUISystem.dInvokeAppSetProperty.Invoke("ScreenUpdating", true);
                     GoldMineUISystem.dInvokeAppMethod.Invoke("ScreenRefresh", null);
                  }
                  GoldMineUISystem.dInvokeStatusBarText.Invoke(string.Empty);
               }
               catch { }
            }
            catch (Exception ex)
            {
               // Any other failure discards the document, leaving FieldList empty below.
               doc = null;
               ThreadHelper.LogException(ex);
            }



         }

         // FieldList is replaced on every call, so it is left empty when no document was obtained.
         FieldList = new List<GMField>();

         if (doc != null)
         {
            bool bNew = false;
            // Two reply shapes are handled: rows under a Row element with upper-case column names,
            // or plain data nodes with mixed-case names; bNew records which shape was found.
            XmlNodeList xnl = doc.SelectNodes("GMAPI/data/data/data[@Name='Row']");
            if (xnl.Count == 0)
            {
               xnl = doc.SelectNodes("GMAPI/data/data");
            }
            else
            {
               bNew = true;
            }
            if (xnl.Count > 0)
            {
               FieldList = new List<GMField>();
               foreach (XmlNode xnode in xnl)
               {
                  try
                  {
                     XmlNode xnDB = null;
                     XmlNode xnFieldName = null;
                     XmlNode xnFieldType = null;
                     XmlNode xnFieldDec = null;
                     if (!bNew)
                     {
                        xnDB = xnode.SelectSingleNode("data[@name=\"DBFName\"]");
                        xnFieldName = xnode.SelectSingleNode("data[@name=\"Field_Name\"]");
                        xnFieldType = xnode.SelectSingleNode("data[@name=\"Field_Type\"]");
                        xnFieldDec = xnode.SelectSingleNode("data[@name=\"Field_Dec\"]");
                     }
                     else
                     {
                        xnDB = xnode.SelectSingleNode("data[@name=\"DBFNAME\"]");
                        xnFieldName = xnode.SelectSingleNode("data[@name=\"FIELD_NAME\"]");
                        xnFieldType = xnode.SelectSingleNode("data[@name=\"FIELD_TYPE\"]");
                        xnFieldDec = xnode.SelectSingleNode("data[@name=\"FIELD_DEC\"]");
                     }


                     // Rows lacking the table or field name are skipped, and a row whose bad
                     // decimal value makes Convert throw is logged and skipped by the catch.
                     if (xnDB != null && xnFieldName != null)
                     {
                        GMField gmf = new GMField();
                        gmf.sDB = xnDB.InnerText.ToUpper();
                        gmf.sName = xnFieldName.InnerText.ToUpper();

                        gmf.sSorter = gmf.sDB + gmf.sName;

                        // A missing type defaults to "C" and a missing decimal count to 0.
                        gmf.sType = xnFieldType == null ? "C" : xnFieldType.InnerText.ToUpper();
                        gmf.nDec = xnFieldDec == null ? 0 : Convert.ToInt32(xnFieldDec.InnerText);
                        XmlNode xnDesc = null;
                        if (!bNew)
                        {
                           xnDesc = xnode.SelectSingleNode("data[@name='FieldDesc']");
                        }
                        else
                        {
                           xnDesc = xnode.SelectSingleNode("data[@name='FIELDDESC']");
                        }
                        if (xnDesc != null)
                        {
                           gmf.sDescription = xnDesc.InnerText.Trim();
                           // With a description, the sort key leads with it, for example "Phone" +
                           // "CONTACT1" + "PHONE1" gives "PhoneCONTACT1PHONE1", so the list sorts
                           // by description first.
                           gmf.sSorter = gmf.sDescription + gmf.sDB + gmf.sName;
                        }
                        else
                        {
                           gmf.sDescription = string.Empty;
                           gmf.sSorter = gmf.sDB + gmf.sName;
                        }
                        FieldList.Add(gmf);

                     }//if
                  }
                  catch (Exception ex)
                  {
                     ThreadHelper.LogException(ex);
                  }
               }//foreach
            }

            if (FieldList.Count > 0)
            {
               FieldList.Sort(new Comparison<GMField>(CompareFields));
            }

         }

         // Releases any held objects if GoldMine stopped during the read.
         if (!ThreadHelper.IsGMRunning())
         {
            if (GoldMineUISystem.GMUI != null || GoldMineUISystem.GMSys != null)
            {
               GoldMineUISystem.GMSys_GoldMineShutDown();
            }
         }
         ThreadHelper.WriteLogFileLine("Exiting ReadGMFieldsOneWayOrAnother().");

         // Returns the document that was used, the stored copy or a fresh one, or null; FieldList
         // has already been rebuilt from it.
         return doc;
      }//ReadGMFieldsOneWayOrAnother()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static XmlElement AddGMDataFields(ref XmlNode group)
      {
         // Returns null when no fields were read, when group is null, or when no items were
         // produced; otherwise the dropDown added to group.
         XmlElement xeGmFields = null;

         XmlDocument gmFieldDoc = GoldMineUISystem.ReadGMFieldsOneWayOrAnother(false);
         if (gmFieldDoc != null && group != null)
         {
            // The element is created in group's document so it can be appended there; the
            // attributes describe a ribbon dropDown with its callback name and key tip.
            xeGmFields = group.OwnerDocument.CreateElement("dropDown");
            xeGmFields.SetAttribute("id", "ddDataBaseFields");
            xeGmFields.SetAttribute("label", "Database");
            xeGmFields.SetAttribute("onAction", "getDatabaseMacro");
            xeGmFields.SetAttribute("screentip", "Contact1 and Contact2 fields");
            xeGmFields.SetAttribute("keytip", "GD");

            if (FieldList.Count > 0)
            {
               foreach (GMField gmf in FieldList)
               {
                  XmlElement xeItem = xeGmFields.OwnerDocument.CreateElement("item");
                  // For CONTACT1, PHONE1 and description "Phone" the item id is "CONTACT1_PHONE1"
                  // and the label "CONTACT1->PHONE1  (Phone)".
                  string sCaption = gmf.sDB + "->" + gmf.sName;
                  if (!String.IsNullOrEmpty(gmf.sDescription))
                  {
                     sCaption += "  (" + gmf.sDescription + ")";
                  }
                  xeItem.SetAttribute("id", gmf.sDB + "_" + gmf.sName);
                  xeItem.SetAttribute("label", sCaption);
                  xeGmFields.AppendChild(xeItem);
               }

               if (xeGmFields.ChildNodes.Count == 0)
               {
                  xeGmFields = null;
               }
               else
               {
                  try
                  {
                     // An append failure is swallowed, and the built element is still returned to
                     // the caller.
                     group.AppendChild(xeGmFields);
                  }
                  catch { }
               }
            }
            else
            {
               xeGmFields = null;
            }
         }
         return xeGmFields;
      }//AddGMDataFields()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static XmlElement AddUserVarFields(ref XmlNode group)
      {
         XmlElement xeGmFields = null;
         // The user name is always refreshed, since the variables are read from that user's ini
         // file.
         GoldMineUISystem.setGMUserName(true);

         // Without a user name, or when the user has no variables, nothing is built and null is
         // returned.
         if (!string.IsNullOrEmpty(gsUserName))
         {
            HybridDictionary hd = GetUserVarVariables(gsUserName);
            if (hd.Count > 0)
            {
               xeGmFields = group.OwnerDocument.CreateElement("dropDown");
               xeGmFields.SetAttribute("id", "ddUserVars");
               xeGmFields.SetAttribute("label", "User Variables");
               xeGmFields.SetAttribute("onAction", "getDatabaseMacro");
               xeGmFields.SetAttribute("screentip", "Variables for " + gsUserName);
               xeGmFields.SetAttribute("keytip", "GV");

               // FieldList is replaced with the user variables, so after this call it no longer
               // holds database fields.
               FieldList = new List<GMField>();
               foreach (DictionaryEntry de in hd)
               {
                  try
                  {
                     // TemplateFolder and ForceFilename are excluded; keys come back upper-cased
                     // from GetUserVarVariables, so the case-insensitive comparison still matches
                     // them.
                     if (!de.Key.ToString().Equals("TemplateFolder", StringComparison.InvariantCultureIgnoreCase)
                     && !de.Key.ToString().Equals("ForceFilename", StringComparison.InvariantCultureIgnoreCase))
                     {
                        GMField gmf = new GMField();
                        // Item ids get the prefix gmUV and labels the prefix &User_Var., so the
                        // key REGION gives id "gmUVREGION" and label "&User_Var.REGION".
                        gmf.sDB = "gmUV" + de.Key.ToString();
                        gmf.sName = "&User_Var." + de.Key.ToString();
                        gmf.sType = "C";
                        gmf.sDescription = de.Value.ToString();
                        FieldList.Add(gmf);
                     }

                  }
                  catch (Exception ex)
                  {
                     ThreadHelper.LogException(ex);
                  }

               }//foreach

               if (FieldList.Count > 0)
               {
                  FieldList.Sort(new Comparison<GMField>(CompareFields));
                  foreach (GMField gmf in FieldList)
                  {
                     XmlElement xeItem = xeGmFields.OwnerDocument.CreateElement("item");
                     string sCaption = gmf.sName;

                     if (!String.IsNullOrEmpty(gmf.sDescription))
                     {
                        sCaption += "  (" + gmf.sDescription + ")";
                     }
                     xeItem.SetAttribute("id", gmf.sDB);
                     xeItem.SetAttribute("label", sCaption);
                     xeGmFields.AppendChild(xeItem);
                  }
               }
               // A dropDown with no items is dropped instead of being added to group.
               if (xeGmFields.ChildNodes.Count == 0)
               {
                  xeGmFields = null;
               }
               else
               {
                  group.AppendChild(xeGmFields);
               }


            }//if

         }//if


         return xeGmFields;

      }//AddUserVarFields

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static HybridDictionary GetUserVarVariables(string sUserName)
      {
         ThreadHelper.WriteLogFileLine("Entering GetUserVarVariables(" + sUserName + ")");
         // Keys are the upper-cased names from the user's ini file; an empty dictionary means no
         // file, no [user_var] section or no entries.
         HybridDictionary hd = new HybridDictionary();
         if (ThreadHelper.SafeToInitGMAPISilently())
         {
            GoldMineUISystem.CreateGMObjects(RallaZa.Properties.Settings.Default.DontAsk);
         }
         if (ThreadHelper.IsGMRunning())
         {
            RegisterWordMergeEvent();
            // The &SysDir macro gives the GoldMine system folder, which is joined directly with
            // the file name, so it must already end in a separator for the file to be found.
            string sPath = ThreadHelper.FixPath(GoldMineUISystem.GetMacro("&SysDir"));
            if (!string.IsNullOrEmpty(sPath) && Directory.Exists(sPath))
            {
               string sFile = sUserName + ".ini";
               if (File.Exists(sPath + sFile))
               {
                  bool bUserVarFound = false;
                  TextReader tr = new StreamReader(sPath + sFile);
                  try
                  {
                     while (true)
                     {
                        string sTemp = tr.ReadLine();
                        if (sTemp == null) break;
                        sTemp = sTemp.Trim();
                        if (sTemp != string.Empty)
                        {
                           // Lines before [user_var], matched case-insensitively, are skipped; the
                           // next section header after it ends the scan.
                           if (sTemp.StartsWith("["))
                           {
                              if (bUserVarFound) break;
                              if (sTemp.ToLower().StartsWith("[user_var]")) bUserVarFound = true;
                           }
                           else if (bUserVarFound && sTemp.IndexOf("=") > -1)
                           {
                              try
                              {
                                 // Only the first = splits the line, so "Region=North=East" gives
                                 // key REGION and value "North=East"; a repeated key keeps its
                                 // first value.
                                 string sKey = sTemp.Substring(0, sTemp.IndexOf("=")).ToUpper();
                                 string sValue = sTemp.Substring(sTemp.IndexOf("=") + 1);
                                 if (!hd.Contains(sKey))
                                 {
                                    hd.Add(sKey, sValue);
                                 }
                              }
                              catch (Exception ex)
                              {
                                 ThreadHelper.LogException(ex);
                              }
                           }

                        }
                     }

                  }
                  catch (Exception ex)
                  {
                     ThreadHelper.LogException(ex);
                  }
                  finally
                  {
                     // The reader is closed in finally, so the file is released even when parsing
                     // throws.
                     tr.Close();
                  }
               }
            }
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();
         }
         return hd;
      }//GetUserVarVariables()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void setGMUserName(bool bFresh)
      {
         ThreadHelper.WriteLogFileLine("setGMUserName() Entry");
         if (ThreadHelper.IsGMRunning())
         {
            // The cached name is reused unless it is empty or bFresh asks for a new lookup.
            if (string.IsNullOrEmpty(GoldMineUISystem.gsUserName) || bFresh)
            {
               GoldMineUISystem.gsUserName = GoldMineUISystem.GetMacro("&Username");
            }
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();
         }
         // When GoldMine gives no name, or is not running, the name falls back to the stored
         // GMUser setting passed through ThreadHelper.Decrypt.
         if (string.IsNullOrEmpty(GoldMineUISystem.gsUserName))
         {
            GoldMineUISystem.gsUserName = ThreadHelper.Decrypt(RallaZa.Properties.Settings.Default.GMUser);
         }
         ThreadHelper.WriteLogFileLine("setGMUserName() Exit");
      }
      #endregion

      #region GoldMine_History_&_Package_Methods
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void InsertHistory(object ActiveDocument, ref MergeData mergeData, HybridDictionary dict)
      {
         // Starts with an empty contact dictionary, so the full overload looks up the contact
         // itself.
         HybridDictionary hdCont = new HybridDictionary();
         GoldMineUISystem.InsertHistory(ActiveDocument, ref mergeData, dict, ref hdCont);
      }//InsertHistory()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void InsertHistory(object ActiveDocument, ref MergeData mergeData, HybridDictionary dict, ref HybridDictionary dictCont)
      {
         ThreadHelper.WriteLogFileLine("InsertHistory begin");
         // A null merge object is rejected with an exception before any GoldMine call is made.
         if (mergeData == null)
         {
            throw new Exception("InsertHistory called without merge data! Check call Stack as this should be impossible!");
         }

         // For a single-contact merge with no contact supplied, the contact comes from the cached
         // merge dictionaries first and from GoldMine only when they are missing.
         if (mergeData.iRange == FormContactRange.ThisContact)
         {
            if (dictCont == null || dictCont.Count == 0)
            {
               ThreadHelper.WriteLogFileLine("InsertHistory reading contact");

               if (mergeData.iScope == FormContactScope.Primary)
               {
                  if (mergeData.dictPrimaryContact != null)
                  {
                     dictCont = mergeData.dictPrimaryContact;
                  }
                  else if (!string.IsNullOrEmpty(mergeData.sC1RecID))
                  {
                     dictCont = GoldMineUISystem.ReadContact(mergeData.sC1RecID);
                  }
               }
               else // secondary contact
               {
                  if (mergeData.dictSecondaryContact != null)
                  {
                     dictCont = mergeData.dictSecondaryContact;
                  }
                  else if (!string.IsNullOrEmpty(mergeData.sCSRecID))
                  {
                     HybridDictionary hdParent = new HybridDictionary();
                     // Reading the secondary also fills the cached dictionaries on mergeData
                     // through ReadAdditionalContactAndParent.
                     GoldMineUISystem.ReadAdditionalContactAndParent(ref mergeData, ref dictCont, ref hdParent);
                  }
               }
            }
         }

         try
         {
            if (!string.IsNullOrEmpty(mergeData.sLinkRecID))
            {
               ThreadHelper.WriteLogFileLine("InsertHistory FormPrintedDoc(" + mergeData.sLinkRecID + ")");
               GoldMineUISystem.FormPrintedDoc(mergeData.sLinkRecID);
            }
            // Get the data
            string sAcctNo = string.Empty;
            string sCont = string.Empty;
            string sHistRecID = string.Empty;

            // Ranges above ThisContact are multi-record merges; account and contact are then taken
            // from the document's hidden bookmark, not from a dictionary.
            if (mergeData.iRange > FormContactRange.ThisContact)
            {
               ThreadHelper.WriteLogFileLine("InsertHistory Range is multiple, attempting to read contact and accountno from bookmarks");

               object window = GoldMineUISystem.dInvokeAppGetProperty.Invoke("ActiveWindow");
               object view = GoldMineUISystem.dInvokeGetProperty2.Invoke(window, "View", null);
               // Field codes are turned off and the merge data view on so the bookmark range holds
               // merged values instead of field codes.
               GoldMineUISystem.dInvokeSetProperty.Invoke(view, "ShowFieldCodes", false);
               GoldMineUISystem.dInvokeSetProperty.Invoke(view, "MailMergeDataView", true);
               GoldMineUISystem.dInvokeGetProperty1.Invoke(ActiveDocument, "MailMerge");
               object objBookMarks = GoldMineUISystem.dInvokeBookMarks.Invoke(ActiveDocument);
               object objInfo = GoldMineUISystem.dInvokeItem.Invoke(objBookMarks, ThreadHelper.gmInfo1);
               if (objInfo != null)
               {
                  object objRange = GoldMineUISystem.dInvokeGetProperty1.Invoke(objInfo, "Range");
                  object objFont = GoldMineUISystem.dInvokeGetProperty1.Invoke(objRange, "Font");
                  // The bookmark font is unhidden only while its text is read and hidden again
                  // afterwards.
                  GoldMineUISystem.dInvokeSetProperty.Invoke(objFont, "Hidden", 0);
                  string sHistInfo = Convert.ToString(GoldMineUISystem.dGetBaseOfficeObject.Invoke(GoldMineUISystem.dInvokeGetProperty1.Invoke(objRange, "Text")));
                  GoldMineUISystem.dInvokeSetProperty.Invoke(objFont, "Hidden", 1);
                  if (!string.IsNullOrEmpty(sHistInfo))
                  {
                     // Example: "A1#*#X#*#Bob#*#" becomes "A1\tX\tBob\t", then the loop trims the
                     // trailing tab before splitting.
                     sHistInfo = sHistInfo.Replace(GoldMineUISystem.Delimeter, "\t");

                     while (sHistInfo.EndsWith("\t"))
                     {
                        sHistInfo = sHistInfo.Remove(sHistInfo.Length - 1);
                     }
                     string[] sSections = sHistInfo.Split(new char[] { '\t' });
                     sAcctNo = sSections[0];
                     // When there are more than four sections, a doubled tab after the account is
                     // collapsed; "A1\t\tX\tBob\tCo" becomes "A1\tX\tBob\tCo", four sections, and
                     // the loop stops.
                     while (sSections.GetUpperBound(0) > 3 && sHistInfo.IndexOf(sAcctNo + "\t\t") != -1)
                     {
                        sHistInfo = sHistInfo.Replace(sAcctNo + "\t\t", sAcctNo + "\t");
                        sSections = sHistInfo.Split(new char[] { '\t' });
                     }
                     // The third section is preferred as the recipient, the second is used when
                     // there are only two, and an empty third section falls back to the fourth;
                     // for [A1, X, Bob, Co] the recipient is "Bob".
                     if (sSections.GetUpperBound(0) >= 2)
                     {
                        sCont = sSections[2];
                     }
                     else if (sSections.GetUpperBound(0) >= 1)
                     {
                        sCont = sSections[1];
                     }
                     if (string.IsNullOrEmpty(sCont) && sSections.GetUpperBound(0) >= 3)
                     {
                        sCont = sSections[3];
                     }
                  }
                  else
                  {
                     ThreadHelper.WriteLogFileLine("InsertHistory bookmarks were empty");
                  }
               }
               else
               {
                  ThreadHelper.WriteLogFileLine("InsertHistory bookmarks not found");
               }
            }
            else
            {
               ThreadHelper.WriteLogFileLine("InsertHistory Range is single");
               if (dictCont != null && dictCont.Count > 0)
               {
                  // Uses CONTACT, or COMPANY when CONTACT is absent; a dictionary without
                  // ACCOUNTNO makes the indexer return null and ToString throw, which the outer
                  // catch logs.
                  sAcctNo = dictCont["ACCOUNTNO"].ToString();
                  sCont = dictCont["CONTACT"] != null ? dictCont["CONTACT"].ToString() : dictCont["COMPANY"] != null ? dictCont["COMPANY"].ToString() : string.Empty;
               }
               else
               {
                  // Without contact data, the account and recipient come from the document
                  // variables ACCNO and CONTACT.
                  sAcctNo = GoldMineUISystem.dVarRead.Invoke(ActiveDocument, "ACCNO");
                  sCont = GoldMineUISystem.dVarRead.Invoke(ActiveDocument, "CONTACT");
               }
               sHistRecID = mergeData.sHistRecID;
            }

            ThreadHelper.WriteLogFileLine("InsertHistory AccountNo: " + sAcctNo);
            ThreadHelper.WriteLogFileLine("InsertHistory Recipient: " + sCont);

            // Result code follows the action: LNK for Link, PRN for Print, FAX for Fax, and EDT
            // for anything else.
            string sResultCode = "EDT";
            if (mergeData.iAction == FormActionType.Link)
            {
               sResultCode = "LNK";
            }
            else if (mergeData.iAction == FormActionType.Print)
            {
               sResultCode = "PRN";
            }
            else if (mergeData.iAction == FormActionType.Fax)
            {
               sResultCode = "FAX";
            }
            ThreadHelper.WriteLogFileLine("InsertHistory Action: " + sResultCode);

            // For a single contact, the account from the contact dictionary overrides a different
            // one found earlier, and the recipient is reset to that contact.
            if (mergeData.iRange == FormContactRange.ThisContact && dictCont != null && dictCont.Count > 0)
            {
               string sAcctNoextra = dictCont["ACCOUNTNO"].ToString();
               if (!sAcctNo.Equals(sAcctNoextra, StringComparison.InvariantCulture))
               {
                  ThreadHelper.WriteLogFileLine("InsertHistory AccountNo doesn't match the merge contact's accountNo");
                  sAcctNo = sAcctNoextra;
                  if (dictCont.Contains("CONTACT"))
                  {
                     sCont = dictCont["CONTACT"].ToString();
                  }
                  else
                  {
                     sCont = string.Empty;
                  }
                  ThreadHelper.WriteLogFileLine("InsertHistory New AccountNo: " + sAcctNo);
                  ThreadHelper.WriteLogFileLine("InsertHistory New Recipient: " + sCont);
               }
            }
            // An existing history record id is used only if the record is still in CONTHIST; a
            // history entry is written only when it exists or an account is known.
            bool bRecFound = !string.IsNullOrEmpty(sHistRecID) && GoldMineUISystem.RecordExistsInTable("CONTHIST", sHistRecID);
            if (bRecFound || !string.IsNullOrEmpty(sAcctNo))
            {
               XmlDocument doc = new XmlDocument();

               doc.LoadXml("<GMAPI call=\"WriteHistory\"/>");
               if (bRecFound)
               {
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "RECID", sHistRecID);
               }
               if (!string.IsNullOrEmpty(sAcctNo))
               {
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "AccountNo", sAcctNo);
               }

               string sRef = string.Empty;
               // The reference defaults to the file name after the last backslash or slash, so
               // "C:\forms\letter.doc" gives "letter.doc".
               if (mergeData.sGMFile.LastIndexOf("\\") != -1)
               {
                  sRef = mergeData.sGMFile.Substring(mergeData.sGMFile.LastIndexOf("\\") + 1);
               }
               else
               {
                  sRef = mergeData.sGMFile.Substring(mergeData.sGMFile.LastIndexOf("/") + 1);
               }

               string sTitle = string.Empty;
               // A non-empty TITLE replaces the file name, and a known recipient is appended, for
               // example "letter.doc(Bob)".
               if (dict.Contains("TITLE"))
               {
                  sTitle = dict["TITLE"].ToString();
                  if (sTitle != string.Empty)
                  {
                     sRef = sTitle;
                  }
               }
               if (!string.IsNullOrEmpty(sCont))
               {
                  sRef += "(" + sCont + ")";
                  GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Contact", sCont);
               }
               GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Ref", sRef);
               GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "ActvCode", "FORM");
               GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "RecType", "L");
               GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "ResultCode", sResultCode);
               // OnTime is the local time in the current culture's short time format.
               GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "OnTime", DateTime.Now.ToShortTimeString());

               XmlDocument doc2 = new XmlDocument();
               // The reply is parsed but not checked, so a failed write is not reported; an empty
               // reply throws and is logged by the catch below.
               doc2.LoadXml(GoldMineUISystem.GMDataExecute(doc.OuterXml));
            }
            else
            {
               ThreadHelper.WriteLogFileLine("Cannot create/update history record because of invalid history recid or missing AccountNo.");
            }
         }
         catch (Exception ex)
         {
            ThreadHelper.LogException(ex);
         }
         ThreadHelper.WriteLogFileLine("InsertHistory end");

      }//InsertHistory()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string LinkDoc(string sFile, string sDesc, string sNotes, string sRecNo, bool bSync)
      {
         // Uses the cached user name, looking it up only when none is cached.
         GoldMineUISystem.setGMUserName(false);
         string sRecId = string.Empty;
         if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMLinkDoc")))
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            // Ids of 14 or more characters that are not found in CONTSUPP are cleared so a new
            // link is created instead.
            if (sRecNo.Length >= 14 && !GoldMineUISystem.RecordExistsInTable("CONTSUPP", sRecNo))
            {
               sRecNo = string.Empty;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"LinkDoc\"/>");
            // Any id shorter than 14 characters, including the cleared one, is sent as "0".
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "RecNo", sRecNo.Length >= 14 ? sRecNo : "0");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "File", sFile);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "User", GoldMineUISystem.gsUserName);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Sync", bSync ? "1" : "0");
            if (!string.IsNullOrEmpty(sDesc))
            {
               GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Description", sDesc);
            }
            if (!string.IsNullOrEmpty(sNotes))
            {
               GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Notes", sNotes);
            }
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            // Returns the new link record id from a code "1" reply; otherwise, or when GoldMine
            // could not be started, returns empty.
            if (doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
            {
               sRecId = doc.DocumentElement.FirstChild.InnerText;
            }
         }
         else
         {
            GMSys_GoldMineShutDown();
         }
         return sRecId;
      }//LinkDoc()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void DeleteHistRec(string sRecID)
      {
         // An empty id is ignored; otherwise the record is removed from ContHist through
         // deleteRecID.
         if (!string.IsNullOrEmpty(sRecID))
         {
            GoldMineUISystem.deleteRecID("ContHist", sRecID);
         }

      }//DeleteHistRec()
      #endregion

      #region GoldMine_Start_GM_&_Keep_Alive
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool StartGM()
      {
         // The overloads fill in defaults of no force, no forced launch and no prompt message.
         return StartGM(false, string.Empty);
      }//StartGM()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool StartGM(bool bForce)
      {
         return GoldMineUISystem.StartGM(bForce, string.Empty);
      }//StartGM()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool StartGM(string sMessage)
      {
         return GoldMineUISystem.StartGM(false, sMessage);
      }

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool StartGM(bool bForce, string sMessage)
      {
         return GoldMineUISystem.StartGM(bForce, false, sMessage);
      }

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool StartGM(bool bForce, bool bLaunchRegardless, string sMessage)
      {
         // Stays true unless ReallyDontAsk is set; a prompt below can turn it false.
         bool bAskedToStart = !RallaZa.Properties.Settings.Default.ReallyDontAsk;

         // ReallyDontAsk skips the whole start sequence unless bForce is set.
         if (!RallaZa.Properties.Settings.Default.ReallyDontAsk || bForce)
         {
            if (!ThreadHelper.IsGMRunning())
            {
               // Stale COM objects are released before any start attempt.
               GMSys_GoldMineShutDown();
               // The user is asked only when DontAsk is off and a message was given; otherwise the
               // earlier value of bAskedToStart stands.
               if (!RallaZa.Properties.Settings.Default.DontAsk && !string.IsNullOrEmpty(sMessage))
               {
                  DialogResult dr = MessageBox.Show(sMessage + ThreadHelper.GetResourceText("txtStartGMQuestion"), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button1);
                  bAskedToStart = dr == DialogResult.Yes;
               }

               if (bAskedToStart || bLaunchRegardless)
               {
                  if (ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word))
                  {
                     // With a stored GMUser the objects are created at once, forcing creation when
                     // bForce or bLaunchRegardless is set; without one the waiting form is shown
                     // modally first.
                     if (!string.IsNullOrEmpty(RallaZa.Properties.Settings.Default.GMUser))
                     {
                        GoldMineUISystem.RegisterWordMergeEvent(bForce ? true : bLaunchRegardless);
                     }
                     else
                     {
                        frmWaitingToLogIn frmWait = new RallaZa.frmWaitingToLogIn();
                        frmWait.isWord = GoldMineUISystem.AppType == ApplicationType.Word;
                        frmWait.showMessage = false;
                        frmWait.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
                        frmWait = null;
                        // After the wait form closes, a fixed five-second pause comes before
                        // registering, and Word is reactivated afterwards.
                        Thread.Sleep(5000);
                        GoldMineUISystem.RegisterWordMergeEvent();
                        if (GoldMineUISystem.AppType == ApplicationType.Word)
                        {
                           GoldMineUISystem.dInvokeAppMethod.Invoke("Activate", null);
                        }
                     }
                  }
               }
            }
         }
         if (GoldMineUISystem.AppType == ApplicationType.Word)
           {
              // Registers again when the user agreed under bForce, or whenever GoldMine now runs;
              // both branches use the same test.
              if ((bAskedToStart && (bForce != false)) || ThreadHelper.IsGMRunning())
              {
                 GoldMineUISystem.RegisterWordMergeEvent();
              }
           }
           else if ((bAskedToStart && (bForce != false)) || ThreadHelper.IsGMRunning() )
           {
              GoldMineUISystem.RegisterWordMergeEvent();
           }
         // The result reports only whether GoldMine is running now, not whether anything was
         // started.
         return ThreadHelper.IsGMRunning();
      }//StartGM()

      #endregion

      #region GoldMine_Macro_Methods
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------

      public static string GetMacro(GoldMine.UI GM, string sMacro)
      {
         // Null means the macro could not be evaluated or its reply code was not "1".
         string sRet = null;
         // Holding myLock keeps a shutdown from releasing the UI object during evaluation; the
         // shutdown calls inside re-enter the lock on the same thread.
         lock (myLock)
         {
            if (ThreadHelper.IsGMRunning())
            {
               if (!ThreadHelper.IsThreadActive && GoldMineUISystem.AppType == ApplicationType.Word)
               {
                  GoldMineUISystem.RegisterWordMergeEvent();
               }

               bool bWeCreatedIt = false;
               // When no UI object is given, a temporary one is created and released in the
               // finally block below.
               if (GM == null)
               {
                  try
                  {
                     GM = new GoldMine.UIClass();
                     bWeCreatedIt = true;
                  }
                  catch (Exception ex)
                  {
                     ThreadHelper.LogException(ex);
                     bWeCreatedIt = false;
                  }
               }
               try
               {
                  XmlDocument doc = new XmlDocument();
                  doc.LoadXml("<GMAPI call=\"Macro\"/>");
                  XmlElement xeMacro = doc.DocumentElement;
                  // The macro text, for example &Username or &SysDir, is the request body.
                  xeMacro.InnerText = sMacro;

                  while (ThreadHelper.IsThreadActive) Thread.Sleep(100);

                  doc.LoadXml(GM.ExecuteCommand(doc.OuterXml));
                  if (doc.DocumentElement.FirstChild.Attributes["code"].InnerText == "1")
                  {
                     sRet = doc.DocumentElement.FirstChild.InnerText;
                     ThreadHelper.WriteLogFileLine("GMMacro \"" + sMacro + "\" results in " + sRet);
                  }
                  doc = null;
               }
               catch (Exception ex)
               {
                  ThreadHelper.WriteLogFileLineErr("Macro: " + sMacro + "\n" + ex.ToString());
                  // Any failure during evaluation releases all shared objects, so the next call
                  // starts again.
                  GMSys_GoldMineShutDown();
               }
               finally
               {
                  if (bWeCreatedIt)
                  {
                     // Only an object created here is released; one passed in by the caller, such
                     // as GMUI, is left alone.
                     if (Marshal.IsComObject(GM)) Marshal.FinalReleaseComObject(GM);
                     GM = null;
                  }
               }
            }
            else
            {
               GMSys_GoldMineShutDown();
            }
         }
         return sRet;
      }//GetMacro()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string GetMacro(string sMacro)
      {
         // Evaluates with the shared UI object; when it is null, the main overload creates a
         // temporary one.
         return GetMacro(GoldMineUISystem.GMUI, sMacro);
      }//GetMacro()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string GetMacro(string sRecID, string sMacro)
      {
         if (!string.IsNullOrEmpty(sRecID))
         {
            // Moving to the record first makes the macro evaluate against that record; an empty id
            // keeps the current one.
            RecordObj("goto", sRecID);
         }
         return GetMacro(sMacro);
      }//GetMacro()

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string GetMacro(GoldMine.UI GM, string sRecID, string sMacro)
      {
         if (!string.IsNullOrEmpty(sRecID.Trim()))
         {
            RecordObj("goto", sRecID);
         }
         return GetMacro(GM, sMacro);
      }//GetMacro()


      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void RemoveLinkedDoc(object ActiveDocument, MergeData mergeData)
      {
         // The document's RecNo variable is preferred; mergeData.sLinkRecID is used only when it
         // is empty.
         string sLinkRecId = GoldMineUISystem.dVarRead.Invoke(ActiveDocument, "RecNo");
         bool bDeletedOriginal = false;

         if (string.IsNullOrEmpty(sLinkRecId) && mergeData != null)
         {
            // Marks that the merge's own link id is already the one being deleted, so the second
            // deletion below is skipped.
            bDeletedOriginal = true;
            sLinkRecId = mergeData.sLinkRecID;
         }

         if (!string.IsNullOrEmpty(sLinkRecId))
         {
            GoldMineUISystem.deleteRecID("CONTSUPP", sLinkRecId);
         }
         // When the document and the merge carry different link ids, both linked records are
         // deleted.
         if (mergeData != null && !string.IsNullOrEmpty(mergeData.sLinkRecID) && !bDeletedOriginal)
         {
            GoldMineUISystem.deleteRecID("CONTSUPP", mergeData.sLinkRecID);
         }
      }//RemoveLinkedDoc()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void ProcessAP(MergeData mergeData)
      {
         object doc = GoldMineUISystem.dInvokeAppGetProperty.Invoke("ActiveDocument");
         RemoveLinkedDoc(doc, mergeData);
         // set the record pointer
         GoldMineUISystem.RecordObj("SetObject", mergeData.sRecordPtr);
         // since we are about to activate our user variable window, be a good citizen and ensure save
         // the file first we're about to reopen
         GoldMineUISystem.RecordObj("CloseWindow", string.Empty);
         // Setting Saved to true marks the document as unchanged, so closing it later does not
         // prompt to save.
         GoldMineUISystem.dInvokeSetProperty.Invoke(doc, "Saved", true);


      }//ProcessAP

      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string RecordObj(string sCommand, string sArg)
      {
         string sRet = string.Empty;

         if (ThreadHelper.IsGMRunning())
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"RecordObj\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Command", sCommand);
            // An empty argument is left out of the request entirely, which is how CloseWindow is
            // sent.
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Argument", sArg, false);
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            // Returns the reply's first child text without checking its code; empty when GoldMine
            // is not running.
            sRet = doc.DocumentElement.FirstChild.InnerText;
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();
         }
         return sRet;

      }//RecordObj
      #endregion
      #region GoldMine_Misc_Methods


      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static System.Windows.Forms.DialogResult GMMsgBox(string sMessage, MessageBoxButtons mbb)
      {
         // Defaults to OK when GoldMine is not running.
         DialogResult dr = DialogResult.OK;
         if (ThreadHelper.IsGMRunning())
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"MsgBox\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Msg", sMessage);
            // The buttons are sent as their numeric enum value, so YesNo is sent as "4".
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Style", Convert.ToString(Convert.ToInt32(mbb)));
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            string sRetMessage = string.Empty;
            GoldMineUISystem.helpGetSimpleXmlRet(doc, ref sRetMessage);
            // The reply text is the pressed button's number cast to DialogResult, so "6" means
            // Yes; non-numeric text makes Convert throw.
            int iRetButton = Convert.ToInt32(sRetMessage);
            dr = (DialogResult)iRetButton;
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();
         }
         return dr;

      }//GMMsgBox
      #endregion

      #region GoldMine_Form_Methods


      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string NewForm(string sAppName, string sTemplate, string sDesc, string sMacro, string sFlags, int iType)
      {
         // Null unless GoldMine is available and the reply code is 1; the reply text is then the
         // new form id.
         string sFormId = null;
         if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMForm")))
         {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"NewForm\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "AppName", sAppName);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Template", sTemplate);
            // Null description, macro and flags are sent as empty elements, so every field is
            // present in the request.
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Desc", sDesc != null ? sDesc : string.Empty);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Macro", sMacro != null ? sMacro : string.Empty);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Flags", sFlags != null ? sFlags : string.Empty);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Type", Convert.ToString(iType));
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));

            string sMessage = string.Empty;
            if (1 == GoldMineUISystem.helpGetSimpleXmlRet(doc, ref sMessage))
            {
               sFormId = sMessage;
            }
         }
         return sFormId;
      }//NewForm()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string FormGetFieldName(string sFormNo, string sField)
      {
         string sRet = null;
         if (ThreadHelper.IsGMRunning())
         {
            GoldMineUISystem.RegisterWordMergeEvent();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"FormGetFieldName\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "FormNo", sFormNo);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Field", sField);

            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            // Returns the trimmed reply text without checking the code; null when GoldMine is not
            // running.
            sRet = doc.DocumentElement.FirstChild.InnerText.Trim();
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();
         }
         ThreadHelper.WriteLogFileLine("FormGetFieldName exit - " + sRet);
         return sRet;
      }//FormGetFieldName()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static string CloseForm(string sFormNo)
      {
         string sRet = string.Empty;
         if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMCloseForm")))
         {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"FormCloseForm\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "FormNo", sFormNo);

            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            // Returns the reply's code attribute text, "1" on success, or empty when GoldMine
            // could not be started.
            sRet = doc.DocumentElement.FirstChild.Attributes[0].InnerText;
         }
         return sRet;
      }//CloseForm()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static int FormQueryCreate(int iFlags)
      {
         // Stays -1 when GoldMine is not running or the reply code is not 1; otherwise the reply
         // text is read as the number, so "42" gives 42.
         int iRet = -1;
         if (ThreadHelper.IsGMRunning())
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"FormQueryCreate\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Flags", Convert.ToString(iFlags));
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            string sMessage = string.Empty;
            int iMyRet = GoldMineUISystem.helpGetSimpleXmlRet(doc, ref sMessage);
            if (iMyRet == 1)
            {
               iRet = Convert.ToInt32(sMessage);
            }
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();
         }
         ThreadHelper.WriteLogFileLine("FormQueryCreate exit - " + iRet.ToString());
         return iRet;
      }//FormQueryCreate()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void FormCreateFile(string sFormID, string sPath, string sMergeCode, int iFlags, ref string sMessage)
      {
         // The path is placed into the start prompt through string.Format.
         if (GoldMineUISystem.StartGM(string.Format(ThreadHelper.GetResourceText("txtStartGMCreateForm"), sPath)))
         {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"FormCreateFile\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "FormNo", sFormID);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "File", sPath);
            // MergeCode is omitted when empty; Flags is always added because the converted number
            // is never empty.
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "MergeCode", sMergeCode, false);
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "Flags", Convert.ToString(iFlags), false);
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
            // The reply text is passed back through sMessage; the code is not returned.
            GoldMineUISystem.helpGetSimpleXmlRet(doc, ref sMessage);
         }
         ThreadHelper.WriteLogFileLine("FormClearFields exit - " + sMessage);
      }//FormCreateFile()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static void FormPrintedDoc(string sRecID)
      {
         if (ThreadHelper.IsGMRunning())
         {
            GoldMineUISystem.RegisterWordMergeEvent();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"FormPrintedDoc\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "RecID", sRecID);
            // The reply is parsed but ignored.
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));
         }
         else
         {
            GoldMineUISystem.GMSys_GoldMineShutDown();
         }
      }//FormPrintedDoc()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool FormClearFields(string sFormNo)
      {
         bool bRet = false;
         if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMClearForm")))
         {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"FormClearFields\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "FormNo", sFormNo);
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));

            // True only for code "1"; false also when GoldMine could not be started.
            bRet = doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1";
         }
         ThreadHelper.WriteLogFileLine("FormClearFields exit - " + bRet.ToString());
         return bRet;
      }//FormClearFields()
      //-------------------------------------------------------------------------------------
      //-------------------------------------------------------------------------------------
      public static bool FormAddFields(string sFormNo, string sFields)
      {
         ThreadHelper.WriteLogFileLine("FormAddFields entry");
         bool bRet = false;
         if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMAddFieldsForm")))
         {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<GMAPI call=\"FormAddFields\"/>");
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "FormNo", sFormNo);
            // The field list is sent as one string in a single FieldList element.
            GoldMineUISystem.helpAddDataNode(doc.DocumentElement, "FieldList", sFields);
            doc.LoadXml(GoldMineUISystem.GMUIExecute(doc.OuterXml));

            bRet = doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1";
         }
         ThreadHelper.WriteLogFileLine("FormAddFields exit - " + bRet.ToString());
         return bRet;
      }//FormAddFields()
      #endregion

   }//class goldmine ui system
}//namespace
