// Stand-in for the engine's platform services (see README.md): preferences file, paths and settings from environment variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

        // Loads lazily, and again when persistentDataPath points somewhere else.
        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (values != null && loadedFrom == path)
                {
                    return values;
                }
                values = new Dictionary<string, object>();
                loadedFrom = path;
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length != 3)
                        {
                            continue;
                        }
                        string key = Unescape(parts[1]), text = Unescape(parts[2]);
                        if (parts[0] == "i")
                        {
                            values[key] = int.Parse(text, CultureInfo.InvariantCulture);
                        }
                        else if (parts[0] == "f")
                        {
                            values[key] = float.Parse(text, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            values[key] = text;
                        }
                    }
                }
                return values;
            }
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    c = n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        static void Set(string key, object value)
        {
            Values[key] = value;
            // Every SetInt, SetFloat, SetString and DeleteKey rewrites the whole file at once in
            // this stub; Unity keeps changes in memory and writes them on Save or when the
            // application quits.
            Save();
        }

        static T Get<T>(string key, T defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is T ? (T)v : defaultValue;
        }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }
        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key))
            {
                Save();
            }
        }

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var pair in Values)
            {
                string type = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
                string text = pair.Value is float ? ((float)pair.Value).ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                sb.Append(type).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public static class Application
    {
        public static bool quitRequested;
        internal static bool s_QuitCancelled;    // read by Engine.Quit after OnApplicationQuit

        static string Setting(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        static string Folder(string name, string fallback)
        {
            string path = Setting(name, fallback);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Unity fixes this folder per platform and build; here it comes from the
                // environment or a folder under HOME, and the folder is created on every read.
                return Folder("UNITY_PERSISTENT_DATA_PATH", Path.Combine(home, ".local/share/mixer"));
            }
        }

        public static string temporaryCachePath { get { return Folder("UNITY_TEMPORARY_CACHE_PATH", "/tmp/mixer-cache"); } }

        public static string dataPath
        {
            get
            {
                Assembly entry = Assembly.GetEntryAssembly();
                string dir = entry != null ? Path.GetDirectoryName(entry.Location) : AppDomain.CurrentDomain.BaseDirectory;
                return Setting("UNITY_DATA_PATH", dir.TrimEnd(Path.DirectorySeparatorChar));
            }
        }

        public static string streamingAssetsPath
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH");
                if (!string.IsNullOrEmpty(v))
                {
                    return v;
                }
                // The repository's StreamingAssets folder, above the program's (or the test host's) folder.
                foreach (string start in new[] { dataPath, AppDomain.CurrentDomain.BaseDirectory })
                {
                    for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    {
                        string candidate = Path.Combine(dir.FullName, "StreamingAssets");
                        if (Directory.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                }
                return Path.Combine(dataPath, "StreamingAssets");
            }
        }

        public static string version { get { return Setting("UNITY_APP_VERSION", "1.0.0"); } }
        public static string productName { get { return Setting("UNITY_PRODUCT_NAME", "Mixer"); } }
        public static bool runInBackground { get; set; }

        public static void OpenURL(string url)
        {
            // Only logged in this stub; Unity hands the URL to the system to open.
            Debug.Log("OpenURL: " + url);
        }

        public static void Quit()
        {
            quitRequested = true;
            Engine.RequestQuit();
        }

        // Called from OnApplicationQuit: the program keeps running.
        public static void CancelQuit()
        {
            s_QuitCancelled = true;
            quitRequested = false;
        }
    }

    public static class Screen
    {
        static int Size(string name, int fallback)
        {
            int v;
            return int.TryParse(Environment.GetEnvironmentVariable(name), out v) && v > 0 ? v : fallback;
        }

        /// <summary>
        /// Read once from the environment when the class first loads and fixed after; Unity's width
        /// and height follow the current window, and its dpi reports the device's value or 0 when
        /// unknown rather than a fixed 96.
        /// </summary>
        public static readonly int width = Size("UNITY_SCREEN_WIDTH", 1920);
        public static readonly int height = Size("UNITY_SCREEN_HEIGHT", 1080);
        public static float dpi { get { return 96f; } }
    }

    public static class SystemInfo
    {
        public static string operatingSystem { get { return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64bit" : ""); } }

        // Megabytes of RAM, from /proc/meminfo where there is one.
        public static int systemMemorySize
        {
            get
            {
                try
                {
                    foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    {
                        if (line.StartsWith("MemTotal:"))
                        {
                            return (int)(long.Parse(line.Substring(9).Trim().Split(' ')[0]) / 1024);
                        }
                    }
                }
                catch (Exception)
                {
                }
                return 0;
            }
        }

        // The stand-in renderer works on the CPU, in system memory.
        public static string graphicsDeviceName { get { return "Stand-in CPU renderer"; } }
        public static string graphicsDeviceVersion { get { return "Stand-in CPU renderer 1.0"; } }
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
        /// <summary>
        /// Reports the system memory figure in this stub, 0 where /proc/meminfo cannot be read;
        /// Unity reports the graphics device's own memory.
        /// </summary>
        public static int graphicsMemorySize { get { return systemMemorySize; } }
        public static bool graphicsMultiThreaded { get { return false; } }
        public static int graphicsShaderLevel { get { return 50; } }
        public static int maxTextureSize { get { return 16384; } }
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public static class QualitySettings
    {
        public static ShadowQuality shadows = ShadowQuality.All;
        public static ShadowResolution shadowResolution = ShadowResolution.Medium;
        static int aa = 2;

        // The engine accepts 0, 2, 4 or 8 samples.
        public static int antiAliasing
        {
            get { return aa; }
            set { aa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 0; }
        }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState = CursorLockMode.None;

        // The stand-in draws no pointer.
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }

    public static class GUIUtility
    {
        public static int hotControl;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Engine.FindAll(typeof(T), true).Cast<T>().ToArray();
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Nothing is unloaded in this stub; only a new operation is returned.
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled, TooManyItems, SizeLimitReached, TooManyRequests, InvalidData, UnsupportedPlatform }

    public static class Analytics
    {
        // Posts {"name": ..., "data": {...}} to UNITY_ANALYTICS_URL in the background; failures are ignored.
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            var sb = new StringBuilder("{\"name\":").Append(Json(customEventName)).Append(",\"data\":{");
            bool first = true;
            foreach (var pair in eventData ?? new Dictionary<string, object>())
            {
                sb.Append(first ? "" : ",").Append(Json(pair.Key)).Append(':');
                first = false;
                object v = pair.Value;
                if (v is bool)
                {
                    sb.Append((bool)v ? "true" : "false");
                }
                else if (v is int || v is long || v is float || v is double || v is decimal)
                {
                    sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(v == null ? "null" : Json(v.ToString()));
                }
            }
            byte[] body = Encoding.UTF8.GetBytes(sb.Append("}}").ToString());
            string url = Environment.GetEnvironmentVariable("UNITY_ANALYTICS_URL");
            url = string.IsNullOrEmpty(url) ? "http://127.0.0.1:8765/analytics" : url;
            UnityEngine.Networking.HostMap.Run(() => HostMap.Fetch("POST", url, body, "application/json"));
            // Ok comes back for every call, before the post has been sent; Unity's analytics can
            // report other results, such as AnalyticsDisabled or TooManyItems.
            return AnalyticsResult.Ok;
        }

        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
