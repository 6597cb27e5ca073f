// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// Cursor, SystemInfo, QualitySettings, PlayerPrefs (kept in a file under persistentDataPath), Resources (no assets
// exist: Load finds nothing, built-in resources are blank), Random, and the engine's async operation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static string deviceModel => "PC";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
    }

    /// <summary>The six levels of a new project's quality list.</summary>
    public static class QualitySettings
    {
        private static int s_level = 3;
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => s_level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, int> s_ints;
        private static string s_path;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        /// <summary>The prefs of the current persistentDataPath, read once.</summary>
        private static Dictionary<string, int> Ints
        {
            get
            {
                if (s_ints != null && s_path == FilePath) return s_ints;
                s_path = FilePath;
                s_ints = new Dictionary<string, int>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.LastIndexOf('=');
                        if (eq > 0 && int.TryParse(line.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                            s_ints[line.Substring(0, eq)] = v;
                    }
                return s_ints;
            }
        }

        public static int GetInt(string key, int defaultValue) => Ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Ints[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            var lines = new List<string>();
            foreach (var pair in Ints) lines.Add(pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture));
            File.WriteAllLines(FilePath, lines);
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;

        /// <summary>A blank object of that type and name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = path;
            return o;
        }
    }

    public static class Random
    {
        private static readonly System.Random s_rng = new System.Random();
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public class AsyncOperation
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        /// <summary>A handler added after completion is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove => _completed -= value;
        }

        /// <summary>For the stand-in's operations: marks the operation done and calls the handlers.</summary>
        internal void MarkDone()
        {
            if (isDone) return;
            isDone = true;
            _completed?.Invoke(this);
            _completed = null;
        }
    }

    public enum KeyCode { }

    public struct LayerMask { }
}
