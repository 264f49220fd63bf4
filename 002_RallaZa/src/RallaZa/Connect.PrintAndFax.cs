/*
 * Works with the active Word document through late-bound invoke helpers. It builds a
 * semicolon-separated list of merge field names from shapes, headers, footers and sections. It
 * pulls the field name out of DDE field codes that contain "GOLDMINE DATA" and unlinks such fields
 * when merge-editing. It prints the document, switching to the printer named in the "MergePrinter"
 * document variable when one is set, then records history. It gathers fax, account, contact and
 * company values from macros, document variables or bookmarked merge text, depending on the
 * contact range. A nested helper converts images to and from OLE pictures.
 */
namespace RallaZa
{
    using Extensibility;
    using RallaZa.Properties;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Word;
    using Microsoft.Win32;
    using System;
    using System.Collections.Specialized;
    using System.Drawing;
    using System.Reflection;
    using System.Windows.Forms;

    public partial class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// The result starts with the fax-number macro when bFax is set, then the three fixed
        /// names, then whatever FieldAddForDS returns for each shape selection, existing header,
        /// existing footer and section. Word collections are 1-based, so every loop runs from 1 to
        /// Count inclusive.
        /// </summary>
        public string FieldsToAddToDataSource(object ActiveDocument, bool bFax)
        {
            ThreadHelper.WriteLogFileLine("FieldsToAddToDataSource entry");
            string fieldNames = bFax ? (Settings.Default.FaxNumberMacro + ";") : string.Empty;
            try
            {
                fieldNames = fieldNames + "&Contact;&Company;&AccountNo;";
                object ActiveWindow = this.InvokeAppGetProperty("ActiveWindow");
                object View = this.InvokeGetProperty(ActiveWindow, "View");
                // Field codes are switched on before the scan, and this method does not switch
                // them off again.
                this.InvokeSetProperty(View, "ShowFieldCodes", true);
                object oShapes = this.InvokeShapes(ActiveDocument);
                int Count = this.InvokeCount(oShapes);
                for (int i = 1; i <= Count; i++)
                {
                    object oShape = this.InvokeItem(oShapes, i);
                    // Each shape is selected so that the application's Selection points at it, and
                    // that selection, not the shape object, is passed to FieldAddForDS.
                    this.InvokeShapeSelect(oShape);
                    object oSelection = this.InvokeAppSelection();
                    fieldNames = fieldNames + this.FieldAddForDS(oSelection);
                }
                object oSections = this.InvokeGetProperty(ActiveDocument, "Sections");
                int sectionCount = this.InvokeCount(oSections);
                for (int x = 1; x <= sectionCount; x++)
                {
                    object oSection = this.InvokeItem(oSections, x);
                    object headers = this.InvokeGetProperty(oSection, "Headers");
                    int headerCount = this.InvokeCount(headers);
                    for (int hcount = 1; hcount <= headerCount; hcount++)
                    {
                        object header = this.InvokeItem(headers, hcount);
                        // Only headers whose Exists property is true are scanned; the same check
                        // is applied to footers below.
                        if (this.InvokeExists(header))
                        {
                            fieldNames = fieldNames + this.FieldAddForDS(header);
                        }
                    }
                    object footers = this.InvokeGetProperty(oSection, "Footers");
                    int footerCount = this.InvokeCount(footers);
                    for (int jcount = 1; jcount <= footerCount; jcount++)
                    {
                        object footer = this.InvokeItem(footers, jcount);
                        if (this.InvokeExists(footer))
                        {
                            fieldNames = fieldNames + this.FieldAddForDS(footer);
                        }
                    }
                    fieldNames = fieldNames + FieldAddForDS(oSection);
                }
                // Appending ";" and then collapsing doubled separators gives one trailing
                // separator. For "...&AccountNo;" plus nothing more, the result is
                // "...&AccountNo;;", which becomes "...&AccountNo;". The loop is needed because
                // one Replace turns ";;;" into ";;".
                fieldNames = fieldNames + ";";
                while (fieldNames.IndexOf(";;") != -1)
                {
                    fieldNames = fieldNames.Replace(";;", ";");
                }
            }
            catch (Exception ex)
            {
                // After an exception, the string built so far is returned without the separator
                // cleanup.
                ThreadHelper.LogException(ex);
            }
            ThreadHelper.WriteLogFileLine("FieldsToAddToDataSource exit  - " + fieldNames);
            return fieldNames;
        }

        /// <summary>
        /// Boxes the typed Word field as object so that the late-bound overload below does the
        /// work.
        /// </summary>
        public string IsToBeAddedToDataSource(Microsoft.Office.Interop.Word.Field oField)
        {
            object field = oField;
            return IsToBeAddedToDataSource(field);
        }

        /// <summary>
        /// Returns an empty string unless the field is a DDE field whose code contains "GOLDMINE
        /// DATA". Any exception is logged and also yields an empty string.
        /// </summary>
        public string IsToBeAddedToDataSource(object oField)
        {
            string returnValue = string.Empty;
            try
            {
                if (this.IsFieldDDE(oField))
                {
                    this.InvokeSelect(oField);
                    string strCode = this.getFieldCodeText(oField);
                    int FromPos = strCode.IndexOf("GOLDMINE DATA", StringComparison.InvariantCultureIgnoreCase) + 14;
                    // The 14 skips the 13 characters of "GOLDMINE DATA" plus the following space.
                    // When the text is missing, IndexOf gives -1 and FromPos is 13. A match at
                    // position 0 gives exactly 14 and is also rejected.
                    if (FromPos > 14)
                    {
                        // Stops one character before the first backslash, dropping the space
                        // before a switch. For "DDE GOLDMINE DATA Contact \*", FromPos is 18,
                        // ToPos is 25 and the result is "CONTACT". With no backslash the name
                        // runs to the end of the code.
                        int ToPos = strCode.IndexOf(@"\") - 1;
                        // Without a backslash, trailing whitespace is excluded. For "DDE GOLDMINE
                        // DATA Company ", the trimmed length is 25, FromPos is 18 and the result
                        // is "COMPANY".
                        if (ToPos < 0) ToPos = strCode.TrimEnd().Length;
                        // If the first backslash lies before the name, the length is negative and
                        // Substring throws. The catch then leaves the result empty.
                        returnValue = strCode.Substring(FromPos, ToPos - FromPos).ToUpper();
                    }
                }
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
            return returnValue;
        }

        public Microsoft.Office.Interop.Word.WdFieldType getFieldType(object oField)
        {
            // Reads the field's Type, unwraps it with GetBaseOfficeObject and casts the value to
            // WdFieldType.
            return (Microsoft.Office.Interop.Word.WdFieldType)this.GetBaseOfficeObject(this.InvokeGetProperty(oField, "Type"));
        }

        public string getFieldCodeText(object oField)
        {
            // Code is a Range, so its Text property holds the field code string. Convert.ToString
            // turns a null value into an empty string.
            object oFieldCode = this.InvokeGetProperty(oField, "Code");
            object oFieldCodeText = this.GetBaseOfficeObject(this.InvokeGetProperty(oFieldCode, "Text"));
            return Convert.ToString(oFieldCodeText);
        }

        private void UnlinkGMField(object oField, FormActionType iAction)
        {
            // Only merge-edit actions unlink anything; every other action leaves the field
            // untouched.
            if (iAction == FormActionType.MergeEdit)
            {
                try
                {
                    if (IsFieldDDE(oField))
                    {
                        if (getFieldCodeText(oField).IndexOf("GOLDMINE DATA", StringComparison.InvariantCultureIgnoreCase) != -1)
                        {
                            // Word's Unlink replaces the field with its last result, so the field
                            // is no longer a DDE link.
                            this.InvokeMethod(oField, "Unlink", null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ThreadHelper.LogException(ex);
                }
            }
        }

        private void PrintDoc(object ActiveDocument, ref MergeData mergeData, HybridDictionary dict)
        {
            ThreadHelper.WriteLogFileLine("Entering PrintDoc");
            try
            {
                // General Options (Word Option Dialog)
                object Options = this.InvokeAppGetProperty("Options");

                // Turn off printing of hidden text and background
                InvokeSetProperty(Options, "PrintHiddenText", false);
                InvokeSetProperty(Options, "PrintBackground", false);

                object oPrinter;

                // First change active printer if we have a custom printer
                string pPrinter = VarRead(ActiveDocument, "MergePrinter");
                // When the document has no "MergePrinter" variable, Word's current printer is used
                // unchanged.
                if (!string.IsNullOrEmpty(pPrinter))
                {
                    // Get our WordBasic object from InvokeAppGetProperty of Word Application
                    oPrinter = GetBaseOfficeObject(InvokeAppGetProperty("WordBasic"));
                    ThreadHelper.WriteLogFileLine("Changing current printer");

                    // Set our WordBasic arguments for Printer (2 args).
                    // 1st one is the specific printer we want to set
                    // 2nd one is to not set it as the Default system printer
                    object[] vbargs = new object[] { pPrinter, 1 };

                    // Set our WordBasic member names for these 2 args
                    string[] vbargnames = new string[] { "Printer", "DoNotSetAsSysDefault" };
                    // Arguments are bound by the names in vbargnames, so the order of vbargs must
                    // match that array. The value 1 for DoNotSetAsSysDefault keeps the system
                    // default printer as it is.
                    oPrinter.GetType().InvokeMember("FilePrintSetup", BindingFlags.InvokeMethod, null, oPrinter, vbargs, null, null, vbargnames);
                }

                // Now do re-pagination on the document
                this.InvokeMethod(ActiveDocument,
                                  "Repaginate",
                                  null);

                // Next call the Word Method PrintOut

                object background = true;
                // PrintOut receives Background = true and the whole-document range as its first
                // and third positional arguments. Every other optional parameter is passed as
                // missing so that Word uses its defaults.
                object range = WdPrintOutRange.wdPrintAllDocument;
                object[] PrintOutParms = new object[]
							{
						background ,
						this.missing,
						range,this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing,
						this.missing
							};

                // This inner try keeps a failed print from skipping the history step. A
                // TargetInvocationException is logged only as a generic message, without its inner
                // detail.
                try
                {
                    this.InvokeMethod(ActiveDocument, "PrintOut", PrintOutParms);
                }
                catch (TargetInvocationException)
                {
                    Exception ex = new Exception("Printing a document failed!");
                    ThreadHelper.LogException(ex);
                }
                catch (Exception generalException)
                {
                    ThreadHelper.LogException(generalException);
                }

                // History is inserted even when printing failed, because print errors are caught
                // above.
                if (mergeData.bGMSaveHist)
                {
                    GoldMineUISystem.InsertHistory(ActiveDocument, ref mergeData, dict);
                }
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
            ThreadHelper.WriteLogFileLine("Exiting PrintDoc");
        }

        /// <summary>
        /// Chooses its data source by range. A range of zero or less reads live macros. ThisContact
        /// reads document variables. Any other range reads the text from the gmInfo1 bookmark to
        /// the end of the document while merge data view is on.
        /// </summary>
        private void SendViaFax(object ActiveDocument, ref MergeData mergeData)
        {
            string strFaxNo = string.Empty;
            string strAccountNo = string.Empty;
            string strContact = string.Empty;
            string strCompany = string.Empty;

            object oPrinter = GetBaseOfficeObject(InvokeAppGetProperty("ActivePrinter"));
            string pPrinter = Convert.ToString(oPrinter);
            if ((int)mergeData.iRange <= 0)
            {
                strFaxNo = GoldMineUISystem.GetMacro(Settings.Default.FaxNumberMacro).Trim();
                strAccountNo = GoldMineUISystem.GetMacro("&Contact1->AccountNo");
                strContact = GoldMineUISystem.GetMacro("&Contact");
                strCompany = GoldMineUISystem.GetMacro("&Company");
            }
            else if (mergeData.iRange == FormContactRange.ThisContact)
            {
                strFaxNo = VarRead(ActiveDocument, "FAXNO").Trim();
                strAccountNo = VarRead(ActiveDocument, "ACCNO").Trim();
                strContact = VarRead(ActiveDocument, "CONTACT").Trim();
                strCompany = VarRead(ActiveDocument, "COMPANY").Trim();
            }
            else
            {
                object ActiveWindow = this.InvokeAppGetProperty("ActiveWindow");
                object View = this.InvokeGetProperty(ActiveWindow, "View", null);
                this.InvokeSetProperty(View,
                                       "ShowFieldCodes",
                                       false);
                this.InvokeSetProperty(View,
                                       "MailMergeDataView",
                                       true);
                this.InvokeGetProperty(ActiveDocument,
                                       "MailMerge");
                this.InvokeSetProperty(View,
                                       "ShowHiddenText",
                                       true);
                object wdBookmark = WdGoToItem.wdGoToBookmark;
                object oSelection = InvokeAppSelection();
                // GoTo jumps to the bookmark whose name is passed as the fourth argument, the Name
                // parameter.
                this.InvokeMethod(oSelection,
                                  "GoTo",
                                  new object[]
										{
									wdBookmark,
									this.missing,
									this.missing,
									ThreadHelper.gmInfo1
										});

                object MoveUnit = WdMovementType.wdExtend;

                // EndKey with wdStory and wdExtend stretches the selection from the bookmark to
                // the end of the main story, so the selected text holds the merge values.
                this.InvokeMethod(oSelection,
                                  "EndKey",
                                  new object[]
										{
									this.wdStory,
									MoveUnit
										});

                string strValues = Convert.ToString(this.GetBaseOfficeObject(this.InvokeGetProperty(oSelection, "Text")));

                // Hidden text is shown only while the selection text is read, then hidden again.
                this.InvokeSetProperty(View,
                                       "ShowHiddenText",
                                       false);
                // Values are taken by position: account number first, then fax number, contact and
                // company.
                strAccountNo = this.GetToken(strValues, 1).Trim();
                strFaxNo = this.GetToken(strValues, 2).Trim();
                strContact = this.GetToken(strValues, 3).Trim();
                strCompany = this.GetToken(strValues, 4).Trim();
                // In this branch a missing fax number returns quietly, before the message box
                // below.
                if (string.IsNullOrEmpty(strFaxNo) || (strFaxNo == EMPTYFAX))
                {
                    return;
                }
            }
            // The other two branches show a message and stop when the fax number is empty or
            // equals EMPTYFAX.
            if (string.IsNullOrEmpty(strFaxNo) || (strFaxNo == EMPTYFAX))
            {
                MessageBox.Show(ThreadHelper.GetResourceText("txtNoFaxNo"), ThreadHelper.SAPPTITLE);
                return;
            }
            if (Settings.Default.FaxMethod.Equals("WinFax", StringComparison.InvariantCultureIgnoreCase))
            { }
            else if (Settings.Default.FaxMethod.Equals("DelFax", StringComparison.InvariantCultureIgnoreCase))
            { }
            else if (Settings.Default.FaxMethod.Equals("RightFax", StringComparison.InvariantCultureIgnoreCase))
            { }
            else if (Settings.Default.FaxMethod.Equals("Zetafax", StringComparison.InvariantCultureIgnoreCase))
            { }
            else if (Settings.Default.FaxMethod.Equals("FaxRush", StringComparison.InvariantCultureIgnoreCase))
            { }
            else if (Settings.Default.FaxMethod.Equals("OmniRush", StringComparison.InvariantCultureIgnoreCase))
            { }
        }

        /// <summary>
        /// Boxes the typed Document so the late-bound overload does the work.
        /// </summary>
        private void SendViaFax(Document ActiveDocument, ref MergeData mergeData)
        {
            object document = ActiveDocument;
            this.SendViaFax(document, ref mergeData);
        }

        /// <summary>
        /// Derives from AxHost only to reach its protected static picture-conversion helpers. The
        /// private constructor keeps instances from being created, so only the static methods are
        /// used.
        /// </summary>
        internal class PictureConverter : AxHost
        {
            private PictureConverter() : base(string.Empty)
            {
            }

            public static stdole.IPictureDisp ImageToPictureDisp(Image image)
            {
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }

            public static stdole.IPictureDisp IconToPictureDisp(Icon icon)
            {
                // The icon is first turned into a Bitmap, because the conversion works on Image
                // objects.
                return ImageToPictureDisp(icon.ToBitmap());
            }

            public static Image PictureDispToImage(stdole.IPictureDisp picture)
            {
                return GetPictureFromIPicture(picture);
            }
        }
    }

    
}
