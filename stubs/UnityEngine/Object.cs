// Stand-in for the Unity engine: objects, game objects, components, behaviours and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string ownName = "";
        internal bool destroyed;

        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }

        internal static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        // Unity destroys at the end of the frame; DestroyImmediate does it now.
        public static void Destroy(Object obj) { if (!IsNull(obj)) Host.PendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of the hierarchy is marked, so passing a child also works; Unity accepts
            // only root game objects and warns for others.
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        // Components of active game objects only, as Unity does.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.Found<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroy;
        private bool active = true;

        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
        }

        internal IEnumerable<T> Found<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject)) return new[] { this as T };
            return components.OfType<T>().Where(c => !c.destroyed);
        }

        public Scene scene => new Scene(transform.root.gameObject.dontDestroy ? "DontDestroyOnLoad" : Host.SceneName);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            SyncTree();
        }

        // Sends Awake, OnEnable and OnDisable to every behaviour below whose state changed.
        internal void SyncTree()
        {
            foreach (var b in components.OfType<Behaviour>().ToList()) b.Sync();
            foreach (Transform child in transform.Children.ToList()) child.gameObject.SyncTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            (c as Behaviour)?.Sync();
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Names are compared whole; Unity reads a name containing '/' as a path down the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            transform.parent = null;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole game object, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (this is Transform && !gameObject.destroyed) { gameObject.DestroyNow(); return; }
            OnRemoved();
            destroyed = true;
            gameObject.components.Remove(this);
        }

        internal virtual void OnRemoved() { }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken, notified;

        public bool enabled { get => isEnabled; set { isEnabled = value; Sync(); } }
        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;

        internal void Sync()
        {
            if (!awoken && !destroyed && gameObject.activeInHierarchy) { awoken = true; Message("Awake"); }
            bool now = awoken && isActiveAndEnabled;
            if (now == notified) return;
            notified = now;
            Message(now ? "OnEnable" : "OnDisable");
        }

        internal virtual void Message(string method) { }

        internal override void OnRemoved()
        {
            if (notified) { notified = false; Message("OnDisable"); }
            if (awoken) Message("OnDestroy");
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal Func<bool> Waiting;
    }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        protected MonoBehaviour() { All.Add(this); }

        internal static MethodInfo Find(Type type, string method)
        {
            if (messages.TryGetValue((type, method), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, method)] = m;
        }

        internal override void Message(string method) => Host.Call(this, method);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this, Routine = routine };
            Host.Coroutines.Add(co);
            // On an inactive game object the routine is dropped without running and without any
            // message; Unity logs an error that the coroutine couldn't be started.
            Host.Advance(co);
            return co;
        }

        /// <summary>
        /// A name with no parameterless method is skipped silently when due, while Unity logs that
        /// the method couldn't be called.
        /// </summary>
        public void Invoke(string methodName, float time) => Host.Invokes.Add((this, methodName, Time.time + time));
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private Quaternion localRotation = Quaternion.identity;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (!gameObject.destroyed) gameObject.SyncTree();
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    }

    public static class Resources
    {
        // Unlike FindObjectsOfType, inactive objects are found too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.Where(g => !g.destroyed).SelectMany(g => g.Found<T>()).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) && (path == "LegacyRuntime.ttf" || path == "Arial.ttf") ? (T)(Object)new Font(path) : null;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(Host.SceneName);
    }
}
