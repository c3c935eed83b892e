/*
 * Authorizes an account with a streaming service and fetches the channel and RTMP publish address
 * needed to start a stream. Auth keeps the current token in AccessTokenJson, which LoadToken
 * restores from a saved profile and CreateNewAccount writes back out. Each API call posts the
 * access token as a form field. When a response reports failure, GetNewToken tries the refresh
 * token, then the stored username and password, and hands the result to the parent form to save;
 * the caller then repeats its request once. The JSON classes below mirror the API responses, and
 * all of them derive from ErrorJson, so any of them can be checked through success and passed to
 * GetNewToken.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;

namespace GoodGame
{
    /// <summary>
    /// This class check for authorization to make request for Publish URL
    /// </summary>
    public class Auth : StreamAuth
    {
        /// <summary>
        /// The channel properties object passed to the constructor; the same object is also kept as
        /// mParentForm, cast to the form type.
        /// </summary>
        private ChannelProps mParent = null;

        private bool isRtmpValid;

        /// <summary>
        /// Used for localized messages and for loading and saving token credentials, so it must be
        /// set before any API call.
        /// </summary>
        private frmGoodGame mParentForm = null;

        private const string ValidRtmpUrlPattern =
            @"^(rtmp[ts]?)://[-A-Z0-9+&@#/%?=~_|$!:,.;]*[A-Z0-9+&@#/%=~_|$]";
        internal const Char AtSign = '@';


        /// <summary>
        /// Key of the channel id in the channel's RTMP config
        /// </summary>
        internal const string ChannelIdName = "channel_id";

        /// <summary>
        /// Constructor.
        /// </summary>
        public Auth(ChannelProps parent)
        {
            AccessTokenJson = new AccessTokenJson();
            mParent = parent;
            // The cast throws InvalidCastException if the parent passed in is not a frmGoodGame.
            mParentForm = (frmGoodGame) mParent;
        }

        ~Auth()
        {
            // Only drops the two parent references; the token and channel state are left as they
            // are.
            mParent = mParentForm = null;
        }

        public void Dispose()
        {
            mParent = mParentForm = null;
        }

        public override bool CheckRtmp()
        {
            return true;
        }

        public AccessTokenJson AccessTokenJson { get; set; }

        /// <summary>
        /// LoadToken sets success by the same two-token test, so a restored profile that has both
        /// tokens counts as authorized without any network call.
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                return
                    AccessTokenJson != null &&
                    AccessTokenJson.success &&
                    !String.IsNullOrEmpty(AccessTokenJson.access_token) &&
                    !String.IsNullOrEmpty(AccessTokenJson.refresh_token);
            }
        }

        /// <summary>
        /// Returns an empty dictionary when there is no access token or the response is empty, and
        /// holds at most one entry on success; API failures throw instead of returning.
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            if (AccessTokenJson != null && !String.IsNullOrEmpty(AccessTokenJson.access_token))
            {
                string json = Utils.GenerateHttpWebRequestResponse(Urls.GetChannelsUrl,
                    "oauth_token=" + AccessTokenJson.access_token +
                    "&channel_id=", "POST");
                if (!String.IsNullOrEmpty(json))
                {
                    var jsonResponse = Utils.FromJson<ChannelsJson>(json);

                    //If error - try getting new access_token
                    if (!jsonResponse.success && GetNewToken(jsonResponse))
                    {
                        // Only one retry is made; if this second response is empty, jsonResponse
                        // keeps the first failure and the error path below throws.
                        json = Utils.GenerateHttpWebRequestResponse(Urls.GetChannelsUrl,
                            "oauth_token=" + AccessTokenJson.access_token +
                            "&channel_id=", "POST");
                        if (!String.IsNullOrEmpty(json))
                        {
                            jsonResponse = Utils.FromJson<ChannelsJson>(json);
                        }
                    }

                    if (jsonResponse.success)
                    {
                        // Only the first channel is used: its name maps to its url, and its _id
                        // becomes the channel's stream name, which later publish and live-info
                        // requests send as channel_id. The break ignores all other channels.
                        foreach (var channel in jsonResponse.channels)
                        {
                            dict.Add(channel.name, channel.url);
                            Channel.StreamName = channel._id;
                            break;
                        }
                    }
                    else
                    {
                        // The server's error text is preferred; without it the localized general
                        // message is shown. Both cases throw ShowMessageException.
                        if (!String.IsNullOrEmpty(jsonResponse.error_desc))
                        {
                            Utils.WriteToDebugView(
                                jsonResponse.error_code + " - " + jsonResponse.error_desc);
                            throw new ShowMessageException(jsonResponse.error_desc);
                        }
                        throw new ShowMessageException(
                            mParentForm.GetLocalizedText("msgGeneralWebApiError"));
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Returns false only for null input or when the parent form's save reports failure. A true
        /// result lets callers repeat their request, and they read AccessTokenJson.access_token
        /// again when they do.
        /// </summary>
        internal bool GetNewToken(ErrorJson errorJson)
        {
            if (errorJson == null)
            {
                return false;
            }

            AccessTokenJson atJson = new AccessTokenJson()
            {
                error_code = errorJson.error_code,
                error_desc = errorJson.error_desc
            };

            // The refresh token is tried first; an empty refresh token or an empty response goes
            // straight on to the password login below.
            if (!String.IsNullOrEmpty(AccessTokenJson.refresh_token))
            {
                string json = Utils.GenerateHttpWebRequestResponse(
                    Urls.TokenUrl,
                    "scope=channel_read&refresh_token=" + AccessTokenJson.refresh_token, "POST");
                if (!String.IsNullOrEmpty(json))
                {
                    atJson = Utils.FromJson<AccessTokenJson>(json);
                }
            }

            // Falls back to a full login with the Username and Password properties; that call
            // always returns a fresh object, replacing whatever atJson held.
            if (!atJson.success)
            {
                atJson = GetNewToken(Username, Password);
            }

            // The username is set even on failure, so the form always receives it with the result.
            atJson.username = Username;

            return mParentForm.SaveTokenCredentials(atJson);
        }

        /// <summary>
        /// Stores five token fields under the AccessTokenJson key constants, the same keys
        /// LoadToken reads; password and token_type are not stored.
        /// </summary>
        internal ServiceProperties CreateNewAccount()
        {
            ServiceProperties sp = new ServiceProperties();

            sp.SetStringProperty(AccessTokenJson.AccessTokenName, AccessTokenJson.access_token);
            sp.SetStringProperty(AccessTokenJson.RefreshTokenName, AccessTokenJson.refresh_token);
            sp.SetIntegerProperty(AccessTokenJson.ExpiresInName, AccessTokenJson.expires_in);
            sp.SetStringProperty(AccessTokenJson.UsernameName, AccessTokenJson.username);
            sp.SetStringProperty(AccessTokenJson.ScopeName, AccessTokenJson.scope);

            return sp;
        }

        /// <summary>
        /// A null profile leaves the current token untouched. success is not saved in the profile,
        /// so it is recomputed from both tokens being present.
        /// </summary>
        internal void LoadToken(ServiceProperties profile)
        {

            if (profile == null) return;

            if (AccessTokenJson == null)
            {
                AccessTokenJson = new AccessTokenJson();
            }

            AccessTokenJson.access_token = profile.GetStringProperty(AccessTokenJson.AccessTokenName);
            AccessTokenJson.refresh_token = profile.GetStringProperty(AccessTokenJson.RefreshTokenName);
            AccessTokenJson.expires_in = profile.GetIntegerProperty(AccessTokenJson.ExpiresInName);
            AccessTokenJson.username = profile.GetStringProperty(AccessTokenJson.UsernameName);
            AccessTokenJson.scope = profile.GetStringProperty(AccessTokenJson.ScopeName);
            AccessTokenJson.success = !String.IsNullOrEmpty(AccessTokenJson.access_token) &&
                                      !String.IsNullOrEmpty(AccessTokenJson.refresh_token);
        }

        /// <summary>
        /// Reads Data two hex digits at a time and turns each pair into the char with that code,
        /// e.g. "4162" gives 0x41 'A' then 0x62 'b', so "Ab"; an empty string gives "".
        /// </summary>
        public string PasswordDecription(string Data)
        {
            //Purpose: To convert encrypted data back to plain text
            //Inputs: Supply a string that was encrypted by this object
            //Outputs: This function returns the original plain text

            string myChar;
            string hexVal;
            string newData = "";

            //The encrypted data is stored as Hex values
            while (Data.Length > 0)
            {
                //First convert the Hex value back to a decimal number
                myChar = Data.Substring(0, 2);
                hexVal = Convert.ToChar(Convert.ToUInt32(myChar, 16)).ToString();

                //Save the new plain-text character
                newData += hexVal;

                Data = Data.Substring(2, Data.Length - 2);
            }

            return newData;
        }

        /// <summary>
        /// Appends each character's code as uppercase hex with no separator, e.g. "Ab" gives "41"
        /// then "62", so "4162"; an empty string gives "".
        /// </summary>
        public string PasswordEncription(string Data)
        {
            //Purpose: To convert supplied plain text to encrypted form
            //Inputs: A string containing the plain text
            //Outputs: Returns a string of the encrypted data

            uint charVal;
            string hexVal;
            StringBuilder myStr = new StringBuilder();

            //I store the encrypted data as Hex values - that's why I
            //need to convert each character to its Ascii to its Hex values
            for (int i = 0; i < Data.Length; ++i)
            {
                charVal = Convert.ToUInt32(Data[i]);

                //Get the Hex value associated with my Ascii value
                hexVal = charVal.ToString("X");

                //Append to my output string
                myStr.Append(hexVal);
            }

            return myStr.ToString();
        }

        /// <summary>
        /// Reports the values cached on the channel by the last successful GetRtmp(StartStreamArgs)
        /// or GetChannels call, and is true only when both are non-empty.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            streamName = Channel.StreamName;
            rtmpUrl = Channel.RtmpUrl;
            return !String.IsNullOrEmpty(rtmpUrl) && !String.IsNullOrEmpty(streamName);
        }

        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            base.GetRtmp(streamArgs);

            bool rtmpResult = true;
            // With no token in memory, the channel's username is taken and the parent form loads
            // the saved credentials before any request is sent.
            if (AccessTokenJson == null || String.IsNullOrEmpty(AccessTokenJson.access_token))
            {
                Username = Channel.Username;
                mParentForm.LoadTokenCredentials();
            }
            try
            {
                RtmpJson rtmpJson = new RtmpJson();
                // If there is still no token, no request is made; rtmpJson keeps its default
                // success of false, which sends it into the renewal path below.
                string json = AccessTokenJson == null || String.IsNullOrEmpty(AccessTokenJson.access_token)
                    ? null
                    : Utils.GenerateHttpWebRequestResponse(Urls.GetPublishUrl,
                        "oauth_token=" + AccessTokenJson.access_token +
                        "&channel_id=" + Channel.StreamName, "POST");
                if (!String.IsNullOrEmpty(json))
                {
                    rtmpJson = Utils.FromJson<RtmpJson>(json);
                }

                //If error - try getting new access_token
                if (!rtmpJson.success)
                {
                    if (GetNewToken(rtmpJson))
                    {
                        json = Utils.GenerateHttpWebRequestResponse(Urls.GetPublishUrl,
                            "oauth_token=" + AccessTokenJson.access_token +
                            "&channel_id=" + Channel.StreamName, "POST");
                        if (!String.IsNullOrEmpty(json))
                        {
                            rtmpJson = Utils.FromJson<RtmpJson>(json);
                        }
                    }
                    else
                    {
                        // Renewal failed, so the saved credentials are reloaded and their success
                        // and error are copied into rtmpJson; the message shown is then the token
                        // error.
                        mParentForm.LoadTokenCredentials();
                        rtmpJson = new RtmpJson()
                        {
                            success = AccessTokenJson.success,
                            error_code = AccessTokenJson.error_code,
                            error_desc = AccessTokenJson.error_desc
                        };
                    }
                }

                if (rtmpJson.success)
                {
                    if (String.IsNullOrEmpty(rtmpJson.streamname))
                    {
                        int startPos = rtmpJson.url.IndexOf(Channel.GetRtmpConfig(ChannelIdName));
                        rtmpJson.streamname = rtmpJson.url.Substring(startPos);
                        rtmpJson.url = rtmpJson.url.Substring(0, startPos);
                    }
                    // Both the stream arguments and the channel are set, so a later GetRtmp(out
                    // ...) returns the same values.
                    streamArgs.StreamName = Channel.StreamName = rtmpJson.streamname;
                    streamArgs.RtmpUrl = Channel.RtmpUrl = rtmpJson.url;
                    // A URL containing ? or & sets the channel's rtmp_args config to "inline".
                    if (Regex.IsMatch(streamArgs.RtmpUrl, @"[?&]"))
                    {
                        Channel.SetRtmpConfig("rtmp_args", "inline");
                    }
                }
                else
                {
                    streamArgs.Exception = new ShowMessageException(rtmpJson.error_desc);
                    rtmpResult = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the requests, parsing or splitting is stored on streamArgs
                // and returned as false instead of propagating.
                streamArgs.Exception = ex;
                rtmpResult = false;
            }

            // Even a successful response counts only if the channel ends up with a non-empty RTMP
            // URL.
            rtmpResult = rtmpResult && !String.IsNullOrEmpty(Channel.RtmpUrl);

            return isRtmpValid = rtmpResult;
        }

        /// <summary>
        /// Posts the scope and the URL-encoded credentials. An empty response returns a fresh
        /// object with success false and no error text. An exception from the request or parsing
        /// sets the localized general error and logs the raw response, which is null if the request
        /// itself threw.
        /// </summary>
        public AccessTokenJson GetNewToken(string username, string password)
        {
            AccessTokenJson atJson = new AccessTokenJson();
            string json = null;

            try
            {
                json = Utils.GenerateHttpWebRequestResponse(
                    Urls.TokenUrl,
                    "scope=channel_read&" +
                    "username=" + UrlEncode(username) + "&" +
                    "password=" + UrlEncode(password), "POST");
                if (!String.IsNullOrEmpty(json))
                {
                    atJson = Utils.FromJson<AccessTokenJson>(json);
                    atJson.username = username;
                }
            }
            catch (Exception ex)
            {
                atJson.error_desc = mParent.GetLocalizedText("msgGeneralWebApiError");
                Utils.WriteToDebugView(json);
                Utils.LogException(ex, json, "", "");
            }
            return atJson;
        }

        /// <summary>
        /// Uses the current token and the channel's stream name. Returns null on an empty response
        /// or any exception; exceptions are logged with a user-facing explanation.
        /// </summary>
        public ChannelJson GetChannelInfo()
        {

            ChannelJson channel = null;

            try
            {
                string json = Utils.GenerateHttpWebRequestResponse(Urls.GetLiveChannelUrl,
                    "oauth_token=" + AccessTokenJson.access_token +
                    "&channel_id=" + Channel.StreamName, "POST");
                Utils.WriteToDebugView(Urls.GetLiveChannelUrl + " response: " + json, "devdebug");
                if (!String.IsNullOrEmpty(json))
                {
                    channel = Utils.FromJson<ChannelJson>(json);
                }
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, Urls.GetLiveChannelUrl + " call failed.",
                    frmGoodGame.ServiceName + " channel metrics can't be shown",
                    "Try again later, check the internet connection, or report to " + frmGoodGame.ServiceName);
            }

            return channel;
        }

        /// <summary>
        /// Urls.TokenUrl appends this value as a query parameter when Urls is first initialised, so
        /// every token request carries it.
        /// </summary>
        internal static string ClientSecret = Properties.Resources.ClientSecret;
    }

    public class UserSettingsJson : ErrorJson
    {
        public int max_bitrate;
    }

    internal class AppSettingsJson : ErrorJson
    {
        public string register_url;
    }

    /// <summary>
    /// The constants are the property keys under which CreateNewAccount stores the token and
    /// LoadToken reads it back.
    /// </summary>
    public class AccessTokenJson : ErrorJson
    {
        public string access_token;
        public string refresh_token;
        public string scope;
        public int expires_in;
        public string token_type;
        public string username;
        public string password;

        public const string AccessTokenName = "access_token";
        public const string RefreshTokenName = "refresh_token";
        public const string ScopeName = "scope";
        public const string ExpiresInName = "expires_in";
        public const string UsernameName = "username";
        public const string PasswordName = "password";
    }

    public class ChannelsJson : ErrorJson
    {
        public List<ChannelJson> channels;
    }

    public class ChannelJson : ErrorJson
    {
        public string name;
        public string description;
        public string game;
        public string _id;
        public string url;
        public int viewers;
    }

    public class RtmpJson : ErrorJson
    {
        public string url;
        public string streamname;
    }

    /// <summary>
    /// success defaults to false, so a response object that was created but never filled from JSON
    /// counts as a failure.
    /// </summary>
    public class ErrorJson
    {
        public bool success;
        public string error_code;
        public string error_desc;

        public const string ErrorCodeName = "error_code";
    }

    public class ErrorCodes
    {
        public const string ApplicationDenied = "application-denied";
        public const string AccessDenied = "access-denied";
        public const string TokenNotSent = "token-not-sent";
        public const string TokenNotFound = "token-not-found";
        public const string TokenExpired = "token-expired";
        public const string TokenScopeInsufficient = "token-scope-insufficient";
    }

    /// <summary>
    /// Endpoints that Auth calls with POST form bodies.
    /// </summary>
    internal static class Urls
    {
        public const string GetChannelsUrl = "https://goodgame.ru/api/getchannels";
        public const string GetPublishUrl = "https://goodgame.ru/api/getpublishurl";
        public const string GetLiveChannelUrl = "https://goodgame.ru/api/getlivechannel";
        public static string TokenUrl = "https://goodgame.ru/api/token?client_secret=" + Auth.ClientSecret;
    }
}
