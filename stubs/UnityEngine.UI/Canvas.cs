// Stand-in for UnityEngine's UI module (Canvas, CanvasGroup, CanvasRenderer, RenderMode, text wrap modes) (Unity is not available here).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public int sortingOrder, sortingLayerID, targetDisplay;
        public string sortingLayerName = "Default";
        public bool overrideSorting, pixelPerfect;
        public float scaleFactor = 1f, referencePixelsPerUnit = 100f, planeDistance = 100f;

        Canvas ParentCanvas => transform.parent != null ? transform.parent.GetComponentInParent<Canvas>() : null;
        public bool isRootCanvas => ParentCanvas == null;
        public Canvas rootCanvas { get { Canvas c = this; for (Canvas p = ParentCanvas; p != null; p = p.ParentCanvas) c = p; return c; } }
        /// <summary>
        /// Empty here; Unity's version updates the content of every canvas at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }

    public sealed partial class CanvasRenderer : Component
    {
        float _alpha = 1f;
        Color _color = Color.white;
        public bool cull, cullTransparentMesh;
        public int materialCount;
        public void SetAlpha(float alpha) { _alpha = alpha; }
        public float GetAlpha() { return _alpha; }
        public void SetColor(Color color) { _color = color; }
        public Color GetColor() { return _color; }
        /// <summary>
        /// Stores nothing, unlike Unity's CanvasRenderer; SetTexture and Clear are empty here too.
        /// </summary>
        public void SetMaterial(Material material, int index) { }
        public void SetTexture(Texture texture) { }
        public void Clear() { }
    }
}
