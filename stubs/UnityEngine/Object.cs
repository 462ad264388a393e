// Stand-in for UnityEngine's Object and ScriptableObject (Unity is not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        private static int _lastId;
        private int _instanceId = Interlocked.Increment(ref _lastId);
        private string _name = "";
        // Set once Destroy has taken effect: the object then compares equal to null.
        internal bool _destroyed;
        internal bool _destroyQueued;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;

        // Unity's null semantics: a destroyed object equals null.
        private static bool IsNull(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy takes effect at the end of the current frame (StubHost.Frame).
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || obj._destroyQueued) return;
            obj._destroyQueued = true;
            StubHost.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so every object is destroyed the same way; Unity
        /// refuses to destroy an asset and logs an error unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        // Marks this object dead; GameObject and Component take down their parts too.
        internal virtual void DestroyNow() { _destroyed = true; }

        /// <summary>
        /// Empty body: Unity keeps the target alive across scene loads, but this stub does nothing
        /// with it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject go = original is Component c ? c.gameObject : original as GameObject;
            if (go == null) return Instantiate(original);
            GameObject copy = go.CloneHierarchy(parent, worldPositionStays);
            return original is Component oc ? (T)(Object)copy.ComponentAt(go.IndexOf(oc)) : (T)(Object)copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent, false);
            Transform t = copy is Component c ? c.transform : (copy as GameObject)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component) return Instantiate(original, null, false);
            Object copy = (Object)original.MemberwiseClone();
            copy.AfterClone(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Gives a memberwise copy its own identity.
        internal void AfterClone(Object source)
        {
            _instanceId = Interlocked.Increment(ref _lastId);
            _destroyed = false;
            _destroyQueued = false;
        }

        public static T FindObjectOfType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();
        public static Object FindObjectOfType(Type type) => FindAll<Object>(false).FirstOrDefault(type.IsInstanceOfType);
        public static Object[] FindObjectsOfType(Type type) => FindAll<Object>(false).Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// sortMode is ignored in both overloads. Results come in FindAll order, each GameObject
        /// followed by its components, whereas Unity sorts them by instance ID for
        /// FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();

        // Live GameObjects and their components, in creation order.
        private static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in StubHost.LiveGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T tg) yield return tg;
                foreach (Component c in go.ComponentsSnapshot())
                    if (c is T tc) yield return tc;
            }
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
