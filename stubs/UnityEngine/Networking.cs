// Stand-in for Unity's UnityWebRequest family: real HTTP through HttpClient, finished on a worker
// thread; texture and audio downloads are probed for their real size and length.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        // As in Unity, a request waits for ever unless its own timeout is set.
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string method;
        private volatile bool m_done;
        private volatile string m_error;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public bool isDone => m_done;
        public string error => m_error;
        public Result result { get; private set; }

        /// <summary>Seconds after which the request is aborted; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, "HEAD", null);
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandler());

        public string GetResponseHeader(string name)
        {
            lock (headers)
                return headers.TryGetValue(name, out var value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0)
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation(this);
        }

        private void Send()
        {
            string failure = null;
            try
            {
                using var response = client.Send(new HttpRequestMessage(new HttpMethod(method), url), cancel.Token);
                lock (headers)
                {
                    foreach (var header in response.Headers)
                        headers[header.Key] = string.Join(", ", header.Value);
                    foreach (var header in response.Content.Headers)
                        headers[header.Key] = string.Join(", ", header.Value);
                }

                byte[] data = response.Content.ReadAsByteArrayAsync(cancel.Token).Result;
                if (!response.IsSuccessStatusCode)
                {
                    result = Result.ProtocolError;
                    failure = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
                else if (downloadHandler != null && !downloadHandler.Receive(this, data))
                {
                    result = Result.DataProcessingError;
                    failure = "Cannot decode the downloaded data";
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                failure = e.InnerException?.Message ?? e.Message;
            }

            m_error = failure;
            m_done = true;
        }

        /// <summary>Aborts the request if it is still running.</summary>
        public void Dispose() => cancel.Cancel();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public override bool isDone => request.isDone;
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        /// <summary>Takes the downloaded bytes; false when they cannot be decoded.</summary>
        internal virtual bool Receive(UnityWebRequest request, byte[] data)
        {
            this.data = data;
            return true;
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }

        internal override bool Receive(UnityWebRequest request, byte[] data)
        {
            base.Receive(request, data);
            MediaInfo info = MediaProbe.ProbeBytes(data);
            if (info == null || !info.hasPicture) return false;
            // The texture gets only the probed width and height and a name taken from the URL,
            // with no pixels loaded, unlike Unity, which decodes the downloaded image into the
            // texture.
            texture = new Texture2D(info.width, info.height) { name = MediaProbe.NameOf(request.url) };
            return true;
        }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;
        private AudioClip audioClip;

        internal DownloadHandlerAudioClip(AudioType audioType)
        {
            this.audioType = audioType;
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            return ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
        }

        /// <summary>
        /// Decodes with the codec the audio type names, so a sound of another format fails;
        /// UNKNOWN takes any format.
        /// </summary>
        internal override bool Receive(UnityWebRequest request, byte[] data)
        {
            base.Receive(request, data);
            MediaInfo info = MediaProbe.ProbeBytes(data);
            if (info == null) return false;
            bool decodes = audioType switch
            {
                AudioType.MPEG => info.format == "mp3" || info.format.Contains("mp4"),
                AudioType.OGGVORBIS => info.format == "ogg",
                AudioType.WAV => info.format == "wav",
                _ => true
            };
            if (!decodes) return false;
            // The clip holds only a name and the probed length, with no samples, unlike Unity,
            // which decodes the sound into the clip's audio data.
            audioClip = new AudioClip(MediaProbe.NameOf(request.url), (float)info.duration);
            return true;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerTexture());
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(audioType));
        }
    }
}
