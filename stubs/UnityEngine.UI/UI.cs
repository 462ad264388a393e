// Stand-in for UnityEngine.UI graphics and selectables (Graphic, Image, RawImage, Text, Button, Toggle, Slider, ...) (Unity is not available here).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// Holds what is set; drawing is a no-op.
    public abstract partial class Graphic : UIBehaviour
    {
        static Material _defaultMaterial;
        protected Material m_Material;
        Color _color = Color.white;

        public virtual Color color { get { return _color; } set { _color = value; } }
        public virtual bool raycastTarget { get; set; } = true;
        public static Material defaultGraphicMaterial => _defaultMaterial ?? (_defaultMaterial = new Material((Shader)null) { name = "Default UI Material" });
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get { return m_Material != null ? m_Material : defaultMaterial; } set { m_Material = value; } }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>
        /// Always -1 in this stub, while Unity reads the depth from the canvas renderer and gives
        /// -1 only for a graphic that is not drawn.
        /// </summary>
        public int depth => -1;

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// The dirty setters do nothing here, while Unity queues the graphic for a layout, mesh or
        /// material rebuild.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }
        public virtual void Rebuild(int update) { }
        /// <summary>
        /// Sets color at once and ignores duration, ignoreTimeScale and useAlpha, while Unity
        /// tweens the canvas renderer's color and leaves this property unchanged.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = targetColor; }
        /// <summary>
        /// Writes the alpha straight into color, while Unity tweens the canvas renderer's alpha
        /// over the duration.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { Color c = color; c.a = alpha; color = c; }

        /// Builds the default quad over the rect; mesh effects (BaseMeshEffect) may then rewrite it.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            RectTransform rt = rectTransform;
            Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }

        Sprite _override;
        float _fillAmount = 1f;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get { return _override != null ? _override : sprite; } set { _override = value; } }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get { return _fillAmount; } set { _fillAmount = Mathf.Clamp01(value); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool hasBorder => overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f;
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
        public float preferredWidth => overrideSprite != null ? overrideSprite.rect.width : 0f;
        public float preferredHeight => overrideSprite != null ? overrideSprite.rect.height : 0f;
        public override void SetNativeSize()
        {
            if (overrideSprite != null && rectTransform != null) rectTransform.sizeDelta = overrideSprite.rect.size;
        }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
        public override void SetNativeSize()
        {
            if (texture != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(texture.width * uvRect.width, texture.height * uvRect.height);
        }
    }

    public partial class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public bool alignByGeometry { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        /// <summary>
        /// Both preferred sizes are rough estimates from fontSize, character count and line count,
        /// while Unity measures the laid-out text with the font.
        /// </summary>
        public virtual float preferredWidth => 0.55f * fontSize * (text ?? "").Length;
        public virtual float preferredHeight => 1.25f * fontSize * lineSpacing * ((text ?? "").Split('\n').Length);
    }

    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public partial struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && !g.interactable) return false;
                if (g != null && g.ignoreParentGroups) break;
            }
            return true;
        }
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// The pointer and selection handlers are empty here, while Unity uses them to update the
        /// selection state and play the colour or sprite transition.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ToggleEvent : UnityEvent<bool> { }
        bool _isOn;
        public Graphic graphic;
        public ToggleGroup group { get; set; }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public bool isOn { get { return _isOn; } set { Set(value, true); } }
        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }
        void Set(bool value, bool notify)
        {
            // Unlike Unity, allowSwitchOff is never consulted, so turning a grouped toggle off can
            // leave no toggle on in its group.
            if (_isOn == value) return;
            _isOn = value;
            if (value && group != null) group.NotifyToggleOn(this);
            if (notify) onValueChanged.Invoke(value);
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    public partial class ToggleGroup : UIBehaviour
    {
        readonly System.Collections.Generic.List<Toggle> _toggles = new System.Collections.Generic.List<Toggle>();
        public bool allowSwitchOff { get; set; }
        public void RegisterToggle(Toggle toggle) { if (!_toggles.Contains(toggle)) _toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) { _toggles.Remove(toggle); }
        /// <summary>
        /// An unregistered toggle is added to the group here, while Unity throws an
        /// ArgumentException for a toggle that is not in the group.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle) { RegisterToggle(toggle); foreach (Toggle t in _toggles) if (t != toggle) t.isOn = false; }
        public bool AnyTogglesOn() { foreach (Toggle t in _toggles) if (t.isOn) return true; return false; }
    }

    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class SliderEvent : UnityEvent<float> { }
        float _value;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public virtual float value { get { return _value; } set { Set(value, true); } }
        public float normalizedValue
        {
            get { return Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value); }
            set { this.value = Mathf.Lerp(minValue, maxValue, value); }
        }
        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }
        void Set(float input, bool notify)
        {
            // Only clamps, rounds and notifies, while Unity also moves fillRect and handleRect to
            // match the new value.
            float v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (wholeNumbers) v = Mathf.Round(v);
            if (_value == v) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class ScrollEvent : UnityEvent<float> { }
        float _value;
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        /// <summary>
        /// numberOfSteps is ignored, while Unity's getter snaps the value to the nearest step when
        /// there are more than one.
        /// </summary>
        public float value { get { return _value; } set { float v = Mathf.Clamp01(value); if (_value == v) return; _value = v; onValueChanged.Invoke(v); } }
        public virtual void SetValueWithoutNotify(float input) { _value = Mathf.Clamp01(input); }
    }

    public partial class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        Vector2 _normalized = new Vector2(0f, 1f);
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        /// <summary>
        /// Just a stored value here, while Unity computes the position from the content and
        /// viewport bounds and moves the content when it is set.
        /// </summary>
        public Vector2 normalizedPosition { get { return _normalized; } set { if (_normalized == value) return; _normalized = value; onValueChanged.Invoke(value); } }
        public float horizontalNormalizedPosition { get { return _normalized.x; } set { normalizedPosition = new Vector2(value, _normalized.y); } }
        public float verticalNormalizedPosition { get { return _normalized.y; } set { normalizedPosition = new Vector2(_normalized.x, value); } }
        public void StopMovement() { velocity = Vector2.zero; }
        public virtual void OnScroll(PointerEventData data) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
    }

    public partial class InputField : Selectable
    {
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }
        string _text = "";
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public int caretPosition { get; set; }
        public bool isFocused { get; private set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>
        /// characterLimit is not applied and textComponent is not updated, while Unity trims the
        /// text to the limit and redraws it.
        /// </summary>
        public string text { get { return _text; } set { string v = value ?? ""; if (_text == v) return; _text = v; onValueChanged.Invoke(v); } }
        public void SetTextWithoutNotify(string input) { _text = input ?? ""; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { isFocused = false; }
    }
}
