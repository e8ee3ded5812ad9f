/*
 * Stand-in for the Unity engine: web requests over HttpClient. Cookies pass as plain headers. When
 * the setting WEB_REQUEST_BASE (an environment variable such as http://127.0.0.1:8765) is set, every
 * request goes to its scheme and host instead of the URL's own, path and query kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
    public interface IMultipartFormSection {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection {
        public MultipartFormDataSection(string name, string data) {
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data);
        }

        public string sectionName { get; private set; }
        public byte[] sectionData { get; private set; }
        public string fileName { get { return null; } }
        public string contentType { get { return null; } }
    }

    public class MultipartFormFileSection : IMultipartFormSection {
        /// <summary>
        /// Unity puts in file.dat for a null or empty file name and application/octet-stream for a
        /// null or empty content type. This stub keeps both as given, so a null file name sends the
        /// section as a plain field and a null content type makes Post throw.
        /// </summary>
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType) {
            sectionName = name;
            sectionData = data;
            this.fileName = fileName;
            this.contentType = contentType;
        }

        public string sectionName { get; private set; }
        public byte[] sectionData { get; private set; }
        public string fileName { get; private set; }
        public string contentType { get; private set; }
    }

    public class DownloadHandler {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation {
        private readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task) {
            _task = task;
        }

        public override bool isDone {
            get { return _task.IsCompleted; }
        }
    }

    public class UnityWebRequest {
        private static readonly HttpClient _client = new HttpClient(new HttpClientHandler { UseCookies = false });
        private readonly HttpRequestMessage _request;
        private HttpResponseMessage _response;

        private UnityWebRequest(HttpMethod method, string uri, HttpContent content) {
            Uri target = new Uri(uri);
            string requestBase = Environment.GetEnvironmentVariable("WEB_REQUEST_BASE");
            if (!string.IsNullOrEmpty(requestBase)) {
                target = new Uri(new Uri(requestBase), target.PathAndQuery);
            }
            _request = new HttpRequestMessage(method, target) { Content = content };
        }

        /// <summary>
        /// True when no response came.
        /// </summary>
        public bool isNetworkError { get; private set; }

        /// <summary>
        /// True when the response's status is 400 or more.
        /// </summary>
        public bool isHttpError { get; private set; }

        public string error { get; private set; }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) {
            return new UnityWebRequest(HttpMethod.Get, uri, null);
        }

        /// <summary>
        /// Sends the sections as multipart/form-data; a section with a file name is a file part.
        /// </summary>
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections) {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (IMultipartFormSection section in multipartFormSections) {
                ByteArrayContent part = new ByteArrayContent(section.sectionData);
                if (section.fileName == null) {
                    content.Add(part, section.sectionName);
                } else {
                    part.Headers.ContentType = new MediaTypeHeaderValue(section.contentType);
                    content.Add(part, section.sectionName, section.fileName);
                }
            }
            return new UnityWebRequest(HttpMethod.Post, uri, content);
        }

        public void SetRequestHeader(string name, string value) {
            // The result is ignored. A content header such as Content-Type is refused on request
            // headers and silently dropped, whereas Unity sets it.
            _request.Headers.TryAddWithoutValidation(name, value);
        }

        public UnityWebRequestAsyncOperation SendWebRequest() {
            return new UnityWebRequestAsyncOperation(Send());
        }

        private async Task Send() {
            try {
                _response = await _client.SendAsync(_request).ConfigureAwait(false);
                downloadHandler.text = Encoding.UTF8.GetString(await _response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                int status = (int)_response.StatusCode;
                if (status >= 400) {
                    isHttpError = true;
                    error = "HTTP/" + _response.Version + " " + status + " " + _response.ReasonPhrase;
                }
            } catch (Exception ex) {
                isNetworkError = true;
                error = ex.Message;
            }
        }

        /// <summary>
        /// The first value of the named response header, in any case, or null when it is absent.
        /// </summary>
        public string GetResponseHeader(string name) {
            IEnumerable<string> values;
            if (_response != null && (_response.Headers.TryGetValues(name, out values) || _response.Content.Headers.TryGetValues(name, out values))) {
                return values.First();
            }
            return null;
        }

        /// <summary>
        /// Unlike Unity's UnityWebRequest, this class does not implement IDisposable, so it cannot
        /// be used in a using statement.
        /// </summary>
        public void Dispose() {
            _request.Dispose();
            if (_response != null) {
                _response.Dispose();
            }
        }
    }
}
