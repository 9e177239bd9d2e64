// Stand-in for the Unity engine's object model (objects, components, transforms, behaviours, frames);
// written for this project's tests and example from how src/ uses them, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : ReferenceEquals(o, null) && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        // Deferred to the end of the frame, as in the engine.
        public static void Destroy(Object o) { if (!Dead(o)) Engine.QueueDestroy(o); }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>().ToArray();
        public override string ToString() => name;
    }

    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only flips the flag: no OnEnable or OnDisable is sent, as Unity does when the
        /// active state changes, and neither message is sent anywhere else here.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            // Awake is sent at once even when the object is inactive, while Unity holds Awake back
            // until the object first becomes active; no OnEnable follows.
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            var list = new List<T>();
            Collect(transform, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, List<T> list) where T : class
        {
            if (!t.gameObject.activeSelf || t.gameObject.destroyed) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) list.Add(x);
            foreach (var child in t.children) Collect(child, list);
        }

        public T GetComponentInParent<T>() where T : class
        {
            // Inactive objects on the way up are searched too, whereas Unity's
            // GetComponentInParent by default returns only components on active objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name => gameObject.name;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            // Only world position and rotation are kept, not scale, so a child placed under a
            // scaled parent changes its world size; Unity also adjusts localScale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal double WaitUntilReal;
        internal Coroutine WaitOn;
        internal int StartedFrame;
        internal bool Done;

        // Runs until the next yield; false once the routine has finished.
        internal bool Step()
        {
            if (Time.realtimeSinceStartup < WaitUntilReal || (WaitOn != null && !WaitOn.Done)) return true;
            WaitOn = null;
            while (Stack.Count > 0)
            {
                IEnumerator top = Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Done = true; return false; }
                if (!moved) { Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { Stack.Push(nested); continue; }
                if (y is WaitForSecondsRealtime w) WaitUntilReal = Time.realtimeSinceStartup + w.waitTime;
                else if (y is Coroutine c) WaitOn = c;
                return true;
            }
            Done = true;
            return false;
        }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// This is fixed and read-only here, while Unity lets it be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Write("", message);
        public static void LogWarning(object message) => Engine.Write("[WRN] ", message);
        public static void LogError(object message) { Engine.Errors.Add(message?.ToString()); Engine.Write("[ERR] ", message); }
        public static void LogException(Exception e) => LogError(e.ToString());
    }

    // The engine's side of the stand-in: the live objects, the frame loop and the deferred destroys.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Object> DestroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Errors logged since the last Reset (Debug.LogError and exceptions from callbacks).</summary>
        public static readonly List<string> Errors = new List<string>();

        /// <summary>Called once a frame after LateUpdate; the KSP side applies the camera FX here.</summary>
        public static Action AfterLateUpdate;

        internal static void Write(string prefix, object message)
        {
            Console.WriteLine(prefix + message);
        }

        public static IEnumerable<T> Live<T>() where T : class
        {
            foreach (var go in Objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (!c.destroyed && c is T t) yield return t;
        }

        internal static void Added(Component c)
        {
            if (c is Collider col) Colliders.Add(col);
            if (c is MonoBehaviour mb) Send(mb, "Awake");
        }

        static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, name)] = m;
        }

        static object Send(MonoBehaviour mb, string name)
        {
            MethodInfo m = Message(mb.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, StartedFrame = Time.frameCount };
            c.Stack.Push(routine);
            if (c.Step()) Coroutines.Add(c);
            return c;
        }

        static List<MonoBehaviour> Running()
            => Live<MonoBehaviour>().Where(b => b.enabled && !b.destroyed).ToList();

        static void Phase(string name)
        {
            foreach (var b in Running())
                if (b.started && !b.destroyed && b.isActiveAndEnabled) Send(b, name);
        }

        /// <summary>One engine frame of <paramref name="dt"/> seconds.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in Running())
            {
                if (b.started || b.destroyed) continue;
                b.started = true;
                if (Send(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
            }
            // FixedUpdate runs exactly once per frame whatever dt is, whereas Unity runs it as
            // many times as fixedDeltaTime fits into the elapsed time, possibly zero.
            Phase("FixedUpdate");
            Phase("Update");
            foreach (var c in Coroutines.ToArray())
            {
                // A coroutine stops here when its owner is merely disabled, not only deactivated,
                // whereas in Unity disabling the behaviour leaves its coroutines running.
                if (c.Owner == null || !c.Owner.isActiveAndEnabled) { Coroutines.Remove(c); continue; }
                if (c.StartedFrame != Time.frameCount && !c.Step()) Coroutines.Remove(c);
            }
            Phase("LateUpdate");
            AfterLateUpdate?.Invoke();
            GUILayout.Drawn.Clear();
            // OnGUI is sent once per frame here, while Unity sends it once per GUI event, so at
            // least for layout and again for repaint.
            Phase("OnGUI");
            FlushDestroys();
        }

        internal static void QueueDestroy(Object o) { if (!DestroyQueue.Contains(o)) DestroyQueue.Add(o); }

        public static void FlushDestroys()
        {
            while (DestroyQueue.Count > 0)
            {
                Object o = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                // Its own components first, then its children.
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                go.transform.destroyed = go.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                Objects.Remove(go);
                return;
            }
            if (o is Transform t) { DestroyNow(t.gameObject); return; }
            if (o is MonoBehaviour mb) Send(mb, "OnDestroy");
            o.destroyed = true;
            if (o is Component comp)
            {
                comp.gameObject.components.Remove(comp);
                if (comp is Collider col) Colliders.Remove(col);
                Coroutines.RemoveAll(c => c.Owner == comp);
            }
        }

        /// <summary>Destroys every object at once (OnDestroy runs) and clears the frame state.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            foreach (var go in Objects.ToArray()) DestroyNow(go);
            DestroyQueue.Clear();
            Coroutines.Clear();
            Errors.Clear();
        }
    }
}
