using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GoodGame;
using GoodGameApi;
using Newtonsoft.Json.Linq;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoodGame.Tests
{
    /// <summary>The API stand-in on a free loopback port, with data that a test may change.</summary>
    static class Api
    {
        /// <summary>
        /// GetTempFileName creates the file empty, so the File.Replace in Save has a file to
        /// replace even on its first call.
        /// </summary>
        public static readonly string DataFile = Path.GetTempFileName();
        /// <summary>
        /// Started once by the static constructor and kept for the whole run; tests that want a
        /// failing connection remap URLs instead of stopping it.
        /// </summary>
        static readonly ApiServer server;
        /// <summary>
        /// Parsed copy of the data file: a test edits it and then calls Save, because the server
        /// reads only the file.
        /// </summary>
        public static JObject Data;

        static Api()
        {
            server = new ApiServer(DataFile, FreePort());
            Reset();
        }

        /// <summary>
        /// xUnit builds a new test class instance for each test, so the test class constructors
        /// call this before every test. A new empty folder for AddinHost means no token stored by
        /// an earlier test can be found, and MapTo undoes any remapping to a dead port.
        /// </summary>
        public static void Reset()
        {
            Environment.SetEnvironmentVariable(AddinHost.DataFolderVariable, Directory.CreateDirectory(
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
            // sample-data.json is read from the test output folder, so it must be copied there
            // with the build.
            Data = JObject.Parse(File.ReadAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json")));
            Save();
            MapTo(server.BaseUrl);
        }

        /// <summary>Replaces the data file at once, so that the stand-in never reads half of it.</summary>
        public static void Save()
        {
            File.WriteAllText(DataFile + ".new", Data.ToString());
            File.Replace(DataFile + ".new", DataFile, null);
        }

        public static void MapTo(string address)
        {
            Environment.SetEnvironmentVariable(Utils.UrlMapVariable, "https://goodgame.ru=" + address);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back and released, so nothing
        /// holds it afterwards. Tests also use it as an address where nothing listens, so that
        /// requests fail to connect.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static frmGoodGame OpenForm(string username = null)
        {
            // Show raises Load, so whatever the form does on load with this channel has run before
            // the caller checks it.
            var form = new frmGoodGame { Host = new AddinHost(), Channel = new StreamChannel { Username = username } };
            form.Show();
            return form;
        }

        public static frmGoodGame SignIn(params string[] passwords)
        {
            // With no passwords given it types "secret". Each password is typed and validated in
            // turn, so a caller can try a wrong one before the right one.
            var form = OpenForm();
            form.txtUsername.Text = "streamer";
            Validate(form.txtUsername);
            foreach (string password in passwords.Length > 0 ? passwords : new[] { "secret" })
            {
                form.txtPassword.Text = password;
                Validate(form.txtPassword);
            }
            return form;
        }

        public static void Validate(Control box)
        {
            // Calls the protected Control.OnValidated through reflection to raise Validated, which
            // a form shown in a test would otherwise get only on a focus change.
            typeof(Control).GetMethod("OnValidated", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(box, new object[] { EventArgs.Empty });
        }
    }

    public class FormTests
    {
        public FormTests() { Api.Reset(); }

        [Fact]
        public void LoadGivesPreInstalledChannelTheDefaultsAndResetSetsBufferFromMaxBitrate()
        {
            using (var own = new frmGoodGame { Host = new AddinHost(), Channel = new StreamChannel { MaxBitrate = 1200 } })
            {
                own.Show();
                // A channel that is not pre-installed keeps its own bitrate.
                Assert.Equal(1200, own.numMaxBitrate2.Value);
            }
            var channel = new StreamChannel { IsPreInstalled = true, MaxBitrate = 1200 };
            using (var form = new frmGoodGame { Host = new AddinHost(), Channel = channel })
            {
                form.Show();
                // The pre-installed channel's 1200 is expected to be replaced by the default 2500.
                Assert.Equal(2500, form.numMaxBitrate2.Value);

                form.numMaxBitrate2.Value = 3000;
                decimal buffer = 0, buffer2 = 0;
                // PerformClick below blocks while the encoding dialog is modal. This WinForms
                // timer still ticks in the dialog's message loop, so it finds the dialog, clicks
                // Reset, reads both buffers and closes the dialog.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    var vec = Application.OpenForms.OfType<VideoEncodingConfig>().FirstOrDefault();
                    if (vec == null) return;
                    timer.Stop();
                    vec.btnReset.PerformClick();
                    buffer = vec.numBuffer.Value;
                    buffer2 = vec.numBuffer2.Value;
                    vec.Close();
                };
                timer.Start();
                ((Button)form.pnlNConfigure.Controls[0]).PerformClick();
                // 6000 is twice the 3000 set above, the buffer that Reset is expected to derive
                // from the max bitrate.
                Assert.Equal(6000, buffer);
                Assert.Equal(6000, buffer2);
            }
        }

        [Fact]
        public void SignInSavesTokenFillsChannelsAndIsLoadedByTheNextForm()
        {
            // The wrong password comes first, so the later right one is expected to still sign in.
            using (var form = Api.SignIn("wrong", "secret"))
            {
                Assert.Equal(new object[] { "streamer" }, form.cboStreamChannel.Items.Cast<object>());
                Assert.Equal("5021", form.Channel.StreamName);
                Assert.True(((Auth)form.StreamAuth).IsAuthorized);
            }
            // Same test, so the same storage folder: with only the username and no password, the
            // form is expected to load the token saved above.
            using (var form = Api.OpenForm("streamer"))
            {
                Assert.Equal("", form.txtPassword.Text);
                Assert.True(((Auth)form.StreamAuth).IsAuthorized);
                Assert.Equal(new object[] { "streamer" }, form.cboStreamChannel.Items.Cast<object>());
            }
        }

        [Fact]
        public void UsernameWithEmptyPasswordSendsNoRequest()
        {
            // Nothing listens here, so any request would fail. The checks expect that none was
            // needed: no token is stored under ServiceId plus the username, and no channels are
            // listed.
            Api.MapTo("http://127.0.0.1:" + Api.FreePort());
            using (var form = Api.SignIn(""))
            {
                Assert.Null(form.Host.LoadShareServiceData(form.ServiceId + "streamer"));
                Assert.False(((Auth)form.StreamAuth).IsAuthorized);
                Assert.Empty(form.cboStreamChannel.Items);
            }
        }
    }

    public class StreamTests
    {
        public StreamTests() { Api.Reset(); }

        [Fact]
        public void GetRtmpGivesPublishUrlAndRefreshesAnExpiredToken()
        {
            Api.Data["token_lifetime"] = 1;
            Api.Save();
            using (var form = Api.SignIn())
            {
                var auth = (Auth)form.StreamAuth;
                string expired = auth.AccessTokenJson.access_token;
                Thread.Sleep(1500);
                var args = new StartStreamArgs();
                Assert.True(form.StreamAuth.GetRtmp(args));
                Assert.Null(args.Exception);
                Assert.Equal("rtmp://ingest.example/live?key=sample-publish-key", args.RtmpUrl);
                Assert.Equal("5021", args.StreamName);
                Assert.Equal("inline", form.Channel.GetRtmpConfig("rtmp_args"));
                // A different token shows that GetRtmp got a new one rather than failing.
                Assert.NotEqual(expired, auth.AccessTokenJson.access_token);
            }
        }

        [Fact]
        public void GetRtmpWithApiErrorGivesItsDescription()
        {
            using (var form = Api.SignIn())
            {
                form.Channel.StreamName = "9999";
                var args = new StartStreamArgs();
                Assert.False(form.StreamAuth.GetRtmp(args));
                Assert.IsType<ShowMessageException>(args.Exception);
                Assert.Equal("The channel is not one of this user's channels.", args.Exception.Message);
            }
        }

        [Fact]
        public void StreamMonitorFollowsViewerCount()
        {
            using (var form = Api.SignIn())
            {
                Assert.True(form.StreamAuth.GetRtmp(new StartStreamArgs()));
                var monitor = (LiveStats)form.CreateStreamMonitor("streamer");
                monitor.Interval = 50;
                var polled = new AutoResetEvent(false);
                monitor.Polled += () => polled.Set();
                monitor.Start();
                // Each step is viewers set, expected max, expected total. Total is expected to
                // grow by each rise: 12 at first, then 30 adds 18 for 30, the drop to 20 adds
                // nothing, and 25 adds 5 for 35, while max stays 30.
                foreach (int[] step in new[] { new[] { 12, 12, 12 }, new[] { 30, 30, 30 }, new[] { 20, 30, 30 }, new[] { 25, 30, 35 } })
                {
                    Api.Data["users"][0]["channels"][0]["viewers"] = step[0];
                    Api.Save();
                    // The AutoResetEvent keeps a signal set before the save, and a poll may have
                    // read the file before it changed, so the test waits for three polls to check
                    // counts from a poll that read the new data.
                    for (int i = 0; i < 3; i++) Assert.True(polled.WaitOne(5000));
                    Assert.Equal(step, new[] { monitor.Viewers, monitor.MaxViewers, monitor.TotalViewers });
                }
                monitor.Stop();
            }
        }
    }

    public class ApiErrorTests
    {
        public ApiErrorTests() { Api.Reset(); }

        [Fact]
        public void GetChannelsWithApiErrorThrowsItsDescription()
        {
            using (var form = Api.OpenForm())
            {
                var auth = (Auth)form.StreamAuth;
                auth.AccessTokenJson = new AccessTokenJson { success = true, access_token = "unknown", refresh_token = "unknown" };
                var ex = Assert.Throws<ShowMessageException>(() => auth.GetChannels());
                Assert.Equal("The access token is unknown.", ex.Message);
            }
        }

        [Fact]
        public void GetNewTokenGivesApiOrLocalizedError()
        {
            using (var form = Api.OpenForm())
            {
                var auth = (Auth)form.StreamAuth;
                AccessTokenJson token = auth.GetNewToken("streamer", "wrong");
                Assert.False(token.success);
                Assert.Equal("Wrong username or password.", token.error_desc);

                // After remapping to a port with no listener, the failure is expected to come back
                // as the localized general web API error text rather than as an exception.
                Api.MapTo("http://127.0.0.1:" + Api.FreePort());
                token = auth.GetNewToken("streamer", "secret");
                Assert.False(token.success);
                Assert.Equal(form.GetLocalizedText("msgGeneralWebApiError"), token.error_desc);
            }
        }
    }
}
