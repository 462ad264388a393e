// Loads the stand-ins for the other mods VikingOS binds to (see the files beside this one), as BepInEx would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

public static partial class ModStandIns
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ModStandIns");

    /// <summary>The mods by the names `--mods` takes (with a few aliases).</summary>
    private static readonly Dictionary<string, Type> Mods = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
    {
        ["ixtalix"] = typeof(IxtaLixOnline.IxtaLixOnlinePlugin),
        ["ixtalixonline"] = typeof(IxtaLixOnline.IxtaLixOnlinePlugin),
        ["azuepi"] = typeof(AzuExtendedPlayerInventory.AzuEpiPlugin),
        ["azuextendedplayerinventory"] = typeof(AzuExtendedPlayerInventory.AzuEpiPlugin),
        ["kgchat"] = typeof(Marketplace.MarketplacePlugin),
        ["kg"] = typeof(Marketplace.MarketplacePlugin),
        ["marketplace"] = typeof(Marketplace.MarketplacePlugin),
        ["jewelcrafting"] = typeof(Jewelcrafting.JewelcraftingPlugin),
        ["jc"] = typeof(Jewelcrafting.JewelcraftingPlugin),
        ["backpacks"] = typeof(Backpacks.BackpacksPlugin),
        ["bp"] = typeof(Backpacks.BackpacksPlugin),
        ["bowsbeforehoes"] = typeof(BowsBeforeHoes.BowsBeforeHoesPlugin),
        ["bbh"] = typeof(BowsBeforeHoes.BowsBeforeHoesPlugin),
        ["bettercontinents"] = typeof(BetterContinents.BetterContinentsPlugin),
        ["bc"] = typeof(BetterContinents.BetterContinentsPlugin),
        ["slotsexample"] = Type.GetType("SlotsExample.SlotsExamplePlugin, SlotsExample"),   // an example caller of VikingSlots, its own assembly
    };

    private static readonly List<ModItem> Items = new List<ModItem>();
    private static Harmony _harmony;
    private static GameObject _prefabs;

    /// <summary>Starts one mod: its plug-in component on a GameObject of its own, listed in Chainloader.PluginInfos.
    /// False for a name no stand-in answers to. Loading a mod twice is a no-op.</summary>
    public static bool Load(string name)
    {
        if (name == null || !Mods.TryGetValue(name.Trim(), out Type type))
        {
            Log.LogWarning("no stand-in mod called \"" + name + "\"; known: ixtalix, azuepi, kgchat, jewelcrafting, backpacks, bowsbeforehoes, bettercontinents, slotsexample");
            return false;
        }
        BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
        if (Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo known) && known.Instance != null && known.Instance.GetType() == type) return true;
        var go = new GameObject(meta.Name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var plugin = (BaseUnityPlugin)go.AddComponent(type);
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin, Location = Path.Combine(Paths.PluginPath, meta.Name + ".dll") };
        Log.LogInfo("loaded " + meta.Name + " " + meta.Version + " (" + meta.GUID + ")");
        return true;
    }

    /// <summary>The host's `talk &lt;npc&gt;`: speaks with an IxtaLixOnline NPC, which opens its quest dialog.</summary>
    public static bool Talk(string npc)
    {
        if (!Chainloader.PluginInfos.ContainsKey(IxtaLixOnline.IxtaLixOnlinePlugin.Guid))
        {
            Log.LogWarning("nobody to talk to: IxtaLixOnline is not loaded (--mods ixtalix)");
            return false;
        }
        return IxtaLixOnline.IxtalixQuests.Talk(npc);
    }

    /// <summary>A mod's own items: put into ObjectDB now if it exists, and into every ObjectDB that wakes later
    /// (as the mods patch ObjectDB.Awake).</summary>
    internal static void AddItems(params ModItem[] items)
    {
        Items.AddRange(items);
        if (_harmony == null)
        {
            _harmony = new Harmony("stubs.ModStandIns");
            _harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)),
                postfix: new HarmonyMethod(typeof(ModStandIns), nameof(ObjectDBAwakePostfix)));
        }
        if (ObjectDB.instance != null) Stock(ObjectDB.instance);
    }

    private static void ObjectDBAwakePostfix(ObjectDB __instance) => Stock(__instance);

    /// <summary>A mod's own equipment slot beside the game's (Jewelcrafting's neck and finger, BowsBeforeHoes' quiver),
    /// as those mods patch Humanoid: an item the slot takes is worn there, one at a time, and counts as equipped.</summary>
    internal static void AddSlot(Func<ItemDrop.ItemData, bool> takes)
    {
        if (OwnSlots.Count == 0)
        {
            var harmony = new Harmony("stubs.ModStandIns.slots");
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)), prefix: new HarmonyMethod(typeof(ModStandIns), nameof(EquipPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem)), prefix: new HarmonyMethod(typeof(ModStandIns), nameof(UnequipPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsItemEquiped)), postfix: new HarmonyMethod(typeof(ModStandIns), nameof(IsEquipedPostfix)));
        }
        OwnSlots.Add(new OwnSlot { Takes = takes });
    }

    private sealed class OwnSlot { public Func<ItemDrop.ItemData, bool> Takes; public ItemDrop.ItemData Worn; }
    private static readonly List<OwnSlot> OwnSlots = new List<OwnSlot>();

    private static bool EquipPrefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
    {
        OwnSlot slot = item == null ? null : OwnSlots.Find(s => s.Takes(item));
        if (slot == null || __instance.IsItemEquiped(item) || !__instance.GetInventory().ContainsItem(item)) return true;
        if (slot.Worn != null) __instance.UnequipItem(slot.Worn, false);
        slot.Worn = item;
        item.m_equipped = true;
        __instance.SetupEquipment();
        if (triggerEquipEffects) __instance.TriggerEquipEffect(item);
        __result = true;
        return false;
    }

    private static bool UnequipPrefix(Humanoid __instance, ItemDrop.ItemData item)
    {
        OwnSlot slot = item == null ? null : OwnSlots.Find(s => s.Worn == item);
        if (slot == null) return true;
        slot.Worn = null;
        item.m_equipped = false;
        __instance.SetupEquipment();
        return false;
    }

    private static void IsEquipedPostfix(ItemDrop.ItemData item, ref bool __result) => __result |= item != null && OwnSlots.Exists(s => s.Worn == item);

    private static void Stock(ObjectDB db)
    {
        if (_prefabs == null)
        {
            _prefabs = new GameObject("ModPrefabs");
            _prefabs.SetActive(false);
        }
        foreach (ModItem def in Items)
        {
            if (db.GetItemPrefab(def.Prefab) != null) continue;
            var go = new GameObject(def.Prefab);
            go.transform.SetParent(_prefabs.transform, false);
            ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
            data.m_dropPrefab = go;
            data.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = def.Token, m_description = def.Display, m_itemType = def.Type, m_weight = def.Weight, m_maxStackSize = def.Stack,
                m_icons = new[] { BlankIcon(def.Prefab) },
            };
            Localization.instance.AddWord(def.Token, def.Display);
            db.m_items.Add(go);
        }
    }

    private static readonly Texture2D Blank = new Texture2D(64, 64);

    /// <summary>Every item's icon (host/items.json's and the mods'): a blank placeholder sprite named as the item.</summary>
    public static Sprite BlankIcon(string prefab)
    {
        Sprite icon = Sprite.Create(Blank, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        icon.name = prefab;
        return icon;
    }
}

/// <summary>One item a stand-in mod adds to ObjectDB.</summary>
public sealed partial class ModItem
{
    public string Prefab, Token, Display;
    public ItemDrop.ItemData.ItemType Type;
    public float Weight;
    public int Stack;

    public ModItem(string prefab, string token, string display, ItemDrop.ItemData.ItemType type, float weight = 1f, int stack = 1)
    {
        Prefab = prefab; Token = token; Display = display; Type = type; Weight = weight; Stack = stack;
    }
}
