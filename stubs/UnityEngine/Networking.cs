// Stand-in for UnityEngine.Networking (Unity is not rebuilt): UnityWebRequest does the real request, synchronously,
// so that it is done when SendWebRequest returns.
using System.Net.Http;

namespace UnityEngine.Networking
{
    public class DownloadHandlerBuffer
    {
        public byte[] data { get; internal set; } = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequest
    {
        static readonly HttpClient client = new HttpClient();
        readonly string url;
        public UnityWebRequest(string url) { this.url = url; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Returns the request itself, not Unity's UnityWebRequestAsyncOperation; a null
        /// downloadHandler ends as a network error here, where Unity discards the body.
        /// </summary>
        public UnityWebRequest SendWebRequest()
        {
            try
            {
                using var response = client.Send(new HttpRequestMessage(HttpMethod.Get, url));
                downloadHandler.data = response.Content.ReadAsByteArrayAsync().Result;
                isHttpError = !response.IsSuccessStatusCode;
                if (isHttpError) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (System.Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
            isDone = true;
            return this;
        }
    }
}
