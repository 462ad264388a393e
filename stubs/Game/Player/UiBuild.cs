// Stand-in for the game's UI prefabs: builds the child objects of the stand-in windows (Valheim is not available here).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class UiBuild
{
    private static Sprite s_panel;

    /// <summary>A child with a RectTransform, placed at a position and size (anchored to its parent's centre).</summary>
    public static RectTransform Rect(string name, Transform parent, float x = 0f, float y = 0f, float w = 100f, float h = 100f)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        if (parent != null) rt.SetParent(parent, false);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    public static Image Image(string name, Transform parent, float w = 100f, float h = 100f, Sprite sprite = null)
    {
        Image img = Rect(name, parent, 0f, 0f, w, h).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        return img;
    }

    public static TextMeshProUGUI Text(string name, Transform parent, string text, float w = 100f, float h = 24f)
    {
        TextMeshProUGUI t = Rect(name, parent, 0f, 0f, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>A wooden panel background like the game's ("woodpanel_..." sprite), stretched over the parent.</summary>
    public static Image Panel(Transform parent)
    {
        if (s_panel == null)
        {
            Texture2D tex = new Texture2D(4, 4);
            s_panel = Sprite.Create(tex, new UnityEngine.Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            s_panel.name = "woodpanel_settings";
        }
        Image bkg = Image("Bkg", parent, 0f, 0f, s_panel);
        RectTransform rt = bkg.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.SetAsFirstSibling();
        return bkg;
    }
}
