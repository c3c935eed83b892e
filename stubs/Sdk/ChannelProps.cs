// Stand-in for the broadcaster host's SDK (not the real one): the base of a service's channel
// properties form and the video encoding dialog, doing what the host's forms do for a plug-in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SplitMediaLabs.StreamingSdk;

namespace SplitMediaLabs.Xsplit.AddinFramework
{
    public class ChannelProps : Form
    {
        static readonly Dictionary<string, string> texts = new Dictionary<string, string>
        {
            { "msgGeneralWebApiError", "The service's web API could not be reached or gave no usable answer. Check the internet connection and try again later." },
        };

        public string GetLocalizedText(string key)
        {
            string text;
            return texts.TryGetValue(key, out text) ? text : key;
        }

        internal static T Place<T>(Control parent, T control, int x, int y, int width, string text = null) where T : Control
        {
            control.Location = new Point(x, y);
            control.Width = width;
            if (text != null) control.Text = text;
            parent.Controls.Add(control);
            return control;
        }
    }

    public class ChannelPropsForm1 : ChannelProps
    {
        public GroupBox grpChannelCustom = new GroupBox(), grpChannel = new GroupBox(), grpVideoEncoding = new GroupBox(),
            grpAudioEncoding = new GroupBox(), grpNetworkConnection = new GroupBox();
        public ComboBox cboFlashUserAgent2 = new ComboBox(), cboIngest = new ComboBox(), cboStreamChannel = new ComboBox(),
            cboMode = new ComboBox(), cboAudioCodec = new ComboBox(), cboAudioBitrate = new ComboBox(),
            cboAudioFormat = new ComboBox(), cboAdapter = new ComboBox();
        public Label lblIngest = new Label(), lblTestBW = new Label(), lblVersion = new Label();
        public CheckBox chkRecordStream = new CheckBox();
        public Button btnOK = new Button(), btnCancel = new Button(), btnDeleteChannel = new Button();
        public TextBox txtUsername = new TextBox(), txtPassword = new TextBox(), txtnumBitrate = new TextBox();
        public PictureBox pictureBox1 = new PictureBox(), pictureBox2 = new PictureBox(), pbMultitrack = new PictureBox();
        public LinkLabel lnkSignUpHere = new LinkLabel { AutoSize = true };
        public Panel pnlBwTest = new Panel(), pnlMainBorder = new Panel(), pnlNConfigure = new Panel(), pnlNExtra = new Panel(),
            pnlNBuffer = new Panel(), pnlNResolution = new Panel(), pnlNPreset = new Panel(), pnlNMaxKeyint = new Panel(),
            pnlNQuality = new Panel(), pnlStrictCBR = new Panel(), pnlNFPS = new Panel();
        public NumericUpDown numMaxBitrate = new NumericUpDown(), numMaxBitrate2 = new NumericUpDown { Maximum = 100000 },
            numStreamDelay = new NumericUpDown();
        public FlowLayoutPanel flpStreamDelay = new FlowLayoutPanel(), flpMultitrack = new FlowLayoutPanel();

        readonly Label lblUsername = new Label(), lblPassword = new Label();
        StreamChannel channel;
        StreamAuth streamAuth;
        bool requiresLogin = true;

        protected string _serviceName;
        protected bool programmaticChange, fetchChannels;
        protected ServicePropertiesList ServiceProfiles = new ServicePropertiesList();
        protected StreamChannel ChannelDefaults2 = new StreamChannel { MaxBitrate = 2500, BufferSize = 5000 };
        protected int MaxBitrateToBufferSizeMultiplier { get { return 2; } }
        protected virtual bool UseKbitAudioRate { get { return false; } }

        public virtual Guid _serviceId { get { return Guid.Empty; } }
        public string ServiceId { get { return _serviceId.ToString(); } }
        public AddinHost Host { get; set; }
        public string SignUpLinkUrl { get; set; }
        public string SignUpLinkText { get { return lnkSignUpHere.Text; } set { lnkSignUpHere.Text = value; } }

        public StreamChannel Channel
        {
            get { return channel; }
            set
            {
                channel = value;
                if (streamAuth != null) streamAuth.Channel = value;
            }
        }

        public StreamAuth StreamAuth
        {
            get { return streamAuth; }
            set
            {
                streamAuth = value;
                if (value != null) value.Channel = channel;
            }
        }

        public bool RequiresLogin
        {
            get { return requiresLogin; }
            set { requiresLogin = lblUsername.Visible = txtUsername.Visible = lblPassword.Visible = txtPassword.Visible = value; }
        }

        public bool SelectFlashUserAgent
        {
            get { return cboFlashUserAgent2.Visible; }
            set { cboFlashUserAgent2.Visible = value; }
        }

        public ChannelPropsForm1()
        {
            Text = "Channel Properties";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            Place(this, pictureBox1, 3, 10, 62);
            Place(this, grpChannel, 71, 12, 519, "Channel");
            Place(grpChannel, lblUsername, 8, 22, 70, "Username:");
            Place(grpChannel, txtUsername, 80, 19, 150);
            Place(grpChannel, lblPassword, 250, 22, 65, "Password:");
            Place(grpChannel, txtPassword, 320, 19, 150).PasswordChar = '*';
            Place(grpChannel, new Label(), 8, 45, 70, "Channel:");
            Place(grpChannel, cboStreamChannel, 80, 42, 349).DropDownStyle = ComboBoxStyle.DropDownList;
            Place(grpChannel, cboFlashUserAgent2, 440, 42, 70);
            Place(grpChannel, pnlBwTest, 423, 65, 92);
            Place(pnlBwTest, lblTestBW, 0, 0, 92, "Test bandwidth");

            Place(this, grpVideoEncoding, 71, 108, 519, "Video encoding").Height = 68;
            Place(grpVideoEncoding, new Label(), 8, 24, 110, "Max bitrate (kbps):");
            Place(grpVideoEncoding, numMaxBitrate2, 120, 21, 80);
            Place(grpVideoEncoding, cboMode, 210, 21, 70).Items.AddRange(new object[] { "CBR", "VBR" });
            Place(grpVideoEncoding, pnlNConfigure, 290, 19, 100).Height = 28;
            Place(pnlNConfigure, new Button(), 0, 0, 90, "Configure...").Click += ConfigureVideoEncoding;

            Place(this, grpAudioEncoding, 71, 180, 519, "Audio encoding").Height = 46;
            Place(grpAudioEncoding, cboAudioCodec, 8, 18, 100).Items.Add("AAC");
            Place(grpAudioEncoding, cboAudioBitrate, 115, 18, 100);
            Place(grpAudioEncoding, cboAudioFormat, 222, 18, 140).Items.Add("44100 Hz stereo");
            foreach (int rate in new[] { 64, 96, 128, 160, 192 })
            {
                cboAudioBitrate.Items.Add(UseKbitAudioRate ? rate + " kbps" : rate * 1000 + " bps");
            }

            Place(this, grpNetworkConnection, 71, 229, 519, "Network connection").Height = 46;
            Place(grpNetworkConnection, cboAdapter, 8, 18, 250).Items.Add("Default adapter");
            Place(this, chkRecordStream, 68, 283, 150, "Record stream");
            Place(this, lblVersion, 478, 283, 100);
            Place(this, flpStreamDelay, 65, 324, 300).Height = 26;
            Place(flpStreamDelay, new Label(), 0, 0, 100, "Stream delay (s):");
            Place(flpStreamDelay, numStreamDelay, 0, 0, 60);
            Place(this, lnkSignUpHere, 70, 351, 204).LinkClicked += (s, e) => Utils.OpenLinkInBrowser(SignUpLinkUrl);
            Place(this, btnDeleteChannel, 70, 379, 75, "Delete").Enabled = false;
            Place(this, btnOK, 434, 379, 75, "OK").Click += (s, e) => SaveChannel();
            Place(this, btnCancel, 515, 379, 75, "Cancel").DialogResult = DialogResult.Cancel;

            txtUsername.TextChanged += (s, e) => { if (streamAuth != null) streamAuth.Username = txtUsername.Text; };
            txtPassword.TextChanged += (s, e) => { if (streamAuth != null) streamAuth.Password = txtPassword.Text; };
            txtUsername.Validated += txtUsername_Validated;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (channel == null) return;
            OnBeforeFixChannelSettings(true);
            programmaticChange = true;
            txtUsername.Text = channel.Username ?? "";
            numMaxBitrate2.Value = Math.Min(numMaxBitrate2.Maximum, Math.Max(0, channel.MaxBitrate));
            programmaticChange = false;
            if (txtUsername.Text.Length > 0) FetchChannels2();
        }

        void SaveChannel()
        {
            channel.Username = txtUsername.Text;
            channel.SetRtmpConfig("channel", cboStreamChannel.Text);
            channel.MaxBitrate = (int)numMaxBitrate2.Value;
            DialogResult = DialogResult.OK;
        }

        void ConfigureVideoEncoding(object sender, EventArgs e)
        {
            using (var vec = new VideoEncodingConfig(channel))
            {
                OnVideoEncodingConfigBeforeShowDialog(vec);
                vec.ShowDialog(this);
            }
        }

        protected void txtUsername_Validated(object sender, EventArgs e)
        {
            if (!fetchChannels) return;
            fetchChannels = false;
            FetchChannels2();
        }

        /// <summary>Fills the channel list from <see cref="StreamAuth"/>; exceptions go to the caller.</summary>
        protected virtual void FetchChannels2()
        {
            cboStreamChannel.Items.Clear();
            foreach (string name in StreamAuth.GetChannels().Keys) cboStreamChannel.Items.Add(name);
            if (cboStreamChannel.Items.Count > 0) cboStreamChannel.SelectedIndex = 0;
        }

        public virtual IStreamStat CreateStreamMonitor(string channelName) { return null; }

        protected virtual void OnBeforeFixChannelSettings(bool isEditing) { }

        protected virtual void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig vec) { }
    }

    public class VideoEncodingConfig : Form
    {
        public NumericUpDown numBuffer = new NumericUpDown { Maximum = 1000000 }, numBuffer2 = new NumericUpDown { Maximum = 1000000 };
        public Button btnReset = new Button();
        /// <summary>Called with false after the fields are filled, with true by Reset.</summary>
        public Action<bool> AfterInitFields;
        readonly StreamChannel channel;

        public VideoEncodingConfig(StreamChannel channel)
        {
            this.channel = channel;
            Text = "Video Encoding";
            ClientSize = new Size(300, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ChannelProps.Place(this, new Label(), 10, 13, 150, "Buffer size (kbit):");
            ChannelProps.Place(this, numBuffer, 170, 10, 110);
            ChannelProps.Place(this, new Label(), 10, 43, 150, "Second pass buffer (kbit):");
            ChannelProps.Place(this, numBuffer2, 170, 40, 110);
            ChannelProps.Place(this, btnReset, 10, 75, 75, "Reset").Click += (s, e) => AfterInitFields?.Invoke(true);
            var ok = ChannelProps.Place(this, new Button(), 205, 75, 75, "OK");
            ok.Click += (s, e) => channel.BufferSize = (int)numBuffer.Value;
            ok.DialogResult = DialogResult.OK;
            AcceptButton = ok;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            numBuffer.Value = numBuffer2.Value = Math.Min(numBuffer.Maximum, Math.Max(0, channel.BufferSize));
            AfterInitFields?.Invoke(false);
        }
    }
}
