using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using RallaZa.Properties;

namespace RallaZa
{
    /// <summary>A question with Yes / No and an optional "don't ask again" box.</summary>
    public class frmYesNoWithDontAsk : Form
    {
        public Label lblMessage = new Label();
        public CheckBox chkDontAsk = new CheckBox();
        public Button btnYes = new Button();
        public Button btnNo = new Button();

        public frmYesNoWithDontAsk()
        {
            this.Text = ThreadHelper.SAPPTITLE;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ClientSize = new Size(380, 150);
            this.lblMessage.SetBounds(12, 12, 356, 70);
            this.chkDontAsk.SetBounds(12, 86, 356, 20);
            this.chkDontAsk.Text = ThreadHelper.GetResourceText("txtDontShowAgain");
            this.btnYes.SetBounds(200, 114, 80, 26);
            this.btnYes.Text = ThreadHelper.GetResourceText("txtYes");
            this.btnYes.DialogResult = DialogResult.Yes;
            this.btnNo.SetBounds(288, 114, 80, 26);
            this.btnNo.Text = ThreadHelper.GetResourceText("txtNo");
            this.btnNo.DialogResult = DialogResult.No;
            this.AcceptButton = this.btnYes;
            this.CancelButton = this.btnNo;
            this.Controls.AddRange(new Control[] { this.lblMessage, this.chkDontAsk, this.btnYes, this.btnNo });
        }
    }

    /// <summary>Asks whether to start the CRM; the box stops the question for good.</summary>
    public class frmAskToStartGM : frmYesNoWithDontAsk
    {
        public bool bStartGM = false;

        public frmAskToStartGM()
        {
            this.lblMessage.Text = ThreadHelper.GetResourceText("txtFrmStartGMQuestion");
            this.chkDontAsk.Text = ThreadHelper.GetResourceText("txtFrmStartGMChkBoxDontAsk");
            this.TopMost = true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            this.bStartGM = this.DialogResult == DialogResult.Yes;
            if (this.chkDontAsk.Checked)
            {
                Settings.Default.ReallyDontAsk = true;
                Settings.Default.Save();
            }
            base.OnFormClosed(e);
        }
    }

    /// <summary>Starts the CRM and waits until it runs (the user has logged in), or until Cancel.</summary>
    public class frmWaitingToLogIn : Form
    {
        public bool isWord = true;
        public bool showMessage = true;
        private Label lblWait = new Label();
        private Button btnCancel = new Button();
        private Timer tmrPoll = new Timer();

        public frmWaitingToLogIn()
        {
            this.Text = ThreadHelper.SAPPTITLE;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ControlBox = false;
            this.TopMost = true;
            this.ClientSize = new Size(300, 90);
            this.lblWait.SetBounds(12, 12, 276, 36);
            this.lblWait.Text = ThreadHelper.GetResourceText("txtWaitingForGM");
            this.btnCancel.SetBounds(208, 54, 80, 26);
            this.btnCancel.Text = ThreadHelper.GetResourceText("txtCancel");
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.CancelButton = this.btnCancel;
            this.Controls.AddRange(new Control[] { this.lblWait, this.btnCancel });
            this.tmrPoll.Interval = 500;
            this.tmrPoll.Tick += new EventHandler(tmrPoll_Tick);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.tmrPoll.Start();
        }

        // Making the API objects starts the CRM, so the user can log in.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            GoldMineUISystem.CreateGMObjects(true);
        }

        private void tmrPoll_Tick(object sender, EventArgs e)
        {
            if (ThreadHelper.IsGMRunning())
            {
                this.tmrPoll.Stop();
                this.DialogResult = DialogResult.OK;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            this.tmrPoll.Stop();
            if (this.showMessage && this.DialogResult != DialogResult.OK)
            {
                MessageBox.Show(ThreadHelper.GetResourceText("txtFrmStartGM"), ThreadHelper.SAPPTITLE);
            }
            base.OnFormClosed(e);
        }
    }

    /// <summary>The add-in's name, version and icon.</summary>
    public class AboutBox1 : Form
    {
        public AboutBox1()
        {
            this.Text = ThreadHelper.GetResourceText("txtAbout");
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(320, 110);
            Icon icon = ThreadHelper.g_Resource.GetObject("GMIcon") as Icon;
            if (icon != null)
            {
                this.Icon = icon;
                PictureBox pic = new PictureBox();
                pic.SetBounds(12, 12, 32, 32);
                pic.Image = icon.ToBitmap();
                this.Controls.Add(pic);
            }
            Label lblTitle = new Label();
            lblTitle.SetBounds(56, 12, 252, 20);
            lblTitle.Text = ThreadHelper.SAPPTITLE;
            Label lblVersion = new Label();
            lblVersion.SetBounds(56, 36, 252, 20);
            lblVersion.Text = ThreadHelper.GetResourceText("txtVersion") + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Button btnOK = new Button();
            btnOK.SetBounds(228, 74, 80, 26);
            btnOK.Text = ThreadHelper.GetResourceText("txtOK");
            btnOK.DialogResult = DialogResult.OK;
            this.AcceptButton = btnOK;
            this.CancelButton = btnOK;
            this.Controls.AddRange(new Control[] { lblTitle, lblVersion, btnOK });
        }
    }
}
