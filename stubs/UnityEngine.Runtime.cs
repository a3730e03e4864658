// Stand-in for Unity's runtime services and assets (UnityEngine): Time, Screen, Input, Application, Debug,
// PlayerPrefs (in memory), JsonUtility (through Newtonsoft.Json, public fields only), Handheld, Camera,
// TextAsset, Texture2D (decoding through StbImageSharp), Sprite, Font, Resources, Material, Shader,
// ScriptableObject, AudioClip (silent) and AudioSource (no sound out, only its play state).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's runtime types outside the engine; its Time moves only when Advance is called,
    /// so realtimeSinceStartup follows that stepped clock and not the wall clock Unity reads.
    /// </summary>
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        internal static void Advance(float dt) { unscaledDeltaTime = dt; unscaledTime += dt; }
        internal static void Reset() { unscaledTime = unscaledDeltaTime = 0; }
    }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

    public static class Screen
    {
        public static int width = 750, height = 1334;
        public static Rect safeArea = new Rect(0, 0, 750, 1334);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        static KeyCode held;
        /// <summary>Holds a key down for the next frame.</summary>
        public static void PressKey(KeyCode key) => held = key;
        /// <summary>
        /// Reads only the one key set by PressKey, not a device as Unity does.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && held == key;
        internal static void EndFrame() => held = KeyCode.None;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        /// <summary>
        /// Always true here, while Unity gives false outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string persistentDataPath
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                return !string.IsNullOrEmpty(setting) ? setting
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".diamond-arrow");
            }
        }
    }

    public static class Debug
    {
        /// <summary>Every error logged, kept where a test can read it.</summary>
        public static readonly List<string> Errors = new List<string>();
        public static void Log(object message) => Console.WriteLine("[log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[warning] " + message);
        /// <summary>
        /// The context argument is ignored here.
        /// </summary>
        public static void LogError(object message, Object context = null)
        {
            lock (Errors) Errors.Add(message?.ToString());
            Console.WriteLine("[error] " + message);
        }
        public static void LogException(Exception exception) => LogError(exception);
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue = 0) { lock (ints) return ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { lock (ints) ints[key] = value; }
        public static void DeleteAll() { lock (ints) ints.Clear(); }
    }

    public static class JsonUtility
    {
        sealed class PublicFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsNotSerialized).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new PublicFields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        public static string ToJson(object obj, bool prettyPrint = false) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
    }

    public static class Handheld
    {
        public static int VibrateCount;
        public static void Vibrate() { VibrateCount++; Console.WriteLine("[vibrate] " + VibrateCount); }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Unlike Unity, which picks an enabled camera tagged MainCamera, this takes the first
        /// active, enabled camera with no tag check.
        /// </summary>
        public static Camera main => EngineLoop.Behaviours().OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        /// <summary>Decodes PNG or JPEG bytes and takes the image's size; false on bytes that don't decode.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            try
            {
                // Only the size is kept and the decoded pixels are dropped, unlike Unity, which
                // loads them into the texture.
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width; height = image.Height;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) =>
            new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
    }

    public class Font : Object { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            if (!builtin.TryGetValue(path, out var found) || !found) builtin[path] = found = new T { name = path };
            return (T)found;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Never null here, even for a name no shader has, while Unity returns null then.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>A silent clip with a length.</summary>
    public class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    /// <summary>No sound out: keeps the play state; a clip that does not loop stops after its length.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public int priority = 128;
        public float volume = 1, pitch = 1, spatialBlend, dopplerLevel = 1, reverbZoneMix = 1;
        [NonSerialized] bool playing, paused;
        [NonSerialized] float startedAt, position;

        public bool isPlaying
        {
            get
            {
                // Pitch is ignored in this timing, while in Unity it changes playback speed.
                if (playing && !loop && clip != null && position + Time.unscaledTime - startedAt >= clip.length) playing = false;
                return playing;
            }
        }
        public void Play() { if (clip == null) return; playing = true; paused = false; position = 0; startedAt = Time.unscaledTime; }
        public void Stop() { playing = paused = false; position = 0; }
        public void Pause() { if (!isPlaying) return; position += Time.unscaledTime - startedAt; playing = false; paused = true; }
        public void UnPause() { if (!paused) return; paused = false; playing = true; startedAt = Time.unscaledTime; }
    }
}
