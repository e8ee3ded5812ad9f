/*
 * Tests that share one static scene, covering LOD camera registration with the manager and
 * UI-culture-dependent text from Language. Test parallelization is switched off for the whole
 * assembly so no two tests touch that scene at once, and each scene test empties it again in
 * Dispose.
 */
using System.Globalization;
using Public;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>
    /// The scene is one static world: each test leaves it empty.
    /// </summary>
    public abstract class SceneTest : System.IDisposable {
        /// <summary>
        /// xUnit calls Dispose after every test, and destroying the GameObject of every component
        /// found leaves the next test an empty scene.
        /// </summary>
        public virtual void Dispose() {
            foreach (Component component in Object.FindObjectsOfType<Component>()) {
                Object.Destroy(component.gameObject);
            }
        }
    }

    public class LodCameraTests : SceneTest {
        [Fact]
        public void CameraJoinsTheManagerOnAwakeAndLeavesOnDestroy() {
            MB2_LODManager manager = new GameObject("manager").AddComponent<MB2_LODManager>();
            GameObject cameraObject = new GameObject("camera");
            cameraObject.AddComponent<Camera>();
            MB2_LODCamera lodCamera = cameraObject.AddComponent<MB2_LODCamera>();
            // Adding the component is enough to register it, and exactly once, so the list holds
            // this camera and nothing else.
            Assert.Equal(new[] { lodCamera }, manager.cameras);

            Object.Destroy(cameraObject);
            // The check comes right after Destroy, so unregistering has to take effect at once
            // rather than at a later frame.
            Assert.Empty(manager.cameras);
        }

        [Fact]
        public void WithoutAManagerTheCameraDoesNothing() {
            GameObject managerObject = new GameObject("manager");
            managerObject.AddComponent<MB2_LODManager>();
            Object.Destroy(managerObject);
            // Once its object is destroyed, the manager lookup returns null instead of the
            // destroyed instance.
            Assert.Null(MB2_LODManager.Manager());

            GameObject cameraObject = new GameObject("camera");
            // There are no assertions here: the test passes only if adding and destroying a camera
            // with no manager throws nothing.
            cameraObject.AddComponent<MB2_LODCamera>();
            Object.Destroy(cameraObject);
        }
    }

    public class LanguageTests {
        [Fact]
        public void EnglishUnlessTheCultureIsChinese() {
            // The culture is saved and restored in finally so a failed assertion cannot leave
            // Chinese or English set for later tests.
            CultureInfo previous = CultureInfo.CurrentUICulture;
            try {
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("Upload failed", Language._("上传失败"));
                // Placeholders pass through translation unchanged, so the result can still be
                // formatted.
                Assert.Equal("Capturing a 4x2 panorama", string.Format(Language._("开始生成全景截图 {0}x{1}"), 4, 2));
                // Text without an English entry comes back as given.
                Assert.Equal("没有条目", Language._("没有条目"));

                CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
                Assert.Equal("上传失败", Language._("上传失败"));
            }
            finally {
                CultureInfo.CurrentUICulture = previous;
            }
        }
    }
}
