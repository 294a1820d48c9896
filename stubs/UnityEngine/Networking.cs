// Stand-in for the game engine's web requests (no engine can be had here): real HTTP through
// HttpClient. Its one setting, the ENGINE_HOST_MAP environment variable ("host=127.0.0.1:port;..."),
// sends the named hosts to an address on this machine over plain HTTP.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString());
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();

        private readonly string url;
        private readonly string method;
        private readonly WWWForm form;

        /// <summary>
        /// Kept but unused here; in the engine chunkedTransfer picks chunked upload and
        /// disposeDownloadHandlerOnDispose makes Dispose free the handler.
        /// </summary>
        public bool chunkedTransfer { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; }
        public DownloadHandler downloadHandler { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }

        internal UnityWebRequest(string url, string method, WWWForm form, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.form = form;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", null, new DownloadHandler());
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri, "POST", formData, new DownloadHandler());
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation(Send());
        }

        private async Task Send()
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), MapHost(new Uri(url)));
                if (form != null)
                {
                    request.Content = new FormUrlEncodedContent(form.fields);
                }
                HttpResponseMessage response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                downloadHandler.Receive(await response.Content.ReadAsByteArrayAsync());
                if (!response.IsSuccessStatusCode)
                {
                    isHttpError = true;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }

        private static Uri MapHost(Uri uri)
        {
            foreach (string entry in (Environment.GetEnvironmentVariable("ENGINE_HOST_MAP") ?? "").Split(';'))
            {
                string[] pair = entry.Split('=');
                if (pair.Length == 2 && pair[0] == uri.Host)
                {
                    return new Uri("http://" + pair[1] + uri.PathAndQuery);
                }
            }
            return uri;
        }

        /// <summary>
        /// Frees nothing here; the engine's Dispose releases the request and, when set, its
        /// download handler.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly Task task;

        internal UnityWebRequestAsyncOperation(Task task)
        {
            this.task = task;
        }

        public override bool isDone
        {
            get { return task.IsCompleted; }
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }

        public string text
        {
            get { return data == null ? null : Encoding.UTF8.GetString(data); }
        }

        internal virtual void Receive(byte[] bytes)
        {
            data = bytes;
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }

        internal override void Receive(byte[] bytes)
        {
            base.Receive(bytes);
            Texture2D decoded = new Texture2D(2, 2);
            texture = decoded.LoadImage(bytes) ? decoded : null;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, "GET", null, new DownloadHandlerTexture());
        }
    }
}
