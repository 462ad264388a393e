// Stand-in for the game's Hud: health/stamina/eitr/adrenaline bars, status effects and the HUD's other panels (Valheim is not available here).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud m_instance;
    public static Hud instance => m_instance;
    public static bool m_userHidden;

    public GameObject m_rootObject;
    public RectTransform m_healthBarRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public GuiBar m_healthBarFast;
    public GuiBar m_staminaBar2Fast;
    public GuiBar m_eitrBarFast;
    public GuiBar m_adrenalineBarFast;
    public TMP_Text m_healthText;
    public RectTransform m_statusEffectListRoot;
    public GameObject m_buildHud;
    public GameObject m_shipHudRoot;
    public GameObject m_mountPanel;
    public Image m_crosshair;
    public RectTransform m_hotKeyBar;
    public RectTransform m_eventBar;
    public RectTransform m_gpRoot;
    public RectTransform m_actionBarRoot;
    /// <summary>One entry per shown status effect: a child of the list root with "Icon", "Name" and "TimeText".</summary>
    public List<RectTransform> m_statusEffects = new List<RectTransform>();

    public virtual void Awake()
    {
        m_instance = this;
        RectTransform root = UiBuild.Rect("hudroot", transform, 0f, 0f, 1920f, 1080f);
        m_rootObject = root.gameObject;
        m_healthBarRoot = Bar("healthpanel", root, -860f, -480f, out m_healthBarFast);
        m_healthText = UiBuild.Text("HealthText", m_healthBarRoot, "25", 60f, 24f);
        m_staminaBar2Root = Bar("staminapanel", root, 0f, -430f, out m_staminaBar2Fast);
        m_eitrBarRoot = Bar("eitrpanel", root, 0f, -460f, out m_eitrBarFast);
        m_adrenalineBarRoot = Bar("adrenalinepanel", root, 0f, -490f, out m_adrenalineBarFast);
        m_statusEffectListRoot = UiBuild.Rect("StatusEffects", root, 820f, 400f, 200f, 400f);
        m_hotKeyBar = UiBuild.Rect("HotKeyBar", root, -700f, 480f, 560f, 70f);
        m_crosshair = UiBuild.Image("crosshair", root, 16f, 16f);
        m_gpRoot = UiBuild.Rect("GuardianPower", root, -880f, -380f, 64f, 64f);
        m_eventBar = UiBuild.Rect("EventBar", root, 0f, 450f, 400f, 40f);
        m_actionBarRoot = UiBuild.Rect("action_progress", root, 0f, -200f, 300f, 20f);
        m_buildHud = UiBuild.Rect("BuildHud", root, 0f, 0f, 1920f, 1080f).gameObject;
        m_shipHudRoot = UiBuild.Rect("ShipHud", root, 0f, -300f, 300f, 200f).gameObject;
        m_mountPanel = UiBuild.Rect("MountHud", root, 0f, -300f, 300f, 100f).gameObject;
        m_buildHud.SetActive(false);
        m_shipHudRoot.SetActive(false);
        m_mountPanel.SetActive(false);
    }

    private static RectTransform Bar(string name, RectTransform parent, float x, float y, out GuiBar bar)
    {
        RectTransform panel = UiBuild.Rect(name, parent, x, y, 200f, 24f);
        RectTransform barRoot = UiBuild.Rect("bar", panel, 0f, 0f, 200f, 20f);
        barRoot.anchorMin = barRoot.anchorMax = barRoot.pivot = new Vector2(0f, 0.5f);
        RectTransform fill = UiBuild.Image("bar", barRoot, 200f, 20f).rectTransform;
        fill.anchorMin = fill.anchorMax = fill.pivot = new Vector2(0f, 0.5f);
        bar = barRoot.gameObject.AddComponent<GuiBar>();
        bar.m_bar = fill;
        bar.m_width = 200f;
        return panel;
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsUserHidden() => m_userHidden;

    public virtual void Update()
    {
        m_rootObject.SetActive(!m_userHidden);
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateHealth(player);
        UpdateStamina(player);
        UpdateEitr(player);
        UpdateAdrenaline(player);
        UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
    }

    private void UpdateHealth(Player player)
    {
        SetHealthBarSize(player.GetMaxHealth() / 25f * 138f);
        m_healthBarFast.SetMaxValue(player.GetMaxHealth());
        m_healthBarFast.SetValue(player.GetHealth());
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    private void UpdateStamina(Player player)
    {
        SetStaminaBarSize(player.GetMaxStamina() / 25f * 138f);
        m_staminaBar2Fast.SetMaxValue(player.GetMaxStamina());
        m_staminaBar2Fast.SetValue(player.GetStamina());
    }

    private void UpdateEitr(Player player)
    {
        m_eitrBarRoot.gameObject.SetActive(player.GetMaxEitr() > 0f);
        SetEitrBarSize(player.GetMaxEitr() / 25f * 138f);
        m_eitrBarFast.SetMaxValue(player.GetMaxEitr());
        m_eitrBarFast.SetValue(player.GetEitr());
    }

    private void UpdateAdrenaline(Player player)
    {
        m_adrenalineBarRoot.gameObject.SetActive(player.GetMaxAdrenaline() > 0f);
        SetAdrenalineBarSize(player.GetMaxAdrenaline() / 25f * 138f);
        m_adrenalineBarFast.SetMaxValue(player.GetMaxAdrenaline());
        m_adrenalineBarFast.SetValue(player.GetAdrenaline());
    }

    // Each bar's length (pixels) set on its panel and its fill bar.
    public void SetHealthBarSize(float size) => SizeBar(m_healthBarRoot, m_healthBarFast, size);
    public void SetStaminaBarSize(float size) => SizeBar(m_staminaBar2Root, m_staminaBar2Fast, size);
    public void SetEitrBarSize(float size) => SizeBar(m_eitrBarRoot, m_eitrBarFast, size);
    public void SetAdrenalineBarSize(float size) => SizeBar(m_adrenalineBarRoot, m_adrenalineBarFast, size);

    private static void SizeBar(RectTransform root, GuiBar bar, float size)
    {
        root.sizeDelta = new Vector2(size, root.sizeDelta.y);
        RectTransform barRoot = (RectTransform)bar.transform;
        barRoot.sizeDelta = new Vector2(size, barRoot.sizeDelta.y);
        bar.SetWidth(size);
    }

    /// <summary>Keeps one list entry per status effect, in order, each with its icon, name and time left;
    /// when the number of effects changes the entries are all built anew.</summary>
    public void UpdateStatusEffects(List<StatusEffect> effects)
    {
        if (m_statusEffects.Count != effects.Count)
        {
            foreach (RectTransform old in m_statusEffects) DestroyImmediate(old.gameObject);
            m_statusEffects.Clear();
        }
        while (m_statusEffects.Count < effects.Count)
        {
            RectTransform entry = UiBuild.Rect("StatusEffect", m_statusEffectListRoot, 0f, -m_statusEffects.Count * 70f, 200f, 64f);
            UiBuild.Image("Icon", entry, 48f, 48f);
            // The game writes the name vertically beside the icon, reading bottom to top.
            UiBuild.Text("Name", entry, "", 150f, 24f).rectTransform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            UiBuild.Text("TimeText", entry, "", 60f, 24f);
            m_statusEffects.Add(entry);
        }
        for (int i = 0; i < effects.Count; i++)
        {
            StatusEffect se = effects[i];
            RectTransform entry = m_statusEffects[i];
            Image icon = entry.Find("Icon").GetComponent<Image>();
            icon.sprite = se.m_icon;
            string name = Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
            entry.Find("Name").GetComponent<TMP_Text>().text = name;
            float left = se.m_ttl > 0f ? se.m_ttl - se.m_time : 0f;
            entry.Find("TimeText").GetComponent<TMP_Text>().text = left > 0f ? Mathf.CeilToInt(left) + "s" : "";
        }
    }
}
