/*
 * Stand-in for the Unity engine: time, logging, the screen and the player's data folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine {
    public static class Time {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// Real seconds since the program started, whatever the time scale.
        /// </summary>
        public static float unscaledTime {
            get { return (float)_clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Debug {
        public static void LogWarning(object message) {
            Console.Error.WriteLine(message);
        }
    }

    public static class Screen {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        /// <summary>
        /// Stands in for a window resize; takes effect at once.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Application {
        /// <summary>
        /// A Data folder inside the program's base directory, as a player's data folder lies
        /// inside its install folder.
        /// </summary>
        public static string dataPath {
            get { return Path.Combine(AppContext.BaseDirectory, "Data"); }
        }
    }
}
