/*
 * Handles the document work of the add-in: refreshing signature pictures, gathering form field
 * names, choosing where and under what name to save, saving, and reading merge instructions.
 * UpdateForm reads the FormNo document variable and passes it to UpdateFormsFld. UpdateFormsFld
 * unprotects the document and walks shapes, sections, headers and footers. It passes each range to
 * RunThruRangeFieldsAndUpdateFrmField, whose UpdateFormField sends each DDE field name to
 * GoldMineUISystem.FormAddFields. SaveDoc uses GetForcedPath, and GetForcedFileName when forced
 * names are on, then saves through the _DocSaveAs overloads. SaveDoc and _DocSaveAs share the
 * SavingAlready flag and each puts back its earlier value in a finally block. GetMergeData turns
 * an XML string into a MergeData and checks its record IDs against the CONTSUPP and CONTHIST
 * tables.
 */
using System;
using System.Collections.Specialized;
using Extensibility;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Resources;
using System.Windows.Forms;
using System.Xml;
using System.Runtime;

namespace RallaZa
{
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
    public partial class Connect : Extensibility.IDTExtensibility2, Microsoft.Office.Core.IRibbonExtensibility
    {
        /// <summary>
        /// Replaces every INCLUDEPICTURE field that points into the signature folder with the
        /// current signature picture, and refreshes LINK fields. Fields are walked by 1-based index
        /// from the last one down, so a field that is replaced does not shift the ones still to
        /// come. Any failure is logged and the rest of the pass is abandoned.
        /// </summary>
        private void UpdateSig(object ActiveDocument)
        {
            try
            {
                // The signature picture's path is fetched once, and its existence is checked once
                // at the next steps, so every field in the pass is judged against the same answer.
                string sSigFile = GetSigFile();

                InvokeAppSetProperty("ScreenUpdating", true);

                // HomeKey with wdStory moves the selection to the start of the story before fields
                // are selected one by one below.
                InvokeMethod(InvokeAppSelection(), "HomeKey",
                    new object[] {
                        wdStory, missing
                    });

                // The signature folder is kept in two forms, a plain path and the form
                // ChangePathToURI gives. Field code paths are compared against both below.
                string sSigDir = ThreadHelper.FixPath(GetSigDirPath());
                string sSigDirUri = ChangePathToURI(sSigDir);

                bool bSigFileExists = File.Exists(sSigFile);
                object fields = InvokeFields(ActiveDocument);
                // InvokeCount is read once as the loop start, so the index counts down from the
                // number of fields present when the pass began.
                for (int i = InvokeCount(fields); i >= 1; i--)
                {
                    object field = InvokeItem(fields, i);
                    Word.WdFieldType wdfType = getFieldType(field);
                    if (wdfType == Word.WdFieldType.wdFieldIncludePicture)
                    {
                        string sFCText = getFieldCodeText(field);
                        InvokeSelect(field);
                        // The picture path is the text between the first two double quotes of the
                        // field code. For the code INCLUDEPICTURE "sig.png" \d it is sig.png. If
                        // the code has no quote, both indexes are -1, Substring gets a negative
                        // length and throws, and the outer catch ends the pass.
                        int startQuote = sFCText.IndexOf("\"");
                        int endQuote = sFCText.IndexOf("\"", startQuote + 1);
                        string sPicPath2Compare = sFCText.Substring(startQuote + 1, endQuote - startQuote - 1);
                        // A bare file name with no slash of either kind is treated as relative to
                        // the signature folder. sig.png becomes sSigDirUri + "sig.png" before the
                        // checks below.
                        if (sPicPath2Compare.IndexOfAny(new Char[] { '\\', '/' }) == -1)
                        {
                            sPicPath2Compare = sSigDirUri + sPicPath2Compare;
                        }
                        bool bPicFileExists = File.Exists(sPicPath2Compare);
                        // Only a result of 0 counts below, meaning the path starts with the
                        // folder; a match later in the string is not enough.
                        int iPicInSigDir = sPicPath2Compare.IndexOf(sSigDirUri);

                        if (iPicInSigDir == -1)
                        {
                            // Second try against the plain folder path after doubled backslashes
                            // are collapsed. Field codes often write C:\\Sig\\a.png, which becomes
                            // C:\Sig\a.png and then matches a plain folder of C:\Sig\.
                            iPicInSigDir = sPicPath2Compare.Replace(("\\\\"), ("\\")).IndexOf(sSigDir);
                        }

                        object selection = InvokeAppSelection();
                        // A field is replaced only when its picture lives in the signature folder
                        // and the current signature file exists. Pictures from other folders are
                        // left alone when their file exists.
                        if (iPicInSigDir == 0 && bSigFileExists != false)
                        {
                            // The range is captured before Delete so the new picture is placed
                            // where the field was. AddPicture gets the signature path, true for
                            // linking to the file, true for saving it with the document, and that
                            // range.
                            object oRange = InvokeRange(selection);
                            InvokeMethod(selection, "Delete", new object[] { missing, missing });

                            object oInlineShapes = InvokeGetProperty(ActiveDocument, "InlineShapes");
                            InvokeMethod(oInlineShapes, "AddPicture",
                                new object[] { sSigFile, true, true, oRange });
                        }
                        else if ((!bSigFileExists) && (!bPicFileExists))
                        {
                            // When neither the signature file nor the picture named in the field
                            // exists, the field is just removed and nothing takes its place.
                            InvokeMethod(selection, "Delete", new object[] { missing, missing });
                        }
                    }
                    else if (wdfType == Word.WdFieldType.wdFieldLink)
                    {
                        try
                        {
                            // A failure while updating one LINK field is swallowed, so the
                            // remaining fields are still processed.
                            InvokeMethod(field, "Update", null);
                        }
                        catch { }
                    }
                }

                // Screen updating is set on again and the screen is redrawn after the document has
                // changed.
                InvokeAppSetProperty("ScreenUpdating", true);
                InvokeAppMethod("ScreenRefresh", null);

            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
        }

        //Based on whether user options are selected or not, the path and file name are to be stored
        private string GetForcedPath()
        {
            // The folder is picked by Properties.Settings.Default.FileLocIndex. 0 uses the
            // template folder macro with ini fallbacks, 2 keeps the stored custom FileLocation,
            // and 1 or any failed choice falls back to the Office or My Documents folder.
            ThreadHelper.WriteLogFileLine("Entering GetForcedPath");
            string sPath = string.Empty;

            GoldMineUISystem.setGMUserName(true);

            // A stored custom location survives only while FileLocIndex is 2. For any other index
            // it is wiped from the saved settings, so sCurLoc enters the steps below empty.
            string sCurLoc = Properties.Settings.Default.FileLocation;
            if (!string.IsNullOrEmpty(sCurLoc))
            {
                if (Properties.Settings.Default.FileLocIndex == 2)
                {
                    ThreadHelper.WriteLogFileLine("File location is custom location.");
                }
                else
                {
                    Properties.Settings.Default.FileLocation = string.Empty;
                    Properties.Settings.Default.Save();
                    sCurLoc = string.Empty; //it's empty if we get out of here
                }
            }

            if (Properties.Settings.Default.FileLocIndex == 0)
            {
                ThreadHelper.WriteLogFileLine("File location is GoldMine driven");
                // The template folder comes from the &User_Var.TemplateFolder macro and is created
                // if missing. A failure to create it is logged, and the test below then takes the
                // ini fallback.
                sCurLoc = GoldMineUISystem.GetMacro("&User_Var.TemplateFolder");
                try
                {
                    if (!string.IsNullOrEmpty(sCurLoc) && !Directory.Exists(sCurLoc))
                    {
                        Directory.CreateDirectory(sCurLoc);
                    }
                }
                catch (Exception ex)
                {
                    ThreadHelper.WriteLogFileLine("Couldn't create the directory. Check the next lines for the proper error.");
                    ThreadHelper.LogException(ex);
                }
                // If folder listed in User_Var.TemplateFolder does not exist, 
                // read User_Var.TemplateFolder from GoldMines's 
                // user ini or user group ini file
                if ((String.IsNullOrEmpty(sCurLoc)) || (!Directory.Exists(sCurLoc)))
                {
                    if (String.IsNullOrEmpty(sCurLoc))
                    {
                        ThreadHelper.WriteLogFileLine("User_Var.TemplateFolder is missing, trying Internet/AttachDir in user ini");
                    }
                    else
                    {
                        ThreadHelper.WriteLogFileLine("User_Var.TemplateFolder directory doesn't exist, trying Internet/AttachDir in user ini");
                    }
                    // The ini path is built by concatenating a file name onto the FixPath result
                    // of the &SysDir macro.
                    string sProgDir = ThreadHelper.FixPath(GoldMineUISystem.GetMacro("&SysDir")),
                        sUserIniPath,
                        sUserIniPathCurrentUser;
                    if (Directory.Exists(sProgDir))
                    {
                        // Lookup order for the user ini: <user>.ini in the system folder first. If
                        // that is missing, gm.ini's [GoldMine] RealIni entry names another folder,
                        // and <user>.ini is taken from there. If gm.ini is missing or RealIni is
                        // empty or not a folder, the ini path is emptied.
                        sUserIniPathCurrentUser = sProgDir + GoldMineUISystem.gsUserName + @".ini";
                        if (!File.Exists(sUserIniPathCurrentUser))
                        {
                            sUserIniPathCurrentUser = sProgDir + @"gm.ini";
                            if (File.Exists(sUserIniPathCurrentUser))
                            {
                                string sActualInitPath = ThreadHelper.FixPath(ReadIni("GoldMine", "RealIni", string.Empty, sUserIniPathCurrentUser));
                                if (!string.IsNullOrEmpty(sActualInitPath) && Directory.Exists(sActualInitPath))
                                {
                                    sProgDir = sActualInitPath;
                                    sUserIniPathCurrentUser = sProgDir + GoldMineUISystem.gsUserName + @".ini";
                                }
                                else
                                {
                                    sUserIniPathCurrentUser = string.Empty;
                                }
                            }
                            else
                            {
                                sUserIniPathCurrentUser = string.Empty;
                            }
                        }

                        // The user ini found above is only used if it really exists. That includes
                        // the one under RealIni, which is not checked before this line.
                        if ((!string.IsNullOrEmpty(sUserIniPathCurrentUser)) && (File.Exists(sUserIniPathCurrentUser)))
                        {
                            // [Internet] AttachDir gives the base folder. Only when that folder
                            // exists are the optional parts added.
                            sCurLoc = ThreadHelper.FixPath(ReadIni("Internet", 
                                        "AttachDir", 
                                        string.Empty, 
                                        sUserIniPathCurrentUser));
                            if ((!string.IsNullOrEmpty(sCurLoc)) && (Directory.Exists(sCurLoc)))
                            {
                                string sUserDir;
                                // Optional subfolders are appended in a fixed order, user name,
                                // then year, then month, each passed through FixPath. With all
                                // three set to 1 the result is AttachDir, then the user name, the
                                // four-digit year and a two-digit month such as 03.
                                if (ReadIni("Internet", "AddUserToAttachDir", "0", sUserIniPathCurrentUser) == "1")
                                {
                                    sUserDir = sCurLoc + GoldMineUISystem.gsUserName;
                                    sCurLoc = ThreadHelper.FixPath(sUserDir);
                                }
                                if (ReadIni("Internet", "AddYearToAttachDir", "0", sUserIniPathCurrentUser) == "1")
                                {
                                    sUserDir = sCurLoc + Convert.ToString(DateTime.Now.Year);
                                    sCurLoc = ThreadHelper.FixPath(sUserDir);
                                }
                                if (ReadIni("Internet", "AddMonthToAttachDir", "0", sUserIniPathCurrentUser) == "1")
                                {
                                    sUserDir = sCurLoc + String.Format("{0:00}", DateTime.Now.Month);
                                    sCurLoc = ThreadHelper.FixPath(sUserDir);
                                }
                            }
                            else
                            {
                                // An empty or missing AttachDir clears sCurLoc, so the Office
                                // fallback below takes over.
                                sCurLoc = string.Empty;
                            }
                        }
                        else
                        {
                            // sCurLoc is left as it was here, possibly a template folder that does
                            // not exist, which the Office fallback test below then catches.
                            ThreadHelper.WriteLogFileLine("user ini does not exist");
                        }
                    }
                }
                else //Process now that all things have been checked and file location has been obtained
                {
                    ThreadHelper.WriteLogFileLine("File location read from User_Var.TemplateFolder");
                    // The template folder exists, so a per-user subfolder inside it is used. That
                    // subfolder is created when missing; if creating it fails, the template folder
                    // itself is kept.
                    sCurLoc = ThreadHelper.FixPath(sCurLoc);
                    GoldMineUISystem.setGMUserName(false);  // Get current GoldMine User if not already done
                    string sUserDir = ThreadHelper.FixPath(sCurLoc + GoldMineUISystem.gsUserName);
                    if (!Directory.Exists(sUserDir))
                    {
                        ThreadHelper.WriteLogFileLine("Attempting to create user path \"" + sUserDir + "\"");
                        try
                        {
                            Directory.CreateDirectory(sUserDir);
                            sCurLoc = sUserDir;
                        }
                        catch (Exception ex)
                        {
                            ThreadHelper.WriteLogFileLine("Couldn't create user path \"" + sUserDir + "\", check the next lines for error details");
                            ThreadHelper.LogException(ex);
                        }
                    }
                    else
                    {
                        sCurLoc = sUserDir;
                    }
                }
            } // if FileLocIndex = 0

            // The Office fallback runs for FileLocIndex 1, and for any index when the earlier
            // steps gave an empty or missing folder.
            if ((Properties.Settings.Default.FileLocIndex == 1) ||
                (String.IsNullOrEmpty(sCurLoc)) ||
                (!Directory.Exists(sCurLoc)))
            {
                ThreadHelper.WriteLogFileLine("File location is Office driven or the Path from the other two options is empty.");
                try
                {
                    // Word is asked for its documents default path through
                    // Options.DefaultFilePath(wdDocumentsPath). Any other application, or a
                    // failure, gives the user's Personal (My Documents) folder.
                    if (GoldMineUISystem.AppType == ApplicationType.Word)
                    {
                        object objOptions = InvokeAppGetProperty("Options");
                        sCurLoc = Convert.ToString(
                            GetBaseOfficeObject(InvokeMethod(objOptions, "get_DefaultFilePath",
                                new object[] { Word.WdDefaultFilePath.wdDocumentsPath })));
                    }
                    else
                    {
                        sCurLoc = ThreadHelper.FixPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                    }
                }
                catch
                {
                    ThreadHelper.WriteLogFileLine("Couldn't read the Office Path, so defaulting to Special Folder \"My Documents\".");
                    sCurLoc = ThreadHelper.FixPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
            }

            // Last guard: Directory.CreateDirectory throws on an empty string, so an empty sCurLoc
            // always lands in the catch. There the Word default path is tried again, then My
            // Documents.
            if (string.IsNullOrEmpty(sCurLoc) || (!Directory.Exists(sCurLoc)))
            {
                try
                {
                    Directory.CreateDirectory(sCurLoc);
                }
                catch (Exception e)
                {
                    ThreadHelper.LogException(e);
                    object objOptions = InvokeAppGetProperty("Options");
                    try
                    {
                        sCurLoc = Convert.ToString(
                            GetBaseOfficeObject(InvokeMethod(objOptions, "get_DefaultFilePath",
                                new object[] { Word.WdDefaultFilePath.wdDocumentsPath })));
                    }
                    catch
                    {
                        ThreadHelper.WriteLogFileLine("Couldn't read the Office Path, so defaulting to Special Folder \"My Documents\".");
                        sCurLoc = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }
                }
            }
            // FixPath is applied once more here, which also covers the catch above that returns My
            // Documents without it.
            sCurLoc = ThreadHelper.FixPath(sCurLoc);
            sPath = sCurLoc; //Done. We made it!

            ThreadHelper.WriteLogFileLine("Exiting GetForcedPath with " + sPath);
            return sPath;
        }

        /// <summary>
        /// The name is built as an optional title and underscore, then the date as yyyyMMdd, an
        /// underscore, a four-digit counter and an extension. The counter starts at 0001 and rises
        /// until no file of that name exists in sPathToCheck. For title Quote in Word 12 or later
        /// the first try is Quote_&lt;yyyyMMdd&gt;_0001.DOCX, then _0002.
        /// </summary>
        private string GetForcedFileName(string sPathToCheck, bool bUseTitle)
        {
            string sDate = string.Format("{0:yyyyMMdd}", DateTime.Now);

            string sTitle = string.Empty;
            // bIsWord is changed only in the Excel title branch, so with bUseTitle false the
            // extension is .DOC (or .DOCX) even when running in Excel.
            bool bIsWord = true;//so start with Word
            double dAppVer = GetAppVersion();
            
            int index = 0;
            string sIndex;

            string sName = string.Empty;

            if (bUseTitle)
            {
                if (GoldMineUISystem.AppType == ApplicationType.Word)
                {
                    object oActiveDoc = InvokeAppGetProperty("ActiveDocument");
                    // The Word title comes from the document property dictionary key TITLE; a
                    // missing dictionary, missing key or null value leaves the title empty.
                    HybridDictionary props = ReadDocPropsToDict(oActiveDoc);
                    if ((props != null) && (props.Contains("TITLE")))
                    {
                        string sTitleProp = props["TITLE"] != null ? props["TITLE"].ToString() : string.Empty;
                        sTitle = (sTitleProp != string.Empty) ? (sTitleProp) : (string.Empty);
                    }
                }
                else if (GoldMineUISystem.AppType == ApplicationType.Excel)
                {
                    bIsWord = false;
                    Excel.Application oExcelActiveDoc =
                        (Excel.Application)GetBaseOfficeObject(applicationObject);
                    // The Excel title is read from the active workbook, with null turned into an
                    // empty title.
                    string sExcelTitleProp = oExcelActiveDoc.ActiveWorkbook.Title;
                    sTitle = (sExcelTitleProp != null) ? (sExcelTitleProp) : (string.Empty);
                }
                else
                {
                    // When a title is wanted and the application is neither Word nor Excel, null
                    // is returned and no name is built.
                    return null;
                }
            }

            do
            {
                index++;
                // The format pads to four digits; past 9999 it just widens, so 10000 gives 10000.
                sIndex = string.Format("{0:0000}", index);
                sName = sTitle != string.Empty ? sTitle + "_" : String.Empty;
                sName += sDate + "_" + sIndex;
                sName += (bIsWord ? ".DOC" : ".XLS");
                // A version of 12.0 or more turns .DOC and .XLS into .DOCX and .XLSX.
                if (dAppVer >= 12.0)
                {
                    sName += "X";
                }
            } while (String.IsNullOrEmpty(sName) || (File.Exists(sPathToCheck + sName)));

            ThreadHelper.WriteLogFileLine("ForcedFileName is " + sName);

            return sName;
        }

        //Update the contents of the open form by updating its fields
        public void UpdateForm()
        {
            // Only Word is handled; for any other application type the call does nothing and shows
            // no message.
            if (GoldMineUISystem.AppType == ApplicationType.Word)
            {
                if (IsDocActive())
                {
                    object oActiveDoc = InvokeAppGetProperty("ActiveDocument");
                    // The FormNo document variable marks the document as a form. An empty or
                    // missing value shows the not-a-valid-template message instead.
                    string sFormNo = VarRead(oActiveDoc, "FormNo");
                    if (!string.IsNullOrEmpty(sFormNo))
                    {
                        //This has already been checked to exist
                        UpdateFormsFld(sFormNo);
                        // The Saved flag is read before the save and written back after it, so a
                        // document that had unsaved changes still reports them after this save.
                        bool bSaveState = DocSaved(oActiveDoc);
                        InvokeDocSave(oActiveDoc);
                        InvokeSetProperty(oActiveDoc, "Saved", bSaveState);
                    }
                    else
                    {
                        MessageBox.Show(ThreadHelper.GetResourceText("txtNotValidGmTemplate"), ThreadHelper.SAPPTITLE);
                    }
                }
                else
                {
                    MessageBox.Show(ThreadHelper.GetResourceText("txtNoDocActive"), ThreadHelper.SAPPTITLE);
                }
            }
        }

        private Word.WdProtectionType UnprotectDoc(object ActiveDocument)
        {
            // A null document returns wdAllowOnlyReading and nothing is changed. Otherwise the
            // type returned is the one in force before Unprotect ran.
            Word.WdProtectionType ret = Word.WdProtectionType.wdAllowOnlyReading;

            if (ActiveDocument != null)
            {
                ret = (Word.WdProtectionType)GetBaseOfficeObject(InvokeGetProperty(ActiveDocument, "ProtectionType"));
                if (ret != Word.WdProtectionType.wdNoProtection)
                {
                    InvokeMethod(ActiveDocument, "Unprotect", new object[] { missing });
                }
            }
            return ret;
        }

        /// <summary>
        /// Accepts anything with a Range, here the selection, a section, a header or a footer, and
        /// hands each of its fields in forward order to UpdateFormField. An exception stops the
        /// rest of this range's fields but is logged, so the caller's loops go on.
        /// </summary>
        private void RunThruRangeFieldsAndUpdateFrmField(string sForm, object root)
        {
            object fields = InvokeFields(InvokeRange(root));
            if (fields != null)
            {
                try
                {
                    for (int j = 1, jend = InvokeCount(fields); j <= jend; j++)
                    {
                        object field = InvokeItem(fields, j);
                        UpdateFormField(sForm, field);
                    }
                }
                catch (Exception e)
                {
                    ThreadHelper.LogException(e);
                }
            }
        }

        private void UpdateFormsFld(string sFormNo)
        {
            if (GoldMineUISystem.AppType == ApplicationType.Word)
            {
                if (IsDocActive())
                {
                    object oActiveDoc = InvokeAppGetProperty("ActiveDocument");
                    // The protection type is read here and reapplied once the fields are scanned.
                    Word.WdProtectionType iProtected = (Word.WdProtectionType)GetBaseOfficeObject(InvokeGetProperty(oActiveDoc, "ProtectionType"));
                    // UnprotectDoc's return value is not needed because the protection type was
                    // already read just above.
                    UnprotectDoc(oActiveDoc);

                    InvokeStatusBarText("txtScanning");
                    // Screen updating stays off for the whole scan and is turned back on near the
                    // end, followed by ScreenRefresh.
                    InvokeAppSetProperty("ScreenUpdating", false);

                    object oSelection;
                    oSelection = InvokeAppGetProperty("Selection");
                    InvokeMethod(oSelection, "HomeKey", new object[] { wdStory, missing });
                    object oWindow = InvokeAppGetProperty("ActiveWindow");
                    object oView = InvokeGetProperty(oWindow, "View");
                    InvokeSetProperty(oView, "ShowFieldCodes", false);

                    // FormClearFields runs before any FormAddFields of this scan; keep that order
                    // so the list is built only from the fields found now.
                    GoldMineUISystem.FormClearFields(sFormNo);

                    int iend, i;
                    object oShape;

                    // objDoc.Shapes(i).TextFrame.TextRange.Fields
                    object shapes = InvokeShapes(oActiveDoc);
                    // Each shape is selected, and its fields are then read through the application
                    // Selection, since the helper takes the Range of whatever object it is given.
                    for (i = 1, iend = InvokeCount(shapes); i <= iend; i++)
                    {
                        oShape = InvokeItem(shapes, i);
                        InvokeShapeSelect(oShape);
                        RunThruRangeFieldsAndUpdateFrmField(sFormNo, InvokeAppSelection());
                    }

                    // objDoc.Sections(j).Range.Fields
                    object sections = InvokeGetProperty(oActiveDoc, "Sections");
                    // Each section's main range is scanned, then every header and footer whose
                    // Exists property is true.
                    for (int j = 1, jend = InvokeCount(sections); j <= jend; j++)
                    {
                        object section = InvokeItem(sections, j);
                        RunThruRangeFieldsAndUpdateFrmField(sFormNo, section);

                        // objDoc.Sections(j).Headers(h).Range.Fields
                        object headers = InvokeGetProperty(section, "Headers");
                        for (int h = 1, hend = InvokeCount(headers); h <= hend; h++)
                        {
                            object header = InvokeItem(headers, h);
                            if (InvokeExists(header))
                            {
                                RunThruRangeFieldsAndUpdateFrmField(sFormNo, header);
                            }
                        }

                        // objDoc.Sections(j).Footers(f).Range.Fields
                        object footers = InvokeGetProperty(section, "Footers");
                        for (int f = 1, fend = InvokeCount(footers); f <= fend; f++)
                        {
                            object footer = InvokeItem(footers, f);
                            if (InvokeExists(footer))
                            {
                                RunThruRangeFieldsAndUpdateFrmField(sFormNo, footer);
                            }
                        }
                    }

                    // After the scan, the fax number macro from settings and &Contact, &Company
                    // and &AccountNo are always added as one semicolon-joined string, whatever the
                    // document contains.
                    GoldMineUISystem.FormAddFields(sFormNo,
                        Properties.Settings.Default.FaxNumberMacro + ";" +
                        "&Contact;" + "&Company;" + "&AccountNo;"
                        );
                    // CloseForm comes after the last FormAddFields call.
                    GoldMineUISystem.CloseForm(sFormNo);
                    if (iProtected != Word.WdProtectionType.wdNoProtection)
                    {
                        // Protection is applied again only when the document was protected at the
                        // start, using the original type with NoReset true so existing form field
                        // entries are kept.
                        InvokeMethod(oActiveDoc, "Protect", new object[] { iProtected, true, missing, missing, missing });
                    }
                    InvokeSetProperty(oView, "ShowFieldCodes", false);
                    InvokeAppSetProperty("ScreenUpdating", true);
                    InvokeAppMethod("ScreenRefresh", null);
                    InvokeStatusBarText(string.Empty);
                }
            }
        }

        public void UpdateFormField(string sFormNo, object oField)
        {
            //mmm... no, but fields inside the 3 conditions are certainly DDE-linked to GM
            if (IsFieldDDE(oField))
            {
                // Only DDE fields are looked at; any other field is ignored.
                InvokeSelect(oField);
                string sFieldCode = getFieldCodeText(oField);
                // The 14 added here covers "GOLDMINE DATA" plus the following space. When the text
                // is not found, IndexOf gives -1 and the result is 13, which the > 14 test
                // rejects. The field name runs up to the character before the first backslash, or
                // to the end of a code without one, and is upper-cased.
                int nStartFieldName = sFieldCode.IndexOf("GOLDMINE DATA", StringComparison.InvariantCultureIgnoreCase) + 14;
                // A code that starts exactly with GOLDMINE DATA at index 0 also gives 14 and is
                // skipped, like a code without the text. For X GOLDMINE DATA &Contact \h the start
                // is 16, the backslash is at 25, the end is 24, and the name is &CONTACT.
                if (nStartFieldName > 14)
                {
                    int nendFieldName = sFieldCode.IndexOf("\\", StringComparison.InvariantCultureIgnoreCase) - 1;
                    // With no backslash the end is the length after trailing spaces are trimmed.
                    // If a backslash comes before the name, the length is negative, Substring
                    // throws, and the calling range scan's catch handles it.
                    if (nendFieldName < 0) nendFieldName = sFieldCode.TrimEnd().Length;
                    string sFieldName = sFieldCode.ToUpper().Substring(nStartFieldName, nendFieldName - nStartFieldName);
                    GoldMineUISystem.FormAddFields(sFormNo, sFieldName);
                }
            }
        }

        public void _DocSaveAs(object document, object[] args)
        {
            // SavingAlready is raised for the call and put back to its value on entry in finally.
            // When SaveDoc has already raised it, it stays true. Exceptions from SaveAs are logged
            // and swallowed, so the caller is not told that the save failed.
            bool bCurrentSaving = SavingAlready;
            try
            {
                if (!SavingAlready)
                {
                    ThreadHelper.WriteLogFileLine("Setting Saving to true _DocSaveAs");
                    SavingAlready = true;
                }
                InvokeMethod(document, "SaveAs", args);
            }
            catch (Exception e)
            {
                ThreadHelper.LogException(e);
            }
            finally
            {
                if (!bCurrentSaving)
                {
                    ThreadHelper.WriteLogFileLine("Setting Saving to false _DocSaveAs");
                }
                SavingAlready = bCurrentSaving;
            }
        }

        private void _DocSaveAs(object document, string sFullPath)
        {
            // SaveAs gets the full path first and Missing.Value for the fifteen optional
            // parameters after it.
            object[] saveAsArgs = new object[] { 
                                sFullPath, 
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value,
                                Missing.Value
            };
            _DocSaveAs(document, saveAsArgs);
        }

        private void ActiveDocSaveAs(object ActiveDocument, string sFilePath, string sFileName)
        {
            ThreadHelper.WriteLogFileLine("ActiveDocSaveAs entry");
            // FixPath is applied to the folder before the file name is appended.
            _DocSaveAs(ActiveDocument, ThreadHelper.FixPath(sFilePath) + sFileName);
            ThreadHelper.WriteLogFileLine("ActiveDocSaveAs exit");
        }

        /// <summary>
        /// Saves the document in one of two ways. With forced file names on, it saves straight to a
        /// generated name and clears bSaveAs. Otherwise, when bSaveAs is true, it shows Word's Save
        /// As dialog. Linking and the final save follow unless the dialog was cancelled.
        /// </summary>
        private void SaveDoc(object ActiveDocument, ref bool bSaveAs, bool bShowMessages, MergeData mergeData, bool isFromSaveAsLink)
        {
            ThreadHelper.WriteLogFileLine("Entering SaveDoc");
            bool bCurrentSaving = SavingAlready;
            try
            {
                bool bCancelled = false;

                // An inactive document skips everything, but the finally block below still
                // restores SavingAlready and logs the exit.
                if (IsDocActive(ActiveDocument))
                {
                    if (!SavingAlready)
                    {
                        ThreadHelper.WriteLogFileLine("Setting Saving to true SaveDoc");
                        SavingAlready = true;
                    }
                    object oOptions = InvokeAppGetProperty("Options");
                    // AllowFastSave is switched off on the application Options and is not switched
                    // back on here.
                    InvokeSetProperty(oOptions, "AllowFastSave", false);

                    string sFileFullPath = string.Empty;
                    string sFileName = Convert.ToString(GetBaseOfficeObject(InvokeGetProperty(ActiveDocument, "Name")));
                    string sFilePath = ThreadHelper.FixPath(Convert.ToString(GetBaseOfficeObject(InvokeGetProperty(ActiveDocument, "Path"))));

                    InvokeSetProperty(ActiveDocument, "Saved", false);

                    // Everything below runs only when StartGM returns true; otherwise nothing is
                    // saved and bSaveAs is left unchanged.
                    if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMReadEnvironment")))
                    {

                        // Controls turned on by user
                        sFilePath = GetForcedPath();
                        if (GoldMineUISystem.GetMacro("&User_Var.ForceFilename") == "1")
                        { //Forced Filename is Enabled.
                            // With a forced name, bSaveAs is cleared through the ref parameter so
                            // no dialog is shown. Fields are flattened before this first save only
                            // when the call comes from save-as-link.
                            sFileName = GetForcedFileName(sFilePath, true);
                            bSaveAs = false;
                            sFileFullPath = sFilePath + sFileName;
                            if (isFromSaveAsLink)
                            {
                                FlattenWordFields(ActiveDocument);
                            }
                            ActiveDocSaveAs(ActiveDocument, sFilePath, sFileName);
                            if (bShowMessages)
                                MessageBox.Show(
                                    string.Format(
                                    ThreadHelper.GetResourceText("txtFileSavedAs"),
                                    sFileFullPath),
                                    ThreadHelper.SAPPTITLE);
                        }

                        //Set the current folder
                        InvokeAppMethod("ChangeFileOpenDirectory", new object[] { sFilePath });

                        sFileFullPath = sFilePath + sFileName;

                        if (bSaveAs)
                        {
                            object oDialogs = InvokeAppGetProperty("Dialogs");
                            object oDialog = InvokeItem(oDialogs, Convert.ToInt32(Word.WdWordDialog.wdDialogFileSaveAs));
                            object oRes = GetBaseOfficeObject(InvokeMethod(oDialog, "Display", new object[] { Missing.Value }));
                            // Display returns -1 when the user confirms, and Execute then does the
                            // save. Any other result counts as a cancel, which skips the linking
                            // and the final save below.
                            if (Convert.ToInt32(oRes) == -1)
                            {
                                bCancelled = false;
                                InvokeMethod(oDialog, "Execute", null);
                            }
                            else
                            {
                                bCancelled = true;
                            }
                            if (!bCancelled)
                            {
                                if (isFromSaveAsLink)
                                {
                                    // After a dialog save from save-as-link, fields are flattened
                                    // and the document is saved again so the flattened content is
                                    // what is stored.
                                    FlattenWordFields(ActiveDocument);
                                    InvokeDocSave(ActiveDocument);
                                }
                                // A missing GotOptions variable counts as "0". The summary-info
                                // dialog is shown only when SavePropertiesPrompt is on and
                                // GotOptions is not "1", and GotOptions is deleted afterwards
                                // either way.
                                string sFlGotOptions = VarRead(ActiveDocument, "GotOptions");
                                if (sFlGotOptions == null)
                                {
                                    sFlGotOptions = "0";
                                }

                                bool bSavePropPrompt = Convert.ToBoolean(GetBaseOfficeObject(InvokeGetProperty(oOptions, "SavePropertiesPrompt")));
                                if (bSavePropPrompt && sFlGotOptions != "1") //GetOptions has it's own show summary prompt. Don't show another one if GetOptions was shown),
                                {
                                    //After save, set document's summary properties
                                    object oProperties = InvokeItem(oDialogs, Convert.ToInt32(Word.WdWordDialog.wdDialogFileSummaryInfo));
                                    InvokeMethod(oProperties, "Show", new object[] { Missing.Value });
                                }
                                VarDel(ActiveDocument, "GotOptions");
                                string sSaveLink = VarRead(ActiveDocument, "SaveLink");
                                // A SaveLink value of "2" is turned into "1"; any other value, or
                                // none, deletes the variable. So the check below can see "1" here
                                // only when it came from "2".
                                if ((sSaveLink == null) || (sSaveLink != "2"))
                                {
                                    VarDel(ActiveDocument, "SaveLink");
                                }
                                else
                                {
                                    VarSave(ActiveDocument, "SaveLink", "1");
                                }
                            }
                        }
                        else
                        {
                            // The forced-name path, or a call with bSaveAs false, clears the
                            // attached template with true, while a linked save below clears it
                            // with false.
                            ClearAttachedTemplate(ActiveDocument,true);
                        }

                        string sVarSaveLink = VarRead(ActiveDocument, "SaveLink");
                        // Linking needs no cancel plus any one of these: the save-as-link call,
                        // the merge data asking for a link, or SaveLink "1" with bSaveAs still
                        // true. In that last branch StartGM is evaluated last, so it only runs
                        // when the earlier parts hold.
                        if (!bCancelled &&
                            (isFromSaveAsLink ||
                            (mergeData != null && mergeData.bGMLinkToDoc) ||
                            ((sVarSaveLink != null) && (sVarSaveLink == "1") && (bSaveAs != false)
                            && GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMLinkDoc")))))
                        {
                            // The merge data's link record ID wins when present; otherwise the
                            // RECNO document variable is used.
                            string sLinkRecID = (mergeData != null && !string.IsNullOrEmpty(mergeData.sLinkRecID)) ?
                                mergeData.sLinkRecID : VarRead(ActiveDocument, "RECNO");

                            SaveLinkedDocument(ActiveDocument, sLinkRecID);
                            ClearAttachedTemplate(ActiveDocument, false);
                        }

                        if (!bCancelled)
                        {
                            try
                            {
                                InvokeDocSave(ActiveDocument);
                            }
                            catch (TargetInvocationException ex)
                            {
                                // InvokeMethod failures can arrive wrapped in
                                // TargetInvocationException, so the inner exception is logged when
                                // there is one.
                                ThreadHelper.LogException(ex.InnerException ?? ex);
                            }
                            catch (Exception ex)
                            {
                                ThreadHelper.LogException(ex);
                            }
                        }
                    }
                }
            }
            finally
            {
                // SavingAlready returns to its value on entry, so a nested SaveDoc inside an outer
                // save leaves the flag raised.
                SavingAlready = bCurrentSaving;
                if (!bCurrentSaving)
                {
                    ThreadHelper.WriteLogFileLine("Setting Saving to false SaveDoc");
                }
                ThreadHelper.WriteLogFileLine("Exiting SaveDoc");
            }
        }

        private MergeData GetMergeData(string sMergeData)
        {
            // A MergeData is always returned, never null. If parsing fails partway, the fields set
            // before the failure are kept and the exception is only logged.
            MergeData mergeData = new MergeData();

            try
            {
                XmlDocument xDoc = new XmlDocument();
                // With XmlResolver set to null, LoadXml does not fetch external DTDs or entities
                // referenced by the merge string.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(sMergeData);

                string sAction = GetMergeValue(xDoc, "Action");
                if (sAction != null)
                {
                    // Action, Range and Scope must be numeric text. Convert.ToInt32 throws on
                    // anything else, which ends parsing through the catch below.
                    mergeData.iAction = (FormActionType)Convert.ToInt32(sAction);
                    ThreadHelper.WriteLogFileLine("GetMergeData Action = " + mergeData.iAction.ToString());
                }

                string sRange = GetMergeValue(xDoc, "Range");
                if (sRange != null)
                {
                    mergeData.iRange = (FormContactRange)Convert.ToInt32(sRange);
                    ThreadHelper.WriteLogFileLine("GetMergeData Range = " + mergeData.iRange.ToString());
                }

                string sScope = GetMergeValue(xDoc, "Scope");
                if (sScope != null)
                {
                    mergeData.iScope = (FormContactScope)Convert.ToInt32(sScope);
                    ThreadHelper.WriteLogFileLine("GetMergeData Scope = " + mergeData.iScope.ToString());
                }

                mergeData.sGMFile = GetMergeValue(xDoc, "File");
                ThreadHelper.WriteLogFileLine("GetMergeData File = " + mergeData.sGMFile);

                mergeData.sFlag = GetMergeValue(xDoc, "Flag");
                ThreadHelper.WriteLogFileLine("GetMergeData Flag = " + mergeData.sFlag);
                if (!String.IsNullOrEmpty(mergeData.sFlag))
                {
                    // Flag is read by position: character 1 means link to document, 2 save
                    // history, 3 allow hot link, and 7 auto print running. A shorter string leaves
                    // the missing flags false. For 1010001 link, hot link and auto print are true
                    // and save history is false.
                    mergeData.bGMLinkToDoc = mergeData.sFlag.Length >= 1 && mergeData.sFlag.Substring(0, 1) == "1";
                    ThreadHelper.WriteLogFileLine("GetMergeData LinkToDoc = " + mergeData.bGMLinkToDoc.ToString());
                    mergeData.bGMSaveHist = mergeData.sFlag.Length >= 2 && mergeData.sFlag.Substring(1, 1) == "1";
                    ThreadHelper.WriteLogFileLine("GetMergeData SaveHist = " + mergeData.bGMSaveHist.ToString());
                    mergeData.bGMAllowHotLink = mergeData.sFlag.Length >= 3 && mergeData.sFlag.Substring(2, 1) == "1";
                    ThreadHelper.WriteLogFileLine("GetMergeData AllowHotLink = " + mergeData.bGMAllowHotLink.ToString());
                    mergeData.bGMAPRunning = mergeData.sFlag.Length >= 7 && mergeData.sFlag.Substring(6, 1) == "1";
                    ThreadHelper.WriteLogFileLine("GetMergeData APRunning = " + mergeData.bGMAPRunning.ToString());
                }

                mergeData.sLinkRecID = GetMergeValue(xDoc, "LinkRecID");
                if ((!String.IsNullOrEmpty(mergeData.sLinkRecID)) &&
                    (mergeData.iAction >= FormActionType.Reply) && (mergeData.iRange >= FormContactRange.ThisGroup))
                {
                    // It's a misunderstanding from GM macros, happens in email merge, old data may bleed through. Clear it out
                    GoldMineUISystem.deleteRecID("CONTSUPP", mergeData.sLinkRecID);
                    mergeData.sLinkRecID = string.Empty;
                }
                ThreadHelper.WriteLogFileLine("GetMergeData LinkRecID = " + mergeData.sLinkRecID);

                mergeData.sRecordPtr = GetMergeValue(xDoc, "RP");
                ThreadHelper.WriteLogFileLine("GetMergeData RP = " + mergeData.sRecordPtr);

                mergeData.sMergeCode = GetMergeValue(xDoc, "MergeCode");
                ThreadHelper.WriteLogFileLine("GetMergeData MergeCode = " + mergeData.sMergeCode);

                mergeData.sHistRecID = GetMergeValue(xDoc, "HistRecID");
                ThreadHelper.WriteLogFileLine("GetMergeData sHistRecID = " + mergeData.sHistRecID);

                mergeData.sFormRecID = GetMergeValue(xDoc, "FormRecID");
                ThreadHelper.WriteLogFileLine("GetMergeData sFormRecID = " + mergeData.sFormRecID);

                mergeData.sC1RecID = GetMergeValue(xDoc, "C1RecID");
                ThreadHelper.WriteLogFileLine("GetMergeData C1RecID = " + mergeData.sC1RecID);

                mergeData.sCSRecID = GetMergeValue(xDoc, "CSRecID");
                ThreadHelper.WriteLogFileLine("GetMergeData CSRecID = " + mergeData.sCSRecID);

                // The fax number is filled only for a single-contact fax, read through the fax
                // macro named in settings.
                if (mergeData.iRange == FormContactRange.ThisContact && mergeData.iAction == FormActionType.Fax)
                {
                    mergeData.sFaxNo = GoldMineUISystem.GetMacro(
                        Properties.Settings.Default.FaxNumberMacro);
                }

                //12.0.26907 V8 compatibility -- if Auto print is running, don't save links!
                if (mergeData.bGMAPRunning)
                {
                    mergeData.bGMLinkToDoc = false;
                    if (!String.IsNullOrEmpty(mergeData.sLinkRecID))
                    {
                        if (GoldMineUISystem.RecordExistsInTable("CONTSUPP", mergeData.sLinkRecID))
                        {
                            // The empty loop calls deleteRecID until it returns false. The ID is
                            // cleared only when the record existed to begin with.
                            do
                            {
                            } while (GoldMineUISystem.deleteRecID("CONTSUPP", mergeData.sLinkRecID));
                            mergeData.sLinkRecID = string.Empty;
                        }
                    }
                    if (!String.IsNullOrEmpty(mergeData.sHistRecID))
                    {
                        if (GoldMineUISystem.RecordExistsInTable("CONTSUPP", mergeData.sHistRecID))
                        {
                            do
                            {
                            } while (GoldMineUISystem.deleteRecID("CONTSUPP", mergeData.sHistRecID));
                            mergeData.sHistRecID = string.Empty;
                        }
                    }
                }

                if (String.IsNullOrEmpty(mergeData.sLinkRecID) ||
                    (!GoldMineUISystem.RecordExistsInTable("CONTSUPP", mergeData.sLinkRecID)))
                {
                    //There was never a document saved, so the second recid is truly the history recid
                    if (!String.IsNullOrEmpty(mergeData.sHistRecID) &&
                        !GoldMineUISystem.RecordExistsInTable("CONTHIST", mergeData.sHistRecID) &&
                        GoldMineUISystem.RecordExistsInTable("CONTSUPP", mergeData.sHistRecID))
                    {
                        mergeData.sLinkRecID = mergeData.sHistRecID;
                        mergeData.sHistRecID = string.Empty;
                        ThreadHelper.WriteLogFileLine("HistRecID is actually LinkRecID.");
                    }
                }

                // Final checks: a link ID missing from CONTSUPP or a history ID missing from
                // CONTHIST is emptied. Callers then get either an ID that exists in its table, or
                // an empty or absent value.
                if (!String.IsNullOrEmpty(mergeData.sLinkRecID) && !GoldMineUISystem.RecordExistsInTable("CONTSUPP", mergeData.sLinkRecID))
                {
                    ThreadHelper.WriteLogFileLine("The link recid does not exist in the contsupp table, so it will be removed.");
                    mergeData.sLinkRecID = string.Empty;
                }
                if (!String.IsNullOrEmpty(mergeData.sHistRecID) && !GoldMineUISystem.RecordExistsInTable("CONTHIST", mergeData.sHistRecID))
                {
                    ThreadHelper.WriteLogFileLine("The history recid does not exist in the conthist table, so it will be removed.");
                    mergeData.sHistRecID = string.Empty;
                }
            }
            catch (Exception e)
            {
                ThreadHelper.LogException(e);
            }

            return mergeData;
        }


    }
}
