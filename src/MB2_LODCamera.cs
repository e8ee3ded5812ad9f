/*
 * Adds this camera to the LOD manager in Awake and removes it in OnDestroy, doing nothing either
 * time if Manager() returns null.
 */
using UnityEngine;

[AddComponentMenu("Mesh Baker/LOD Camera")]
[RequireComponent (typeof (Camera))]
public class MB2_LODCamera : MonoBehaviour {
	// Use this for initialization
	void Awake () {
		MB2_LODManager manager = MB2_LODManager.Manager();
		if (manager != null){
			manager.AddCamera(this);
		}
	}

	void OnDestroy () {
		// The manager is looked up again here rather than cached from Awake.
		MB2_LODManager manager = MB2_LODManager.Manager();
		if (manager != null){
			manager.RemoveCamera(this);
		}
	}
}
