// Stand-in for the game engine's API (UnityEngine) that the plug-in and the game stand-in call: objects,
// components, a scene, life-cycle calls, coroutines, time, vectors and a few rendering types.
// StandInEngine is not engine API: it is the frame loop the host steps, calling Awake, Start, Update and
// OnDestroy as the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = string.Empty;

        private static bool IsAlive(Object value) => !ReferenceEquals(value, null) && !value.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => IsAlive(value);
        /// <summary>
        /// Plain reference equality, while in the engine Equals follows ==, so there a destroyed
        /// object also equals null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object target) => StandInEngine.Destroy(target);
        public static void DestroyImmediate(Object target) => StandInEngine.DestroyNow(target);

        /// <summary>
        /// The sort mode is ignored and results come in scene order even for InstanceID, which the
        /// engine sorts by instance id.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            StandInEngine.Find<T>(inactive == FindObjectsInactive.Include);

        /// <summary>
        /// The rotation argument is dropped here; the engine applies it to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            StandInEngine.Instantiate(original, position);
    }

    public static class Resources
    {
        /// <summary>
        /// Only objects in the scene, active or not, are returned; the engine also returns assets
        /// and prefabs loaded in memory.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandInEngine.Find<T>(true);
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject(string name, bool active = true)
        {
            this.name = name;
            m_activeSelf = active;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            StandInEngine.Register(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            // Awake runs every time the object turns active again, while the engine calls Awake
            // only once per component and also calls OnEnable and OnDisable, which this never
            // does.
            if (!wasActive && activeInHierarchy) StandInEngine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { m_gameObject = this };
            m_components.Add(component);
            if (activeInHierarchy) StandInEngine.Awaken(component);
            return component;
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Both GetComponentInParent and GetComponentInChildren here search inactive objects too;
        /// the engine's default overloads skip components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

        public T GetComponentInChildren<T>() where T : class
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.m_children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public new string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => m_gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        public Transform parent { get; private set; }

        /// <summary>The place in the world: the parent's place plus this transform's offset under it.</summary>
        public Vector3 position
        {
            // Offsets simply add: rotation and scale play no part, unlike the engine's transform.
            get => parent == null ? m_localPosition : parent.position + m_localPosition;
            set => m_localPosition = parent == null ? value : value - parent.position;
        }

        /// <summary>Moves this transform under another, keeping its place in the world.</summary>
        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
            position = world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
        internal float m_resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine) => StandInEngine.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while the engine's value may be exactly 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>
        /// Each component is compared exactly; the engine's == treats vectors within a tiny
        /// distance as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public Material(params string[] colorProperties) { foreach (string property in colorProperties) m_colors[property] = Color.black; }
        public bool HasProperty(string property) => m_colors.ContainsKey(property);
        public void SetColor(string property, Color color) => m_colors[property] = color;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color color) ? color : default;
    }

    public class Renderer : Component
    {
        public Material[] materials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }

    /// <summary>The frame loop and scene that the engine keeps; the host steps it.</summary>
    public static class StandInEngine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> Pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject gameObject) => Objects.Add(gameObject);

        internal static T[] Find<T>(bool includeInactive) where T : Object =>
            Objects.Where(o => !o.m_destroyed && (includeInactive || o.activeInHierarchy))
                .SelectMany(o => o.m_components).OfType<T>().Where(c => !c.m_destroyed).ToArray();

        /// <summary>Advances time by one frame: Start for new behaviours, due coroutines, then Update.</summary>
        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Find<MonoBehaviour>(false))
            {
                // Start also runs for disabled behaviours; the engine waits until a behaviour is
                // enabled.
                if (behaviour.m_destroyed || behaviour.m_started) continue;
                behaviour.m_started = true;
                Call(behaviour, "Start");
            }
            // Coroutines resume before Update and keep running while their object is inactive; the
            // engine resumes them after Update and stops them when the object is deactivated.
            foreach (Coroutine routine in Coroutines.ToArray())
                if (routine.m_resumeAt <= Time.time) Advance(routine);
            foreach (MonoBehaviour behaviour in Find<MonoBehaviour>(false))
                if (!behaviour.m_destroyed && behaviour.enabled) Call(behaviour, "Update");
            DestroyPending();
        }

        /// <summary>Destroys every object, as leaving the scene does.</summary>
        public static void Clear()
        {
            DestroyPending();
            foreach (GameObject gameObject in Objects.ToArray()) DestroyNow(gameObject);
            Objects.Clear();
            Coroutines.Clear();
        }

        internal static void Awaken(GameObject gameObject)
        {
            foreach (Component component in gameObject.m_components.ToArray()) Awaken(component);
            foreach (Transform child in gameObject.transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) Awaken(child.gameObject);
        }

        internal static void Awaken(Component component)
        {
            if (component is MonoBehaviour) Call(component, "Awake");
        }

        /// <summary>Destroyed objects go at the end of the frame, as in the engine.</summary>
        internal static void Destroy(Object target)
        {
            if (!ReferenceEquals(target, null) && !Pending.Contains(target)) Pending.Add(target);
        }

        private static void DestroyPending()
        {
            while (Pending.Count > 0)
            {
                Object target = Pending[0];
                Pending.RemoveAt(0);
                DestroyNow(target);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (ReferenceEquals(target, null) || target.m_destroyed) return;
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in gameObject.m_components.ToArray()) DestroyNow(component);
                gameObject.m_destroyed = true;
                gameObject.transform.SetParent(null);
                Objects.Remove(gameObject);
                return;
            }
            target.m_destroyed = true;
            if (target is MonoBehaviour behaviour)
            {
                Coroutines.RemoveAll(c => c.m_owner == behaviour || ReferenceEquals(c.m_owner, behaviour));
                if (behaviour.gameObject.activeInHierarchy || behaviour.gameObject.m_destroyed) Call(behaviour, "OnDestroy");
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { m_owner = owner };
            coroutine.m_stack.Push(routine);
            Coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        private static void Advance(Coroutine coroutine)
        {
            while (coroutine.m_stack.Count > 0)
            {
                IEnumerator top = coroutine.m_stack.Peek();
                if (!top.MoveNext()) { coroutine.m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait: coroutine.m_resumeAt = Time.time + wait.m_seconds; return;
                    case IEnumerator nested: coroutine.m_stack.Push(nested); continue;
                    default: coroutine.m_resumeAt = Time.time + 0.0001f; return;
                }
            }
            Coroutines.Remove(coroutine);
        }

        internal static T Instantiate<T>(T original, Vector3 position) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>();
            GameObject copy = CloneHierarchy(source, null, map);
            foreach (object clone in map.Values)
                if (clone is Component component) Remap(component, map);
            copy.transform.position = position;
            // The copy is always made active, while the engine keeps the original's state, so
            // there a clone of an inactive object stays inactive.
            copy.m_activeSelf = true;
            Awaken(copy);
            return (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name + "(Clone)", source.m_activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent);
            copy.transform.m_localPosition = source.transform.m_localPosition;
            foreach (Component component in source.m_components)
            {
                if (component is Transform) continue;
                Component clone = (Component)MemberwiseCloneMethod.Invoke(component, null);
                clone.m_gameObject = copy;
                if (clone is MonoBehaviour behaviour) behaviour.m_started = false;
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.m_children) CloneHierarchy(child.gameObject, copy.transform, map);
            return copy;
        }

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void Remap(Component component, Dictionary<object, object> map)
        {
            for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value != null && !(value is ValueType) && map.TryGetValue(value, out object mapped)) field.SetValue(component, mapped);
                }
            }
        }

        private static void Call(object target, string method)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            // An exception here ends the whole step, while the engine logs it and goes on with the
            // other behaviours.
            try { info?.Invoke(target, null); }
            catch (TargetInvocationException error) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        /// <summary>
        /// A separate transform tied to no object; in the engine rectTransform is the component's
        /// own transform.
        /// </summary>
        public UnityEngine.RectTransform rectTransform { get; } = new UnityEngine.RectTransform();
        public string text { get; set; } = string.Empty;
    }
}
