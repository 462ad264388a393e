// Stand-in for the game's Player, the local player's character (Valheim is not available here).
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public string m_playerName = "Stranger";
    public long m_playerID;
    /// <summary>Per-character data that mods keep; saved with the character by the host.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The game's "unique keys" with values (e.g. "invrows"); saved with the character by the host.</summary>
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    public float m_maxCarryWeight = 300f;
    public bool m_isLoading;
    public bool m_teleporting;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;

    /// <summary>The player reads game input only while no chat, console, text dialog or menu takes it.</summary>
    public bool TakeInput()
    {
        return !(Chat.instance != null && Chat.instance.HasFocus())
               && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput() && !Menu.IsVisible();
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFront);
        else System.Console.Out.WriteLine("[MessageHud] " + type + ": " + msg);
    }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);
    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeyValues[key] = value;
    public bool RemoveUniqueKeyValue(string key) => m_uniqueKeyValues.Remove(key);

    /// <summary>After the inventory is loaded: wears again every item saved as equipped.</summary>
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    /// <summary>Sets the bag to `rows` rows (kept as the unique key "invrows") and drops what no longer fits.</summary>
    public void SetInventorySize(int rows)
    {
        rows = Mathf.Clamp(rows, 0, 9);
        m_inventory.SetHeight(rows);
        AddUniqueKeyValue("invrows", rows.ToString());
        if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(rows);
        DropInvalidItems();
    }

    /// <summary>Cancels a pending equip or unequip of the item; equipping is instant here.</summary>
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    public float GetMaxCarryWeight()
    {
        float max = m_maxCarryWeight;
        foreach (StatusEffect se in m_seman.GetStatusEffects()) max += se.m_addMaxCarryWeight;
        return max;
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    public float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (ItemDrop.ItemData item in Equipped()) m += item.m_shared.m_movementModifier;
        return m;
    }

    public float GetEquipmentEitrRegenModifier()
    {
        float m = 0f;
        foreach (ItemDrop.ItemData item in Equipped()) m += item.m_shared.m_eitrRegenModifier;
        return m;
    }
}
