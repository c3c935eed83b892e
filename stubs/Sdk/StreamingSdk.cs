// Stand-in for the broadcaster host's SDK (not the real one): stream authorization, channel,
// service profiles and viewer statistics, with only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;

namespace SplitMediaLabs.StreamingSdk
{
    public class StreamAuth
    {
        public StreamChannel Channel { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public virtual bool CheckRtmp() { return true; }

        public virtual Dictionary<string, string> GetChannels() { return new Dictionary<string, string>(); }

        public virtual bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            rtmpUrl = Channel.RtmpUrl;
            streamName = Channel.StreamName;
            return !string.IsNullOrEmpty(rtmpUrl);
        }

        public virtual bool GetRtmp(StartStreamArgs streamArgs)
        {
            string rtmpUrl, streamName;
            bool result = GetRtmp(out rtmpUrl, out streamName);
            streamArgs.RtmpUrl = rtmpUrl;
            streamArgs.StreamName = streamName;
            return result;
        }

        public static string UrlEncode(string text) { return Uri.EscapeDataString(text ?? ""); }
    }

    public class StartStreamArgs
    {
        public string RtmpUrl { get; set; }
        public string StreamName { get; set; }
        public Exception Exception { get; set; }
    }

    public class ShowMessageException : Exception
    {
        public ShowMessageException(string message) : base(message) { }
    }

    public class StreamChannel
    {
        readonly Dictionary<string, string> rtmpConfig = new Dictionary<string, string>();

        public string Username { get; set; }
        public string StreamName { get; set; }
        public string RtmpUrl { get; set; }
        public bool IsPreInstalled { get; set; }
        public int MaxBitrate { get; set; }
        public int BufferSize { get; set; }

        public string GetRtmpConfig(string name)
        {
            string value;
            return rtmpConfig.TryGetValue(name, out value) ? value : null;
        }

        public void SetRtmpConfig(string name, string value) { rtmpConfig[name] = value; }

        /// <summary>Copies the encoding settings of the given channel.</summary>
        public void CopyFrom2(StreamChannel defaults)
        {
            MaxBitrate = defaults.MaxBitrate;
            BufferSize = defaults.BufferSize;
        }
    }

    public class ServiceProperties : Dictionary<string, string>
    {
        public string GetStringProperty(string name)
        {
            string value;
            return TryGetValue(name, out value) ? value : null;
        }

        public void SetStringProperty(string name, string value) { this[name] = value; }

        public int GetIntegerProperty(string name)
        {
            int value;
            int.TryParse(GetStringProperty(name), out value);
            return value;
        }

        public void SetIntegerProperty(string name, int value) { this[name] = value.ToString(); }
    }

    public class ServicePropertiesList : List<ServiceProperties>
    {
        public string Serialize() { return JsonConvert.SerializeObject(this); }

        public static ServicePropertiesList Deserialize(string text)
        {
            return string.IsNullOrEmpty(text)
                ? new ServicePropertiesList()
                : JsonConvert.DeserializeObject<ServicePropertiesList>(text);
        }
    }

    /// <summary>What the host sees of a stream monitor.</summary>
    public interface IStreamStat
    {
        int Viewers { get; }
        int MaxViewers { get; }
        int TotalViewers { get; }
        /// <summary>Raised after each poll.</summary>
        event Action Polled;
        void Start();
        void Stop();
    }

    public class StreamMonitor : IStreamStat
    {
        protected int _viewers, _maxViewers, _totalViewers;
        Action fetchChannelMetrics;
        Timer timer;

        public int Interval { get; set; } = 15000;
        public bool HideViewerCount { get; set; }
        public int Viewers { get { return _viewers; } }
        public int MaxViewers { get { return _maxViewers; } }
        public int TotalViewers { get { return _totalViewers; } }
        public event Action Polled;

        public void SetFetchChannelMetricsHandler(Action handler) { fetchChannelMetrics = handler; }

        public void Start()
        {
            lock (this) timer = new Timer(Poll, null, 0, Timeout.Infinite);
        }

        public void Stop()
        {
            lock (this)
            {
                if (timer != null) timer.Dispose();
                timer = null;
            }
        }

        void Poll(object state)
        {
            if (fetchChannelMetrics != null) fetchChannelMetrics();
            Polled?.Invoke();
            lock (this)
            {
                if (timer != null) timer.Change(Interval, Timeout.Infinite);
            }
        }
    }
}
