// Stand-in for Unity's UnityEngine.Networking (not rebuilt): real HTTP for the members the project calls.
// Setting UNITY_WEB_HOST (host:port) sends every request to http://host:port with the same path and query.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] buffer = new byte[8192];
        readonly MemoryStream body = new MemoryStream();

        public string text { get { return Encoding.UTF8.GetString(body.ToArray()); } }

        protected virtual float GetProgress() { return 0; }
        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            body.Write(data, 0, dataLength);
            return true;
        }
        protected virtual void ReceiveContentLength(int contentLength) { }
        internal bool Receive(int dataLength) { return ReceiveData(buffer, dataLength); }
        internal void ContentLength(int contentLength) { ReceiveContentLength(contentLength); }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { buffer = preallocatedBuffer; }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly HttpRequestMessage message;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Task task;
        bool stopped, disposed;
        long code;

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public bool disposeDownloadHandlerOnDispose { get; set; }
        // As in Unity, a disposed request can no longer be read.
        public long responseCode { get { return disposed ? throw new ObjectDisposedException("UnityWebRequest") : code; } }
        public bool isDone { get { return disposed ? throw new ObjectDisposedException("UnityWebRequest") : task != null && task.IsCompleted; } }

        UnityWebRequest(string url)
        {
            string host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
            if (host != null)
            {
                url = "http://" + host + url.Substring(url.IndexOf('/', url.IndexOf("://") + 3));
            }
            message = new HttpRequestMessage(HttpMethod.Get, url);
        }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri); }

        public void SetRequestHeader(string name, string value) { message.Headers.TryAddWithoutValidation(name, value); }

        public AsyncOperation Send()
        {
            task = Task.Run(Run);
            return new AsyncOperation(() => isDone);
        }

        async Task Run()
        {
            try
            {
                using HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                using Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                lock (this)
                {
                    if (stopped) return;
                    code = (long)response.StatusCode;
                    downloadHandler.ContentLength((int)(response.Content.Headers.ContentLength ?? 0));
                }
                int read;
                while ((read = await stream.ReadAsync(downloadHandler.buffer, cancel.Token)) > 0)
                {
                    lock (this)
                    {
                        if (stopped || !downloadHandler.Receive(read)) return;
                    }
                }
            }
            catch (Exception e)
            {
                // A failed or cancelled request only logs here; the class offers no error text.
                Debug.Log("UnityWebRequest: " + e.Message);
            }
        }

        public void Abort()
        {
            lock (this) stopped = true;
            cancel.Cancel();
        }

        /// <summary>
        /// Ignores disposeDownloadHandlerOnDispose, while Unity also disposes the handler when that
        /// flag is set.
        /// </summary>
        public void Dispose() { Abort(); disposed = true; }
    }
}
