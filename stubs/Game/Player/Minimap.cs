// Stand-in for the game's Minimap: small and large map views and the map pins (Valheim is not available here).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }

    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public bool m_checked;
        public bool m_shouldDelete;
    }

    public static Minimap m_instance;
    public static Minimap instance => m_instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public Texture2D m_mapTexture;
    public MapMode m_mode = MapMode.None;
    public List<PinData> m_pins = new List<PinData>();
    public bool[] m_visibleIconTypes;
    public float m_sharedMapDataFade = 1f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float SmallZoom = 0.1f;
    public float m_largeZoom = 0.1f;
    public bool m_inTextInput;

    public virtual void Awake()
    {
        m_instance = this;
        m_visibleIconTypes = new bool[System.Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);

        RectTransform small = UiBuild.Rect("small", transform, 820f, 400f, 200f, 200f);
        m_smallRoot = small.gameObject;
        small.gameObject.AddComponent<Image>();
        // The map fills its root, 5 px in, and draws the map texture through a material of its own, as in the game.
        RectTransform smallMap = UiBuild.Rect("map", small, 0f, 0f, -10f, -10f);
        smallMap.anchorMin = Vector2.zero;
        smallMap.anchorMax = Vector2.one;
        m_mapImageSmall = smallMap.gameObject.AddComponent<RawImage>();
        m_mapImageSmall.texture = m_mapTexture;
        m_mapImageSmall.material = new Material((Shader)null) { name = "mapsmall", mainTexture = m_mapTexture };

        RectTransform large = UiBuild.Rect("large", transform, 0f, 0f, 1400f, 900f);
        m_largeRoot = large.gameObject;
        m_mapImageLarge = UiBuild.Rect("map", large, 0f, 0f, 1380f, 880f).gameObject.AddComponent<RawImage>();
        m_mapImageLarge.texture = m_mapTexture;
        m_mapImageLarge.material = new Material((Shader)null) { name = "maplarge", mainTexture = m_mapTexture };

        // Under the HUD, as in the game, when the HUD is already there.
        if (transform.parent == null && Hud.instance != null) transform.SetParent(Hud.instance.m_rootObject.transform, false);
        SetMapMode(MapMode.Small);
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsOpen() => m_instance != null && m_instance.m_mode == MapMode.Large;

    public static bool InTextInput() => m_instance != null && m_instance.m_inTextInput;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_pins.RemoveAll(p => p.m_shouldDelete);
        UpdateMap(player, Time.deltaTime, player.TakeInput());
    }

    /// <summary>Redraws the map views around the player; the picture itself is the host's texture.</summary>
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        // This only clamps the two zoom levels into range. The game's version also pans and zooms
        // on input, reveals explored ground and moves the pins, while here the views never change.
        SmallZoom = Mathf.Clamp(SmallZoom, m_minZoom, m_maxZoom);
        m_largeZoom = Mathf.Clamp(m_largeZoom, m_minZoom, m_maxZoom);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData
        {
            m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save)
    {
        foreach (PinData pin in m_pins)
            if (pin.m_name == name && pin.m_type == type && pin.m_save == save && Vector3.Distance(pin.m_pos, pos) < 1f)
                return true;
        return false;
    }
}
