// Stand-in for Unity's UnityWebRequest (Unity can't be had here): local file:// requests only; audio requests decode
// OGG Vorbis through the NVorbis package into an AudioClip.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string error { get; internal set; }
        public bool isDone { get; internal set; }
        internal virtual string Receive(byte[] bytes) { data = bytes; return null; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        readonly string name;
        /// <summary>
        /// compressed is never read in this stub, while in Unity it decides whether the clip keeps
        /// its data compressed in memory.
        /// </summary>
        public bool compressed, streamAudio;
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { type = audioType; name = Path.GetFileNameWithoutExtension(UnityWebRequest.LocalPath(uri) ?? ""); }

        public static AudioClip GetContent(UnityWebRequest www) =>
            www.downloadHandler is DownloadHandlerAudioClip h ? h.audioClip : throw new InvalidOperationException("The request's download handler is not a DownloadHandlerAudioClip");

        // Decodes the whole file; returns an error text when the data can't be decoded.
        internal override string Receive(byte[] bytes)
        {
            data = bytes;
            // Any type other than OGG Vorbis and UNKNOWN fails here with a data processing error,
            // unlike Unity, which also decodes formats such as WAV, MP3 and AIFF.
            if (type != AudioType.OGGVORBIS && type != AudioType.UNKNOWN) return "Audio type " + type + " is not supported here (only OGG Vorbis)";
            try
            {
                using (var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
                {
                    int channels = reader.Channels, rate = reader.SampleRate;
                    if (channels <= 0 || rate <= 0) return "Error: Cannot create FMOD::Sound instance for clip (no audio stream)";
                    var all = new float[channels * (int)Math.Min(1 << 26, Math.Max(4096L, reader.TotalSamples))];
                    int count = 0, n;
                    while ((n = reader.ReadSamples(all, count, Math.Min(all.Length - count, 16384 * channels))) > 0)
                        if ((count += n) == all.Length) Array.Resize(ref all, all.Length * 2);
                    if (count < channels) return "Error: Cannot create FMOD::Sound instance for clip (no audio data)";
                    AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, streamAudio);
                    clip.SetData(all, 0);
                    audioClip = clip;
                    return null;
                }
            }
            catch (Exception e)
            {
                return "Error: Cannot create FMOD::Sound instance for clip (" + e.Message + ")";
            }
        }
    }

    public sealed class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType));
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// ProtocolError (3) is missing, so a request here never reports an HTTP error status the
        /// way Unity does.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET";

        public string url, method;
        public DownloadHandler downloadHandler;
        public bool disposeDownloadHandlerOnDispose = true;
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode { get; private set; }
        UnityWebRequestAsyncOperation op;
        bool disposed;

        /// <summary>
        /// uploadHandler is ignored, unlike Unity, which sends the handler's data with the request.
        /// </summary>
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler = null)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler;
        }

        // "file:///tmp/x", "file:////tmp/x" and "file:///C:/x" all name local paths.
        internal static string LocalPath(string uri)
        {
            if (uri == null) return null;
            if (!uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return uri.Contains("://") ? null : uri;
            string p = Uri.UnescapeDataString(uri.Substring(5)).TrimStart('/');
            return p.Length > 1 && p[1] == ':' ? p : "/" + p;
        }

        // The local file is read and handled at once, so the returned operation is already done.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its parameters can't be modified");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            string path = LocalPath(url);
            if (path == null || !File.Exists(path))
                Finish(Result.ConnectionError, "Cannot connect to destination host (" + (path ?? url) + " not found)", 0);
            else
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) { Finish(Result.ConnectionError, "Cannot read " + path + ": " + e.Message, 0); return op; }
                string bad = downloadHandler != null ? downloadHandler.Receive(bytes) : null;
                if (downloadHandler != null) { downloadHandler.error = bad; downloadHandler.isDone = true; }
                Finish(bad == null ? Result.Success : Result.DataProcessingError, bad, 200);
            }
            return op;
        }

        void Finish(Result r, string err, long code)
        {
            result = r; error = err; responseCode = code; isDone = true;
            op.Complete();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }
}
