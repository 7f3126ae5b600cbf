// Stand-in for the rest of the engine that the parts call: Debug, Animator (clips given by the host
// through AddClip, stand-in API), audio, materials and shaders, renderers, asset bundles (a plain
// text placeholder format, see AssetBundle), PlayerPrefs and the serialization attributes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : PropertyAttribute
    {
        public readonly float min;
        public MinAttribute(float min) => this.min = min;
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    /// <summary>Plays one state at a time. A state's clip has a length; when it reaches its end it may
    /// call its end event (a method of that name on the animator's object), and loops or stops.</summary>
    public class Animator : Behaviour
    {
        private sealed class Clip
        {
            public float length;
            public string endEvent;
            public bool loop;
        }

        private readonly Dictionary<int, Clip> clips = new Dictionary<int, Clip>();
        private int state;
        private float time;
        private bool playing;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        /// <summary>Stand-in API: gives the clip of a state.</summary>
        public void AddClip(string stateName, float length, string endEvent = null, bool loop = false) =>
            clips[StringToHash(stateName)] = new Clip { length = length, endEvent = endEvent, loop = loop };

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            state = stateNameHash;
            clips.TryGetValue(state, out Clip clip);
            time = (clip?.length ?? 0) * normalizedTime;
            playing = true;
        }

        public void StopPlayback() => playing = false;

        internal void Tick(float dt)
        {
            if (!playing || !enabled || !clips.TryGetValue(state, out Clip clip)) return;
            time += dt;
            if (time < clip.length) return;
            if (clip.loop) time = clip.length > 0 ? time % clip.length : 0;
            else playing = false;
            if (clip.endEvent != null) gameObject.SendMessage(clip.endEvent);
        }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        private float volumeValue = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>Stand-in API: one-shot clips played so far.</summary>
        public readonly List<AudioClip> oneShots = new List<AudioClip>();

        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) => oneShots.Add(clip);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public Shader shader;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
        }

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.clear;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
    }

    public class MeshRenderer : Renderer { }

    /// <summary>The placeholder format: one asset a line, "asset path = object name" (lines starting
    /// with # are comments). Each asset loads as a blank prefab object of that name.</summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string> assets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || eq < 0) continue;
                bundle.assets[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.TryGetValue(name, out string objectName)) return null;
            if (!loaded.TryGetValue(name, out GameObject go)) loaded[name] = go = GameObject.CreateAsset(objectName);
            return go as T;
        }
    }

    /// <summary>Kept in memory for the process.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public static void SetString(string key, string value) { lock (values) values[key] = value; }
        public static string GetString(string key, string defaultValue = "") { lock (values) return values.TryGetValue(key, out string v) ? v : defaultValue; }
    }
}
