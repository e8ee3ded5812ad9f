/*
 * Stand-in for the Unity engine: web requests.
 */
using System.Collections.Generic;

namespace UnityEngine.Networking {
    public interface IMultipartFormSection {
    }

    public class MultipartFormDataSection : IMultipartFormSection {
        public MultipartFormDataSection(string name, string data) {
        }
    }

    public class MultipartFormFileSection : IMultipartFormSection {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType) {
        }
    }

    public class DownloadHandler {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation {
    }

    public class UnityWebRequest {
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; private set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) {
            return new UnityWebRequest();
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections) {
            return new UnityWebRequest();
        }

        public void SetRequestHeader(string name, string value) {
        }

        public UnityWebRequestAsyncOperation SendWebRequest() {
            return new UnityWebRequestAsyncOperation();
        }

        public string GetResponseHeader(string name) {
            return null;
        }

        public void Dispose() {
        }
    }
}
