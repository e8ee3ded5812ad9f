/*
 * Stand-in for the Unity engine: cameras, render textures and readback textures.
 */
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

        public float aspect { get; set; } = 16f / 9f;

        public RenderTexture targetTexture { get; set; }

        public void Render() {
        }
    }

    public class RenderTexture : Object {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) {
            return new RenderTexture();
        }

        public static void ReleaseTemporary(RenderTexture temp) {
        }
    }

    public class Texture2D : Object {
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            _pixels = new Color32[width * height];
        }

        public void ReadPixels(Rect source, int destX, int destY) {
        }

        public void Apply(bool updateMipmaps) {
        }

        public Color32[] GetPixels32() {
            return (Color32[])_pixels.Clone();
        }
    }
}
