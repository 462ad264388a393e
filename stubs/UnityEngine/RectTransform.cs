// Stand-in for UnityEngine's RectTransform (Unity is not available here).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta
        {
            get { Canvas c = ScreenCanvas; return c != null ? new Vector2(Screen.width, Screen.height) / Scale(c) : _sizeDelta; }
            set => _sizeDelta = value;
        }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        // A root screen-space canvas is sized, scaled and placed by the screen, as in Unity: its
        // world space is screen pixels, its pivot the screen centre.
        private Canvas ScreenCanvas => _parent == null && _gameObject != null && _gameObject.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace ? c : null;
        private static float Scale(Canvas c) => c.scaleFactor > 0f ? c.scaleFactor : 1f;
        public override Vector3 localScale
        {
            get { Canvas c = ScreenCanvas; return c != null ? new Vector3(Scale(c), Scale(c), Scale(c)) : _localScale; }
            set => base.localScale = value;
        }
        // The parent's rect size, or zero when the parent is not a RectTransform.
        private Vector2 ParentSize => _parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                if (ScreenCanvas != null) { Vector2 s = sizeDelta; return new Rect(-s.x / 2f, -s.y / 2f, s.x, s.y); }
                Vector2 size = _sizeDelta + Vector2.Scale(ParentSize, _anchorMax - _anchorMin);
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        // The pivot's place in the parent's local space.
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = _parent is RectTransform p ? p.rect : Rect.zero;
                Vector2 a = new Vector2(_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x, _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y);
                return pr.min + Vector2.Scale(pr.size, a);
            }
        }
        public override Vector3 localPosition
        {
            get
            {
                // Any root canvas that is not world space sits at the screen centre here,
                // camera-space ones included; Unity instead places a camera-space canvas in front
                // of its camera.
                if (ScreenCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 p = AnchorReference + _anchoredPosition;
                return new Vector3(p.x, p.y, _localPosition.z);
            }
            set { _anchoredPosition = (Vector2)value - AnchorReference; _localPosition.z = value.z; }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = _sizeDelta;
            s[i] = size - ParentSize[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = s;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            // A null or short array throws here; Unity logs an error and returns without writing
            // any corner.
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        // Takes the place of a plain Transform on the same GameObject.
        internal void TakeOver(Transform old)
        {
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            localPosition = old._localPosition;
            _children = old._children;
            foreach (Transform c in _children) c._parent = this;
            old._parent = null;
            old._children = new List<Transform>();
        }
    }
}
