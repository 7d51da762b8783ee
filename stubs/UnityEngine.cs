// Stand-in for the Unity engine (not rebuilt): only the UnityEngine types that the project calls.
// Coroutines run on a frame loop that the host drives with Coroutine.RunFrame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        string _name = "New Game Object";
        internal bool destroyed;
        public virtual string name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// Marks the object destroyed at once, so it compares equal to null right away, while Unity
        /// delays destruction until after the current frame's update; destroying a lone
        /// MonoBehaviour here leaves its coroutines running.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go)
                foreach (MonoBehaviour c in go.components) { c.destroyed = true; c.StopAllCoroutines(); }
        }
        /// <summary>
        /// Does nothing here, since no scenes are loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            // Only Awake is called, immediately; Unity would also call OnEnable and later Start,
            // which never run here.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            Coroutine.running.Add(c);
            c.Advance();
            return c;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutine.running)
                if (c.owner == this) c.done = true;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        readonly Func<bool> _isDone;
        internal AsyncOperation(Func<bool> isDone) { _isDone = isDone; }
        public bool isDone { get { return _isDone(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        DateTime until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        /// <summary>Runs one frame of every coroutine; true while any still runs.</summary>
        public static bool RunFrame()
        {
            foreach (Coroutine c in running.ToArray())
                if (!c.done) c.Advance();
            running.RemoveAll(c => c.done);
            return running.Count > 0;
        }

        internal void Advance()
        {
            // Any other yielded value, such as null, WaitForEndOfFrame or WaitForFixedUpdate,
            // resumes on the next RunFrame, whereas Unity resumes the last two at the end of the
            // frame and at the next fixed step.
            bool waiting = wait is Coroutine c ? !c.done : wait is AsyncOperation a ? !a.isDone
                : wait is WWW w ? !w.isDone : wait is WaitForSeconds && DateTime.UtcNow < until;
            if (waiting) return;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                try
                {
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    break;
                }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = top.Current;
                if (wait is WaitForSeconds s) until = DateTime.UtcNow.AddSeconds(s.seconds);
                return;
            }
            done = true;
        }
    }

    public enum RuntimePlatform { LinuxPlayer, Android }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        /// <summary>
        /// Fixed values: never mobile, always LinuxPlayer, always reachable over LAN, so
        /// PluginManager.netAvailable is always true here.
        /// </summary>
        public static bool isMobilePlatform { get { return false; } }
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
        public static string persistentDataPath { get { return Folder("UNITY_PERSISTENT_DATA_PATH", "PersistentData"); } }
        public static string streamingAssetsPath { get { return Folder("UNITY_STREAMING_ASSETS_PATH", "StreamingAssets"); } }

        static string Folder(string setting, string fallback)
        {
            return Directory.CreateDirectory(Environment.GetEnvironmentVariable(setting) ?? fallback).FullName.TrimEnd('/');
        }
    }

    /// <summary>Kept as JSON in the persistent folder; every Set is written at once.</summary>
    public static class PlayerPrefs
    {
        static string file { get { return Application.persistentDataPath + "/PlayerPrefs.json"; } }

        static Dictionary<string, string> Load()
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }
        public static string GetString(string key, string defaultValue)
        {
            return Load().TryGetValue(key, out string value) ? value : defaultValue;
        }
        public static int GetInt(string key, int defaultValue) { return int.Parse(GetString(key, defaultValue.ToString())); }
        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            File.WriteAllText(file, JsonSerializer.Serialize(prefs));
        }
        public static void SetInt(string key, int value) { SetString(key, value.ToString()); }
        public static void Save() { }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
        }
    }

    /// <summary>Reads file:// URLs at once.</summary>
    public class WWW : IDisposable
    {
        public byte[] bytes { get; }
        public string error { get; }
        public bool isDone { get { return true; } }
        public string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }

        public WWW(string url)
        {
            try { bytes = File.ReadAllBytes(new Uri(url).LocalPath); }
            catch (Exception e) { error = e.Message; }
        }
        public void Dispose() { }
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// Empty here: listeners can be neither added nor invoked, unlike Unity's UnityEvent.
    /// </summary>
    public class UnityEvent<T0> { }
}

namespace UnityEngine.UI
{
    public class Slider
    {
        public class SliderEvent : UnityEngine.Events.UnityEvent<float> { }
    }
}
