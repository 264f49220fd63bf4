/*
 * Preferences dialog that loads stored user settings into its controls, detects unsaved edits and
 * writes them back to Settings.Default on save. frmPrefs_Load fills the controls from the
 * settings, and HasChanged compares each control against the stored value. btnSave_Click checks
 * the input, stores the values and closes. btnClose_Click and frmPrefs_FormClosing share the two
 * flags bClosing and bAlreadyAskedAboutClosing, so that closing asks about unsaved changes once
 * and Close() is not called again while the form is already closing. IsWord must be set before the
 * form loads, because it chooses which groups are shown and which settings count as changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RallaZa.Properties;

namespace RallaZa
{
	public class frmPrefs : System.Windows.Forms.Form
	{
		/// <summary>
		/// Set once the user has answered the unsaved-changes prompt, so the FormClosing pass that
		/// follows a save or a "No" closes without asking again.
		/// </summary>
		private bool bAlreadyAskedAboutClosing;
		/// <summary>
		/// True while a FormClosing event is being handled, so the click handlers skip calling
		/// Close() again from inside that event.
		/// </summary>
		private bool bClosing;

		private System.ComponentModel.IContainer components;

		// Document Conversion Prefs
		public CheckBox chkDontAskMeAgain;

		// Merge Prefs
		private CheckBox chkPromptGroupMergeDestination;

		private GroupBox grpFax;
		private CheckBox chkFaxFine;
		private CheckBox chkFaxShowSend;
		private Label txtPrefsFaxMacro;
		private ComboBox cmbFaxMacro;
		private Label txtPrefsFaxProvider;
		private ComboBox cmbFaxMethod;

		// File Location Prefs
		private FolderBrowserDialog folderBrowserDialog1;

		// File Location Prefs
		private GroupBox grpFileLocation;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.TextBox txtUsePath;
		private System.Windows.Forms.RadioButton rdUseOther;
		private System.Windows.Forms.RadioButton rdUseWord;
		private System.Windows.Forms.RadioButton rdUseGM;

		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Button btnAbout;

		// Documents Linked to GoldMine vs. Normal Document
		private System.Windows.Forms.Label lblSaveLocDesc;
		private GroupBox grpMergePrefs;
		private GroupBox grpAutoLogin;
		private Label lblGMAutoDesc;

		// Creds for GoldMine
		public TextBox txtPass;
		private Label lblGMPass;
		public TextBox txtUser;
		private Label lblGMUser;
		private GroupBox gbDDESettings;
		private System.Windows.Forms.CheckBox cbUseDDE;
		private Label lblDDEExplainer;
		private Panel pnlButtons;

		// Excel macros...
		private GroupBox grpBoxMissing;
		private Label lblInvalidMissing;
		private TextBox txtInvalidExcel;

		/// <summary>
		/// Read in frmPrefs_Load and HasChanged, so it must be set before the form is shown.
		/// </summary>
		public bool IsWord = true;

		public frmPrefs()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		

		private void frmPrefs_Load(object sender, System.EventArgs e)
		{
			// When IsWord is false, the fax, merge and DDE groups are hidden, the button panel
			// takes the merge group's place and the missing-data group takes the fax group's
			// place. The form then shrinks from 512 to 375 pixels high.
			if (!IsWord)
			{
				grpFax.Visible = false;
				pnlButtons.Location = grpMergePrefs.Location;
				grpMergePrefs.Visible = false;
				gbDDESettings.Visible = false;
				grpBoxMissing.Visible = true;
				grpBoxMissing.Location = grpFax.Location;
				this.Size = new Size(537, 375);

			}
			else
			{
				this.Size = new Size(537, 512);
			}

			this.Text = ThreadHelper.GetResourceText("txtPrefsTitle");
			this.chkPromptGroupMergeDestination.Text = ThreadHelper.GetResourceText("txtPrefsPromptDest");
			this.grpFax.Text = ThreadHelper.GetResourceText("txtPrefsGrpFax");
			this.txtPrefsFaxProvider.Text = ThreadHelper.GetResourceText("txtPrefsFaxProvider");
			this.txtPrefsFaxMacro.Text = ThreadHelper.GetResourceText("txtPrefsFaxMacro");
			this.chkFaxShowSend.Text = ThreadHelper.GetResourceText("chkFaxShowSend");
			this.chkFaxFine.Text = ThreadHelper.GetResourceText("chkFaxFine");
			this.grpFileLocation.Text = ThreadHelper.GetResourceText("grpFileLocation");
			this.rdUseGM.Text = ThreadHelper.GetResourceText("rdUseGM");
			this.rdUseWord.Text = ThreadHelper.GetResourceText("rdUseWord");
			this.rdUseOther.Text = ThreadHelper.GetResourceText("rdUseOther");
			this.btnSave.Text = ThreadHelper.GetResourceText("txtSave");
			this.btnClose.Text = ThreadHelper.GetResourceText("txtClose");
			this.lblSaveLocDesc.Text = ThreadHelper.GetResourceText("lblSaveLocDesc");
			// The localized "none" entry is the first fax provider item. It also stands for an
			// empty stored FaxMethod (see below and HasChanged).
			this.cmbFaxMethod.Items.Add(ThreadHelper.GetResourceText("txtNone"));
			this.btnAbout.Text = ThreadHelper.GetResourceText("btnAbout");
			this.grpMergePrefs.Text = ThreadHelper.GetResourceText("grpMergePrefs");
			this.lblGMUser.Text = ThreadHelper.GetResourceText("txtUser");
			this.lblGMPass.Text = ThreadHelper.GetResourceText("txtPassword");
			this.chkDontAskMeAgain.Text = ThreadHelper.GetResourceText("txtFrmStartGMChkBoxDontAsk");
			this.grpAutoLogin.Text = ThreadHelper.GetResourceText("grpAutoLogin");
			this.lblGMAutoDesc.Text = ThreadHelper.GetResourceText("lblGMAutoDesc");
			this.gbDDESettings.Text = ThreadHelper.GetResourceText("gbDDESettings");
			this.lblDDEExplainer.Text = ThreadHelper.GetResourceText("txtDDESettings");
			this.cbUseDDE.Text = ThreadHelper.GetResourceText("chkUseDDE");
			this.grpBoxMissing.Text = ThreadHelper.GetResourceText("grpBoxMissing");
			this.lblInvalidMissing.Text = ThreadHelper.GetResourceText("lblInvalidMissing");
			

			cmbFaxMethod.Items.Add("OmniRush");
			cmbFaxMethod.Items.Add("FaxRush");
			cmbFaxMethod.Items.Add("WinFax");
			cmbFaxMethod.Items.Add("RightFax");
			cmbFaxMethod.Items.Add("DelFax");
			cmbFaxMethod.Items.Add("ZetaFax");

			cmbFaxMacro.Items.Add("&Fax");
			cmbFaxMacro.Items.Add("&DialFax");

			// Setting Checked here raises chkDontAskMeAgain_CheckedChanged when the value differs
			// from the designer's unchecked default.
			chkDontAskMeAgain.Checked = Settings.Default.DontAsk;

			if (chkDontAskMeAgain.Checked)
			{
				txtUser.Text = ThreadHelper.Decrypt(Settings.Default.GMUser);
				// The padding is removed again by Trim, so the box gets the decrypted password
				// with surrounding spaces dropped; for example "abc" becomes "abc     " and then
				// "abc".
				txtPass.Text = ThreadHelper.Decrypt(Settings.Default.GMPassword).PadRight(8).Trim();
			}

			txtUser.Enabled = chkDontAskMeAgain.Checked;
			txtPass.Enabled = chkDontAskMeAgain.Checked;

			chkPromptGroupMergeDestination.Checked = Settings.Default.PromptGroupMerge;

			// A null or empty stored provider shows as the localized "none" text.
			cmbFaxMethod.Text = (Settings.Default.FaxMethod != null && Settings.Default.FaxMethod != String.Empty
				? Settings.Default.FaxMethod : cmbFaxMethod.Text = ThreadHelper.GetResourceText("txtNone"));
			cmbFaxMacro.Text = Settings.Default.FaxNumberMacro;

			chkFaxFine.Checked = Settings.Default.FaxUseFine;
			chkFaxShowSend.Checked = Settings.Default.FaxShowSend;

			// Index 0, 1 or 2 selects the button; any other stored value leaves all three
			// unchecked.
			rdUseGM.Checked = Settings.Default.FileLocIndex == 0;
			rdUseWord.Checked = Settings.Default.FileLocIndex == 1;
			rdUseOther.Checked = Settings.Default.FileLocIndex == 2;

			if (rdUseOther.Checked)
			{
				txtUsePath.Text = Settings.Default.FileLocation;
			}

			this.cbUseDDE.Checked = Settings.Default.UseDDE;

			this.txtInvalidExcel.Text = Settings.Default.ExcelInvalidData;

			this.btnAbout.Focus();
		}

		/// <summary>
		/// Compares every control with its stored setting and returns true if any differs.
		/// </summary>
		private bool HasChanged()
		{
			bool settingsChanged = false;

			if (this.cbUseDDE.Checked != Settings.Default.UseDDE)
			{
				settingsChanged = true;
			}

			if (chkDontAskMeAgain.Checked != Settings.Default.DontAsk)
			{
				settingsChanged = true;
			}

			// The user name is compared ignoring case and surrounding spaces. Credentials only
			// count while auto-login is checked, so unchecking it is caught by the DontAsk
			// comparison above instead.
			if (txtUser.Text.ToUpper().Trim() != ThreadHelper.Decrypt(Settings.Default.GMUser).ToUpper().Trim()
				&& chkDontAskMeAgain.Checked)
			{
				settingsChanged = true;
			}

			// The missing-data text only matters when IsWord is false, where its group is visible.
			if (txtInvalidExcel.Text.Trim() != Settings.Default.ExcelInvalidData.Trim() &&
				!this.IsWord)
			{
				settingsChanged = true;
			}

			if (txtPass.Text.Trim() != ThreadHelper.Decrypt(Settings.Default.GMPassword).Trim()
				&& chkDontAskMeAgain.Checked)
			{
				settingsChanged = true;
			}

			if (chkPromptGroupMergeDestination.Checked != Settings.Default.PromptGroupMerge)
			{
				settingsChanged = true;
			}

			// "None" in the box against a null or empty stored provider is not a change. For
			// example, stored "" and box "none" leads to no change, while stored "WinFax" and box
			// "none" leads to a change.
			if (cmbFaxMethod.Text != Settings.Default.FaxMethod)
			{
				if (cmbFaxMethod.Text == ThreadHelper.GetResourceText("txtNone"))
				{
					if (Settings.Default.FaxMethod != null && Settings.Default.FaxMethod != String.Empty)
					{
						settingsChanged = true;
					}
				}
				else
				{
					settingsChanged = true;
				}
			}

			if (cmbFaxMacro.Text != Settings.Default.FaxNumberMacro)
			{
				settingsChanged = true;
			}

			if (chkFaxFine.Checked != Settings.Default.FaxUseFine)
			{
				settingsChanged = true;
			}

			if (chkFaxShowSend.Checked != Settings.Default.FaxShowSend)
			{
				settingsChanged = true;
			}

			// Only the checked button's index is compared. The custom path is compared below only
			// for the third button.
			if (rdUseGM.Checked && Settings.Default.FileLocIndex != 0)
			{
				settingsChanged = true;
			}
			else if (rdUseWord.Checked && Settings.Default.FileLocIndex != 1)
			{
				settingsChanged = true;
			}
			else if (rdUseOther.Checked && Settings.Default.FileLocIndex != 2)
			{
				settingsChanged = true;
			}

			if (rdUseOther.Checked && txtUsePath.Text != Settings.Default.FileLocation)
			{
				settingsChanged = true;
			}

			return settingsChanged;
		}

		/// <summary>
		/// If there are changes and the user answers Yes, the handler saves through btnSave_Click.
		/// That call closes the form, and the resulting FormClosing pass skips the prompt because
		/// the flag is already set. Answering No sets the flag and closes without saving.
		/// </summary>
		private void btnClose_Click(object sender, System.EventArgs e)
		{
			if (!bAlreadyAskedAboutClosing && HasChanged())
			{
				if (DialogResult.Yes == MessageBox.Show(ThreadHelper.GetResourceText("txtSettingsChangedSave"), 
					this.Text, MessageBoxButtons.YesNo))
				{
					bAlreadyAskedAboutClosing = true;
					btnSave_Click(sender, e);
					// A rejected save leaves the changes unsaved: the form stays open with them,
					// and closing asks again.
					if (HasChanged())
					{
						bAlreadyAskedAboutClosing = false;
						// Only when invoked from frmPrefs_FormClosing can the close be cancelled.
						// bClosing is reset so later clicks may call Close() again.
						if (e is FormClosingEventArgs)
						{
							((FormClosingEventArgs)e).Cancel = true;
							bClosing = false;
						}
					}
					return;
				}
			}
			bAlreadyAskedAboutClosing = true;

			if (!bClosing)
			{
				Close();
			}
		}

		/// <summary>
		/// When validation fails, the handler returns without closing, so HasChanged still reports
		/// the edits to btnClose_Click.
		/// </summary>
		private void btnSave_Click(object sender, System.EventArgs e)
		{
			// Save only if there are changes to save
			if (HasChanged())
			{
				// Auto-login needs a user name; the password may be empty.
				if (chkDontAskMeAgain.Checked && String.IsNullOrEmpty(txtUser.Text))
				{
					MessageBox.Show(ThreadHelper.GetResourceText("txtAutoLoginMissing"), 
						this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					txtUser.Focus();
					return;
				}

				if (rdUseOther.Checked)
				{
					// A custom location must name an existing directory. Empty text or a missing
					// folder keeps the form open with the path selected.
					if (String.IsNullOrEmpty(txtUsePath.Text) || !System.IO.Directory.Exists(txtUsePath.Text))
					{
						MessageBox.Show(ThreadHelper.GetResourceText("txtCustomPathInvalid"), this.Text,
							MessageBoxButtons.OK, MessageBoxIcon.Hand);
						txtUsePath.Focus();
						txtUsePath.SelectAll();
						return;
					}
				}

				Settings.Default.UseDDE = this.cbUseDDE.Checked;

				Settings.Default.DontAsk = chkDontAskMeAgain.Checked;

				if (Settings.Default.DontAsk)
				{
					// Stored encrypted. When auto-login is off, both credentials are cleared
					// rather than kept.
					Settings.Default.GMUser = ThreadHelper.Encrypt(txtUser.Text);
					Settings.Default.GMPassword = ThreadHelper.Encrypt(txtPass.Text.Trim());
				}
				else
				{
					Settings.Default.GMUser = String.Empty;
					Settings.Default.GMPassword = String.Empty;
				}

				Settings.Default.PromptGroupMerge = chkPromptGroupMergeDestination.Checked;

				// When "none" is chosen, the localized text itself is stored, which Load and
				// HasChanged then treat as a non-empty provider.
				Settings.Default.FaxMethod = cmbFaxMethod.Text;

				Settings.Default.FaxNumberMacro = cmbFaxMacro.Text;

				Settings.Default.FaxUseFine = chkFaxFine.Checked;

				Settings.Default.FaxShowSend = chkFaxShowSend.Checked;

				if (rdUseGM.Checked)
				{
					Settings.Default.FileLocIndex = 0;
					// Only the custom option keeps a path; the other two clear it.
					Settings.Default.FileLocation = String.Empty;
				}
				else if (rdUseWord.Checked)
				{
					Settings.Default.FileLocIndex = 1;
					Settings.Default.FileLocation = String.Empty;
				}
				else if (rdUseOther.Checked)
				{
					Settings.Default.FileLocIndex = 2;
					Settings.Default.FileLocation = txtUsePath.Text;
				}

				Settings.Default.ExcelInvalidData = this.txtInvalidExcel.Text.Trim();

				// Persists all values written above in one call.
				Settings.Default.Save();
			}

			// Always close and quit
			if (!bClosing)
			{
				Close();
			}
		}

		private void btnAbout_Click(object sender, System.EventArgs e)
		{
			// Shown modally with this form as owner and disposed once it returns.
			AboutBox1 ab = new AboutBox1();
			// Show our About Box as a dialog of this form
			ab.ShowDialog(this);
			ab.Dispose();
			ab = null;
		}

		private void frmPrefs_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Marks the close as in progress before reusing the Close button logic, which may
			// cancel it through e.
			bClosing = true;
			btnClose_Click(sender, e);
		}

		/// <summary>
		/// Unchecking clears the fields, so re-checking starts blank instead of restoring the
		/// loaded credentials.
		/// </summary>
		private void chkDontAskMeAgain_CheckedChanged(object sender, System.EventArgs e)
		{
			txtUser.Enabled = chkDontAskMeAgain.Checked;
			txtPass.Enabled = chkDontAskMeAgain.Checked;

			if (!chkDontAskMeAgain.Checked)
			{
				txtUser.Text = String.Empty;
				txtPass.Text = String.Empty;
			}
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			DialogResult r;
			// The path box changes only when the user confirms a folder with OK.
			r = folderBrowserDialog1.ShowDialog(this);
			if (r == DialogResult.OK)
			{
				txtUsePath.Text = folderBrowserDialog1.SelectedPath;
			}
		}

		/// <summary>
		/// Disposes the components container created by the designer, then the form itself.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the controls with default texts, which frmPrefs_Load replaces with resource
		/// strings. Its positions for grpFax and grpMergePrefs are reused by Load when IsWord is
		/// false. The designer sets the user box limit to 8 characters and the password box limit
		/// to 15.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPrefs));
			this.chkPromptGroupMergeDestination = new System.Windows.Forms.CheckBox();
			this.grpFax = new System.Windows.Forms.GroupBox();
			this.chkFaxFine = new System.Windows.Forms.CheckBox();
			this.chkFaxShowSend = new System.Windows.Forms.CheckBox();
			this.txtPrefsFaxMacro = new System.Windows.Forms.Label();
			this.cmbFaxMacro = new System.Windows.Forms.ComboBox();
			this.txtPrefsFaxProvider = new System.Windows.Forms.Label();
			this.cmbFaxMethod = new System.Windows.Forms.ComboBox();
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.grpFileLocation = new System.Windows.Forms.GroupBox();
			this.lblSaveLocDesc = new System.Windows.Forms.Label();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.txtUsePath = new System.Windows.Forms.TextBox();
			this.rdUseOther = new System.Windows.Forms.RadioButton();
			this.rdUseWord = new System.Windows.Forms.RadioButton();
			this.rdUseGM = new System.Windows.Forms.RadioButton();
			this.btnSave = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnAbout = new System.Windows.Forms.Button();
			this.grpMergePrefs = new System.Windows.Forms.GroupBox();
			this.grpAutoLogin = new System.Windows.Forms.GroupBox();
			this.txtPass = new System.Windows.Forms.TextBox();
			this.lblGMPass = new System.Windows.Forms.Label();
			this.txtUser = new System.Windows.Forms.TextBox();
			this.lblGMUser = new System.Windows.Forms.Label();
			this.chkDontAskMeAgain = new System.Windows.Forms.CheckBox();
			this.lblGMAutoDesc = new System.Windows.Forms.Label();
			this.gbDDESettings = new System.Windows.Forms.GroupBox();
			this.lblDDEExplainer = new System.Windows.Forms.Label();
			this.cbUseDDE = new System.Windows.Forms.CheckBox();
			this.pnlButtons = new System.Windows.Forms.Panel();
			this.grpBoxMissing = new System.Windows.Forms.GroupBox();
			this.txtInvalidExcel = new System.Windows.Forms.TextBox();
			this.lblInvalidMissing = new System.Windows.Forms.Label();
			this.grpFax.SuspendLayout();
			this.grpFileLocation.SuspendLayout();
			this.grpMergePrefs.SuspendLayout();
			this.grpAutoLogin.SuspendLayout();
			this.gbDDESettings.SuspendLayout();
			this.pnlButtons.SuspendLayout();
			this.grpBoxMissing.SuspendLayout();
			this.SuspendLayout();
			// 
			// chkPromptGroupMergeDestination
			// 
			this.chkPromptGroupMergeDestination.Location = new System.Drawing.Point(18, 19);
			this.chkPromptGroupMergeDestination.Name = "chkPromptGroupMergeDestination";
			this.chkPromptGroupMergeDestination.Size = new System.Drawing.Size(481, 17);
			this.chkPromptGroupMergeDestination.TabIndex = 13;
			this.chkPromptGroupMergeDestination.Text = "Prompt for group merge destination.";
			this.chkPromptGroupMergeDestination.UseVisualStyleBackColor = true;
			// 
			// grpFax
			// 
			this.grpFax.Controls.Add(this.chkFaxFine);
			this.grpFax.Controls.Add(this.chkFaxShowSend);
			this.grpFax.Controls.Add(this.txtPrefsFaxMacro);
			this.grpFax.Controls.Add(this.cmbFaxMacro);
			this.grpFax.Controls.Add(this.txtPrefsFaxProvider);
			this.grpFax.Controls.Add(this.cmbFaxMethod);
			this.grpFax.Location = new System.Drawing.Point(12, 224);
			this.grpFax.Name = "grpFax";
			this.grpFax.Size = new System.Drawing.Size(511, 86);
			this.grpFax.TabIndex = 23;
			this.grpFax.TabStop = false;
			this.grpFax.Text = "Fax Method";
			// 
			// chkFaxFine
			// 
			this.chkFaxFine.Location = new System.Drawing.Point(267, 61);
			this.chkFaxFine.Name = "chkFaxFine";
			this.chkFaxFine.Size = new System.Drawing.Size(242, 17);
			this.chkFaxFine.TabIndex = 12;
			this.chkFaxFine.Text = "Use 'Fine' Resolution";
			this.chkFaxFine.UseVisualStyleBackColor = true;
			// 
			// chkFaxShowSend
			// 
			this.chkFaxShowSend.Location = new System.Drawing.Point(6, 61);
			this.chkFaxShowSend.Name = "chkFaxShowSend";
			this.chkFaxShowSend.Size = new System.Drawing.Size(242, 17);
			this.chkFaxShowSend.TabIndex = 11;
			this.chkFaxShowSend.Text = "Show Send Screen";
			this.chkFaxShowSend.UseVisualStyleBackColor = true;
			// 
			// txtPrefsFaxMacro
			// 
			this.txtPrefsFaxMacro.AutoSize = true;
			this.txtPrefsFaxMacro.Location = new System.Drawing.Point(266, 18);
			this.txtPrefsFaxMacro.Name = "txtPrefsFaxMacro";
			this.txtPrefsFaxMacro.Size = new System.Drawing.Size(97, 13);
			this.txtPrefsFaxMacro.TabIndex = 25;
			this.txtPrefsFaxMacro.Text = "Fax Number Macro";
			// 
			// cmbFaxMacro
			// 
			this.cmbFaxMacro.FormattingEnabled = true;
			this.cmbFaxMacro.Location = new System.Drawing.Point(266, 34);
			this.cmbFaxMacro.Name = "cmbFaxMacro";
			this.cmbFaxMacro.Size = new System.Drawing.Size(239, 21);
			this.cmbFaxMacro.TabIndex = 10;
			// 
			// txtPrefsFaxProvider
			// 
			this.txtPrefsFaxProvider.AutoSize = true;
			this.txtPrefsFaxProvider.Location = new System.Drawing.Point(6, 16);
			this.txtPrefsFaxProvider.Name = "txtPrefsFaxProvider";
			this.txtPrefsFaxProvider.Size = new System.Drawing.Size(49, 13);
			this.txtPrefsFaxProvider.TabIndex = 24;
			this.txtPrefsFaxProvider.Text = "Provider:";
			// 
			// cmbFaxMethod
			// 
			this.cmbFaxMethod.FormattingEnabled = true;
			this.cmbFaxMethod.Location = new System.Drawing.Point(6, 34);
			this.cmbFaxMethod.Name = "cmbFaxMethod";
			this.cmbFaxMethod.Size = new System.Drawing.Size(239, 21);
			this.cmbFaxMethod.TabIndex = 9;
			// 
			// folderBrowserDialog1
			// 
			this.folderBrowserDialog1.Description = "Please choose a folder for GoldMine PLUS documents";
			// 
			// grpFileLocation
			// 
			this.grpFileLocation.Controls.Add(this.lblSaveLocDesc);
			this.grpFileLocation.Controls.Add(this.btnBrowse);
			this.grpFileLocation.Controls.Add(this.txtUsePath);
			this.grpFileLocation.Controls.Add(this.rdUseOther);
			this.grpFileLocation.Controls.Add(this.rdUseWord);
			this.grpFileLocation.Controls.Add(this.rdUseGM);
			this.grpFileLocation.Location = new System.Drawing.Point(10, 103);
			this.grpFileLocation.Name = "grpFileLocation";
			this.grpFileLocation.Size = new System.Drawing.Size(511, 119);
			this.grpFileLocation.TabIndex = 21;
			this.grpFileLocation.TabStop = false;
			this.grpFileLocation.Text = "File Location";
			// 
			// lblSaveLocDesc
			// 
			this.lblSaveLocDesc.Location = new System.Drawing.Point(9, 21);
			this.lblSaveLocDesc.Name = "lblSaveLocDesc";
			this.lblSaveLocDesc.Size = new System.Drawing.Size(492, 21);
			this.lblSaveLocDesc.TabIndex = 22;
			this.lblSaveLocDesc.Text = "Choose the file location for documents linked to GoldMine:";
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(459, 84);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(42, 21);
			this.btnBrowse.TabIndex = 8;
			this.btnBrowse.Text = "...";
			this.btnBrowse.UseVisualStyleBackColor = true;
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// txtUsePath
			// 
			this.txtUsePath.Location = new System.Drawing.Point(71, 84);
			this.txtUsePath.Name = "txtUsePath";
			this.txtUsePath.Size = new System.Drawing.Size(382, 20);
			this.txtUsePath.TabIndex = 7;
			// 
			// rdUseOther
			// 
			this.rdUseOther.AutoSize = true;
			this.rdUseOther.Location = new System.Drawing.Point(18, 87);
			this.rdUseOther.Name = "rdUseOther";
			this.rdUseOther.Size = new System.Drawing.Size(47, 17);
			this.rdUseOther.TabIndex = 6;
			this.rdUseOther.TabStop = true;
			this.rdUseOther.Text = "Use:";
			this.rdUseOther.UseVisualStyleBackColor = true;
			// 
			// rdUseWord
			// 
			this.rdUseWord.AutoSize = true;
			this.rdUseWord.Location = new System.Drawing.Point(18, 64);
			this.rdUseWord.Name = "rdUseWord";
			this.rdUseWord.Size = new System.Drawing.Size(137, 17);
			this.rdUseWord.TabIndex = 5;
			this.rdUseWord.TabStop = true;
			this.rdUseWord.Text = "Use Office Default Path";
			this.rdUseWord.UseVisualStyleBackColor = true;
			// 
			// rdUseGM
			// 
			this.rdUseGM.AutoSize = true;
			this.rdUseGM.Location = new System.Drawing.Point(18, 41);
			this.rdUseGM.Name = "rdUseGM";
			this.rdUseGM.Size = new System.Drawing.Size(211, 17);
			this.rdUseGM.TabIndex = 4;
			this.rdUseGM.TabStop = true;
			this.rdUseGM.Text = "Use GoldMine to determine the location";
			this.rdUseGM.UseVisualStyleBackColor = true;
			// 
			// btnSave
			// 
			this.btnSave.Location = new System.Drawing.Point(327, 4);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(87, 26);
			this.btnSave.TabIndex = 16;
			this.btnSave.Text = "Save";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// btnClose
			// 
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.Location = new System.Drawing.Point(422, 4);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(87, 26);
			this.btnClose.TabIndex = 17;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// btnAbout
			// 
			this.btnAbout.Location = new System.Drawing.Point(0, 4);
			this.btnAbout.Name = "btnAbout";
			this.btnAbout.Size = new System.Drawing.Size(87, 26);
			this.btnAbout.TabIndex = 15;
			this.btnAbout.Text = "About";
			this.btnAbout.UseVisualStyleBackColor = true;
			this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
			// 
			// grpMergePrefs
			// 
			this.grpMergePrefs.Controls.Add(this.chkPromptGroupMergeDestination);
			this.grpMergePrefs.Location = new System.Drawing.Point(12, 313);
			this.grpMergePrefs.Name = "grpMergePrefs";
			this.grpMergePrefs.Size = new System.Drawing.Size(511, 44);
			this.grpMergePrefs.TabIndex = 26;
			this.grpMergePrefs.TabStop = false;
			this.grpMergePrefs.Text = "Group Merge";
			// 
			// grpAutoLogin
			// 
			this.grpAutoLogin.Controls.Add(this.txtPass);
			this.grpAutoLogin.Controls.Add(this.lblGMPass);
			this.grpAutoLogin.Controls.Add(this.txtUser);
			this.grpAutoLogin.Controls.Add(this.lblGMUser);
			this.grpAutoLogin.Controls.Add(this.chkDontAskMeAgain);
			this.grpAutoLogin.Controls.Add(this.lblGMAutoDesc);
			this.grpAutoLogin.Location = new System.Drawing.Point(10, 6);
			this.grpAutoLogin.Name = "grpAutoLogin";
			this.grpAutoLogin.Size = new System.Drawing.Size(511, 95);
			this.grpAutoLogin.TabIndex = 19;
			this.grpAutoLogin.TabStop = false;
			this.grpAutoLogin.Text = "Auto Login Data";
			// 
			// txtPass
			// 
			this.txtPass.Enabled = false;
			this.txtPass.Location = new System.Drawing.Point(292, 70);
			this.txtPass.MaxLength = 15;
			this.txtPass.Name = "txtPass";
			this.txtPass.PasswordChar = '*';
			this.txtPass.Size = new System.Drawing.Size(134, 20);
			this.txtPass.TabIndex = 3;
			// 
			// lblGMPass
			// 
			this.lblGMPass.Location = new System.Drawing.Point(221, 74);
			this.lblGMPass.Name = "lblGMPass";
			this.lblGMPass.Size = new System.Drawing.Size(69, 13);
			this.lblGMPass.TabIndex = 10;
			this.lblGMPass.Text = "Password:";
			this.lblGMPass.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtUser
			// 
			this.txtUser.Enabled = false;
			this.txtUser.Location = new System.Drawing.Point(71, 70);
			this.txtUser.MaxLength = 8;
			this.txtUser.Name = "txtUser";
			this.txtUser.Size = new System.Drawing.Size(134, 20);
			this.txtUser.TabIndex = 2;
			// 
			// lblGMUser
			// 
			this.lblGMUser.Location = new System.Drawing.Point(15, 74);
			this.lblGMUser.Name = "lblGMUser";
			this.lblGMUser.Size = new System.Drawing.Size(50, 13);
			this.lblGMUser.TabIndex = 8;
			this.lblGMUser.Text = "User:";
			this.lblGMUser.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// chkDontAskMeAgain
			// 
			this.chkDontAskMeAgain.Location = new System.Drawing.Point(18, 48);
			this.chkDontAskMeAgain.Name = "chkDontAskMeAgain";
			this.chkDontAskMeAgain.Size = new System.Drawing.Size(451, 21);
			this.chkDontAskMeAgain.TabIndex = 1;
			this.chkDontAskMeAgain.Text = "Please login to GoldMine with the following user data automatically in the future.";
			this.chkDontAskMeAgain.UseVisualStyleBackColor = true;
			this.chkDontAskMeAgain.CheckedChanged += new System.EventHandler(this.chkDontAskMeAgain_CheckedChanged);
			// 
			// lblGMAutoDesc
			// 
			this.lblGMAutoDesc.Location = new System.Drawing.Point(6, 17);
			this.lblGMAutoDesc.Name = "lblGMAutoDesc";
			this.lblGMAutoDesc.Size = new System.Drawing.Size(495, 36);
			this.lblGMAutoDesc.TabIndex = 20;
			this.lblGMAutoDesc.Text = "GoldMine PLUS needs GoldMine to be running and for your user to be logged in to be used effectively. If you wish, you may set GoldMine PLUS to automatically login to GoldMine below.";
			// 
			// gbDDESettings
			// 
			this.gbDDESettings.Controls.Add(this.lblDDEExplainer);
			this.gbDDESettings.Controls.Add(this.cbUseDDE);
			this.gbDDESettings.Location = new System.Drawing.Point(12, 360);
			this.gbDDESettings.Name = "gbDDESettings";
			this.gbDDESettings.Size = new System.Drawing.Size(511, 90);
			this.gbDDESettings.TabIndex = 27;
			this.gbDDESettings.TabStop = false;
			this.gbDDESettings.Text = "DDE Macros";
			// 
			// lblDDEExplainer
			// 
			this.lblDDEExplainer.Location = new System.Drawing.Point(7, 18);
			this.lblDDEExplainer.Name = "lblDDEExplainer";
			this.lblDDEExplainer.Size = new System.Drawing.Size(492, 45);
			this.lblDDEExplainer.TabIndex = 28;
			this.lblDDEExplainer.Text = "Fields that you place in Word will automatically attempt to update their values from GoldMine. You can turn this off, but you will have to update the field information manually.";
			// 
			// cbUseDDE
			// 
			this.cbUseDDE.Location = new System.Drawing.Point(18, 66);
			this.cbUseDDE.Name = "cbUseDDE";
			this.cbUseDDE.Size = new System.Drawing.Size(481, 17);
			this.cbUseDDE.TabIndex = 14;
			this.cbUseDDE.Text = "Use DDE instead of DDEAUTO in field macros.  (Will not prompt to update when starting Word)";
			this.cbUseDDE.UseVisualStyleBackColor = true;
			// 
			// pnlButtons
			// 
			this.pnlButtons.Controls.Add(this.btnClose);
			this.pnlButtons.Controls.Add(this.btnSave);
			this.pnlButtons.Controls.Add(this.btnAbout);
			this.pnlButtons.Location = new System.Drawing.Point(12, 450);
			this.pnlButtons.Name = "pnlButtons";
			this.pnlButtons.Size = new System.Drawing.Size(510, 34);
			this.pnlButtons.TabIndex = 0;
			// 
			// grpBoxMissing
			// 
			this.grpBoxMissing.Controls.Add(this.txtInvalidExcel);
			this.grpBoxMissing.Controls.Add(this.lblInvalidMissing);
			this.grpBoxMissing.Location = new System.Drawing.Point(12, 488);
			this.grpBoxMissing.Name = "grpBoxMissing";
			this.grpBoxMissing.Size = new System.Drawing.Size(511, 86);
			this.grpBoxMissing.TabIndex = 29;
			this.grpBoxMissing.TabStop = false;
			this.grpBoxMissing.Text = "Missing/Invalid Macro Data";
			this.grpBoxMissing.Visible = false;
			// 
			// txtInvalidExcel
			// 
			this.txtInvalidExcel.Location = new System.Drawing.Point(6, 59);
			this.txtInvalidExcel.Name = "txtInvalidExcel";
			this.txtInvalidExcel.Size = new System.Drawing.Size(493, 20);
			this.txtInvalidExcel.TabIndex = 18;
			// 
			// lblInvalidMissing
			// 
			this.lblInvalidMissing.Location = new System.Drawing.Point(9, 21);
			this.lblInvalidMissing.Name = "lblInvalidMissing";
			this.lblInvalidMissing.Size = new System.Drawing.Size(490, 32);
			this.lblInvalidMissing.TabIndex = 30;
			this.lblInvalidMissing.Text = "If a GoldMine macro's value is missing or invalid for the current database, use the following value instead. Leave empty for blank.";
			// 
			// frmPrefs
			// 
			this.AcceptButton = this.btnSave;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(531, 579);
			this.Controls.Add(this.grpBoxMissing);
			this.Controls.Add(this.pnlButtons);
			this.Controls.Add(this.gbDDESettings);
			this.Controls.Add(this.grpAutoLogin);
			this.Controls.Add(this.grpMergePrefs);
			this.Controls.Add(this.grpFileLocation);
			this.Controls.Add(this.grpFax);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmPrefs";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "GoldMine PLUS Preferences";
			this.Load += new System.EventHandler(this.frmPrefs_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmPrefs_FormClosing);
			this.grpFax.ResumeLayout(false);
			this.grpFax.PerformLayout();
			this.grpFileLocation.ResumeLayout(false);
			this.grpFileLocation.PerformLayout();
			this.grpMergePrefs.ResumeLayout(false);
			this.grpAutoLogin.ResumeLayout(false);
			this.grpAutoLogin.PerformLayout();
			this.gbDDESettings.ResumeLayout(false);
			this.pnlButtons.ResumeLayout(false);
			this.grpBoxMissing.ResumeLayout(false);
			this.grpBoxMissing.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
