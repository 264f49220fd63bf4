namespace RallaZa
{
    using System.Windows.Forms;

    partial class frmExcelImport
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmExcelImport));
            this.pnlWelcome = new Panel();
            this.label3 = new Label();
            this.label2 = new Label();
            this.label1 = new Label();
            this.btnCancel = new Button();
            this.btnBack = new Button();
            this.btnNext = new Button();
            this.pnlRange = new Panel();
            this.lbRanges = new ListBox();
            this.label4 = new Label();
            this.label5 = new Label();
            this.pnlMap = new Panel();
            this.btnRemoveMapping = new Button();
            this.btnAddMapping = new Button();
            this.label10 = new Label();
            this.lbMappedFields = new ListBox();
            this.label9 = new Label();
            this.lbGMFields = new ListBox();
            this.label8 = new Label();
            this.lbExcelFields = new ListBox();
            this.label6 = new Label();
            this.label7 = new Label();
            this.pnlFinish = new Panel();
            this.progressBar1 = new ProgressBar();
            this.label11 = new Label();
            this.label12 = new Label();
            this.pnlWelcome.SuspendLayout();
            this.pnlRange.SuspendLayout();
            this.pnlMap.SuspendLayout();
            this.pnlFinish.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlWelcome
            // 
            this.pnlWelcome.Controls.Add(this.label3);
            this.pnlWelcome.Controls.Add(this.label2);
            this.pnlWelcome.Controls.Add(this.label1);
            this.pnlWelcome.Location = new System.Drawing.Point(4, 3);
            this.pnlWelcome.Name = "pnlWelcome";
            this.pnlWelcome.Size = new System.Drawing.Size(508, 268);
            this.pnlWelcome.TabIndex = 0;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 87);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(296, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "To begin the data selection and mapping process, click Next.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 54);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(438, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "The export wizard will help you easily and accurately transfer data from Excel in" +
    "to GoldMine.";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(8, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(463, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Welcome to the GoldMine PLUS for Microsoft Excel Export Wizard!";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(275, 283);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnBack
            // 
            this.btnBack.Enabled = false;
            this.btnBack.Location = new System.Drawing.Point(356, 283);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(75, 23);
            this.btnBack.TabIndex = 2;
            this.btnBack.Text = "&Back";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnNext
            // 
            this.btnNext.Location = new System.Drawing.Point(437, 283);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(75, 23);
            this.btnNext.TabIndex = 3;
            this.btnNext.Text = "&Next";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // pnlRange
            // 
            this.pnlRange.Controls.Add(this.lbRanges);
            this.pnlRange.Controls.Add(this.label4);
            this.pnlRange.Controls.Add(this.label5);
            this.pnlRange.Location = new System.Drawing.Point(528, 12);
            this.pnlRange.Name = "pnlRange";
            this.pnlRange.Size = new System.Drawing.Size(508, 268);
            this.pnlRange.TabIndex = 4;
            this.pnlRange.Visible = false;
            // 
            // lbRanges
            // 
            this.lbRanges.FormattingEnabled = true;
            this.lbRanges.Location = new System.Drawing.Point(13, 96);
            this.lbRanges.Name = "lbRanges";
            this.lbRanges.Size = new System.Drawing.Size(484, 160);
            this.lbRanges.TabIndex = 3;
            this.lbRanges.SelectedIndexChanged += new System.EventHandler(this.lbRanges_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(13, 54);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(485, 28);
            this.label4.TabIndex = 2;
            this.label4.Text = "Please choose the appropriate named Excel range from the options below and click" +
    " ‘Next’ to begin the data mapping process:";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(13, 11);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(485, 31);
            this.label5.TabIndex = 1;
            this.label5.Text = "GoldMine PLUS for Excel has detected multiple named ranges. You may export only" +
    " one named range at a time.";
            // 
            // pnlMap
            // 
            this.pnlMap.Controls.Add(this.btnRemoveMapping);
            this.pnlMap.Controls.Add(this.btnAddMapping);
            this.pnlMap.Controls.Add(this.label10);
            this.pnlMap.Controls.Add(this.lbMappedFields);
            this.pnlMap.Controls.Add(this.label9);
            this.pnlMap.Controls.Add(this.lbGMFields);
            this.pnlMap.Controls.Add(this.label8);
            this.pnlMap.Controls.Add(this.lbExcelFields);
            this.pnlMap.Controls.Add(this.label6);
            this.pnlMap.Controls.Add(this.label7);
            this.pnlMap.Location = new System.Drawing.Point(4, 342);
            this.pnlMap.Name = "pnlMap";
            this.pnlMap.Size = new System.Drawing.Size(508, 268);
            this.pnlMap.TabIndex = 5;
            this.pnlMap.Visible = false;
            // 
            // btnRemoveMapping
            // 
            this.btnRemoveMapping.Enabled = false;
            this.btnRemoveMapping.Location = new System.Drawing.Point(358, 220);
            this.btnRemoveMapping.Name = "btnRemoveMapping";
            this.btnRemoveMapping.Size = new System.Drawing.Size(109, 26);
            this.btnRemoveMapping.TabIndex = 12;
            this.btnRemoveMapping.Text = "Remove Mapping";
            this.btnRemoveMapping.UseVisualStyleBackColor = true;
            this.btnRemoveMapping.Click += new System.EventHandler(this.btnRemoveMapping_Click);
            // 
            // btnAddMapping
            // 
            this.btnAddMapping.Enabled = false;
            this.btnAddMapping.Location = new System.Drawing.Point(114, 220);
            this.btnAddMapping.Name = "btnAddMapping";
            this.btnAddMapping.Size = new System.Drawing.Size(109, 26);
            this.btnAddMapping.TabIndex = 11;
            this.btnAddMapping.Text = "Add Mapping";
            this.btnAddMapping.UseVisualStyleBackColor = true;
            this.btnAddMapping.Click += new System.EventHandler(this.btnAddMapping_Click);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(329, 103);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(76, 13);
            this.label10.TabIndex = 8;
            this.label10.Text = "Mapped Fields";
            // 
            // lbMappedFields
            // 
            this.lbMappedFields.FormattingEnabled = true;
            this.lbMappedFields.Location = new System.Drawing.Point(329, 119);
            this.lbMappedFields.Name = "lbMappedFields";
            this.lbMappedFields.Size = new System.Drawing.Size(166, 95);
            this.lbMappedFields.TabIndex = 7;
            this.lbMappedFields.SelectedIndexChanged += new System.EventHandler(this.lbMappedFields_SelectedIndexChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(171, 103);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(82, 13);
            this.label9.TabIndex = 6;
            this.label9.Text = "GoldMine Fields";
            // 
            // lbGMFields
            // 
            this.lbGMFields.FormattingEnabled = true;
            this.lbGMFields.Location = new System.Drawing.Point(171, 119);
            this.lbGMFields.Name = "lbGMFields";
            this.lbGMFields.Size = new System.Drawing.Size(152, 95);
            this.lbGMFields.TabIndex = 5;
            this.lbGMFields.SelectedIndexChanged += new System.EventHandler(this.lbGMFields_SelectedIndexChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(13, 103);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(63, 13);
            this.label8.TabIndex = 4;
            this.label8.Text = "Excel Fields";
            // 
            // lbExcelFields
            // 
            this.lbExcelFields.FormattingEnabled = true;
            this.lbExcelFields.Location = new System.Drawing.Point(13, 119);
            this.lbExcelFields.Name = "lbExcelFields";
            this.lbExcelFields.Size = new System.Drawing.Size(152, 95);
            this.lbExcelFields.TabIndex = 3;
            this.lbExcelFields.SelectedIndexChanged += new System.EventHandler(this.lbExcelFields_SelectedIndexChanged);
            // 
            // label6
            // 
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.label6.Location = new System.Drawing.Point(13, 44);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(482, 59);
            this.label6.TabIndex = 2;
            this.label6.Text = resources.GetString("label6.Text");
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(13, 11);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(485, 31);
            this.label7.TabIndex = 1;
            this.label7.Text = "Please select the field(s) from the named Excel range, next choose the GoldMine " +
    "field(s) to which they will be mapped and then click \'Add Mapping\' below:";
            // 
            // pnlFinish
            // 
            this.pnlFinish.Controls.Add(this.progressBar1);
            this.pnlFinish.Controls.Add(this.label11);
            this.pnlFinish.Controls.Add(this.label12);
            this.pnlFinish.Location = new System.Drawing.Point(528, 342);
            this.pnlFinish.Name = "pnlFinish";
            this.pnlFinish.Size = new System.Drawing.Size(508, 268);
            this.pnlFinish.TabIndex = 6;
            this.pnlFinish.Visible = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(46, 183);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(416, 30);
            this.progressBar1.TabIndex = 5;
            this.progressBar1.Visible = false;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(19, 119);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(470, 51);
            this.label11.TabIndex = 2;
            this.label11.Text = resources.GetString("label11.Text");
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label12.Location = new System.Drawing.Point(55, 29);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(398, 20);
            this.label12.TabIndex = 1;
            this.label12.Text = "GoldMine is now ready to export your Excel data!";
            this.label12.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // frmExcelImport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(1050, 718);
            this.Controls.Add(this.pnlFinish);
            this.Controls.Add(this.pnlMap);
            this.Controls.Add(this.pnlRange);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pnlWelcome);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmExcelImport";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Import Contact Data into GoldMine";
            this.Load += new System.EventHandler(this.frmExcelImport_Load);
            this.pnlWelcome.ResumeLayout(false);
            this.pnlWelcome.PerformLayout();
            this.pnlRange.ResumeLayout(false);
            this.pnlMap.ResumeLayout(false);
            this.pnlMap.PerformLayout();
            this.pnlFinish.ResumeLayout(false);
            this.pnlFinish.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion


        private Panel pnlWelcome;
        private Label label2;
        private Label label1;
        private Button btnCancel;
        private Button btnBack;
        private Button btnNext;
        private Label label3;
        private Panel pnlRange;
        private ListBox lbRanges;
        private Label label4;
        private Label label5;
        private Panel pnlMap;
        private Label label10;
        private ListBox lbMappedFields;
        private Label label9;
        private ListBox lbGMFields;
        private Label label8;
        private ListBox lbExcelFields;
        private Label label6;
        private Label label7;
        private Button btnRemoveMapping;
        private Button btnAddMapping;
        private Panel pnlFinish;
        private Label label11;
        private Label label12;
        private ProgressBar progressBar1;
    }
}
