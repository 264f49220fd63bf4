/*
 * Ribbon callbacks and helpers for the add-in class, shared by its Word and Excel hosts. Each
 * handler logs the click, then branches on GoldMineUISystem.AppType and drives the host through
 * typed Excel interop or the late-bound Invoke* helpers. Link and form data live in the document's
 * custom properties through VarRead, VarSave and VarDel, which SaveLinkDoc2 and SaveAsGMTemplate
 * rely on. Field counting and DDE conversion walk the same parts of a Word document in the same
 * order: each shape through the selection, then each section's existing headers, its existing
 * footers and its body. The save commands share the SavingAlready flag, raising it while they run
 * and then restoring its earlier value.
 */
namespace RallaZa {
	using System;
	using System.Collections.Specialized;
	using System.Diagnostics;
	using System.Globalization;
	using System.Reflection;
	using System.Threading;
	using System.Windows.Forms;
	using Extensibility;
	using Microsoft.Office.Core;
	using Excel = Microsoft.Office.Interop.Excel;
	using Word = Microsoft.Office.Interop.Word;

	public partial class Connect : IDTExtensibility2, IRibbonExtensibility {
		// Methods
		private void AddExcelGMField(string sToParse) {
			// Header entries and the placeholder prompt text are ignored, so picking them inserts
			// nothing. Any other entry is normalised into a macro expression and written to the
			// active cell as a value or a formula.
			if (!sToParse.StartsWith(HEADERSTART) && !sToParse.Equals(ThreadHelper.GetResourceText("txtChooseGMField"), StringComparison.InvariantCultureIgnoreCase)) {
				string sField = sToParse.Trim();
				// A user variable may arrive as gmUV... or as &User_Var.... The gmUV form is
				// rewritten, so gmUVTotal becomes &User_Var.Total. User variables skip the
				// database-field parsing below.
				bool bUserVar = sField.StartsWith("gmUV", StringComparison.InvariantCultureIgnoreCase) || sField.StartsWith("&User_Var.", StringComparison.InvariantCultureIgnoreCase);
				if (bUserVar && sField.StartsWith("gmUV", StringComparison.InvariantCultureIgnoreCase)) {
					sField = "&User_Var." + sField.Substring(4);
				}
				bool bDbField = false;
				if (!bUserVar) {
					// Text from ' (' onward is dropped, then -> becomes an underscore. For
					// example, 'Contact1->Company (label)' becomes 'Contact1_Company'.
					if (sField.IndexOf(" (") != -1) {
						sField = sField.Substring(0, sField.IndexOf(" (")).Trim();
					}
					bDbField = sField.IndexOf("->") > 0;
					if (bDbField) {
						sField = sField.Replace("->", "_");
					}
					// Whatever the -> test found, any remaining underscore marks the entry as a
					// table_field pair.
					bDbField = sField.IndexOf("_") != -1;
				}
				bool bIsDate = false;
				Excel.Application app = (Excel.Application)GetBaseOfficeObject(applicationObject);
				if (bDbField) {
					// The text before the first underscore is the table and the rest is the field.
					// Both are upper-cased to match FieldList. A matching entry of type D marks a
					// date; no match leaves the field a non-date.
					string sFieldName = sField.Substring(sField.IndexOf("_") + 1).ToUpper();
					string sTable = sField.Substring(0, sField.IndexOf("_")).ToUpper();
					foreach (GMField field in GoldMineUISystem.FieldList) {
						if (field.sDB == sTable && field.sName == sFieldName) {
							bIsDate = field.sType == "D";
							break;
						}
					}
					// The pair is rebuilt with -> and its original case, so Contact1_Company
					// returns to Contact1->Company.
					sField = sField.Substring(0, sField.IndexOf("_")) + "->" + sField.Substring(sField.IndexOf("_") + 1);
				} else if (sField.StartsWith("gm")) {
					sField = "&" + sField.Substring(2);
				}
				// In flat mode, set by onTbFlat, the macro is evaluated once and the result is
				// stored as a plain value. The cell then holds no GMMacro formula.
				if (bFlatText) {
					object value = GoldMineUISystem.GetMacro(sField);
					app.ActiveCell.set_Value(Excel.XlRangeValueDataType.xlRangeValueDefault, value);
					return;
				}
				// Dates are wrapped in dtoc inside the formula. The cell also gets the current
				// culture's short date pattern as its number format.
				if (bIsDate) {
					string sDateFormula = "=GMMacro(\"dtoc(" + sField + ")\")";
					app.ActiveCell.Formula = sDateFormula;
					app.ActiveCell.NumberFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
					return;
				}
				string sFormula = "=TRIM(GMMacro(\"" + sField + "\"))";
				// The formula is assigned while the thread culture is en-US. The finally block
				// restores the previous culture even when the assignment throws.
				CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
				bool bCultureChanged = false;
				if (!oldCulture.Name.Equals("en-US", StringComparison.InvariantCultureIgnoreCase)) {
					Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
					bCultureChanged = true;
				}
				try {
					app.ActiveCell.Formula = sFormula;
				} finally {
					if (bCultureChanged) {
						Thread.CurrentThread.CurrentCulture = oldCulture;
					}
				}
			}
		}

		/// <summary>
		/// Ribbon callback for a field dropdown selection. Only the selected item id is used, and
		/// it is passed to AddGMField.
		/// </summary>
		public void getMacroField(IRibbonControl control, string id, int index) {
			ThreadHelper.WriteLogFileLine("Field Selected");
			AddGMField(id);
		}

		/// <summary>
		/// Stores the toggle state in bFlatText. AddExcelGMField reads it to choose between a
		/// static value and a formula.
		/// </summary>
		public void onTbFlat(IRibbonControl control, bool bIsPressed) {
			ThreadHelper.WriteLogFileLine("Flat button clicked - " + bIsPressed.ToString());
			bFlatText = bIsPressed;
		}

		/// <summary>
		/// Invalidating the two dropdowns makes the ribbon ask for their contents again the next
		/// time they are shown.
		/// </summary>
		public void On2007Refresh(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("2007 Refresh button clicked");
			m_Ribbon.InvalidateControl("dmGMUserVars");
			m_Ribbon.InvalidateControl("dmGMFields");
		}

		/// <summary>
		/// Runs Excel's full rebuild, then full and then normal calculation, and refreshes all data
		/// connections of the active workbook. When bIsSubProc is set, the workbook is marked saved
		/// afterwards, so the recalculation alone does not leave it flagged as changed.
		/// </summary>
		private void Recalc() {
			Excel.Application app = (Excel.Application)GetBaseOfficeObject(applicationObject);
			Excel.Workbook workbook = app.ActiveWorkbook;
			app.CalculateFullRebuild();
			app.CalculateFull();
			app.Calculate();
			workbook.RefreshAll();
			if (bIsSubProc) {
				workbook.Saved = true;
			}
		}

		public void On2007Recalc(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("2007 Recalculate button clicked");
			Recalc();
		}

		/// <summary>
		/// Shows the preferences dialog modally, owned by the host process's main window, and tells
		/// it whether the host is Word.
		/// </summary>
		public void onSetup(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("Setup button clicked");
			new frmPrefs { IsWord = GoldMineUISystem.AppType == ApplicationType.Word }.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
		}

		/// <summary>
		/// DontAsk and ReallyDontAsk are cleared only for the StartGM call and the focus change.
		/// They are then set back to the values read here.
		/// </summary>
		public void OnGM(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("GM button clicked");
			bool bDontAsk = Properties.Settings.Default.DontAsk;
			bool bReallyDontAsk = Properties.Settings.Default.ReallyDontAsk;
			Properties.Settings.Default.DontAsk = false;
			Properties.Settings.Default.ReallyDontAsk = false;
			GoldMineUISystem.StartGM(true, true, string.Empty);
			GoldMineUISystem.SetGMFocus();
			Properties.Settings.Default.DontAsk = bDontAsk;
			Properties.Settings.Default.ReallyDontAsk = bReallyDontAsk;
		}

		/// <summary>
		/// The about box is shown modally over the host window and disposed once it closes.
		/// </summary>
		public void onAbout(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("About button clicked");
			AboutBox1 about = new AboutBox1();
			about.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
			about.Dispose();
		}

		/// <summary>
		/// Registers the active Word document as a form. It asks for confirmation when the document
		/// has no GOLDMINE DATA fields and needs the summary info dialog to return -1. It then
		/// saves the document, registers it through NewForm, and stores the returned number and the
		/// chosen printer in custom properties. Nothing happens when StartGM fails or the host is
		/// not Word, and any exception is logged.
		/// </summary>
		public void SaveAsGMTemplate(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("SaveAsGMTemplate button clicked");
			// The earlier SavingAlready value is kept so the finally block can restore it. A call
			// made while a save is already running therefore leaves the flag raised.
			bool bWasSaving = SavingAlready;
			if (!SavingAlready) {
				ThreadHelper.WriteLogFileLine("Setting Saving to true SaveAsGMTemplate");
				SavingAlready = true;
			}
			try {
				if (GoldMineUISystem.StartGM(true, ThreadHelper.GetResourceText("txtStartGMForm")) && GoldMineUISystem.AppType == ApplicationType.Word) {
					if (IsDocActive()) {
						object activeDocument = InvokeAppGetProperty("ActiveDocument");
						DialogResult result = DialogResult.Yes;
						// With zero GM fields the user must confirm. Otherwise result stays Yes
						// and the flow continues.
						if (GetFieldCount(activeDocument, true) == 0) {
							result = MessageBox.Show(ThreadHelper.GetResourceText("txtNoFieldsSaveAsTemplate"), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
						}
						if (result == DialogResult.Yes) {
							object dialogs = InvokeAppGetProperty("Dialogs");
							object dialog = InvokeItem(dialogs, Word.WdWordDialog.wdDialogFileSummaryInfo);
							// Only a dialog return of -1 leads on to the save and registration.
							int dialogResult = Convert.ToInt32(GetBaseOfficeObject(InvokeMethod(dialog, "Show", new object[] { missing })));
							if (dialogResult == -1) {
								VarSave(activeDocument, "GotOptions", "1");
								bool bSave = true;
								SaveDoc(activeDocument, ref bSave, true, null, false);
								// Registration goes ahead only if SaveDoc left the document saved.
								// The title comes from the upper-cased TITLE key of
								// ReadDocPropsToDict and stays empty when that key is absent.
								if (DocSaved(activeDocument)) {
									HybridDictionary docProps = ReadDocPropsToDict(activeDocument);
									string sTitle = string.Empty;
									string sFullName = Convert.ToString(GetBaseOfficeObject(InvokeGetProperty(activeDocument, "FullName")));
									if (docProps.Contains("TITLE")) {
										sTitle = docProps["TITLE"].ToString();
									}
									string sFormNo = GoldMineUISystem.NewForm("Word.Document.8", sFullName, sTitle, string.Empty, string.Empty, 0);
									// A null form number skips storing FormNo, the printer choice
									// and the second save.
									if (sFormNo != null) {
										VarSave(activeDocument, "FormNo", sFormNo);
										VarRead(activeDocument, "FormNo");
										string sPrinter = Convert.ToString(GetBaseOfficeObject(InvokeAppGetProperty("ActivePrinter")));
										// Yes stores the current printer name as MergePrinter; No
										// removes any stored one.
										result = MessageBox.Show(string.Format(ThreadHelper.GetResourceText("txtForcePrinter"), sPrinter), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo);
										if (result == DialogResult.Yes) {
											VarSave(activeDocument, "MergePrinter", sPrinter);
										} else {
											VarDel(activeDocument, "MergePrinter");
										}
										InvokeAppMethod("ScreenRefresh", null);
										UpdateForm();
										InvokeDocSave(activeDocument);
										InvokeStatusBarText(ThreadHelper.GetResourceText("txtDocSaved"));
									}
								}
							}
							VarRead(activeDocument, "FormNo");
						}
					} else {
						MessageBox.Show(ThreadHelper.GetResourceText("txtNoDocActive"), ThreadHelper.SAPPTITLE);
					}
				}
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
			} finally {
				if (!bWasSaving) {
					ThreadHelper.WriteLogFileLine("Setting Saving to false SaveAsGMTemplate");
				}
				SavingAlready = bWasSaving;
			}
		}

		/// <summary>
		/// Runs SaveLinkDoc2 with messages shown and as a save-as-link. It uses the same
		/// SavingAlready raise-and-restore pattern as SaveAsGMTemplate. Exceptions are logged, not
		/// rethrown.
		/// </summary>
		public void SaveLinkDoc(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("SaveLinkDoc button clicked");
			bool bWasSaving = SavingAlready;
			try {
				if (!SavingAlready) {
					ThreadHelper.WriteLogFileLine("Setting Saving to true SaveLinkDoc");
					SavingAlready = true;
				}
				SaveLinkDoc2(true, true, null);
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
			} finally {
				if (!bWasSaving) {
					ThreadHelper.WriteLogFileLine("Setting Saving to false SaveLinkDoc");
				}
				SavingAlready = bWasSaving;
			}
		}

		/// <summary>
		/// UpdateForm runs only when StartGM succeeds, the host is Word and a document is usable.
		/// The checks short-circuit in that order.
		/// </summary>
		public void UpdateGMTemplate(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("UpdateGMTemplate button clicked");
			if (GoldMineUISystem.StartGM(true, ThreadHelper.GetResourceText("txtStartGMUpdateForm")) && GoldMineUISystem.AppType == ApplicationType.Word && IsDocActive()) {
				UpdateForm();
			}
		}

		/// <summary>
		/// Export is allowed only for workbooks whose full name ends in .xls or .xlsx, so a
		/// never-saved workbook is refused. An unsaved workbook needs the user's consent. The
		/// master check must pass, and the workbook must define at least one name before the import
		/// form opens.
		/// </summary>
		public void ExcelExport(IRibbonControl control) {
			ThreadHelper.WriteLogFileLine("Excel Export button clicked");
			Excel.Application app = (Excel.Application)GetBaseOfficeObject(applicationObject);
			if (app.ActiveWorkbook.FullName.EndsWith(".xls", StringComparison.InvariantCultureIgnoreCase) || app.ActiveWorkbook.FullName.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase)) {
				if (!app.ActiveWorkbook.Saved && DialogResult.No == MessageBox.Show(ThreadHelper.GetResourceText("txtExcelNotSavedQuestion"), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question)) {
					return;
				}
				if (GoldMineUISystem.IsMaster()) {
					if (app.Names.Count == 0) {
						MessageBox.Show(ThreadHelper.GetResourceText("txtNoNamedRange"), ThreadHelper.SAPPTITLE);
						return;
					}
					if (GoldMineUISystem.StartGM(true, ThreadHelper.GetResourceText("txtGMExport"))) {
						// The user has already agreed to go on with unsaved changes, so the
						// workbook is saved here before the form reads it.
						if (!app.ActiveWorkbook.Saved) {
							app.ActiveWorkbook.Save();
						}
						frmExcelImport importForm = new frmExcelImport();
						importForm.App = app;
						importForm.ActiveWorkbook = app.ActiveWorkbook;
						importForm.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
						importForm.Dispose();
					}
				} else {
					MessageBox.Show(ThreadHelper.GetResourceText("txtNotExcelMaster"), ThreadHelper.SAPPTITLE, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			} else {
				ThreadHelper.WriteLogFileLine("The file is not in the correct format to export - " + app.ActiveWorkbook.FullName);
				MessageBox.Show(ThreadHelper.GetResourceText("txtNotExcelWorkBook"), ThreadHelper.SAPPTITLE, MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		/// <summary>
		/// Returns, as text, the value of the first custom property whose name matches
		/// case-insensitively. A null value gives an empty string. Null means the property was not
		/// found or reading failed; SaveLinkDoc2 treats that as no stored account.
		/// </summary>
		private string VarRead(object ActiveDocument, string sVarName) {
			ThreadHelper.WriteLogFileLine("VarRead(" + sVarName + ")");
			string sValue = null;
			try {
				object props = InvokeGetProperty(ActiveDocument, "CustomDocumentProperties");
				int count = InvokeCount(props);
				// These Office collections are indexed from 1 to Count inclusive.
				for (int i = 1; i <= count; i++) {
					object prop = InvokeItem(props, i);
					if (prop != null) {
						object name = GetBaseOfficeObject(InvokeGetProperty(prop, "Name"));
						if (name != null && name.ToString().Equals(sVarName, StringComparison.InvariantCultureIgnoreCase)) {
							object value = GetBaseOfficeObject(InvokeGetProperty(prop, "Value"));
							sValue = value == null ? string.Empty : value.ToString();
							break;
						}
					}
				}
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
			}
			return sValue;
		}

		/// <summary>
		/// Deletes only the first custom property whose name matches case-insensitively. A missing
		/// property is not an error, and failures are logged.
		/// </summary>
		private void VarDel(object ActiveDocument, string sVarName) {
			ThreadHelper.WriteLogFileLine("VarDel(" + sVarName + ")");
			try {
				object props = InvokeGetProperty(ActiveDocument, "CustomDocumentProperties");
				int count = InvokeCount(props);
				for (int i = 1; i <= count; i++) {
					object prop = InvokeItem(props, i);
					if (prop != null) {
						object name = GetBaseOfficeObject(InvokeGetProperty(prop, "Name"));
						if (name != null) {
							string sName = name.ToString();
							if (sName.Equals(sVarName, StringComparison.InvariantCultureIgnoreCase)) {
								InvokeMethod(prop, "Delete", null);
								break;
							}
						}
					}
				}
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
			}
		}

		/// <summary>
		/// Copying the document into an object variable makes the call bind to the object overload.
		/// Calling with the typed parameter would pick this overload again and recurse.
		/// </summary>
		private void VarDel(Word.Document ActiveDocument, string sVarName) {
			object document = ActiveDocument;
			VarDel(document, sVarName);
		}

		/// <summary>
		/// Removes any existing property of that name, then adds a string custom property that is
		/// not linked to content. Returns true only when the add did not throw.
		/// </summary>
		private bool VarSave(object ActiveDocument, string sVarName, object sValue) {
			VarDel(ActiveDocument, sVarName);
			ThreadHelper.WriteLogFileLine("VarSave(" + sVarName + ",  " + sValue + ")");
			bool bSaved = false;
			try {
				// Arguments in order: name, link-to-content false, string type, value, and missing
				// for the link source.
				object[] args = new object[] { sVarName, false, MsoDocProperties.msoPropertyTypeString, sValue, missing };
				object props = InvokeGetProperty(ActiveDocument, "CustomDocumentProperties");
				InvokeAdd(props, args);
				bSaved = true;
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
			}
			return bSaved;
		}

		/// <summary>
		/// Uses the same object-variable binding as the Word.Document VarDel, so it does not call
		/// itself.
		/// </summary>
		private bool VarSave(Word.Document ActiveDocument, string sVarName, object sValue) {
			object document = ActiveDocument;
			return VarSave(document, sVarName, sValue);
		}

		/// <summary>
		/// Waits a fixed 30 seconds. It then adds classic menus for the host if the ribbon menu has
		/// not reported rendering, or removes them if it has. Every exception is swallowed.
		/// </summary>
		public void OldOfficeMenus() {
			try {
				Thread.Sleep(30000);
				if (!ThreadHelper.GMMenuRendered) {
					ThreadHelper.WriteLogFileLine("Ribbon hasn't rendered after 30 seconds, or over 50 GM fields exist. Adding Classic Menu style just in case.");
					if (GoldMineUISystem.AppType == ApplicationType.Word) {
						createWord11Menus();
					} else {
						createExcel11Menus();
					}
				} else if (GoldMineUISystem.AppType == ApplicationType.Word) {
					deleteWord11Menus();
				} else {
					deleteExcel11Menus();
				}
			} catch {
			}
		}

		/// <summary>
		/// Activates the host application window; failures are ignored.
		/// </summary>
		public void WordActivate() {
			try {
				InvokeAppMethod("Activate", null);
			} catch {
			}
		}

		/// <summary>
		/// Links the active document or workbook to the current contact. If the stored ACCNO
		/// differs from the current contact's account number, the user must agree; the old link is
		/// then removed and the file marked unsaved. In Word with bShowMessages false the answer
		/// defaults to No, so the call returns without saving. The Excel branch always asks.
		/// </summary>
		private void SaveLinkDoc2(bool bShowMessages, bool isFromSaveAsLink, MergeData mergeData) {
			if (GoldMineUISystem.StartGM(true, ThreadHelper.GetResourceText("txtStartGMLinkDoc"))) {
				if (GoldMineUISystem.AppType == ApplicationType.Word) {
					object activeDocument = InvokeAppGetProperty("ActiveDocument");
					string sAccNo = VarRead(activeDocument, "ACCNO");
					if (sAccNo != null && GoldMineUISystem.GetMacro("Contact1->AccountNo") != sAccNo) {
						DialogResult result = DialogResult.No;
						if (bShowMessages) {
							result = MessageBox.Show(ThreadHelper.GetResourceText("txtDiffContactLink"), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo);
						}
						if (result == DialogResult.No) {
							return;
						}
						GoldMineUISystem.RemoveLinkedDoc(activeDocument, null);
						InvokeSetProperty(activeDocument, "Saved", false);
					}
					// A save-as-link drops RECNO. SaveLink is then set to 2 before SaveDoc runs.
					if (isFromSaveAsLink) {
						VarDel(activeDocument, "RECNO");
					}
					VarSave(activeDocument, "SaveLink", "2");
					bool bSave = true;
					SaveDoc(activeDocument, ref bSave, bShowMessages, mergeData, isFromSaveAsLink);
					return;
				}
				if (GoldMineUISystem.AppType == ApplicationType.Excel) {
					Excel.Application app = (Excel.Application)GetBaseOfficeObject(applicationObject);
					Excel.Workbook workbook = app.ActiveWorkbook;
					// Unlike the Word branch, RECNO is removed before the account check, so it is
					// gone even if the user then declines.
					if (isFromSaveAsLink) {
						VarDel(workbook, "RECNO");
					}
					string sAccNo = VarRead(workbook, "ACCNO");
					if (sAccNo != null && GoldMineUISystem.GetMacro("Contact1->AccountNo") != sAccNo) {
						DialogResult result = MessageBox.Show(ThreadHelper.GetResourceText("txtDiffContactLink"), ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNo);
						if (result == DialogResult.No) {
							return;
						}
						RemoveLinkedWorkbook(ref workbook);
						workbook.Saved = false;
					}
					VarSave(workbook, "SaveLink", "2");
					bool bSave = true;
					SaveWorkbook(ref workbook, ref bSave);
				}
			}
		}

		/// <summary>
		/// Reads built-in workbook properties into a dictionary keyed by upper-cased name. The
		/// typed path stores raw values. If an InvalidCastException escapes it, the late-bound path
		/// reads each property again and stores values as strings, empty for null. A failure on one
		/// property, such as a duplicate key, is logged and that property skipped.
		/// </summary>
		public HybridDictionary ReadWorkbookPropsToDict(ref Excel.Workbook ActiveWorkbook) {
			HybridDictionary dict = new HybridDictionary();
			try {
				DocumentProperties props = (DocumentProperties)ActiveWorkbook.BuiltinDocumentProperties;
				foreach (DocumentProperty prop in props) {
					try {
						dict.Add(prop.Name.ToUpper(), prop.Value);
					} catch (Exception ex) {
						ThreadHelper.LogException(ex);
					}
				}
			} catch (InvalidCastException) {
				object props = ActiveWorkbook.BuiltinDocumentProperties;
				int count = InvokeCount(props);
				for (int i = 1; i <= count; i++) {
					object prop = InvokeItem(props, i);
					if (prop != null) {
						try {
							object name = GetBaseOfficeObject(InvokeGetProperty(prop, "Name"));
							object value = GetBaseOfficeObject(InvokeGetProperty(prop, "Value"));
							dict.Add(name.ToString().ToUpper(), value != null ? value.ToString() : string.Empty);
						} catch (Exception ex) {
							ThreadHelper.LogException(ex);
						}
					}
				}
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
			}
			return dict;
		}

		/// <summary>
		/// Only Word documents are read; for other hosts an empty dictionary is returned. Keys are
		/// upper-cased names and values are strings, so callers look up keys such as TITLE.
		/// </summary>
		public HybridDictionary ReadDocPropsToDict(object ActiveDocument) {
			ThreadHelper.WriteLogFileLine("Reading Document Properties");
			HybridDictionary dict = new HybridDictionary();
			if (GoldMineUISystem.AppType == ApplicationType.Word) {
				try {
					object props = InvokeGetProperty(ActiveDocument, "BuiltInDocumentProperties");
					int count = InvokeCount(props);
					for (int i = 1; i <= count; i++) {
						object prop = InvokeItem(props, i);
						if (prop != null) {
							try {
								object name = GetBaseOfficeObject(InvokeGetProperty(prop, "Name"));
								try {
									object value = GetBaseOfficeObject(InvokeGetProperty(prop, "Value"));
									if (value != null) {
										dict.Add(name.ToString().ToUpper(), value.ToString());
									} else {
										dict.Add(name.ToString().ToUpper(), string.Empty);
									}
								} catch (TargetInvocationException) {
									dict.Add(name.ToString().ToUpper(), string.Empty);
								} catch (Exception ex) {
									ThreadHelper.LogException(ex);
								}
							} catch (Exception ex) {
								ThreadHelper.LogException(ex);
							}
						}
					}
				} catch (Exception ex) {
					ThreadHelper.LogException(ex);
				}
			}
			ThreadHelper.WriteLogFileLine("Reading Document Properties End");
			return dict;
		}

		/// <summary>
		/// Outside Word it returns true without checking. In Word it probes ActiveDocument, and an
		/// exception while fetching it gives false.
		/// </summary>
		private bool IsDocActive() {
			bool bActive = true;
			try {
				if (GoldMineUISystem.AppType == ApplicationType.Word) {
					object activeDocument = InvokeAppGetProperty("ActiveDocument");
					return IsDocActive(activeDocument);
				}
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
				bActive = false;
			}
			return bActive;
		}

		/// <summary>
		/// A document counts as usable if it is non-null and its Saved property can be read without
		/// an exception.
		/// </summary>
		private bool IsDocActive(object ActiveDocument) {
			bool bActive = ActiveDocument != null;
			if (bActive) {
				try {
					InvokeGetProperty(ActiveDocument, "Saved");
				} catch (Exception ex) {
					ThreadHelper.LogException(ex);
					bActive = false;
				}
			}
			return bActive;
		}

		/// <summary>
		/// Counts the fields in the root's range: all of them, or only DDE fields whose code
		/// contains GOLDMINE DATA.
		/// </summary>
		private int GetCountFields(object Root, bool bJustGMFields) {
			object range = InvokeRange(Root);
			object fields = InvokeFields(range);
			int count = InvokeCount(fields);
			if (!bJustGMFields) {
				return count;
			}
			int gmCount = 0;
			for (int i = 1; i <= count; i++) {
				object field = InvokeItem(fields, i);
				if (IsFieldDDE(field)) {
					string sCode = getFieldCodeText(field);
					// pos is the match index plus 14, so a match at index 4 gives 18 and is
					// counted. Not found gives -1 + 14 = 13, which is not counted.
					int pos = sCode.IndexOf("GOLDMINE DATA", StringComparison.InvariantCultureIgnoreCase) + 14;
					if (pos > 14) {
						gmCount++;
					}
				}
			}
			return gmCount;
		}

		/// <summary>
		/// Adds up fields in each shape by selecting it and counting the Selection. It then counts
		/// every section's existing headers and footers and its main range. Selecting shapes
		/// changes the user's selection in the document.
		/// </summary>
		private int GetFieldCount(object ActiveDocument, bool bJustGMFields) {
			int total = 0;
			object shapes = InvokeShapes(ActiveDocument);
			int shapeCount = InvokeCount(shapes);
			for (int i = 1; i <= shapeCount; i++) {
				object shape = InvokeItem(shapes, i);
				InvokeShapeSelect(shape);
				object selection = InvokeAppSelection();
				total += GetCountFields(selection, bJustGMFields);
			}
			object sections = InvokeGetProperty(ActiveDocument, "Sections");
			int sectionCount = InvokeCount(sections);
			for (int i = 1; i <= sectionCount; i++) {
				object section = InvokeItem(sections, i);
				object headers = InvokeGetProperty(section, "Headers");
				int headerCount = InvokeCount(headers);
				for (int j = 1; j <= headerCount; j++) {
					object header = InvokeItem(headers, j);
					if (InvokeExists(header)) {
						total += GetCountFields(header, bJustGMFields);
					}
				}
				object footers = InvokeGetProperty(section, "Footers");
				int footerCount = InvokeCount(footers);
				for (int j = 1; j <= footerCount; j++) {
					object footer = InvokeItem(footers, j);
					if (InvokeExists(footer)) {
						total += GetCountFields(footer, bJustGMFields);
					}
				}
				total += GetCountFields(section, bJustGMFields);
			}
			return total;
		}

		/// <summary>
		/// Processes every field in the root's range. With no merge data, or a ThisContact range,
		/// each field is flattened from the contact dictionaries. Otherwise the field is updated,
		/// with errors ignored, and converted for a multiple merge under sFormNo. The Font object
		/// read before the loop is assigned back to the range afterwards.
		/// </summary>
		private void EnumFieldsConvertDDE(object ActiveDocument, object root, string sFormNo, HybridDictionary dictContact, HybridDictionary dictAddContact, MergeData mergeData, bool bUseValue) {
			object range = InvokeRange(root);
			object font = InvokeGetProperty(range, "Font");
			object fields = InvokeFields(range);
			// The count is taken once before the loop, and items are fetched by 1-based index.
			int count = InvokeCount(fields);
			for (int i = 1; i <= count; i++) {
				object field = InvokeItem(fields, i);
				if (mergeData == null || mergeData.iRange == FormContactRange.ThisContact) {
					FlattenField(ActiveDocument, field, dictContact, dictAddContact, mergeData, bUseValue);
				} else {
					try {
						InvokeMethod(field, "Update", null);
					} catch {
					}
					convertFieldForMultipleMerge(ActiveDocument, sFormNo, field);
				}
			}
			InvokeSetProperty(range, "Font", font);
		}

		/// <summary>
		/// Runs EnumFieldsConvertDDE over the same parts GetFieldCount visits, in the same order.
		/// Returns true only for Word and only when the whole walk finished. An exception is logged
		/// and gives false.
		/// </summary>
		private bool ConvertDDE(object ActiveDocument, string sFormNo, HybridDictionary dictContact, HybridDictionary dictCSFields, MergeData mergeData, bool bUseValue) {
			bool bConverted = false;
			try {
				if (GoldMineUISystem.AppType == ApplicationType.Word) {
					InvokeAppGetProperty("ActiveWindow");
					object shapes = InvokeShapes(ActiveDocument);
					int shapeCount = InvokeCount(shapes);
					for (int i = 1; i <= shapeCount; i++) {
						object shape = InvokeItem(shapes, i);
						InvokeShapeSelect(shape);
						object selection = InvokeAppSelection();
						EnumFieldsConvertDDE(ActiveDocument, selection, sFormNo, dictContact, dictCSFields, mergeData, bUseValue);
					}
					object sections = InvokeGetProperty(ActiveDocument, "Sections");
					int sectionCount = InvokeCount(sections);
					for (int i = 1; i <= sectionCount; i++) {
						object section = InvokeItem(sections, i);
						object headers = InvokeGetProperty(section, "Headers");
						int headerCount = InvokeCount(headers);
						for (int j = 1; j <= headerCount; j++) {
							object header = InvokeItem(headers, j);
							if (InvokeExists(header)) {
								EnumFieldsConvertDDE(ActiveDocument, header, sFormNo, dictContact, dictCSFields, mergeData, bUseValue);
							}
						}
						object footers = InvokeGetProperty(section, "Footers");
						int footerCount = InvokeCount(footers);
						for (int j = 1; j <= footerCount; j++) {
							object footer = InvokeItem(footers, j);
							if (InvokeExists(footer)) {
								EnumFieldsConvertDDE(ActiveDocument, footer, sFormNo, dictContact, dictCSFields, mergeData, bUseValue);
							}
						}
						EnumFieldsConvertDDE(ActiveDocument, section, sFormNo, dictContact, dictCSFields, mergeData, bUseValue);
					}
					bConverted = true;
				}
			} catch (Exception ex) {
				ThreadHelper.LogException(ex);
			}
			return bConverted;
		}

		/// <summary>
		/// True for both the automatic and the manual DDE field type; null gives false.
		/// </summary>
		private bool IsFieldDDE(object oField) {
			if (oField != null) {
				Word.WdFieldType fieldType = getFieldType(oField);
				return fieldType == Word.WdFieldType.wdFieldDDEAuto || fieldType == Word.WdFieldType.wdFieldDDE;
			}
			return false;
		}

		/// <summary>
		/// The host version string is parsed with en-US rules, so the dot is the decimal separator.
		/// For example, '16.0' yields 16.0 even where the user's culture uses a comma.
		/// </summary>
		private double GetAppVersion() {
			CultureInfo culture = new CultureInfo("en-US");
			return Convert.ToDouble(GetBaseOfficeObject(InvokeAppGetProperty("Version")), culture);
		}

		/// <summary>
		/// Replaces the text of the current selection's range with the given value.
		/// </summary>
		private void SetTextOnPage(string sTextValue) {
			object selection = InvokeAppSelection();
			object range = InvokeRange(selection);
			InvokeSetProperty(range, "Text", sTextValue);
		}
	}
}
