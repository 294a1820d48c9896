// Stand-in for the game engine's value types and platform services (no engine can be had here):
// only the members the kit and the host call. The host may set the screen, platform,
// reachability, dpi, device model and persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using StbImageSharp;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color white
        {
            get { return new Color { r = 1, g = 1, b = 1, a = 1 }; }
        }
    }

    public static class Mathf
    {
        public static float Sqrt(float f)
        {
            return (float)Math.Sqrt(f);
        }

        public static float Pow(float f, float p)
        {
            return (float)Math.Pow(f, p);
        }

        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static int Min(int a, int b)
        {
            return Math.Min(a, b);
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return random.Next(minInclusive, maxExclusive);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        // Decodes only for the size; nothing is drawn.
        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageInfo? info = ImageInfo.FromStream(new MemoryStream(data));
                if (info == null)
                {
                    return false;
                }
                width = info.Value.Width;
                height = info.Value.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect and pivot are ignored: the sprite keeps only its texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message)
        {
            Print(message, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Print(message, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Print(message, LogType.Error);
        }

        private static void Print(object message, LogType type)
        {
            Console.WriteLine((type == LogType.Log ? "" : type + ": ") + message);
            Application.RaiseLog("" + message, type);
        }
    }

    public enum RuntimePlatform { LinuxPlayer, IPhonePlayer, Android }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English,
        Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian,
        Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian,
        SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese,
        ChineseSimplified, ChineseTraditional, Unknown
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gpc-persistent-data");

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        // The current culture's language, by its English name ("Chinese (Simplified)" gives Chinese).
        public static SystemLanguage systemLanguage
        {
            get
            {
                string language = CultureInfo.CurrentUICulture.EnglishName.Split(' ')[0];
                return Enum.TryParse(language, out SystemLanguage found) ? found : SystemLanguage.Unknown;
            }
        }

        /// <summary>
        /// Only prints the URL; the engine opens it in the browser or app.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("Application.OpenURL: " + url);
        }

        internal static void RaiseLog(string message, LogType type)
        {
            if (logMessageReceived != null)
            {
                // The stack trace is always empty here; the engine can pass one.
                logMessageReceived(message, "", type);
            }
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            // Always "n/a", the value the engine gives where no device identifier is supported.
            get { return "n/a"; }
        }

        public static string deviceModel { get; set; } = "PC";
    }

    public enum ScreenOrientation { Unknown, Portrait, LandscapeLeft }

    public static class Screen
    {
        internal static bool changed;

        public static int width { get; private set; } = 768;
        public static int height { get; private set; } = 1024;
        public static float dpi { get; set; } = 160;

        public static ScreenOrientation orientation
        {
            get { return width > height ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait; }
        }

        // The root canvases follow on the next frame.
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // fullscreen is ignored, and width and height change at once; the engine applies a new
            // resolution once the current frame ends.
            changed |= width != Screen.width || height != Screen.height;
            Screen.width = width;
            Screen.height = height;
        }
    }

    /// <summary>
    /// Kept in PlayerPrefs.json under persistentDataPath, read again when that path changes, so a
    /// later launch on the same path reads what was saved.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string file;
        private static Dictionary<string, string> values;

        private static Dictionary<string, string> Values
        {
            get
            {
                string current = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (current != file)
                {
                    file = current;
                    values = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key)
        {
            return Values.TryGetValue(key, out string value) ? value : "";
        }

        public static void SetString(string key, string value)
        {
            // Only Save writes to disk here; the engine also writes pending values when the
            // application quits.
            Values[key] = value;
        }

        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public static void Save()
        {
            Dictionary<string, string> saved = Values;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(file, JsonConvert.SerializeObject(saved));
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Json.NET also reads and writes public properties and dictionaries, which the engine's
        /// JsonUtility skips.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }

    public static class LayerMask
    {
        public static int NameToLayer(string layerName)
        {
            // Only "UI" is known here; the engine also knows its other built-in layers, such as
            // Default at 0.
            return layerName == "UI" ? 5 : -1;
        }
    }

    // No Java here: no object can be built, as on a device a class without a public constructor
    // for these arguments can't; Call answers the default.
    public class AndroidJavaObject
    {
        public AndroidJavaObject(string className, params object[] args)
        {
            throw new AndroidJavaException("java.lang.NoSuchMethodError: no constructor for " + className);
        }

        public T Call<T>(string methodName, params object[] args)
        {
            return default(T);
        }
    }

    public sealed class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message)
        {
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
