// Stand-in for UnityEngine.UI layout, masking, mesh and canvas helpers (LayoutGroup, LayoutElement, Mask, VertexHelper, BaseMeshEffect, Shadow, CanvasScaler, GraphicRaycaster, ...) (Unity is not available here).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class LayoutGroup : UIBehaviour
    {
        /// <summary>
        /// Layout groups here only hold settings and never place child RectTransforms, unlike
        /// Unity, which arranges children on each layout rebuild.
        /// </summary>
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        /// <summary>
        /// Both methods do nothing here, so the RectTransform is never resized to its minimum or
        /// preferred size, as Unity's ContentSizeFitter does.
        /// </summary>
        public void SetLayoutHorizontal() { }
        public void SetLayoutVertical() { }
    }

    public partial class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>
        /// Both do nothing here; in Unity the first rebuilds the layout under the root at once and
        /// the second queues it for rebuilding.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool MaskEnabled() { return IsActive() && graphic != null; }
    }

    public partial class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Gives the RectTransform's local rect, whereas Unity's RectMask2D gives this rectangle in
        /// the space of its Canvas.
        /// </summary>
        public Rect canvasRect => rectTransform != null ? rectTransform.rect : default;
    }

    public partial struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new UIVertex
        {
            normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255)
        };
    }

    /// A growable vertex/index list, as the UI mesh builder hands to mesh effects.
    public partial class VertexHelper : System.IDisposable
    {
        readonly List<UIVertex> _verts = new List<UIVertex>();
        readonly List<int> _indices = new List<int>();

        public int currentVertCount => _verts.Count;
        public int currentIndexCount => _indices.Count;
        public void Clear() { _verts.Clear(); _indices.Clear(); }
        public void Dispose() { Clear(); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = _verts[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { _verts[i] = vertex; }
        public void AddVert(UIVertex v) { _verts.Add(v); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            _verts.Add(v);
        }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { AddVert(position, color, new Vector4(uv0.x, uv0.y, 0f, 0f)); }
        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = _verts.Count;
            for (int i = 0; i < 4; i++) _verts.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int start = _verts.Count;
            _verts.AddRange(verts);
            foreach (int i in indices) _indices.Add(start + i);
        }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            int start = _verts.Count;
            _verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) _indices.Add(start + i);
        }
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in _indices) stream.Add(_verts[i]);
        }
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
        protected override void OnEnable() { if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); }
    }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// Leaves the mesh untouched, so neither Shadow nor Outline adds anything here; in Unity,
        /// Shadow adds a copy of the vertices offset by effectDistance in effectColor, and Outline
        /// adds four.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public partial class Outline : Shadow { }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
    }

    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        public BlockingObjects blockingObjects { get; set; }
        public bool ignoreReversedGraphics { get; set; } = true;
        /// <summary>
        /// Appends nothing, so no UI graphic is ever hit; Unity's GraphicRaycaster adds the
        /// graphics under the pointer.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
}
