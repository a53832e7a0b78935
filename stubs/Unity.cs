// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, components, the frame
// loop, coroutines, the immediate-mode GUI and input, only as far as the plug-in and the host example use them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a list of scene objects whose components are found by type and called by method name
    /// through reflection; Engine.Frame advances time and input, polls the network, then runs
    /// Update, due coroutines and two OnGUI passes, and drops destroyed objects at its end.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        internal virtual bool Dead => destroyed;
        public virtual string name { get; set; }
        static bool IsNull(Object o) => o is null || o.Dead;
        // Like the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// The rotation is ignored, and each component is a member-wise copy whose reference fields
        /// still point at the original's objects, unlike Unity, which applies the rotation.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            foreach (var c in original.components)
            {
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (var c in copy.components.ToArray()) Engine.Call(c, "Awake");
            return copy;
        }
        /// <summary>
        /// Marks the object at once, so it tests equal to null straight away and OnDestroy is never
        /// called; Unity defers destruction to the end of the frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object o) { if (!(o is null)) o.destroyed = true; }
        public static void DontDestroyOnLoad(GameObject o) => o.persistent = true;
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => !g.Dead).SelectMany(g => g.components).OfType<T>().Where(c => !c.Dead).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        public Transform transform { get; } = new Transform();
        /// <summary>A new object is in the scene; a prefab is made with <see cref="Prefab"/> and is not.</summary>
        public GameObject(string name) : this(name, true) { }
        GameObject(string name, bool inScene) { this.name = name; if (inScene) Engine.objects.Add(this); }
        public static GameObject Prefab(string name) => new GameObject(name, false);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is called; Unity also calls OnEnable, and Start before the component's
            // first Update, which this engine never calls.
            Engine.Call(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal override bool Dead => destroyed || gameObject.Dead;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;
        internal float until;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            Engine.routines.Add(c);
            Engine.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) => Engine.routines.Remove(c);
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public class Transform { public Vector3 position; }

    /// <summary>The engine's player loop: one <see cref="Frame"/> runs Update, coroutines and OnGUI.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        static int frameCount;

        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }

        internal static void Step(Coroutine c)
        {
            if (c.owner == null || !c.routine.MoveNext()) { routines.Remove(c); return; }
            c.frame = frameCount;
            // Only WaitForSecondsRealtime delays the next step; every other yielded value, a
            // nested coroutine included, waits one frame, whereas Unity waits for a nested
            // coroutine to finish.
            c.until = c.routine.Current is WaitForSecondsRealtime w ? Time.unscaledTime + w.waitTime : 0f;
        }

        public static void Frame(float seconds)
        {
            frameCount++;
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            Input.down = Input.queued;
            Input.queued = null;
            Networking.NetworkServer.Poll();
            Networking.NetworkClient.Poll();
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var b in behaviours) if (b.enabled && !b.Dead) Call(b, "Update");
            foreach (var c in routines.ToArray())
                if (routines.Contains(c) && c.frame < frameCount && Time.unscaledTime >= c.until) Step(c);
            // OnGUI runs twice, as for the engine's layout and repaint events: controls act in the first
            // pass, and the second draws what they changed.
            for (int pass = 0; pass < 2; pass++)
            {
                GUILayout.drawn.Clear();
                foreach (var b in behaviours) if (b.enabled && !b.Dead) Call(b, "OnGUI");
            }
            Input.down = null;
            objects.RemoveAll(g => g.Dead);
        }

        /// <summary>Destroys every scene object that was not kept with DontDestroyOnLoad, as loading a scene does.</summary>
        public static void LoadScene(string name)
        {
            foreach (var g in objects) if (!g.persistent) g.destroyed = true;
            objects.RemoveAll(g => g.Dead);
            SceneManagement.SceneManager.active = name;
        }
    }

    public static class Time
    {
        public static float deltaTime, unscaledTime, timeScale = 1f;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion { public static Quaternion identity => default; }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1);
                while (v.magnitude > 1f);
                return v;
            }
        }
    }

    public enum KeyCode { F7 = 288 }

    public static class Input
    {
        internal static KeyCode? queued, down;
        /// <summary>The key is down during the next frame.</summary>
        public static void Queue(KeyCode key) => queued = key;
        public static bool GetKeyDown(KeyCode key) => down == key;
    }

    public static class GUI { public delegate void WindowFunction(int id); }

    /// <summary>Draws nothing: records each control's text and hands the host's queued click or slider value to
    /// the first control whose text (for a slider, the label drawn just before it) starts with the queued words.</summary>
    public static class GUILayout
    {
        public static readonly List<string> drawn = new List<string>();
        static string click, slide, lastLabel = "";
        static float slideValue;
        public static void Click(string words) => click = words;
        public static void Slide(string words, float value) { slide = words; slideValue = value; }
        /// <summary>True while a queued click or slider value has found no control.</summary>
        public static bool Pending => click != null || slide != null;
        public static void Forget() => click = slide = null;
        static bool Match(ref string words, string text)
        {
            if (words == null || !text.StartsWith(words, StringComparison.OrdinalIgnoreCase)) return false;
            words = null;
            return true;
        }
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text)
        {
            drawn.Add("== " + text + " ==");
            func(id);
            return rect;
        }
        public static void Label(string text) { drawn.Add(text); lastLabel = text; }
        public static bool Button(string text) { drawn.Add("[" + text + "]"); return Match(ref click, text); }
        public static bool Toggle(bool value, string text)
        {
            bool clicked = Match(ref click, text);
            drawn.Add((value != clicked ? "[x] " : "[ ] ") + text);
            return value != clicked;
        }
        public static float HorizontalSlider(float value, float left, float right)
        {
            drawn.Add("  <" + left + " .. " + right + ">");
            return Match(ref slide, lastLabel) ? Mathf.Clamp(slideValue, left, right) : value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }

    public static class SceneManager
    {
        internal static string active = "title";
        public static Scene GetActiveScene() => new Scene { name = active };
    }
}
