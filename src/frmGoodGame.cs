/*
 * A properties form for a streaming channel, built on ChannelPropsForm1, that signs the user in
 * with a token and reports viewer counts to a stream monitor. The constructor swaps the base
 * username validation for UsernameOrPasswordValidated, which is hooked to both text boxes. That
 * handler trims the name, reloads a stored token or requests a new one, saves it, and then runs
 * the base validation. Tokens are stored per user under ServiceId plus the username and are loaded
 * again on form load. A single LiveStats monitor polls OnFetchChannelMetrics, which asks Auth for
 * the current viewer count.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;
using XSplit.ControlLibrary;

namespace GoodGame
{
    public class frmGoodGame : ChannelPropsForm1
    {
        #region Static Variables

        public static string ServiceName = "GoodGame";
        public static string MenuName = "GoodGame.ru";
        public static Bitmap ServiceIcon = Properties.Resources._16x16_goodgame;

        #endregion

        #region Private Methods and Properties

        private System.ComponentModel.IContainer components;

        public override Guid _serviceId
        {
            get { return new Guid("6F8C8518-BE9B-486B-98D1-D0CB177EE57F"); }
        }

        public frmGoodGame()
        {
            InitializeComponent();
            _serviceName = ServiceName;
            // In design mode the constructor stops here, before the handler swap and before Auth
            // is created.
            if (DesignMode) return;

            // Unhooks the base handler so that base.txtUsername_Validated runs once, at the end of
            // UsernameOrPasswordValidated, after the token work.
            txtUsername.Validated -= base.txtUsername_Validated;
            // One Auth instance is shared as StreamAuth and as oauth, so a token loaded here is
            // the one the base form uses.
            StreamAuth = oauth = new Auth(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            // The stored token is loaded before base.OnLoad runs, so it is in place for the base
            // load logic.
            LoadTokenCredentials();
            base.OnLoad(e);
        }

        protected override void FetchChannels2()
        {
            try
            {
                // A ShowMessageException shows its own message. Any other exception is logged and
                // replaced by a generic localized warning. Neither is rethrown.
                base.FetchChannels2();
            }
            catch (ShowMessageException ex)
            {
                frmMessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Utils.WriteToDebugView(ex.ToString());
                Utils.LogException(ex);
                frmMessageBox.Show(GetLocalizedText("msgGeneralWebApiError"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        Auth oauth;
        public void LoadTokenCredentials()
        {
            // Reads from the key ServiceId + Channel.Username, then loads the first profile whose
            // "username" matches exactly. If none matches, oauth is left as it was.
            if (Channel == null || string.IsNullOrEmpty(Channel.Username)) return;

            var profiles = ServicePropertiesList.Deserialize(Host.LoadShareServiceData(ServiceId + Channel.Username));

            if (profiles.Count > 0)
            {
                foreach (var p in profiles)
                {
                    if (string.Equals(p.GetStringProperty("username"), Channel.Username))
                    {
                        oauth.LoadToken(p);
                        break;
                    }
                }
            }
        }

        public bool SaveTokenCredentials(AccessTokenJson json)
        {
            oauth.AccessTokenJson = json;
            // The new account goes to the front of ServiceProfiles, and the whole list is written
            // under ServiceId + oauth.Username.
            ServiceProfiles.Insert(0, oauth.CreateNewAccount());
            Host.StoreShareServiceData(ServiceId + oauth.Username, ServiceProfiles.Serialize());
            return oauth.IsAuthorized;
        }

        void UsernameOrPasswordValidated(object sender, EventArgs e)
        {
            // The previous flag value is restored rather than cleared, so trimming counts as a
            // programmatic change even inside a nested call.
            var wasProgrammaticChange = programmaticChange;
            programmaticChange = true;
            txtUsername.Text = txtUsername.Text.Trim();
            programmaticChange = wasProgrammaticChange;

            if (txtUsername.Text.Length > 0) 
            {
                if (!oauth.IsAuthorized)
                {
                    // When not yet authorized, a stored token is tried first, which may avoid a
                    // network request.
                    LoadTokenCredentials();
                    fetchChannels = true;
                }

                // A fresh token is requested when still unauthorized or when the typed name or
                // password differs from what oauth holds. A password that is only blanks skips the
                // request.
                if (!oauth.IsAuthorized || oauth.Username != txtUsername.Text ||
                    oauth.Password != txtPassword.Text)
                {
                    if (txtUsername.Text.Length > 0 && txtPassword.Text.Trim().Length > 0)
                    {
                        AccessTokenJson json;
                        using (new WaitCursor())
                        {
                            json = oauth.GetNewToken(txtUsername.Text, txtPassword.Text);
                        }


                        json.username = txtUsername.Text;
                        SaveTokenCredentials(json);
                        fetchChannels = true;
                    }
                }
            }

            // The base validation runs on every path, including an empty username.
            base.txtUsername_Validated(sender, e);
        }

        protected override bool
            UseKbitAudioRate
        {
            get { return true; }
        }

        LiveStats monitor;
        public override IStreamStat CreateStreamMonitor(string channelName)
        {
            // The monitor is created once and reused. The channelName argument is not used.
            if (monitor == null)
            {
                monitor = new LiveStats() { Interval = 15000 };
                monitor.SetFetchChannelMetricsHandler(OnFetchChannelMetrics);
            }
            return monitor;
        }

        private void OnFetchChannelMetrics()
        {
            // Does nothing while the viewer count is hidden.
            if (monitor == null || monitor.HideViewerCount) return;

            if (oauth == null)
            {
                // If oauth is missing, a new Auth bound to this form is built, and its username
                // and channel are taken from Channel when it has none.
                oauth = new Auth(this);

                if (string.IsNullOrEmpty(oauth.Username) && Channel != null)
                {
                    oauth.Username = Channel.Username;
                    oauth.Channel = Channel;
                }
            }

            var channelInfo = oauth.GetChannelInfo();
            // A null result leaves the last viewer count shown.
            if (channelInfo == null) return;
            monitor.SetViewerCount(channelInfo.viewers);
        }

        protected override void OnBeforeFixChannelSettings(bool isEditing)
        {
            base.OnBeforeFixChannelSettings(isEditing);
            if (Channel != null && Channel.IsPreInstalled)
            {
                // After the base fix-up, a pre-installed channel is reset to ChannelDefaults2.
                Channel.CopyFrom2(ChannelDefaults2);
            }
        }

        VideoEncodingConfig custVec;
        protected override void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig vec)
        {
            base.OnVideoEncodingConfigBeforeShowDialog(vec);
            vec.AfterInitFields = OnAfterInitFields;
            custVec = vec;
        }

        private void OnAfterInitFields(bool reset)
        {
            if (reset)
            {
                // Only on reset, both buffer fields become max bitrate times the multiplier. For
                // example, 3000 × 2 gives 6000.
                custVec.numBuffer.Value = custVec.numBuffer2.Value = numMaxBitrate2.Value * MaxBitrateToBufferSizeMultiplier;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The banner image is disposed and the Validated handlers are unhooked before the
            // components and the base are disposed.
            if (pictureBox1.Image != null)
            {
                pictureBox1.Image.Dispose();
                pictureBox1.Image = null;
            }
            txtUsername.Validated -= UsernameOrPasswordValidated;
            txtPassword.Validated -= UsernameOrPasswordValidated;
            StreamAuth = null;

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Besides layout overrides on base controls, this is where both Validated events are
        /// hooked to UsernameOrPasswordValidated.
        /// </summary>
        private void InitializeComponent()
        {
            grpChannelCustom.SuspendLayout();
            grpChannel.SuspendLayout();
            grpVideoEncoding.SuspendLayout();
            grpAudioEncoding.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
            pnlBwTest.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate)).BeginInit();
            pnlNConfigure.SuspendLayout();
            pnlNExtra.SuspendLayout();
            pnlNBuffer.SuspendLayout();
            pnlNResolution.SuspendLayout();
            pnlNPreset.SuspendLayout();
            pnlNMaxKeyint.SuspendLayout();
            pnlNQuality.SuspendLayout();
            pnlStrictCBR.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate2)).BeginInit();
            flpStreamDelay.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(numStreamDelay)).BeginInit();
            pnlNFPS.SuspendLayout();
            grpNetworkConnection.SuspendLayout();
            flpMultitrack.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pbMultitrack)).BeginInit();
            SuspendLayout();
            // 
            // grpChannelCustom
            // 
            grpChannelCustom.Location = new Point(71, 12);
            grpChannelCustom.Margin = new System.Windows.Forms.Padding(4);
            grpChannelCustom.Padding = new System.Windows.Forms.Padding(4);
            // 
            // cboFlashUserAgent2
            // 
            cboFlashUserAgent2.Margin = new System.Windows.Forms.Padding(2);
            // 
            // lblIngest
            // 
            lblIngest.Location = new Point(500, 91);
            lblIngest.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            // 
            // cboIngest
            // 
            cboIngest.Location = new Point(500, 95);
            cboIngest.Margin = new System.Windows.Forms.Padding(4);
            cboIngest.Size = new Size(349, 21);
            // 
            // grpChannel
            // 
            grpChannel.Margin = new System.Windows.Forms.Padding(5);
            grpChannel.Padding = new System.Windows.Forms.Padding(5);
            grpChannel.Size = new Size(519, 90);
            // 
            // chkRecordStream
            // 
            chkRecordStream.Location = new Point(68, 283);
            chkRecordStream.Margin = new System.Windows.Forms.Padding(5);
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(515, 379);
            btnCancel.Margin = new System.Windows.Forms.Padding(5);
            btnCancel.TabIndex = 11;
            // 
            // btnOK
            // 
            btnOK.Location = new Point(434, 379);
            btnOK.Margin = new System.Windows.Forms.Padding(5);
            btnOK.TabIndex = 10;
            // 
            // txtUsername
            // 
            txtUsername.Validated += new System.EventHandler(UsernameOrPasswordValidated);
            // 
            // txtPassword
            // 
            txtPassword.Validated += new System.EventHandler(UsernameOrPasswordValidated);
            // 
            // cboStreamChannel
            // 
            cboStreamChannel.Margin = new System.Windows.Forms.Padding(5);
            cboStreamChannel.Size = new Size(349, 21);
            // 
            // grpVideoEncoding
            // 
            grpVideoEncoding.Location = new Point(71, 108);
            grpVideoEncoding.Margin = new System.Windows.Forms.Padding(5);
            grpVideoEncoding.Padding = new System.Windows.Forms.Padding(5);
            // 
            // grpAudioEncoding
            // 
            grpAudioEncoding.Location = new Point(71, 180);
            grpAudioEncoding.Margin = new System.Windows.Forms.Padding(5);
            grpAudioEncoding.Padding = new System.Windows.Forms.Padding(5);
            // 
            // pictureBox1
            // 
            pictureBox1.Image = Properties.Resources.vert_goodgame;
            pictureBox1.Location = new Point(3, 10);
            pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            pictureBox1.Size = new Size(62, 150);
            // 
            // lnkSignUpHere
            // 
            lnkSignUpHere.LinkArea = new LinkArea(0, 37);
            lnkSignUpHere.Location = new Point(70, 351);
            lnkSignUpHere.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            lnkSignUpHere.Size = new Size(204, 13);
            lnkSignUpHere.Tag = "https://signup.example/gg";
            lnkSignUpHere.Text = "No GoodGame.ru account? Sign up here.";
            // 
            // pnlBwTest
            // 
            pnlBwTest.Location = new Point(423, 65);
            pnlBwTest.Size = new Size(92, 21);
            pnlBwTest.TabIndex = 6;
            // 
            // lblTestBW
            // 
            lblTestBW.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblTestBW.Size = new Size(92, 21);
            // 
            // txtnumBitrate
            // 
            txtnumBitrate.Margin = new System.Windows.Forms.Padding(4);
            // 
            // cboMode
            // 
            cboMode.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioCodec
            // 
            cboAudioCodec.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioBitrate
            // 
            cboAudioBitrate.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioFormat
            // 
            cboAudioFormat.Margin = new System.Windows.Forms.Padding(2);
            // 
            // pnlMainBorder
            // 
            pnlMainBorder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pnlMainBorder.Margin = new System.Windows.Forms.Padding(5);
            pnlMainBorder.Size = new Size(525, 267);
            // 
            // numMaxBitrate
            // 
            numMaxBitrate.Margin = new System.Windows.Forms.Padding(5);
            // 
            // lblVersion
            // 
            lblVersion.Location = new Point(478, 283);
            lblVersion.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            // 
            // numMaxBitrate2
            // 
            numMaxBitrate2.Margin = new System.Windows.Forms.Padding(5);
            // 
            // flpStreamDelay
            // 
            flpStreamDelay.Location = new Point(65, 324);
            flpStreamDelay.Margin = new System.Windows.Forms.Padding(5);
            // 
            // grpNetworkConnection
            // 
            grpNetworkConnection.Location = new Point(71, 229);
            grpNetworkConnection.Margin = new System.Windows.Forms.Padding(5);
            grpNetworkConnection.Padding = new System.Windows.Forms.Padding(5);
            // 
            // cboAdapter
            // 
            cboAdapter.Margin = new System.Windows.Forms.Padding(2);
            // 
            // btnDeleteChannel
            // 
            btnDeleteChannel.Location = new Point(70, 379);
            btnDeleteChannel.Margin = new System.Windows.Forms.Padding(2);
            btnDeleteChannel.TabIndex = 9;
            // 
            // flpMultitrack
            // 
            flpMultitrack.Location = new Point(86, 304);
            // 
            // frmGoodGame
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            ClientSize = new Size(602, 418);
            Location = new Point(0, 0);
            Margin = new System.Windows.Forms.Padding(5);
            Name = "frmGoodGame";
            RequiresLogin = true;
            SelectFlashUserAgent = false;
            SignUpLinkText = "No GoodGame.ru account? Sign up here.";
            SignUpLinkUrl = "https://signup.example/gg";
            Text = "GoodGame.ru Properties";
            grpChannelCustom.ResumeLayout(false);
            grpChannelCustom.PerformLayout();
            grpChannel.ResumeLayout(false);
            grpChannel.PerformLayout();
            grpVideoEncoding.ResumeLayout(false);
            grpVideoEncoding.PerformLayout();
            grpAudioEncoding.ResumeLayout(false);
            grpAudioEncoding.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).EndInit();
            pnlBwTest.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate)).EndInit();
            pnlNConfigure.ResumeLayout(false);
            pnlNExtra.ResumeLayout(false);
            pnlNExtra.PerformLayout();
            pnlNBuffer.ResumeLayout(false);
            pnlNBuffer.PerformLayout();
            pnlNResolution.ResumeLayout(false);
            pnlNResolution.PerformLayout();
            pnlNPreset.ResumeLayout(false);
            pnlNPreset.PerformLayout();
            pnlNMaxKeyint.ResumeLayout(false);
            pnlNMaxKeyint.PerformLayout();
            pnlNQuality.ResumeLayout(false);
            pnlNQuality.PerformLayout();
            pnlStrictCBR.ResumeLayout(false);
            pnlStrictCBR.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate2)).EndInit();
            flpStreamDelay.ResumeLayout(false);
            flpStreamDelay.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(numStreamDelay)).EndInit();
            pnlNFPS.ResumeLayout(false);
            pnlNFPS.PerformLayout();
            grpNetworkConnection.ResumeLayout(false);
            grpNetworkConnection.PerformLayout();
            flpMultitrack.ResumeLayout(false);
            flpMultitrack.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(pbMultitrack)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }

    static class Scopes
    {
        public const string
            UserRead = "user_read",
            UserWrite = "user_write",
            UserSchedule = "user_schedule",
            UserFavorites = "user_favorites",
            ChannelRead = "channel_read",
            ChannelWrite = "channel_write";
    }

    public static class ResponseTypes
    {
        public const string
            Token = "token";
    }

    /// <summary>
    /// TokenAndChannelId is a format string: {0} takes the token and {1} the channel id.
    /// </summary>
    static class UrlParams
    {
        public const string
            ResponseType = "response_type",
            RedirectUri = "redirect_uri",
            OauthToken = "oauth_token",
            Username = "username",
            Password = "password",
            ClientID = "client_id",
            ClientSecret = "client_secret",
            Scope = "scope",
            RefreshToken = "refresh_token",
            TokenAndChannelId = "oauth_token={0}&channel_id={1}";
    }
}
