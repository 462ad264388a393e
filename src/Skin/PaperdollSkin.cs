using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.Skin;

/// <summary>
/// Dresses Azumatt_AzuExtendedPlayerInventory's character preview in the picture's own frame,
/// and puts the equipment slots AzuEPI already renders into the picture's wells as well.
///
/// Every reference below is AzuEPI's, found from the inventory's own transform:
///
///   AzuEPI_PlayerPreview        its preview
///   AzuEPI_PlayerPreviewImg     the render it shows the character in
///   AzuEPI_CharacterName        the character name it shows with the doll
///   AzuEPI_PlayerBkg            the neighbour panel the preview is placed against
///   AzuEPI_Slot_*               its equipment cells
///
/// What Tick does, once its geometry exists:
///
///   1. Reads the free region beside the neighbour panel and fits the whole picture into it,
///      keeping the picture's own aspect.
///   2. Fits the character render into the picture's window well.
///   3. Draws the picture's own frame over the doll and seats the character name - and the
///      Ixtalix title below it, when there is one - on the picture's plaque.
///   4. Reseats AzuEPI's equipment cells: the armour cells - helm, chest, legs, shoulder or
///      cape, utility - go into the picture's wells, scaled to fit them, and the rest (bags,
///      quivers, rings) are lined up in a column to the right of the preview.
///
/// FAILS BACK TO AZUEPI'S OWN LAYOUT. If anything above is missing or fails, the preview, the
/// name and the cells are restored to exactly what they were.
/// </summary>
internal static class PaperdollSkin
{
    // AzuEPI's object names. The slots are matched by their own prefix so equipment added
    // later is still found the same way.
    private const string PreviewName = "AzuEPI_PlayerPreview";
    private const string FigureName = "AzuEPI_PlayerPreviewImg";
    private const string NameName = "AzuEPI_CharacterName";
    private const string AzuEpiGuid = "Azumatt.AzuExtendedPlayerInventory";
    private const string FrameName = "VikingOS paperdoll frame";

    /// <summary>The Ixtalix title drawn on the plaque below the character name, at this
    /// fraction of the name's size.</summary>
    private const string TitleName = "VikingOS paperdoll title";

    // Fractions of the plaque: how far the name is lifted when a title is drawn, how far the
    // title drops below the plaque's centre and how tall its field is. The title's size is a
    // fraction of the name's.
    private const float NameLift = 0.15f;
    private const float TitleDrop = 0.22f;
    private const float TitleHeight = 0.26f;
    private const float TitleScale = 0.8f;

    // The name's field, as fractions of the plaque.
    private const float NameBoxWidth = 0.86f;
    private const float NameBoxHeight = 0.62f;

    // With the Ixtalix title drawn too the name takes a shorter field.
    private const float NameBoxHeightTitled = 0.40f;

    // What a drawn name may be: at most twice AzuEPI's own size for it, and never under the
    // floor.
    private const float NameGrowth = 2f;
    private const float NameFontFloor = 8f;

    private const string PanelName = "AzuEPI_PlayerBkg";
    private const float NeighbourMax = 150f;

    // Breathing room around the preview area, in UI units.
    private const float AreaInset = 12f;
    private const float AreaGap = 12f;
    private const float MinAreaSide = 60f;

    private const string SlotPrefix = "AzuEPI_Slot_";
    private const string BindingName = "binding";
    private const float SearchInterval = 0.5f;
    private const float FailureBackoff = 2f;
    private const int MaxVisited = 6000;

    private static Saved? _saved;
    private static float _nextTry;
    private static InventoryGui? _missedFor;
    private static bool? _azuEpiLoaded;
    private static bool _reported;
    private static bool _badGeometryReported;
    private static bool _logged;

    // The picture's armour wells (x, y from the top-left, width, height), top to bottom.
    private static readonly int[][] Wells = new int[][]
    {
        new int[] { 212, 32, 21, 20 },
        new int[] { 212, 59, 21, 21 },
        new int[] { 212, 90, 21, 18 },
        new int[] { 212, 118, 21, 18 },
        new int[] { 212, 146, 21, 21 },
        new int[] { 212, 174, 21, 19 },
        new int[] { 212, 202, 21, 20 },
    };

    private static int _generation = -1;

    public static bool Holds(string objectName)
    {
        if (_saved == null)
        {
            return false;
        }

        // The fixed names count only while a capture exists, even if the preview's name text was
        // not found.
        if (objectName == PreviewName || objectName == FigureName || objectName == NameName)
        {
            return true;
        }

        foreach (HeldSlot slot in _saved.Slots)
        {
            if (slot.Name == objectName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Late each frame: after the inventory is laid out and before anything draws it, so the
    /// preview and the cells go over the picture on that same frame.
    /// </summary>
    public static void LateUpdate()
    {
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            // The throttle is set only after a failure, and Capture honours it, so a faulting
            // layout is retried at most every FailureBackoff seconds. The warning is logged once
            // per session.
            Restore();
            _nextTry = Time.unscaledTime + FailureBackoff;
            if (!_reported)
            {
                _reported = true;
                Plugin.Log.LogWarning("paperdoll skin: not applied, AzuEPI's own layout stays " +
                                      "(non-fatal). Reason: " + ex.Message);
            }
        }
    }

    public static void Restore()
    {
        Saved? s = _saved;
        if (s == null)
        {
            return;
        }

        // Cleared first, so Holds reports nothing and a later Tick captures fresh, even if a
        // restore step below throws.
        _saved = null;

        // Objects destroyed by Unity compare equal to null, so overlays already gone are skipped,
        // as are preview parts AzuEPI has destroyed.
        if (s.Frame != null)
        {
            UnityEngine.Object.Destroy(s.Frame.gameObject);
        }

        if (s.Title != null)
        {
            UnityEngine.Object.Destroy(s.Title.gameObject);
        }

        if (s.Preview != null)
        {
            s.Preview.anchorMin = s.PreviewAnchorMin;
            s.Preview.anchorMax = s.PreviewAnchorMax;
            s.Preview.pivot = s.PreviewPivot;
            s.Preview.sizeDelta = s.PreviewSizeDelta;
            s.Preview.anchoredPosition = s.PreviewAnchoredPosition;
        }

        if (s.Figure != null)
        {
            s.Figure.anchorMin = s.FigureAnchorMin;
            s.Figure.anchorMax = s.FigureAnchorMax;
            s.Figure.pivot = s.FigurePivot;
            s.Figure.sizeDelta = s.FigureSizeDelta;
            s.Figure.anchoredPosition = s.FigureAnchoredPosition;
        }

        if (s.Name != null)
        {
            s.Name.anchorMin = s.NameAnchorMin;
            s.Name.anchorMax = s.NameAnchorMax;
            s.Name.pivot = s.NamePivot;
            s.Name.sizeDelta = s.NameSizeDelta;
            s.Name.anchoredPosition = s.NameAnchoredPosition;
        }

        if (s.NameText != null)
        {
            s.NameText.alignment = s.NameAlignment;
            s.NameText.enableAutoSizing = s.NameAutoSize;
            s.NameText.fontSizeMin = s.NameFontMin;
            s.NameText.fontSizeMax = s.NameFontMax;
            s.NameText.fontSize = s.NameFontSize;
            s.NameText.textWrappingMode = s.NameWrap;
        }

        foreach (HeldSlot slot in s.Slots)
        {
            if (slot.Rect == null)
            {
                continue;
            }

            slot.Rect.anchorMin = slot.AnchorMin;
            slot.Rect.anchorMax = slot.AnchorMax;
            slot.Rect.pivot = slot.Pivot;
            slot.Rect.anchoredPosition = slot.AnchoredPosition;
            slot.Rect.localScale = slot.LocalScale;
            // Sibling indexes are put back in slot order; an index that others have since moved
            // may land a cell next to a different neighbour.
            slot.Rect.SetSiblingIndex(slot.SiblingIndex);

            Transform? binding = slot.Rect.Find(BindingName);
            if (binding != null)
            {
                binding.gameObject.SetActive(slot.BindingWasActive);
            }
        }
    }

    private static void Tick()
    {
        InventoryGui? gui = InventoryGui.instance;
        Sprite? frame = gui != null && UoArtSkin.Enabled && AzuEpiLoaded()
            ? UoArtSkin.SpriteFor("paperdoll.frame")
            : null;
        UoArtSkin.ManifestItem? item = frame != null ? UoArtSkin.ItemForRole("paperdoll.frame") : null;
        if (item == null)
        {
            Restore();
            return;
        }

        // A window or plaque well that lies off the picture would misplace the doll - decline
        // the whole doll and leave AzuEPI its own panel.
        if (!InsidePicture(item.window, item.width, item.height) ||
            !InsidePicture(item.plaque, item.width, item.height))
        {
            if (!_badGeometryReported)
            {
                _badGeometryReported = true;
                Plugin.Log.LogWarning("paperdoll skin: the manifest's window or plaque lies outside " +
                                      "the picture, so AzuEPI's paperdoll is left alone (non-fatal).");
            }
            Restore();
            return;
        }

        // Generation is read after the frame check, so a change seen here always comes with a live
        // capture. Only the overlay is dropped; EnsureFrame rebuilds it later in Fit.
        if (_saved != null && _generation != UoArtSkin.Generation && _saved.Frame != null)
        {
            // The style changed under a live capture: the overlay was built from the old sheet
            // and must not carry over.
            UnityEngine.Object.Destroy(_saved.Frame.gameObject);
            _saved.Frame = null;
        }
        // Recorded every tick, even before a capture exists, so a capture made now is never
        // treated as stale.
        _generation = UoArtSkin.Generation;

        // Capture is throttled by _nextTry and skips an inventory already marked by _missedFor.
        // Until it succeeds nothing is fitted and AzuEPI's layout stays.
        if (_saved == null && !Capture(gui!))
        {
            return;
        }

        Saved s = _saved!;
        if (s.Preview == null)
        {
            Restore();
            return;
        }

        // Nothing is laid out while the preview is hidden.
        if (!s.Preview.gameObject.activeInHierarchy)
        {
            // The capture is kept while hidden, so the layout comes back without a fresh search
            // when the preview shows again.
            return;
        }

        Fit(s, frame!, item);
    }

    private static bool Capture(InventoryGui gui)
    {
        // _missedFor remembers the last inventory that had no usable preview, so a new
        // InventoryGui instance is searched again.
        if (gui == null || gui == _missedFor || Time.unscaledTime < _nextTry)
        {
            return false;
        }

        RectTransform? preview = FindPreview(gui.transform);
        RectTransform? figure = preview != null
            ? preview.Find(FigureName) as RectTransform
            : null;
        if (figure == null)
        {
            // No preview on this inventory: don't search it again.
            _missedFor = gui;
            return false;
        }

        RawImage? raw = figure.GetComponent<RawImage>();
        float aspect = 0f;
        // The aspect comes from the render texture when it has one, else from the figure's own
        // rect. A zero height on both leaves aspect at 0, and the !(aspect > 0f) test also catches
        // NaN.
        if (raw != null && raw.texture != null && raw.texture.height > 0)
        {
            aspect = (float)raw.texture.width / raw.texture.height;
        }
        else if (figure.sizeDelta.y > 0f)
        {
            aspect = figure.sizeDelta.x / figure.sizeDelta.y;
        }

        // Declined with no capture made, so Restore has nothing to put back and AzuEPI's layout is
        // left untouched.
        if (!(aspect > 0f))
        {
            _missedFor = gui;
            return false;
        }

        _saved = new Saved
        {
            Preview = preview!,
            PreviewSizeDelta = preview!.sizeDelta,
            PreviewAnchoredPosition = preview.anchoredPosition,
            PreviewAnchorMin = preview.anchorMin,
            PreviewAnchorMax = preview.anchorMax,
            PreviewPivot = preview.pivot,
            Figure = figure,
            FigureSizeDelta = figure.sizeDelta,
            FigureAnchoredPosition = figure.anchoredPosition,
            FigurePivot = figure.pivot,
            FigureAnchorMin = figure.anchorMin,
            FigureAnchorMax = figure.anchorMax,
            FigureAspect = aspect,
            Name = preview.Find(NameName) as RectTransform,
        };
        _saved.NameText = _saved.Name != null ? _saved.Name.GetComponent<TMP_Text>() : null;
        if (_saved.NameText != null)
        {
            // Remember the name's text settings exactly so they can be put back untouched.
            _saved.NameAlignment = _saved.NameText.alignment;
            _saved.NameAutoSize = _saved.NameText.enableAutoSizing;
            _saved.NameFontMin = _saved.NameText.fontSizeMin;
            _saved.NameFontMax = _saved.NameText.fontSizeMax;
            _saved.NameFontSize = _saved.NameText.fontSize;
            _saved.NameWrap = _saved.NameText.textWrappingMode;
        }

        if (_saved.Name != null)
        {
            // Remember every geometry property this pass may change and put it back untouched
            // on disable or skin change.
            _saved.NameAnchorMin = _saved.Name.anchorMin;
            _saved.NameAnchorMax = _saved.Name.anchorMax;
            _saved.NamePivot = _saved.Name.pivot;
            _saved.NameAnchoredPosition = _saved.Name.anchoredPosition;
            _saved.NameSizeDelta = _saved.Name.sizeDelta;
        }

        _saved.Root = gui.transform;
        // AzuEPI's neighbour panel, which the preview area is measured against.
        _saved.PlayerBkg = gui.m_crafting != null
            ? gui.m_crafting.Find(PanelName) as RectTransform
            : null;
        if (_saved.PlayerBkg == null)
        {
            _saved.PlayerBkg = FindNamed(gui.transform, PanelName);
        }

        AddSlots(_saved);
        return true;
    }

    /// <summary>Breadth-first search under root for a RectTransform of this name, bounded by
    /// MaxVisited.</summary>
    private static RectTransform? FindNamed(Transform root, string name)
    {
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(root);
        for (int visited = 0; queue.Count > 0 && visited < MaxVisited; visited++)
        {
            Transform item = queue.Dequeue();
            if (item.name == name)
            {
                if (item is RectTransform exact)
                {
                    return exact;
                }
            }

            for (int i = 0; i < item.childCount; i++)
            {
                queue.Enqueue(item.GetChild(i));
            }
        }

        return null;
    }

    private static RectTransform? FindPreview(Transform root)
    {
        return FindNamed(root, PreviewName);
    }

    private static void Fit(Saved s, Sprite frame, UoArtSkin.ManifestItem item)
    {
        float artW = item.width;
        float artH = item.height;
        // k is UI units per picture pixel. Every well size and offset below is multiplied by it,
        // so all of them follow the fitted preview.
        float k = FitBox(s, artW, artH);
        // Zero, negative, NaN or infinite k leaves this frame's layout alone rather than collapse
        // the doll.
        if (!(k > 0f) || float.IsInfinity(k))
        {
            return;
        }

        // The doll fills the height of the picture's window well.
        Rect fitArea = Area(item.window);
        // The height is taken from the well and the width from the captured aspect, so a figure
        // whose aspect is wider than the well spills over its sides.
        float targetH = fitArea.height * k;
        Vector2 figureSize = new Vector2(targetH * s.FigureAspect, targetH);

        // The pivot is chosen so the figure's centre lands on the window well's centre.
        Vector2 offset = CentredOn(fitArea, artW, artH, k);
        // The figure is centred on the preview's centre (anchoredPosition zero), so moving the
        // pivot by offset/size carries the figure's centre onto the window well's centre. Example:
        // offset (-30, 20) on a 120x200 figure gives pivot (0.75, 0.4).
        Vector2 pivot = new Vector2(0.5f - offset.x / figureSize.x, 0.5f - offset.y / figureSize.y);

        SetIfChanged(
            s.Figure!,
            anchorMin: Vector2.one * 0.5f,
            anchorMax: Vector2.one * 0.5f,
            pivot,
            figureSize,
            Vector2.zero
        );

        EnsureFrame(s, frame);

        // Asked for only when the name's text exists, so a title is never drawn without a name to
        // copy its font from.
        string? title = s.NameText != null ? IxtalixTitle.LocalTitle() : null;
        bool hasTitle = !string.IsNullOrEmpty(title);

        // The name is centred in the plaque well. With the Ixtalix title drawn below it the name
        // takes a shorter field, lifted above the title.
        Rect plaque = Area(item.plaque);
        if (s.Name != null)
        {
            float boxHeight = hasTitle ? NameBoxHeightTitled : NameBoxHeight;
            Vector2 nameSize = new Vector2(plaque.width * NameBoxWidth, plaque.height * boxHeight) * k;
            // Example: plaque height 40 at k = 1.5 gives a lift of 40 * 1.5 * 0.15 = 9 units.
            float lift = hasTitle ? plaque.height * k * NameLift : 0f;
            // Shift by the centre of the drawn letters, so the ink rather than the line box
            // sits centred in the field.
            float inkCentre = s.NameText != null ? NameInkOffset(s) : 0f;
            Vector2 namePosition = CentredOn(plaque, artW, artH, k) + new Vector2(0f, lift) -
                                   new Vector2(0f, inkCentre);
            SetIfChanged(
                s.Name,
                anchorMin: Vector2.one * 0.5f,
                anchorMax: Vector2.one * 0.5f,
                pivot: Vector2.one * 0.5f,
                nameSize,
                anchoredPosition: namePosition
            );

            // Let the name autosize up toward twice the size AzuEPI asked for.
            if (s.NameText != null)
            {
                FitNameText(s);
            }
        }

        ShowTitle(s, hasTitle ? title : null, plaque, k, artW, artH);

        // Keep the name centred in its field.
        if (s.NameText != null && s.NameText.alignment != TextAlignmentOptions.Center)
        {
            s.NameText.alignment = TextAlignmentOptions.Center;
        }

        // While no equipment cell has been found yet, keep looking for them now and then.
        if (s.Slots.Count == 0 && Time.unscaledTime >= s.NextSlotSearch)
        {
            s.NextSlotSearch = Time.unscaledTime + SearchInterval;
            AddSlots(s);
        }

        FitSlots(s, k, artW, artH);

        if (!_logged)
        {
            _logged = true;
            Plugin.Log.LogInfo(string.Format(
                "paperdoll skin: the AzuEPI preview is fitted to the frame at {0:0.000}x ({1:0}x{2:0}).",
                k, artW * k, artH * k));
        }
    }

    /// <summary>
    /// Sizes and places the preview so the whole picture fits, and returns the picture's scale.
    /// </summary>
    private static float FitBox(Saved s, float artW, float artH)
    {
        RectTransform? parent = s.Preview!.parent as RectTransform;

        // Prefer the free region beside AzuEPI's neighbour panel. Requiring width AND height
        // keeps a parent without layout on the preview's own rect.
        if (parent != null && parent.rect.width > MinAreaSide && parent.rect.height > MinAreaSide)
        {
            InventoryGui? gui = InventoryGui.instance;
            if (s.PlayerBkg == null && gui != null)
            {
                s.PlayerBkg = gui.m_crafting != null
                    ? gui.m_crafting.Find(PanelName) as RectTransform
                    : null;
                if (s.PlayerBkg == null && s.Root != null)
                {
                    s.PlayerBkg = FindNamed(s.Root, PanelName);
                }
            }

            float areaLeft;
            float areaRight;
            float areaBottom;
            float areaTop;
            if (s.PlayerBkg != null && s.PlayerBkg.gameObject.activeInHierarchy)
            {
                // The neighbour's own corners, mapped into the preview's parent space, and the
                // crafting panel's left edge.
                Vector3[] corners = new Vector3[4];
                s.PlayerBkg.GetWorldCorners(corners);
                Vector3 lower = parent.InverseTransformPoint(corners[0]);
                Vector3 upper = parent.InverseTransformPoint(corners[2]);
                float neighbourLeft = Mathf.Min(lower.x, upper.x);
                float neighbourBottom = Mathf.Min(lower.y, upper.y);
                float neighbourTop = Mathf.Max(lower.y, upper.y);
                float craftingLeft;
                if (gui != null && gui.m_crafting != null)
                {
                    gui.m_crafting.GetWorldCorners(corners);
                    Vector3 craftingLower = parent.InverseTransformPoint(corners[0]);
                    Vector3 craftingUpper = parent.InverseTransformPoint(corners[2]);
                    craftingLeft = Mathf.Min(craftingLower.x, craftingUpper.x);
                }
                else
                {
                    craftingLeft = -parent.rect.width * parent.pivot.x;
                }

                areaLeft = neighbourLeft + AreaInset;
                areaRight = craftingLeft - AreaGap;
                // 96 and 46 units are kept clear below and above, measured from the neighbour
                // panel's bottom and top.
                areaBottom = neighbourBottom + 96f;
                areaTop = neighbourTop - 46f;
            }
            else
            {
                float parentLeft = -parent.rect.width * parent.pivot.x;
                // With no neighbour panel, the area assumed runs from 0.8 of the parent's width
                // left of the parent's left edge up to that edge, less the inset and the gap.
                areaLeft = parentLeft - parent.rect.width * 0.8f + AreaInset;
                areaRight = parentLeft - AreaGap;
                areaBottom = -parent.rect.height * parent.pivot.y + 96f;
                areaTop = parent.rect.height * (1f - parent.pivot.y) - 46f;
            }

            // Too narrow: use the parent's own rect instead.
            if (areaRight - areaLeft < MinAreaSide)
            {
                areaLeft = -parent.rect.width * parent.pivot.x + AreaInset;
                areaRight = parent.rect.width * (1f - parent.pivot.x) - AreaGap - 85f;
                areaBottom = -parent.rect.height * parent.pivot.y + 96f;
                areaTop = parent.rect.height * (1f - parent.pivot.y) - 46f;
            }

            // 85 units are kept to the right of the picture for the column of extra cells. Both
            // sides are floored at MinAreaSide, so a cramped area still gives a small positive
            // scale.
            float areaWidth = Mathf.Max(MinAreaSide, areaRight - areaLeft - 85f);
            float areaHeight = Mathf.Max(MinAreaSide, areaTop - areaBottom);

            float fit = Mathf.Min(
                areaWidth / artW,
                areaHeight / artH
            );
            if (fit > 0f && !float.IsInfinity(fit))
            {
                float width = artW * fit;
                float height = artH * fit;
                float left = areaLeft;
                float right = left + width;
                // The picture is left-aligned in the area: its right edge is left + width, not
                // areaRight.
                float centerX = (left + right) * 0.5f;
                float centerY = (areaBottom + areaTop) * 0.5f;

                // The preview's anchors sit at the parent's centre, but the area is in
                // pivot-relative space; subtracting delta converts it. Example: pivot (0, 0) on a
                // 400x300 parent gives delta (200, 150).
                Vector2 delta = Vector2.Scale(Vector2.one * 0.5f - parent.pivot, parent.rect.size);
                Vector2 anchor = new Vector2(centerX, centerY) - delta;
                SetIfChanged(
                    s.Preview,
                    anchorMin: Vector2.one * 0.5f,
                    anchorMax: Vector2.one * 0.5f,
                    pivot: Vector2.one * 0.5f,
                    sizeDelta: new Vector2(width, height),
                    anchoredPosition: anchor
                );
                return fit;
            }
        }

        // Fallback: the preview keeps its anchors and only its size is changed, to the largest
        // that keeps the picture's aspect.
        Rect rect = s.Preview.rect;
        float scale = Mathf.Min(rect.width / artW, rect.height / artH);
        if (!(scale > 0f) || float.IsInfinity(scale))
        {
            // Returned as is; Fit tests it and declines on zero, NaN or infinity.
            return scale;
        }

        // The 0.01 tolerance leaves an already-fitted rect alone, so the layout is not dirtied
        // each frame.
        if (Mathf.Abs(rect.width - artW * scale) > 0.01f)
        {
            s.Preview.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, artW * scale);
        }

        if (Mathf.Abs(rect.height - artH * scale) > 0.01f)
        {
            s.Preview.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, artH * scale);
        }

        return scale;
    }

    /// <summary>
    /// The vertical centre of the name's visible letters in its own space, re-measured only when
    /// the text or its size changed. Zero when nothing visible is drawn.
    /// </summary>
    private static float NameInkOffset(Saved s)
    {
        TMP_Text name = s.NameText!;
        // Cached on the text and font size, so ForceMeshUpdate runs only when either changes.
        if (name.text == s.InkText && Mathf.Approximately(name.fontSize, s.InkSize))
        {
            return s.InkCentre;
        }

        name.ForceMeshUpdate(false, false);
        TMP_TextInfo info = name.textInfo;
        float bottom = float.MaxValue;
        float top = float.MinValue;
        for (int i = 0; i < info.characterCount; i++)
        {
            TMP_CharacterInfo character = info.characterInfo[i];
            if (character.isVisible)
            {
                bottom = Mathf.Min(bottom, character.bottomLeft.y);
                top = Mathf.Max(top, character.topLeft.y);
            }
        }

        s.InkText = name.text;
        s.InkSize = name.fontSize;
        // With no visible character bottom stays above top, so the offset is 0 and the name stays
        // on the line box.
        s.InkCentre = bottom <= top ? (bottom + top) * 0.5f : 0f;
        return s.InkCentre;
    }

    private static void FitNameText(Saved s)
    {
        TMP_Text name = s.NameText!;

        if (!name.enableAutoSizing)
        {
            name.enableAutoSizing = true;
        }

        // Based on the saved font size, not the current one, so the cap stays at twice AzuEPI's
        // size instead of doubling every frame.
        float grown = s.NameFontSize * NameGrowth;
        if (!Mathf.Approximately(name.fontSizeMax, grown))
        {
            name.fontSizeMax = grown;
        }

        if (!Mathf.Approximately(name.fontSizeMin, NameFontFloor))
        {
            name.fontSizeMin = NameFontFloor;
        }

        if (name.textWrappingMode != TextWrappingModes.NoWrap)
        {
            name.textWrappingMode = TextWrappingModes.NoWrap;
        }
    }

    /// <summary>
    /// Shows the title in its field below the plaque's centre, or hides it when there is none.
    /// </summary>
    private static void ShowTitle(Saved s, string? title, Rect plaque, float k, float artW, float artH)
    {
        if (title == null)
        {
            if (s.Title != null && s.Title.gameObject.activeSelf)
            {
                s.Title.gameObject.SetActive(false);
            }

            return;
        }

        if (s.Title == null)
        {
            MakeTitle(s);
        }

        TextMeshProUGUI label = s.Title!;
        if (!label.gameObject.activeSelf)
        {
            label.gameObject.SetActive(true);
        }

        if (label.text != title)
        {
            label.text = title;
        }

        RectTransform rect = label.rectTransform;
        SetIfChanged(
            rect,
            anchorMin: Vector2.one * 0.5f,
            anchorMax: Vector2.one * 0.5f,
            pivot: Vector2.one * 0.5f,
            sizeDelta: new Vector2(plaque.width * k, plaque.height * k * TitleHeight),
            anchoredPosition: CentredOn(plaque, artW, artH, k) +
                              new Vector2(0f, -plaque.height * k * TitleDrop)
        );

        // Drawn just above the name. MakeTitle only runs when NameText exists, and NameText is
        // only set when Name was found, so Name is not null here.
        int index = s.Name!.GetSiblingIndex() + 1;
        if (rect.GetSiblingIndex() != index)
        {
            rect.SetSiblingIndex(index);
        }
    }

    private static void MakeTitle(Saved s)
    {
        GameObject go = new GameObject(TitleName, typeof(RectTransform));
        go.transform.SetParent(s.Preview, false);
        TextMeshProUGUI title = go.AddComponent<TextMeshProUGUI>();
        TMP_Text name = s.NameText!;
        title.font = name.font;
        // Copied once at creation; later changes to the name's font or colour are not followed.
        title.fontSize = name.fontSize * TitleScale;
        title.color = name.color;
        title.alignment = TextAlignmentOptions.Center;
        title.textWrappingMode = TextWrappingModes.NoWrap;
        title.overflowMode = TextOverflowModes.Ellipsis;
        title.raycastTarget = false;
        s.Title = title;
    }

    /// <summary>
    /// Finds AzuEPI's equipment cells, skipping quick slots and those below the neighbour's
    /// slot-grid margin, and records them: armour cells for the wells in order, then the rest.
    /// </summary>
    private static void AddSlots(Saved s)
    {
        if (s.Root == null)
        {
            return;
        }

        List<RectTransform> found = new List<RectTransform>();
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(s.Root);
        for (int visited = 0; queue.Count > 0 && visited < MaxVisited; visited++)
        {
            Transform item = queue.Dequeue();
            // Only objects that carry an InventoryElement count, so other children with the prefix
            // are skipped.
            if (item is RectTransform rect &&
                item.name.StartsWith(SlotPrefix, StringComparison.Ordinal) &&
                item.GetComponent<InventoryElement>() != null)
            {
                found.Add(rect);
            }

            for (int i = 0; i < item.childCount; i++)
            {
                queue.Enqueue(item.GetChild(i));
            }
        }

        if (found.Count == 0)
        {
            return;
        }

        RectTransform? parent = s.Preview != null ? s.Preview.parent as RectTransform : null;
        if (s.PlayerBkg == null && InventoryGui.instance != null)
        {
            s.PlayerBkg = InventoryGui.instance.m_crafting != null
                ? InventoryGui.instance.m_crafting.Find(PanelName) as RectTransform
                : null;
            if (s.PlayerBkg == null && s.Root != null)
            {
                s.PlayerBkg = FindNamed(s.Root, PanelName);
            }
        }

        float floor = float.MinValue;
        if (parent != null)
        {
            if (s.PlayerBkg != null)
            {
                Vector3[] corners = new Vector3[4];
                s.PlayerBkg.GetWorldCorners(corners);
                Vector3 lower = parent.InverseTransformPoint(corners[0]);
                Vector3 upper = parent.InverseTransformPoint(corners[2]);
                // The same 96-unit margin that FitBox keeps below the area; a cell at or below it
                // is left where AzuEPI puts it.
                floor = Mathf.Min(lower.y, upper.y) + 96f;
            }
            else
            {
                Rect area = parent.rect;
                floor = -area.height * parent.pivot.y + 96f;
            }
        }

        List<RectTransform> extras = new List<RectTransform>();
        List<RectTransform> armour = new List<RectTransform>();
        foreach (RectTransform rect in found)
        {
            string slotName = rect.name.Substring(SlotPrefix.Length);
            if (IsQuickSlot(slotName))
            {
                continue;
            }

            // A cell is tested where it stands right now, so a search made after cells were moved
            // sees their new positions.
            if (parent != null && parent.InverseTransformPoint(rect.position).y <= floor)
            {
                continue;
            }

            // Tested before IsArmorSlot because "backpack" also contains "back". A name matching
            // neither list is left to AzuEPI.
            if (IsExtraSlot(slotName))
            {
                extras.Add(rect);
            }
            else if (IsArmorSlot(slotName))
            {
                armour.Add(rect);
            }
        }

        armour.Sort((a, b) =>
        {
            int orderA = ArmorOrder(a.name.Substring(SlotPrefix.Length));
            int orderB = ArmorOrder(b.name.Substring(SlotPrefix.Length));
            if (orderA != orderB)
            {
                return orderA.CompareTo(orderB);
            }

            // Ties keep the higher cell first (larger world Y).
            return b.position.y.CompareTo(a.position.y);
        });

        // Only as many armour cells as there are wells get one; the rest join the extras column.
        int wells = Mathf.Min(armour.Count, Wells.Length);
        for (int i = 0; i < wells; i++)
        {
            HeldSlot held = CaptureSlot(armour[i]);
            held.IsExtra = false;
            s.Slots.Add(held);
        }

        for (int i = wells; i < armour.Count; i++)
        {
            extras.Add(armour[i]);
        }

        extras.Sort((a, b) =>
        {
            int orderA = ExtraOrder(a.name.Substring(SlotPrefix.Length));
            int orderB = ExtraOrder(b.name.Substring(SlotPrefix.Length));
            if (orderA != orderB)
            {
                return orderA.CompareTo(orderB);
            }

            return b.position.y.CompareTo(a.position.y);
        });

        foreach (RectTransform rect in extras)
        {
            HeldSlot held = CaptureSlot(rect);
            held.IsExtra = true;
            s.Slots.Add(held);
        }

        if (s.Slots.Count == 0)
        {
            return;
        }

        List<string> names = new List<string>();
        foreach (HeldSlot slot in s.Slots)
        {
            names.Add(slot.Name + (slot.IsExtra ? "(extra)" : ""));
        }

        Plugin.Log.LogInfo(string.Format(
            "paperdoll skin: {0} equipment slot(s) mapped: {1}.",
            s.Slots.Count, string.Join(", ", names)));
    }

    private static bool IsQuickSlot(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        string lower = name.ToLowerInvariant();
        // Matching is on the lower-cased name after the prefix.
        return lower.StartsWith("alt +") || lower.Contains("quick") || lower.Contains("hotkey");
    }

    private static bool IsArmorSlot(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        string lower = name.ToLowerInvariant();
        // Excluded first because "back" would otherwise match it.
        if (lower.Contains("backpack"))
        {
            return false;
        }

        return lower.Contains("helm") || lower.Contains("chest") || lower.Contains("torso") ||
               lower.Contains("leg") || lower.Contains("shoulder") || lower.Contains("cape") ||
               lower.Contains("back") || lower.Contains("util");
    }

    private static bool IsExtraSlot(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        string lower = name.ToLowerInvariant();
        return lower.Contains("backpack") || lower.Contains("quiver") || lower.Contains("bag") ||
               lower.Contains("arrow") || lower.Contains("ring");
    }

    private static int ArmorOrder(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 100;
        }

        string lower = name.ToLowerInvariant();
        if (lower.Contains("helm"))
        {
            // Returns the first match in level order, so a shallower object of the same name wins
            // over a deeper one. Stops after MaxVisited transforms and then returns null as if
            // nothing were found.
            return 0;
        }

        if (lower.Contains("chest") || lower.Contains("torso"))
        {
            return 1;
        }

        if (lower.Contains("leg"))
        {
            return 2;
        }

        // "back" is tested after "helm", "chest" and "leg", so a name with several of them takes
        // the earlier order.
        if (lower.Contains("shoulder") || lower.Contains("cape") || lower.Contains("back"))
        {
            return 3;
        }

        if (lower.Contains("util"))
        {
            return 4;
        }

        // 50 puts any other armour match after the known kinds; 100 is only for an empty name.
        return 50;
    }

    private static int ExtraOrder(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 100;
        }

        string lower = name.ToLowerInvariant();
        if (lower.Contains("backpack") || lower.Contains("bag"))
        {
            return 0;
        }

        if (lower.Contains("quiver") || lower.Contains("arrow"))
        {
            return 1;
        }

        if (lower.Contains("ring"))
        {
            return 2;
        }

        return 50;
    }

    private static HeldSlot CaptureSlot(RectTransform rect)
    {
        Transform? binding = rect.Find(BindingName);
        return new HeldSlot
        {
            Name = rect.name,
            Rect = rect,
            AnchorMin = rect.anchorMin,
            AnchorMax = rect.anchorMax,
            Pivot = rect.pivot,
            AnchoredPosition = rect.anchoredPosition,
            LocalScale = rect.localScale,
            BindingWasActive = binding == null || binding.gameObject.activeSelf,
            SiblingIndex = rect.GetSiblingIndex(),
            IsExtra = false,
        };
    }

    /// <summary>
    /// Seats the armour cells in the picture's wells, scaled to fit each and with their key
    /// binding hidden, and lines the other cells up in a column right of the preview.
    /// </summary>
    private static void FitSlots(Saved s, float k, float artW, float artH)
    {
        RectTransform preview = s.Preview!;
        Rect area = preview.rect;
        int well = 0;
        int extra = 0;
        for (int i = 0; i < s.Slots.Count; i++)
        {
            HeldSlot slot = s.Slots[i];
            if (slot.Rect == null)
            {
                continue;
            }

            RectTransform? parent = slot.Rect.parent as RectTransform;
            // The world-scale ratio below divides by this, so a zero or flipped parent scale skips
            // the cell.
            if (parent == null || !(parent.lossyScale.x > 0f))
            {
                continue;
            }

            Vector2 size = slot.Rect.rect.size;
            if (!(size.x > 0f) || !(size.y > 0f))
            {
                // When the rect has no size yet, sizeDelta is used, then 64x64, so the scale below
                // never divides by zero.
                size = slot.Rect.sizeDelta.x > 0f && slot.Rect.sizeDelta.y > 0f
                    ? slot.Rect.sizeDelta
                    : new Vector2(64f, 64f);
            }

            if (!slot.IsExtra && well < Wells.Length)
            {
                // Converts units on the preview's scale into the cell's parent's units when the
                // two do not share a parent scale.
                float ratio = preview.lossyScale.x / parent.lossyScale.x;
                Rect cell = Area(Wells[well]);
                Vector2 cellSize = new Vector2(cell.width * k, cell.height * k) * ratio;
                // The smaller factor, so the whole cell fits inside the well while keeping its
                // aspect.
                float scale = Mathf.Min(cellSize.x / size.x, cellSize.y / size.y);
                // Offsets are from the picture's centre; area.center puts them into the preview's
                // local space even when its pivot is not central.
                Vector3 world = preview.TransformPoint(area.center + CentredOn(cell, artW, artH, k));
                Vector2 local = parent.InverseTransformPoint(world);
                Vector2 delta = Vector2.Scale(Vector2.one * 0.5f - parent.pivot, parent.rect.size);
                SetIfChanged(
                    slot.Rect,
                    anchorMin: Vector2.one * 0.5f,
                    anchorMax: Vector2.one * 0.5f,
                    pivot: Vector2.one * 0.5f,
                    sizeDelta: slot.Rect.sizeDelta,
                    anchoredPosition: local - delta
                );

                Vector3 wanted = Vector3.one * scale;
                if (slot.Rect.localScale != wanted)
                {
                    slot.Rect.localScale = wanted;
                }

                // Last sibling so the cell draws over the preview and whatever else shares its
                // parent.
                if (slot.Rect.GetSiblingIndex() != parent.childCount - 1)
                {
                    slot.Rect.SetAsLastSibling();
                }

                Transform? binding = slot.Rect.Find(BindingName);
                if (binding != null && binding.gameObject.activeSelf)
                {
                    binding.gameObject.SetActive(false);
                }

                well++;
            }
            else
            {
                Vector3 rightEdge = preview.TransformPoint(new Vector3(area.xMax, area.center.y, 0f));
                Vector2 right = parent.InverseTransformPoint(rightEdge);
                float extraScale = 0.88f;
                float width = size.x * extraScale;
                float height = size.y * extraScale;
                // Placed 12 units right of the preview's right edge, starting 36 units below its
                // top, each next one (height + 10) lower. Example: 64-unit cells at 0.88 are 56.32
                // tall, so the rows are 66.32 apart.
                float x = right.x + 12f + width * 0.5f;
                Vector3 topEdge = preview.TransformPoint(new Vector3(area.center.x, area.yMax, 0f));
                float y = parent.InverseTransformPoint(topEdge).y - 36f - extra * (height + 10f);
                Vector2 delta = Vector2.Scale(Vector2.one * 0.5f - parent.pivot, parent.rect.size);
                SetIfChanged(
                    slot.Rect,
                    anchorMin: Vector2.one * 0.5f,
                    anchorMax: Vector2.one * 0.5f,
                    pivot: Vector2.one * 0.5f,
                    sizeDelta: slot.Rect.sizeDelta,
                    anchoredPosition: new Vector2(x, y) - delta
                );

                Vector3 wanted = Vector3.one * extraScale;
                if (slot.Rect.localScale != wanted)
                {
                    slot.Rect.localScale = wanted;
                }

                if (slot.Rect.GetSiblingIndex() != parent.childCount - 1)
                {
                    slot.Rect.SetAsLastSibling();
                }

                Transform? binding = slot.Rect.Find(BindingName);
                // Extras show their key binding even if a well hid it before.
                if (binding != null && !binding.gameObject.activeSelf)
                {
                    binding.gameObject.SetActive(true);
                }

                extra++;
            }
        }
    }

    /// <summary>
    /// Creates the frame image over the whole preview once, keeps it stretched and on the
    /// current sprite, right above the figure and below the name.
    /// </summary>
    private static void EnsureFrame(Saved s, Sprite sprite)
    {
        if (s.Frame == null)
        {
            GameObject go = new GameObject(FrameName, typeof(RectTransform));
            go.transform.SetParent(s.Preview, false);
            s.Frame = go.AddComponent<Image>();
            s.Frame.raycastTarget = false;
            s.Frame.type = Image.Type.Simple;
            s.Frame.preserveAspect = false;
            s.Frame.color = Color.white;
        }

        RectTransform rect = s.Frame.rectTransform;
        if (rect.anchorMin != Vector2.zero)
        {
            rect.anchorMin = Vector2.zero;
        }

        if (rect.anchorMax != Vector2.one)
        {
            rect.anchorMax = Vector2.one;
        }

        if (rect.offsetMin != Vector2.zero)
        {
            rect.offsetMin = Vector2.zero;
        }

        if (rect.offsetMax != Vector2.zero)
        {
            rect.offsetMax = Vector2.zero;
        }

        if (s.Frame.sprite != sprite)
        {
            s.Frame.sprite = sprite;
        }

        // Right above the figure so it frames the character; the name is then pushed above the
        // frame so it is not covered.
        int index = s.Figure!.GetSiblingIndex() + 1;
        if (rect.GetSiblingIndex() != index)
        {
            rect.SetSiblingIndex(index);
        }

        if (s.Name != null && s.Name.GetSiblingIndex() <= rect.GetSiblingIndex())
        {
            s.Name.SetSiblingIndex(rect.GetSiblingIndex() + 1);
        }
    }

    /// <summary>
    /// The offset of a well's centre from the picture's centre, scaled by k, with Y pointing up.
    /// </summary>
    private static Vector2 CentredOn(Rect area, float artW, float artH, float k)
    {
        // Wells are measured from the picture's top-left with Y down; the result is from the
        // picture's centre with Y up. Example: a 300x240 picture and the well (212, 32, 21, 20)
        // give x = 212 + 10.5 - 150 = 72.5 and y = 120 - 42 = 78, then both are times k.
        float x = area.x + area.width * 0.5f - artW * 0.5f;
        float y = artH * 0.5f - (area.y + area.height * 0.5f);
        return new Vector2(x * k, y * k);
    }

    private static void SetIfChanged(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
        Vector2 sizeDelta, Vector2 anchoredPosition)
    {
        // Each property is written only when it differs, so an unchanged layout is not marked
        // dirty and rebuilt every frame.
        if (rt.anchorMin != anchorMin)
        {
            rt.anchorMin = anchorMin;
        }

        if (rt.anchorMax != anchorMax)
        {
            rt.anchorMax = anchorMax;
        }

        if (rt.pivot != pivot)
        {
            rt.pivot = pivot;
        }

        if (rt.sizeDelta != sizeDelta)
        {
            rt.sizeDelta = sizeDelta;
        }

        if (rt.anchoredPosition != anchoredPosition)
        {
            rt.anchoredPosition = anchoredPosition;
        }
    }

    private static bool AzuEpiLoaded()
    {
        if (!_azuEpiLoaded.HasValue)
        {
            // Asked once and cached for the session; a plugin loaded later is not seen.
            _azuEpiLoaded = Chainloader.PluginInfos.ContainsKey(AzuEpiGuid);
        }

        return _azuEpiLoaded.Value;
    }

    /// <summary>
    /// The well's own rectangle (x, y from the top-left, width, height) must stand on the
    /// picture.
    /// </summary>
    private static bool InsidePicture(int[]? r, int width, int height)
    {
        // Needs exactly four numbers, a positive size and no part past the picture's edges.
        // Example: (212, 32, 21, 20) needs width ≥ 233 and height ≥ 52.
        return r != null && r.Length == 4 && r[2] > 0 && r[3] > 0 && r[0] >= 0 && r[1] >= 0 &&
               r[0] + r[2] <= width && r[1] + r[3] <= height;
    }

    private static Rect Area(int[] r)
    {
        return new Rect(r[0], r[1], r[2], r[3]);
    }

    private sealed class Saved
    {
        public RectTransform? Preview;
        public Vector2 PreviewSizeDelta;
        public Vector2 PreviewAnchoredPosition;
        public RectTransform? Figure;
        public Vector2 FigureSizeDelta;
        public Vector2 FigureAnchoredPosition;
        public Vector2 FigurePivot;
        public Vector2 FigureAnchorMin;
        public Vector2 FigureAnchorMax;
        public float FigureAspect;
        public RectTransform? Name;
        public Vector2 NameAnchorMin;
        public Vector2 NameAnchorMax;
        public Vector2 NamePivot;
        public Vector2 NameAnchoredPosition;
        public Image? Frame;
        public TMP_Text? NameText;
        public TextMeshProUGUI? Title;
        public TextAlignmentOptions NameAlignment;
        public Transform? Root;
        public RectTransform? PlayerBkg;
        public float NextSlotSearch;
        public Vector2 PreviewAnchorMin;
        public Vector2 PreviewAnchorMax;
        public Vector2 PreviewPivot;
        public string? InkText;
        public float InkSize;
        public float InkCentre;
        public Vector2 NameSizeDelta;
        public bool NameAutoSize;
        public float NameFontMin;
        public float NameFontMax;
        public float NameFontSize;
        public TextWrappingModes NameWrap;
        public readonly List<HeldSlot> Slots = new List<HeldSlot>();
    }

    private sealed class HeldSlot
    {
        public string? Name;
        public RectTransform? Rect;
        public Vector2 AnchorMin;
        public Vector2 AnchorMax;
        public Vector2 Pivot;
        public Vector2 AnchoredPosition;
        public Vector3 LocalScale;
        public bool BindingWasActive;
        public int SiblingIndex;
        public bool IsExtra;
    }
}
