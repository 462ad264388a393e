// Stand-in for the game's GuiBar (a HUD fill bar) and UITooltip (Valheim is not available here).
using UnityEngine;

public partial class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width;
    public float m_value = 1f;
    public float m_maxValue = 1f;
    public Color m_originalColor = Color.white;

    public virtual void Awake()
    {
        if (m_bar == null) m_bar = transform.Find("bar") as RectTransform;
        if (m_bar != null) m_width = m_bar.sizeDelta.x;
    }

    public void SetWidth(float width)
    {
        m_width = width;
        UpdateBar();
    }

    public void SetValue(float value)
    {
        m_value = value;
        UpdateBar();
    }

    public void SetMaxValue(float max)
    {
        m_maxValue = max;
        UpdateBar();
    }

    private void UpdateBar()
    {
        if (m_bar == null) return;
        float fill = m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f;
        m_bar.sizeDelta = new Vector2(m_width * fill, m_bar.sizeDelta.y);
    }
}

public partial class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}
