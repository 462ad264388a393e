using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace VelriRen.HallOfArms
{
    /// <summary>
    /// Registers another mod's equipment as Hall of Arms slots when that mod is installed.
    /// Three adapters exist: Jewelcrafting contributes the Neck and Finger slots, Backpacks
    /// contributes the Backpack slot, and BowsBeforeHoes contributes the Quiver slot.
    /// A mod that is not installed costs nothing.
    ///
    /// The link is made by reflection into the running mod, never by a compile reference
    /// to its assembly. A binding that fails is logged and skipped, and that mod's items
    /// stay in the bag as that mod handles them.</summary>
    internal static class ModAdapters
    {
        private const int Priority = 10;
        private static bool _bound;

        /// <summary>Called from the engine's Apply before the slots are assigned.</summary>
        public static void BindOnce()
        {
            if (_bound) return;
            // The flag is set before any adapter runs, so an adapter that throws is not retried on
            // every later Apply.
            _bound = true;

            Try("Jewelcrafting", BindJewelcrafting);
            Try("Backpacks", BindBackpacks);
            Try("BowsBeforeHoes", BindBowsBeforeHoes);
        }

        private static void Try(string mod, Action bind)
        {
            try
            {
                bind();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Hall of Arms: the {mod} adapter could not bind, so {mod}'s items stay in the bag as that mod handles them (non-fatal). Reason: {e.Message}");
            }
        }

        /* -------------------------------------------------------------------------
         * Discovery. A mod is found by its BepInEx guid, and only while its
         * plugin instance is alive.
         * ------------------------------------------------------------------------- */
        private static BepInEx.PluginInfo Find(string guid)
        {
            BepInEx.PluginInfo info;
            // A guid whose plugin instance is gone is treated the same as a mod that is not
            // installed.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info?.Instance == null) return null;
            return info;
        }

        /* -------------------------------------------------------------------------
         * Jewelcrafting: neck and finger. Its own ring/necklace settings gate them.
         * ------------------------------------------------------------------------- */
        private static void BindJewelcrafting()
        {
            BepInEx.PluginInfo jc = Find("org.bepinex.plugins.jewelcrafting");
            // An absent mod returns quietly, with no warning.
            if (jc == null) return;

            /* Matched by the item name prefixes "$jc_necklace_" / "$jc_ring_". */
            ConfigEntryBase ring = Entry(jc, "7 - Other", "Ring Slot");
            ConfigEntryBase neck = Entry(jc, "7 - Other", "Necklace Slot");

            SlotRegistry.Register(new SlotDef
            {
                Key = "jc.neck",
                Label = "Neck",
                Rune = "ᚾ",                          // nauthiz
                Anatomy = Anatomy.Neck,
                Kind = SlotKind.Gear,
                Owner = "Jewelcrafting",
                PreferredCell = 8,
                Priority = Priority,
                Accepts = item => NameStarts(item, "$jc_necklace_"),
                Available = () => IsOn(neck),
            });
            SlotRegistry.Register(new SlotDef
            {
                Key = "jc.finger",
                Label = "Finger",
                Rune = "ᚱ",                          // raidho
                Anatomy = Anatomy.Finger,
                Kind = SlotKind.Gear,
                Owner = "Jewelcrafting",
                PreferredCell = 9,
                Priority = Priority,
                Accepts = item => NameStarts(item, "$jc_ring_"),
                Available = () => IsOn(ring),
            });
            Plugin.Log.LogInfo($"Hall of Arms: Jewelcrafting {jc.Metadata.Version} found; Neck and Finger slots ({(IsOn(neck) ? "neck on" : "neck off")}, {(IsOn(ring) ? "ring on" : "ring off")} in its own settings).");
        }

        /* -------------------------------------------------------------------------
         * Backpacks: the one pack slot. Accepts defers to the mod's own
         * validateBackpack.
         * ------------------------------------------------------------------------- */
        private static void BindBackpacks()
        {
            BepInEx.PluginInfo bp = Find("org.bepinex.plugins.backpacks");
            if (bp == null) return;
            MethodInfo validate = AccessTools.Method(bp.Instance.GetType(), "validateBackpack", new[] { typeof(ItemDrop.ItemData) });
            // A renamed or retyped method throws here, and Try logs it, so no slot is registered
            // with a broken test.
            if (validate == null || validate.ReturnType != typeof(bool))
                throw new MissingMethodException("Backpacks.validateBackpack(ItemData) not found");
            // This delegate shape binds only a static method taking ItemData. Anything else makes
            // CreateDelegate throw, which Try also catches.
            var test = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), validate);

            SlotRegistry.Register(new SlotDef
            {
                Key = "bp.backpack",
                Label = "Backpack",
                Rune = "ᛈ",
                Anatomy = Anatomy.Pack,
                Kind = SlotKind.Gear,
                Owner = "Backpacks",
                PreferredCell = 10,
                Priority = Priority,
                Accepts = item => item != null && test(item),
            });
            Plugin.Log.LogInfo($"Hall of Arms: Backpacks {bp.Metadata.Version} found; Backpack slot.");
        }

        /* -------------------------------------------------------------------------
         * BowsBeforeHoes: the one quiver slot. Accepts defers to the mod's own
         * IsQuiverSlot check.
         * ------------------------------------------------------------------------- */
        private static void BindBowsBeforeHoes()
        {
            BepInEx.PluginInfo bbh = Find("Azumatt.BowsBeforeHoes");
            if (bbh == null) return;
            // The type is looked up inside the running mod's own assembly, so no compile reference
            // to it is needed.
            Type functions = bbh.Instance.GetType().Assembly.GetType("BowsBeforeHoes.Util.Functions");
            MethodInfo isQuiver = functions == null ? null : AccessTools.Method(functions, "IsQuiverSlot", new[] { typeof(ItemDrop.ItemData) });
            if (isQuiver == null || isQuiver.ReturnType != typeof(bool))
                throw new MissingMethodException("BowsBeforeHoes.Util.Functions.IsQuiverSlot(ItemData) not found");
            var test = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), isQuiver);

            SlotRegistry.Register(new SlotDef
            {
                Key = "bbh.quiver",
                Label = "Quiver",
                Rune = "ᛇ",
                Anatomy = Anatomy.Quiver,
                Kind = SlotKind.Gear,
                Owner = "BowsBeforeHoes",
                PreferredCell = 11,
                Priority = Priority,
                Accepts = item => item != null && test(item),
            });
            Plugin.Log.LogInfo($"Hall of Arms: BowsBeforeHoes {bbh.Metadata.Version} found; Quiver slot.");
        }

        private static bool NameStarts(ItemDrop.ItemData item, string prefix)
        {
            // An item with no shared data or no name never matches.
            return item != null && item.m_shared?.m_name != null
                && item.m_shared.m_name.StartsWith(prefix, StringComparison.Ordinal);
        }

        private static ConfigEntryBase Entry(BepInEx.PluginInfo plugin, string section, string key)
        {
            var cfg = plugin.Instance.Config;
            // The first definition with this section and key wins. None gives null.
            return cfg.Keys.Where(d => d.Section == section && d.Key == key).Select(d => cfg[d]).FirstOrDefault();
        }

        private static bool IsOn(ConfigEntryBase entry)
        {
            // A missing setting never hides a slot.
            if (entry == null) return true;   // no setting: the slot is available
            object v = entry.BoxedValue;
            // Any value whose text is not "Off" in any case counts as on, including a null value.
            return v == null || !string.Equals(v.ToString(), "Off", StringComparison.OrdinalIgnoreCase);
        }
    }
}
