// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Events): the
// objects, maths, textures, time, input and frame loop that the plugin uses. No engine runs here: a
// host drives it through EngineHost. The canvas is screen space, so world units are screen pixels
// (origin bottom-left); rotations are kept but not applied.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // =================== Objects ===================
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed, kept;
        private string ownName = "";

        public virtual string name { get => ownName; set => ownName = value; }
        public int GetInstanceID() => id;

        // Unity's null: a destroyed object equals null and is false.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;

        internal Object Copy()
        {
            Object o = (Object)MemberwiseClone();
            o.id = ++nextId;
            o.kept = false;
            return o;
        }

        /// <summary>
        /// A GameObject keeps its root's whole hierarchy even when it is not a root, where Unity
        /// accepts only roots; a component marks only itself, which LoadScene never reads, while
        /// Unity keeps the component's GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => (o is GameObject g ? g.transform.root.gameObject : o).kept = true;

        /// <summary>
        /// Destruction is immediate here, so the object equals null as soon as this returns; Unity
        /// defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g) { g.DestroyTree(); return; }
            if (o is Component c && !(c is Transform)) { c.gameObject.components.Remove(c); EngineHost.Call(c, "OnDestroy"); }
            o.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        // Deep copy of a hierarchy: references inside it point at the copies, runtime listeners are
        // not copied, and Awake runs on the new behaviours.
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CopyTree(original, map);
            // MemberwiseClone copies every field, unserialized ones too, and the copy shares
            // lists, arrays and dictionaries with the original; Unity copies only serialized
            // fields.
            foreach (Object o in map.Values)
            {
                if (!(o is Component c) || c is Transform) continue;
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v is Object r && map.TryGetValue(r, out Object to)) f.SetValue(c, to);
                        else if (v is Events.UnityEvent) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                    }
            }
            copy.transform.SetParent(parent, false);
            // Awake runs on every copied behaviour, even under an inactive object, and the copy
            // keeps the original's name; Unity skips Awake for inactive objects until they
            // activate and appends "(Clone)" to the name.
            foreach (Object o in map.Values) if (o is MonoBehaviour m) EngineHost.Call(m, "Awake");
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            live.Add(this);
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, which Unity would send.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) EngineHost.Call(c, "Awake");
            return c;
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Matches the bare name only; Unity also takes a path of names joined by slashes.
        /// </summary>
        public static GameObject Find(string name) => live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.Copy();
            go.components = new List<Component>();
            live.Add(go);
            map[source] = go;
            foreach (Component c in source.components)
            {
                var k = (Component)c.Copy();
                map[c] = go.Attach(k);
            }
            go.transform = (Transform)map[source.transform];
            go.transform.children = new List<Transform>();
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            // OnDestroy is sent even to behaviours whose object was never active; Unity sends it
            // only to objects that have been active.
            foreach (Component c in components) if (c is MonoBehaviour) EngineHost.Call(c, "OnDestroy");
            transform.SetParent(null, false);
            live.Remove(this);
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public virtual Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: changing it sends no OnEnable or OnDisable, unlike Unity's property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool startCalled;
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        private Transform parentField;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public override Transform transform => this;
        public Transform parent => parentField;
        public Transform root => parentField == null ? this : parentField.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public int GetSiblingIndex() => parentField == null ? 0 : parentField.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentField == null) return;
            parentField.children.Remove(this);
            parentField.children.Insert(Mathf.Clamp(index, 0, parentField.children.Count), this);
        }

        /// <summary>
        /// Only the world position is kept; Unity with worldPositionStays also adjusts local
        /// rotation and scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public bool IsChildOf(Transform t)
        {
            for (Transform a = this; a != null; a = a.parentField) if (a == t) return true;
            return false;
        }

        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }

    // anchoredPosition is read as the local position, as if the anchors sat at the parent's pivot.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;

        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public Rect rect
        {
            get
            {
                Vector2 outer = parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, outer);
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    // Keeps its pixels; GetPixel reads what the last Apply uploaded, as the screen would show it.
    public class Texture2D : Texture
    {
        private Color32[] pixels, uploaded;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
            uploaded = new Color32[width * height];
        }

        /// <summary>
        /// Coordinates go straight into the array, so a point outside the texture throws or lands
        /// on another row; Unity clamps or repeats it according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void Apply(bool updateMipmaps = true) => Array.Copy(pixels, uploaded, pixels.Length);
        /// <summary>
        /// In Unity GetPixel reads the CPU copy, so it shows SetPixel changes before Apply; here it
        /// does not.
        /// </summary>
        public Color GetPixel(int x, int y) => uploaded[y * width + x];
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    // =================== Maths ===================
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => new Vector4();
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Matrix4x4
    {
        public Vector3 translation, scale;
        public Quaternion rotation;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, rotation = q, scale = s };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect zero => new Rect();
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        /// <summary>
        /// Exact comparison; Unity's Color equality allows a tiny tolerance, so nearly equal
        /// colours count as different here.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public static implicit operator Color32(Color c) =>
            new Color32(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
        private static byte To8(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sign(float v) => v >= 0f ? 1f : -1f;
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static int NextPowerOfTwo(int v)
        {
            int p = 1;
            while (p < v) p <<= 1;
            return p;
        }

        // Gradient noise on a shuffled lattice, smooth between lattice points, in 0..1.
        private static readonly int[] perm = MakePerm();

        private static int[] MakePerm()
        {
            var rnd = new System.Random(1);
            int[] p = Enumerable.Range(0, 256).OrderBy(_ => rnd.Next()).ToArray();
            return p.Concat(p).ToArray();
        }

        /// <summary>
        /// A fixed shuffle makes the noise repeat from run to run but differ from Unity's, whose
        /// result can also stray slightly outside 0..1.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            float fx = (float)Math.Floor(x), fy = (float)Math.Floor(y);
            int xi = (int)fx & 255, yi = (int)fy & 255;
            float dx = x - fx, dy = y - fy, u = Fade(dx), v = Fade(dy);
            float n = Lerp(Lerp(Grad(perm[perm[xi] + yi], dx, dy), Grad(perm[perm[xi + 1] + yi], dx - 1f, dy), u),
                           Lerp(Grad(perm[perm[xi] + yi + 1], dx, dy - 1f), Grad(perm[perm[xi + 1] + yi + 1], dx - 1f, dy - 1f), u), v);
            return Clamp01((n + 1f) / 2f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Grad(int h, float x, float y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);
    }

    // =================== Time, input, screen ===================
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, Return = 13, Escape = 27, A = 97, D = 100, M = 109, S = 115, W = 119, KeypadEnter = 271 }

    public static class Input
    {
        internal static readonly HashSet<int> buttonsDown = new HashSet<int>(), buttonsUp = new HashSet<int>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        // A key is held only for the frame the host pressed it.
        public static bool GetKey(KeyCode key) => keysDown.Contains(key);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // =================== The host's controls ===================
    public static partial class EngineHost
    {
        private static readonly List<KeyCode> keyEvents = new List<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Runs a message (Awake, Start, Update, OnGUI, ...) by reflection, so Harmony patches apply;
        // an exception is logged and the loop goes on, as in the engine.
        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo m))
            {
                // Only parameterless methods are found, and a message declared as IEnumerator just
                // returns its iterator unrun, where Unity would start it as a coroutine.
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Unity] {message} of {c.name}: {e.InnerException}"); }
        }

        public static void MouseAt(Vector2 screen) => Input.mousePosition = screen;

        // A press and release of the button, both in the next frame.
        public static void Click(int button) { Input.buttonsDown.Add(button); Input.buttonsUp.Add(button); }

        // The key is down for the next frame, and OnGUI gets its KeyDown event.
        public static void Press(KeyCode key) { Input.keysDown.Add(key); keyEvents.Add(key); }

        /// <summary>
        /// There is no FixedUpdate, LateUpdate, coroutine step or Layout event: each frame runs
        /// Start on behaviours new to it, then Update, then OnGUI once per pressed key and once for
        /// Repaint.
        /// </summary>
        public static void Frame(float dt = 1f / 30f)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            List<MonoBehaviour> Live() => GameObject.live.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled && b).ToList();
            foreach (MonoBehaviour b in Live().Where(b => !b.startCalled)) { b.startCalled = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in Live()) if (b) Call(b, "Update");
            GUI.BeginFrame();
            foreach (KeyCode key in keyEvents) Gui(new Event { type = EventType.KeyDown, keyCode = key }, Live());
            Gui(new Event { type = EventType.Repaint }, Live());
            GUI.EndFrame();
            ClearInput();
        }

        // Mouse buttons and keys last one frame.
        private static void ClearInput()
        {
            keyEvents.Clear();
            Input.keysDown.Clear();
            Input.buttonsDown.Clear();
            Input.buttonsUp.Clear();
        }

        private static void Gui(Event e, List<MonoBehaviour> behaviours)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b) continue;
                Event.current = e;
                GUI.BeginPass();
                Call(b, "OnGUI");
            }
        }

        public static void Quit()
        {
            // Only OnApplicationQuit is sent; Unity would then destroy every object and run
            // OnDestroy, which does not happen here.
            foreach (GameObject g in GameObject.live.ToList())
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToList()) Call(b, "OnApplicationQuit");
        }

        // Clears the scene, time, input and GUI, so that the next run starts as a fresh engine.
        public static void Reset()
        {
            foreach (GameObject g in GameObject.live.Where(g => g.transform.parent == null).ToList()) g.DestroyTree();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Input.mousePosition = Vector3.zero;
            ClearInput();
            GUI.Reset();
            SceneManagement.SceneManager.LoadScene("");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static Scene GetActiveScene() => active;

        // Objects not kept with DontDestroyOnLoad go with the old scene.
        public static void LoadScene(string sceneName)
        {
            // Loading takes effect at once; Unity finishes a LoadScene in the next frame, so its
            // old objects live until then.
            foreach (GameObject g in GameObject.live.Where(g => g.transform.parent == null && !g.kept).ToList()) g.DestroyTree();
            active = new Scene { name = sceneName };
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        /// <summary>
        /// Only runtime listeners are called; a UnityEvent in Unity also runs its persistent
        /// listeners.
        /// </summary>
        public void Invoke() { foreach (UnityAction a in listeners.ToList()) a(); }
    }
}
