/*
 * Stand-in for the Unity engine: cameras, render textures and readback textures.
 */
using System;
using System.Linq;

namespace UnityEngine {
    public enum RenderTextureFormat {
        Default
    }

    public enum TextureFormat {
        RGB24 = 3
    }

    public class Camera : Behaviour {
        /// <summary>
        /// The first enabled camera whose GameObject is tagged MainCamera, else null.
        /// </summary>
        public static Camera main {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera"); }
        }

        /// <summary>
        /// Vertical, in degrees.
        /// </summary>
        public float fieldOfView { get; set; } = 60f;

        private float? _aspect;

        /// <summary>
        /// Follows targetTexture, else the screen, until set; ResetAspect makes it follow again.
        /// </summary>
        public float aspect {
            get { return _aspect ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height); }
            set { _aspect = value; }
        }

        public void ResetAspect() {
            _aspect = null;
        }

        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Stands in for the renderer and draws no geometry: each pixel of targetTexture gets the
        /// colour of the world-space direction of its view ray through the pixel centre, each axis
        /// mapped from -1..1 to 0..255 as r, g and b. Row 0 is the bottom row.
        /// </summary>
        public void Render() {
            RenderTexture target = targetTexture;
            if (target == null) {
                return;
            }
            Quaternion rotation = transform.rotation;
            Vector3 forward = rotation * Vector3.forward;
            Vector3 right = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            float tanY = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float tanX = tanY * aspect;
            for (int y = 0; y < target.height; y++) {
                float upOffset = ((y + 0.5f) / target.height * 2f - 1f) * tanY;
                for (int x = 0; x < target.width; x++) {
                    float rightOffset = ((x + 0.5f) / target.width * 2f - 1f) * tanX;
                    Vector3 dir = (forward + right * rightOffset + up * upOffset).normalized;
                    target.pixels[y * target.width + x] = new Color32(ToByte(dir.x), ToByte(dir.y), ToByte(dir.z), 255);
                }
            }
        }

        private static byte ToByte(float axis) {
            return (byte)Math.Round((axis + 1f) * 127.5f);
        }
    }

    public class RenderTexture : Object {
        internal readonly int width;
        internal readonly int height;
        internal readonly Color32[] pixels;

        private RenderTexture(int width, int height) {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp) {
        }
    }

    public class Texture2D : Object {
        private readonly int _width;
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            _width = width;
            _pixels = new Color32[width * height];
        }

        /// <summary>
        /// Copies the source rectangle of RenderTexture.active to destX, destY; both count rows
        /// from the bottom.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) {
            RenderTexture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++) {
                Array.Copy(from.pixels, ((int)source.y + row) * from.width + (int)source.x, _pixels, (destY + row) * _width + destX, (int)source.width);
            }
        }

        public void Apply(bool updateMipmaps) {
        }

        public Color32[] GetPixels32() {
            return (Color32[])_pixels.Clone();
        }
    }
}
