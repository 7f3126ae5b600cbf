// Stand-in for the engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// a destroyed object compares equal to null, Destroy waits for the end of the frame, Find only sees
// active scene objects, and Instantiate clones a whole hierarchy the way the engine's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        private string objectName = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c && !(c.gameObject is null) ? c.gameObject.objectName : objectName;
            set { if (this is Component c && !(c.gameObject is null)) c.gameObject.objectName = value; else objectName = value; }
        }

        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && IsNull(this);
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroys at the end of the current frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        /// <summary>
        /// This does nothing in the stub, so no object is kept across a scene load; in the engine,
        /// the target's root object survives when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in EngineLoop.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) found.Add(go);
                found.AddRange(go.ComponentsSnapshot().Where(type.IsInstanceOfType));
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, true, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object =>
            Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Cloner.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Cloner.Clone(original, parent, true, position, rotation);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        private bool activeSelfValue = true;

        public string tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            EngineLoop.Register(this);
        }

        /// <summary>Stand-in API: a GameObject standing for a prefab asset. It, and whatever is parented
        /// under it, takes no part in the frame loop until Instantiate clones it.</summary>
        public static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            go.isAsset = true;
            return go;
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && !transform.root.gameObject.isAsset
            && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            var before = EngineLoop.ActiveStates(this);
            activeSelfValue = value;
            EngineLoop.ApplyActiveChanges(before);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        internal void SetActiveSilently(bool value) => activeSelfValue = value;

        public T AddComponent<T>() where T : Component
        {
            // The engine keeps one physics body, 3D or 2D, on an object: adding another gives null.
            if ((typeof(T) == typeof(Rigidbody) || typeof(T) == typeof(Rigidbody2D)) && (GetComponent<Rigidbody>() != null || GetComponent<Rigidbody2D>() != null)) return null;
            Component c = AddComponentInternal(typeof(T));
            if (activeInHierarchy) EngineLoop.Awaken(c);
            return (T)c;
        }

        internal Component AddComponentInternal(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            lock (components) components.Add(c);
            return c;
        }

        internal Component[] ComponentsSnapshot() { lock (components) return components.Where(c => !c.destroyed).ToArray(); }

        public T GetComponent<T>() => ComponentsSnapshot().OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => ComponentsSnapshot().OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        /// <summary>Calls the method of that name on every behaviour of this object.</summary>
        public void SendMessage(string methodName, object value = null) => EngineLoop.Send(this, methodName, value);

        public static GameObject Find(string name) =>
            EngineLoop.SceneObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.tag == tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy && mb.awoken)
                    EngineLoop.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal void SetEnabledSilently(bool value) => enabledValue = value;

        public bool isActiveAndEnabled => enabledValue && !(gameObject is null) && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine) { owner = this };
            coroutines.Add(co);
            // The first step runs at once, as in the engine.
            EngineLoop.Advance(this, co);
            return co;
        }

        public void StopCoroutine(IEnumerator routine) => coroutines.RemoveAll(c => c.routine == routine);
        public void StopCoroutine(Coroutine routine) => coroutines.Remove(routine);
    }

    /// <summary>The engine's serializer as Instantiate uses it.</summary>
    internal static class Cloner
    {
        public static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if (!(parent is null))
            {
                t.SetParent(parent, false);
                if (worldPositionStays)
                {
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            EngineLoop.ApplyActiveChanges(new List<KeyValuePair<GameObject, bool>>(
                root.transform.SelfAndDescendants().Select(x => new KeyValuePair<GameObject, bool>(x.gameObject, false))));
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            map[st] = ct;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            foreach (Component comp in source.ComponentsSnapshot())
                if (!(comp is Transform)) map[comp] = copy.AddComponentInternal(comp.GetType());
            for (int i = 0; i < st.childCount; i++)
                CloneTree(st.GetChild(i).gameObject, map).transform.SetParent(ct, false);
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = engineType || ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsNotSerialized);
                    // Fields of a UnityEventBase type are never copied here, so the clone keeps
                    // whatever event its own initializer made, whereas the engine serializes a
                    // UnityEvent's persistent listeners and gives the clone a copy of them.
                    if (serialized && !typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
            if (from is Behaviour b) ((Behaviour)to).SetEnabledSilently(b.enabled);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
                // Any other value, such as an instance of a plain class, is returned as is, so the
                // original and the clone share one object; the engine's serializer writes a
                // separate copy of a [Serializable] class and leaves fields of types it cannot
                // serialize at the clone's own initial value.
                default: return value;
            }
        }
    }
}
