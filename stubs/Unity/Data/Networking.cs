// Stand-in for the Unity engine (UnityEngine.Networking): web requests that read local file:// URIs; audio clips via NVorbis.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NVorbis;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Requests run synchronously inside SendWebRequest and read only local paths, with no HTTP.
    /// Failures come back as connection or data-processing errors. The audio handler decodes only
    /// Ogg Vorbis through NVorbis, and only to learn a clip's sample count and rate.
    /// </summary>
    public class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;
        public UnityWebRequest webRequest { get; }
        public bool isDone => webRequest.isDone;
        /// <summary>
        /// Unity runs a handler added after the operation is done right away. Here completed fires
        /// once inside SendWebRequest, so a handler added to the returned operation never runs.
        /// </summary>
        public event Action<UnityWebRequestAsyncOperation> completed;
        internal void Complete() => completed?.Invoke(this);
    }

    public abstract class DownloadHandler : IDisposable
    {
        public bool isDone { get; internal set; }

        // Turns the fetched bytes into the handler's result; returns an error text on failure.
        internal virtual string Receive(byte[] bytes)
        {
            return null;
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType _type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) => _type = audioType;

        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        internal override string Receive(byte[] bytes)
        {
            if (_type != AudioType.OGGVORBIS && _type != AudioType.UNKNOWN)
                return "Only Ogg Vorbis is decoded by this stand-in (asked for " + _type + ")";
            try
            {
                using var reader = new VorbisReader(new MemoryStream(bytes), true);
                long samples = reader.TotalSamples;
                if (samples <= 0) samples = (long)Math.Round(reader.TotalTime.TotalSeconds * reader.SampleRate);
                audioClip = AudioClip.Create("", (int)samples, reader.Channels, reader.SampleRate, false);
                return null;
            }
            catch (Exception e)
            {
                return "Failed to decode audio: " + e.Message;
            }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest() { }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public UnityWebRequest(string url, DownloadHandler downloadHandler, object uploadHandler) : this(url)
        {
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        // There is no network: the request runs at once, reading local files only.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            if (isDone) return op;
            Perform();
            isDone = true;
            if (downloadHandler != null) downloadHandler.isDone = true;
            op.Complete();
            return op;
        }

        void Perform()
        {
            string path = LocalPath(url);
            if (path == null)
            {
                Fail(Result.ConnectionError, "Cannot resolve destination host");
                return;
            }
            if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { Fail(Result.ConnectionError, e.Message); return; }
            string problem = downloadHandler?.Receive(bytes);
            if (problem != null) { Fail(Result.DataProcessingError, problem); return; }
            result = Result.Success;
        }

        void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        // file:///C:/x, file:///home/x and file:////home/x all name a local file.
        static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return url.Contains("://") ? null : url;
            string rest = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
            bool drive = rest.Length >= 2 && rest[1] == ':';
            if (drive || RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return rest;
            return "/" + rest;
        }

        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
