// Stand-in for UnityEngine's GameObject (Unity is not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }

    public partial class GameObject : Object
    {
        // components[0] is always the Transform (or RectTransform).
        internal List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, and CompareTag only compares strings; in Unity, setting a tag
        /// missing from the project's tag list throws, and comparing with one logs an error.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _components.Add(Make(typeof(Transform)));
            StubHost.Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => _components.Count > 0 ? (Transform)_components[0] : null;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t._parent)
                    if (!t.gameObject._activeSelf) return false;
                return !_destroyed;
            }
        }
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) transform.ActivationChanged(!was);
        }

        // ---------- components ----------

        private Component Make(Type type)
        {
            // The owner is set before the constructor runs, so constructors may use gameObject.
            var c = (Component)RuntimeHelpers.GetUninitializedObject(type);
            c._gameObject = this;
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { ctor?.Invoke(c, null); }
            catch (TargetInvocationException e) { StubHost.Report(type, ".ctor", e.InnerException ?? e); }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (_destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type))
                return type == typeof(RectTransform) && !(transform is RectTransform) ? ReplaceTransform() : null;
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent: " + type.FullName + " is not an addable component");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null) AddComponent(r);
            Component c = Make(type);
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                StubHost.Register(mb);
                if (activeInHierarchy) mb.Activate();
            }
            return c;
        }

        // Unity swaps the Transform for a RectTransform when one is added.
        private RectTransform ReplaceTransform()
        {
            Transform old = transform;
            var rt = (RectTransform)Make(typeof(RectTransform));
            rt.TakeOver(old);
            _components[0] = rt;
            old._destroyed = true;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T t && !c._destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in _components) if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in _components) if (c.GetType().Name == type && !c._destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => ComponentsSnapshot().OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => ComponentsSnapshot().Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descend(transform, includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Descend(transform, includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descend(transform, includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Descend(transform, includeInactive).Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Ascend(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Ascend(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ascend(includeInactive).OfType<T>().ToArray();

        internal Component[] ComponentsSnapshot() => _components.Where(c => !c._destroyed).ToArray();
        internal int IndexOf(Component c) => _components.IndexOf(c);
        internal Component ComponentAt(int i) => i >= 0 && i < _components.Count ? _components[i] : null;

        // Depth first, this object first; inactive objects and their subtrees are skipped unless asked for.
        private static IEnumerable<Component> Descend(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            foreach (Component c in t.gameObject.ComponentsSnapshot()) yield return c;
            foreach (Transform child in t._children.ToArray())
                foreach (Component c in Descend(child, includeInactive)) yield return c;
        }
        private IEnumerable<Component> Ascend(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.ComponentsSnapshot()) yield return c;
            }
        }

        // ---------- finding ----------

        /// Finds an active GameObject by name, or by a path such as "Root/Child".
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unlike Unity, a leading slash is just dropped, so "/Hand" also matches a nested
            // object, and the first name of a path must belong to a root object, where Unity lets
            // it have a parent.
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (GameObject go in StubHost.LiveGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (slash < 0) { if (go.name == path) return go; continue; }
                if (go.transform._parent != null || go.name != path.Substring(0, slash)) continue;
                Transform hit = go.transform.Find(path.Substring(slash + 1));
                if (hit != null && hit.gameObject.activeInHierarchy) return hit.gameObject;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => StubHost.LiveGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => StubHost.LiveGameObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        // ---------- destroying and cloning ----------

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            Transform t = transform;
            foreach (Transform child in t._children.ToArray()) child.gameObject.DestroyNow();
            for (int i = _components.Count - 1; i >= 1; i--) _components[i].DestroyNow();
            t.DetachFromParent();
            t._destroyed = true;
            _destroyed = true;
            StubHost.Unregister(this);
        }

        // Copies this hierarchy with memberwise copies of its components; references between
        // objects inside the copy are pointed at their copies, as Unity does.
        internal GameObject CloneHierarchy(Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(map);
            foreach (Object o in map.Values) if (o is Component c) Remap(c, map);
            copy.name = name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy) copy.transform.ActivationChanged(true);
            return copy;
        }

        private GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)MemberwiseClone();
            copy.AfterClone(this);
            copy._components = new List<Component>();
            map[this] = copy;
            foreach (Component c in _components)
            {
                if (c._destroyed) continue;
                Component cc = c.CloneFor(copy);
                copy._components.Add(cc);
                map[c] = cc;
                if (cc is MonoBehaviour mb) StubHost.Register(mb);
            }
            StubHost.Register(copy);
            foreach (Transform child in transform._children)
            {
                GameObject cg = child.gameObject.CloneTree(map);
                cg.transform._parent = copy.transform;
                copy.transform._children.Add(cg.transform);
            }
            return copy;
        }

        // Fields of the copied components: references into the copied hierarchy are pointed at the
        // copies; arrays, lists and [Serializable] records get their own copies, as Unity's
        // serialisation would give them.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private and [NonSerialized] ones included, and other
            // reference types such as dictionaries stay shared with the original; Unity's
            // Instantiate copies through serialisation, so only serialised fields are carried
            // over.
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.Name != "_parent" && f.Name != "_children")
                        f.SetValue(c, CopyValue(f.GetValue(c), map, 0));
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // Structs are returned as they are, so references to objects inside them are not
            // pointed at the copies, which Unity does for serialisable structs.
            if (v == null || v is string || v is Delegate || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            if (depth > 4) return v;
            Type t = v.GetType();
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                if (!t.GetElementType().IsPrimitive)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object e in (System.Collections.IList)v) list.Add(CopyValue(e, map, depth + 1));
                return list;
            }
            if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true)
            {
                object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, CopyValue(f.GetValue(copy), map, depth + 1));
                return copy;
            }
            return v;
        }
    }
}
