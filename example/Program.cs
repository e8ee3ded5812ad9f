/*
 * Does the host's part: builds the scene, calls the components and runs frames until an upload ends.
 * Usage: Example FACESIZE [TITLE]
 */
using System;
using System.Threading;
using Public;
using UnityEngine;

// A missing or non-numeric FACESIZE prints the usage and ends with exit code 1.
if (args.Length < 1 || !int.TryParse(args[0], out int faceSize)) {
    Console.WriteLine("usage: dotnet run --project example -- FACESIZE [TITLE]");
    return 1;
}

MB2_LODManager manager = new GameObject("LOD Manager").AddComponent<MB2_LODManager>();
// Camera.main only finds an enabled camera whose GameObject is tagged MainCamera.
GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
cameraObject.AddComponent<Camera>();
cameraObject.AddComponent<MB2_LODCamera>();
PanoramaCapture capture = new GameObject("Panorama Capture").AddComponent<PanoramaCapture>();
Console.WriteLine("LOD cameras: " + manager.cameras.Count);

capture.Capture(null, faceSize);
Console.WriteLine(capture.GetLastMessage());
Console.WriteLine("Path: " + capture.GetLastPath());

if (args.Length > 1) {
    capture.StartUpload(args[1]);
    // Each RunFrame resumes the coroutines whose awaited operation is done. The short sleep keeps
    // the loop from spinning while a request is in flight.
    while (capture.IsUploading()) {
        MonoBehaviour.RunFrame();
        Thread.Sleep(10);
    }
    Console.WriteLine(capture.GetNotifyText());
}

// Destroying the GameObject sends OnDestroy to each of its components before the camera count is
// printed again.
UnityEngine.Object.Destroy(cameraObject);
Console.WriteLine("LOD cameras: " + manager.cameras.Count);
return 0;
