// Stand-in for the Unity engine (namespace UnityEngine) so the plug-in can run outside the game:
// objects that compare equal to null once destroyed, components found by type, a frame loop that
// calls behaviours' Update and LateUpdate by name, per-frame keyboard input, sphere overlap
// queries and particle systems. Engine is not Unity's: it is the host's entry to run a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Runs one frame: every live behaviour's Update, then every one's LateUpdate.</summary>
        public static void RunFrame()
        {
            // Sends no Start, OnEnable or FixedUpdate, unlike Unity, which calls Start once before
            // a behaviour's first Update.
            var live = GameObject.All.SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in live)
                    if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                        behaviour.Send(message);
            Time.frameCount++;
            Input.Release();
        }

        /// <summary>Destroys every object, for a fresh world.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All.ToList()) Object.Destroy(go);
            Input.Release();
        }
    }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Copies the object, its children and its components' field values under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.layer = original.layer;
            copy.SetActive(original.activeSelf);
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (var component in original.Components.Where(c => !(c is Transform)))
                copy.Attach((Component)component.MemberwiseClone());
            foreach (var child in original.transform.Children.ToList())
                Instantiate(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>Takes away a GameObject with its children and components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, unlike Unity, which finishes a Destroy after
            // the current frame's updates.
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
                // The transform goes last, so a behaviour's OnDestroy can still reach it.
                foreach (var component in go.Components.Skip(1).ToList()) Destroy(component);
                go.transform.SetParent(null, false);
                go.transform._destroyed = true;
                GameObject.All.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
                component.gameObject.Components.Remove(component);
            }
            obj._destroyed = true;
        }

        /// <summary>
        /// This body is empty. Unity keeps such an object alive through scene loads, and no scene
        /// is ever loaded here.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
                Attach((Component)Activator.CreateInstance(type, true));
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)Attach((Component)Activator.CreateInstance(typeof(T), true));

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return Components.OfType<T>()
                .Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        /// <summary>The first live object with this name.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name);

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, null);
                return;
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }
        /// <summary>The direction the rotation looks along.</summary>
        public Vector3 forward => rotation.Forward;

        /// <summary>
        /// worldPositionStays is ignored: positions here are world values that parenting never
        /// changes, and moving a parent does not move its children, unlike Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    /// <summary>A rotation here is only the direction it looks along, which is all LookRotation gives.</summary>
    public struct Quaternion
    {
        private Vector3 _look;
        internal Vector3 Forward => _look.sqrMagnitude == 0f ? new Vector3(0f, 0f, 1f) : _look;
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { _look = forward / forward.magnitude };
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Round(float f) => (float)Math.Round(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public sealed class Sprite : Object { }

    public sealed class Font : Object { }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter, UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, JoystickButton0,
    }

    /// <summary>What the host pressed, and the text it typed, for the current frame only.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static string inputString { get; private set; } = "";
        public static bool anyKeyDown => Down.Count > 0;

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static void Press(KeyCode key, string text)
        {
            Down.Add(key);
            inputString += text;
        }

        internal static void Release()
        {
            Down.Clear();
            inputString = "";
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public enum QueryTriggerInteraction { Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public static class Physics
    {
        /// <summary>The live colliders on a masked layer whose sphere reaches the query's.</summary>
        public static Collider[] OverlapSphere(Vector3 center, float radius, int mask, QueryTriggerInteraction query)
        {
            // Only SphereCollider components are tested, as spheres around their transform's
            // position with their own radius and no scale. Unity tests every collider shape.
            return GameObject.All
                .Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.Components.OfType<SphereCollider>())
                .Where(c => query == QueryTriggerInteraction.Collide || !c.isTrigger)
                .Where(c => (c.transform.position - center).magnitude <= radius + c.radius)
                .ToArray<Collider>();
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers =
            { "Default", "character", "item", "piece", "piece_nonsolid", "vehicle" };

        /// <summary>
        /// Layer numbers come from this fixed list rather than the game's project settings, so
        /// piece is layer 3 here.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);

        public static int GetMask(params string[] names) => names.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    /// <summary>
    /// This stub only stores the rate and the maximum, and nothing is emitted or simulated, unlike
    /// Unity.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        private float _rate;
        private int _maxParticles;

        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);

        /// <summary>A module is a copy that writes through to its system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) { _system = system; }
            public float rateOverTimeMultiplier { get => _system._rate; set => _system._rate = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public int maxParticles { get => _system._maxParticles; set => _system._maxParticles = value; }
        }
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction _listeners;
        public void AddListener(UnityAction call) => _listeners += call;
        public void Invoke() => _listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> _listeners;
        public void AddListener(UnityAction<T0> call) => _listeners += call;
        public void Invoke(T0 arg0) => _listeners?.Invoke(arg0);
    }
}
