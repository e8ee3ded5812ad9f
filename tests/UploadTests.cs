/*
 * Integration tests that upload captured panoramas to a share server running in the test process.
 * ShareServer starts the server assembly on a background thread with a free loopback port and a
 * new upload folder. It then blocks until a TCP connect succeeds, and xUnit shares one instance
 * across the whole UploadTests class. Each test points WEB_REQUEST_BASE at that server, clears the
 * capture save folder, builds a main camera and a capture component, and drives uploads by running
 * frames until IsUploading turns false. The tests check the notice text and colour, the files the
 * server stores, and the *_error.txt file written on each failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Public;
using UnityEngine;
using Xunit;

namespace Tests {
    /// <summary>
    /// Runs the share server stand-in in this process on a free loopback port, saving into a new
    /// temporary folder.
    /// </summary>
    public sealed class ShareServer : IDisposable {
        public readonly string Url;
        /// <summary>
        /// The GUID keeps each fixture's folder apart from those of other runs.
        /// </summary>
        public readonly string Uploads = Path.Combine(Path.GetTempPath(), "panorama-share-" + Guid.NewGuid().ToString("N"));

        public ShareServer() {
            Url = "http://127.0.0.1:" + FreePort();
            string[] args = { "--urls", Url, "--Uploads", Uploads };
            // The server gets the same arguments a command line would pass, and a background
            // thread does not keep the process alive after the tests end.
            new Thread(() => Assembly.Load("PanoramaShare").EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
            Stopwatch waited = Stopwatch.StartNew();
            while (true) {
                try {
                    using (TcpClient client = new TcpClient()) {
                        client.Connect(IPAddress.Loopback, new Uri(Url).Port);
                    }
                    return;
                } catch (SocketException) when (waited.Elapsed.TotalSeconds < 30) {
                    Thread.Sleep(50);
                }
            }
        }

        public void Dispose() {
            if (Directory.Exists(Uploads)) {
                Directory.Delete(Uploads, true);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, and stopping the listener frees it
        /// for the caller.
        /// </summary>
        public static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class UploadTests : SceneTest, IClassFixture<ShareServer> {
        private readonly ShareServer _server;
        private readonly PanoramaCapture _capture;

        public UploadTests(ShareServer server) {
            _server = server;
            Environment.SetEnvironmentVariable("WEB_REQUEST_BASE", server.Url);
            // An empty save folder lets AssertFailed expect exactly one error file.
            if (Directory.Exists(PanoramaCapture.GetSaveDir())) {
                Directory.Delete(PanoramaCapture.GetSaveDir(), true);
            }
            new GameObject("camera") { tag = "MainCamera" }.AddComponent<Camera>();
            _capture = new GameObject("capture").AddComponent<PanoramaCapture>();
        }

        /// <summary>
        /// The variable is cleared before the scene is emptied so later test classes do not inherit
        /// this server's address.
        /// </summary>
        public override void Dispose() {
            Environment.SetEnvironmentVariable("WEB_REQUEST_BASE", null);
            base.Dispose();
        }

        [Fact]
        public void UploadSendsTheLastPanoramaOnceAndShowsTheNoticeForThreeSeconds() {
            _capture.Capture(null, 512);
            _capture.StartUpload("My map");
            // This call comes while the first upload is running and is dropped, so only two titles
            // reach the server.
            _capture.StartUpload("ignored while uploading");
            RunFramesUntilUploaded();
            // An empty title is stored as "panorama", as the expected titles show.
            _capture.StartUpload("");
            RunFramesUntilUploaded();

            Assert.Equal(Language._("上传成功"), _capture.GetNotifyText());
            Assert.Equal(Color.green, _capture.GetNotifyColor());
            // The first line of each stored text file names the title, and sorting makes the check
            // independent of upload order.
            string[] titles = Directory.GetFiles(_server.Uploads, "*.txt").Select(file => File.ReadLines(file).First()).OrderBy(title => title).ToArray();
            Assert.Equal(new[] { "title: My map", "title: panorama" }, titles);
            foreach (string png in Directory.GetFiles(_server.Uploads, "*.png")) {
                Assert.Equal(File.ReadAllBytes(_capture.GetLastPath()), File.ReadAllBytes(png));
            }

            // The notice lasts three seconds: clearing before then keeps the text, and after a 3.1
            // s sleep clearing sets it to null.
            Assert.True(_capture.IsNotifyActive());
            _capture.ClearExpiredNotify();
            Assert.NotNull(_capture.GetNotifyText());
            Thread.Sleep(3100);
            Assert.False(_capture.IsNotifyActive());
            _capture.ClearExpiredNotify();
            Assert.Null(_capture.GetNotifyText());
        }

        [Fact]
        public void EachFailureShowsTheRedNoticeAndWritesAnErrorFile() {
            // With nothing captured the upload fails at once, so no frames are run before
            // checking.
            _capture.StartUpload("no panorama yet");
            AssertFailed(Language._("未找到全景图文件"));

            _capture.Capture(null, 512);
            // A second free port has no listener, so the first request (logged as the CSRF
            // request) is refused.
            Environment.SetEnvironmentVariable("WEB_REQUEST_BASE", "http://127.0.0.1:" + ShareServer.FreePort());
            _capture.StartUpload("unreachable");
            RunFramesUntilUploaded();
            AssertFailed("CSRF request failed");

            Environment.SetEnvironmentVariable("WEB_REQUEST_BASE", _server.Url);
            // An empty file reaches the server, whose own message is logged after "Upload
            // response:".
            File.WriteAllBytes(_capture.GetLastPath(), new byte[0]);
            _capture.StartUpload("empty file");
            RunFramesUntilUploaded();
            AssertFailed("Upload response: No panorama file received");
        }

        private void RunFramesUntilUploaded() {
            Stopwatch waited = Stopwatch.StartNew();
            while (_capture.IsUploading()) {
                Assert.True(waited.Elapsed.TotalSeconds < 30, "the upload did not end");
                // Each frame advances the upload, and the short sleep gives the network time;
                // after 30 seconds the test fails instead of hanging.
                MonoBehaviour.RunFrame();
                Thread.Sleep(5);
            }
        }

        private void AssertFailed(string logged) {
            Assert.Equal(Language._("上传失败"), _capture.GetNotifyText());
            Assert.Equal(Color.red, _capture.GetNotifyColor());
            string errorFile = Assert.Single(Directory.GetFiles(PanoramaCapture.GetSaveDir(), "*_error.txt"));
            Assert.Contains(logged, File.ReadAllText(errorFile));
            // Deleting the file keeps the next failure's check at exactly one error file.
            File.Delete(errorFile);
        }
    }
}
