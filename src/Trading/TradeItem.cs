/*
 * Copies an inventory item's fields into a plain serializable record and rebuilds a game item from
 * that record. From captures a live ItemData. Write and Read move lists of records through a
 * ZPackage with a leading version and count and a fixed field order. Rebuild clones the named
 * prefab's item data and applies the stored fields, flooring and clamping the ones that bound or
 * index the item. DisplayName and Icon each rebuild the item on every call to read its shared
 * data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace VelriRen.Trading
{
    /// <summary>
    /// One item as it travels between client and server: captured from the
    /// live inventory, carried to the server for escrow, and rebuilt for the
    /// other player when the trade completes.
    /// </summary>
    [Serializable]
    internal sealed class TradeItem
    {
        /// <summary>
        /// Read returns null for any package whose first int differs, so a change to the field
        /// order needs a new value.
        /// </summary>
        private const int PayloadVersion = 1;

        /// <summary>
        /// Empty when the item had no drop prefab, which Rebuild treats as unknown.
        /// </summary>
        [JsonProperty("prefab")] public string PrefabName = string.Empty;
        [JsonProperty("stack")] public int Stack = 1;
        [JsonProperty("quality")] public int Quality = 1;
        [JsonProperty("variant")] public int Variant;
        [JsonProperty("durability")] public float Durability;
        [JsonProperty("crafterId")] public long CrafterID;
        [JsonProperty("crafterName")] public string CrafterName = string.Empty;
        [JsonProperty("worldLevel")] public int WorldLevel;
        [JsonProperty("pickedUp")] public bool PickedUp;
        /// <summary>
        /// Copied entry by entry in From and Rebuild.
        /// </summary>
        [JsonProperty("custom")] public Dictionary<string, string> CustomData = new Dictionary<string, string>();

        public static TradeItem From(ItemDrop.ItemData item, int stack)
        {
            // Stack is floored at 1, so a zero or negative amount still records one item.
            var t = new TradeItem
            {
                PrefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty,
                Stack = Mathf.Max(1, stack),
                Quality = item.m_quality,
                Variant = item.m_variant,
                Durability = item.m_durability,
                CrafterID = item.m_crafterID,
                CrafterName = item.m_crafterName ?? string.Empty,
                WorldLevel = item.m_worldLevel,
                PickedUp = item.m_pickedUp
            };
            if (item.m_customData != null)
            {
                // Entries are copied, not shared with the inventory item's dictionary.
                foreach (var kv in item.m_customData) t.CustomData[kv.Key] = kv.Value;
            }
            return t;
        }

        /// <summary>Rebuildable item for this client's inventory. Null if the
        /// prefab is unknown here. The rebuilt item's <c>m_dropPrefab</c> is
        /// set to the prefab it was cloned from, since much of ItemData
        /// dereferences it.
        /// </summary>
        public ItemDrop.ItemData Rebuild()
        {
            // Nothing can be rebuilt without a prefab name or while ObjectDB.instance is unset.
            if (string.IsNullOrEmpty(PrefabName) || ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(PrefabName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An item without shared data cannot be rebuilt, and callers get null.
            if (drop == null || drop.m_itemData?.m_shared == null) return null;
            // The fields below are set on the value Clone returns, not on drop.m_itemData itself.
            var item = drop.m_itemData.Clone();
            item.m_stack = Mathf.Max(1, Stack);
            // Floors quality at 1, matching the clamp Read applies.
            item.m_quality = Mathf.Max(1, Quality);
            item.m_variant = ClampVariant(Variant, item.m_shared);
            item.m_durability = Durability;
            item.m_crafterID = CrafterID;
            item.m_crafterName = CrafterName ?? string.Empty;
            item.m_pickedUp = PickedUp;
            item.m_dropPrefab = prefab;
            item.m_worldLevel = WorldLevel;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Clears whatever custom data the clone carried, so only the record's entries remain.
            item.m_customData.Clear();
            if (CustomData != null) foreach (var kv in CustomData) item.m_customData[kv.Key] = kv.Value;
            return item;
        }

        // The variant indexes the item's icon array, and a TradeItem.Variant
        // taken off the wire - every field in this class is
        // attacker-controlled - may lie outside it: validate, never trust.
        private static int ClampVariant(int variant, ItemDrop.ItemData.SharedData shared)
        {
            int count = shared.m_icons != null ? shared.m_icons.Length : 0;
            // Example: with 3 icons, variant 5 becomes 2 and -1 becomes 0. With no icons the
            // variant is always 0.
            return count > 0 ? Mathf.Clamp(variant, 0, count - 1) : 0;
        }

        /// <summary>One line on a trade card - name, quality and amount.</summary>
        public string DisplayName()
        {
            // Rebuilt on every call, so an unknown prefab shows the raw name.
            var item = Rebuild();
            if (item?.m_shared == null) return PrefabName + "  (unknown here)";
            string name = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;
            // Example: Quality 3 and Stack 20 give "Name  ★3  ×20"; quality 1 and stack 1 add
            // nothing.
            if (Quality > 1) name += $"  ★{Quality}";
            if (Stack > 1) name += $"  ×{Stack}";
            return name;
        }

        /// <summary>The item's icon, for a trade card. Null when unknown.</summary>
        public Sprite Icon()
        {
            // Null whenever Rebuild fails.
            return Rebuild()?.GetIcon();
        }

        // --- Compact wire format (deposit / query reply / delivery) -------
        //
        // Hand-rolled on a ZPackage, field by field, so the format is owned
        // entirely by this mod.

        public static ZPackage Write(List<TradeItem> items)
        {
            var pkg = new ZPackage();
            pkg.Write(PayloadVersion);
            // A null list is written as count 0, which Read turns into an empty list.
            pkg.Write(items == null ? 0 : items.Count);
            if (items == null) return pkg;
            foreach (var item in items)
            {
                // Field order here must match the order Read uses, one for one.
                pkg.Write(item.PrefabName ?? string.Empty);
                pkg.Write(item.Stack);
                pkg.Write(item.Quality);
                pkg.Write(item.Variant);
                pkg.Write(item.Durability);
                pkg.Write(item.CrafterID);
                pkg.Write(item.CrafterName ?? string.Empty);
                pkg.Write(item.WorldLevel);
                pkg.Write(item.PickedUp);
                // The custom-data count precedes its key/value pairs, and null keys or values go
                // out as empty strings.
                pkg.Write(item.CustomData == null ? 0 : item.CustomData.Count);
                if (item.CustomData != null)
                    foreach (var kv in item.CustomData)
                    {
                        pkg.Write(kv.Key ?? string.Empty);
                        pkg.Write(kv.Value ?? string.Empty);
                    }
            }
            // Rewinds so a reader starts at the version int.
            pkg.SetPos(0);
            return pkg;
        }

        public static List<TradeItem> Read(ZPackage pkg)
        {
            if (pkg == null) return null;
            // Any exception while reading, such as a truncated package, makes the whole read
            // return null; no partial list is returned.
            try
            {
                // A version mismatch returns null before anything else is read.
                if (pkg.ReadInt() != PayloadVersion) return null;
                int count = pkg.ReadInt();
                // A deposit is one player's offer at most; the counts come
                // off the network and are not trusted.
                if (count < 0 || count > 64) return null;
                var list = new List<TradeItem>(count);
                for (int i = 0; i < count; i++)
                {
                    var item = new TradeItem
                    {
                        PrefabName = pkg.ReadString(),
                        Stack = pkg.ReadInt(),
                        Quality = pkg.ReadInt(),
                        Variant = pkg.ReadInt(),
                        Durability = pkg.ReadSingle(),
                        CrafterID = pkg.ReadLong(),
                        CrafterName = pkg.ReadString(),
                        WorldLevel = pkg.ReadInt(),
                        PickedUp = pkg.ReadBool()
                    };
                    int customCount = pkg.ReadInt();
                    // More than 256 custom entries rejects the whole payload, not just this item.
                    if (customCount < 0 || customCount > 256) return null;
                    for (int j = 0; j < customCount; j++)
                    {
                        string k = pkg.ReadString();
                        string v = pkg.ReadString();
                        // Entries with empty keys are dropped; for a repeated key, the later value
                        // wins.
                        if (!string.IsNullOrEmpty(k)) item.CustomData[k] = v;
                    }
                    // The item comes straight off the network; clamp the
                    // numbers Rebuild() trusts so a crafted deposit cannot
                    // corrupt the receiver's inventory.
                    item.Stack = Mathf.Clamp(item.Stack, 1, 9_999);
                    item.Quality = Mathf.Clamp(item.Quality, 1, 100);
                    list.Add(item);
                }
                return list;
            }
            catch (Exception)
            {
                // A malformed package is reported as no payload rather than
                // thrown across the caller's handler.
                return null;
            }
        }
    }
}
