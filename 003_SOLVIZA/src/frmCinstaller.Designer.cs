namespace SOLVIZA
{
    partial class frmCinstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmCinstaller));
            this.pnOptions = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.clDeletions = new System.Windows.Forms.CheckedListBox();
            this.clAdditions = new System.Windows.Forms.CheckedListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.txtBackup = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.labelInfo = new System.Windows.Forms.Label();
            this.pnBackup = new System.Windows.Forms.Panel();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.cmbTemplateLists = new System.Windows.Forms.ComboBox();
            this.pnBlank = new System.Windows.Forms.Panel();
            this.label8 = new System.Windows.Forms.Label();
            this.pnTemplateChooser = new System.Windows.Forms.Panel();
            this.label7 = new System.Windows.Forms.Label();
            this.pnlWelcome = new System.Windows.Forms.Panel();
            this.wbWelcomeText = new System.Windows.Forms.WebBrowser();
            this.lbSubTitle = new System.Windows.Forms.Label();
            this.lbMainTitle = new System.Windows.Forms.Label();
            this.wbFinish = new System.Windows.Forms.WebBrowser();
            this.pnFinish = new System.Windows.Forms.Panel();
            this.pnlNav = new System.Windows.Forms.Panel();
            this.lbProgress = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pnOptions.SuspendLayout();
            this.pnBackup.SuspendLayout();
            this.pnTemplateChooser.SuspendLayout();
            this.pnlWelcome.SuspendLayout();
            this.pnFinish.SuspendLayout();
            this.pnlNav.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pnOptions
            // 
            this.pnOptions.Controls.Add(this.label3);
            this.pnOptions.Controls.Add(this.label2);
            this.pnOptions.Controls.Add(this.clDeletions);
            this.pnOptions.Controls.Add(this.clAdditions);
            this.pnOptions.Controls.Add(this.label1);
            this.pnOptions.Location = new System.Drawing.Point(502, 1);
            this.pnOptions.Name = "pnOptions";
            this.pnOptions.Size = new System.Drawing.Size(327, 219);
            this.pnOptions.TabIndex = 14;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.Color.Blue;
            this.label3.Location = new System.Drawing.Point(6, 175);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(51, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Deletions";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.Color.Blue;
            this.label2.Location = new System.Drawing.Point(6, 39);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(101, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Additions / Updates";
            // 
            // clDeletions
            // 
            this.clDeletions.CheckOnClick = true;
            this.clDeletions.FormattingEnabled = true;
            this.clDeletions.Items.AddRange(new object[] {
            "F2 Lookups"});
            this.clDeletions.Location = new System.Drawing.Point(4, 194);
            this.clDeletions.MultiColumn = true;
            this.clDeletions.Name = "clDeletions";
            this.clDeletions.Size = new System.Drawing.Size(318, 19);
            this.clDeletions.TabIndex = 2;
            // 
            // clAdditions
            // 
            this.clAdditions.CheckOnClick = true;
            this.clAdditions.FormattingEnabled = true;
            this.clAdditions.Items.AddRange(new object[] {
            "Fields ",
            "Details ",
            "F2 Lookups ",
            "Document Templates ",
            "GoldMine Reports ",
            "Automated Processes(tm) ",
            "Filters ",
            "Import/Export Profiles ",
            "E-Mail Templates ",
            "InfoCenter(tm) ",
            "Custom Macros ",
            "Scripts ",
            "User Preferences ",
            "Lookup.ini / Predial.ini"});
            this.clAdditions.Location = new System.Drawing.Point(4, 60);
            this.clAdditions.MultiColumn = true;
            this.clAdditions.Name = "clAdditions";
            this.clAdditions.Size = new System.Drawing.Size(318, 109);
            this.clAdditions.TabIndex = 1;
            this.clAdditions.ThreeDCheckBoxes = true;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(3, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(321, 28);
            this.label1.TabIndex = 0;
            this.label1.Text = "Select the type of customization options you wish to apply to your GoldMine insta" +
    "llation:";
            // 
            // txtBackup
            // 
            this.txtBackup.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtBackup.Location = new System.Drawing.Point(130, 197);
            this.txtBackup.MaxLength = 3;
            this.txtBackup.Name = "txtBackup";
            this.txtBackup.Size = new System.Drawing.Size(67, 20);
            this.txtBackup.TabIndex = 3;
            this.txtBackup.Text = "NO";
            this.txtBackup.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(21, 177);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(285, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "Did you read, understand and follow the directions above? ";
            // 
            // labelInfo
            // 
            this.labelInfo.AutoSize = true;
            this.labelInfo.Location = new System.Drawing.Point(12, 293);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(105, 13);
            this.labelInfo.TabIndex = 13;
            this.labelInfo.Text = "Panel Size: 327, 219";
            this.labelInfo.Visible = false;
            // 
            // pnBackup
            // 
            this.pnBackup.Controls.Add(this.txtBackup);
            this.pnBackup.Controls.Add(this.label6);
            this.pnBackup.Controls.Add(this.label5);
            this.pnBackup.Controls.Add(this.label4);
            this.pnBackup.Location = new System.Drawing.Point(835, 1);
            this.pnBackup.Name = "pnBackup";
            this.pnBackup.Size = new System.Drawing.Size(327, 219);
            this.pnBackup.TabIndex = 16;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(8, 97);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(311, 42);
            this.label5.TabIndex = 1;
            this.label5.Text = "Type the word YES in the box below to indicate that you have read  the text above" +
    " and have completed a backup of your GoldMine installation.";
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.ForeColor = System.Drawing.Color.Blue;
            this.label4.Location = new System.Drawing.Point(8, 16);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(311, 61);
            this.label4.TabIndex = 0;
            this.label4.Text = "As a safety measure and in the event that you may want to undo changes made by th" +
    "is customization installer you should create a backup of your current GoldMine i" +
    "nstallation before continuing.";
            // 
            // cmbTemplateLists
            // 
            this.cmbTemplateLists.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTemplateLists.FormattingEnabled = true;
            this.cmbTemplateLists.Location = new System.Drawing.Point(24, 138);
            this.cmbTemplateLists.Name = "cmbTemplateLists";
            this.cmbTemplateLists.Size = new System.Drawing.Size(281, 21);
            this.cmbTemplateLists.TabIndex = 1;
            // 
            // pnBlank
            // 
            this.pnBlank.Location = new System.Drawing.Point(16, 309);
            this.pnBlank.Name = "pnBlank";
            this.pnBlank.Size = new System.Drawing.Size(327, 219);
            this.pnBlank.TabIndex = 15;
            // 
            // label8
            // 
            this.label8.ForeColor = System.Drawing.Color.Blue;
            this.label8.Location = new System.Drawing.Point(10, 79);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(295, 31);
            this.label8.TabIndex = 2;
            this.label8.Text = "Please choose a template from the drop down list below and click the Next button " +
    "to continue:";
            // 
            // pnTemplateChooser
            // 
            this.pnTemplateChooser.Controls.Add(this.label8);
            this.pnTemplateChooser.Controls.Add(this.cmbTemplateLists);
            this.pnTemplateChooser.Controls.Add(this.label7);
            this.pnTemplateChooser.Location = new System.Drawing.Point(835, 293);
            this.pnTemplateChooser.Name = "pnTemplateChooser";
            this.pnTemplateChooser.Size = new System.Drawing.Size(327, 219);
            this.pnTemplateChooser.TabIndex = 18;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(7, 3);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(311, 67);
            this.label7.TabIndex = 0;
            this.label7.Text = resources.GetString("label7.Text");
            // 
            // pnlWelcome
            // 
            this.pnlWelcome.Controls.Add(this.wbWelcomeText);
            this.pnlWelcome.Controls.Add(this.lbSubTitle);
            this.pnlWelcome.Controls.Add(this.lbMainTitle);
            this.pnlWelcome.Location = new System.Drawing.Point(158, -1);
            this.pnlWelcome.Name = "pnlWelcome";
            this.pnlWelcome.Size = new System.Drawing.Size(327, 219);
            this.pnlWelcome.TabIndex = 11;
            // 
            // wbWelcomeText
            // 
            this.wbWelcomeText.AllowNavigation = false;
            this.wbWelcomeText.AllowWebBrowserDrop = false;
            this.wbWelcomeText.IsWebBrowserContextMenuEnabled = false;
            this.wbWelcomeText.Location = new System.Drawing.Point(8, 50);
            this.wbWelcomeText.MinimumSize = new System.Drawing.Size(20, 20);
            this.wbWelcomeText.Name = "wbWelcomeText";
            this.wbWelcomeText.ScriptErrorsSuppressed = true;
            this.wbWelcomeText.Size = new System.Drawing.Size(310, 165);
            this.wbWelcomeText.TabIndex = 3;
            // 
            // lbSubTitle
            // 
            this.lbSubTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbSubTitle.Location = new System.Drawing.Point(5, 28);
            this.lbSubTitle.Name = "lbSubTitle";
            this.lbSubTitle.Size = new System.Drawing.Size(316, 19);
            this.lbSubTitle.TabIndex = 2;
            this.lbSubTitle.Text = "subtitle";
            this.lbSubTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbMainTitle
            // 
            this.lbMainTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbMainTitle.Location = new System.Drawing.Point(5, 2);
            this.lbMainTitle.Name = "lbMainTitle";
            this.lbMainTitle.Size = new System.Drawing.Size(316, 26);
            this.lbMainTitle.TabIndex = 1;
            this.lbMainTitle.Text = "Main Title";
            this.lbMainTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // wbFinish
            // 
            this.wbFinish.AllowNavigation = false;
            this.wbFinish.AllowWebBrowserDrop = false;
            this.wbFinish.IsWebBrowserContextMenuEnabled = false;
            this.wbFinish.Location = new System.Drawing.Point(2, 2);
            this.wbFinish.MinimumSize = new System.Drawing.Size(20, 20);
            this.wbFinish.Name = "wbFinish";
            this.wbFinish.ScriptErrorsSuppressed = true;
            this.wbFinish.Size = new System.Drawing.Size(322, 214);
            this.wbFinish.TabIndex = 4;
            // 
            // pnFinish
            // 
            this.pnFinish.Controls.Add(this.wbFinish);
            this.pnFinish.Location = new System.Drawing.Point(499, 309);
            this.pnFinish.Name = "pnFinish";
            this.pnFinish.Size = new System.Drawing.Size(327, 219);
            this.pnFinish.TabIndex = 17;
            // 
            // pnlNav
            // 
            this.pnlNav.Controls.Add(this.lbProgress);
            this.pnlNav.Controls.Add(this.btnCancel);
            this.pnlNav.Controls.Add(this.btnNext);
            this.pnlNav.Controls.Add(this.btnBack);
            this.pnlNav.Location = new System.Drawing.Point(159, 220);
            this.pnlNav.Name = "pnlNav";
            this.pnlNav.Size = new System.Drawing.Size(326, 70);
            this.pnlNav.TabIndex = 12;
            // 
            // lbProgress
            // 
            this.lbProgress.Location = new System.Drawing.Point(3, 1);
            this.lbProgress.Name = "lbProgress";
            this.lbProgress.Size = new System.Drawing.Size(320, 36);
            this.lbProgress.TabIndex = 4;
            this.lbProgress.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(254, 40);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(62, 26);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnNext
            // 
            this.btnNext.Location = new System.Drawing.Point(188, 40);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(62, 26);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "&Next >";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // btnBack
            // 
            this.btnBack.Location = new System.Drawing.Point(122, 40);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(62, 26);
            this.btnBack.TabIndex = 1;
            this.btnBack.Text = "< &Back";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, -1);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(157, 291);
            this.pictureBox1.TabIndex = 10;
            this.pictureBox1.TabStop = false;
            // 
            // frmCinstaller
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(1437, 772);
            this.Controls.Add(this.pnOptions);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.pnBackup);
            this.Controls.Add(this.pnBlank);
            this.Controls.Add(this.pnTemplateChooser);
            this.Controls.Add(this.pnlWelcome);
            this.Controls.Add(this.pnFinish);
            this.Controls.Add(this.pnlNav);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCinstaller";
            this.Text = "Customization Installer";
            this.Load += new System.EventHandler(this.frmCinstaller_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmCinstaller_FormClosing);
            this.pnOptions.ResumeLayout(false);
            this.pnOptions.PerformLayout();
            this.pnBackup.ResumeLayout(false);
            this.pnBackup.PerformLayout();
            this.pnTemplateChooser.ResumeLayout(false);
            this.pnlWelcome.ResumeLayout(false);
            this.pnFinish.ResumeLayout(false);
            this.pnlNav.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel pnOptions;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.CheckedListBox clDeletions;
        private System.Windows.Forms.CheckedListBox clAdditions;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtBackup;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.Panel pnBackup;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox cmbTemplateLists;
        private System.Windows.Forms.Panel pnBlank;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Panel pnTemplateChooser;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Panel pnlWelcome;
        private System.Windows.Forms.WebBrowser wbWelcomeText;
        private System.Windows.Forms.Label lbSubTitle;
        private System.Windows.Forms.Label lbMainTitle;
        private System.Windows.Forms.WebBrowser wbFinish;
        private System.Windows.Forms.Panel pnFinish;
        private System.Windows.Forms.Panel pnlNav;
        private System.Windows.Forms.Label lbProgress;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.PictureBox pictureBox1;
    }
}
