// Stand-in for UnityEngine's Component and Behaviour (Unity is not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        /// <summary>
        /// Any string is simply compared with the owner's tag here, so a tag that is not defined
        /// just gives false, unlike Unity, which reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => _gameObject.tag == t;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => _gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);

        // Removes this component from its GameObject (the Transform cannot be removed this way).
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Transform && _gameObject != null && !_gameObject._destroyed && _gameObject.transform == this)
            {
                Debug.LogError("Destroying the Transform is not allowed; destroy the GameObject instead.");
                return;
            }
            _destroyed = true;
            _gameObject?._components.Remove(this);
        }

        // A memberwise copy owned by another GameObject; subclasses reset per-instance state.
        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.AfterClone(this);
            c._gameObject = owner;
            return c;
        }
    }

    public partial class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; EnabledChanged(); }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
        internal virtual void EnabledChanged() { }
    }
}
