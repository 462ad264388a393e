using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.HallOfArms;

// The page host: a tab opens its page inside the panel's page host, with a
// title and a close button. Exactly one page at a time; opening the same
// page again closes it, opening another closes the current one first.
internal static class HallPage
{
    private static string? _id;
    private static RectTransform? _root;
    private static System.Action? _refresh;

    public static bool IsOpen(string id) => _id == id && _root != null;

    // Returns the page body to fill, or null when the page was closed or
    // there is no host to open it in. The refresh is remembered and run
    // through Refresh.
    public static RectTransform? Open(string id, string title, System.Action refresh)
    {
        // Same id twice works as a toggle: the second call closes the page and returns null, and
        // callers must then build nothing.
        if (IsOpen(id))
        {
            Close();
            return null;
        }

        // Any other page is torn down first, so only one page root ever exists under the host.
        Close();
        var host = HallOfArmsPanel.PageHost;
        if (host == null)
        {
            // Shown when there is no host, before any object is created, so no page state is left
            // over.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Open your inventory or the Hall of Arms (P) first");
            return null;
        }

        _root = Rect("VikingOS page", host);
        Stretch(_root, 0f);
        var backdrop = _root.gameObject.AddComponent<Image>();
        // On the leather build the backdrop has no sprite and is tinted parchment; otherwise the
        // panel art keeps a white tint.
        backdrop.sprite = HallOfArmsPanel.Leather ? null : NorseArt.Panel();
        backdrop.type = Image.Type.Sliced;
        backdrop.color = HallOfArmsPanel.Leather
            ? new Color(0.91f, 0.85f, 0.7f, 0.97f)
            : new Color(1f, 1f, 1f, 0.97f);
        // The backdrop catches clicks so they do not fall through to the panel under the page.
        backdrop.raycastTarget = true;
        Text(_root, 16f, 12f, -64f, 26f, 19f, TextAlignmentOptions.Left,
            Ink(true), title.ToUpperInvariant()).characterSpacing = 6f;
        // A negative x anchors the close button to the top-right corner, 46 units in from the
        // right edge.
        Button(_root, -46f, 10f, 30f, 26f, "x", Close);

        var body = Rect("VikingOS page body", _root);
        Stretch(body, 0f);
        body.offsetMin = new Vector2(16f, 14f);
        // The body sits 46 units below the top so the title and close button stay clear of it.
        body.offsetMax = new Vector2(-16f, -46f);

        _id = id;
        _refresh = refresh;
        // Page state is set before the first refresh, so a refresh that throws closes this page
        // through Close.
        Refresh();
        return body;
    }

    public static void Close()
    {
        if (_root != null)
        {
            // Destroy runs at the end of the frame; the fields are cleared at once, so IsOpen
            // turns false right away.
            UnityEngine.Object.Destroy(_root.gameObject);
        }

        _root = null;
        _id = null;
        _refresh = null;
    }

    // Re-run the open page's refresh; a failing page is closed.
    public static void Refresh()
    {
        if (_root == null)
        {
            // The root can be destroyed along with the host, which leaves a stale id; clearing it
            // keeps IsOpen and reopening consistent.
            _id = null;
            return;
        }
        try
        {
            _refresh?.Invoke();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Hall of Arms: the " + _id + " page failed (closed). " + ex);
            Close();
        }
    }

    // Themed ink for pages: gold/bone normally, wood brown on the leather build.
    public static Color Ink(bool strong) => HallOfArmsPanel.Leather
        ? (strong ? new Color(0.23f, 0.16f, 0.09f) : new Color(0.38f, 0.28f, 0.18f))
        : (strong ? NorseArt.Gold : NorseArt.Bone);

    public static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var r = (RectTransform)go.transform;
        r.SetParent(parent, false);
        return r;
    }

    // Absolute placement: (x,y) is the top-left offset (negative x
    // counts in from the right edge), (w,h) the size.
    public static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        // A negative x anchors to the top-right, so for example x = -46 places the left edge 46
        // units in from the right side.
        rt.anchorMin = rt.anchorMax = new Vector2(x < 0f ? 1f : 0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    public static void Stretch(RectTransform rt, float inset)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }

    public static TextMeshProUGUI Text(Transform parent, float x, float y, float w, float h,
        float size, TextAlignmentOptions align, Color color, string text)
    {
        var rt = Rect("VikingOS text", parent);
        // Any width of zero or less means full width. Example: x = 16, w = -64 gives sizeDelta.x =
        // -80, leaving 16 on the left and 64 on the right.
        if (w <= 0f)
        {
            // full width: anchor both sides so sizeDelta.x is the inset
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w - x, h);
        }
        else
        {
            Place(rt, x, y, w, h);
        }

        var tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
        if (HallOfArmsPanel.Font != null)
        {
            tmp.font = HallOfArmsPanel.Font;
        }
        if (HallOfArmsPanel.FontMaterial != null)
        {
            tmp.fontSharedMaterial = HallOfArmsPanel.FontMaterial;
        }
        tmp.fontSize = size;
        tmp.alignment = align;
        tmp.color = color;
        tmp.raycastTarget = false;
        tmp.richText = true;
        tmp.textWrappingMode = TextWrappingModes.Normal;
        tmp.text = text;
        return tmp;
    }

    // A socket frame with an item image in it; the image starts disabled.
    public static Image Icon(Transform parent, float x, float y, float size)
    {
        var rt = Rect("VikingOS icon", parent);
        Place(rt, x, y, size, size);
        var frame = rt.gameObject.AddComponent<Image>();
        frame.sprite = NorseArt.Socket();
        frame.type = Image.Type.Sliced;
        frame.raycastTarget = false;

        var itemRt = Rect("VikingOS icon item", rt);
        // The item image is inset by 12% of the socket on each side; a 40-unit socket leaves a
        // 30.4-unit image.
        Stretch(itemRt, size * 0.12f);
        var icon = itemRt.gameObject.AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        icon.enabled = false;
        return icon;
    }

    // A labelled button in the page's theme.
    public static Button Button(Transform parent, float x, float y, float w, float h,
        string label, Action onClick)
    {
        var rt = Rect("VikingOS button " + label, parent);
        Place(rt, x, y, w, h);

        var frame = rt.gameObject.AddComponent<Image>();
        frame.sprite = HallOfArmsPanel.Leather ? null : NorseArt.Socket();
        frame.type = Image.Type.Sliced;
        frame.color = HallOfArmsPanel.Leather ? new Color(0.38f, 0.25f, 0.14f, 1f) : Color.white;

        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = frame;
        button.onClick.AddListener(() => onClick());

        // The label is 55% of the button height, capped at 14; a 24-high button gets 13.2.
        var text = Text(rt, 0f, 0f, w, h, Mathf.Min(14f, h * 0.55f),
            TextAlignmentOptions.Center,
            HallOfArmsPanel.Leather ? new Color(0.95f, 0.9f, 0.78f) : NorseArt.Bone,
            label);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return button;
    }
}
