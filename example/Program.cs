// Example host: does the broadcaster's part for the plug-in and no more. It creates the host's
// storage and a channel, shows the properties form, starts the stream and prints viewer counts.
// With the argument "login" it shows the login dialog instead. Usage: Example.exe [login] [USERNAME]
using System;
using System.Drawing;
using System.Windows.Forms;
using GoodGame;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        bool login = args.Length > 0 && args[0] == "login";
        int userArg = login ? 1 : 0;
        var channel = new StreamChannel { IsPreInstalled = true, Username = args.Length > userArg ? args[userArg] : null };
        using (var form = new frmGoodGame { Host = new AddinHost(), Channel = channel })
        {
            form.Icon = Icon.FromHandle(frmGoodGame.ServiceIcon.GetHicon());
            if (login)
            {
                using (var dialog = new frmLogin(channel.Username, form.SignUpLinkUrl, (Auth)form.StreamAuth))
                {
                    dialog.ShowDialog();
                    Console.WriteLine(dialog.AccessTokenJson.success
                        ? "Signed in as " + dialog.AccessTokenJson.username
                        : "No token was got.");
                }
                return;
            }
            if (form.ShowDialog() != DialogResult.OK) return;

            var start = new StartStreamArgs();
            bool started = form.StreamAuth.GetRtmp(start);
            if (!started || start.Exception != null)
            {
                Console.WriteLine("The stream can't start: " + (start.Exception == null ? "no RTMP URL" : start.Exception.Message));
                return;
            }
            Console.WriteLine("RTMP URL: " + start.RtmpUrl);
            Console.WriteLine("Stream name: " + start.StreamName);

            IStreamStat monitor = form.CreateStreamMonitor(channel.GetRtmpConfig("channel"));
            monitor.Polled += () => Console.WriteLine("Viewers: " + monitor.Viewers + ", max: " + monitor.MaxViewers +
                ", total: " + monitor.TotalViewers);
            monitor.Start();
            Console.WriteLine("Streaming; press Enter to stop.");
            Console.In.ReadLine();
            monitor.Stop();
        }
    }
}
