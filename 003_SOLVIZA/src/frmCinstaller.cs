using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace SOLVIZA
{
    public partial class frmCinstaller : Form
    {
        /// <summary>
        /// Name of the manifest looked for in the folder that sAppPath points to after a template
        /// archive has been extracted.
        /// </summary>
        private const string XML_FILE_NAME = "Manifest.xml";
        /// <summary>
        /// Index of the finish page in Panels; the array is created with LASTPANEL + 1 slots, and
        /// reaching this index hides Back and Next and relabels Cancel as Finish.
        /// </summary>
        private const int LASTPANEL = 4;

        private const uint MF_BYPOSITION = 0x400;
        /// <summary>
        /// Disabled plus grayed is used when the Close item is turned off, so the item both ignores
        /// clicks and looks inactive.
        /// </summary>
        private const uint MF_DISABLED = 0x00000002;
        private const uint MF_ENABLED = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        /// <summary>
        /// MF_BYCOMMAND tells EnableMenuItem that its item argument is a command identifier, here
        /// SC_CLOSE, rather than a menu position.
        /// </summary>
        private const uint MF_BYCOMMAND = 0x00000000;
        
        /// <summary>
        /// Command identifier of the window menu's Close item, which also drives the title bar X
        /// button.
        /// </summary>
        private const uint SC_CLOSE = 0xf060;

        /// <summary>
        /// Called with a revert value of 0 so it returns the window menu handle whose items can
        /// then be changed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hwnd, uint revert);
        [DllImport("user32.dll")]
        private static extern int GetMenuItemCount(IntPtr hmenu);
        [DllImport("user32.dll")]
        private static extern int RemoveMenu(IntPtr hmenu, int npos, uint wflags);
        /// <summary>
        /// Redraws the window frame so a changed window menu state shows at once.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int DrawMenuBar(IntPtr hwnd);
        /// <summary>
        /// Changes the enabled state of one window menu item; used only for the Close item.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);


        /// <summary>
        /// Folder holding Manifest.xml; empty until a template is chosen, then the temp folder plus
        /// the template name, and passed to GMActions.DeleteTemps when cleaning up.
        /// </summary>
        private string sAppPath = string.Empty;
        private string m_CustomReportDir = string.Empty;
        private string m_CustomTemplateDir = string.Empty;
        private string m_HideDemoScreens = string.Empty;
        private string m_ExcludeFieldViews = string.Empty;

        /// <summary>
        /// Wizard pages in step order, filled in Load: 0 template chooser, 1 welcome, 2 options, 3
        /// backup confirmation, 4 finish.
        /// </summary>
        private Panel[] Panels;
        /// <summary>
        /// Set by DoIt once any field rows are added; StopDoIt then tells the user and runs
        /// GMActions.MaintainFiles.
        /// </summary>
        private bool m_bPackAndRebuild = false;
        /// <summary>
        /// True unless the current collection's alias entry names a Firebird server; decides which
        /// archive variant is listed and unpacked.
        /// </summary>
        private bool m_bIsMSSQL = true;
        /// <summary>
        /// Last state applied to the Close item, starting as enabled, so EnableDisableCloseMenu
        /// only calls into user32 when the state actually changes.
        /// </summary>
        private bool bStateOfEnDis = true;

        /// <summary>
        /// Index into Panels of the page on screen; Back and Next move it, SetPanelLocation resets
        /// negatives to 0, and StopDoIt advances it after the work ends.
        /// </summary>
        private int m_nActivePanel = 0;

        /// <summary>
        /// Worker thread running DoIt; created on the backup page and aborted and cleared by
        /// StopDoIt.
        /// </summary>
        private Thread tDoIt;
        //-----------------------------------------------------------------
        #region Constructor
            public frmCinstaller()
            {
                // Builds the controls only; the page array, the form size and the template list
                // are set up later in Load.
                InitializeComponent();
            }

        #endregion

        #region Private Methods
            /// <summary>
            /// Enable/Disable the Close X & menu item
            /// </summary>
            /// <param name="Enable"></param>
            void EnableDisableCloseMenu(bool Enable)
            {
                // Requests that match the stored state are ignored, so repeated calls from
                // StartDoIt and StopDoIt do not touch the menu twice.
                if (bStateOfEnDis != Enable)
                {
                    try
                    {
                        // Reading Handle creates the window handle if it does not exist yet.
                        IntPtr hMenu = GetSystemMenu(this.Handle, 0);

                        if (Enable == true)
                            EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_ENABLED);
                        else
                            EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_DISABLED | MF_GRAYED);

                        // Repaints the frame so the grayed or restored X shows without waiting for
                        // another redraw.
                        DrawMenuBar(this.Handle);
                    }
                    catch (Exception e)
                    {
                        ThreadHelper.WriteLogFileLine(e.ToString());
                    }
                    // Flips after the catch, so the flag records the requested state even when a
                    // native call threw.
                    this.bStateOfEnDis = !this.bStateOfEnDis;
                }
            }
            /// <summary>
            /// check through a directory for GM Templates
            /// </summary>
            /// <param name="sPath"></param>
            /// <param name="cmb"></param>
            /// <param name="bIsMSSQL">determine if template is MSSQL:true  Firebird:false</param>
            private void AddFilesToComboBox(string sPath, ComboBox cmb, bool bIsMSSQL)
            {
                // A missing folder, including an empty path, simply adds nothing to the list.
                if (Directory.Exists(sPath))
                {
                    // The "*.gm*" pattern also matches other extensions beginning with .gm; the
                    // check below keeps only .gm, .gmfirebird and .gmmssql files.
                    string[] aryFiles = Directory.GetFiles(sPath, "*.gm*");

                    foreach (string sFile in aryFiles)
                    {
                        // Strips the folder part on either separator, leaving the bare file name
                        // such as "Sales.GMMSSQL".
                        string sTemplateName = sFile.Substring(sFile.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

                        if (sTemplateName.EndsWith(".GM", StringComparison.CurrentCultureIgnoreCase) || sTemplateName.EndsWith(".GMFIREBIRD", StringComparison.CurrentCultureIgnoreCase) || sTemplateName.EndsWith(".GMMSSQL", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Database-specific archives are dropped when they do not match the
                            // current collection; a plain .gm name passes for both database types.
                            if (sTemplateName.EndsWith("FIREBIRD", StringComparison.CurrentCultureIgnoreCase) && (bIsMSSQL == true))
                            {
                                ThreadHelper.WriteLogFileLine("Firebird only template skipped: " + sTemplateName);
                                continue;
                            }
                            else if (sTemplateName.EndsWith("MSSQL", StringComparison.CurrentCultureIgnoreCase) && !bIsMSSQL)
                            {
                                ThreadHelper.WriteLogFileLine("MSSQL only template Skipped: " + sTemplateName);
                                continue;
                            }
                            // Cuts at the first ".gm" in the lowercased name, so "Sales.gmmssql"
                            // and "Sales.gm" both list as "Sales" and the duplicate test below
                            // keeps a single entry.
                            sTemplateName = sTemplateName.Remove(sTemplateName.ToLower().IndexOf(".gm")).Trim();

                            if (!cmb.Items.Contains(sTemplateName))
                                cmb.Items.Add(sTemplateName);
                        }
                    }
                }
            }
            /// <summary>
            /// Inintialize the template dropdown
            /// </summary>
            /// <returns></returns>
            private bool InitTemplateDD()
            {
                // Rebuilt from scratch on every call, so no names from an earlier scan remain.
                cmbTemplateLists.Items.Clear();
                // The placeholder must stay at index 0 once Sorted is on, because btnNext_Click
                // and the return value below treat index 0 as no choice.
                cmbTemplateLists.Items.Add(" Please choose a template...");
                cmbTemplateLists.Sorted = true;

                string sStartupDir = System.Windows.Forms.Application.StartupPath;


                if (!sStartupDir.EndsWith("\\"))
                    sStartupDir += "\\";

                // First source folder: SOLVIZATemplates under the installer's own folder.
                sStartupDir += "SOLVIZATemplates\\";

                //Get path to GoldMine exe, in case it differs from the Customizer exe
                string sExeDir = GMActions.GetMacro(null, "&ExeDir");

                // A separator is added so file names and the subfolder name can be appended
                // directly.
                if (!sExeDir.EndsWith("\\") && !sExeDir.EndsWith("/"))
                    sExeDir += "\\";

                try
                {
                    // A folder that cannot be found or read is blanked, so the scans below find
                    // nothing there.
                    if (!Directory.Exists(sExeDir))
                        sExeDir = string.Empty;
                }
                catch (Exception ex)
                {
                    ThreadHelper.WriteLogFileLine(ex.ToString());
                    sExeDir = string.Empty;            //Windows access token error will go here
                }
                //determine if the current collection is MSSQL or Firebird so we know what not to show.
                string sCollection = GMActions.GetMacro(null, "&GoldDir").ToUpper();

                //collection has full path: \\servername\collectionname
                HybridDictionary hdAliasEntries = GMActions.GetDBAliasEntries(); 

                // Defaults to MSSQL when the collection has no alias entry.
                bool bIsMSSQL = true;

                // The alias table is looked up with the uppercased &GoldDir value; a ServerType
                // beginning with "FIR", in any case, marks the collection as Firebird.
                if (hdAliasEntries.Contains(sCollection))
                {
                    AliasEntry collectionEntry = (AliasEntry)hdAliasEntries[sCollection];
                    bIsMSSQL = !collectionEntry.ServerType.StartsWith("FIR", StringComparison.InvariantCultureIgnoreCase);
                }
                // Stored so btnNext_Click later picks the archive variant that matches the
                // collection.
                m_bIsMSSQL = bIsMSSQL;

                // Folders are scanned in this order: startup folder, GoldMine exe folder, then its
                // SOLVIZATemplates subfolder. The first occurrence of a name is the one that gets
                // listed.
                AddFilesToComboBox(sStartupDir, cmbTemplateLists, bIsMSSQL);

                try
                {
                    // It is important to add the file with out the ".gm"  "\\{servername}\GoldMine\"
                    AddFilesToComboBox(sExeDir, cmbTemplateLists, bIsMSSQL);
                    // Add Files in a SOLVIZATemplates directory
                    sExeDir += "SOLVIZATemplates\\";
                    // Third source folder: SOLVIZATemplates under the GoldMine exe folder.
                    AddFilesToComboBox(sExeDir, cmbTemplateLists, bIsMSSQL);
                }
                catch (Exception ex)
                {
                    ThreadHelper.WriteLogFileLine(ex.ToString());
                }

                // Selects the placeholder so Next does nothing on the first page until a real
                // template is chosen.
                cmbTemplateLists.SelectedIndex = 0;

                // True only when at least one template was listed besides the placeholder; Load
                // closes the form otherwise.
                return (cmbTemplateLists.Items.Count > 1);
            }
            /// <summary>
            /// Build the app path where the Manifest is stored
            /// </summary>
            /// <returns></returns>
            private bool SetupAppPath()
            {
                bool state = true;

                // Adds a trailing separator in the path's own style: a path starting with "//"
                // gets "/", any other path gets a backslash.
                if (!sAppPath.EndsWith("\\") && !sAppPath.EndsWith("/"))
                {
                    if (sAppPath.StartsWith("//"))
                        sAppPath = sAppPath + "/";
                    else
                        sAppPath = sAppPath + "\\";
                }
                // When the manifest is missing the user is told, the form closes and the
                // application exits, and the false result stops ReadManifest.
                if (!File.Exists(sAppPath + XML_FILE_NAME))
                {
                    MessageBox.Show("The GoldMine Customization installer cannot find the Manifest file.",
                                        System.Windows.Forms.Application.ProductName,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    state = false;
                    Close();
                    Application.Exit();
                }
                return (state);
            }
            /// <summary>
            /// Carry the Manifest into memory
            /// </summary>
            /// <returns></returns>
            private bool initManifest()
            {
                bool state = true;

                try
                {
                    // The document is held in ThreadHelper.Manifest so initControls, initAddList
                    // and the worker thread in DoIt all read the same loaded copy.
                    ThreadHelper.Manifest = new XmlDocument();
                    // A null resolver stops the loader from fetching external DTDs or entities
                    // referenced by the file.
                    ThreadHelper.Manifest.XmlResolver = null;
                    ThreadHelper.Manifest.Load(sAppPath + XML_FILE_NAME);
                }
                catch (Exception e)
                {
                    ThreadHelper.WriteLogFileLine(e.ToString());
                    // Load errors, including malformed XML, end the application after the
                    // exception text is shown.
                    state = false;
                    MessageBox.Show("The GoldMine Customization installer cannot load the ThreadHelper.Manifest file.\n\nError returned is:\n" + e.ToString(),
                                        System.Windows.Forms.Application.ProductName,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    Close();
                    Application.Exit();
                }
                return (state);
            }
            /// <summary>
            /// Initialize the controls and components 
            /// </summary>
            /// <returns></returns>
            private bool initControls()
            {
                // Each missing setting hides its control instead of failing; the titles and both
                // page texts all come from Manifest/Settings.
                if (ThreadHelper.Manifest != null && ThreadHelper.Manifest.HasChildNodes)
                {
                    XmlNode nodeSettings = ThreadHelper.Manifest.SelectSingleNode("Manifest/Settings/Title");
                    if (nodeSettings != null)
                        this.lbMainTitle.Text = nodeSettings.InnerText;
                    else
                        this.lbMainTitle.Visible = false;


                    nodeSettings = ThreadHelper.Manifest.SelectSingleNode("Manifest/Settings/SubTitle");
                    if (nodeSettings != null)
                        this.lbSubTitle.Text = nodeSettings.InnerText;
                    else
                        this.lbSubTitle.Visible = false;


                    nodeSettings = ThreadHelper.Manifest.SelectSingleNode("Manifest/Settings/WelcomeHTML");
                    if (nodeSettings != null)
                    {
                        // An element with child nodes is passed as InnerXml so nested HTML tags
                        // reach the browser as markup; otherwise its plain text is used. The
                        // finish text below follows the same rule.
                        if(nodeSettings.HasChildNodes)
                            this.wbWelcomeText.DocumentText = nodeSettings.InnerXml;
                        else
                            this.wbWelcomeText.DocumentText = nodeSettings.InnerText;
                    }
                    else
                        this.wbWelcomeText.Visible = false;

                    nodeSettings = ThreadHelper.Manifest.SelectSingleNode("Manifest/Settings/FinishHTML");
                    if (nodeSettings != null)
                    {
                        if (nodeSettings.HasChildNodes)
                            this.wbFinish.DocumentText = nodeSettings.InnerXml;
                        else
                            this.wbFinish.DocumentText = nodeSettings.InnerText;
                    }
                    else
                        this.wbFinish.Visible = false;
                }
                // Runs even when the manifest has no nodes, and the method always reports success.
                initAddList();
                return (true);
            }
            /// <summary>
            /// Quick Add
            /// </summary>
            /// <returns></returns>
            private bool initAddList()
            {
                // Replaces the designer's sample entries, so only sections the manifest actually
                // fills are offered; DoIt tests for the same AddListNames values.
                clAdditions.Items.Clear();
                XmlNode nodeAdd = ThreadHelper.Manifest.SelectSingleNode("Manifest/Fields");
                XmlNodeList nodeListRows = null;

                // Fields counts any child element of Manifest/Fields; DoIt handles each such child
                // as one table.
                if ((nodeAdd != null) && (nodeAdd.ChildNodes.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.Fields);
                }

                // For Details and Lookups only the first Row is tested, and that Row must have
                // child nodes.
                nodeAdd = ThreadHelper.Manifest.SelectSingleNode("Manifest/Details/Row");
                if ((nodeAdd != null) && (nodeAdd.ChildNodes.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.Details);
                }

                nodeAdd = ThreadHelper.Manifest.SelectSingleNode("Manifest/Lookups/Row");
                if ((nodeAdd != null) && (nodeAdd.ChildNodes.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.F2);
                }

                // For these sections one or more Row elements are enough to offer the item.
                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/DocTemplates/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.DocTemplates);
                }


                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/EmailTemplates/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.EmailTemplates);
                }

                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/InfoCenter/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.Infocenter);
                }

                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Tracks/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.APs);
                }
                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Reports/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.Reports);
                }

                nodeAdd = ThreadHelper.Manifest.SelectSingleNode("Manifest/LookupINI");
                // The INI text is offered only when, after trimming, it starts with "[", the
                // opening of an INI section header.
                if ((nodeAdd != null) && (nodeAdd.InnerText.Trim().StartsWith("[")))
                {
                    clAdditions.Items.Add(AddListNames.Inis);
                }

                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Filters/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.Filters);
                }
                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/ImpExp/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.ImpExpProfs);
                }

                nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Scripts/Row");
                if ((nodeListRows != null) && (nodeListRows.Count > 0))
                {
                    clAdditions.Items.Add(AddListNames.Scripts);
                }
                return (true);
            }



            /// <summary>
            /// Set panels and the location of the panels.  Form's size will stay the same 
            /// </summary>
            private void SetPanelLocation()
            {
                // Every call starts with all three buttons shown and enabled; the branches below
                // then narrow them for the first and last pages.
                btnNext.Enabled = true;
                btnNext.Visible = true;
                btnBack.Enabled = true;
                btnBack.Visible = true;
                btnCancel.Enabled = true;
                btnCancel.Visible = true;

                // GetUpperBound gives 4 for this five-slot array, so the loop visits indices 0 to
                // 3, hides every page but the active one and leaves pnFinish to the LASTPANEL
                // branch.
                for (int i = 0; i < Panels.GetUpperBound(0); i++)
                {
                    Panel panelObj = Panels[i];
                    if (panelObj != null)
                    {

                        if (i == m_nActivePanel)
                        {
                            panelObj.Visible = true;
                            // The active page is moved to 158, 0, just right of the 157-pixel-wide
                            // picture.
                            panelObj.Left = 158;
                            panelObj.Top = 0;
                        }
                        else
                        {
                            panelObj.Visible = false;
                        }

                    }
                }

                // On the first page Back is disabled; a negative index is first reset to 0 and the
                // method re-run so the template page is shown.
                if (m_nActivePanel <= 0)
                {
                    if (m_nActivePanel < 0)
                    {
                        m_nActivePanel = 0;
                        SetPanelLocation();
                    }
                    this.btnBack.Enabled = false;
                    return;
                } 

                // On the finish page the loop has already hidden pages 0 to 3; pnFinish takes the
                // welcome page's place, Back and Next vanish and Cancel reads Finish.
                if (m_nActivePanel == LASTPANEL)
                {
                    pnFinish.Visible = true;
                    pnFinish.Location = pnlWelcome.Location;
                    this.btnCancel.Text = "Finish";
                    this.btnBack.Visible = false;
                    this.btnNext.Visible = false;
                }
            }

            /// <summary>
            /// Stops at the first failing step and refreshes the page only when all three succeed;
            /// called from btnNext_Click after extraction.
            /// </summary>
            public bool ReadManifest()
            {
                bool state = false;
   
                if (SetupAppPath())
                {
                    if(initManifest())
                    {
                        if (initControls())
                        {
                            SetPanelLocation();
                            state = true;
                        }
                    }
                }
                return state;
            }
        #endregion

        #region Form Events
            private void frmCinstaller_Load(object sender, EventArgs e)
            {
                // Registered before anything else so the temp files are removed even if the form
                // closes during Load.
                Application.ApplicationExit += new EventHandler(this.Application_ApplicationExit);        
                // Templates are scanned before the pages are set up; with none found the user is
                // told and the form closes.
                if (InitTemplateDD())
                {
                    // Makes this form the target of the ThreadHelper.Invoke calls that DoIt makes
                    // from the worker thread.
                    ThreadHelper.TheForm = this;

                    btnBack.Enabled = false;
                    Panels = new Panel[LASTPANEL + 1];
                    Panels[0] = pnTemplateChooser;
                    Panels[1] = pnlWelcome;
                    Panels[2] = pnOptions;
                    Panels[3] = pnBackup;
                    Panels[LASTPANEL] = pnFinish;

                    // Shrinks the large designer canvas down to the picture, one page and the
                    // button bar.
                    this.Width = 492;
                    this.Height = 317;

                    SetPanelLocation();
                }
                else
                {
                    MessageBox.Show("Could not find any template (*.gm) files in \"" + System.Windows.Forms.Application.StartupPath + "\".", Application.ProductName);
                    Close();
                }
            }

            private void Application_ApplicationExit(object sender, EventArgs e)
            {
                 // Cleans up whatever sAppPath points to when the application ends.
                 GMActions.DeleteTemps(sAppPath);
            }

            /// <summary>
            /// A callable method to update the Label on the front UI thread
            /// </summary>
            public void SetLabelText(string sText)
            {
                // Refresh repaints at once so the text appears while the work keeps running.
                lbProgress.Text = sText;
                this.Refresh();
            }

            /// <summary>
            /// A callable method to update the UI thread 
            /// DO NOT call this method directly.
            /// </summary>
            public void StartDoIt()
            {
                // Locks the wizard while DoIt runs: the confirmation box, all three buttons and
                // the window's Close item, with a wait cursor.
                this.txtBackup.Enabled = false;
                this.btnBack.Enabled = false;
                this.btnNext.Enabled = false;
                this.btnCancel.Enabled = false;
                EnableDisableCloseMenu(false);
                this.Cursor = Cursors.WaitCursor;
            }

            /// <summary>
            /// A callable method to update the UI thread.
            /// DO NOT call this method directly.
            /// </summary>
            public void StopDoIt()
            {
                // Stops and releases the worker thread before the wizard moves on.
                tDoIt.Abort();
                tDoIt = null;
                lbProgress.Text = string.Empty;
                EnableDisableCloseMenu(true);
                this.Cursor = Cursors.Arrow;
                // Moves from the backup page to the finish page, which SetPanelLocation then lays
                // out.
                m_nActivePanel++;
                SetPanelLocation();
                // Resets the confirmation so another run would need YES typed again.
                this.txtBackup.Text = "NO";
                this.txtBackup.Enabled = true;

                // GoldMine maintenance runs only when field rows were added, after the user
                // acknowledges the message.
                if (m_bPackAndRebuild == true)
                {
                    MessageBox.Show("GoldMine has had its user defined fields updated, and needs to rebuild in order to use these fields.\n\nClick OK to run maintenance.", Application.ProductName);
                    GMActions.MaintainFiles();
                }
            }

            /// <summary>
            /// Start Customizing
            /// </summary>
            private void DoIt()
            {
                // Runs on the worker thread; form updates go through ThreadHelper.Invoke by method
                // name, so StartDoIt, SetLabelText and StopDoIt must keep those names.
                ThreadHelper.Invoke("StartDoIt", null);
                
                #region do deletions
                // Deletions run before any additions.
                if (clDeletions.CheckedItems != null)
                {
                    if (clDeletions.CheckedItems.Contains(DeleteListNames.F2))
                    {
                        ThreadHelper.Invoke("SetLabelText", new string[] { "Deleting F2 Lookups" });
                        GMActions.DeleteLookups();
                        GMActions.DeleteLookups();//cleanup duplicated groups
                    }
                    if (clDeletions.CheckedItems.Contains(DeleteListNames.Sched))
                    {
                        ThreadHelper.Invoke("SetLabelText", new string[] { "Deleting Scheduled Activities" });
                        GMActions.DeleteCalEntries();
                        GMActions.DeleteCalEntries(); //run again to find other dupes

                    }
                }
                #endregion

                #region do additions

                // Additions run in a fixed order, each only when its item is checked and the
                // manifest has rows: fields, lookups, document templates, reports, filters,
                // import/export profiles, scripts, e-mail templates, InfoCenter, tracks, then
                // Lookup.ini.
                if (clAdditions.CheckedItems != null)
                {

                    if (clAdditions.CheckedItems.Contains(AddListNames.Fields))
                    {
                        XmlNode nodeAdd = ThreadHelper.Manifest.SelectSingleNode("Manifest/Fields");

                        // Each child element of Manifest/Fields is treated as a table, passed by
                        // its element name together with its own Row elements.
                        foreach (XmlNode n in nodeAdd.ChildNodes)
                        {
                            XmlNodeList nodeListRows = n.SelectNodes("Row");
                            if ((nodeListRows != null) && (nodeListRows.Count > 0))
                            {
                                // A child with 12 rows gives "Adding <name> Entry {0} of 12"; the
                                // total is fixed here and {0} is left unfilled.
                                string sLabelTemplate = "Adding " + n.Name + " Entry {0} of " + Convert.ToString(nodeListRows.Count);
                                // Set only when a child actually has rows, so an empty Fields
                                // section skips the rebuild prompt in StopDoIt.
                                m_bPackAndRebuild = true;
                                GMActions.AddFieldsToGM(n.Name, string.Empty, nodeListRows, sLabelTemplate);
                            }
                        }
                    }
                    if (clAdditions.CheckedItems.Contains(AddListNames.F2))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Lookups/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            string sLabelTemplate = "Adding Lookup Entry {0} of " + Convert.ToString(nodeListRows.Count);
                            GMActions.AddFieldsToGM("Lookup", string.Empty, nodeListRows, sLabelTemplate);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.DocTemplates))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/DocTemplates/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            // Document template files come from a Template subfolder of the
                            // extracted template; reports below use a Reports subfolder the same
                            // way.
                            string sPath = sAppPath;

                            if (!sPath.EndsWith("\\") && !sPath.EndsWith("/"))
                                sPath += "\\";

                            sPath += "Template\\";

                            string sLabelTemplate = "Adding Document Template {0} of " + Convert.ToString(nodeListRows.Count);

                            // sPath is a local copy, so any change the callee makes through ref
                            // stays within this step.
                            GMActions.AddDocumentTemplatesToGM(ref sPath, nodeListRows, sLabelTemplate);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.Reports))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Reports/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            string sPath = sAppPath;

                            if (!sPath.EndsWith("\\") && !sPath.EndsWith("/"))
                                sPath += "\\";

                            sPath += "Reports\\";

                            string sLabelTemplate = "Adding Report {0} of " + Convert.ToString(nodeListRows.Count);

                            GMActions.AddReportsToGM(ref sPath, nodeListRows, sLabelTemplate);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.Filters))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Filters/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            string sLabelTemplate = "Adding Filter {0} of " + Convert.ToString(nodeListRows.Count);

                            // Filters, import/export profiles, scripts, e-mail templates and
                            // InfoCenter entries all go through AddFieldsToGM with different table
                            // names; e-mail templates also pass "MAILREF".
                            GMActions.AddFieldsToGM("FILTERS", string.Empty, nodeListRows, sLabelTemplate);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.ImpExpProfs))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/ImpExp/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            string sLabelTemplate = "Adding Import/Export Profile {0} of " + Convert.ToString(nodeListRows.Count);

                            GMActions.AddFieldsToGM("IMPEXP", string.Empty, nodeListRows, sLabelTemplate);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.Scripts))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/Scripts/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            string sLabelTemplate = "Adding Script {0} of " + Convert.ToString(nodeListRows.Count);

                            GMActions.AddFieldsToGM("SCRIPTSW", string.Empty, nodeListRows, sLabelTemplate);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.EmailTemplates))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/EmailTemplates/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            string sLabelTemplate = "Adding Email Template {0} of " + Convert.ToString(nodeListRows.Count);

                            GMActions.AddFieldsToGM("Mailbox", "MAILREF", nodeListRows, sLabelTemplate);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.Infocenter))
                    {
                        XmlNodeList nodeListRows = ThreadHelper.Manifest.SelectNodes("Manifest/InfoCenter/Row");
                        if ((nodeListRows != null) && (nodeListRows.Count > 0))
                        {
                            string sLabelTemplate = "Adding Info Center entry {0} of " + Convert.ToString(nodeListRows.Count);

                            GMActions.AddFieldsToGM("INFOMINE", string.Empty, nodeListRows, sLabelTemplate);
                        }
                    }


                    if (clAdditions.CheckedItems.Contains(AddListNames.APs))
                    {
                        XmlNode nodeAdd = ThreadHelper.Manifest.SelectSingleNode("Manifest/Tracks");
                        if ((nodeAdd != null) && (nodeAdd.ChildNodes.Count > 0))
                        {
                            // The whole Tracks node is passed rather than a Row list.
                            GMActions.AddTracksToGM(nodeAdd);
                        }
                    }

                    if (clAdditions.CheckedItems.Contains(AddListNames.Inis))
                    {
                        // Read without a null check; initAddList offers this item only when the
                        // node exists.
                        string sINIdata = ThreadHelper.Manifest.SelectSingleNode("Manifest/LookupINI").InnerText;

                        string sIniPath = GMActions.GetDataDir("Lookup.ini");

                        // An empty data folder skips the INI step without telling the user.
                        if (!string.IsNullOrEmpty(sIniPath))
                        {
                            string sTargetPath = sIniPath + "Lookup.ini";
                            try
                            {
                                if (File.Exists(sTargetPath))
                                {
                                    // The name takes the form
                                    // Lookup.ini.<month>_<day>_<yy>.SOLVIZA.bak, with month and
                                    // day written without leading zeros.
                                    string sBKFileName = "Lookup.ini" + "." + System.DateTime.Now.Month.ToString() + "_" + System.DateTime.Now.Day.ToString() + "_" + System.DateTime.Now.Year.ToString().Substring(2) + ".SOLVIZA.bak";

                                    // Each clash appends another ".bak", so a second run on the
                                    // same day produces a name ending ".SOLVIZA.bak.bak".
                                    while (File.Exists(sIniPath + sBKFileName))
                                        sBKFileName += ".bak";

                                    // The old file is copied to the backup name and then deleted
                                    // before the new one is written.
                                    File.Copy(sTargetPath, sIniPath + sBKFileName);
                                    File.Delete(sTargetPath);
                                }
                                // The manifest's INI text replaces the whole file rather than
                                // being merged into it.
                                StreamWriter sw = File.CreateText(sTargetPath);
                                sw.Write(sINIdata);
                                sw.Close();
                             
                            }
                            catch (Exception e)
                            {
                                ThreadHelper.WriteLogFileLine(e.ToString());
                                // A file error is logged and reported, and the remaining work
                                // still ends with StopDoIt.
                                MessageBox.Show("Could not replace Lookup.ini", Application.ProductName);
                            }
                        }
                    }
                }

                #endregion
                // Reached after all checked steps unless one of them throws, handing the form back
                // to the user on the finish page.
                ThreadHelper.Invoke("StopDoIt", null);
            }

        #endregion

        #region WinForm Events
            private void btnCancel_Click(object sender, EventArgs e)
            {
                // Outside the finish page the user must confirm; on the finish page the button,
                // now labelled Finish, closes directly. It is also the form's CancelButton, so
                // Escape does the same.
                if (m_nActivePanel != LASTPANEL)
                {
                    if (MessageBox.Show("Are you sure you want to exit?", Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Close();
                }
                else
                    Close();
            }

            private void btnBack_Click(object sender, EventArgs e)
            {
                // Going below the first page is undone by SetPanelLocation.
                m_nActivePanel--;
                SetPanelLocation();
            }

            private void btnNext_Click(object sender, EventArgs e)
            {
                if (m_nActivePanel == LASTPANEL)
                {
                    Close();
                    return;
                }
                // Backup page: the work starts only when the box holds exactly "YES" in capitals,
                // and otherwise nothing happens; the page advances later, in StopDoIt.
                if (m_nActivePanel == 3)
                {
                    if (this.txtBackup.Text == "YES")
                    {
                        tDoIt = new Thread(DoIt);
                        tDoIt.Start();
                    }
                }
                else if (m_nActivePanel == 2)
                {
                    // Options page: at least one checked item in either list is required.
                    if ((clAdditions.CheckedItems.Count > 0) || (clDeletions.CheckedItems.Count > 0))
                    {
                        m_nActivePanel++;
                        SetPanelLocation();
                    }
                    else
                        MessageBox.Show("You need to check at least one action.");
                }
                else if (m_nActivePanel == 1)
                {
                    
                    // The welcome page needs no input.
                    m_nActivePanel++;
                    SetPanelLocation();
                }
                else
                {
                    // Template page: index 0 is the placeholder, so a real choice is required.
                    if (cmbTemplateLists.SelectedIndex > 0)
                    {
                        // Removes files from any earlier extraction before sAppPath is pointed at
                        // the temp folder again.
                        GMActions.DeleteTemps(sAppPath);

                        sAppPath = Path.GetTempPath();

                        try
                        {
                            string sStartupDir = System.Windows.Forms.Application.StartupPath;

                            if (!sStartupDir.EndsWith("\\"))
                                sStartupDir += "\\";

                            sStartupDir += "SOLVIZATemplates\\";

                            // Candidate names are the template name with .gm, .gmmssql and
                            // .gmfirebird, looked for first under the installer's SOLVIZATemplates
                            // folder.
                            string sTemplate = sStartupDir + cmbTemplateLists.SelectedItem.ToString() + ".gm";

                            string sTemplateMSSQL = sTemplate + "mssql";

                            string sTemplateFirebird = sTemplate + "firebird";

                            string sDir = GMActions.GetMacro(null, "&ExeDir");

                            if(!sDir.EndsWith("\\") && !sDir.EndsWith("/"))
                                sDir += "\\";

                            try
                            {
                                if (!Directory.Exists(sDir))
                                    sDir = string.Empty;
                            }
                            catch (Exception ex)
                            {
                                ThreadHelper.WriteLogFileLine(ex.ToString());
                                sDir = string.Empty;            //Windows access token error will go here
                            }

                            // If none of the three exists there, the GoldMine exe folder and then
                            // its SOLVIZATemplates subfolder are tried, the same order the
                            // dropdown was filled in.
                            if (sDir != string.Empty)
                            {
                                if (!File.Exists(sTemplate) && !File.Exists(sTemplateMSSQL) && !File.Exists(sTemplateFirebird))
                                {
                                    //same thing but for goldmine exe
                                    sTemplate = sDir + cmbTemplateLists.SelectedItem.ToString() + ".gm";
                                    sTemplateMSSQL = sTemplate + "mssql";
                                    sTemplateFirebird = sTemplate + "firebird";
                                }

                                if (!File.Exists(sTemplate) && !File.Exists(sTemplateMSSQL) && !File.Exists(sTemplateFirebird))
                                {
                                    //same thing but for goldmine\qswtemplates
                                    sTemplate = sDir + "SOLVIZATemplates\\" + cmbTemplateLists.SelectedItem.ToString() + ".gm";
                                    sTemplateMSSQL = sTemplate + "mssql";
                                    sTemplateFirebird = sTemplate + "firebird";
                                }
                            }

                            //Final GM-ized check for valid files
                            if (!File.Exists(sTemplate))
                            {
                                // A plain .gm file wins; otherwise the variant for the current
                                // database is used. For "Sales" on MSSQL with only
                                // Sales.gmfirebird and Sales.gmmssql present, Sales.gmmssql is
                                // chosen.
                                if (File.Exists(sTemplateFirebird) && !m_bIsMSSQL)
                                    sTemplate = sTemplateFirebird;
                                else if (File.Exists(sTemplateMSSQL) && m_bIsMSSQL)
                                    sTemplate = sTemplateMSSQL;
                            }

                            if (File.Exists(sTemplate))
                            {
                                try
                                {
                                    ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();
                            
                                    // The archive is unpacked whole into the temp folder; sAppPath
                                    // then points at a subfolder named after the template, where
                                    // SetupAppPath expects Manifest.xml.
                                    fz.ExtractZip(sTemplate, sAppPath, string.Empty);
                                    sAppPath += cmbTemplateLists.SelectedItem.ToString();

                                    // ReadManifest shows its own errors and exits on failure, so
                                    // only success advances the page.
                                    if (ReadManifest())
                                    {
                                        m_nActivePanel++;
                                        SetPanelLocation();
                                    }
                                }
                                catch (ICSharpCode.SharpZipLib.SharpZipBaseException e1)
                                {
                                    // Archive errors are logged, shown and end the application.
                                    ThreadHelper.WriteLogFileLine(e1.ToString());
                                    MessageBox.Show(e1.ToString());
                                    Close();
                                    Application.Exit();
                                }
                            }
                            else
                                MessageBox.Show("Cannot find the manifest for the selected template.",
                                                    "Whoops",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Error);
                        }
                        catch (Exception e2)
                        {
                            // Any other failure during lookup or extraction is logged, shown and
                            // also ends the application.
                            ThreadHelper.WriteLogFileLine(e2.ToString());
                            MessageBox.Show(e2.ToString());
                            Close();
                            Application.Exit();
                        }
                    }
                }
            }

            private void frmCinstaller_FormClosing(object sender, FormClosingEventArgs e)
            {
                // Removes the extracted files however the form is closed.
                GMActions.DeleteTemps(sAppPath);
            }

            #endregion
    }
}
