/*
 * Stand-in for the Unity engine's object model: objects and their fake-null test, game objects
 * with components and a transform hierarchy, MonoBehaviour messages and coroutines, Time, and
 * Resources. Engine.Step runs one frame the way the engine orders it (Start, FixedUpdate, Update,
 * coroutines, LateUpdate, OnGUI, then pending destroys). Nothing is rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        internal static readonly List<Object> all = new();
        internal bool destroyed;
        public string name { get; set; } = "";
        public Object() { all.Add(this); }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
        public static void Destroy(Object o) { if (o) Engine.doomed.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.Kill(); }
        /// <summary>
        /// Marks the root of whatever hierarchy the object sits in. Unity accepts only root game
        /// objects, or components on them, and logs a warning for a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { var go = o as GameObject ?? (o as Component)?.gameObject; if (go) go.transform.root.gameObject.kept = true; }
        internal virtual void Kill() { destroyed = true; all.Remove(this); }
        /// <summary>
        /// Both overloads ignore the sort mode and return objects in creation order, whereas Unity
        /// sorts by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object => Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Find<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        static IEnumerable<T> Find<T>(bool inactive) where T : Object =>
            all.OfType<T>().Where(o => o && (o is GameObject g ? g.inScene && (inactive || g.activeInHierarchy)
                : o is Component c ? c.gameObject.inScene && (inactive || c.gameObject.activeInHierarchy) : false)).ToList();
        /// <summary>
        /// Returns the very object passed in rather than a copy, so changes made to the result
        /// reach the original. Unity's Instantiate clones the object, and for a game object its
        /// whole hierarchy and components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => original;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool inScene = true, kept;
        bool active = true;
        int layerValue;
        public Transform transform { get; }
        public GameObject(string name = "New Game Object") { this.name = name; transform = new Transform { gameObjectValue = this }; components.Add(transform); }
        public GameObject gameObject => this;
        public int layer { get => layerValue; set { if (value >= 0 && value <= 31) layerValue = value; else Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); } }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Sends no OnEnable or OnDisable message, unlike Unity. Activating only sends Awake to
        /// scripts that have not had it yet. Deactivating leaves their coroutines running, whereas
        /// Unity stops them.
        /// </summary>
        public void SetActive(bool value) { active = value; if (activeInHierarchy) foreach (var b in GetComponentsInChildren<MonoBehaviour>()) b.Wake(); }
        public T AddComponent<T>() where T : Component, new()
        {
            foreach (var need in typeof(T).GetCustomAttributes<RequireComponent>()) if (!components.Any(x => need.m_Type0.IsInstanceOfType(x))) AddComponent(need.m_Type0);
            var c = new T { gameObjectValue = this };
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true); c.gameObjectValue = this; components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(x => (x as Object));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t) { if (!includeInactive && !t.gameObject.activeInHierarchy) return; found.AddRange(t.gameObject.components.OfType<T>()); foreach (var child in t.children) Walk(child); }
            Walk(transform);
            return found.ToArray();
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            // Only the cube gets a collider here, whereas Unity adds a collider to every primitive
            // type.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            return go;
        }
        internal override void Kill()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            if (transform.parent) transform.parent.children.Remove(transform);
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public new string name { get => gameObjectValue.name; set => gameObjectValue.name = value; }
        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);
        internal override void Kill() { if (destroyed) return; base.Kill(); gameObjectValue.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable message, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A script: the engine sends Awake when it is added to an active object, Start before its
    /// first Update, then Update, FixedUpdate, LateUpdate and OnGUI each frame, and OnDestroy.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal readonly List<Coroutine> routines = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal static MethodInfo Method(Type type, string name)
        {
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            return m;
        }
        internal object Send(string message) => Method(GetType(), message)?.Invoke(this, null);
        internal void Wake() { if (awake || destroyed) return; awake = true; Engine.behaviours.Add(this); Send("Awake"); }
        internal void Begin()
        {
            if (started) return;
            started = true;
            if (Send("Start") is IEnumerator routine) StartCoroutine(routine);
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; }
        internal override void Kill()
        {
            if (destroyed) return;
            StopAllCoroutines();
            if (awake) Send("OnDestroy");
            Engine.behaviours.Remove(this);
            base.Kill();
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public class AsyncOperation : YieldInstruction { public virtual bool isDone { get; internal set; } }
    public sealed class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        Func<bool> ready;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
        internal void Tick() { if (!done && (ready == null || ready())) Advance(); }
        internal void Advance()
        {
            if (done || !owner) { done = true; return; }
            if (!routine.MoveNext()) { done = true; return; }
            switch (routine.Current)
            {
                case WaitForSeconds w: { float until = Time.time + w.seconds; ready = () => Time.time >= until; break; }
                case WaitForSecondsRealtime w: { float until = Time.realtimeSinceStartup + w.seconds; ready = () => Time.realtimeSinceStartup >= until; break; }
                case AsyncOperation op: ready = () => op.isDone; break;
                case Coroutine c: ready = () => c.done; break;
                default: ready = null; break;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => Engine.realtime ? (float)clock.Elapsed.TotalSeconds : unscaledTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    /// <summary>
    /// Assets the game ships, by Resources path, and the loader for them.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> registry = new();
        public static void Register(string path, Object asset) { registry[path] = asset; if (asset is GameObject go) Detach(go); }
        static void Detach(GameObject go) { go.inScene = false; foreach (var child in go.transform.children) Detach(child.gameObject); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().Where(o => o).ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // An unknown path creates and stores a new empty asset named after the file, where
            // Unity logs an error and returns null.
            if (!registry.TryGetValue(path, out var found)) registry[path] = found = new T { name = System.IO.Path.GetFileNameWithoutExtension(path) };
            return (T)found;
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest();
            registry.TryGetValue(path, out var asset);
            Engine.Later(() => { request.asset = asset as T; request.isDone = true; });
            return request;
        }
        public static T Load<T>(string path) where T : Object => registry.TryGetValue(path, out var asset) ? asset as T : null;
    }

    /// <summary>
    /// The frame loop the engine runs; the host program calls Step once a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Object> doomed = new();
        static readonly List<Action> later = new();
        internal static bool realtime;
        /// <summary>Time.realtimeSinceStartup follows the machine clock (true) or the frames' time.</summary>
        public static bool RealTime { set => realtime = value; }
        /// <summary>Runs on the next frame, as an asynchronous load finishing.</summary>
        public static void Later(Action action) => later.Add(action);
        public static event Action OnGUIFrame;
        static float fixedClock;
        public static void Step(float dt)
        {
            // Time.timeScale is never applied here, so time and deltaTime grow by the full dt.
            // Unity scales them, and with them WaitForSeconds, by timeScale.
            Time.deltaTime = dt; Time.time += dt; Time.timeAsDouble += dt; Time.unscaledTime += dt; Time.frameCount++;
            var work = later.ToList(); later.Clear(); foreach (var a in work) a();
            foreach (var b in Live()) b.Begin();
            // Nothing caps the catch-up steps, so a dt of 1 with the default 0.02 step runs
            // FixedUpdate about 50 times. Unity limits a frame's fixed steps through
            // Time.maximumDeltaTime.
            for (fixedClock += dt; fixedClock >= Time.fixedDeltaTime; fixedClock -= Time.fixedDeltaTime)
                foreach (var b in Live()) b.Send("FixedUpdate");
            foreach (var b in Live()) b.Send("Update");
            foreach (var b in behaviours.ToList()) { foreach (var c in b.routines.ToList()) c.Tick(); b.routines.RemoveAll(c => c.done); }
            foreach (var b in Live()) b.Send("LateUpdate");
            OnGUIFrame?.Invoke();
            Event.current = new Event { type = EventType.Repaint };
            GUI.BeginFrame();
            foreach (var b in Live()) b.Send("OnGUI");
            Flush();
        }
        /// <summary>Destroys everything, kept objects and assets too, as quitting the game does.</summary>
        public static void Reset() { later.Clear(); doomed.Clear(); foreach (var o in Object.all.ToList()) o.Kill(); behaviours.Clear(); }
        public static void Flush() { var list = doomed.ToList(); doomed.Clear(); foreach (var o in list) o.Kill(); }
        static IEnumerable<MonoBehaviour> Live() => behaviours.ToList().Where(b => b && b.enabled && b.gameObject.inScene && b.gameObject.activeInHierarchy);
        /// <summary>Destroys every scene object not kept across loads, as a scene change does.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Object.all.OfType<GameObject>().Where(g => g && g.inScene && !g.transform.parent && !g.kept).ToList()) go.Kill();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform parentValue;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue ? parentValue.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation;
            if (parentValue) parentValue.children.Remove(this);
            parentValue = p ? p : null;
            if (parentValue) parentValue.children.Add(this);
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
        }
        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, localScale) : localScale;
        public Quaternion rotation
        {
            get => parentValue ? parentValue.rotation * localRotation : localRotation;
            set => localRotation = parentValue ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }
        public Vector3 position
        {
            get => parentValue ? parentValue.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentValue ? parentValue.InverseTransformPoint(value) : value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => parentValue ? parentValue.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public bool IsChildOf(Transform other) { for (var t = this; t; t = t.parentValue) if (t == other) return true; return false; }
        /// <summary>
        /// Matches only a direct child with exactly this name, whereas Unity's Find also walks a
        /// slash-separated path through grandchildren.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }
}
