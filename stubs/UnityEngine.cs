/*
 * Stand-in for the UnityEngine core that the plug-in compiles against. Unity cannot be had here,
 * so this holds only the members that src/ and example/ call, doing the plain work they rely on:
 * a GameObject tree with components (Awake on activation, OnDestroy on Destroy, Update driven by
 * StandInLoop), scenes and DontDestroyOnLoad, Unity's destroyed-equals-null rule, RectTransform
 * screen rectangles, input fed by the host, textures, sprites and JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.CloneTree(null);
            Object copy = (Object)original.MemberwiseClone();
            copy.destroyed = false;
            return (T)copy;
        }

        /// <summary>
        /// Unlike Unity, which waits until the end of the current frame, this stub destroys at
        /// once. OnDestroy runs, and the object compares equal to null right after the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !IsNull(c)) { c.gameObject.components.Remove(c); c.Destroyed(); }
            else if (!IsNull(obj)) obj.destroyed = true;
        }

        /// <summary>
        /// This stub climbs to the root and moves the whole tree to the persistent scene. Unity
        /// accepts only root objects, or components on them, and only warns for a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            while (go != null && go.transform.parent != null) go = go.transform.parent.gameObject;
            if (go != null) go.scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>(false).FirstOrDefault(); }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            List<T> found = new List<T>();
            // Only components are gathered here. So FindObjectsOfType<GameObject> gives an empty
            // array in this stub, where Unity returns the GameObjects themselves.
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal string scene;
        private bool active = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            scene = SceneManagement.SceneManager.GetActiveScene().name;
            all.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake is the only message sent here and on activation. Unlike Unity, this stub never
            // sends OnEnable, OnDisable or Start, so no component's Start method ever runs.
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default(T); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) found.Add(t);
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) WakeTree();
        }

        private void WakeTree()
        {
            foreach (Component c in components.ToArray()) c.Wake();
            foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.WakeTree();
        }

        internal GameObject CloneTree(Transform parent)
        {
            // The copy keeps the source's name unchanged. Unity appends "(Clone)" to the name of
            // an instantiated root object.
            GameObject copy = new GameObject(name) { layer = layer, active = active };
            copy.components.Clear();
            foreach (Component c in components)
            {
                Component cc = c.CloneFor(copy);
                copy.components.Add(cc);
                if (cc is Transform t) { copy.transform = t; t.children.Clear(); t.parentTransform = null; }
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.children) child.gameObject.CloneTree(copy.transform);
            if (copy.activeInHierarchy) copy.WakeTree();
            return copy;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) c.Destroyed();
            transform.SetParent(null, false);
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        private bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Call("Awake");
        }

        internal void Destroyed()
        {
            if (destroyed) return;
            if (awake) Call("OnDestroy");
            destroyed = true;
        }

        // Unity's messages: the most derived method of that name is called, public or not.
        internal bool Call(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return true; }
            }
            return false;
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.awake = false;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentTransform; } }
        public int childCount { get { return children.Count; } }
        /// <summary>
        /// position, rotation and localRotation are stored independently and never combine with the
        /// parent's. In Unity, world values are derived from local values and the parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }

        /// <summary>
        /// worldPositionStays is ignored and only the parent links change. Unity recomputes local
        /// position, rotation and scale when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { position = newPosition; rotation = newRotation; }
        public int GetSiblingIndex() { return parentTransform != null ? parentTransform.children.IndexOf(this) : 0; }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Max(0, Math.Min(index, parentTransform.children.Count)), this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        internal override Component CloneFor(GameObject owner)
        {
            Transform copy = (Transform)base.CloneFor(owner);
            copy.children = new List<Transform>();
            return copy;
        }
    }

    /// <summary>
    /// Screen-space rectangles as Unity computes them: the anchors span part of the parent's
    /// rectangle, sizeDelta adds to that span, and anchoredPosition places the pivot. A root with
    /// a Canvas covers the whole screen. Scale and rotation are not applied to the rectangle.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rectangle in screen pixels.</summary>
        internal Rect ScreenRect()
        {
            RectTransform p = parent as RectTransform;
            Rect area = p != null ? p.ScreenRect() : (gameObject.GetComponent<Canvas>() != null ? new Rect(0f, 0f, Screen.width, Screen.height) : new Rect(0f, 0f, 0f, 0f));
            if (p == null && gameObject.GetComponent<Canvas>() != null) return area;
            float ax0 = area.x + anchorMin.x * area.width, ax1 = area.x + anchorMax.x * area.width;
            float ay0 = area.y + anchorMin.y * area.height, ay1 = area.y + anchorMax.y * area.height;
            float w = ax1 - ax0 + sizeDelta.x, h = ay1 - ay0 + sizeDelta.y;
            float px = ax0 + (ax1 - ax0) * pivot.x + anchoredPosition.x;
            float py = ay0 + (ay1 - ay0) * pivot.y + anchoredPosition.y;
            return new Rect(px - w * pivot.x, py - h * pivot.y, w, h);
        }

        public Rect rect
        {
            get { Rect r = ScreenRect(); return new Rect(-pivot.x * r.width, -pivot.y * r.height, r.width, r.height); }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = ScreenRect();
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect.ScreenRect().Contains(screenPoint);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Rect r = rect.ScreenRect();
            localPoint = new Vector2(screenPoint.x - (r.x + r.width * rect.pivot.x), screenPoint.y - (r.y + r.height * rect.pivot.y));
            return true;
        }

        /// <summary>
        /// The camera is ignored and z is dropped. Unity projects the point through the camera when
        /// one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.gameObject.GetComponent<Canvas>(); if (c != null) top = c; }
                return top;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and Screen.height are read-only. Here the host may set them, and
        /// every canvas rectangle is computed from them.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Unity makes this path read-only and chooses it per platform. This stub uses a settable
        /// folder under the system temp directory.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "standin-persistent");
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, Escape = 27, R = 114, F9 = 290 }

    /// <summary>
    /// Legacy input read by the plug-in. The host feeds it (the stand-in's own setters); a press
    /// or scroll counts for the next frame that StandInLoop runs.
    /// </summary>
    public static class Input
    {
        private static readonly Dictionary<int, int> buttonDown = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> buttonUp = new Dictionary<int, int>();
        private static readonly HashSet<int> buttonHeld = new HashSet<int>();
        private static readonly Dictionary<KeyCode, int> keyDown = new Dictionary<KeyCode, int>();
        private static int scrollFrame = -1;
        private static Vector2 scroll;

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get { return scrollFrame == Time.frameCount ? scroll : Vector2.zero; } }

        public static void SetMouseButton(int button, bool down)
        {
            (down ? buttonDown : buttonUp)[button] = Time.frameCount + 1;
            if (down) buttonHeld.Add(button); else buttonHeld.Remove(button);
        }

        public static void PressKey(KeyCode key) { keyDown[key] = Time.frameCount + 1; }
        public static void Scroll(float y) { scroll = new Vector2(0f, y); scrollFrame = Time.frameCount + 1; }

        public static bool GetMouseButtonDown(int button) { return buttonDown.TryGetValue(button, out int f) && f == Time.frameCount; }
        public static bool GetMouseButtonUp(int button) { return buttonUp.TryGetValue(button, out int f) && f == Time.frameCount; }
        public static bool GetMouseButton(int button) { return buttonHeld.Contains(button); }
        public static bool GetKeyDown(KeyCode key) { return keyDown.TryGetValue(key, out int f) && f == Time.frameCount; }
    }

    /// <summary>
    /// The stand-in's frame: advances Time.frameCount and sends Update to every active, enabled
    /// MonoBehaviour in creation order, as Unity's player loop does.
    /// </summary>
    public static class StandInLoop
    {
        public static void Frame()
        {
            Time.frameCount++;
            foreach (GameObject go in GameObject.all.ToArray())
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour b && !b.destroyed && b.isActiveAndEnabled) b.Call("Update");
                }
            }
        }

        /// <summary>Destroys every object, as quitting the game does.</summary>
        public static void Quit()
        {
            foreach (GameObject go in GameObject.all.ToArray()) if (go.transform.parent == null) Object.Destroy(go);
        }
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();
        public static void InitState(int seed) { rng = new System.Random(seed); }
        public static int Range(int min, int max) { return max <= min ? min : rng.Next(min, max); }
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
        public static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Abs(float v) { return Math.Abs(v); }
        public static int Abs(int v) { return Math.Abs(v); }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length); }
        public static int RoundToInt(float v) { return (int)Math.Round(v); }
        public static int FloorToInt(float v) { return (int)Math.Floor(v); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public override string ToString() { return "(" + x.ToString("F1") + ", " + y.ToString("F1") + ")"; }
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static float Distance(Vector3 a, Vector3 b) { return (float)Math.Sqrt((a - b).sqrMagnitude); }
        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")"; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    /// <summary>
    /// Holds a rotation as its Euler angles; rotating a vector applies the yaw only, which is all
    /// the ground-level placement needs.
    /// </summary>
    public struct Quaternion
    {
        private Vector3 euler;
        public static Quaternion identity { get { return new Quaternion(); } }
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { euler = new Vector3(x, y, z) }; }
        public Vector3 eulerAngles { get { return euler; } }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double r = q.euler.y * Math.PI / 180.0;
            return new Vector3((float)(v.x * Math.Cos(r) + v.z * Math.Sin(r)), v.y, (float)(-v.x * Math.Sin(r) + v.z * Math.Cos(r)));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public bool Contains(Vector2 p) { return p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
        }
    }

    public struct LayerMask
    {
        private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator LayerMask(int mask) { return new LayerMask { value = mask }; }
        /// <summary>
        /// Only the built-in names listed above resolve. A layer added in a project's settings
        /// gives -1 in this stub, while Unity returns its index.
        /// </summary>
        public static int NameToLayer(string layerName) { return Array.IndexOf(builtIn, layerName) is int i && i >= 0 && layerName != "" ? i : -1; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Object
    {
        private Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Coordinates are not checked, so an out-of-range x or y indexes the wrong row or throws.
        /// Unity clamps or repeats them according to wrapMode.
        /// </summary>
        public Color32 GetPixel32(int x, int y) { return pixels[y * width + x]; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes an 8-bit RGB or RGBA PNG into the texture, resizing it; false for anything else.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity also decodes JPG files and PNGs with other bit depths, palettes or
            // interlacing. Here those return false and leave the texture unchanged.
            // markNonReadable is ignored.
            if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            int w = 0, h = 0, channels = 0;
            MemoryStream idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (type == "IHDR")
                {
                    w = (data[pos + 8] << 24) | (data[pos + 9] << 16) | (data[pos + 10] << 8) | data[pos + 11];
                    h = (data[pos + 12] << 24) | (data[pos + 13] << 16) | (data[pos + 14] << 8) | data[pos + 15];
                    channels = data[pos + 16] != 8 ? 0 : (data[pos + 17] == 6 ? 4 : (data[pos + 17] == 2 ? 3 : 0));
                }
                else if (type == "IDAT") idat.Write(data, pos + 8, len);
                pos += 12 + len;
            }
            if (w <= 0 || h <= 0 || channels == 0) return false;
            byte[] raw;
            using (ZLibStream z = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); }
            int stride = w * channels;
            byte[] prev = new byte[stride], line = new byte[stride];
            tex.Resize(w, h);
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? (pa <= pb && pa <= pc ? a : (pb <= pc ? b : c)) : 0;
                    line[i] = (byte)(line[i] + add);
                }
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    tex.SetPixel(x, h - 1 - y, new Color32(line[o], line[o + 1], line[o + 2], channels == 4 ? line[o + 3] : (byte)255));
                }
                byte[] swap = prev; prev = line; line = swap;
            }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The pivot, pixelsPerUnit and, in the longer overload, extrude, mesh type and border
            // are discarded. Only the texture and rect are kept.
            return new Sprite { texture = texture, rect = rect };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return Create(texture, rect, pivot, pixelsPerUnit);
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            // System.Text.Json also fills public properties with setters and reads fields without
            // [Serializable]. Unity's JsonUtility sets only serializable fields of serializable
            // types.
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
        }
    }

    public sealed class Material
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class MeshRenderer : Behaviour
    {
        public Material material { get; set; } = new Material();

        internal override Component CloneFor(GameObject owner)
        {
            MeshRenderer copy = (MeshRenderer)base.CloneFor(owner);
            copy.material = new Material { color = material.color };
            return copy;
        }
    }
}
