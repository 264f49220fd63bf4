/*
 * Opens a merge file in Word and prepares it for a contact merge, and saves Word documents and
 * Excel workbooks as linked documents on a contact record. OpenDoc opens the file with alerts
 * silenced, unprotects it, accepts revisions, unlinks fields in shapes, sections, headers and
 * footers through GenericUnlinkFields, puts the protection back and stores contact values as
 * custom document properties. Those properties are the shared state: ACCNO is compared with the
 * current contact before linking, RECNO receives the new record id, and the SaveLink marker tells
 * SaveWorkbook whether to link after a save. The Excel VarRead, VarDel and VarSave fall back to
 * late-bound calls when the typed property collection cast fails.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System.Collections.Specialized;
using Extensibility;
using Microsoft.Win32;
using System.IO;

namespace RallaZa
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	public partial class Connect : Object, Extensibility.IDTExtensibility2, Microsoft.Office.Core.IRibbonExtensibility
	{

        /// <summary>
        /// Opens mergeData.sGMFile, returns the opened document through ActiveDocument and prepares
        /// it for merging. It returns true only when the file exists, the open yields a document
        /// other than the one active before, and the shape and section unlink passes finish without
        /// an exception. dictContact may be null; any contact value missing from it is read through
        /// GetMacro instead.
        /// </summary>
        private bool OpenDoc(ref object ActiveDocument, ref MergeData mergeData, HybridDictionary dictContact)
		{
			ThreadHelper.WriteLogFileLine("OpenDoc entry");
			bool bRetVal = false;
			try
			{
				// Holds the document that was active before the open, or null when Word has none;
				// it is compared with the opened document below.
				object oActiveDocument = null;

				try
				{
					oActiveDocument = InvokeAppGetProperty("ActiveDocument");
				}
				catch
				{
					ThreadHelper.WriteLogFileLine("There is no open document.");
					oActiveDocument = null;
				}
				// A file that does not exist skips everything, and the method returns false.
				if (File.Exists(mergeData.sGMFile))
				{
					WdAlertLevel wdAL = WdAlertLevel.wdAlertsNone;
					try
					{
						// The current alert level is kept so that it can be restored once the open
						// has finished.
						wdAL = (WdAlertLevel)GetBaseOfficeObject(InvokeAppGetProperty("DisplayAlerts"));
						InvokeAppSetProperty("DisplayAlerts", WdAlertLevel.wdAlertsNone);
					}
					catch (Exception ex)
					{
						ThreadHelper.LogException(ex);
					}

					ActiveDocument = OpenTheDoc(ref mergeData);

					// Reset the initial value
					try
					{
						InvokeAppSetProperty("DisplayAlerts", wdAL);
					}
					catch (Exception ex)
					{
						ThreadHelper.LogException(ex);
					}

					// The comparison is by reference: if OpenTheDoc hands back the document that
					// was already active, nothing is prepared and the failure is logged.
					if (ActiveDocument != null && (oActiveDocument != ActiveDocument))
					{
						WdDocumentType wDT = WdDocumentType.wdTypeDocument;
						try
						{
							wDT = (WdDocumentType)GetBaseOfficeObject(InvokeGetProperty(ActiveDocument, "Type"));
						}
						catch (Exception ex)
						{
							ThreadHelper.LogException(ex);
						}

						// Only a plain document has its template detached, which is the same type
						// check ClearAttachedTemplate makes; if the type cannot be read, the
						// default of wdTypeDocument lets the call go ahead.
						if (wDT == WdDocumentType.wdTypeDocument)
						{
							ClearAttachedTemplate(ActiveDocument, false);
						}

						// let's go
						// Unprotects and saves the protection type
						WdProtectionType wdPT = UnprotectDoc(ActiveDocument);

						try
						{
							InvokeSetProperty(ActiveDocument, "AutoFormatOverride", true);

							// accept all revisions
							InvokeMethod(ActiveDocument, "AcceptAllRevisions", null);

							//unprotect the document
							InvokeSetProperty(ActiveDocument, "WritePassword", string.Empty);
						}
						catch (Exception ex)
						{
							ThreadHelper.LogException(ex);
						}

						// A single-contact merge drops the stored FormNo variable. The fax
						// compatibility branch runs only for other ranges, and only when the
						// configured fax method equals the string tested here, ignoring case.
						if (mergeData.iRange == FormContactRange.ThisContact)
						{
							// clear the old form info from this contact
							VarDel(ActiveDocument, "FormNo");
						}
						// Enable RightFax compatibility mode
						else if (mergeData.iAction == FormActionType.Fax && Properties.Settings.Default.FaxMethod.Equals("RightFax", StringComparison.InvariantCultureIgnoreCase))
						{
							try
							{
								InvokeMethod(ActiveDocument, "set_Compatibility", new object[] { WdCompatibility.wdUsePrinterMetrics, true });
							}
							catch (Exception ex)
							{
								ThreadHelper.LogException(ex);
							}
						}

						// Now, we'll perform the unlinking of the field as well as the DOM's tracking along the way.
						object oShapes;
						object oSelection;
						int i;
						int j;

						// Do some preliminary setup work for shapes
						try
						{
							// Each shape is selected so that its fields can be reached through the
							// application Selection. Collection indexes here and below are
							// 1-based, which is why the loops run from 1 to the count.
							oShapes = InvokeShapes(ActiveDocument);
							j = InvokeCount(oShapes);
							for (i = 1; i <= j; i++)
							{
								object oShape = InvokeItem(oShapes, i);
								InvokeShapeSelect(oShape);
								oSelection = InvokeAppSelection();

								GenericUnlinkFields(oSelection, mergeData.iAction);
							}
						}
						catch (Exception ex)
						{
							ThreadHelper.LogException(ex);
							// An error in any shape aborts the preparation with false; the alert
							// level has already been restored, but the document stays open.
							return false;
						}


						try
						{
							object oSections = InvokeGetProperty(ActiveDocument, "Sections");
							int cSections = InvokeCount(oSections);

							for (int iSection = 1; iSection <= cSections; iSection++)
							{
								// Unlinking the fields of every section, header and footer keeps Word from
								// asking the user whether linked data should be updated.
								object oSection = InvokeItem(oSections, iSection);
								GenericUnlinkFields(oSection, mergeData.iAction);

								object oHeaders = InvokeGetProperty(oSection, "Headers");
								int cHeaders = InvokeCount(oHeaders);
								for (int iCounter = 1; iCounter <= cHeaders; iCounter++)
								{
									object oHeader = InvokeItem(oHeaders, iCounter);
									// Only headers and footers whose Exists property is true are
									// processed, so empty first-page and even-page slots are
									// skipped.
									if (InvokeExists(oHeader))
									{
										GenericUnlinkFields(oHeader, mergeData.iAction);
									}
								}

								object oFooters = InvokeGetProperty(oSection, "Footers");
								int cFooters = InvokeCount(oFooters);
								for (int iCounter = 1; iCounter <= cFooters; iCounter++)
								{
									object oFooter = InvokeItem(oFooters, iCounter);
									if (InvokeExists(oFooter))
									{
										GenericUnlinkFields(oFooter, mergeData.iAction);
									}
								}
							}
						}
						catch (Exception ex)
						{
							ThreadHelper.LogException(ex);
							return false;
						}

						// Update all signature bookmarked images due to the new rotating sigs.
						UpdateSig(ActiveDocument);

						// set the protection type back
						if (mergeData.iAction <= FormActionType.Print && wdPT != WdProtectionType.wdNoProtection)
						{
							try
							{
								InvokeMethod(ActiveDocument, "Protect", new object[] { wdPT, true, missing, missing, missing });
							}
							catch (Exception ex)
							{
								ThreadHelper.LogException(ex);
							}
						}

						// Save the user parameters (old NamesN values)
						if (mergeData.iRange == FormContactRange.ThisContact)
						{
							string AccountNo = string.Empty;
							string FaxNo = string.Empty;
							string Contact = string.Empty;
							string Company = string.Empty;

							try
							{
								// Each of the four lookups follows the same rule: use the
								// dictionary value when the key is present, fall back to GetMacro
								// when the dictionary is null or lacks the key, and keep an empty
								// string when the key is present but its value is null or the
								// lookup throws.
								if (dictContact == null || !dictContact.Contains("ACCOUNTNO"))
								{
									AccountNo = GoldMineUISystem.GetMacro("Contact1->AccountNo");
								}
								else if (dictContact["ACCOUNTNO"] != null)
								{
									AccountNo = dictContact["ACCOUNTNO"].ToString();
								}
							}
							catch
							{
								AccountNo = string.Empty;
							}

							try
							{
								if (dictContact == null || !dictContact.Contains("FAX"))
								{
									FaxNo = GoldMineUISystem.GetMacro(Properties.Settings.Default.FaxNumberMacro);
								}
								else if (dictContact["FAX"] != null)
								{
									FaxNo = dictContact["FAX"].ToString();
								}
							}
							catch
							{
								FaxNo = string.Empty;
							}
							try
							{
								if (dictContact == null || !dictContact.Contains("CONTACT"))
								{
									Contact = GoldMineUISystem.GetMacro("&Contact");
								}
								else if (dictContact["CONTACT"] != null)
								{
									Contact = dictContact["CONTACT"].ToString();
								}
							}
							catch
							{
								Contact = string.Empty;
							}
							try
							{
								if (dictContact == null || !dictContact.Contains("COMPANY"))
								{
									Company = GoldMineUISystem.GetMacro("&Company");
								}
								else if (dictContact["COMPANY"] != null)
								{
									Company = dictContact["COMPANY"].ToString();
								}
							}
							catch
							{
								Company = string.Empty;
							}

							// These properties record which contact the document was made for;
							// SaveLinkedDocument later reads ACCNO back to detect a link to a
							// different contact.
							VarSave(ActiveDocument, "ACCNO", AccountNo);
							VarSave(ActiveDocument, "FAXNO", FaxNo);
							VarSave(ActiveDocument, "CONTACT", Contact);
							VarSave(ActiveDocument, "COMPANY", Company);

							// With linking requested, SaveLink becomes "2", the same marker that
							// SaveWorkbook treats as linked and changes to "1" after a save-as.
							// Otherwise it becomes "0", which the linked-save check that requires
							// a value of 1 or more does not act on.
							if (mergeData.bGMLinkToDoc)
							{
								VarSave(ActiveDocument, "RECNO", mergeData.sFormRecID);
								GoldMineUISystem.RemoveLinkedDoc(ActiveDocument, mergeData);
								VarSave(ActiveDocument, "SaveLink", "2");
							}
							else
							{
								VarSave(ActiveDocument, "SaveLink", "0");
							}
						}

						try
						{
							// hide the document text and esure that field codes are correct
							object oActiveWindow = InvokeAppGetProperty("ActiveWindow");
							object oOptions = InvokeAppGetProperty("Options");
							object oView = InvokeGetProperty(oActiveWindow, "View");
							// Hidden text, field codes, background and hidden text printing are
							// switched off, so the merged output shows and prints only the field
							// results.
							InvokeSetProperty(oView, "ShowHiddenText", false);
							InvokeSetProperty(oOptions, "PrintFieldCodes", false);
							InvokeSetProperty(oOptions, "PrintBackground", false);
							InvokeSetProperty(oOptions, "PrintHiddenText", false);
						}
						catch (Exception ex)
						{
							ThreadHelper.LogException(ex);
						}

						// The document was checked for null above, so at this point this is always
						// true.
						bRetVal = (ActiveDocument != null);
					}
					else
					{
						ThreadHelper.LogException(new Exception("ActiveDocument  == null !!!!!"));
					}
				}
			}
			catch (Exception ex)
			{
				ThreadHelper.LogException(ex);
			}
			ThreadHelper.WriteLogFileLine("OpenDoc exits with " + bRetVal.ToString());
			return bRetVal;
		} // OpenDoc

        /// <summary>
        /// Accepts any Word object that InvokeRange can turn into a range: a shape selection, a
        /// section, a header or a footer. Failures are logged and swallowed, so a caller's loop
        /// continues with the next object.
        /// </summary>
        private void GenericUnlinkFields(object oSelection, FormActionType iAction)
        {
            try
            {
                object oRange = InvokeRange(oSelection);
                object oFields = InvokeFields(oRange);

                int iFields = InvokeCount(oFields);

                // Unlink the actual field, from the last one down: unlinking takes a field out of
                // the collection, which would shift the ones after it.
                for (int j = iFields; j >= 1; j--)
                {
                    object oField = InvokeItem(oFields, j);
                    if (oField != null)
                    {
                        try
                        {
                            // The field is refreshed before UnlinkGMField receives it; a failed
                            // refresh is ignored so that the field is still handled.
                            InvokeMethod(oField, "Update", null);
                        }
                        catch { }
                        UnlinkGMField(oField, iAction);
                    }
                }
            }
            catch (Exception e)
            {
                ThreadHelper.LogException(e);
            }

        }


		/// <summary>
		/// Detaches the attached template from a plain document by setting AttachedTemplate to an
		/// empty string; templates keep theirs. The save runs whenever bSave is true, whatever the
		/// document type, and a null document does nothing.
		/// </summary>
		public void ClearAttachedTemplate(object ActiveDocument, bool bSave)
		{
			if (ActiveDocument != null)
			{
				try
				{
					WdDocumentType wDT = (WdDocumentType)GetBaseOfficeObject(InvokeGetProperty(ActiveDocument, "Type"));
					if (wDT == WdDocumentType.wdTypeDocument)
					{
						InvokeSetProperty(ActiveDocument, "AttachedTemplate", string.Empty);
					}
					if (bSave)
					{
						InvokeDocSave(ActiveDocument);
					}
				}
				catch (Exception ex)
				{
					ThreadHelper.LogException(ex);
				}
			}
		}

		public void ClearAttachedTemplate(Document ActiveDocument, bool bSave)
		{
			object oActiveDocument = ActiveDocument;
			// Passing the Document as object selects the object overload above; passing it typed
			// would pick this overload again and recurse.
			ClearAttachedTemplate(oActiveDocument, bSave);
		}

        /// <summary>
        /// Returns true only when the form has a field for each of account number, fax number,
        /// contact and company; any empty or null name gives false. The fax number macro comes from
        /// settings, not from a literal.
        /// </summary>
        public bool CheckFaxFields(string sFormNo)
        {
            bool bRetVal = true;

            string AccountNo = GoldMineUISystem.FormGetFieldName(sFormNo, "&AccountNo");
            string FaxNo = GoldMineUISystem.FormGetFieldName(sFormNo, Properties.Settings.Default.FaxNumberMacro);
            string Contact = GoldMineUISystem.FormGetFieldName(sFormNo, "&Contact");
            string Company = GoldMineUISystem.FormGetFieldName(sFormNo, "&Company");

            bRetVal = !(string.IsNullOrEmpty(AccountNo) || string.IsNullOrEmpty(FaxNo) || string.IsNullOrEmpty(Contact) || string.IsNullOrEmpty(Company));

            return bRetVal;
        }

		/// <summary>
		/// Links a saved Word document to a contact record in the external contact system. sRecNo
		/// is the existing link record; an empty value, or the user's choice to create a new link,
		/// adds a new record instead. Nothing happens unless the app type is Word and the contact
		/// system can be started.
		/// </summary>
		public void SaveLinkedDocument(object ActiveDocument, string sRecNo)
		{
			if (GoldMineUISystem.AppType == ApplicationType.Word && GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMLinkDoc")))
			{
				if (IsDocActive(ActiveDocument))
				{
					// Get the document path+filename
					string FullName = System.Convert.ToString(GetBaseOfficeObject(InvokeGetProperty(ActiveDocument, "FullName"))).Trim();

					if (!string.IsNullOrEmpty(FullName))
					{
						// Takes the file name after the last separator, falling back to forward
						// slashes. For example, C:\Docs\Letter.docx gives 7 + 1 = 8 and the title
						// Letter.docx. A name with neither separator leaves iPos at 0, and the
						// method does nothing.
						int iPos = FullName.LastIndexOf("\\") + 1;
						if (iPos <= 0)
						{
							iPos = FullName.LastIndexOf("/") + 1;
						}
						if (iPos > 0)
						{
							string sTitle = FullName.Substring(iPos);

							// Retrieve dict info that is part of current form
							HybridDictionary dict = null;
							try
							{
								dict = ReadDocPropsToDict(ActiveDocument);
								if (dict.Contains("TITLE"))
								{
									// A non-empty TITLE document property replaces the file name
									// as the link title.
									if (dict["TITLE"] != null && !string.IsNullOrEmpty(dict["TITLE"].ToString()))
									{
										sTitle = dict["TITLE"].ToString();
									}
								}
							}
							catch (Exception ex)
							{
								ThreadHelper.LogException(ex);
							}

							// If not linked to a doc or want to make doc a new linked doc
							if (!string.IsNullOrEmpty(sRecNo))
							{
								// see if we are linking to the same file
								// if so prompt saying creating a new link to the same file
								string sLink = GoldMineUISystem.ReadValueFromRecID("ContSupp", "LinkedDoc", sRecNo);

								if (!string.IsNullOrEmpty(sLink))
								{
									// The stored link text is cut after the nine characters of
									// "Filename=", then GetTokenAt with index 1 on "~" separators
									// is applied and newlines are removed. The result is compared
									// with FullName, ignoring case, to detect relinking the same
									// file.
									sLink = sLink.Substring(sLink.IndexOf("Filename=", StringComparison.InvariantCultureIgnoreCase) + 9);
									sLink = GetTokenAt(sLink, "~", 1).Replace("\n", string.Empty).Trim();

									if (sLink.Equals(FullName, StringComparison.InvariantCultureIgnoreCase))
									{
										DialogResult Result = MessageBox.Show(ThreadHelper.GetResourceText("txtCreateNewLinkedDoc"),
											ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo);

										if (DialogResult.Yes == Result)
										{
											sRecNo = string.Empty;
										}
									}
								}
							}


							// Save the new Linked Documents
							string result = string.Empty;
							if (!string.IsNullOrEmpty(sRecNo))
							{
								// Create new linked doc
								string AccountNo = VarRead(ActiveDocument, "ACCNO");
								if (AccountNo == null)
								{
									AccountNo = string.Empty;
								}

								// The existing record is updated only when the stored ACCNO is
								// empty or matches the current contact's account number. For a
								// different contact, Yes links with "0" as the record argument and
								// No abandons the save.
								if (GoldMineUISystem.GetMacro("Contact1->AccountNo").Equals(AccountNo) || AccountNo.Equals(string.Empty))
								{
									result = GoldMineUISystem.LinkDoc(FullName, sTitle, string.Empty, sRecNo, true);
								}
								else
								{
									DialogResult Result = MessageBox.Show(ThreadHelper.GetResourceText("txtDiffContactLink"),
											ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo);

									if (DialogResult.No == Result)
									{
										return;
									}

									result = GoldMineUISystem.LinkDoc(FullName, sTitle, string.Empty, "0", true);
								}
							}
							else
							{
								// Create new linked doc
								result = GoldMineUISystem.LinkDoc(FullName, sTitle, string.Empty, string.Empty, true);
							}
							// An empty result from LinkDoc means the link failed; the user is
							// told, and no property is written.
							if (string.IsNullOrEmpty(result))
							{
								MessageBox.Show(ThreadHelper.GetResourceText("txtNoSaveLink"), ThreadHelper.SAPPTITLE);
								return;
							}

							// Save the new document property
							string sNewRecNo = GoldMineUISystem.ReadValueFromRecID("CONTSUPP", "RECID", result);

							// Done
							InvokeStatusBarText(ThreadHelper.GetResourceText("txtLinkDocSaved"));
							// The new record id is stored, and Saved is forced to false so that
							// the save inside ClearAttachedTemplate writes the changed property to
							// disk.
							VarSave(ActiveDocument, "RECNO", sNewRecNo);
							InvokeSetProperty(ActiveDocument, "Saved", false);
							ClearAttachedTemplate(ActiveDocument, true);
						}
					}
				}
				else
				{
					MessageBox.Show(ThreadHelper.GetResourceText("txtNoDocActive"), ThreadHelper.SAPPTITLE);
				}
			}
		}


		/// <summary>
		/// Returns the value of the custom workbook property whose name matches sVarName, ignoring
		/// case, or null when the workbook is null, no name matches or an error is logged. The name
		/// comparisons upper-case both sides, so "RecNo" and "RECNO" find the same property.
		/// </summary>
		private string VarRead(Microsoft.Office.Interop.Excel.Workbook ActiveWorkBook, string sVarName)
		{
			string sRetVal = null;
			try
			{
				if (ActiveWorkBook != null)
				{
					// When the property collection cannot be cast to the typed interface, the
					// InvalidCastException handler below repeats the search with late-bound calls
					// over 1-based indexes.
					DocumentProperties customWBProps = (DocumentProperties)ActiveWorkBook.CustomDocumentProperties;

					foreach (DocumentProperty p in customWBProps)
					{
						// A matching property with a null Value throws here, and the general
						// handler returns null after logging.
						if (p.Name.ToUpper() == sVarName.ToUpper())
						{
							sRetVal = p.Value.ToString();
							break;
						}
					}
				}
			}
			catch (InvalidCastException)
			{
				try
				{
					// COM-Dynamic Excel Fix
					object oProps = ActiveWorkBook.CustomDocumentProperties;
					int iProps = InvokeCount(oProps);

					for (int i = 1; i <= iProps; i++)
					{
						object oProp = InvokeItem(oProps, i);
						if (oProp != null)
						{
							object oName = GetBaseOfficeObject(InvokeGetProperty(oProp, "Name"));
							if (oName != null && oName.ToString().Equals(sVarName, StringComparison.InvariantCultureIgnoreCase))
							{
								object oResult = GetBaseOfficeObject(InvokeGetProperty(oProp, "Value"));
								if (oResult != null)
								{
									sRetVal = oResult.ToString();
								}
								break;
							}
						}
					}
				}
				catch (Exception ex)
				{
					ThreadHelper.LogException(ex);
				}
			}
			catch (Exception ex)
			{
				ThreadHelper.LogException(ex);
			}
			return sRetVal;
		}

		/// <summary>
		/// Deletes the first custom workbook property whose name matches, ignoring case; a missing
		/// name or a null workbook does nothing. It uses the same typed path with a late-bound
		/// fallback as VarRead.
		/// </summary>
		private void VarDel(Microsoft.Office.Interop.Excel.Workbook ActiveWorkBook, string sVarName)
		{
			try
			{
				if (ActiveWorkBook != null)
				{
					DocumentProperties customWBProps = (DocumentProperties)ActiveWorkBook.CustomDocumentProperties;

					foreach (DocumentProperty p in customWBProps)
					{
						if (p.Name.ToUpper() == sVarName.ToUpper())
						{
							p.Delete();
							break;
						}
					}
				}
			}
			catch (InvalidCastException)
			{
				try
				{
					// COM-Dynamic Excel Fix
					object oProps = ActiveWorkBook.CustomDocumentProperties;
					int iProps = InvokeCount(oProps);

					for (int i = 1; i <= iProps; i++)
					{
						object oProp = InvokeItem(oProps, i);
						if (oProp != null)
						{
							object oName = GetBaseOfficeObject(InvokeGetProperty(oProp, "Name"));
							if (oName != null)
							{
								string sName = oName.ToString();
								if (sName.Equals(sVarName, StringComparison.InvariantCultureIgnoreCase))
								{
									InvokeMethod(oProp, "Delete", null);
									break;
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					ThreadHelper.LogException(ex);
				}
			}
			catch (Exception ex)
			{
				ThreadHelper.LogException(ex);
			}
		}


		/// <summary>
		/// Replaces a custom workbook property with a string-typed value by deleting any existing
		/// one and then adding it fresh. It returns true once the add call has returned without an
		/// exception on either path.
		/// </summary>
		private bool VarSave(Microsoft.Office.Interop.Excel.Workbook ActiveWorkBook, string sVarName, object sValue)
		{
			ThreadHelper.WriteLogFileLine("VarSave(" + sVarName + ",  " + sValue + ")");
			bool bRetVal = false;
			VarDel(ActiveWorkBook, sVarName);
			try
			{
				if (ActiveWorkBook != null)
				{
					VarDel(ActiveWorkBook, sVarName);

					// define a worksheet As a custom Office workbook properties object.
					DocumentProperties customWBProps = (DocumentProperties)ActiveWorkBook.CustomDocumentProperties;

					// The property is stored as a string that is not linked to content; the value
					// object is passed to the add call as given.
					customWBProps.Add(sVarName, false, MsoDocProperties.msoPropertyTypeString, sValue, missing);
					bRetVal = true;
				}
			}
			catch (InvalidCastException)
			{
				try
				{
					// COM-Dynamic Excel Fix
					object oCustomDocumentProperties = ActiveWorkBook.CustomDocumentProperties;
					InvokeAdd(
						oCustomDocumentProperties,
						new object[] { sVarName, false, MsoDocProperties.msoPropertyTypeString, sValue, null });
					bRetVal = true;
				}
				catch (Exception ex)
				{
					ThreadHelper.LogException(ex);
				}
			}
			catch (Exception ex)
			{
				ThreadHelper.LogException(ex);
			}
			return bRetVal;
		}

		/// <summary>
		/// Saves the workbook as sFilePath + sFileName, so the path must already end with a
		/// separator. A name ending in x, such as Book.xlsx, is saved as an Open XML workbook; any
		/// other ending, such as Book.xls or Book.xlsm, uses the 97-2003 format.
		/// </summary>
		public void ActiveWorkbookSaveAs(ref Microsoft.Office.Interop.Excel.Workbook ActiveWorkbook, string sFilePath, string sFileName)
		{
			object oFilePath = sFilePath + sFileName;
			bool bIs2007 = sFileName.EndsWith("x", StringComparison.InvariantCultureIgnoreCase);
			Microsoft.Office.Interop.Excel.XlFileFormat xlff = (bIs2007)
				? Microsoft.Office.Interop.Excel.XlFileFormat.xlOpenXMLWorkbook
				: Microsoft.Office.Interop.Excel.XlFileFormat.xlWorkbookNormal;
			ActiveWorkbook.SaveAs(
				oFilePath,
				xlff,
				missing, missing, missing, missing,
				Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange,
				missing, missing, missing, missing, missing
			);
		}

		/// <summary>
		/// Deletes the link record whose id was stored in the workbook's RECNO property; because
		/// VarRead ignores case, "RecNo" finds it.
		/// </summary>
		public void RemoveLinkedWorkbook(ref Microsoft.Office.Interop.Excel.Workbook ActiveWorkbook)
		{
			GoldMineUISystem.deleteRecID("CONTSUPP", VarRead(ActiveWorkbook, "RecNo"));
		}


		/// <summary>
		/// Saves a workbook, either under a forced path and name, through a Save As dialog, or in
		/// place. It then updates the linked record and freezes macro formulas. On return, bSaveAs
		/// is false when a forced file name was used. Cancelling the dialog skips all the linking
		/// and final-save steps.
		/// </summary>
		public void SaveWorkbook(ref Microsoft.Office.Interop.Excel.Workbook ActiveWorkbook, ref bool bSaveAs)
		{
			bool bCancel = false;
			Microsoft.Office.Interop.Excel.Application xlApp = (Microsoft.Office.Interop.Excel.Application)GetBaseOfficeObject(applicationObject);
			string ActiveWorkbookName = ActiveWorkbook.Name;
			string Path = ThreadHelper.FixPath(ActiveWorkbook.Path);
			// ForceFilename was doing saveAs dialog when saving forces via multiple combines
			ActiveWorkbook.Saved = false;

			Path = GetForcedPath();
			// A forced file name is used only when the user variable macro returns exactly "1"; in
			// that case the dialog is bypassed by clearing bSaveAs.
			bool bForcedFileName = GoldMineUISystem.GetMacro("&User_Var.ForceFilename") == "1";
			bool bSaved = false;

			if (bForcedFileName)
			{
				ActiveWorkbookName = GetForcedFileName(Path, true);
				bSaveAs = false;
				ActiveWorkbookSaveAs(ref ActiveWorkbook, Path, ActiveWorkbookName); // WorkBookFormat (< 2007)
				bSaved = true;
			}

			if (bSaveAs)
			{
				SaveFileDialog Output_Dialog = new SaveFileDialog();
				Output_Dialog.InitialDirectory = Path;

				Output_Dialog.FileName = ActiveWorkbookName;

				Output_Dialog.CreatePrompt = false;
				Output_Dialog.ShowHelp = false;
				Output_Dialog.DefaultExt = "xls";
				Output_Dialog.Filter = "Excel WorkBook 97-2003|*.xls";
				// Version 12 or later offers .xlsx first, with .xlsx as the default extension;
				// older versions offer only .xls.
				if (GetAppVersion() >= 12)
				{
					Output_Dialog.DefaultExt = "xlsx";
					Output_Dialog.Filter = "Excel WorkBook|*.xlsx|Excel WorkBook 97-2003|*.xls";
				}
				Output_Dialog.Title = "Save As";
				Output_Dialog.OverwritePrompt = true;

				// Show the dialog (child) over the office application (parent)
				DialogResult result = Output_Dialog.ShowDialog(
					new Win32Window(
						System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle
					));

				if (result == DialogResult.OK)
				{
					// The chosen name is split at the last separator. For example,
					// C:\Out\Book.xlsx gives the path C:\Out\ and the file Book.xlsx, which
					// ActiveWorkbookSaveAs joins again.
					string sNewPath = ThreadHelper.FixPath(Output_Dialog.FileName.Substring(0, Output_Dialog.FileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1));
					string sOutputFile = Output_Dialog.FileName.Substring(Output_Dialog.FileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
					ActiveWorkbookSaveAs(ref ActiveWorkbook, sNewPath, sOutputFile); // WorkBookFormat (< 2007)
				}
				else
				{
					bCancel = true;
				}

				if (!bCancel)
				{
					ActiveWorkbook.Save();
					bSaved = true;
					string sSaveLink = VarRead(ActiveWorkbook, "SaveLink");
					if (sSaveLink != null)
					{
						// After a save-as, "2" from the merge becomes "1", so the link state
						// survives. Any other value, or no value, clears the marker.
						if (sSaveLink == "2") // Linked
						{
							VarSave(ActiveWorkbook, "SaveLink", "1");
						}
						else
						{
							VarDel(ActiveWorkbook, "SaveLink");
						}
					}
					else
					{
						VarDel(ActiveWorkbook, "SaveLink");
					}
				}
			}
			else
			{
				try
				{
					ActiveWorkbook.Save();
				}
				catch (Exception ex)
				{
					ThreadHelper.LogException(ex);
				}
			}

			if (!bCancel)
			{
				// Now, handle the linked document
				string sSaveLink = VarRead(ActiveWorkbook, "SaveLink");
				// Linking happens only when the marker is 1 or more and the file was just given a
				// new name, through the dialog or a forced name; a plain in-place save leaves the
				// link record untouched.
				if (sSaveLink != null && (Convert.ToInt32(sSaveLink) >= 1))
				{
					if (bSaveAs || bForcedFileName)
					{
						if (GoldMineUISystem.StartGM(ThreadHelper.GetResourceText("txtStartGMLinkDoc")))
						{
							SaveLinkedWorkbook(ref ActiveWorkbook, VarRead(ActiveWorkbook, "RECNO"));
						}
					}
				}

				if (bSaved)
				{
					// Remove functions for saved ditto copy
					Microsoft.Office.Interop.Excel.Range oFormulaCells = null;
					try
					{
						oFormulaCells = xlApp.Cells.SpecialCells(Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeFormulas, Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlTextValues);
					}
					catch (System.Runtime.InteropServices.COMException)
					{
						// Excel raises "No cells were found." when the sheet has no such formula.
					}
					if (oFormulaCells != null)
						foreach (Microsoft.Office.Interop.Excel.Range oCell in oFormulaCells.Cells)
						{
							// Formula cells that produce text and call GMMACRO(" are replaced by
							// their current value, so the saved copy holds static text. Only the
							// active sheet's cells are searched.
							if (oCell.Formula.ToString().IndexOf("GMMACRO(\"", StringComparison.InvariantCultureIgnoreCase) != -1)
							{
								oCell.Formula = oCell.Value2;
							}
						}
				}

				// This final save writes the property changes and frozen formulas made after the
				// first save.
				ActiveWorkbook.Save();
			}

		}

		/// <summary>
		/// The Excel version of SaveLinkedDocument: the same same-file prompt, contact check and
		/// LinkDoc calls. The title comes from the workbook's Title property, or else from the file
		/// name after the application's path separator.
		/// </summary>
		public void SaveLinkedWorkbook(ref Microsoft.Office.Interop.Excel.Workbook ActiveWorkbook, string sRecNo)
		{
			if (GoldMineUISystem.StartGM(true, ThreadHelper.GetResourceText("txtStartGMLinkDoc")))
			{
				Microsoft.Office.Interop.Excel.Application xlApp = (Microsoft.Office.Interop.Excel.Application)GetBaseOfficeObject(applicationObject);
				if (ActiveWorkbook != null)
				{
					string FullName = ActiveWorkbook.FullName;
					string sTitle = ActiveWorkbook.Title;
					if (string.IsNullOrEmpty(sTitle))
					{
						sTitle = FullName.Substring(FullName.LastIndexOf(xlApp.PathSeparator) + 1);
					}

					// If not linked to a doc or want to make doc a new linked doc
					if (!string.IsNullOrEmpty(sRecNo))
					{
						// see if we are linking to the same file
						// if so prompt saying create a new file..
						string sLink = GoldMineUISystem.ReadValueFromRecID("ContSupp", "LinkedDoc", sRecNo);

						if (!string.IsNullOrEmpty(sLink))
						{
							sLink = sLink.Substring(sLink.IndexOf("Filename=", StringComparison.InvariantCultureIgnoreCase) + 9);
							sLink = GetTokenAt(sLink, "~", 1).Replace("\n", string.Empty);

							// Unlike the Word version, this comparison is exact and
							// case-sensitive, and the link text is not trimmed.
							if (sLink == ActiveWorkbook.FullName)
							{
								DialogResult Result = MessageBox.Show(ThreadHelper.GetResourceText("txtCreateNewLinkedDoc"),
									ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo);

								if (DialogResult.Yes == Result)
								{
									sRecNo = string.Empty;
								}
							}
						}
					}

					// Save the new Linked Documents
					string result = string.Empty;
					if (!string.IsNullOrEmpty(sRecNo))
					{
						// Create new linked doc
						string AccountNo = VarRead(ActiveWorkbook, "ACCNO");
						if (AccountNo == null)
						{
							AccountNo = string.Empty;
						}

						if (GoldMineUISystem.GetMacro("Contact1->AccountNo").Equals(AccountNo) || AccountNo.Equals(string.Empty))
						{
							result = GoldMineUISystem.LinkDoc(FullName, sTitle, string.Empty, sRecNo, true);
						}
						else
						{
							DialogResult Result = MessageBox.Show(ThreadHelper.GetResourceText("txtDiffContactLink"),
									ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo);

							if (DialogResult.No == Result)
							{
								return;
							}

							result = GoldMineUISystem.LinkDoc(FullName, sTitle, string.Empty, "0", true);
						}
					}
					else
					{
						// Create new linked doc
						result = GoldMineUISystem.LinkDoc(FullName, sTitle, string.Empty, string.Empty, true);
					}

					if (string.IsNullOrEmpty(result))
					{
						MessageBox.Show(ThreadHelper.GetResourceText("txtNoSaveLink"), ThreadHelper.SAPPTITLE);
						return;
					}

					// Save the new document property
					string sNewRecNo = GoldMineUISystem.ReadValueFromRecID("CONTSUPP", "RECID", result);

					// Done
					InvokeStatusBarText(ThreadHelper.GetResourceText("txtLinkDocSaved"));
					VarSave(ActiveWorkbook, "RECNO", sNewRecNo);

					// Touch before we save!
					ActiveWorkbook.Saved = false;
					ActiveWorkbook.Save();
				}
				else
				{
					MessageBox.Show(ThreadHelper.GetResourceText("txtNoDocActive"), ThreadHelper.SAPPTITLE);
				}
			}
		}

		/// <summary>
		/// Reads the SigDir key from the ini file found by GetGmIniPath, defaulting to an empty
		/// string.
		/// </summary>
		private string GetSigDirPath()
		{
			string sGMINIFile = GetGmIniPath();
			return ReadIni("GoldMine", "SigDir", string.Empty, sGMINIFile);
		}
		/// <summary>
		/// Looks for a signature image named after the user in the signature directory, trying JPG,
		/// PNG, BMP and GIF in that order, and returns the first that exists. It returns an empty
		/// string when the directory or every file is missing. setGMUserName runs first so that
		/// gsUserName is set before it is used in the file names.
		/// </summary>
		private string GetSigFile()
		{
			// Retrieve the sig file from GM ini

			GoldMineUISystem.setGMUserName(true);
			// The FixPath result is joined directly with the user name and extension.
			string SigDir = ThreadHelper.FixPath(GetSigDirPath());
			if (Directory.Exists(SigDir))
			{
				if (File.Exists(SigDir + GoldMineUISystem.gsUserName + ".JPG"))
					return SigDir + GoldMineUISystem.gsUserName + ".JPG";
				else if (File.Exists(SigDir + GoldMineUISystem.gsUserName + ".PNG"))
					return SigDir + GoldMineUISystem.gsUserName + ".PNG";
				else if (File.Exists(SigDir + GoldMineUISystem.gsUserName + ".BMP"))
					return SigDir + GoldMineUISystem.gsUserName + ".BMP";
				else if (File.Exists(SigDir + GoldMineUISystem.gsUserName + ".GIF"))
					return SigDir + GoldMineUISystem.gsUserName + ".GIF";
				else
					return string.Empty;
			}
			else
				return string.Empty;
		}

	}
}
