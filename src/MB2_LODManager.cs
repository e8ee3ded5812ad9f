/*
 * Keeps the LOD cameras of the scene. Manager() returns the manager alive in the scene, or null when
 * there is none: it is set in Awake and cleared in OnDestroy only if it still is this one.
 */
using System.Collections.Generic;
using UnityEngine;

public class MB2_LODManager : MonoBehaviour {
	private static MB2_LODManager _manager;

	public List<MB2_LODCamera> cameras = new List<MB2_LODCamera>();

	public static MB2_LODManager Manager () {
		return _manager;
	}

	void Awake () {
		_manager = this;
	}

	void OnDestroy () {
		if (_manager == this){
			_manager = null;
		}
	}

	public void AddCamera (MB2_LODCamera lodCamera) {
		cameras.Add(lodCamera);
	}

	public void RemoveCamera (MB2_LODCamera lodCamera) {
		cameras.Remove(lodCamera);
	}
}
