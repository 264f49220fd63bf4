/*
 * Runs a four-step wizard (welcome, range choice, field mapping, finish) that copies rows from a
 * named range of the open Excel workbook into GoldMine contacts. mCurrentScreen holds the step;
 * btnNext_Click and btnBack_Click change it, and SetCurrentPanel then shows the matching panel. On
 * the mapping step, buildExcelFields reads the range's header row and buildGMFields asks the
 * GoldMine API for its field list. Each pairing is kept as a "header<==>field" string in
 * lbMappedFields. On Finish those strings become a dictionary, buildExcelDataReader queries the
 * range through an OLE DB connection to the workbook file, GetGMCommands turns each row into a
 * WriteContact command, and each command is sent to the API in turn. The caller must set App and
 * ActiveWorkbook before Next is first clicked, because the steps read them.
 */
namespace RallaZa 
{
    using System;
    using System.Collections;
    using System.Data.OleDb;
    using System.IO;
    using System.Windows.Forms;
    using Microsoft.Office.Interop.Excel;
    using System.Drawing;
    using System.Collections.Specialized;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using GoldMine;
    using System.Xml;
    using System.Reflection;

    /// <summary>
    /// This is a wizard to select the mapped ranges to import data.
    /// </summary>
    public partial class frmExcelImport : Form
    {
        /// <summary>
        /// Welcome screen
        /// </summary>
        private const int SCR_WEL = 0;

        /// <summary>
        /// Range selection screen
        /// </summary>
        private const int SCR_RNG = 1;

        /// <summary>
        /// Mapping screen
        /// </summary>
        private const int SCR_MAP = 2;

        /// <summary>
        /// Finish screen
        /// </summary>
        private const int SCR_FN = 3;

        /// <summary>
        /// Current screen
        /// </summary>
        private int mCurrentScreen;

        /// <summary>
        /// Property for the Active Excel Application
        /// </summary>
        public Microsoft.Office.Interop.Excel.Application App;

        /// <summary>
        /// Property for the Active Excel Workbook
        /// </summary>
        public Microsoft.Office.Interop.Excel.Workbook ActiveWorkbook;

        /// <summary>
        /// Currently selected range name
        /// </summary>
        private Microsoft.Office.Interop.Excel.Name ExcelName;

        /// <summary>
        /// List of fields in the current range
        /// </summary>
        private List<string> ExcelFieldArray;

        /// <summary>
        /// Constructor
        /// </summary>
        public frmExcelImport() 
        {
            // Only builds the controls. mCurrentScreen keeps its default of 0, so the wizard opens
            // on the welcome step (SCR_WEL).
            this.InitializeComponent();
        }

        /// <summary>
        /// Flips the current panel to visible
        /// </summary>
        private void SetCurrentPanel()
        {
            // Exactly one of the four panels is made visible. Any screen value outside 1 to 3
            // falls through to the welcome panel.
            if (SCR_FN == this.mCurrentScreen)
            {
                this.pnlWelcome.Visible = false;
                this.pnlRange.Visible = false;
                this.pnlMap.Visible = false;
                this.pnlFinish.Visible = true;
            }
            else if (SCR_MAP == this.mCurrentScreen)
            {
                this.pnlWelcome.Visible = false;
                this.pnlRange.Visible = false;
                this.pnlMap.Visible = true;
                this.pnlFinish.Visible = false;
            }
            else if (SCR_RNG == this.mCurrentScreen)
            {
                this.pnlWelcome.Visible = false;
                this.pnlRange.Visible = true;
                this.pnlMap.Visible = false;
                this.pnlFinish.Visible = false;
            }
            else
            {
                this.pnlWelcome.Visible = true;
                this.pnlRange.Visible = false;
                this.pnlMap.Visible = false;
                this.pnlFinish.Visible = false;
            }
        }

        /// <summary>
        /// Determines if a field name can be exported/mapped.
        /// </summary>
        /// <param name="sFieldName">Name</param>
        /// <returns>Whether or not is valid</returns>
        private bool isExcelFieldNameExportable(string sFieldName)
        {
            // The first character must not be a digit or an underscore, so "2ndPhone" and "_id"
            // fail here before the loop runs. Indexing [0] needs a non-empty name;
            // buildExcelFields only calls this for non-blank headers.
            bool ret = ("1234567890_".IndexOf(sFieldName[0]) == -1);

            if (ret)
            {
                // Every character, compared upper-cased, must be a Latin letter, a digit or an
                // underscore. "First_Name" passes, "E-Mail" stops at the hyphen and "Zip Code"
                // stops at the space.
                foreach (char aChar in sFieldName.ToUpper().ToCharArray())
                {
                    if ("ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890_".IndexOf(aChar) == -1)
                    {
                        ret = false;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Determines and builds the excel fields to import
        /// </summary>
        /// <returns>Whether or not the fields are valid.</returns>
        private bool buildExcelFields()
        {
            // Stays true unless a non-blank header fails isExcelFieldNameExportable. Such headers
            // are still listed; the caller only asks the user whether to go on.
            bool ret = true;

            if (this.ExcelName != null)
            {
                this.ExcelFieldArray = new List<string>();
                // Selecting the range makes its top-left cell the active cell. The loop below
                // reads the header row by moving ActiveCell one column to the right at a time.
                Microsoft.Office.Interop.Excel.Range aRange = this.ExcelName.RefersToRange;
                aRange.Select();
                int nCol = 0;
                // Clearing here lets the method run again on each visit to the mapping step
                // without duplicating entries.
                this.lbExcelFields.Items.Clear();

                // Visits columns 1 to Columns.Count. nCol always equals i and gives each header
                // its position within the range.
                for (int i = 1; i < aRange.Columns.Count + 1; i++)
                {
                    nCol++;

                    if (i > 1)
                    {
                        // The first column is already active after Select, so only the later
                        // passes step right.
                        this.App.ActiveCell.get_Offset(0, 1).Select();
                    }

                    string sText = Convert.ToString(this.App.ActiveCell.Text);

                    // A header of spaces only counts as blank.
                    if (sText.Trim() != string.Empty)
                    {
                        if (!this.isExcelFieldNameExportable(sText.Trim()))
                        {
                            ret = false;
                        }

                        // The list shows the header plus its position, e.g. "Phone (Column3)",
                        // while ExcelFieldArray gets only "Column3". Blank headers add nothing but
                        // still use up a number, so headers Name, blank, Phone give Column1 and
                        // Column3.
                        this.lbExcelFields.Items.Add(sText + " (Column" + nCol.ToString() + ")");
                        this.ExcelFieldArray.Add("Column" + nCol.ToString());
                    }

                    if (i == aRange.Columns.Count)
                    {
                        // After the last column, the selection returns to the first one. With 3
                        // columns the offset is -(3 - 1) = -2.
                        this.App.ActiveCell.get_Offset(0, -(aRange.Columns.Count - 1)).Select();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Determines if the GoldMine field should be allowed in the mapping list.
        /// </summary>
        /// <param name="sField">Field Name</param>
        /// <returns>True or False</returns>
        private bool IsFieldBanned(string sField)
        {
            // An empty name counts as banned. The rest are matched case-insensitively: ACCOUNTNO
            // and RECID by exact name, the other twelve by prefix. So any field beginning with
            // NEXT, LAST, OWNER and so on is left out, whatever follows the prefix.
            bool fRet = string.IsNullOrEmpty(sField);

            fRet |= sField.Equals("ACCOUNTNO", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("NEXT", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("CLOSE", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.Equals("RECID", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("LAST", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("CREATE", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("PREV", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("MEET", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("COMMENTS", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("MERGECODES", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("OWNER", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("CALLB", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("ACTION", StringComparison.InvariantCultureIgnoreCase);
            fRet |= sField.StartsWith("STATUS", StringComparison.InvariantCultureIgnoreCase);

            return fRet;
        }

        /// <summary>
        /// Build the GoldMine fields to import.
        /// </summary>
        private void buildGMFields()
        {
            // Build accessible field list
            this.lbGMFields.Items.Clear();
            // These two entries are not API field names. The leading space keeps them apart from
            // the upper-cased names; GetGMCommands trims it and maps them to the Email and WebSite
            // data names.
            this.lbGMFields.Items.Add(" E-Mail Address");
            this.lbGMFields.Items.Add(" Website Address");
            // Sorting is switched on after the two adds, so they and every field added later are
            // kept in sorted order.
            this.lbGMFields.Sorted = true;

            XmlDocument xmlDoc = new XmlDocument();
            // The same XmlDocument first holds the GetFields request and is then reloaded with the
            // API's reply.
            xmlDoc.LoadXml("<GMAPI call=\"GetFields\"/>");

            GoldMineData gmData = new GoldMineDataClass();
            xmlDoc.LoadXml(gmData.ExecuteCommand(xmlDoc.OuterXml));
            // The COM object is released as soon as the reply string is returned; only the XML is
            // used after this point.
            if (Marshal.IsComObject(gmData)) Marshal.FinalReleaseComObject(gmData);
            gmData = null;

            // Field entries are read from the children of the reply's second top-level child. Any
            // entry without a data element named Field_Name is skipped, and names are upper-cased
            // before the ban check.
            foreach (XmlNode field in xmlDoc.DocumentElement.ChildNodes[1].ChildNodes)
            {
                XmlNode fieldName = field.SelectSingleNode("data[@name='Field_Name']");

                if (fieldName != null)
                {
                    string sField = fieldName.InnerText.ToUpper();

                    if (!IsFieldBanned(sField))
                    {
                        this.lbGMFields.Items.Add(sField);
                    }
                }
            }
        }

        /// <summary>
        /// Custom function to add Xml child elements to the parent.
        /// </summary>
        /// <param name="elParent">Xml Element Parent</param>
        /// <param name="sName">Name of the Node</param>
        /// <param name="sValue">Value of the Node</param>
        private void helpAddDataNode(XmlElement elParent, string sName, string sValue)
        {
            // Null or empty values add no element, so a blank cell leaves its field out of the
            // command rather than writing an empty value.
            if (sValue != null && string.Empty != sValue)
            {
                // The element is created by the parent's own document, which AppendChild requires.
                XmlElement elData = elParent.OwnerDocument.CreateElement("data");

                elData.InnerText = sValue == null ? string.Empty : sValue;
                elData.SetAttribute("name", sName);
                elParent.AppendChild(elData);
            }
        }

        /// <summary>
        /// Creates the command list for GoldMine.
        /// </summary>
        /// <param name="reader">Data Reader</param>
        /// <param name="dFields">Field Mapping Collection</param>
        /// <returns>GMAPI Commands to write contacts</returns>
        private XmlDocument GetGMCommands(OleDbDataReader reader, HybridDictionary dFields)
        {
            // Produces a <GMRoot> holding one <GMAPI call="WriteContact"> element per reader row,
            // each with <data name="field">value</data> children. The reader is read to its end
            // and left open for the caller to close.
            int nCols = reader.FieldCount;
            XmlDocument ret = new XmlDocument();
            ret.LoadXml("<GMRoot/>");

            while (reader.Read())
            {
                XmlElement el = ret.CreateElement("GMAPI");
                el.SetAttribute("call", "WriteContact");

                for (int i = 0; i < nCols; i++)
                {
                    string sData = string.Empty;

                    // DBNull cells become empty strings, which helpAddDataNode then drops.
                    if (reader[i] != DBNull.Value)
                    {
                        sData = reader[i].ToString();
                    }

                    // Double quotes are stripped from the column name so it matches the dictionary
                    // key, which is the plain header text.
                    string fld = reader.GetName(i).Replace("\"", string.Empty);

                    // Columns with no mapping are skipped; the HybridDictionary indexer returns
                    // null for a missing key.
                    if (dFields[fld] != null)
                    {
                        string gmFld = dFields[fld].ToString().Trim();

                        // The two pseudo-fields are renamed: a value mapped to " E-Mail Address"
                        // is written as <data name="Email">, and one mapped to " Website Address"
                        // as <data name="WebSite">. Every other field keeps its own name.
                        if (gmFld.Equals("E-Mail Address", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.helpAddDataNode(el, "Email", sData);
                        }
                        else if (gmFld.Equals("Website Address", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.helpAddDataNode(el, "WebSite", sData);
                        }
                        else
                        {
                            this.helpAddDataNode(el, gmFld, sData);
                        }
                    }
                }

                // A row whose mapped cells are all blank produces no data elements and is not
                // added. The total the caller reports therefore covers only rows with something to
                // write.
                if (el.ChildNodes.Count > 0)
                {
                    ret.DocumentElement.AppendChild(el);
                }
            }

            return ret;
        }

        /// <summary>
        /// Retrieves a Dictionary of the mapped fields.
        /// </summary>
        /// <returns>Mapped fields</returns>
        private HybridDictionary GetMappingDict()
        {
            // Each list entry has the form "header<==>field"; the trimmed header becomes the key
            // and the trimmed field the value. For "Phone<==>PHONE1" the separator is at 5, so the
            // key is "Phone" and the value starts at 5 + 4 = 9, giving "PHONE1". An entry
            // "Email<==> E-Mail Address" gets the value "E-Mail Address".
            HybridDictionary ret = new HybridDictionary();

            foreach (string field in this.lbMappedFields.Items)
            {
                string sExcel = field.Substring(0, field.IndexOf("<==>")).Trim();
                string sGM = field.Substring(field.IndexOf("<==>") + 4).Trim();
                // Add throws on a repeated key; btnAddMapping_Click keeps each header to a single
                // entry.
                ret.Add(sExcel, sGM);
            }

            return ret;
        }

        /// <summary>
        /// Based on the file type of the excel sheet, create the connection string.
        /// </summary>
        /// <param name="sFile">This is the worksheet's path</param>
        /// <returns>Connection string for Excel</returns>
        private string buildConnectionStringForExcel(string sFile)
        {
            // Opens the file with the Jet 4.0 OLE DB provider as an Excel 8.0 workbook. HDR=Yes
            // takes the first row of the range as column names, which lets the SELECT list use
            // header text. IMEX=1 asks for mixed-type columns to be read as text.
            return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=\"" + sFile + "\";Extended Properties=\"Excel 8.0;HDR=Yes;IMEX=1\";";
        }

        /// <summary>
        /// Reads the range information and puts it into the OleDbDataReader.
        /// </summary>
        /// <param name="dict">Import data HybridDictionary</param>
        /// <param name="reader">Data reader</param>
        /// <param name="conn">Database connection</param>
        /// <param name="sRandomName">Name of the Random name of the worksheet</param>
        /// <returns>True or False for success</returns>
        private bool buildExcelDataReader(HybridDictionary dict, ref OleDbDataReader reader, ref OleDbConnection conn, ref string sRandomName)
        {
            // Returns true only when a reader was opened. On success, conn and reader belong to
            // the caller, which must close both. sRandomName is set when a temporary copy of the
            // workbook was written, and the caller deletes that copy afterward.
            if (this.ExcelName != null)
            {
                string sSql = "SELECT ";

                foreach (DictionaryEntry de in dict)
                {
                    string sVal = de.Key.ToString();

                    // Headers that fail the name test are wrapped in double quotes, with any inner
                    // quote doubled, so E-Mail becomes "E-Mail". Plain names such as Phone go in
                    // as they are.
                    if (!this.isExcelFieldNameExportable(sVal.Trim()))
                    {
                        sSql += "\"" + sVal.Replace("\"", "\"\"") + "\"";
                    }
                    else
                    {
                        sSql += sVal;
                    }

                    sSql += ", ";
                }

                // Drops the trailing ", ". With keys Phone and E-Mail the query is SELECT Phone,
                // "E-Mail" FROM [range name]. Column order follows the dictionary's enumeration,
                // which does not matter because GetGMCommands looks each column up by name.
                sSql = sSql.Substring(0, sSql.Length - 2);
                sSql += " FROM [";
                sSql += this.ExcelName.Name;
                sSql += "]";

                // The OLE DB provider reads the file on disk. A workbook whose full name lacks an
                // .xls or .xlsx ending is first saved to a temporary .xls once the user agrees;
                // answering No closes the wizard.
                if (!this.ActiveWorkbook.FullName.EndsWith(".xls", StringComparison.InvariantCultureIgnoreCase) &&
                    !this.ActiveWorkbook.FullName.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase))
                {
                    frmYesNoWithDontAsk frmAsk = new frmYesNoWithDontAsk();
                    frmAsk.btnNo.Text = ThreadHelper.GetResourceText("txtCancel");
                    frmAsk.btnYes.Text = ThreadHelper.GetResourceText("txtSave");
                    frmAsk.Text = ThreadHelper.GetResourceText("txtInvalidFileType");
                    frmAsk.lblMessage.Text = ThreadHelper.GetResourceText("txtSaveAsExcelFormat");
                    frmAsk.chkDontAsk.Visible = false;

                    if (DialogResult.No == frmAsk.ShowDialog(this))
                    {
                        this.Close();
                        return false;
                    }

                    // SaveAs points the workbook at the new temporary file, so the FullName read
                    // below names that file. The Saved flag is captured here and restored
                    // afterward, so the workbook's unsaved-changes state is as it was before.
                    bool bWasSaved = this.ActiveWorkbook.Saved;
                    String sFileName = ThreadHelper.FixPath(Environment.GetEnvironmentVariable("TEMP"));
                    // The name is the TEMP folder as returned by ThreadHelper.FixPath, then a
                    // 32-hex-digit GUID (format "N"), then .xls.
                    sFileName += Guid.NewGuid().ToString("N");
                    sFileName += ".xls";

                    try
                    {
                        ThreadHelper.WriteLogFileLine("Attempting to save: " + sFileName);
                        this.ActiveWorkbook.SaveAs(sFileName, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, XlSaveAsAccessMode.xlNoChange, Missing.Value, false, Missing.Value, Missing.Value, Missing.Value);
                    }
                    catch (Exception ex)
                    {
                        ThreadHelper.LogException(ex);
                        MessageBox.Show(ThreadHelper.GetResourceText("txtCouldNotSaveExcel"), ThreadHelper.GetResourceText("txtInvalidFileType"));
                        this.Close();
                        return false;
                    }

                    this.ActiveWorkbook.Saved = bWasSaved;
                }

                // The first attempt opens the workbook's current file directly.
                try
                {
                    string excelFile = this.ActiveWorkbook.FullName;
                    string connString = this.buildConnectionStringForExcel(excelFile);

                    conn = new OleDbConnection(connString);
                    conn.Open();

                    OleDbCommand cmd = new OleDbCommand(sSql, conn);
                    reader = cmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    // If that fails, the connection is discarded. A copy is then written under a
                    // random temp name, recorded in sRandomName, and the same query is tried
                    // against the copy.
                    reader = null;
                    if (conn != null) conn.Close();
                    conn = null;
                    ThreadHelper.LogException(ex);

                    // Write the file to a random name
                    try
                    {
                        object fileName;
                        // The dot from GetRandomFileName is removed and .xls is appended.
                        fileName = Path.GetTempPath() + Path.GetRandomFileName().Replace(".", string.Empty) + ".xls";
                        this.ActiveWorkbook.SaveCopyAs(fileName);
                        sRandomName = fileName.ToString();

                        string connString = this.buildConnectionStringForExcel(sRandomName);
                        conn = new OleDbConnection(connString);
                        conn.Open();

                        OleDbCommand cmd = new OleDbCommand(sSql, conn);
                        reader = cmd.ExecuteReader();
                    }
                    catch (Exception ex2)
                    {
                        // If the copy route fails too, both reader and conn are left null and the
                        // method reports failure.
                        ThreadHelper.LogException(ex2);
                        reader = null;
                        conn = null;
                    }
                }
            }

            // Also reached with a null reader when no range is selected, so the user sees the same
            // can't-read message in that case.
            if (reader == null)
            {
                MessageBox.Show(ThreadHelper.GetResourceText("txtCantReadExcel"), ThreadHelper.SAPPTITLE);
            }

            return reader != null;
        }

        /// <summary>
        /// Control action for the Next button
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored event args</param>
        private void btnNext_Click(object sender, EventArgs e)
        {
            // nCurrent is compared at the end of the method; any change of step enables Back.
            int nCurrent = this.mCurrentScreen;

            if (this.mCurrentScreen == SCR_WEL)
            {
                // With exactly one named range, the range step is skipped and the wizard goes
                // straight to mapping with that range. Next stays disabled until a mapping exists.
                if (this.App.Names.Count == 1)
                {
                    this.ExcelName = this.App.Names.Item(1, Missing.Value, Missing.Value);
                    this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
                    this.mCurrentScreen = SCR_MAP;

                    this.buildGMFields();

                    // Both source lists are refilled here. An invalid header brings up a Yes/No
                    // prompt: No closes the wizard, Yes stays on the mapping step.
                    if (!this.buildExcelFields())
                    {
                        DialogResult r = MessageBox.Show(ThreadHelper.GetResourceText("txtInvalidRangeChar"), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

                        if (r == DialogResult.No)
                        {
                            this.Close();
                        }
                    }
                }
                else
                {
                    // The list is rebuilt from the workbook's names each time. The earlier choice
                    // is kept if that name still exists; otherwise the first name is selected.
                    string sCr = this.lbRanges.Text;
                    this.lbRanges.Items.Clear();

                    for (int i = 1; i < this.App.Names.Count + 1; i++)
                    {
                        this.lbRanges.Items.Add(this.App.Names.Item(i, Missing.Value, Missing.Value).Name);
                    }

                    if (this.lbRanges.Items.Contains(sCr))
                    {
                        this.lbRanges.Text = sCr;
                    }
                    else
                    {
                        this.lbRanges.SetSelected(0, true);
                    }

                    this.mCurrentScreen = SCR_RNG;
                }
            }
            else if (SCR_RNG == this.mCurrentScreen)
            {
                // ExcelName stays null if nothing is selected, and the wizard then remains on the
                // range step.
                this.ExcelName = null;
                string sName = this.lbRanges.Text;

                if (sName != null && sName != string.Empty)
                {
                    this.ExcelName = this.App.Names.Item(sName, Missing.Value, Missing.Value);

                    // Tag records which range the current mappings belong to. Picking a different
                    // range clears them; returning to the same range keeps them.
                    if (this.lbMappedFields.Tag != null && this.lbMappedFields.Tag.ToString() != sName)
                    {
                        this.lbMappedFields.Items.Clear();
                    }

                    this.lbMappedFields.Tag = sName;
                    this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
                    this.mCurrentScreen = SCR_MAP;
                    this.buildGMFields();

                    if (!this.buildExcelFields())
                    {
                        DialogResult r = MessageBox.Show(ThreadHelper.GetResourceText("txtInvalidRangeChar"), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

                        if (r == DialogResult.No)
                        {
                            this.Close();
                        }
                    }
                }
            }
            else if (SCR_MAP == this.mCurrentScreen)
            {
                // The finish step is only reachable with at least one mapping, and the button
                // caption then changes to Finish.
                if (this.lbMappedFields.Items.Count > 0)
                {
                    this.mCurrentScreen = SCR_FN;
                    this.btnNext.Text = "Finish";
                }
            }
            else
            {
                // The form stays disabled for the whole import, so no other click can run while
                // the API calls are made.
                this.Enabled = false;
                this.btnCancel.Enabled = false;

                if (this.ExcelFieldArray != null && this.ExcelFieldArray.Count > 0 && this.lbMappedFields.Items.Count > 0)
                {
                    HybridDictionary dict = this.GetMappingDict();
                    OleDbDataReader reader = null;
                    OleDbConnection connection = null;
                    string sRandomName = string.Empty;

                    bool fSucceeded = this.buildExcelDataReader(dict, ref reader, ref connection, ref sRandomName);

                    // On failure the form is re-enabled only to be closed.
                    if (!fSucceeded)
                    {
                        this.Enabled = true;
                        this.btnCancel.Enabled = true;
                        this.Close();
                    }
                    else
                    {
                        XmlDocument xml = this.GetGMCommands(reader, dict);
                        // The reader and connection are closed before the temporary copy is
                        // deleted, so the file is no longer in use by the connection.
                        reader.Close();
                        reader = null;
                        connection.Close();
                        connection = null;

                        if (sRandomName != null && sRandomName != string.Empty && File.Exists(sRandomName))
                        {
                            try
                            {
                                File.Delete(sRandomName);
                            }
                            catch (Exception ex)
                            {
                                ThreadHelper.LogException(ex);
                            }
                        }

                        // nTotal counts only the rows that produced a command.
                        int nTotal = xml.DocumentElement.ChildNodes.Count;
                        int nImported = 0;

                        if (nTotal > 0)
                        {
                            progressBar1.Maximum = nTotal;
                            progressBar1.Value = 0;
                            progressBar1.Visible = true;

                            GoldMineData gmData = new GoldMineDataClass();

                            foreach (XmlNode node in xml.DocumentElement.ChildNodes)
                            {
                                try
                                {
                                    // The bar advances before each call, so a row that fails still
                                    // moves it.
                                    progressBar1.Value++;
                                    XmlDocument retDoc = new XmlDocument();
                                    retDoc.LoadXml(gmData.ExecuteCommand(node.OuterXml));

                                    // A row counts as imported only when the first attribute of
                                    // the reply's first child is "1". Any other reply, or an
                                    // exception, leaves nImported unchanged, and the loop goes on
                                    // with the next row.
                                    if (retDoc.DocumentElement.FirstChild.Attributes[0].InnerText == "1")
                                    {
                                        nImported++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ThreadHelper.LogException(ex);
                                }
                            }

                            Marshal.FinalReleaseComObject(gmData);
                            gmData = null;
                        }

                        // Fills the txtImported format string with nImported as argument 0 and
                        // nTotal as argument 1, then closes the wizard.
                        MessageBox.Show(string.Format(ThreadHelper.GetResourceText("txtImported"), nImported, nTotal), ThreadHelper.SAPPTITLE);
                        this.Close();
                    }
                }
            }

            if (nCurrent != this.mCurrentScreen)
            {
                this.btnBack.Enabled = true;
            }

            this.SetCurrentPanel();
        }

        /// <summary>
        /// Control action for the Add Mapping button.
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored event args</param>
        private void btnAddMapping_Click(object sender, EventArgs e)
        {
            // Both source lists need a selection; their Text is the selected item.
            if (this.lbGMFields.Text != string.Empty && this.lbExcelFields.Text != string.Empty)
            {
                string sExcelField = this.lbExcelFields.Text;

                if (sExcelField.IndexOf("(") != -1)
                {
                    // The column suffix is cut off, so "Phone (Column3)" becomes "Phone", the
                    // header name that the SELECT and the reader use.
                    sExcelField = sExcelField.Substring(0, sExcelField.IndexOf("(")).Trim();
                }

                bool fExists = false;

                // Each Excel header may be mapped only once, but one GoldMine field may be the
                // target of several headers.
                foreach (string s in this.lbMappedFields.Items)
                {
                    if (s.StartsWith(sExcelField + "<==>"))
                    {
                        fExists = true;
                        break;
                    }
                }

                if (!fExists)
                {
                    this.lbMappedFields.Items.Add(sExcelField + "<==>" + this.lbGMFields.Text);

                    // After an add, both selections move down one item unless already at the end,
                    // so consecutive columns can be paired by repeated clicks.
                    if (this.lbExcelFields.SelectedIndex != this.lbExcelFields.Items.Count - 1)
                    {
                        this.lbExcelFields.SelectedIndex += 1;
                    }

                    if (this.lbGMFields.SelectedIndex != this.lbGMFields.Items.Count - 1)
                    {
                        this.lbGMFields.SelectedIndex += 1;
                    }
                }

                // Nothing in the mapped list stays selected after an add, and Next follows whether
                // any mapping exists.
                this.lbMappedFields.SelectedIndex = -1;
                this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
            }
        }

        /// <summary>
        /// Control action for the Cancel button
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored event args</param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Control action for the back button
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored event args</param>
        private void btnBack_Click(object sender, EventArgs e)
        {
            // Any backward move restores the Next caption from resources, undoing the Finish
            // caption.
            this.btnNext.Text = ThreadHelper.GetResourceText("txtNext");
            this.mCurrentScreen--;

            // Going back from the welcome step stays there and disables Back.
            if (this.mCurrentScreen < SCR_WEL)
            {
                this.mCurrentScreen = SCR_WEL;
                this.btnBack.Enabled = false;
            }
            else if (this.App.Names.Count == 1 && SCR_RNG == this.mCurrentScreen)
            {
                // With a single named range the range screen is skipped
                this.mCurrentScreen--;
                this.btnBack.Enabled = false;
                // The welcome step needs no input, so Next is enabled.
                this.btnNext.Enabled = true;
            }
            else
            {
                this.btnBack.Enabled = true;
            }

            this.SetCurrentPanel();
        }

        /// <summary>
        /// Control action for the form load event
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored</param>
        private void frmExcelImport_Load(object sender, EventArgs e)
        {
            // The designer lays the four panels out apart on a large canvas. Here the form is
            // shrunk to one panel's size and every panel is moved onto the welcome panel's spot,
            // so visibility alone decides which step shows.
            this.Size = new Size(524, 350);
            this.pnlRange.Location = this.pnlWelcome.Location;
            this.pnlMap.Location = this.pnlWelcome.Location;
            this.pnlFinish.Location = this.pnlWelcome.Location;
        }

        /// <summary>
        /// Control action for the Check All GoldMine Changed event
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored</param>
        private void chkAllGM_CheckedChanged(object sender, EventArgs e)
        {
            // Rebuilding the GoldMine list drops every mapping, so Next is disabled until a new
            // one is added.
            this.buildGMFields();
            this.lbMappedFields.Items.Clear();
            this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
        }

        /// <summary>
        /// Control action for the Excel Fields Selection Change
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored</param>
        private void lbExcelFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
            // Add Mapping needs a selection in both source lists.
            this.btnAddMapping.Enabled = this.lbExcelFields.SelectedIndex > -1 && this.lbGMFields.SelectedIndex > -1;
        }

        /// <summary>
        /// Control action for the GoldMine Fields Selection Change
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored</param>
        private void lbGMFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
            this.btnAddMapping.Enabled = this.lbExcelFields.SelectedIndex > -1 && this.lbGMFields.SelectedIndex > -1;
        }

        /// <summary>
        /// Control action for the Excel Field Mappings
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored</param>
        private void lbMappedFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Remove Mapping is usable only while a mapped entry is selected.
            this.btnRemoveMapping.Enabled = this.lbMappedFields.SelectedIndex > -1;
            this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
        }

        /// <summary>
        /// Control action for the Remove Mapping Button
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored</param>
        private void btnRemoveMapping_Click(object sender, EventArgs e)
        {
            if (this.lbMappedFields.SelectedIndex != -1)
            {
                // Removing an entry frees its header to be mapped again.
                this.lbMappedFields.Items.RemoveAt(this.lbMappedFields.SelectedIndex);
            }

            this.lbMappedFields.SelectedIndex = -1;
            this.btnNext.Enabled = this.lbMappedFields.Items.Count > 0;
        }

        /// <summary>
        /// Control action for the range selection.
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">Ignored</param>
        private void lbRanges_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Next on the range step needs a selected range.
            this.btnNext.Enabled = this.lbRanges.SelectedIndex > -1;
        }
    }
}
