/*
 * Uploads the last saved panorama in a coroutine: it reads the file into memory, fetches a CSRF
 * token and session cookie with a GET, then posts a multipart form with the token, title and image
 * using that cookie. Each failure path writes a timestamped error file, shows a red notice and
 * clears _uploading before it stops. Notices last three seconds of unscaled time; the UI is
 * expected to poll IsNotifyActive and the getters, and to call ClearExpiredNotify to drop old
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Public {
    public partial class PanoramaCapture {
        public bool IsUploading() { return _uploading; }
        public string GetNotifyText() { return _notifyText; }
        public Color GetNotifyColor() { return _notifyColor; }
        public bool IsNotifyActive() { return _notifyText != null && Time.unscaledTime < _notifyExpiry; }
        /// <summary>
        /// Clears the text only once it has expired, so a notice set during the current window
        /// stays visible.
        /// </summary>
        public void ClearExpiredNotify() { if (_notifyText != null && Time.unscaledTime >= _notifyExpiry) { _notifyText = null; } }

        /// <summary>
        /// Ignores the call while an upload is running; _uploading is set inside the coroutine,
        /// which runs to its first yield before StartCoroutine returns.
        /// </summary>
        public void StartUpload(string mapTitle) {
            if (_uploading) { return; }
            StartCoroutine(UploadCoroutine(mapTitle));
        }

        private void ShowNotify(string text, Color color) {
            _notifyText = text;
            _notifyColor = color;
            _notifyExpiry = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Writes each error to its own file named from the current second in the save folder; any
        /// failure to write is swallowed so logging never breaks the upload flow.
        /// </summary>
        private void LogUploadError(string errorMsg) {
            try {
                string dir = GetSaveDir();
                Directory.CreateDirectory(dir);
                string errFile = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_error.txt");
                File.WriteAllText(errFile, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + errorMsg);
            } catch { }
        }

        // Extract a string value from a JSON field without requiring a JSON library
        private static string JsonField(string json, string field) {
            // Finds the first occurrence of the quoted name anywhere in the text. For {"token":
            // "abc", "n": 5}, "token" gives abc and "n" gives 5; a missing key or missing colon
            // gives null.
            string key = "\"" + field + "\"";
            int keyIdx = json.IndexOf(key, StringComparison.Ordinal);
            if (keyIdx < 0) { return null; }
            int colonIdx = json.IndexOf(':', keyIdx + key.Length);
            if (colonIdx < 0) { return null; }
            int start = colonIdx + 1;
            while (start < json.Length && json[start] == ' ') { start++; }
            if (start >= json.Length) { return null; }
            // A quoted value ends at the next double quote; an unquoted one ends at a comma,
            // closing brace or space, so true, false and numbers come back as their literal text.
            if (json[start] == '"') {
                int valEnd = json.IndexOf('"', start + 1);
                if (valEnd < 0) { return null; }
                return json.Substring(start + 1, valEnd - start - 1);
            } else {
                int valEnd = start;
                while (valEnd < json.Length && json[valEnd] != ',' && json[valEnd] != '}' && json[valEnd] != ' ') { valEnd++; }
                return json.Substring(start, valEnd - start).Trim();
            }
        }

        private IEnumerator UploadCoroutine(string mapTitle) {
            _uploading = true;
            // Copied once at the start, so a new capture finishing mid-upload does not change
            // which file is sent.
            string lastPath = _lastPath;
            byte[] fileBytes = null;
            string fileName = "";
            string errMsg = null;
            try {
                if (string.IsNullOrEmpty(lastPath) || !File.Exists(lastPath)) {
                    errMsg = Language._("未找到全景图文件");
                } else {
                    fileName = Path.GetFileName(lastPath);
                    fileBytes = File.ReadAllBytes(lastPath);
                }
            } catch (Exception ex) {
                errMsg = "File read error: " + ex.Message;
            }
            // The failure check sits outside the try because a coroutine cannot yield inside a try
            // block that has a catch.
            if (errMsg != null) {
                LogUploadError(errMsg);
                ShowNotify(Language._("上传失败"), Color.red);
                _uploading = false;
                yield break;
            }

            bool failed = false;
            string csrfToken = null;
            string sessionCookie = null;
            UnityWebRequest request = UnityWebRequest.Get("https://panorama-share.example/360/csrf_token.php");
            yield return request.SendWebRequest();

            if (request.isNetworkError || request.isHttpError) {
                LogUploadError("CSRF request failed: " + (request.error ?? "unknown"));
                ShowNotify(Language._("上传失败"), Color.red);
                failed = true;
            } else {
                string json = request.downloadHandler.text;
                csrfToken = JsonField(json, "token");
                if (string.IsNullOrEmpty(csrfToken)) {
                    LogUploadError("CSRF token not found: " + json);
                    ShowNotify(Language._("上传失败"), Color.red);
                    failed = true;
                } else {
                    // Only the first name=value pair of the header, before any attributes, is kept
                    // and sent back as the Cookie header.
                    string setCookie = request.GetResponseHeader("Set-Cookie");
                    if (!string.IsNullOrEmpty(setCookie)) {
                        int separator = setCookie.IndexOf(';');
                        sessionCookie = separator >= 0 ? setCookie.Substring(0, separator) : setCookie;
                    }
                }
            }
            request.Dispose();
            request = null;
            // Covers both an earlier failure, which has already logged and notified, and a missing
            // cookie, which is logged and notified here.
            if (failed || string.IsNullOrEmpty(sessionCookie)) {
                if (!failed) {
                    LogUploadError("Session cookie not received from CSRF endpoint");
                    ShowNotify(Language._("上传失败"), Color.red);
                }
                fileBytes = null;
                _uploading = false;
                yield break;
            }

            // An empty or null title is sent as "panorama".
            string title = string.IsNullOrEmpty(mapTitle) ? "panorama" : mapTitle;
            List<IMultipartFormSection> formData = new List<IMultipartFormSection>();
            formData.Add(new MultipartFormDataSection("title", title));
            formData.Add(new MultipartFormDataSection("creator", "游戏上传"));
            formData.Add(new MultipartFormDataSection("game", "人类一败涂地"));
            formData.Add(new MultipartFormDataSection("category", "all"));
            formData.Add(new MultipartFormDataSection("csrf_token", csrfToken));
            formData.Add(new MultipartFormFileSection("panorama", fileBytes, fileName, "image/png"));
            fileBytes = null;
            request = UnityWebRequest.Post("https://panorama-share.example/360/upload.php", formData);
            request.SetRequestHeader("Cookie", sessionCookie);
            formData = null;
            yield return request.SendWebRequest();

            if (request.isNetworkError || request.isHttpError) {
                // On an HTTP error the response body is logged, since the server's explanation is
                // there; on a network error only the request's error text is available.
                string httpError = request.isHttpError ? request.downloadHandler.text : (request.error ?? "unknown");
                LogUploadError("Upload HTTP error: " + httpError);
                ShowNotify(Language._("上传失败"), Color.red);
            } else {
                string response = request.downloadHandler.text;
                // Success requires the success field to read exactly true; otherwise the error
                // field, or the whole response if there is none, is logged.
                if (JsonField(response, "success") == "true") {
                    ShowNotify(Language._("上传成功"), Color.green);
                } else {
                    string responseError = JsonField(response, "error") ?? response;
                    LogUploadError("Upload response: " + responseError);
                    ShowNotify(Language._("上传失败"), Color.red);
                }
            }
            request.Dispose();
            request = null;
            _uploading = false;
            System.GC.Collect();
        }
    }
}
