// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// Application, Screen and Debug: values the Player program sets (the setters are the stand-in's, not Unity's).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform { get; set; }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; } = "1.0";
        public static string absoluteURL { get; } = "";
        public static string persistentDataPath { get; set; }
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuariRen");
        public static string streamingAssetsPath { get; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
            => logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        /// <summary>0 means unknown, as on platforms that cannot tell.</summary>
        public static float dpi { get; set; }
        private const string FullScreenKey = "Screen.fullScreen";
        /// <summary>Kept in the player prefs between runs, as the desktop player keeps its screen mode.</summary>
        public static bool fullScreen
        {
            get => PlayerPrefs.GetInt(FullScreenKey, 0) != 0;
            set { PlayerPrefs.SetInt(FullScreenKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }
        /// <summary>The whole screen.</summary>
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    /// <summary>Writes to standard error (standard output belongs to the Player) and raises the log event.</summary>
    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Write(message?.ToString(), "", LogType.Warning);
        public static void LogException(Exception exception)
            => Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);

        private static void Write(string message, string stackTrace, LogType type)
        {
            Console.Error.WriteLine("[" + type + "] " + message + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
            Application.RaiseLog(message, stackTrace, type);
        }
    }
}
