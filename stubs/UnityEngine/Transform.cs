// Stand-in for UnityEngine's Transform (Unity is not available here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        // The angles last written, read back as written while the rotation still matches them.
        private Vector3 _eulerHint;
        private bool _hasEulerHint;

        // ---------- hierarchy ----------

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (Transform t = p; t != null; t = t._parent)
                if (t == this) { Debug.LogError("SetParent: a transform cannot become its own descendant."); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            DetachFromParent();
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                rotation = rot;
                position = pos;
            }
            if (wasActive != gameObject.activeInHierarchy) ActivationChanged(!wasActive);
        }
        internal void DetachFromParent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
        public void DetachChildren() { foreach (Transform c in _children.ToArray()) c.SetParent(null, true); }

        /// Finds a child by name or by a path such as "a/b"; inactive children are found too.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t._children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A root gives 0 here and SetSiblingIndex leaves it in place; Unity gives roots an index
        /// and order among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            List<Transform> list = _parent._children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        // Runs Awake/OnEnable or OnDisable down the subtree whose active state just changed.
        internal void ActivationChanged(bool nowActive)
        {
            foreach (Component c in gameObject.ComponentsSnapshot())
                if (c is MonoBehaviour mb) { if (nowActive) mb.Activate(); else mb.Deactivate(); }
            foreach (Transform child in _children.ToArray())
                if (child.gameObject.activeSelf) child.ActivationChanged(nowActive);
        }

        // ---------- local and world space ----------

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation
        {
            get => _localRotation;
            set { _localRotation = value; _hasEulerHint = false; }
        }
        public virtual Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles
        {
            get => _hasEulerHint && Quaternion.Euler(_eulerHint) == _localRotation ? _eulerHint : _localRotation.eulerAngles;
            set { localRotation = Quaternion.Euler(value); _eulerHint = value; _hasEulerHint = true; }
        }

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies scales per axis and ignores rotation; Unity derives lossyScale from the world
        /// matrix, so results differ under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localRotation * Vector3.Scale(localScale, p) + localPosition;
            return _parent != null ? _parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = _parent != null ? _parent.InverseTransformPoint(p) : p;
            v = Quaternion.Inverse(_localRotation) * (v - localPosition);
            Vector3 s = localScale;
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
        private static float Div(float a, float b) => b != 0f ? a / b : 0f;

        // ---------- lifetime ----------

        internal override Component CloneFor(GameObject owner)
        {
            var t = (Transform)base.CloneFor(owner);
            t._parent = null;
            t._children = new List<Transform>();
            return t;
        }
    }
}
