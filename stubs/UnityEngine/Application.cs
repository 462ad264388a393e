// Stand-in for UnityEngine's Application, Debug, SystemInfo and Screen (Unity is not available here).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static partial class Application
    {
        /// Settable by the host; defaults to a folder under the temp directory.
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stubhost-persistent");
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static bool isBatchMode => StubHost.Headless;
        public static bool isPlaying => true;

        /// The last URL passed to OpenURL (nothing is opened).
        public static string LastOpenedURL;
        public static void OpenURL(string url)
        {
            LastOpenedURL = url;
            Console.WriteLine("[Application] OpenURL " + url);
        }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// The context is dropped; Unity uses it only to link the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// Fixed values, Null when headless and otherwise Direct3D11, unlike Unity, which reports
        /// the device in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => StubHost.Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
    }

    public static partial class Screen
    {
        /// Settable by the host.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }
}
