/*
 * Connect is the COM add-in object that ties Word or Excel to the GM side, reached through
 * GoldMineUISystem and ThreadHelper. A family of late-bound Invoke helpers unwraps OfficeObject
 * wrappers, calls members by name through reflection on the host application, and wraps each
 * result again. Classic command-bar handlers send clicks to menu actions. The Word save event is
 * intercepted, and the SavingAlready flag, which it shares with InvokeDocSave, keeps a nested save
 * from prompting again. RefreshDDFields creates the fields combo box if it is missing and then
 * calls PopulateDDFields, which fills it with fixed entries, user variables and the database field
 * list.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Win32;
using word = Microsoft.Office.Interop.Word;
using office = Microsoft.Office.Core;

namespace RallaZa
{
	/// <summary>
	///   The object for implementing an Add-in.
	/// </summary> 
	[GuidAttribute("50A4D2E8-5E5E-4EEA-A816-821D700AE7D9"), ProgId("RallaZa.Connect")]
	public partial class Connect : IDTExtensibility2, office.IRibbonExtensibility
	{
		/// <summary>
		/// Prefixed to each section header item in the fields combo box. Field items start with ten
		/// spaces instead, so the two kinds of entry can be told apart by their first character.
		/// </summary>
		private const string HEADERSTART = "_";
		private const string GM_FIELD_COMBO = "GM_FIELD_COMBO";
		private const string REF_GM = "Refresh_GM";
		private const string EMPTYFAX = "(   )   -";

		/// <summary>
		/// Host application wrapped in an OfficeObject. Every InvokeApp* helper routes through it,
		/// so it must be set before any of them is called.
		/// </summary>
		private OfficeObject applicationObject;
		private object addInInstance;
		private office.IRibbonUI m_Ribbon;

		// Classic menu and toolbar controls
		private office.CommandBarButton btnLaunchGMButton;
		private office.CommandBarButton btnSetupButton;
		private office.CommandBarButton btnInsertGMField;
		private office.CommandBarButton btnSaveGMTemplate;
		private office.CommandBarButton btnUpdateGMTemplate;
		private office.CommandBarButton btnSaveAsLink;
		private office.CommandBarButton btnRecalc;
		private office.CommandBarButton btnAbout;
		private office.CommandBarComboBox cmbFields;
		private office.CommandBarButton btnRefreshFields;
		private office.CommandBar GMFieldsBar;
		private office.CommandBarButton btnExportExcel;
		private office.CommandBarButton btnFlat;
		private object oCBs;
		private office.CommandBars appCmdBars;
		private office.CommandBarPopup GMMenu;
		private office.CommandBar cb;

		/// <summary>
		/// Re-entrancy guard shared by app_DocumentBeforeSave and InvokeDocSave. While it is true,
		/// the before-save handler skips all of its checks and prompts.
		/// </summary>
		private bool SavingAlready;
		/// <summary>
		/// Toggled by btnFlat_Click. The button caption shows its current state.
		/// </summary>
		private bool bFlatText;

		/// <summary>
		/// ANSI imports of the Win32 profile readers. Strings are marshalled as single-byte text,
		/// which is why ReadIni decodes the buffer with an ASCII encoding.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "GetPrivateProfileIntA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern int GetPrivateProfileInt(string lpApplicationname, string lpKeyName, int nDefault, string lpFileName);

		[DllImport("kernel32", EntryPoint = "GetPrivateProfileStringA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern int GetPrivateProfileString(string psSection, string psKey, string psDefault, byte[] psrReturn, int piBufferLen, string psFile);

		/// <summary>
		/// Reads a value from an ini file
		/// </summary>
		private string ReadIni(string sSection, string sKey, string sDefault, string sFile)
		{
			string sRet = string.Empty;
			try
			{
				// The buffer holds 640 bytes, but only 255 is passed as its size. The API
				// therefore copies at most 254 characters plus a terminator, and longer values
				// come back truncated.
				byte[] buffer = new byte[640];
				System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
				// The return value counts the copied characters without the terminating null, so
				// GetString takes exactly the value. ASCIIEncoding turns any byte above 127 into
				// '?'.
				int iLen = GetPrivateProfileString(sSection, sKey, sDefault, buffer, 255, sFile);
				sRet = encoding.GetString(buffer, 0, iLen);
			}
			catch(Exception e)
			{
				// On failure the method returns an empty string, not sDefault.
				ThreadHelper.LogException(e);
			}
			return sRet;
		}

		/// <summary>
		/// While true, RegisterInterfaces skips creating the GM objects unless the call is forced
		/// or ThreadHelper.IsGMRunning() reports true.
		/// </summary>
		private bool bIsStartingUpWord = true;
		private double OfficeVer = 11d;
		/// <summary>
		/// Boxed values kept as objects so they can be passed to COM methods that take optional or
		/// by-reference arguments.
		/// </summary>
		private object wdStory = word.WdUnits.wdStory;
		private object missing = System.Reflection.Missing.Value;
		private object FALSE = false;
		private object TRUE = true;

		public Connect()
		{
		}

        /// <summary>
        /// Sets a specified property of the given object
        /// </summary>
        /// <param name="obj">the object whose property is to be set</param>
        /// <param name="sProp">the specified property</param>
        /// <param name="val">the property's value</param>
        /// <returns>Returns the invoked object</returns>
        ///
		public object InvokeSetProperty(object obj, string sProp,object val) 
		{
			// A null target returns null without invoking anything.
			if(obj != null)
			{
				object retObj = null;
				// The check is on the runtime type name. An OfficeObject is unwrapped to its inner
				// obj, and the result is wrapped again, tagged with the property name.
				if(obj.GetType().ToString().IndexOf("OfficeObject",StringComparison.InvariantCultureIgnoreCase) > -1)
				{
					OfficeObject oo = (OfficeObject)obj;
					// BuildArgs replaces val with its inner object if val is itself an
					// OfficeObject, so COM never receives the wrapper.
					retObj = new OfficeObject(sProp,oo.obj.GetType().InvokeMember(sProp, BindingFlags.SetProperty, null, oo.obj, this.BuildArgs(new object[]{val})));
				}
				else
				{
					retObj = obj.GetType().InvokeMember(sProp, BindingFlags.SetProperty, null, obj, this.BuildArgs(new object[]{val}));
				}
				return retObj;
			}
			return null;
		}

        /// <summary>
        /// Handles whenever a document is about to be saved
        /// </summary>
        /// <param name="doc">Document to be saved</param>
        /// <param name="SaveAsUI">is it save as or not, usually false</param>
        /// <param name="Cancel">used for telling the program whether the user wants to cancel it or not</param>
        /// 
		private void app_DocumentBeforeSave(word.Document doc, ref bool SaveAsUI, ref bool Cancel)
		{
			ThreadHelper.WriteLogFileLine("in app_DocumentBeforeSave");
			
			// A save started while another is already in progress, for example from InvokeDocSave,
			// goes straight through with no prompts.
			if(!this.SavingAlready)
			{
                ThreadHelper.WriteLogFileLine("Setting Saving to true app_DocumentBeforeSave");
				this.SavingAlready = true;
				try
				{
					// Marks the document as changed before the field checks run.
					doc.Saved = false;
					// Only documents where GetFieldCount(doc, true) is above zero, and only when
					// the API can be initialised without prompting, get the template and link
					// handling below.
					if(this.GetFieldCount(doc, true) > 0 && ThreadHelper.SafeToInitGMAPISilently())
					{
						// A non-empty FormNo document variable sends the save through UpdateForm.
						// Otherwise the user is asked whether to save the document as a template.
						string sForm = this.VarRead(doc, "FormNo");
						if(!string.IsNullOrEmpty(sForm))
						{
							this.UpdateForm();
						}
						else
						{
							DialogResult dlgRes = MessageBox.Show(ThreadHelper.GetResourceText("txtSaveAsTemplateOnSave"), 
								ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
							if(dlgRes == DialogResult.Yes)
							{
								// Cancel stops Word's own save, because SaveAsGMTemplate does the
								// saving instead. Each Cancel answer below also cancels it.
								Cancel = true;
								this.SaveAsGMTemplate(null);
							}
							else
							{
								if (dlgRes == DialogResult.Cancel)
								{
									Cancel = true;
								}
								else
								{
									// The second, link prompt appears only when GM is running.
									// Otherwise GM is shut down and Word saves normally. Answering
									// No to both prompts also lets Word's own save go ahead.
									if (ThreadHelper.IsGMRunning())
									{
										dlgRes = MessageBox.Show(ThreadHelper.GetResourceText("txtSaveAsLinkOnSave"),
											ThreadHelper.SAPPTITLE, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
										if (dlgRes == DialogResult.Yes)
										{
											Cancel = true;
											this.SaveLinkDoc(null);
										}
										else
										{
											if (dlgRes == DialogResult.Cancel)
											{
												Cancel = true;
											}
										}
									}
									else
									{
										GoldMineUISystem.GMSys_GoldMineShutDown();
									}
								}
							}
						}
					}
				}
				finally
				{
                    ThreadHelper.WriteLogFileLine("Setting Saving to false app_DocumentBeforeSave");
					// Reset in finally so that an exception in the prompts does not leave later
					// saves skipping their checks.
					this.SavingAlready = false;
				}
			}
      ThreadHelper.WriteLogFileLine("leaving app_DocumentBeforeSave");
		}

        // Delegates that register the corresponding interfaces and finalization code
		private delSetGMUserName g_SetGMUserName = null;
		private delRegisterInterfaces g_RegisterInterfaces = null;
		private delGMSys_GoldMineShutDown g_GMSys_GoldMineShutdown = null;
        private delIsGMUIorSysNull g_IsGMUIorSysNull = null;

        // Watcher that watches for the shell files
		private GMWatcher GMWatch = null;
    private Thread tListenerWatch = null;

		// variable that RalraVelOffice sets to help message processing decide whether to message the main app.
		private bool bIsSubProc = false;

		private TheDDEServer myDDEServer = null;

        // list of files scheduled for deletion
		private List<string> lstFilesToDelete = null;

        /// <summary>
        /// The parameterless overload is the non-forced registration.
        /// </summary>
        private void RegisterInterfaces() 
        {
            this.RegisterInterfaces(false);
        }

        //----------------------------------------------------------------------------------
		//	Function:	RegisterToGM()
		//	Purpose:	This function registers the interfaces between the app and GM
		//	Notes:		Called EVERY TIME a connect object is instatiated.  
		//----------------------------------------------------------------------------------
        private void RegisterInterfaces(bool bForce)
		{
			// Added this to indicate that we're already disconnected
			if(!ThreadHelper.IsDisconnected)
			{
				// The open-document hooks for Word or Excel are attached before any GM object
				// work, so they are in place even when the steps below are skipped.
				ThreadHelper.WriteLogFileLine("RegisterToGM() Entry");

				// first attach to the dialog boxes
				if(ApplicationType.Word == GoldMineUISystem.AppType)
				{
					this.RegisterWordOpenDoc();
				}
				else
				{
					this.RegisterExcelOpenWS();
				}

				try
				{
					// this hack allows GoldMine Plus to start on word startup 
					// for the macros without immediately pulling in GoldMine code
					if(bForce || !this.bIsStartingUpWord || ThreadHelper.IsGMRunning())
					{ 
						// The Word flag tells SafeToInitGMAPI which host is asking.
						if(ThreadHelper.SafeToInitGMAPI(ApplicationType.Word == GoldMineUISystem.AppType))
						{
							// shuts down
							if (!GoldMineUISystem.IsGMUIorSysNull())
							{
								// Any existing GM objects are shut down first, so CreateGMObjects
								// starts from a clean state.
								GoldMineUISystem.GMSys_GoldMineShutDown();
							}

                            // we only do this for word at the moment
                            if(ApplicationType.Word == GoldMineUISystem.AppType || bForce)
                            {
                                // I'm always calling create because there's logic in there
                                // that checks for nulls and exits if not. Unless forced.
                                if (GoldMineUISystem.CreateGMObjects(bForce))
                                {
                                    // The Word merge event is registered only after
                                    // CreateGMObjects succeeds.
                                    ThreadHelper.WriteLogFileLine("Out of CreateGMObjects");

                                    GoldMineUISystem.RegisterWordMergeEvent();
                                }
                                else
                                {
                                    ThreadHelper.WriteLogFileLine("Couldn't create GM objects!!!!");
                                }
                            }
						}
					}
				} 
				catch(Exception e)
				{
					// Exceptions are logged, not rethrown, so a failed registration does not stop
					// the caller.
					ThreadHelper.WriteLogFileLine("Handled " + e.ToString());
				}

				ThreadHelper.WriteLogFileLine("RegisterToGM() Exit");
			}
		}

        /// <summary>
        /// Called when the user clicks the recalc button.
        /// </summary>
        /// <param name="Ctrl"></param>
        /// <param name="CancelDefault"></param>
        private void btnRecalc_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            this.Recalc();
        }

        private void btnExportExcel_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            this.ExcelExport(null);
        }

#region Frees resources used by the RalraVel Menus and ToolBars

		/// <summary>
		/// Deletes the classic popup menu if a reference to it is held, then drops every control
		/// reference. If Delete throws, the catch skips the nulling and all fields keep their
		/// values.
		/// </summary>
		private void deleteExcel11Menus()
		{
			try
			{
				if(null != this.GMMenu)
				{
					GMMenu.Delete();
				}

				this.btnLaunchGMButton = null;
				this.btnSetupButton = null;
				this.btnInsertGMField = null;
				this.btnSaveGMTemplate = null;
				this.btnUpdateGMTemplate = null;
				this.btnSaveAsLink = null;
				this.btnAbout = null;
				this.cmbFields = null;
				this.btnRefreshFields= null;
				this.GMFieldsBar = null;
				this.btnExportExcel = null;
				this.btnFlat = null;

				this.oCBs = null;
				this.appCmdBars = null;
				this.GMMenu = null;
				this.cb = null;
			}
			catch(Exception e)
			{
				ThreadHelper.LogException(e);
			}
		}
		private void deleteWord11Menus()
		{
			try
			{
				if(null != this.GMMenu)
				{
					GMMenu.Delete();
				}
				else
				{
					// Without a held GMMenu reference, every command bar is scanned, and any
					// control whose caption contains "GoldMine" is deleted. The loop variable cb
					// hides the field of the same name.
					this.appCmdBars = (office.CommandBars)this.GetBaseOfficeObject(this.InvokeAppGetProperty("CommandBars"));
					foreach(office.CommandBar cb in this.appCmdBars)
					{
						foreach(office.CommandBarControl control in cb.Controls)
						{
							// IndexOf(string) is a case-sensitive, culture-sensitive match, so a
							// caption with different casing is not found.
							if(control.Caption.IndexOf("GoldMine") != -1)
							{
								ThreadHelper.WriteLogFileLine("Deleting Word's Classic GoldMine Menu");

								control.Delete();
							}
						}
					}
				}

				this.btnLaunchGMButton = null;
				this.btnSetupButton = null;
				this.btnInsertGMField = null;
				this.btnSaveGMTemplate = null;
				this.btnUpdateGMTemplate = null;
				this.btnSaveAsLink = null;
				this.btnAbout = null;
				this.cmbFields = null;
				this.btnRefreshFields= null;
				this.GMFieldsBar = null;
				this.btnExportExcel = null;
				this.btnFlat = null;

				this.oCBs = null;
				this.appCmdBars = null;
				this.GMMenu = null;
				this.cb = null;
			}
			catch(Exception e)
			{
				ThreadHelper.LogException(e);
			}
		}
		#endregion

        /// <summary>
        /// Recalculates the links when a workbook is opened while GoldMine is running
        /// </summary>
		private void app_WorkbookOpen(Microsoft.Office.Interop.Excel.Workbook Wb)
		{
			// When a workbook opens, links are recalculated only if GM is running. Otherwise GM is
			// shut down.
			if (ThreadHelper.IsGMRunning())
			{
				this.Recalc();
			}
			else
			{
				GoldMineUISystem.GMSys_GoldMineShutDown();
			}
		}

        /// <summary>
        /// Adds GoldMine Button to the GoldMine menu
        /// </summary>
		private office.CommandBarButton AddButtonToGMMenu(office.CommandBar GMMenu, string sCaption, int iFaceID, bool bDivider)
		{
			office.CommandBarButton btnCmd = null;
			// Adds the button at the end of the bar; the optional Id, Parameter and Before
			// arguments are left missing. This overload shows the caption only.
			btnCmd = (office.CommandBarButton)GMMenu.Controls.Add(office.MsoControlType.msoControlButton,Type.Missing, Type.Missing,Type.Missing,Type.Missing);
			btnCmd.Caption = sCaption;
			btnCmd.FaceId = iFaceID;
			btnCmd.Style = office.MsoButtonStyle.msoButtonCaption;
			btnCmd.BeginGroup = bDivider;
			return btnCmd;
		}

        /// <summary>
        /// Adds GoldMine Button to the GoldMine menu
        /// </summary>
        private office.CommandBarButton AddButtonToGMMenu(office.CommandBarPopup GMMenu, string sCaption, int iFaceID, bool bDivider)
        {
            office.CommandBarButton btnCmd = null;
            // The popup overload adds to the popup's inner CommandBar and uses the automatic
            // button style, unlike the CommandBar overload.
            btnCmd = (office.CommandBarButton)GMMenu.CommandBar.Controls.Add(office.MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            btnCmd.Caption = sCaption;
            btnCmd.FaceId = iFaceID;
            btnCmd.Style = office.MsoButtonStyle.msoButtonAutomatic;
            btnCmd.BeginGroup = bDivider;
            return btnCmd;
        }

        /// <summary>
        /// Toggles between inserting flat text and dynamic fields
        /// </summary>
		private void btnFlat_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			// The caption is set from the new value, so after a click it names the mode now in
			// effect.
			this.bFlatText = !this.bFlatText;
			this.btnFlat.Caption = ThreadHelper.GetResourceText(this.bFlatText ? "txtFieldFlat" : "txtFieldDynamic");
		}

		private void btnAbout_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			this.onAbout(null);
		}

		private void btnSaveAsLink_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			this.SaveLinkDoc(null);
		}

		private void btnUpdateGMTemplate_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			this.UpdateGMTemplate(null);
		}

		private void btnSaveGMTemplate_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			// The warning is shown first, and the save always follows after OK.
			MessageBox.Show(ThreadHelper.GetResourceText("txtWarnSaveAsDOT"), ThreadHelper.SAPPTITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			this.SaveAsGMTemplate(null);
		}

		private void InsertGMField_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			ThreadHelper.WriteLogFileLine("Insert GMField Clicked.");
			// Passes bDelBar true, so the fields bar is deleted and rebuilt. The field list is not
			// force-re-read.
			this.RefreshDDFields(false, true);
		}

		private void SetupButton_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			this.onSetup(null);
		}

		private void LaunchGMButton_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			this.OnGM(null);
		}

        /// <summary>
        /// Re-registers with GoldMine and re-reads the field list.
        /// </summary>
		private void btnRefreshFields_Click(office.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			ThreadHelper.WriteLogFileLine("Refresh button was clicked.");
			// The order matters: GM is shut down, re-registered (forced when the DontAsk setting
			// is true), and only then is the field list re-read with bForce true. The existing bar
			// is kept.
			GoldMineUISystem.GMSys_GoldMineShutDown();
			this.RegisterInterfaces(RallaZa.Properties.Settings.Default.DontAsk);
			this.RefreshDDFields(true, false);
		}

        /// <summary>
        /// This inserts the selected field into Word at the cursor
        /// </summary>
		private void cmbFields_Change(office.CommandBarComboBox Ctrl)
		{
			// Ctrl.Text is the chosen item exactly as added, including leading padding or the
			// header prefix. The text is then reset to the prompt so the next choice raises Change
			// again.
			this.AddGMField(Ctrl.Text);
            Ctrl.Text = ThreadHelper.GetResourceText("txtChooseGMField");			
		}

        /// <summary>
        /// Called by RDFields, it recreates and repopulates the drop down.
        /// </summary>
        /// <param name="bForce">True indicates that we should force a re-read from the GoldMine data structures</param>
        /// <param name="bDelBar">True if we want to delete the existing GoldMine menu bar and re-create it.</param>
		private void RefreshDDFields(bool bForce, bool bDelBar)
		{
			if(bDelBar)
			{
				try
				{
					// Only an existing bar is hidden, deleted and released. A combo box reference
					// without a bar is left as it is.
					if(null != this.GMFieldsBar)
					{
						this.GMFieldsBar.Visible = false; // Hide it
						this.GMFieldsBar.Delete();

						// FinalReleaseComObject drops the runtime wrapper's count to zero. The
						// wrapper cannot be used afterwards, which is why the field is nulled
						// right away.
						System.Runtime.InteropServices.Marshal.FinalReleaseComObject(this.GMFieldsBar);

						this.GMFieldsBar = null;

						if(null != this.cmbFields)
						{
							System.Runtime.InteropServices.Marshal.FinalReleaseComObject(this.cmbFields);

							this.cmbFields = null;
						}
					}
				}
				catch
				{
					// Any failure during deletion just drops both references, so the check below
					// creates a fresh bar.
					this.GMFieldsBar = null;
					this.cmbFields = null;
				}
			}

			// Either reference being null triggers creation of both controls.
			if((null == this.GMFieldsBar) ||(null == this.cmbFields))
			{
				this.CreateGMFieldsControl();
			}

			if(null != this.GMFieldsBar && null != this.cmbFields)
			{
				// Clear followed by PopulateDDFields means each refresh rebuilds the whole list,
				// and no items are duplicated.
				this.GMFieldsBar.Visible = true; // Show it

				ThreadHelper.WriteLogFileLine("Clearing the field list.");
				this.cmbFields.Clear();

				this.PopulateDDFields(bForce);
				this.cmbFields.Text = ThreadHelper.GetResourceText("txtChooseGMField");
			}
			else
			{
				// If creation still left a control null, creation is tried once more here, and the
				// list is filled on a later refresh.
				this.CreateGMFieldsControl();
			}
		}

        /// <summary>
        /// Adds an item to the GoldMine fields drop down combo box.
        /// </summary>
        /// <param name="sValue"></param>
		private void AddDropDownItem(string sValue)
		{
			this.cmbFields.AddItem(sValue, Type.Missing);
		}

        /// <summary>
        /// This populates the drop down combo box with the main GoldMine fields.
        /// </summary>
        /// <param name="bForce">Indicates whether we should should force a fields re-read</param>
		private void PopulateDDFields(bool bForce)
		{
			ThreadHelper.WriteLogFileLine("Entering PopulateDDFields.");

			try
			{
				if (null != this.cmbFields)
				{
					// Ten spaces indent every field item under its header.
					string sPad = string.Empty.PadRight(10, ' ');

					AddDropDownItem(HEADERSTART + ThreadHelper.GetResourceText("txtUserDataHeader"));
					AddDropDownItem(sPad + "&UserFullName (Full User Name)");
					AddDropDownItem(sPad + "&UserName (Short User Name)");

					AddDropDownItem(HEADERSTART + ThreadHelper.GetResourceText("txtContacDataHeader"));
					AddDropDownItem(sPad + "&Company (Company)");
					AddDropDownItem(sPad + "&Contact (Contact)");
					AddDropDownItem(sPad + "&FirstName (First Name)");
					AddDropDownItem(sPad + "&LastName (Last Name)");
					AddDropDownItem(sPad + "&LastFirstName (Last Name, First Name)");
					AddDropDownItem(sPad + "&Secr (Secretary/Alternate Contact)");
					AddDropDownItem(sPad + "&Phone1 (Phone 1)");
					AddDropDownItem(sPad + "&Ext1 (Phone 1 Extension)");
					AddDropDownItem(sPad + "&Phone2 (Phone 2)");
					AddDropDownItem(sPad + "&Ext2 (Phone 2 Extension)");
					AddDropDownItem(sPad + "&Phone3 (Phone 3)");
					AddDropDownItem(sPad + "&Ext4 (Phone 3 Extension)");
					AddDropDownItem(sPad + "&Fax (Fax)");
					AddDropDownItem(sPad + "&Ext3 (Fax Extension)");
					AddDropDownItem(sPad + "&Dear (Dear)");
					AddDropDownItem(sPad + "&Title (Title)");
					AddDropDownItem(sPad + "&EmailAddress (Email Address)");
					AddDropDownItem(sPad + "&Website (Web Site)");

					AddDropDownItem(HEADERSTART + ThreadHelper.GetResourceText("txtAddressHeader"));
					// The combined name and address items are offered only in Word.
					if (GoldMineUISystem.AppType == ApplicationType.Word)
					{
						AddDropDownItem(sPad + "&NameAddress (Name and Address Lines)");
						AddDropDownItem(sPad + "&NameTitleAddress (Name, Title and Address Lines)");
						AddDropDownItem(sPad + "&FullAddress (Full Address)");
					}
					AddDropDownItem(sPad + "&Address1 (First address line)");
					AddDropDownItem(sPad + "&Address2 (2nd address line)");
					AddDropDownItem(sPad + "&Address3 (3rd address line)");
					AddDropDownItem(sPad + "&City (City)");
					AddDropDownItem(sPad + "&CityStateZip (All 3 in 1)");
					AddDropDownItem(sPad + "&State (State/Province)");
					AddDropDownItem(sPad + "&Zip (Postal code)");
					AddDropDownItem(sPad + "&Country (Country)");

					AddDropDownItem(HEADERSTART + ThreadHelper.GetResourceText("txtGMParamsHeader"));
					AddDropDownItem(sPad + "&CommonDir (GoldMine Common Directory)");
					AddDropDownItem(sPad + "&GoldDir (GoldMine Gold Directory)");
					AddDropDownItem(sPad + "&SysDir (GoldMine System Directory");
					AddDropDownItem(sPad + "&LicUsers (License)");
					AddDropDownItem(sPad + "&SerialNo (GoldMine Serial Number)");
					AddDropDownItem(sPad + "&Version (GoldMine Version)");
					if (GoldMineUISystem.AppType == ApplicationType.Word)
					{
						AddDropDownItem(sPad + "&Signature (Signature bitmap)");
					}

					// User variables are listed only when the API is safe to start and GM is
					// running. In the else branch GM is shut down.
					if (ThreadHelper.SafeToInitGMAPI(GoldMineUISystem.AppType == ApplicationType.Word) && ThreadHelper.IsGMRunning())
					{
						GoldMineUISystem.RegisterWordMergeEvent();
						GoldMineUISystem.setGMUserName(true);
						HybridDictionary dic = GoldMineUISystem.GetUserVarVariables(GoldMineUISystem.gsUserName);
						if (dic.Count > 0)
						{
							this.AddDropDownItem(HEADERSTART + ThreadHelper.GetResourceText("txtUserVarsHeader"));
							foreach (System.Collections.DictionaryEntry de in dic)
							{
								// TemplateFolder and ForceFilename are compared case-insensitively
								// and left out of the list.
								if (!de.Key.ToString().Equals("TemplateFolder", System.StringComparison.InvariantCultureIgnoreCase) &&
									!de.Key.ToString().Equals("ForceFilename", System.StringComparison.InvariantCultureIgnoreCase))
								{
									AddDropDownItem(sPad + "&User_Var." + de.Key.ToString());
								}
							}
						}
					}
					else
					{
						GoldMineUISystem.GMSys_GoldMineShutDown();
					}

					// Runs in both branches above, with bForce passed through. The database
					// section is added only if FieldList ends up with at least one entry.
					GoldMineUISystem.ReadGMFieldsOneWayOrAnother(bForce);
					
					if (GoldMineUISystem.FieldList.Count > 0)
					{
						this.AddDropDownItem(HEADERSTART + ThreadHelper.GetResourceText("txtDBFieldsHeader"));
						foreach (GMField gmf in GoldMineUISystem.FieldList)
						{
							// Fields named NOTES, in any casing, are left out. Any other field
							// with sDB "A", sName "B" and description "C" becomes ten spaces
							// followed by "A->B (C)". An empty description drops the bracketed
							// part.
							if (!gmf.sName.Equals("NOTES", System.StringComparison.InvariantCultureIgnoreCase))
							{
                                string sTmp = sPad;
								sTmp += gmf.sDB + "->" + gmf.sName;
								
								if(!string.IsNullOrEmpty(gmf.sDescription))
								{
									sTmp += " (" + gmf.sDescription + ")";
								}
								this.AddDropDownItem(sTmp);
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				ThreadHelper.LogException(e);
			}

			ThreadHelper.WriteLogFileLine("Exiting PopulateDDFields.");
		}

		#region helpers

		/// <summary>
		/// Unwraps nested OfficeObject wrappers in a loop until a raw object remains. Null stays
		/// null.
		/// </summary>
		public object GetBaseOfficeObject(object obj)
		{
			while(obj != null && obj.GetType().ToString().IndexOf("OfficeObject",StringComparison.InvariantCultureIgnoreCase) > -1)
			{
				OfficeObject oo = (OfficeObject)obj;
				obj = oo.obj;
			}
			return obj;
		}

        /// <summary>
        /// Returns a list of objects built from an OfficeObject list.
        /// </summary>
        /// <param name="oCheck"></param>
        /// <returns></returns>
		public object[] BuildArgs(object[] oCheck)
		{
			// A null array gives null. Otherwise the result has the same length and order, with
			// each OfficeObject replaced by its inner obj.
			if(oCheck != null)
			{
				object[] oList = new object[oCheck.Length];
				int iPos = -1;
				foreach(object o in oCheck)
				{
					iPos++;
				
					// This type-name check is case-sensitive, unlike the checks in the Invoke
					// methods.
					if(o.GetType().ToString().IndexOf("OfficeObject") == -1)
					{
						oList[iPos] = o;
						continue;
					}
					
					OfficeObject oo = (OfficeObject)o;
					oList[iPos] = oo.obj;
					continue;
				}
				return oList;
			}
			return null;
		}

		public object InvokeBookMarks(object obj)
		{
			return this.InvokeGetProperty(obj, "Bookmarks");
		}

		/// <summary>
		/// A TargetInvocationException, raised when the called member itself fails, is swallowed
		/// and null is returned. Other exceptions are logged and also give null.
		/// </summary>
		public object InvokeAdd(object obj, object[] args)
		{
			object oRet = null;
			try
			{
				oRet= InvokeMethod(obj, "Add", args);
			}
			catch(System.Reflection.TargetInvocationException)
			{
			}
			catch(Exception ex)
			{
				ThreadHelper.LogException(ex);
			}
			return oRet;
		}

		public bool InvokeExists(object obj)
		{
			// Unwraps the OfficeObject returned by InvokeGetProperty before converting to bool.
			return System.Convert.ToBoolean(this.GetBaseOfficeObject(this.InvokeGetProperty(obj, "Exists")));
		}
		
        /// <summary>
        /// Invokes a given property based on the specified object
        /// </summary>
        /// <param name="obj">The object containing the property</param>
        /// <param name="sProp">The specified property</param>
        /// <returns></returns>
		public object InvokeGetProperty(object obj, string sProp) 
		{
			if(obj != null)
			{
				object retObj = null;
				if(obj.GetType().ToString().IndexOf("OfficeObject",StringComparison.InvariantCultureIgnoreCase) > -1)
				{
					OfficeObject oo = (OfficeObject)obj;
					// The result comes back wrapped in an OfficeObject named after the property,
					// so callers need GetBaseOfficeObject to reach the value.
					retObj = new OfficeObject(sProp,oo.obj.GetType().InvokeMember(sProp, BindingFlags.GetProperty, null, oo.obj, null));
				}
				else
				{
					retObj = obj.GetType().InvokeMember(sProp, BindingFlags.GetProperty, null, obj, null);
				}
				return retObj;
			}
			return null;
		}

        /// <summary>
        /// Invokes a given property based on the specified object
        /// </summary>
        /// <param name="obj">The object containing the property</param>
        /// <param name="sProp">The specified property</param>
        /// <param name="args">Arguments</param>
        /// <returns></returns>
		public object InvokeGetProperty(object obj, string sProp, object[] args) 
		{
			if(obj != null)
			{
				object retObj = null;
				if(obj.GetType().ToString().IndexOf("OfficeObject",StringComparison.InvariantCultureIgnoreCase) > -1)
				{
					OfficeObject oo = (OfficeObject)obj;
					// Overload for indexed properties. Its arguments pass through BuildArgs first.
					retObj = new OfficeObject(sProp,oo.obj.GetType().InvokeMember(sProp, BindingFlags.GetProperty, null, oo.obj, this.BuildArgs(args)));
				}
				else
				{
					retObj = obj.GetType().InvokeMember(sProp, BindingFlags.GetProperty, null, obj, this.BuildArgs(args));
				}
				return retObj;
			}
			return null;
		}

		public void InvokeSelect(object obj)
		{
			this.InvokeMethod(obj, "Select", null);
		}

		public void InvokeShapeSelect(object Shape)
		{
			// Shape.Select takes an optional argument, so Type.Missing is passed in its place.
			this.InvokeMethod(Shape, "Select", new object[]{Type.Missing});
		}

		public object InvokeShapes(object obj)
		{
			return this.InvokeGetProperty(obj, "Shapes");
		}

        /// <summary>
        /// Invokes a given method on the specified object
        /// </summary>
        /// <param name="obj">The object containing the method</param>
        /// <param name="sMethod">The specified method</param>
        /// <param name="args">Arguments</param>
        /// <returns></returns>
		public object InvokeMethod(object obj, string sMethod, object[] args)
		{
			if(obj != null)
			{
				object retObj = null;
				if(obj.GetType().ToString().IndexOf("OfficeObject",StringComparison.InvariantCultureIgnoreCase) > -1)
				{
					OfficeObject oo = (OfficeObject)obj;
					// As with properties, a method result is wrapped in an OfficeObject named
					// after the method.
					retObj = new OfficeObject(sMethod,oo.obj.GetType().InvokeMember(sMethod, BindingFlags.InvokeMethod, null, oo.obj, this.BuildArgs(args)));
				}
				else
				{
					retObj = obj.GetType().InvokeMember(sMethod, BindingFlags.InvokeMethod, null, obj, this.BuildArgs(args));
				}
				return retObj;
			}
			return null;
		}

		public void InvokeDocSave(object ActiveDocument)
		{
			//Save doc, on certain os's wdBeforeDocumentSave_Event does not fire.
			bool bSavedAlready = this.SavingAlready;
			// Sets the guard so that app_DocumentBeforeSave, if it fires during Save, skips its
			// prompts. The finally block restores the earlier value. From false it goes to true,
			// then back to false; from true it stays true.
			try
			{
				if (!this.SavingAlready)
				{
					ThreadHelper.WriteLogFileLine("Setting Saving to true InvokeDocSave");
					this.SavingAlready = true;
				}

				this.InvokeMethod(ActiveDocument, "Save", null);
			}
			finally
			{
				if (!bSavedAlready)
				{
					ThreadHelper.WriteLogFileLine("Setting Saving to false InvokeDocSave");
				}
				this.SavingAlready = bSavedAlready;
			}
		}

		public object InvokeItem(object obj, object item)
		{
			object oRet = null;
			object[] args = new object[]{item};
			try
			{
				// Tries Item as a method first and falls back to an indexed Item property. In the
				// fallback a TargetInvocationException is silent, other exceptions are logged, and
				// null is returned.
				oRet= InvokeMethod(obj, "Item", args);
			}
			catch
			{
				try
				{
					oRet= InvokeGetProperty(obj, "Item", args);
				}
				catch(System.Reflection.TargetInvocationException)
				{
				}
				catch(Exception ex)
				{
					ThreadHelper.LogException(ex);
				}
			}
			return oRet;
		}
		
        /// <summary>
        /// Returns the Count property of the given object, or 0 if it has none
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
		public int InvokeCount(object obj)
		{
			// A null target or a missing Count value gives 0.
			object count = this.GetBaseOfficeObject(this.InvokeGetProperty(obj, "Count"));

			if(count != null)
			{
				return System.Convert.ToInt32(count);
			}

			return 0;
		}

		public object InvokeAppGetProperty(string sProperty)
		{
			// The InvokeApp* helpers all target applicationObject, so their results come back
			// wrapped in OfficeObject.
			return this.InvokeGetProperty(this.applicationObject,sProperty);
		}

		public void InvokeStatusBarText(string sMessage)
		{
			this.InvokeAppSetProperty("StatusBar",sMessage);
		}
		public object InvokeAppSetProperty(string sProperty, object sVal)
		{
			return this.InvokeSetProperty(this.applicationObject,sProperty,sVal);
		}
		public object InvokeAppMethod(string sMethod, object[] args)
		{
			return this.InvokeMethod(this.applicationObject,sMethod,args);
		}

		public object InvokeAppSelection()
		{
			return this.InvokeAppGetProperty("Selection");
		}

		public object InvokeRange(object obj)
		{
			return this.InvokeGetProperty(obj, "Range");
		}

		public object InvokeFields(object obj)
		{
			return this.InvokeGetProperty(obj, "Fields");
		}

		public object InvokeAppSelectionRangeFields()
		{
			// Chains Selection, then Range, then Fields. Each step returns null when the previous
			// one did, so a null application gives null.
			return this.InvokeFields(this.InvokeRange(this.InvokeAppSelection()));
		}

		public bool DocSaved(object ActiveDocument)
		{
			// Reads the document's Saved flag and unwraps it before converting to bool.
			return System.Convert.ToBoolean(this.GetBaseOfficeObject(this.InvokeGetProperty(ActiveDocument, "Saved")));
		}
		#endregion
    }
}
