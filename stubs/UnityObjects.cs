// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        int instanceId;
        internal bool destroyed;
        string objName;

        public Object() => RenewId();

        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : objName ?? "";
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else objName = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        internal bool Alive => !destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!o) return;
            if (t > 0) { PlayerLoop.Later(t, () => DestroyImmediate(o)); return; }
            // A zero delay destroys the object at once in this stub, while Unity's Destroy waits
            // until after the current Update loop.
            DestroyImmediate(o);
        }
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform _: throw new InvalidOperationException("Destroying a Transform is not allowed.");
                // A destroyed enabled component gets only OnDestroy here, while Unity first sends
                // OnDisable to an enabled Behaviour on an active object.
                case Component c: c.gameObject?.RemoveComponent(c); c.Kill(); break;
                default: o.Kill(); break;
            }
        }
        /// <summary>
        /// The body is empty in this stub, while Unity moves the object into a scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void Kill()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) mb.OnDestroyed();
            else if (this is ScriptableObject) Messages.Send(this, "OnDestroy");
            destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var c = (T)CloneObject(original, null, null, null);
            TransformOf(c)?.SetParent(parent, worldPositionStays);
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, position, rotation, parent);
        public static Object Instantiate(Object original) => CloneObject(original, null, null, null);

        static Transform TransformOf(Object o) => o is GameObject g ? g.transform : (o as Component)?.transform;

        static Object CloneObject(Object original, Vector3? pos, Quaternion? rot, Transform parent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)so.MemberwiseCloneObject();
                copy.name = so.name + "(Clone)";
                return copy;
            }
            var srcGo = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = srcGo.CloneTree(null, map);
            clone.name = srcGo.name + "(Clone)";
            var t = clone.transform;
            if (parent != null) t.SetParent(parent, false);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            foreach (var o in map.Values) if (o is Component c && !(o is Transform)) RemapFields(c, map);
            clone.AwakeTree();
            return original is GameObject ? clone : map[original];
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (var ty = c.GetType(); ty != null && ty != typeof(Component); ty = ty.BaseType)
                foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out var nv))
                        f.SetValue(c, nv);
        }

        internal object MemberwiseCloneObject()
        {
            var o = (Object)MemberwiseClone();
            o.RenewId();
            return o;
        }
        void RenewId()
        {
            destroyed = false;
            instanceId = System.Threading.Interlocked.Increment(ref nextId);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.All())
                if (includeInactive || go.activeInHierarchy)
                    foreach (var c in go.components) if (c is T t) list.Add(t);
            if (typeof(T).IsAssignableFrom(typeof(GameObject)))
                foreach (var go in GameObject.All()) if (includeInactive || go.activeInHierarchy) list.Add(go as T);
            return list.ToArray();
        }
    }

    // Calls Unity's message methods (Awake, Start, Update ...) by name.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        public static MethodInfo Find(Type t, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((t, name), out var m)) return m;
                for (var ty = t; ty != null && m == null; ty = ty.BaseType)
                    m = ty.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return cache[(t, name)] = m;
            }
        }
        public static object Send(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
    }

    public class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfFlag = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var t = new Transform(); t.Attach(this); components.Add(t);
            lock (all) all.Add(this);
            foreach (var ty in types) AddComponent(ty);
        }
        internal static List<GameObject> All() { lock (all) return all.Where(g => g.Alive).ToList(); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag) return;
            bool was = activeInHierarchy;
            if (!value && was) ForTree(b => { if (b.enabled) Messages.Send(b, "OnDisable"); });
            activeSelfFlag = value;
            if (value && activeInHierarchy) AwakeTree();
        }
        void ForTree(Action<Behaviour> a)
        {
            foreach (var c in components.ToArray()) if (c is Behaviour b && !b.destroyed) a(b);
            foreach (var ch in transform.children.ToArray()) if (ch.gameObject.activeSelf) ch.gameObject.ForTree(a);
        }
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (!c.destroyed) c.Activate();
            foreach (var ch in transform.children.ToArray()) ch.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.Attach(this); transform.MoveInto(nt); transform.Kill(); components[0] = nt;
                return nt;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in r.types) if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }
        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && c.Alive);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.Where(c => c is T && c.Alive).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>(); CollectChildren(list, includeInactive); return list.ToArray();
        }
        void CollectChildren<T>(List<T> list, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (var ch in transform.children) ch.gameObject.CollectChildren(list, inactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }


        /// <summary>
        /// Only an exact match on the object's name is found here, while Unity also accepts a
        /// hierarchy path separated by slashes.
        /// </summary>
        public static GameObject Find(string name) => All().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal void DestroyTree()
        {
            if (destroyed) return;
            if (activeInHierarchy) ForTree(b => { if (b.enabled) Messages.Send(b, "OnDisable"); });
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyTree();
            transform.SetParent(null, true);
            foreach (var c in components.ToArray()) c.Kill();
            Kill();
            lock (all) all.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(name) { layer = layer, tag = tag, activeSelfFlag = activeSelfFlag, hideFlags = hideFlags };
            map[this] = g; map[transform] = g.transform;
            var st = transform; var t = g.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (parent != null) t.SetParent(parent, false);
            foreach (var c in components)
            {
                if (c is Transform || !c.Alive) continue;
                var nc = (Component)c.MemberwiseCloneObject();
                nc.Attach(g); nc.ResetClone();
                g.components.Add(nc); map[c] = nc;
            }
            foreach (var ch in st.children.ToArray()) ch.gameObject.CloneTree(t, map);
            return g;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal bool awoken;
        internal void Attach(GameObject g) { owner = g; }
        internal virtual void ResetClone() { awoken = false; }
        internal virtual void Activate()
        {
            if (!awoken) { awoken = true; OnAwake(); }
        }
        internal virtual void OnAwake() { }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (value == enabledFlag) return;
                enabledFlag = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledFlag && Alive && gameObject != null && gameObject.activeInHierarchy;
        internal override void Activate()
        {
            base.Activate();
            if (enabledFlag && Alive) Messages.Send(this, "OnEnable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal override void ResetClone() { base.ResetClone(); started = false; typeof(MonoBehaviour).GetField(nameof(coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Coroutine>()); }
        internal override void OnAwake() { PlayerLoop.Register(this); Messages.Send(this, "Awake"); }
        internal void OnDestroyed() { coroutines.Clear(); if (awoken) Messages.Send(this, "OnDestroy"); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even on an inactive object in this stub, while Unity logs an
            // error and does not start it.
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step(PlayerLoop.Phase.Update, true);
            return c;
        }

        public void Invoke(string method, float time) => PlayerLoop.Later(time, () => { if (this) Messages.Send(this, method); });
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { internal readonly Type[] types; public RequireComponent(Type t) { types = new[] { t }; } public RequireComponent(Type a, Type b) { types = new[] { a, b }; } public RequireComponent(Type a, Type b, Type c) { types = new[] { a, b, c }; } }
}
