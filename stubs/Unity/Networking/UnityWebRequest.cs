// Stand-in for Unity's UnityWebRequest: real HTTP through HttpClient, yieldable from a coroutine.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public sealed class MultipartFormDataSection : IMultipartFormSection
    {
        readonly string name, value;
        public MultipartFormDataSection(string name, string data) { this.name = name; value = data ?? ""; }
        public string sectionName => name;
        public byte[] sectionData => System.Text.Encoding.UTF8.GetBytes(value);
        public string fileName => null;
        public string contentType => null;
    }

    public sealed class MultipartFormFileSection : IMultipartFormSection
    {
        readonly string name, file, type;
        readonly byte[] data;
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType) { this.name = name; this.data = data; file = fileName; type = contentType; }
        public string sectionName => name;
        public byte[] sectionData => data;
        public string fileName => file;
        public string contentType => type;
    }

    public sealed class DownloadHandler
    {
        public byte[] data { get; internal set; } = Array.Empty<byte>();
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        /// <summary>
        /// HttpClient's 100-second default timeout applies to every request here, while
        /// UnityWebRequest waits with no timeout unless one is set.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        readonly HttpRequestMessage message;

        UnityWebRequest(HttpMethod method, string uri, HttpContent content)
        {
            message = new HttpRequestMessage(method, uri) { Content = content };
        }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(HttpMethod.Get, uri, null);

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (IMultipartFormSection section in multipartFormSections)
            {
                var part = new ByteArrayContent(section.sectionData);
                if (section.contentType != null) part.Headers.ContentType = new MediaTypeHeaderValue(section.contentType);
                if (section.fileName != null) form.Add(part, section.sectionName, section.fileName);
                else form.Add(part, section.sectionName);
            }
            return new UnityWebRequest(HttpMethod.Post, uri, form);
        }

        /// <summary>
        /// Content headers such as Content-Type are not request headers for HttpClient and are
        /// dropped silently here; Unity accepts them.
        /// </summary>
        public void SetRequestHeader(string name, string value) => message.Headers.TryAddWithoutValidation(name, value);

        /// <summary>
        /// A second call sends the same message again, which HttpClient refuses, so it ends as
        /// ConnectionError; Unity throws instead.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        async Task Send()
        {
            try
            {
                using HttpResponseMessage response = await client.SendAsync(message).ConfigureAwait(false);
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}"; }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is InvalidOperationException || e is UriFormatException)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        public void Dispose() => message.Dispose();
    }
}
