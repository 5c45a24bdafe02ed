// Stand-in for Unity's engine core (UnityEngine), written for this project only: objects,
// GameObjects with their components and children, transforms, the frame loop, input and the
// value types the plugin uses. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;

        public string name { get; set; }

        public int GetInstanceID() { return id; }

        // A destroyed object compares equal to null, as in Unity.
        private static bool Dead(Object o) { return (object)o == null || o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && Dead(this); }
        public override int GetHashCode() { return id; }

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if ((object)obj != null) Frame.pending.Add(obj);
        }

        // A copy with its components and children, each copied component's Awake run.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject clone = original.Copy(null);
            // Only Awake runs on the copy in this stub; Unity also calls OnEnable on active
            // components and later Start.
            clone.Wake();
            return clone;
        }

        // A copy is a new object, with an instance ID of its own.
        internal Object MemberwiseCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            foreach (Type c in components)
                if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        // Components added while inactive wake when their object becomes active, as in Unity.
        public void SetActive(bool value)
        {
            active = value;
            Wake();
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToList())
            {
                if (c.awake) continue;
                c.awake = true;
                Frame.Call(c, "Awake");
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Creates the component and runs its Awake, private or not.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        // A copy with its components and children, not yet awake.
        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(parent == null ? name + "(Clone)" : name);
            copy.active = active;
            Transform t = (Transform)transform.MemberwiseCopy();
            t.gameObject = copy;
            t.awake = false;
            t.children = new List<Transform>();
            t.parentTransform = null;
            copy.components[0] = t;
            if (parent != null) t.SetParent(parent, false);
            foreach (Component c in components.Skip(1))
            {
                Component cc = (Component)c.MemberwiseCopy();
                cc.gameObject = copy;
                cc.awake = false;
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.children) child.gameObject.Copy(t);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awake;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Awake and OnEnable are not called in this stub, unlike Unity's CreateInstance, which
            // runs them.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentTransform;

        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored, and position and localScale never change on
            // reparenting, unlike Unity, which adjusts local values to keep the world position.
            if ((object)parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = (object)p == null ? null : p;
            if (parentTransform != null) parentTransform.children.Add(this);
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        // A direct child by name.
        public Transform Find(string n)
        {
            return children.FirstOrDefault(c => c.gameObject.name == n);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 offsetMin;
        public Vector2 offsetMax;

        /// <summary>
        /// rect comes from sizeDelta alone with its corner at 0,0, unlike Unity, which uses anchors
        /// and the parent's size and puts the corner at minus pivot times size.
        /// </summary>
        public Rect rect { get { return new Rect(0f, 0f, sizeDelta.x, sizeDelta.y); } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            // This stub always writes sizeDelta, unlike Unity, which folds in the anchor spread
            // and so matches this only when the anchors coincide.
            if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
        }
    }

    /// <summary>
    /// The frame loop a host runs: time moves on, the keys pressed in this frame are latched,
    /// every live MonoBehaviour's Update runs, then the frame's Destroys are carried out.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<Object> pending = new List<Object>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public static void Run(float deltaTime, params KeyCode[] keys)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.down = new HashSet<KeyCode>(keys);
            // No Start, OnEnable or LateUpdate is ever called in this stub, unlike Unity, which
            // calls Start once before a behaviour's first Update.
            foreach (MonoBehaviour b in Behaviours.ToList())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
            Input.down = new HashSet<KeyCode>();
            EndOfFrame();
        }

        /// <summary>Frames of the given length until seconds of game time have passed.</summary>
        public static void RunFor(float seconds, float deltaTime)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Run(deltaTime);
        }

        public static void EndOfFrame()
        {
            List<Object> now = pending.ToList();
            pending.Clear();
            foreach (Object o in now) Kill(o);
        }

        private static void Kill(Object o)
        {
            if (o.destroyed) return;
            GameObject go = o as GameObject;
            Component c = o as Component;
            if (go != null)
            {
                if ((object)go.transform.parentTransform != null) go.transform.SetParent(null, false);
                foreach (Transform child in go.transform.children.ToList()) Kill(child.gameObject);
                foreach (Component each in go.components) Finish(each);
            }
            else if (c != null && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                Finish(c);
            }
            o.destroyed = true;
        }

        private static void Finish(Component c)
        {
            if (c.destroyed) return;
            Call(c, "OnDestroy");
            c.destroyed = true;
            if (c is MonoBehaviour b) Behaviours.Remove(b);
        }

        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        internal static void Call(Component c, string method)
        {
            if (c is MonoBehaviour b && method == "Awake") Behaviours.Add(b);
            MethodInfo m = Find(c.GetType(), method);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static MethodInfo Find(Type type, string method)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, method);
            MethodInfo m;
            if (methods.TryGetValue(key, out m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            methods[key] = m;
            return m;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public static class Input
    {
        internal static HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        /// <summary>
        /// A key counts as held only in the frame it was passed to Run, unlike Unity, where GetKey
        /// stays true for as long as the key is down.
        /// </summary>
        public static bool GetKey(KeyCode key) { return down.Contains(key); }
    }

    public enum KeyCode
    {
        None, Escape, Return, Space, LeftShift, LeftControl, LeftAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float LerpUnclamped(float a, float b, float t) { return a + (b - a) * t; }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
    }

    public static class Random
    {
        private static System.Random rng = new System.Random(0);
        public static void InitState(int seed) { rng = new System.Random(seed); }
        public static float value { get { return (float)rng.NextDouble(); } }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero { get { return new Vector4(0f, 0f, 0f, 0f); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Font : Object
    {
    }

    public class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // Every argument is ignored and the sprite keeps no texture or rect, unlike Unity's
            // Sprite.Create.
            return new Sprite();
        }
    }
}
