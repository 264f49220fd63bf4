using System;
using Extensibility;
using Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using Excel = Microsoft.Office.Interop.Excel;

namespace RallaZa
{
    public partial class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        // deleteWord11Menus finds the classic menu by this word in its caption
        private const string GM_MENU_CAPTION = "&GoldMine";

        /// <summary>Adds the GoldMine popup to the host's menu bar (Office 2003 and the ribbon-less fallback).</summary>
        private CommandBarPopup createGMMenuPopup()
        {
            this.oCBs = this.InvokeAppGetProperty("CommandBars");
            this.appCmdBars = (CommandBars)this.GetBaseOfficeObject(this.oCBs);
            this.cb = this.appCmdBars.ActiveMenuBar;
            // The last argument makes the popup temporary, so Office drops it when the host closes
            // and does not keep it with the saved menu bar.
            CommandBarPopup popup = (CommandBarPopup)this.cb.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true);
            popup.Caption = GM_MENU_CAPTION;
            return popup;
        }

        private void createWord11Menus()
        {
            // The old popup is removed first, so calling this again leaves one GoldMine menu
            // rather than two.
            this.deleteWord11Menus();
            this.create11Menus(true);
        }

        private void createExcel11Menus()
        {
            // As in the Word case, removing first prevents a second GoldMine popup.
            this.deleteExcel11Menus();
            this.create11Menus(false);
        }

        /// <summary>The classic menu: Word's template and link buttons, or Excel's recalc, link and export buttons.</summary>
        private void create11Menus(bool bWord)
        {
            // A failure partway is only logged. Buttons already added stay on the menu, and the
            // fields for the later buttons keep whatever values they had before.
            try
            {
                this.GMMenu = this.createGMMenuPopup();
                this.btnLaunchGMButton = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText("txtLaunchGM"), 0, false);
                this.btnLaunchGMButton.Click += this.LaunchGMButton_Click;
                this.btnInsertGMField = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText("txtFieldsControlCaption"), 0, true);
                this.btnInsertGMField.Click += this.InsertGMField_Click;
                // The caption is picked from bFlatText at the time the menu is built.
                this.btnFlat = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText(this.bFlatText ? "txtFieldFlat" : "txtFieldDynamic"), 0, false);
                this.btnFlat.Click += this.btnFlat_Click;
                if (bWord)
                {
                    this.btnSaveGMTemplate = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText("txtSaveAsGMTemplate"), 0, true);
                    this.btnSaveGMTemplate.Click += this.btnSaveGMTemplate_Click;
                    // This caption and the linked-document caption below are fixed text rather
                    // than taken from GetResourceText.
                    this.btnUpdateGMTemplate = this.AddButtonToGMMenu(this.GMMenu, "&Update Template", 0, false);
                    this.btnUpdateGMTemplate.Click += this.btnUpdateGMTemplate_Click;
                }
                else
                {
                    this.btnRecalc = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText("txtRecalc"), 0, false);
                    this.btnRecalc.Click += this.btnRecalc_Click;
                }
                this.btnSaveAsLink = this.AddButtonToGMMenu(this.GMMenu, "Save as &Linked Document", 0, !bWord);
                this.btnSaveAsLink.Click += this.btnSaveAsLink_Click;
                if (!bWord)
                {
                    this.btnExportExcel = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText("txtExcelExport"), 0, false);
                    this.btnExportExcel.Click += this.btnExportExcel_Click;
                }
                this.btnSetupButton = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText("txtSetup"), 0, true);
                this.btnSetupButton.Click += this.SetupButton_Click;
                this.btnAbout = this.AddButtonToGMMenu(this.GMMenu, ThreadHelper.GetResourceText("btnAbout"), 0, false);
                this.btnAbout.Click += this.btnAbout_Click;
            }
            catch (Exception e)
            {
                ThreadHelper.LogException(e);
            }
        }

        /// <summary>The toolbar with the field list (cmbFields) and its refresh button.</summary>
        private void CreateGMFieldsControl()
        {
            try
            {
                this.appCmdBars = (CommandBars)this.GetBaseOfficeObject(this.InvokeAppGetProperty("CommandBars"));
                // The arguments are the bar name, docked at the top, not a menu bar, and
                // temporary, so the bar is not kept once the host closes.
                this.GMFieldsBar = this.appCmdBars.Add(ThreadHelper.GetResourceText("txtFieldsControlCaption"), MsoBarPosition.msoBarTop, false, true);
                this.cmbFields = (CommandBarComboBox)this.GMFieldsBar.Controls.Add(MsoControlType.msoControlComboBox, Type.Missing, Type.Missing, Type.Missing, true);
                this.cmbFields.Tag = GM_FIELD_COMBO;
                this.cmbFields.Caption = ThreadHelper.GetResourceText("txtGMFields");
                this.cmbFields.Text = ThreadHelper.GetResourceText("txtChooseGMField");
                this.cmbFields.Change += this.cmbFields_Change;
                this.btnRefreshFields = (CommandBarButton)this.GMFieldsBar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
                this.btnRefreshFields.Tag = REF_GM;
                this.btnRefreshFields.Caption = ThreadHelper.GetResourceText("txtRefresh");
                this.btnRefreshFields.Style = MsoButtonStyle.msoButtonCaption;
                this.btnRefreshFields.Click += this.btnRefreshFields_Click;
                // A new command bar starts hidden, so it is shown only after all its controls are
                // in place.
                this.GMFieldsBar.Visible = true;
            }
            catch (Exception e)
            {
                ThreadHelper.LogException(e);
            }
        }

        /// <summary>Hooks Word's DocumentBeforeSave once.</summary>
        private void RegisterWordOpenDoc()
        {
            // The cast gives null when the host is not Word, and then nothing is hooked.
            Word.Application app = this.GetBaseOfficeObject(this.applicationObject) as Word.Application;
            if (app != null)
            {
                // Removing before adding keeps one subscription however often this runs. Removing
                // a handler that is not attached does nothing.
                app.DocumentBeforeSave -= this.app_DocumentBeforeSave;
                app.DocumentBeforeSave += this.app_DocumentBeforeSave;
            }
        }

        /// <summary>Hooks Excel's WorkbookOpen once.</summary>
        private void RegisterExcelOpenWS()
        {
            Excel.Application app = this.GetBaseOfficeObject(this.applicationObject) as Excel.Application;
            if (app != null)
            {
                // Removing first keeps a single WorkbookOpen subscription, as in the Word case.
                app.WorkbookOpen -= this.app_WorkbookOpen;
                app.WorkbookOpen += this.app_WorkbookOpen;
            }
        }

        /// <summary>Turns every CRM field of the document into the text it shows.</summary>
        private void FlattenWordFields(object ActiveDocument)
        {
            this.FlattenWordFields(ActiveDocument, null, null, null, true);
        }
    }
}
