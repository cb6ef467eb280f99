// Stand-in for UnityEngine.Application: the player's names and version (those of the built Eltedor player),
// its paths (persistentDataPath as Engine.Configure sets it), not batch mode (the Player shows the game),
// quitting and focus events, the log callback, and OpenURL (printed, and kept as Engine.LastOpenedUrl).
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2, WebGLPlayer = 17 }

    public static class Application
    {
        static string dataFolder;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        public static string companyName => "Eltedor";
        public static string productName => "Eltedor";
        public static string version => "1.0.0";
        public static string unityVersion => "6000.0.40f1";
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// Always LinuxPlayer, whatever the host system; Unity reports the platform the player
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                if (dataFolder == null)
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    dataFolder = Path.Combine(home, ".config", "unity3d", companyName, productName);
                }
                Directory.CreateDirectory(dataFolder);
                return dataFolder;
            }
            internal set => dataFolder = value;
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode) => Engine.RequestQuit(exitCode);

        /// <summary>
        /// Nothing is opened. Unity hands the URL to the system, for example a browser.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("OpenURL: " + url);
            Engine.LastOpenedUrl = url;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void RaiseFocusChanged(bool focused) => focusChanged?.Invoke(focused);
        internal static void RaiseLog(string condition, string trace, LogType type) => logMessageReceived?.Invoke(condition, trace, type);
    }
}
