/*
 * A modal login dialog: the user enters a username and password, and Login asks Auth.GetNewToken
 * for a token. On success the token goes into the AccessTokenJson property and the form closes; on
 * failure the error is shown and the dialog stays open. Cancel leaves the default token, whose
 * success is false, so callers tell the outcome from AccessTokenJson.success. The Register link
 * opens the sign-up URL passed to the constructor.
 */
using System;
using System.Windows.Forms;
using SplitMediaLabs.Xsplit.AddinFramework;
using XSplit.ControlLibrary;

namespace GoodGame
{
    public class frmLogin : Form
    {
        private Auth _auth;
        /// <summary>
        /// The HICON created from the resource bitmap; kept so Dispose can release it.
        /// </summary>
        private IntPtr _iconHandle;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        private System.ComponentModel.IContainer components;
        protected System.Windows.Forms.Label lblLivePassword;
        protected System.Windows.Forms.Label lblLiveUsername;
        protected System.Windows.Forms.Button btnLogin;
        protected XSplit.ControlLibrary.BorderlessTextField txtUsername;
        protected XSplit.ControlLibrary.BorderlessTextField txtPassword;
        protected System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.LinkLabel linkSignup;

        public AccessTokenJson AccessTokenJson
        {
            get { return _accessTokenJson; }
        }
        private AccessTokenJson _accessTokenJson = new AccessTokenJson();


        /// <summary>
        /// Builds only the controls, without the icon, the sign-up link or an Auth instance.
        /// </summary>
        public frmLogin()
        {
           InitializeComponent();
        }

        public frmLogin(string username, string signUpLinkUrl, Auth oauth)
        {
            InitializeComponent();
            CenterToParent();
            txtUsername.Text = username;
            using (var bitmap = Properties.Resources._16x16_goodgame)
            {
                // GetHicon creates a separate icon handle, so the bitmap can be disposed straight
                // after.
                _iconHandle = bitmap.GetHicon();
            }
            Icon = System.Drawing.Icon.FromHandle(_iconHandle);
            linkSignup.Links.Clear();
            // One link spans the whole label text, and its LinkData carries the URL that the click
            // handler opens.
            linkSignup.Links.Add(0, linkSignup.Text.Length, signUpLinkUrl);
            linkSignup.LinkClicked += linkSignup_LinkClicked;
            _auth = oauth;
        }

        void linkSignup_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Utils.OpenLinkInBrowser(e.Link.LinkData.ToString());
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The trimmed username is written back, so the request and the stored username both
            // use it; the password is checked trimmed but sent exactly as typed.
            txtUsername.Text = txtUsername.Text.Trim();

            // If either field is blank, the click is ignored silently and the dialog stays open.
            if (txtUsername.Text.Length == 0 || txtPassword.Text.Trim().Length == 0)
            {
                return;
            }

            var aToken = _auth.GetNewToken(txtUsername.Text, txtPassword.Text);
            if (aToken.success)
            {
                aToken.username = txtUsername.Text;
                _accessTokenJson = aToken;
                Close();
            }
            else
            {
                // The dialog stays open, so the user can correct the input and retry.
                frmMessageBox.Show(aToken.error_desc, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Both handlers are unhooked before the components are disposed.
            btnLogin.Click -= btnOK_Click;
            linkSignup.LinkClicked -= linkSignup_LinkClicked;

        // If this is a call to Dispose,
        // dispose all managed resources.
        if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            // Call base class implementation.
            base.Dispose(disposing);
            // Icon.FromHandle does not own the icon handle; on Windows it is destroyed here.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                DestroyIcon(_iconHandle);
            }
            _iconHandle = IntPtr.Zero;
        }

        private void InitializeComponent()
        {
        this.lblLivePassword = new System.Windows.Forms.Label();
        this.lblLiveUsername = new System.Windows.Forms.Label();
        this.btnLogin = new System.Windows.Forms.Button();
        this.txtUsername = new XSplit.ControlLibrary.BorderlessTextField();
        this.txtPassword = new XSplit.ControlLibrary.BorderlessTextField();
        this.btnCancel = new System.Windows.Forms.Button();
        this.linkSignup = new System.Windows.Forms.LinkLabel();
        this.SuspendLayout();
        //
        // lblLivePassword
        //
        this.lblLivePassword.Location = new System.Drawing.Point(23, 56);
        this.lblLivePassword.Name = "lblLivePassword";
        this.lblLivePassword.Size = new System.Drawing.Size(66, 20);
        this.lblLivePassword.TabIndex = 2;
        this.lblLivePassword.Text = "Password:";
        this.lblLivePassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // lblLiveUsername
        //
        this.lblLiveUsername.Location = new System.Drawing.Point(23, 33);
        this.lblLiveUsername.Name = "lblLiveUsername";
        this.lblLiveUsername.Size = new System.Drawing.Size(66, 20);
        this.lblLiveUsername.TabIndex = 0;
        this.lblLiveUsername.Text = "Username:";
        this.lblLiveUsername.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // btnLogin
        //
        this.btnLogin.Location = new System.Drawing.Point(204, 92);
        this.btnLogin.Name = "btnLogin";
        this.btnLogin.Size = new System.Drawing.Size(75, 23);
        this.btnLogin.TabIndex = 4;
        this.btnLogin.Text = "Login";
        this.btnLogin.UseVisualStyleBackColor = false;
        this.btnLogin.Click += new System.EventHandler(this.btnOK_Click);
        //
        // txtUsername
        //
        this.txtUsername.BackColor = System.Drawing.SystemColors.Window;
        this.txtUsername.ForeColor = System.Drawing.SystemColors.WindowText;
        this.txtUsername.Location = new System.Drawing.Point(89, 33);
        this.txtUsername.Name = "txtUsername";
        this.txtUsername.PasswordChar = '\x0000';
        this.txtUsername.ReadOnly = false;
        this.txtUsername.Size = new System.Drawing.Size(271, 20);
        this.txtUsername.TabIndex = 1;
        //
        // txtPassword
        //
        this.txtPassword.BackColor = System.Drawing.SystemColors.Window;
        this.txtPassword.ForeColor = System.Drawing.SystemColors.WindowText;
        this.txtPassword.Location = new System.Drawing.Point(89, 56);
        this.txtPassword.Name = "txtPassword";
        this.txtPassword.PasswordChar = '*';
        this.txtPassword.ReadOnly = false;
        this.txtPassword.Size = new System.Drawing.Size(271, 20);
        this.txtPassword.TabIndex = 3;
        //
        // btnCancel
        //
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(285, 92);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(75, 23);
        this.btnCancel.TabIndex = 9;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = false;
        //
        // linkSignup
        //
        this.linkSignup.ActiveLinkColor = System.Drawing.Color.SteelBlue;
        this.linkSignup.AutoSize = true;
        this.linkSignup.DisabledLinkColor = System.Drawing.Color.CornflowerBlue;
        this.linkSignup.LinkColor = System.Drawing.Color.SteelBlue;
        this.linkSignup.Location = new System.Drawing.Point(23, 97);
        this.linkSignup.Name = "linkSignup";
        this.linkSignup.Size = new System.Drawing.Size(46, 13);
        this.linkSignup.TabIndex = 10;
        this.linkSignup.TabStop = true;
        this.linkSignup.Text = "Register";
        this.linkSignup.VisitedLinkColor = System.Drawing.Color.LightSteelBlue;
        //
        // frmLogin
        //
        this.AcceptButton = this.btnLogin;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(383, 148);
        this.Controls.Add(this.linkSignup);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.lblLivePassword);
        this.Controls.Add(this.lblLiveUsername);
        this.Controls.Add(this.btnLogin);
        this.Controls.Add(this.txtUsername);
        this.Controls.Add(this.txtPassword);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "frmLogin";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "GoodGame.ru Authentication";
        this.ResumeLayout(false);
        this.PerformLayout();
        }
    }
}
