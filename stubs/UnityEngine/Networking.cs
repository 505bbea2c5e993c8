/*
 * Stand-in for the game engine's web requests (UnityEngine.Networking.UnityWebRequest and
 * UnityEngine.WWW), written for this project. It does real I/O over http(s) and file://; the request
 * runs when it is sent, and a coroutine that yields it resumes on the next frame.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; } = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string url;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public bool disposeDownloadHandlerOnDispose { get; set; }

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        /// <summary>
        /// Unlike Unity, where the request runs in the background over later frames, this blocks
        /// until the whole body is read, so the returned operation is already done.
        /// </summary>
        public UnityWebRequestAsyncOperation Send()
        {
            bool networkError;
            string failure;
            downloadHandler.data = Fetch(url, out networkError, out failure);
            isNetworkError = networkError;
            isHttpError = !networkError && failure != null;
            error = failure;
            isDone = true;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        internal static byte[] Fetch(string url, out bool networkError, out string error)
        {
            networkError = false;
            error = null;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                    return File.ReadAllBytes(uri.LocalPath);
                var response = Task.Run(() => client.GetAsync(uri)).GetAwaiter().GetResult();
                var body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                return body;
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is UriFormatException || e is IOException || e is UnauthorizedAccessException)
            {
                networkError = true;
                error = e.Message;
                return new byte[0];
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly byte[] data;

        /// <summary>
        /// The download runs to the end inside the constructor, so isDone is true at once; Unity's
        /// WWW starts the download and finishes it over later frames.
        /// </summary>
        public WWW(string url)
        {
            data = UnityWebRequest.Fetch(url, out _, out var failure);
            error = failure;
        }

        public string error { get; }
        public bool isDone => true;
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public override bool keepWaiting => !isDone;

        public void LoadImageIntoTexture(Texture2D texture) => texture.LoadImage(data);

        public void Dispose()
        {
        }
    }
}
