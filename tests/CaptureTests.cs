/*
 * Tests PanoramaCapture in the stub scene. There, Camera.Render paints each pixel with the colour
 * of its view direction, so a saved panorama can be checked point by point against the direction
 * its position stands for. The first test captures, decodes the written PNG with its own small
 * decoder, and compares sampled pixels and the camera's state after the capture. The other tests
 * cover capturing without a usable camera and the face-size rounding. The decoder accepts only
 * 8-bit RGB images that are unfiltered and not interlaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Public;
using UnityEngine;
using Xunit;

namespace Tests {
    public class CaptureTests : SceneTest {
        [Fact]
        public void CaptureSavesTheSphereMapAndRestoresTheCamera() {
            GameObject cameraObject = new GameObject("camera") { tag = "MainCamera" };
            Camera camera = cameraObject.AddComponent<Camera>();
            // The camera looks along an oblique direction, but the expected colours below ignore
            // this rotation, so the panorama must be laid out on the world axes rather than the
            // camera's.
            Quaternion rotation = Quaternion.LookRotation(new Vector3(1f, 2f, 3f), Vector3.up);
            RenderTexture target = RenderTexture.GetTemporary(8, 8, 24, RenderTextureFormat.Default);
            camera.transform.rotation = rotation;
            camera.aspect = 1.5f;
            camera.targetTexture = target;
            PanoramaCapture capture = new GameObject("capture").AddComponent<PanoramaCapture>();

            capture.Capture(null, 512);

            Assert.Equal(Language._("全景截图已保存: ") + Path.GetFileName(capture.GetLastPath()), capture.GetLastMessage());
            Assert.Equal(rotation, camera.transform.rotation);
            Assert.Equal(60f, camera.fieldOfView);
            Assert.Equal(1.5f, camera.aspect);
            Assert.Same(target, camera.targetTexture);
            int width, height;
            byte[] pixels = DecodePng(File.ReadAllBytes(capture.GetLastPath()), out width, out height);
            // The image must be four faces wide and two faces high: 4 × 512 by 2 × 512.
            Assert.Equal(2048, width);
            Assert.Equal(1024, height);
            // Centre (forward), three quarters across (right), left edge (back), top row (up),
            // bottom row (down), then one point in each of the forward, right and up faces next to
            // their shared corner.
            int[][] points = { new[] { 1024, 512 }, new[] { 1536, 512 }, new[] { 0, 512 }, new[] { 700, 0 }, new[] { 700, 1023 }, new[] { 1279, 314 }, new[] { 1281, 314 }, new[] { 1280, 310 } };
            foreach (int[] point in points) {
                // Longitude runs from -π at the left edge to π at the right, and latitude from π/2
                // at the top row to -π/2 at the bottom. For x = 1536 the longitude is about π/2,
                // so the direction is (1, 0, 0) and the expected colour is about (255, 128, 128).
                double longitude = (point[0] + 0.5) / width * 2 * Math.PI - Math.PI;
                double latitude = Math.PI / 2 - (point[1] + 0.5) / height * Math.PI;
                double[] dir = { Math.Sin(longitude) * Math.Cos(latitude), Math.Sin(latitude), Math.Cos(longitude) * Math.Cos(latitude) };
                for (int axis = 0; axis < 3; axis++) {
                    byte actual = pixels[(point[1] * width + point[0]) * 3 + axis];
                    // The ±3 margin covers byte rounding and sampling near face edges, where a
                    // panorama pixel falls between rendered pixels.
                    Assert.InRange(actual, (dir[axis] + 1) * 127.5 - 3, (dir[axis] + 1) * 127.5 + 3);
                }
            }

            // A camera on automatic aspect still follows the screen after a capture.
            camera.targetTexture = null;
            // Clearing targetTexture and the fixed aspect makes the camera follow the screen. If
            // the capture left a fixed aspect behind, the 1000 × 500 screen would not give 2.
            camera.ResetAspect();
            capture.Capture(null, 512);
            Screen.SetResolution(1000, 500, false);
            Assert.Equal(2f, camera.aspect);
            // Screen size is static and shared, so it is restored for later tests.
            Screen.SetResolution(1920, 1080, false);
        }

        [Fact]
        public void WithoutAnEnabledCameraNothingIsSaved() {
            PanoramaCapture capture = new GameObject("capture").AddComponent<PanoramaCapture>();
            capture.Capture(null, 512);
            Assert.Equal(Language._("未找到可用摄像机，无法截图"), capture.GetLastMessage());
            Assert.Equal("", capture.GetLastPath());

            GameObject cameraObject = new GameObject("camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>().enabled = false;
            capture.Capture(null, 512);
            Assert.Equal(Language._("未找到可用摄像机，无法截图"), capture.GetLastMessage());
            Assert.Equal("", capture.GetLastPath());
        }

        [Fact]
        public void FaceSizeIsClampedAndRoundedToMultiplesOf512() {
            // Together these require rounding to the nearest multiple of 512, clamped to
            // 512..2048. Halves go to the even multiple: 1280 / 512 = 2.5 gives 1024, while 1792 /
            // 512 = 3.5 gives 2048. Also 1300 / 512 ≈ 2.54 gives 1536.
            Assert.Equal(512, PanoramaCapture.ClampFaceSize(100));
            Assert.Equal(512, PanoramaCapture.ClampFaceSize(700));
            Assert.Equal(1536, PanoramaCapture.ClampFaceSize(1300));
            Assert.Equal(1024, PanoramaCapture.ClampFaceSize(1280));
            Assert.Equal(2048, PanoramaCapture.ClampFaceSize(1792));
            Assert.Equal(2048, PanoramaCapture.ClampFaceSize(3000));
        }

        /// <summary>
        /// Checks the signature, every chunk's CRC, the IHDR and each row's filter byte, and
        /// returns the RGB bytes from the top row down.
        /// </summary>
        private static byte[] DecodePng(byte[] png, out int width, out int height) {
            // The eight-byte PNG signature.
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
            width = height = 0;
            MemoryStream idat = new MemoryStream();
            string type = "";
            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
            // hence the step of length + 12. The loop ends after the IEND chunk.
            for (int pos = 8; type != "IEND"; ) {
                int length = ReadBE32(png, pos);
                type = Encoding.ASCII.GetString(png, pos + 4, 4);
                // The CRC covers the type and the data, which is length + 4 bytes starting at the
                // type.
                Assert.Equal((uint)ReadBE32(png, pos + 8 + length), Crc32(png, pos + 4, length + 4));
                if (type == "IHDR") {
                    width = ReadBE32(png, pos + 8);
                    height = ReadBE32(png, pos + 12);
                    // After width and height come bit depth 8, colour type 2 (RGB), compression 0,
                    // filter method 0 and no interlace.
                    Assert.Equal(new byte[] { 8, 2, 0, 0, 0 }, png[(pos + 16)..(pos + 21)]);
                } else if (type == "IDAT") {
                    // All IDAT chunks together make up one zlib stream, so their data is
                    // concatenated before inflating.
                    idat.Write(png, pos + 8, length);
                }
                pos += length + 12;
            }
            idat.Position = 0;
            MemoryStream raw = new MemoryStream();
            using (ZLibStream zlib = new ZLibStream(idat, CompressionMode.Decompress)) {
                zlib.CopyTo(raw);
            }
            byte[] rows = raw.ToArray();
            // Each row is one filter byte followed by width × 3 RGB bytes.
            Assert.Equal(height * (width * 3 + 1), rows.Length);
            List<byte> pixels = new List<byte>();
            for (int y = 0; y < height; y++) {
                // Only filter type 0 (none) is accepted, so the row bytes can be used as they are.
                Assert.Equal(0, rows[y * (width * 3 + 1)]);
                pixels.AddRange(new ArraySegment<byte>(rows, y * (width * 3 + 1) + 1, width * 3));
            }
            return pixels.ToArray();
        }

        private static int ReadBE32(byte[] data, int pos) {
            // Big-endian, as PNG stores its integers.
            return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
        }

        private static uint Crc32(byte[] data, int offset, int count) {
            // The standard CRC-32: start from all ones, shift right with the reflected polynomial
            // 0xEDB88320 for each bit, and invert at the end.
            uint crc = 0xFFFFFFFFU;
            for (int i = offset; i < offset + count; i++) {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++) {
                    crc = (crc & 1U) != 0U ? 0xEDB88320U ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
