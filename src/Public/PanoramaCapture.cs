/*
 * Renders the camera's surroundings into six square cube faces, resamples them into an
 * equirectangular image twice as wide as tall, and streams that image straight into a PNG file
 * without holding the whole image in memory. Capture guards against re-entry, finds a camera if
 * none is given, then calls RenderCubemap, SavePng and EncodePng in that order, recording a status
 * message and the saved path. EncodePng produces one row at a time: FillRow maps each pixel to a
 * direction, SampleCubemap looks it up in a face, and the row is compressed through a
 * DeflateStream into PngIdatStream, which cuts the output into IDAT chunks. The CRC table, face
 * vectors and the _lastPath field are shared with the upload half of this class.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Public {
    public partial class PanoramaCapture : MonoBehaviour {
        /// <summary>
        /// Face order used everywhere: index 0..5 is forward, right, back, left, up, down, and
        /// GetFaceIndex returns indices in the same order, so all three vector tables must stay
        /// aligned.
        /// </summary>
        private static readonly Vector3[] _cubemapDirs = new Vector3[] {
            Vector3.forward,
            Vector3.right,
            Vector3.back,
            Vector3.left,
            Vector3.up,
            Vector3.down
        };

        /// <summary>
        /// Up vector per face; the up and down faces cannot use Vector3.up because it would be
        /// parallel to the view direction, so they use back and forward.
        /// </summary>
        private static readonly Vector3[] _cubemapUps = new Vector3[] {
            Vector3.up,
            Vector3.up,
            Vector3.up,
            Vector3.up,
            Vector3.back,
            Vector3.forward
        };

        /// <summary>
        /// Right vector per face, matching the camera's right axis for the rotation RenderCubemap
        /// builds from the same direction and up (e.g. the right face looking +x with up +y has
        /// right -z), so u in SampleCubemap runs left to right across each captured face.
        /// </summary>
        private static readonly Vector3[] _cubemapRights = new Vector3[] {
            Vector3.right,
            Vector3.back,
            Vector3.left,
            Vector3.forward,
            Vector3.right,
            Vector3.right
        };

        /// <summary>
        /// Written first in every file, before the IHDR chunk.
        /// </summary>
        private static readonly byte[] _pngSignature = new byte[] {
            137, 80, 78, 71, 13, 10, 26, 10
        };

        /// <summary>
        /// CRC-32 lookup table shared by every chunk WriteChunk emits.
        /// </summary>
        private static readonly uint[] _crcTable = BuildCrcTable();
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to this object, so a newer
        /// instance is not wiped out by an older one being destroyed.
        /// </summary>
        public static PanoramaCapture instance;

        /// <summary>
        /// True while Capture runs; a second call during that time only sets a message and returns.
        /// </summary>
        private bool _capturing;
        private string _lastMsg = "";
        /// <summary>
        /// Set only after a successful save; UploadCoroutine reads this to find the file to send.
        /// </summary>
        private string _lastPath = "";
        private bool _uploading;
        /// <summary>
        /// Null means there is no notice; together with _notifyColor and _notifyExpiry it is set by
        /// ShowNotify.
        /// </summary>
        private string _notifyText;
        private Color _notifyColor = Color.white;
        /// <summary>
        /// Measured in Time.unscaledTime, so notices expire even when the game's time scale is
        /// zero.
        /// </summary>
        private float _notifyExpiry;

        private void Awake() {
            instance = this;
        }

        private void OnDestroy() {
            if (instance == this) {
                instance = null;
            }
        }

        /// <summary>
        /// Prefers a folder next to the data folder, i.e. in the parent of Application.dataPath; if
        /// that parent is empty or the lookup throws, it falls back to the process's working
        /// directory.
        /// </summary>
        public static string GetSaveDir() {
            try {
                string directoryName = Path.GetDirectoryName(Application.dataPath);
                if (!string.IsNullOrEmpty(directoryName)) {
                    return Path.Combine(directoryName, "rppimg");
                }
            }
            catch {
            }

            return Path.Combine(Environment.CurrentDirectory, "rppimg");
        }

        /// <summary>
        /// Clamps to 512..2048, then rounds to the nearest multiple of 512: 1300 gives 1300/512 =
        /// 2.54, rounded to 3, so 1536; 700 gives 1.37, so 512; 3000 clamps to 2048.
        /// </summary>
        public static int ClampFaceSize(int value) {
            value = Mathf.Clamp(value, 512, 2048);
            return Mathf.Max(512, Mathf.RoundToInt(value / 512f) * 512);
        }

        public bool IsCapturing() {
            return _capturing;
        }

        public string GetLastMessage() {
            return _lastMsg;
        }

        public string GetLastPath() {
            return _lastPath;
        }

        /// <summary>
        /// The message is cleared at the start, overwritten at each stage, and replaced with the
        /// exception text on failure; the finally block always releases the guard, even on an early
        /// return.
        /// </summary>
        public void Capture(Camera camera, int faceSize) {
            if (_capturing) {
                _lastMsg = Language._("全景截图正在生成中");
                return;
            }

            _capturing = true;
            _lastMsg = "";
            _lastPath = "";
            try {
                if (camera == null) {
                    camera = FindBestCamera();
                }

                if (camera == null) {
                    _lastMsg = Language._("未找到可用摄像机，无法截图");
                    return;
                }

                int safeFaceSize = ClampFaceSize(faceSize);
                // An equirectangular image spans 360° across and 180° down, so it is twice as wide
                // as tall; a 1024 face gives 4096x2048.
                int width = safeFaceSize * 4;
                int height = safeFaceSize * 2;
                _lastMsg = string.Format(Language._("开始生成全景截图 {0}x{1}"), width, height);
                Color32[][] cubemapPixels = RenderCubemap(camera, safeFaceSize);
                string outputPath = SavePng(cubemapPixels, safeFaceSize, width, height);
                System.GC.Collect();
                _lastPath = outputPath;
                _lastMsg = Language._("全景截图已保存: ") + Path.GetFileName(outputPath);
            }
            catch (Exception ex) {
                Debug.LogWarning("[RppMod] PanoramaCapture: " + ex);
                _lastMsg = Language._("全景截图失败: ") + ex.Message;
            }
            finally {
                _capturing = false;
            }
        }

        /// <summary>
        /// Uses the main camera if there is one, otherwise the first camera that is enabled and
        /// active in the hierarchy; returns null if none qualifies.
        /// </summary>
        private static Camera FindBestCamera() {
            if (Camera.main != null) {
                return Camera.main;
            }

            Camera[] cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
            if (cameras != null) {
                for (int i = 0; i < cameras.Length; i++) {
                    if (cameras[i] != null && cameras[i].enabled && cameras[i].gameObject.activeInHierarchy) {
                        return cameras[i];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Temporarily turns the caller's camera into a 90° square camera aimed at each cube face,
        /// so each render covers exactly one face; the finally block restores target, rotation,
        /// field of view, aspect (left automatic when it matches the automatic one) and the active
        /// render texture even if rendering throws.
        /// </summary>
        private static Color32[][] RenderCubemap(Camera camera, int size) {
            Color32[][] faces = new Color32[6][];
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture previousTarget = camera.targetTexture;
            Quaternion rotation = camera.transform.rotation;
            float fieldOfView = camera.fieldOfView;
            float aspect = camera.aspect;
            RenderTexture renderTexture = null;

            try {
                renderTexture = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.Default);
                camera.targetTexture = renderTexture;
                camera.fieldOfView = 90f;
                camera.aspect = 1f;
                // One readback texture is reused for all six faces; GetPixels32 returns a fresh
                // array each time, so earlier faces are not overwritten.
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGB24, false);
                for (int face = 0; face < 6; face++) {
                    camera.transform.rotation = Quaternion.LookRotation(_cubemapDirs[face], _cubemapUps[face]);
                    camera.Render();
                    // ReadPixels copies from whatever RenderTexture.active is, so it must point at
                    // the face texture after each Render.
                    RenderTexture.active = renderTexture;
                    texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                    texture.Apply(false);
                    faces[face] = texture.GetPixels32();
                }

                UnityEngine.Object.Destroy(texture);
            }
            finally {
                camera.targetTexture = previousTarget;
                camera.transform.rotation = rotation;
                camera.fieldOfView = fieldOfView;
                camera.ResetAspect();
                if (camera.aspect != aspect) {
                    camera.aspect = aspect;
                }
                RenderTexture.active = previousActive;
                if (renderTexture != null) {
                    RenderTexture.ReleaseTemporary(renderTexture);
                }
            }

            return faces;
        }

        /// <summary>
        /// Names the file from the local time to the second, and FileMode.Create overwrites it, so
        /// two captures within the same second share one file.
        /// </summary>
        private static string SavePng(Color32[][] facePixels, int faceSize, int width, int height) {
            string saveDir = GetSaveDir();
            Directory.CreateDirectory(saveDir);
            string fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
            string outputPath = Path.Combine(saveDir, fileName);
            using (FileStream stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                EncodePng(stream, facePixels, faceSize, width, height);
            }

            return outputPath;
        }

        /// <summary>
        /// Builds the standard reflected CRC-32 table that PNG chunk checksums use, one entry per
        /// byte value.
        /// </summary>
        private static uint[] BuildCrcTable() {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint value = i;
                for (int bit = 0; bit < 8; bit++) {
                    value = (value & 1U) != 0U ? 0xEDB88320U ^ (value >> 1) : (value >> 1);
                }
                table[i] = value;
            }

            return table;
        }

        /// <summary>
        /// Writes signature, IHDR, the image data as a zlib stream split into IDAT chunks, and then
        /// IEND, in that order. Longitude depends only on the column, so its sine and cosine are
        /// computed once for all rows.
        /// </summary>
        private static void EncodePng(Stream output, Color32[][] facePixels, int faceSize, int width, int height) {
            output.Write(_pngSignature, 0, _pngSignature.Length);
            WriteIHDR(output, width, height);

            float[] sinLon = new float[width];
            float[] cosLon = new float[width];
            for (int x = 0; x < width; x++) {
                // Column centres span -π to π; with width 4096, x = 0 gives about -π and x = 2048
                // gives about 0, which faces forward.
                float longitude = ((x + 0.5f) / width) * Mathf.PI * 2f - Mathf.PI;
                sinLon[x] = Mathf.Sin(longitude);
                cosLon[x] = Mathf.Cos(longitude);
            }

            // Each row has one filter-type byte followed by RGB triples.
            byte[] row = new byte[width * 3 + 1];
            uint adler = 1U;
            using (PngIdatStream idatStream = new PngIdatStream(output)) {
                // These two bytes go ahead of the raw deflate output, and the Adler-32 of the
                // uncompressed rows closes it, together forming the zlib wrapper the IDAT data
                // needs.
                idatStream.WriteByte(120);
                idatStream.WriteByte(156);
                // leaveOpen is true so that disposing the DeflateStream flushes its last
                // compressed bytes into idatStream without closing it; the Adler trailer can then
                // follow.
                using (DeflateStream deflateStream = new DeflateStream(idatStream, CompressionMode.Compress, true)) {
                    for (int outputY = 0; outputY < height; outputY++) {
                        // PNG rows run from the top, while latitude grows with y, so the first
                        // written row samples y = height - 1, which lies near straight up.
                        int sampleY = height - 1 - outputY;
                        FillRow(row, facePixels, faceSize, width, height, sampleY, sinLon, cosLon);
                        // The checksum covers the uncompressed bytes, filter bytes included, in
                        // the same order they are compressed.
                        adler = Adler32(adler, row, 0, row.Length);
                        deflateStream.Write(row, 0, row.Length);
                    }
                }

                WriteAdler32(idatStream, adler);
                // Emits whatever is left in the buffer as a final, shorter IDAT chunk before IEND
                // is written.
                idatStream.FlushChunks();
            }

            WriteChunk(output, "IEND", new byte[0], 0, 0);
        }

        /// <summary>
        /// Filter byte 0 means the row is stored unfiltered. Latitude runs from about -π/2 at y = 0
        /// to about +π/2 at the last row; at latitude 0 and longitude 0 the direction is (0, 0, 1),
        /// the centre of the forward face.
        /// </summary>
        private static void FillRow(byte[] row, Color32[][] facePixels, int faceSize, int width, int height, int y, float[] sinLon, float[] cosLon) {
            row[0] = 0;
            int index = 1;
            float latitude = ((y + 0.5f) / height) * Mathf.PI - (Mathf.PI / 2f);
            float sinLat = Mathf.Sin(latitude);
            float cosLat = Mathf.Cos(latitude);
            for (int x = 0; x < width; x++) {
                Vector3 dir = new Vector3(sinLon[x] * cosLat, sinLat, cosLon[x] * cosLat);
                Color32 color = SampleCubemap(facePixels, faceSize, dir);
                row[index++] = color.r;
                row[index++] = color.g;
                row[index++] = color.b;
            }
        }

        /// <summary>
        /// Projects the direction onto the chosen face: dividing by the dot with the face normal
        /// gives coordinates in -1..1, which are mapped to 0..1 and then to a pixel. Row 0 of the
        /// face array is its bottom row, so v = 1 (towards the face's up) reads the last row.
        /// </summary>
        private static Color32 SampleCubemap(Color32[][] facePixels, int faceSize, Vector3 dir) {
            int face = GetFaceIndex(dir);
            float weight = Vector3.Dot(dir, _cubemapDirs[face]);
            if (weight > 0.0001f) {
                float u = ((Vector3.Dot(dir, _cubemapRights[face]) / weight) + 1f) * 0.5f;
                float v = ((Vector3.Dot(dir, _cubemapUps[face]) / weight) + 1f) * 0.5f;
                int pixelX = Mathf.Clamp(Mathf.RoundToInt(u * (faceSize - 1)), 0, faceSize - 1);
                int pixelY = Mathf.Clamp(Mathf.RoundToInt(v * (faceSize - 1)), 0, faceSize - 1);
                return facePixels[face][pixelY * faceSize + pixelX];
            }

            // Returns opaque black only when the direction barely points into the chosen face.
            return new Color32(0, 0, 0, 255);
        }

        /// <summary>
        /// Picks the axis with the largest absolute component; on ties Y wins over X and X over Z,
        /// and a zero component counts as positive.
        /// </summary>
        private static int GetFaceIndex(Vector3 dir) {
            float absX = Mathf.Abs(dir.x);
            float absY = Mathf.Abs(dir.y);
            float absZ = Mathf.Abs(dir.z);
            if (absY >= absX && absY >= absZ) {
                return dir.y >= 0f ? 4 : 5;
            }

            if (absX >= absZ) {
                return dir.x >= 0f ? 1 : 3;
            }

            return dir.z >= 0f ? 0 : 2;
        }

        /// <summary>
        /// Thirteen header bytes: width and height big-endian, then 8-bit depth, truecolor RGB and
        /// no interlacing, matching the three bytes per pixel FillRow writes.
        /// </summary>
        private static void WriteIHDR(Stream output, int width, int height) {
            byte[] ihdr = new byte[13];
            WriteBE32(ihdr, 0, (uint)width);
            WriteBE32(ihdr, 4, (uint)height);
            ihdr[8] = 8;
            ihdr[9] = 2;
            ihdr[10] = 0;
            ihdr[11] = 0;
            ihdr[12] = 0;
            WriteChunk(output, "IHDR", ihdr, 0, ihdr.Length);
        }

        /// <summary>
        /// Each chunk is length, type, data, then a CRC over type and data only, not over the
        /// length. With count 0, as for IEND, only the type is checksummed.
        /// </summary>
        private static void WriteChunk(Stream output, string type, byte[] data, int offset, int count) {
            byte[] chunkType = Encoding.ASCII.GetBytes(type);
            WriteBE32Direct(output, (uint)count);
            output.Write(chunkType, 0, chunkType.Length);
            if (count > 0) {
                output.Write(data, offset, count);
            }

            uint crc = 0xFFFFFFFFU;
            for (int i = 0; i < chunkType.Length; i++) {
                crc = _crcTable[(crc ^ chunkType[i]) & 0xFF] ^ (crc >> 8);
            }

            for (int i = 0; i < count; i++) {
                crc = _crcTable[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
            }

            crc ^= 0xFFFFFFFFU;
            WriteBE32Direct(output, crc);
        }

        private static void WriteBE32(byte[] data, int offset, uint value) {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        private static void WriteBE32Direct(Stream output, uint value) {
            output.WriteByte((byte)(value >> 24));
            output.WriteByte((byte)(value >> 16));
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        /// <summary>
        /// Continues a running Adler-32 from the given value, so calling it once per row gives the
        /// checksum of all rows. The sums are reduced every 5552 bytes so they cannot overflow a
        /// uint before the modulo.
        /// </summary>
        private static uint Adler32(uint adler, byte[] data, int offset, int count) {
            uint lowerSum = adler & 0xFFFFU;
            uint upperSum = (adler >> 16) & 0xFFFFU;
            int end = offset + count;
            while (offset < end) {
                int blockLength = Math.Min(end - offset, 5552);
                for (int i = 0; i < blockLength; i++) {
                    lowerSum += data[offset++];
                    upperSum += lowerSum;
                }

                lowerSum %= 65521U;
                upperSum %= 65521U;
            }

            return (upperSum << 16) | lowerSum;
        }

        /// <summary>
        /// Big-endian like WriteBE32Direct, but it writes into the IDAT stream so the trailer ends
        /// up inside the compressed data chunks.
        /// </summary>
        private static void WriteAdler32(Stream output, uint value) {
            output.WriteByte((byte)(value >> 24));
            output.WriteByte((byte)(value >> 16));
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        /// <summary>
        /// Write-only stream that collects bytes in a 64 KiB buffer and writes each full buffer as
        /// one IDAT chunk to the underlying stream, so the file is written as it is produced.
        /// </summary>
        private class PngIdatStream : Stream {
            private readonly Stream _base;
            private readonly byte[] _buf;
            private int _pos;

            public PngIdatStream(Stream output) {
                _base = output;
                _buf = new byte[65536];
            }

            public override bool CanRead {
                get { return false; }
            }

            public override bool CanSeek {
                get { return false; }
            }

            public override bool CanWrite {
                get { return true; }
            }

            public override long Length {
                get { throw new NotSupportedException(); }
            }

            public override long Position {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override void Flush() {
                FlushChunk();
            }

            public void FlushChunks() {
                FlushChunk();
            }

            public override int Read(byte[] buffer, int offset, int count) {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin) {
                throw new NotSupportedException();
            }

            public override void SetLength(long value) {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Copies in pieces that fit the remaining buffer space, flushing a chunk each time the
            /// buffer fills, so a write of any size works.
            /// </summary>
            public override void Write(byte[] source, int offset, int count) {
                while (count > 0) {
                    int available = Math.Min(_buf.Length - _pos, count);
                    Buffer.BlockCopy(source, offset, _buf, _pos, available);
                    _pos += available;
                    offset += available;
                    count -= available;
                    if (_pos == _buf.Length) {
                        FlushChunk();
                    }
                }
            }

            public override void WriteByte(byte value) {
                if (_pos == _buf.Length) {
                    FlushChunk();
                }
                _buf[_pos++] = value;
            }

            /// <summary>
            /// A final flush happens on dispose too; after FlushChunks the buffer is empty, so no
            /// empty chunk is written.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if (disposing) {
                    FlushChunk();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Does nothing when the buffer is empty, so flushing twice never emits a zero-length
            /// IDAT.
            /// </summary>
            private void FlushChunk() {
                if (_pos <= 0) {
                    return;
                }
                WriteChunk(_base, "IDAT", _buf, 0, _pos);
                _pos = 0;
            }
        }
    }
}
