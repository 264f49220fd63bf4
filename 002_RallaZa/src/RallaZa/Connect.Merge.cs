/*
 * Converts a dBASE merge file into an Access database and drives Word mail merges for contact
 * forms, either for a single contact or for a group of records. HandleWordMerge takes merge
 * requests from the shared ThreadHelper queue one thread at a time. For a single contact it reads
 * the contact data, opens the document and replaces its fields through FlattenWordFields, then
 * prints, faxes, saves or logs history. For a group it calls GroupMerge, which has the host write
 * a temporary DBF and converts it with CreateMDBFromDBF. GroupMerge then adds hidden merge fields
 * through CreateMergeDoc, runs DoMerge one record at a time and deletes the files it made.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Extensibility;
using Word = Microsoft.Office.Interop.Word;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System.Collections.Specialized;
using ADOX;
using RallaZa.Properties;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RallaZa
{
    public partial class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Builds an Access database next to the DBF that has one table, GMData, and returns only
        /// the new file name, not its path. It reads the DBF twice, once for the schema and once
        /// for the rows. It collects every SQL statement in lstSQL and runs them all against the
        /// new file at the end.
        /// </summary>
        public string CreateMDBFromDBF(string sPath, string sDBFile)
        {
            // The name is lowercased before the extension is swapped, so "GM0042.DBF" gives
            // "gm0042.mdb", and sPath must already end with a separator because the two are joined
            // directly.
            string sMdbName = sDBFile.ToLower().Replace(".dbf", ".mdb");
            // Open an adox connection, and create an Access 2000 format database : We have created our first DataBase at specified location
            // with Access Engine Type=5 
            CatalogClass cat = new CatalogClass();
            // ADOX creates an empty database file here, and the table is added later by the first
            // statement in lstSQL.
            cat.Create("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + sPath + sMdbName + ";Jet OLEDB:Engine Type=5");
            ThreadHelper.WriteLogFileLine("ADOX Database Created Successfully");
            // The catalog is released at once, because only the file it creates is needed.
            Marshal.FinalReleaseComObject(cat);
            cat = null;

            // Create connection string, and sql SELECT query -- this is the 'old' data to be migrated
            string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";
            // With the dBASE IV provider, Data Source is the folder and each DBF in it is read as
            // a table named after its file.
            connectionString += sPath;   // Source DBF found here
            connectionString += ";Extended Properties=dBASE IV;User ID=Admin;Password=";

            // Selects all columns only to read the schema, and the row data is read by the second
            // query below.
            string strSQL = "SELECT * FROM " + sDBFile;
            // lstColNames keeps the column order for both the SELECT and each INSERT.
            // lstDateFields and lstUntypedFields mark which string columns get date conversion
            // when their values are copied.
            List<string> lstColNames = new List<string>();
            List<string> lstSQL = new List<string>();
            List<string> lstDateFields = new List<string>();
            List<string> lstUntypedFields = new List<string>();

            // create a connection object, and a command object... 
            using (OleDbConnection oledbConn = new OleDbConnection(connectionString))
            {
                // This command and reader are not disposed by hand; closing the connection at the
                // end of the block ends their use.
                OleDbCommand cmd = new OleDbCommand(strSQL, oledbConn);
                // open the connection... 
                oledbConn.Open();
                OleDbDataReader dr = cmd.ExecuteReader();
                // GetSchemaTable returns one row per column, with ColumnName, ColumnSize,
                // DataType, ProviderType and AllowDBNull read below.
                DataTable dt = dr.GetSchemaTable();
                // Runs before the loop that compares DBF column names against
                // GoldMineUISystem.FieldList.
                GoldMineUISystem.ReadGMFieldsOneWayOrAnother(true);

                // Create the mdb
                string sSQL = "CREATE TABLE GMData (";
                // first create an insert sql statement for each row, this is the readonly command object, we get the schema of the db
                foreach (DataRow row in dt.Rows)
                {
                    // A schema row that throws is logged and the loop goes on with the next
                    // column, so one bad column does not stop the table from being built.
                    try
                    {
                        string colName = row["ColumnName"].ToString();
                        // ProviderType is cast to the ADOX type enum so it can be compared with
                        // adLongVarChar and adLongVarWChar.
                        int colsize = Convert.ToInt32(row["ColumnSize"]);
                        Type coltype = (Type)row["DataType"];
                        ADOX.DataTypeEnum coladx = (ADOX.DataTypeEnum)Convert.ToInt32(row["ProviderType"]);
                        bool bAllowNull = Convert.ToBoolean(row["AllowDBNull"]);

                        // The column name is written before its type and then recorded in
                        // lstColNames, so the CREATE TABLE column order matches the INSERT column
                        // order.
                        sSQL = sSQL + colName + " ";
                        lstColNames.Add(colName);

                        // Only string columns get special types. Numbers, dates and any other CLR
                        // type fall to the default branch and become VARCHAR of the reported size.
                        switch (coltype.Name.ToUpperInvariant())
                        {
                            case "STRING":
                                // Long text columns become MEMO whatever the field list says, so
                                // they never enter lstDateFields.
                                if (coladx == ADOX.DataTypeEnum.adLongVarChar || coladx == ADOX.DataTypeEnum.adLongVarWChar)
                                    sSQL = sSQL + "MEMO ";  // oops, seems like memos don't store type properly
                                else
                                {
                                    bool bFound = false;
                                    // Field names are compared case-insensitively, so a DBF column
                                    // "city" matches a field named "CITY".
                                    foreach (GMField field in GoldMineUISystem.FieldList)
                                    {
                                        if (field.sName.Equals(colName,StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // A field of type "D" is stored as text in the DBF but
                                            // gets a DATETIME column, and its values are
                                            // reformatted as dates in the row loop.
                                            if (field.sType == "D")
                                            {
                                                lstDateFields.Add(colName);
                                                sSQL += "DATETIME ";
                                            }
                                            else
                                                sSQL = sSQL + "VARCHAR(" + colsize.ToString() + ") ";
                                            // The first matching field decides the type, and later
                                            // matches are never checked.
                                            bFound = true;
                                            break;
                                        }
                                    }
                                    // A string column unknown to the field list stays VARCHAR but
                                    // is remembered, so eight-digit values in it can still be
                                    // turned into dates.
                                    if (!bFound)
                                    {
                                        lstUntypedFields.Add(colName);
                                        sSQL = sSQL + "VARCHAR(" + colsize.ToString() + ") ";
                                    }
                                }
                                break;
                            default:
                                // For example, a numeric column of size 10 becomes "VARCHAR(10)",
                                // and its values are later inserted as quoted text.
                                sSQL = sSQL + "VARCHAR(" + colsize.ToString() + ") ";
                                break;
                        }
                        // Each column ends as " NOT NULL," or " NULL,". For example, a nullable
                        // 40-character NAME gives "NAME VARCHAR(40)  NULL,".
                        if (false == bAllowNull)
                            sSQL += " NOT";
                        sSQL += " NULL,";
                    }
                    catch (Exception ex)
                    {
                        ThreadHelper.LogException(ex);
                    }
                }
                // The reader from the schema query is still open here; closing the connection ends
                // it before the second query opens a new connection.
                oledbConn.Close();
                // clean up last comma
                sSQL = sSQL.Substring(0, sSQL.Length - 1);
                // finish the sql
                sSQL += ");";
                // The CREATE TABLE statement goes into lstSQL first, so it runs before any INSERT
                // when the list is run in order.
                lstSQL.Add(sSQL);
            }

            // build the query
            strSQL = "SELECT ";
            // Rebuilds the SELECT from the recorded column names only, so a column skipped by the
            // schema loop is left out of both the query and the inserts.
            foreach (string sColName in lstColNames)
            {
                strSQL = strSQL + " " + sColName + ",";
            }
            // Removes the trailing comma. With columns A and B this gives "SELECT  A, B FROM
            // gm0042.DBF", using the original DBF name.
            strSQL = strSQL.Remove(strSQL.Length - 1);
            strSQL = strSQL + " FROM " + sDBFile;
            using (OleDbConnection oledbConn = new OleDbConnection(connectionString))
            {
                OleDbCommand cmd = new OleDbCommand(strSQL, oledbConn);
                // open the connection... 
                oledbConn.Open();
                // get the reader and then the data table schema...
                OleDbDataReader dr = cmd.ExecuteReader();
                // now walk the data and start extracting and formatting it so it work from teh new tables
                while (dr.Read())
                {
                    // One INSERT statement is built per DBF row, listing every column by name in
                    // the lstColNames order.
                    string sRow = "INSERT INTO GMData ";
                    string sCols = "(";
                    string sVals = "(";
                    foreach (string col in lstColNames)
                    {
                        sCols = sCols + col + ", ";
                        // A DBNull value becomes the SQL keyword NULL, and every other value is
                        // written as a quoted string.
                        if (DBNull.Value != dr[col])
                        {
                            string sValue = dr[col].ToString();
                            // Date columns take two paths. Eight digits are read as yyyyMMdd, and
                            // any other text is parsed by Convert.ToDateTime and kept unchanged if
                            // parsing fails.
                            if (lstDateFields.Contains(col))
                            {
                                // For "20031225" the year 2003, month 12 and day 25 are cut out,
                                // then ToShortDateString writes the date in the current culture's
                                // short format. An eight-digit value that is not a real date, such
                                // as month 13, makes the DateTime constructor throw, and the
                                // exception leaves this method.
                                if (sValue.Length == 8 && IsAllNumbers(sValue))
                                {
                                    //20031225
                                    DateTime dt = new DateTime(Convert.ToInt32(sValue.Substring(0, 4)), Convert.ToInt32(sValue.Substring(4, 2)), Convert.ToInt32(sValue.Substring(6)));
                                    sValue = dt.ToShortDateString();
                                }
                                else
                                {
                                    // sTest keeps the raw text so a value that cannot be parsed is
                                    // inserted as it was read.
                                    string sTest = sValue;
                                    try
                                    {
                                        DateTime dt = Convert.ToDateTime(sValue);
                                        sValue = dt.ToShortDateString();
                                    }
                                    catch
                                    {
                                        sValue = sTest;
                                    }
                                }
                            }
                            else if (lstUntypedFields.Contains(col) && sValue.Length == 8 && IsAllNumbers(sValue))
                            {
                                // A string column the field list does not know has no type, so
                                // eight digits there are still read as a date; a column known
                                // to be of another type keeps its value.
                                //20031225
                                DateTime dt = new DateTime(Convert.ToInt32(sValue.Substring(0, 4)), Convert.ToInt32(sValue.Substring(4, 2)), Convert.ToInt32(sValue.Substring(6)));
                                sValue = dt.ToShortDateString();
                            }
                            // Doubling each single quote keeps a value such as O'Neil inside its
                            // quotes as 'O''Neil'.
                            sVals = sVals + "'" + sValue.Replace("'", "''") + "', ";
                        }
                        else
                        {
                            sVals += "NULL, ";
                        }
                    }
                    // clean up final comma-space, then add the paren
                    sCols = sCols.Substring(0, sCols.Length - 2) + ")";
                    // Both lists end with ", ", so two characters are cut before the closing
                    // parenthesis is added.
                    sVals = sVals.Substring(0, sVals.Length - 2) + ")";
                    // finish the insert sql
                    sRow = sRow + sCols + " VALUES " + sVals;
                    lstSQL.Add(sRow);
                }
                oledbConn.Close();
            }
            // get newly created MDB
            connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + sPath + sMdbName + ";Jet OLEDB:Database Password=;";
            // Opens the new Access file itself rather than the DBF folder, and runs the CREATE
            // statement and then each INSERT in the order they were collected.
            using (OleDbConnection oledbConnMdb = new OleDbConnection(connectionString))
            {
                oledbConnMdb.Open();
                // now walk the newline and insert all the new data
                foreach (string sSQLLine in lstSQL)
                {
                    // Each statement runs on its own. A failed CREATE or INSERT is logged and the
                    // rest still run, so the table can end up with fewer rows than the DBF.
                    try
                    {
                        OleDbCommand cmdNew = new OleDbCommand(sSQLLine, oledbConnMdb);
                        cmdNew.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ThreadHelper.LogException(ex);
                    }
                }
            }
            // The caller joins this name with sPath to find the file.
            return sMdbName;
        }

        /// <summary>
        /// Returns true when every character is an ASCII digit 0–9. For example "20031225" gives
        /// true and "2003-12-2" gives false, and an empty string gives true because the loop never
        /// runs.
        /// </summary>
        private bool IsAllNumbers(string sTest)
        {
            bool bRet = true;
            foreach (char ch in sTest.ToCharArray())
            {
                if ("0123456789".IndexOf(ch) == -1)
                {
                    bRet = false;
                    break;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Refreshes the signature, reads how many fields to convert and the document's FormNo
        /// variable, and then calls ConvertDDE once per counted field. bUseValue is passed on to
        /// ConvertDDE unchanged.
        /// </summary>
        private void FlattenWordFields(object ActiveDocument, HybridDictionary dictContact, HybridDictionary dictCSFields, MergeData mergeData, bool bUseValue)
        {
            UpdateSig(ActiveDocument);
            // The count is read once before the loop, so ConvertDDE runs that many times even if a
            // call changes the number of fields left in the document.
            int iCount = GetFieldCount(ActiveDocument, false);
            string sFormNo = VarRead(ActiveDocument, "FormNo");

            if (iCount > 0)
            {
                // The view is switched to field codes and back only when there is at least one
                // field to convert.
                object window = InvokeAppGetProperty("ActiveWindow");
                object view = InvokeGetProperty(window, "View");
                InvokeSetProperty(view, "ShowFieldCodes", true);
                InvokeSetProperty(view, "ShowFieldCodes", false);
            }

            for (int x = 0; x < iCount; x++)
            {
                ConvertDDE(ActiveDocument, sFormNo, dictContact, dictCSFields, mergeData, bUseValue);
            }
            // Marking the document as saved keeps Word from treating the changed fields as unsaved
            // edits. A failure here is ignored.
            try
            {
                InvokeSetProperty(ActiveDocument, "Saved", true);
            }
            catch { };
        }

        /// <summary>
        /// Each merge request runs on its own thread, and this loop makes the threads take turns.
        /// ThreadOrder is a string of "id|" entries, and only the thread whose id is at its front
        /// may run, and only while MergeRunning is false. A thread that gets its turn finds its
        /// request, runs the merge, and in the finally block removes its request, drops its id from
        /// ThreadOrder, clears MergeRunning and aborts itself.
        /// </summary>
        public void HandleWordMerge()
        {
            ThreadHelper.WriteLogFileLine("HandleWordMerge entry point");
            while (ThreadHelper.listThreads.Count > 0)
            {
                string sThreadData = null;
                //wait for my turn
                string sMyThread = Thread.CurrentThread.ManagedThreadId.ToString() + "|";
                // With ThreadOrder "12|15|", thread 15 sleeps in half-second steps until thread 12
                // has run and cut "12|" off the front.
                if (ThreadHelper.ThreadOrder.StartsWith(sMyThread) == false || ThreadHelper.MergeRunning)
                {
                    Thread.Sleep(500);
                    continue;
                }
                //we're the one, get our info block
                foreach (string sThread in ThreadHelper.listThreads)
                {
                    // The request string is found by the text Thread="id|" inside it, so the id
                    // written there must match the one used in ThreadOrder.
                    if (sThread.Contains(" Thread=\"" + sMyThread + "\""))
                    {
                        sThreadData = sThread;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(sThreadData))
                {   //no info, suicide
                    // Its id leaves the queue first, so the threads behind it get their turn.
                    ThreadHelper.ThreadOrder = ThreadHelper.ThreadOrder.Substring(sMyThread.Length);
                    Thread.CurrentThread.Abort();
                    return;
                }

                ThreadHelper.WriteLogFileLine(sMyThread + " (of " + ThreadHelper.ThreadOrder + " is firing: " + sThreadData);
                // The lock object is created fresh on every pass, so it is local to this thread.
                object lockStuff = new object();
                try
                {
                    // MergeRunning is set before any work, so a thread that reaches the front of
                    // ThreadOrder early still waits until the finally block clears it.
                    ThreadHelper.MergeRunning = true;
                    ThreadHelper.WriteLogFileLine("Thread ID " + Thread.CurrentThread.ManagedThreadId.ToString() + " is firing with " + Convert.ToString((ThreadHelper.listThreads.Count - 1)) + " other threads left.");

                    ThreadHelper.WriteLogFileLine("HandleWordMerge retrieving merge parameters");

                    // GetMergeData parses the request string, and an Unknown action is turned into
                    // an exception that is logged by the catch below.
                    MergeData mergeData = GetMergeData(sThreadData);
                    if (mergeData.iAction == FormActionType.Unknown)
                        throw new Exception("There was a problem reading the merge data passed by GoldMine.");

                    // The two-second pause happens only when GMAP is running and this is the last
                    // request in the list.
                    if (mergeData.bGMAPRunning && ThreadHelper.listThreads.Count <= 1)
                        Thread.Sleep(2000);

                    object ActiveDocument = null;
                    // A single-contact fax with no fax number, or one starting with EMPTYFAX,
                    // shows a message, deletes the history record named in the request and leaves
                    // the loop. The finally block still runs.
                    if (mergeData.iRange == FormContactRange.ThisContact && mergeData.iAction == FormActionType.Fax)
                    {
                        if (string.IsNullOrEmpty(mergeData.sFaxNo) || mergeData.sFaxNo.StartsWith(EMPTYFAX))
                        {
                            MessageBox.Show(ThreadHelper.GetResourceText("txtNoFaxNo"), ThreadHelper.SAPPTITLE);
                            GoldMineUISystem.DeleteHistRec(mergeData.sHistRecID);
                            break;
                        }
                    }
                    
					// Both dictionaries stay null for group ranges. They are filled only for
					// ThisContact, and later code chooses between them by scope.
					HybridDictionary dictContact = null;
					HybridDictionary dictCSContact = null;
					// For primary-or-lower scope the contact comes from sC1RecID, or from the
					// CONTACT1->RECID macro when none was passed, and an empty secondary
					// dictionary is used. Other scopes read the additional contact and its parent
					// together.
					if (mergeData.iRange == FormContactRange.ThisContact)
					{
						//get contact data for tokens and file naming
						if (mergeData.iScope <= FormContactScope.Primary)
						{
							if (string.IsNullOrEmpty(mergeData.sC1RecID))
								mergeData.sC1RecID = GoldMineUISystem.GetMacro("CONTACT1->RECID");
							
                            dictContact = GoldMineUISystem.ReadContact(mergeData.sC1RecID);
							dictCSContact = new HybridDictionary();
							mergeData.dictSecondaryContact = dictCSContact;
							mergeData.dictPrimaryContact = dictContact;
						}
						else
						{
							GoldMineUISystem.ReadAdditionalContactAndParent(ref mergeData,ref dictCSContact,ref dictContact);
						}
					}

                    // OpenDoc gets the additional contact's data when the scope is Additional and
                    // the primary contact's data otherwise. A false result shows the not-found
                    // message and deletes the history record.
                    if (OpenDoc(ref ActiveDocument, ref mergeData,
                        (mergeData.iScope == FormContactScope.Additional ? dictCSContact : dictContact)))
                    {
                        // The document properties are read once here and used for printing,
                        // history and the form title.
                        HybridDictionary dictDocProps = ReadDocPropsToDict(ActiveDocument);

                        if (mergeData.iRange == FormContactRange.ThisContact)
                        {
                            FlattenWordFields(ActiveDocument, dictContact, dictCSContact, mergeData, false);
                            // These checks rely on the order of the FormActionType values: every
                            // action at or above MergeEdit is treated as a closing action.
                            // bCloseDoc is set again further down before it is used.
                            if (mergeData.iAction >= FormActionType.MergeEdit)
                                mergeData.bCloseDoc = true;
                            else
                                WordActivate();
                            if (mergeData.iAction == FormActionType.Print)
                            {
                                PrintDoc(ActiveDocument, ref mergeData, dictDocProps);
                            }
                            else if (mergeData.iAction == FormActionType.Fax)
                            {
                                SendViaFax(ActiveDocument,ref mergeData);
                            }

                            // AP processing runs only when GMAP is running and this thread's
                            // request is the only one left in the list.
                            if (mergeData.bGMAPRunning && ThreadHelper.listThreads.Count == 1) // so i am the only thread...
                                GoldMineUISystem.ProcessAP(mergeData);

                            if (mergeData.bGMLinkToDoc)
                            {
                                // When the document is linked, a Yes answer saves it through
                                // SaveLinkDoc2. Any other answer leaves it as it is.
                                if ( LinkToDocTemplateOrSaveAs() == DialogResult.Yes)
                                {
                                    // save doc 2, template on...
                                    SaveLinkDoc2(true,false,mergeData);
                                }
                            }
                            else
                                InvokeSetProperty(ActiveDocument, "Saved", true);

                            // History is written here only for actions below MergeEdit, using the
                            // additional contact's data when the scope is Additional and that
                            // dictionary exists. Those actions keep the document open, and the
                            // others close it.
                            if (mergeData.iAction < FormActionType.MergeEdit)
                            {
                                //History is handled by Edit --> Merge if it returns a DialogResult
                                if (mergeData.bGMSaveHist) // save history and attachment, if so indicated
                                {
                                    HybridDictionary contactData = (mergeData.iScope == FormContactScope.Additional && dictCSContact != null) ? dictCSContact : dictContact;
                                    GoldMineUISystem.InsertHistory(ActiveDocument, ref mergeData, dictDocProps,ref contactData);
                                }
                                mergeData.bCloseDoc = false;
                            }
                            else
                                mergeData.bCloseDoc = true;

                            if (mergeData.bCloseDoc)
                                CloseDoc(ActiveDocument);
                        }
                        else
                        {
                            // A group merge needs a form number. It first uses the document's
                            // FormNo variable, then the form id from the request, and if both are
                            // empty it registers the file as a new form.
                            string sFormNo = VarRead(ActiveDocument, "FormNo");
                            if (string.IsNullOrEmpty(sFormNo))
                            {
                                sFormNo = mergeData.sFormRecID;
                                if (string.IsNullOrEmpty(sFormNo))
                                {
                                    string sTitle = string.Empty;
                                    // The title is the file name after the last backslash or,
                                    // failing that, the last slash. "C:\Forms\Letter.doc" gives
                                    // "Letter.doc", and a name with neither keeps the whole string
                                    // because LastIndexOf returns -1 and -1 + 1 is 0.
                                    if (mergeData.sGMFile.LastIndexOf("\\") != -1)
                                        sTitle = mergeData.sGMFile.Substring(mergeData.sGMFile.LastIndexOf("\\") + 1);
                                    else
                                        sTitle = mergeData.sGMFile.Substring(mergeData.sGMFile.LastIndexOf("/") + 1);

                                    // A non-empty TITLE document property replaces the file-name
                                    // title.
                                    if (dictDocProps.Contains("TITLE"))
                                    {
                                        string sTestTitle = dictDocProps["TITLE"].ToString();
                                        if (!string.IsNullOrEmpty(sTestTitle))
                                            sTitle = sTestTitle;
                                    }
                                    // The new form id is stored in the document only when NewForm
                                    // returns one, so GroupMerge can read FormNo from the document
                                    // afterwards.
                                    sFormNo = GoldMineUISystem.NewForm("Word.Document.8", mergeData.sGMFile, sTitle, string.Empty, string.Empty, 0);
                                    if (sFormNo != null)
                                    {// store the new Form RECID for future history record creation
                                        VarSave(ActiveDocument, "FormNo", sFormNo);// save the form recid and the type so form History can be posted, if so desired
                                    }
                                }
                            }
                            
                            // GroupMerge may set bCloseDoc, which decides whether the document is
                            // closed or only marked as saved.
                            GroupMerge(ActiveDocument, ref mergeData);

                            if (mergeData.bCloseDoc)
                                CloseDoc(ActiveDocument);
                            else
                                InvokeSetProperty(ActiveDocument, "Saved", true);
                        }
                    }
                    else
                    {
                        MessageBox.Show(string.Format(ThreadHelper.GetResourceText("txtNotFound"), mergeData.sGMFile), ThreadHelper.SAPPTITLE);
                        GoldMineUISystem.DeleteHistRec(mergeData.sHistRecID);
                        break;
                    }
                    // After a successful run the loop is left here, and the finally block then
                    // releases the queue for the next thread.
                    break;
                }
                catch (Exception ex)
                {
                    ThreadHelper.LogException(ex);
                }
                finally
                {
                    // Cleanup always happens in this order. The request leaves listThreads, the id
                    // leaves the front of ThreadOrder, MergeRunning is cleared, and only then does
                    // the thread abort, so the next thread in line can start.
                    Thread.BeginCriticalRegion();
                    lock (lockStuff)
                    {
                        ThreadHelper.listThreads.Remove(sThreadData);
                    }
                    ThreadHelper.ThreadOrder = ThreadHelper.ThreadOrder.Substring(sMyThread.Length);
                    ThreadHelper.WriteLogFileLine("Destruction of thread " + Thread.CurrentThread.ManagedThreadId.ToString());
                    ThreadHelper.MergeRunning = false;
                    Thread.CurrentThread.Abort();
                    Thread.EndCriticalRegion();
                }
            }
        }

        /// <summary>
        /// Looks first under HKEY_LOCAL_MACHINE and then under HKEY_CURRENT_USER for a registry
        /// value whose data equals sValue case-insensitively, and returns that value's name, or
        /// null if neither key has a match. For example, a value "Printer1" holding "Fax" is
        /// returned for sValue "fax". Values that are missing or whose text is empty are skipped.
        /// </summary>
        private string ScanForValue(string sSection, string sValue)
        {
            string sRet = null;
            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(sSection);
            if (rootKey != null)
            {
                string[] sValues = rootKey.GetValueNames();
                foreach (string sVal in sValues)
                {
                    object oTest = rootKey.GetValue(sVal, null);
                    if (null == oTest)
                        continue;
                    
                    if (oTest.ToString() == string.Empty)
                        continue;

                    if (oTest.ToString().Equals(sValue,StringComparison.InvariantCultureIgnoreCase))
                    {
                        sRet = sVal;
                        break;
                    }
                }
                rootKey.Close();
            }

            // The current-user key is searched only when the local-machine key is missing or has
            // no match.
            if (null == sRet) 
            {// not in LM key, what about CU
                rootKey = Registry.CurrentUser.OpenSubKey(sSection);
                if (rootKey != null)
                {
                    string[] sValues = rootKey.GetValueNames();
                    foreach (string sVal in sValues)
                    {
                        object oTest = rootKey.GetValue(sVal, null);
                        if (null == oTest)
                            continue;

                        if (oTest.ToString() == string.Empty)
                            continue;

                        if (oTest.ToString().Equals(sValue, StringComparison.InvariantCultureIgnoreCase))
                        {
                            sRet = sVal;
                            break;
                        }
                    }
                    rootKey.Close();
                }
            }
            return sRet;
        }

        /// <summary>
        /// Shows the yes/no form with its don't-ask box hidden, on top and owned by the current
        /// process's main window. It returns the button chosen, and HandleWordMerge saves the
        /// linked document only on Yes.
        /// </summary>
        public DialogResult LinkToDocTemplateOrSaveAs()
        {
            ThreadHelper.WriteLogFileLine("LinkToDocTemplateOrSaveAs entry");
            frmYesNoWithDontAsk frmWithDont = new frmYesNoWithDontAsk();
            frmWithDont.chkDontAsk.Visible = false;
            frmWithDont.Text = ThreadHelper.SAPPTITLE;
            frmWithDont.lblMessage.Text = ThreadHelper.GetResourceText("txtTemplateOrSaveAs");
            frmWithDont.TopMost = true;
            DialogResult dr = frmWithDont.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
            frmWithDont.Dispose();
            frmWithDont = null;
            ThreadHelper.WriteLogFileLine("LinkToDocTemplateOrSaveAs exit " + dr.ToString());
            return dr;
        }

        /// <summary>
        /// Asks where a group merge should go, using the same form as the link question. GroupMerge
        /// sends the merge to a new document only on No, so any other result sends it to the
        /// printer.
        /// </summary>
        public DialogResult AskAboutMergeDestination()
        {
            ThreadHelper.WriteLogFileLine("AskAboutMergeDestination entry");
            frmYesNoWithDontAsk frmWithDont = new frmYesNoWithDontAsk();
            frmWithDont.chkDontAsk.Visible = false;
            frmWithDont.Text = ThreadHelper.GetResourceText("txtMergeToTitle");
            frmWithDont.lblMessage.Text = ThreadHelper.GetResourceText("txtMergeToQuery");
            frmWithDont.TopMost = true;
            DialogResult dr = frmWithDont.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
            frmWithDont.Dispose();
            frmWithDont = null;
            ThreadHelper.WriteLogFileLine("AskAboutMergeDestination exit " + dr.ToString());
            return dr;
        }

        /// <summary>
        /// Joins the folder, passed through ThreadHelper.FixPath, with the file name before adding
        /// it to the delete list.
        /// </summary>
        private void AddDeleteFileToList(string sPath, string sFile)
        {
            AddDeleteFileToList(ThreadHelper.FixPath(sPath) + sFile);
        }

        /// <summary>
        /// Only files that exist right now are added. The list is created on first use and can hold
        /// the same path more than once.
        /// </summary>
        private void AddDeleteFileToList(string sFullPath)
        {
            if (System.IO.File.Exists(sFullPath))
            {
                if (null == lstFilesToDelete)
                    lstFilesToDelete = new List<string>();
                lstFilesToDelete.Add(sFullPath);
            }
        }

        /// <summary>
        /// Runs a group merge for a document that has a FormNo. It has the host write a temporary
        /// DBF, converts it to an Access file, attaches that file as Word's mail merge data source,
        /// adds the hidden merge fields, merges record by record and deletes the DBF. COM errors
        /// are only written to the log, and other exceptions are logged through LogException.
        /// </summary>
        private void GroupMerge(object ActiveDocument, ref MergeData mergeData)
        {
            try
            {
                string sFormNo = VarRead(ActiveDocument, "FormNo");
                if (!string.IsNullOrEmpty(sFormNo))
                {
                    object window = InvokeAppGetProperty("ActiveWindow");
                    string sCaptionText = Convert.ToString(GetBaseOfficeObject(InvokeGetProperty(window, "Caption")));

                    string sPath = ThreadHelper.FixPath(System.IO.Path.GetTempPath());

                    Random r = new Random();
                    // Next(9999) gives 0 to 9998, formatted to four digits, so 42 gives
                    // "GM0042.DBF". New numbers are drawn until the name is not already used in
                    // the temp folder.
                    int iRand = r.Next(9999);

                    string sMergFileName = string.Format("GM{0:0000}.DBF", iRand);
                    string sMergFile = sPath + sMergFileName;

                    while (System.IO.File.Exists(sMergFile))
                    {
                        iRand = r.Next(9999);
                        sMergFileName = string.Format("GM{0:0000}.DBF", iRand);
                        sMergFile = sPath + sMergFileName;
                    }

                    // A count of zero means no records or no file, which shows the no-records
                    // message and skips the conversion.
                    int iNumRecsInMerge = CreateDataSource(ActiveDocument, sMergFile, sFormNo, ref mergeData);
                    if (iNumRecsInMerge != 0)
                    {
                        string sMdbName =  CreateMDBFromDBF(sPath, sMergFileName);
                        // Both the DBF and the Access file go on the delete list, but each is
                        // added only if it exists at this moment.
                        AddDeleteFileToList (sPath, sMergFileName);
                        AddDeleteFileToList(sPath, sMdbName);
                        if (System.IO.File.Exists(sPath + sMdbName))
                        {
                            string sDBSource = sPath + sMdbName;
                            object mailMerge = InvokeGetProperty(ActiveDocument, "MailMerge");
                            // DO NOT RE-WORK THIS LINE -- NEED TO RUN THIS PARTICULAR FORM OF THE METHOD TO SET THINGS UP FOR THE MERGE...
                            InvokeMethod(mailMerge, "OpenDataSource", new object[] { sDBSource, missing, missing, missing, missing, missing,
                                                                                    missing, missing, missing, missing, missing, missing,
                                                                                    missing, missing, missing, missing });
                            // THIS METHOD WILL SET THE MAIL MERGE MAIN DOCUMENT CRITERIA BASED ON THE FORM DATA CAPTURED...
                            if (!CreateMergeDoc(ActiveDocument, sFormNo, mergeData))
                                return;

                            object dataSource = InvokeGetProperty(mailMerge, "DataSource");

                            ThreadHelper.WriteLogFileLine("ConnectString Params to the mdb: " + GetBaseOfficeObject(InvokeGetProperty(dataSource, "ConnectString")).ToString());

                            // The data source is moved to its first record before the destination
                            // is chosen and DoMerge steps through the records.
                            InvokeSetProperty(dataSource, "ActiveRecord", Word.WdMailMergeActiveRecord.wdFirstRecord);

                            bool bBackToTemplate = false;
                            // Faxes never prompt. When the prompt setting is off or the action is
                            // a fax, the merge goes to the printer and the document is closed
                            // afterwards.
                            if (RallaZa.Properties.Settings.Default.PromptGroupMerge && mergeData.iAction != FormActionType.Fax)
                            {
                                if (AskAboutMergeDestination() == DialogResult.No)
                                {
                                    // With bBackToTemplate set, the document stays open so that
                                    // after the merge it can be returned to record 1 and to the
                                    // main document.
                                    bBackToTemplate = true;
                                    InvokeSetProperty(mailMerge, "Destination", Word.WdMailMergeDestination.wdSendToNewDocument);
                                    mergeData.bCloseDoc = false;
                                }
                                else
                                {
                                    InvokeSetProperty(mailMerge, "Destination", Word.WdMailMergeDestination.wdSendToPrinter);
                                    mergeData.bCloseDoc = true;
                                }
                            }
                            else
                            {   //Auto Send
                                mergeData.bCloseDoc = true;
                                InvokeSetProperty(mailMerge, "Destination", Word.WdMailMergeDestination.wdSendToPrinter);
                            }

                            // PRELIM SET UP...
                            window = InvokeAppGetProperty("ActiveWindow");
                            object view = InvokeGetProperty(window, "View");
                            InvokeSetProperty(view, "ShowFieldCodes", false);
                            InvokeSetProperty(view, "MailMergeDataView", true);

                            DoMerge(ActiveDocument, iNumRecsInMerge, ref mergeData);
                            if (bBackToTemplate)
                            {
                                InvokeSetProperty(dataSource, "FirstRecord", 1);
                                InvokeSetProperty(dataSource, "ActiveRecord", Word.WdMailMergeActiveRecord.wdFirstRecord);
                                InvokeMethod(mailMerge, "EditMainDocument", null);

                                // DO NOT CLOSE UNDER THIS CIRCUMSTANCE... YOU NEED THE OPEN FILE...
                            }
                            // The DBF is deleted even when the merge went to a new document.
                            DeleteMergeFile(ActiveDocument, sPath, sMergFileName, mergeData.sRecordPtr);
                        }
                    }
                    else
                    {
                        GoldMineUISystem.GMMsgBox(ThreadHelper.GetResourceText("txtNoRecs"), MessageBoxButtons.OK);
                        DeleteMergeFile(ActiveDocument, sPath, sMergFileName, mergeData.sRecordPtr);
                    }
                }
                else
                {
                    WordActivate();
                    InvokeAppSetProperty("WindowState", Word.WdWindowState.wdWindowStateNormal);
                    MessageBox.Show(ThreadHelper.GetResourceText("txtMergeAbort"), ThreadHelper.SAPPTITLE);
                }
            }
            catch (COMException cex)
            {
                ThreadHelper.WriteLogFileLine(cex.ToString());
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
        }

        /// <summary>
        /// Adds the merge fields a group merge needs and returns true only when ConvertDDE succeeds
        /// and no exception occurs. For actions at or above MergeEdit it appends a hidden block at
        /// the end of the document. The block holds a merge field for the account number and one
        /// each for fax number, contact and company when the form maps those names, separated by
        /// GoldMineUISystem.Delimeter.
        /// </summary>
        private bool CreateMergeDoc(object ActiveDocument, string sFormNo, MergeData mergeData)
        {
            bool bRet = false;
            // Each name is the form's merge field for a macro. The fax macro comes from the
            // FaxNumberMacro setting, and an empty result means that field is left out.
            string sAccountNoFieldName    = GoldMineUISystem.FormGetFieldName(sFormNo, "&AccountNo");
            string sFaxNoFieldName        = GoldMineUISystem.FormGetFieldName(sFormNo, RallaZa.Properties.Settings.Default.FaxNumberMacro);
            string sContactFirstNameFieldName = GoldMineUISystem.FormGetFieldName(sFormNo, "&Contact");
            string sCompanyFieldName      = GoldMineUISystem.FormGetFieldName(sFormNo, "&Company");
            
            HybridDictionary dictCollect = new HybridDictionary();
            // One empty dictionary is passed as both the contact and secondary data, so ConvertDDE
            // gets no contact values here.
            if (ConvertDDE(ActiveDocument, sFormNo, dictCollect, dictCollect, mergeData, false)) 
            {
                try
                {
                    if (mergeData.iAction >= FormActionType.MergeEdit ||
                        (mergeData.iAction == FormActionType.MergeEdit && mergeData.iRange >= FormContactRange.LinkedContacts))
                    {
                        // Insert an ORIG ROW HEIGHT at the front... Insert all new records 
                        // mail merge fields directly into this location..... 
                        // USE bookmarks as well as in DEFAULT WORD mail merges...
                        object vSelection = InvokeAppSelection();
                        object vWindow = InvokeGetProperty(ActiveDocument, "ActiveWindow");
                        object vPanes = InvokeGetProperty(vWindow, "Panes");
                        // Activates the first pane so the selection moves in the main text before
                        // the cursor goes to the end of the story.
                        object vPane = InvokeItem(vPanes, 1);
                        InvokeMethod(vPane, "Activate", null);

                        InvokeMethod(vSelection, "EndKey", new object[] { wdStory, missing });
                        InvokeMethod(vSelection, "InsertParagraphAfter", null);
                        InvokeMethod(vSelection, "EndKey", new object[] { wdStory, missing });

                        object vRange = InvokeRange(vSelection);

                        object vBookMarks = InvokeBookMarks(ActiveDocument);
                        // The gmInfo1 bookmark first marks where the new block starts, at the end
                        // of the document.
                        InvokeAdd(vBookMarks, new object[] { ThreadHelper.gmInfo1, vRange });
                        InvokeSetProperty(vBookMarks, "DefaultSorting", System.Convert.ToInt32(Word.WdBookmarkSortBy.wdSortByName));
                        InvokeSetProperty(vBookMarks, "ShowHidden", false);

                        Word.WdFieldType vType = Word.WdFieldType.wdFieldMergeField;
                        object vText = sAccountNoFieldName;
                        object vPreserve = false;

                        object vFields = InvokeFields(ActiveDocument);
                        // The account number is added as a plain merge field through the
                        // document's Fields collection. The others are added through the MailMerge
                        // Fields collection below.
                        InvokeAdd(vFields, new object[] { vRange, vType, vText, vPreserve });

                        object vFont = InvokeGetProperty(vSelection, "Font");
                        // Hidden font is switched on at the selection, so the text typed after
                        // this point is hidden.
                        InvokeSetProperty(vFont, "Hidden", 1);

                        InvokeMethod(vSelection, "TypeText", new object[] { GoldMineUISystem.Delimeter });

                        object vMailMerge = InvokeGetProperty(ActiveDocument, "MailMerge");
                        object Fields = InvokeFields(vMailMerge);

                        vRange = InvokeRange(vSelection);
                        InvokeMethod(vSelection, "TypeText", new object[] { GoldMineUISystem.Delimeter });

                        if (!string.IsNullOrEmpty(sFaxNoFieldName))
                        {
                            InvokeAdd(Fields, new object[] { vRange, sFaxNoFieldName });
                            InvokeMethod(vSelection, "TypeText", new object[] { GoldMineUISystem.Delimeter });
                            vRange = InvokeRange(vSelection);
                        }

                        if (!string.IsNullOrEmpty(sContactFirstNameFieldName))
                        {
                            InvokeAdd(Fields, new object[] { vRange, sContactFirstNameFieldName });
                            InvokeMethod(vSelection, "TypeText", new object[] { GoldMineUISystem.Delimeter });
                            vRange = InvokeRange(vSelection);
                        }

                        if (!string.IsNullOrEmpty(sCompanyFieldName))
                        {
                            InvokeAdd(Fields, new object[] { vRange, sCompanyFieldName });
                            InvokeMethod(vSelection, "TypeText", new object[] { GoldMineUISystem.Delimeter });
                            vRange = InvokeRange(vSelection);
                        }

                        Word.WdGoToItem vGoToType = Word.WdGoToItem.wdGoToBookmark;
                        // Going back to the bookmark and extending to the end of the story selects
                        // the whole new block. Adding gmInfo1 again then moves the bookmark to
                        // cover all of it, and its font is made hidden.
                        InvokeMethod(vSelection, "Goto", new object[] { vGoToType, missing, missing, ThreadHelper.gmInfo1 });

                        Word.WdMovementType vMovement = Word.WdMovementType.wdExtend;
                        InvokeMethod(vSelection, "EndKey", new object[] { wdStory, vMovement });

                        vRange = InvokeRange(vSelection);
                        InvokeAdd(vBookMarks, new object[] { ThreadHelper.gmInfo1, vRange });

                        object vGMBookMark = InvokeItem(vBookMarks, ThreadHelper.gmInfo1);
                        object vRange2 = InvokeRange(vGMBookMark);
                        object vFont2 = InvokeGetProperty(vRange2, "Font");
                        InvokeSetProperty(vFont2, "Hidden", 1);
                    }
                    object window = InvokeAppGetProperty("ActiveWindow");
                    object view = InvokeGetProperty(window, "View");
                    // Field codes and hidden text are turned off so the added block does not show
                    // in the document.
                    InvokeSetProperty(view, "ShowFieldCodes", false);
                    InvokeSetProperty(view, "ShowHiddenText", false);
                    bRet = true;
                }
                catch (Exception ex)
                {
                    ThreadHelper.LogException(ex);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Stores the DBF's full path in the document variable MergeDoc, sends SetObject with the
        /// record pointer and then CloseWindow through RecordObj, and deletes the DBF. The delete
        /// joins sPath and the name without FixPath, so sPath must already end with a separator, as
        /// it does when GroupMerge calls this.
        /// </summary>
        public void DeleteMergeFile(object ActiveDocument, string sPath, string sMergFileName, string sGMRP)
        {
            try
            {
                VarSave(ActiveDocument, "MergeDoc", ThreadHelper.FixPath(sPath) + sMergFileName);
                GoldMineUISystem.RecordObj("SetObject", sGMRP);
                GoldMineUISystem.RecordObj("CloseWindow", "");

                // Now we can whack it... 
                try
                {
                    // A failed delete is ignored, and the file stays on the delete list built by
                    // AddDeleteFileToList.
                    System.IO.File.Delete(sPath + sMergFileName);
                }
                catch { }
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
        }

        /// <summary>
        /// Merges one record at a time by setting FirstRecord and LastRecord both to x. With 3
        /// records it handles 1–1, 2–2 and 3–3. Each record is faxed, printed, or, for any other
        /// destination, given a history record when bGMSaveHist is set. Any other exception is
        /// logged and stops the loop, and the document is then marked as saved.
        /// </summary>
        private void DoMerge(object ActiveDocument, int iNumRecsInMerge, ref MergeData mergeData)
        {
            ThreadHelper.WriteLogFileLine("DoMerge entry");
            string sRecText = string.Empty;
            HybridDictionary dictDocProps = ReadDocPropsToDict(ActiveDocument);
            for (int x = 1; x <= iNumRecsInMerge; x++)
            {
                try
                {
                    object mailMerge = InvokeGetProperty(ActiveDocument, "MailMerge");
                    object dataSource = InvokeGetProperty(mailMerge, "DataSource");

                    // Errors raised through late-bound calls come back as
                    // TargetInvocationException. They are ignored, so the merge goes on with the
                    // current range.
                    try
                    {
                        InvokeSetProperty(dataSource, "FirstRecord", x);
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                    }
                    try
                    {
                        InvokeSetProperty(dataSource, "LastRecord", x);
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                    }
                    if (mergeData.iAction == FormActionType.Fax)
                    {
                        sRecText = string.Format(ThreadHelper.GetResourceText("txtFaxingRec"), x, iNumRecsInMerge);
                        InvokeStatusBarText(sRecText);
                        SendViaFax(ActiveDocument,ref mergeData);
                    }
                    else
                    {
                        sRecText = string.Format(ThreadHelper.GetResourceText("txtPrintingRec"), x, iNumRecsInMerge);
                        InvokeStatusBarText(sRecText);
                        object oDestination = GetBaseOfficeObject(InvokeGetProperty(mailMerge, "Destination"));
                        // The destination is read back from Word on each pass, so a document sent
                        // to a new document never reaches PrintDoc here.
                        if (((Word.WdMailMergeDestination)oDestination) == Word.WdMailMergeDestination.wdSendToPrinter)
                        {
                            PrintDoc(ActiveDocument, ref mergeData, dictDocProps);
                            System.Threading.Thread.Sleep(100);
                        }
                        else
                        {
                            // insert history, one recod at a time, needs data from the db
                            if (mergeData != null && mergeData.bGMSaveHist) // save history and attachment, if so indicated
                            {
                                sRecText = string.Format(ThreadHelper.GetResourceText("txtInsHistoryRec"), x, iNumRecsInMerge);
                                InvokeStatusBarText(sRecText);
                                GoldMineUISystem.InsertHistory(ActiveDocument, ref mergeData, dictDocProps);
                            }
                        }
                    }
                    try
                    {
                        InvokeStatusBarText(sRecText);
                    }
                    catch { };

                    // be sure to increment the record pointer...
                    try
                    {
                        // Advancing the active record is tried with the enum first and then with
                        // its integer value. If both fail the loop still goes on, because
                        // FirstRecord and LastRecord are set again for the next x.
                        InvokeSetProperty(dataSource, "ActiveRecord", Word.WdMailMergeActiveRecord.wdNextRecord);
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                        try
                        {
                            InvokeSetProperty(dataSource, "ActiveRecord", Convert.ToInt32(Word.WdMailMergeActiveRecord.wdNextRecord));
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    ThreadHelper.LogException(ex);
                    break;
                }
            }
            InvokeSetProperty(ActiveDocument, "Saved", true);
            ThreadHelper.WriteLogFileLine("DoMerge exit");
        }

        /// <summary>
        /// Asks the host to write the merge DBF and returns how many records it holds, or 0 when
        /// there are none or the file does not exist. The fields needed by the document are added
        /// to the form first. FieldsToAddToDataSource is given true when the action is at or above
        /// MergeEdit and CheckFaxFields is false.
        /// </summary>
        private int CreateDataSource(object ActiveDocument, string sMergeFile, string sFormNo, ref MergeData mergeData)
        {
            int iRecCount = 0;

            GoldMineUISystem.FormAddFields(sFormNo,FieldsToAddToDataSource(ActiveDocument, (mergeData.iAction >= FormActionType.MergeEdit && !CheckFaxFields(sFormNo))));
            // we are now limiting to primary, additional, or ALL
            int iDownload = 16 + (int)mergeData.iScope ;
            if (mergeData.iRange == FormContactRange.LinkedContacts)
            {
                iDownload += 4;
            }
            else
            {
                iDownload += 8;
            }

            string sErr = string.Empty;
            GoldMineUISystem.FormCreateFile(sFormNo, sMergeFile, mergeData.sMergeCode, iDownload, ref sErr);
            int returnedVal = 0;

            // Polls the query every half second and ends only when it returns a negative number.
            // Before the first query returnedVal is 0, so there is always at least one wait.
            for(returnedVal = 0 ; returnedVal >= 0; returnedVal = GoldMineUISystem.FormQueryCreate(0))
            {
                Thread.Sleep(500);
            }

            // The result -999999999 counts as zero records, and any other negative number is the
            // count with its sign flipped, so -25 gives 25.
            if (returnedVal != -999999999)
            {   // in a LOT of testing, this is reliably -999999999 (and returnedVal = -1), if no records match (or w/e)
                // for EASE OF USE IN THE LOGIC, we want to convert this to a positive iRecCount, being the size of the record
                // set generated...
                iRecCount = returnedVal * -1;
            }

            if (iRecCount > 0 && System.IO.File.Exists(sMergeFile))
                return iRecCount;

            return 0;
        }

        /// <summary>
        /// Walks the fields in the range of root, using 1-based indexes. It collects each name that
        /// IsToBeAddedToDataSource returns as non-empty, skips the empty ones, and keeps the names
        /// in the order they are first seen.
        /// </summary>
        public string FieldAddForDS(object root)
        {

            string sFields = string.Empty;
            object rootRange = InvokeRange(root);
            object rootFields = InvokeFields(rootRange);
            int iCount = InvokeCount(rootFields);
            for (int x = 1; x <= iCount; x++)
            {
                object field = InvokeItem(rootFields, x); // the private v public item problem...
                string sfield = IsToBeAddedToDataSource(field);
                if (sfield != string.Empty)
                {
                    // Each field name is added once; matching is case-insensitive on ";name;", so
                    // a name that ends another one still counts. The result is a
                    // semicolon-terminated list such as "CONTACT;CITY;".
                    if (((";" + sFields).IndexOf(";" + sfield + ";", StringComparison.InvariantCultureIgnoreCase) == -1))
                        sFields = sFields + sfield + ";";
                }
            }
            return sFields;
        }
    }
}
