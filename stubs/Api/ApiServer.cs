// Stand-in for the GoodGame.ru web API (not the real service): a small HTTP server on 127.0.0.1
// answering /api/token, /api/getchannels, /api/getpublishurl and /api/getlivechannel from a JSON
// data file that it reads on each request. Run: mono GoodGameApi.exe DATA_FILE [PORT]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace GoodGameApi
{
    public class ApiServer : IDisposable
    {
        class Token
        {
            public string User, Scope;
            public DateTime Issued;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string dataFile;
        readonly Dictionary<string, Token> accessTokens = new Dictionary<string, Token>();
        readonly Dictionary<string, Token> refreshTokens = new Dictionary<string, Token>();

        public string BaseUrl { get; private set; }

        public ApiServer(string dataFile, int port)
        {
            this.dataFile = dataFile;
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var server = new ApiServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8750);
            Console.WriteLine("GoodGame.ru API stand-in on " + server.BaseUrl + ", data: " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                JObject answer;
                try
                {
                    answer = Answer(context.Request.Url.AbsolutePath, context.Request.QueryString["client_secret"],
                        HttpUtility.ParseQueryString(body));
                }
                catch (Exception ex)
                {
                    answer = Error("server-error", ex.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = (bool)answer["success"] ? 200 : 400;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        JObject Answer(string path, string clientSecret, NameValueCollection form)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            int lifetime = (int)data["token_lifetime"];
            if (path == "/api/token")
            {
                if (clientSecret != (string)data["client_secret"])
                    return Error("application-denied", "The application is not allowed: wrong or missing client secret.");
                string user;
                if (form["refresh_token"] != null)
                {
                    Token old;
                    if (!refreshTokens.TryGetValue(form["refresh_token"], out old))
                        return Error("token-not-found", "The refresh token is unknown.");
                    user = old.User;
                }
                else
                {
                    JToken account = FindUser(data, form["username"]);
                    if (account == null || (string)account["password"] != form["password"])
                        return Error("access-denied", "Wrong username or password.");
                    user = (string)account["username"];
                }
                var token = new Token { User = user, Scope = form["scope"] ?? "", Issued = DateTime.UtcNow };
                string accessToken = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N");
                accessTokens[accessToken] = refreshTokens[refreshToken] = token;
                return new JObject
                {
                    ["success"] = true, ["access_token"] = accessToken, ["refresh_token"] = refreshToken,
                    ["scope"] = token.Scope, ["expires_in"] = lifetime, ["token_type"] = "bearer"
                };
            }

            Token access;
            if (string.IsNullOrEmpty(form["oauth_token"]))
                return Error("token-not-sent", "No access token was sent.");
            if (!accessTokens.TryGetValue(form["oauth_token"], out access))
                return Error("token-not-found", "The access token is unknown.");
            if ((DateTime.UtcNow - access.Issued).TotalSeconds > lifetime)
                return Error("token-expired", "The access token has expired.");
            if (!access.Scope.Split(' ', ',').Contains("channel_read"))
                return Error("token-scope-insufficient", "The access token's scope lacks channel_read.");

            JToken[] channels = FindUser(data, access.User)["channels"].ToArray();
            if (path == "/api/getchannels")
                return new JObject { ["success"] = true, ["channels"] = new JArray(channels.Select(PublicView)) };
            JToken channel = channels.FirstOrDefault(c => (string)c["_id"] == form["channel_id"]);
            if (channel == null)
                return Error("access-denied", "The channel is not one of this user's channels.");
            if (path == "/api/getpublishurl")
                return new JObject { ["success"] = true, ["url"] = channel["rtmp_url"], ["streamname"] = channel["streamname"] };
            if (path == "/api/getlivechannel")
            {
                JObject live = PublicView(channel);
                live["success"] = true;
                return live;
            }
            return Error("not-found", "Unknown API method " + path + ".");
        }

        static JToken FindUser(JObject data, string username)
        {
            return data["users"].FirstOrDefault(u => (string)u["username"] == username);
        }

        static JObject PublicView(JToken channel)
        {
            var view = (JObject)channel.DeepClone();
            view.Remove("rtmp_url");
            view.Remove("streamname");
            return view;
        }

        static JObject Error(string code, string description)
        {
            return new JObject { ["success"] = false, ["error_code"] = code, ["error_desc"] = description };
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
