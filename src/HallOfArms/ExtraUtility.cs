using System;
using System.Collections.Generic;
using VelriRen.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.HallOfArms
{
    /// <summary>Gear that grants its effect while it is merely READIED, with no equipment slot of its own:
    /// the Wishbone and the Demister. While the Arms are on, the plugin readies these two itself, one worn
    /// instance per kind.</summary>
    internal static class ExtraUtility
    {
        private sealed class Extra
        {
            public string Key;
            public string Prefab;
            public ItemDrop.ItemData Worn;
        }

        private static readonly Extra[] _extras =
        {
            new Extra { Key = "wishbone", Prefab = "Wishbone" },
            new Extra { Key = "demister", Prefab = "Demister" },
        };

        // The status effects this class added, tracked so the update prefix can take them off before
        // vanilla recounts and the postfix can put them back while still worn.
        private static readonly HashSet<StatusEffect> _ours = new HashSet<StatusEffect>();

        /// <summary>
        /// Both slots register once, the first time this class is referenced.
        /// </summary>
        static ExtraUtility()
        {
            // Homed by the item's own prefab.
            SlotRegistry.Register(new SlotDef
            {
                Key = "wishbone", Label = "Wishbone", Rune = "ᚠ", Anatomy = Anatomy.Satchel,
                Kind = SlotKind.Gear, PreferredCell = 6, Priority = 50,
                Accepts = item => IsPrefab(item, "Wishbone"), Available = Enabled,
            });
            SlotRegistry.Register(new SlotDef
            {
                Key = "demister", Label = "Demister", Rune = "ᛋ", Anatomy = Anatomy.Satchel,
                Kind = SlotKind.Gear, PreferredCell = 7, Priority = 50,
                Accepts = item => IsPrefab(item, "Demister"), Available = Enabled,
            });
        }

        public static void EnsureRegistered() { }   // the static constructor registers on first reference

        /// <summary>
        /// A missing config entry counts as on.
        /// </summary>
        private static bool Enabled() => ArmsEngine.Wanted && (ConfigManager.hallOfArmsExtraUtility == null || ConfigManager.hallOfArmsExtraUtility.Value);

        private static bool IsPrefab(ItemDrop.ItemData item, string prefab)
            => item?.m_dropPrefab != null && item.m_dropPrefab.name == prefab;

        private static Extra ExtraFor(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return null;
            foreach (var e in _extras) if (item.m_dropPrefab.name == e.Prefab) return e;
            return null;
        }

        private static Extra WornIn(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            foreach (var e in _extras) if (ReferenceEquals(e.Worn, item)) return e;
            return null;
        }

        /// <summary>The worn instance for a slot key, or null.</summary>
        public static ItemDrop.ItemData Worn(string key)
        {
            foreach (var e in _extras) if (e.Key == key) return e.Worn;
            return null;
        }

        private static bool Ours(Humanoid h) => h != null && h == Player.m_localPlayer;

        /// <summary>EquipItem's refusals (already equipped, not carried, in an attack or dodge, swimming,
        /// below the world level) but none of the vanilla visual-slot routing. One worn instance per kind.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix,
         HarmonyPriority(Priority.HigherThanNormal)]
        private static bool EquipItem_Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            try
            {
                if (!Ours(__instance) || item == null || !Enabled()) return true;
                var extra = ExtraFor(item);
                if (extra == null) return true;

                // These are vanilla's refusals; returning true lets vanilla refuse them in its
                // usual way.
                if (__instance.IsItemEquiped(item) || !__instance.GetInventory().ContainsItem(item)
                    || __instance.InAttack() || __instance.InDodge()) return true;
                if (!__instance.IsDead() && __instance.IsSwimming() && !__instance.IsOnGround()) return true;
                // World level 0 means no level limit.
                if (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel) return true;

                // Only one instance of each kind is worn; equipping a second takes the first off.
                if (extra.Worn != null) __instance.UnequipItem(extra.Worn, triggerEquipEffects);
                extra.Worn = item;
                // Marked equipped without a vanilla slot, so the visual slots stay untouched.
                item.m_equipped = true;
                __instance.SetupEquipment();
                if (triggerEquipEffects) __instance.TriggerEquipEffect(item);
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: Wishbone/Demister equip failed (vanilla equips it instead). " + ex);
                return true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPrefix,
         HarmonyPriority(Priority.HigherThanNormal)]
        private static bool UnequipItem_Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            // Only the local player is handled, and only for the instance this class has readied.
            if (!Ours(__instance)) return true;
            var extra = WornIn(item);
            if (extra == null) return true;
            try
            {
                extra.Worn = null;
                item.m_equipped = false;
                __instance.SetupEquipment();
                if (triggerEquipEffects) __instance.TriggerEquipEffect(item);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: Wishbone/Demister unequip failed (non-fatal). " + ex);
            }
            // Returns false even after an error, so vanilla never tries to unequip an item it
            // never equipped.
            return false;
        }

        // A readied piece counts as equipped.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped)), HarmonyPostfix]
        private static void IsItemEquiped_Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Vanilla does not know about these readied pieces, so its false answer is corrected
            // here.
            if (!__result && Ours(__instance) && WornIn(item) != null) __result = true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems)), HarmonyPostfix]
        private static void UnequipAllItems_Postfix(Humanoid __instance)
        {
            if (!Ours(__instance)) return;
            // Vanilla's unequip-all skips these pieces, so each one is taken off here without
            // equip effects.
            foreach (var e in _extras)
                if (e.Worn != null) __instance.UnequipItem(e.Worn, false);
        }

        /// <summary>A run has ended: clears the references to the worn instances and the tracked effects,
        /// so nothing stays readied into the next spawn.</summary>
        public static void Forget()
        {
            foreach (var e in _extras) e.Worn = null;
            _ours.Clear();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects)), HarmonyPrefix]
        private static void UpdateEffects_Prefix(Humanoid __instance)
        {
            if (!Ours(__instance) || _ours.Count == 0) return;
            // Effects this class added are taken out first, so vanilla's recount does not see them
            // as its own.
            __instance.m_equipmentStatusEffects.ExceptWith(_ours);
        }

        // After vanilla's recount: removes the effects of pieces no longer worn, adds those of the worn
        // pieces that vanilla did not list, and keeps them in the equipment effect set.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects)), HarmonyPostfix]
        private static void UpdateEffects_Postfix(Humanoid __instance)
        {
            if (!Ours(__instance)) return;
            try
            {
                var wanted = new HashSet<StatusEffect>();
                foreach (var e in _extras)
                {
                    var status = e.Worn?.m_shared?.m_equipStatusEffect;
                    if (status != null) wanted.Add(status);
                }
                // An effect dropped from the wanted set and not listed by vanilla is removed from
                // the player.
                foreach (var status in _ours)
                    if (!wanted.Contains(status) && !__instance.m_equipmentStatusEffects.Contains(status))
                        __instance.m_seman.RemoveStatusEffect(status.NameHash(), false);
                _ours.Clear();
                foreach (var status in wanted)
                {
                    if (!__instance.m_equipmentStatusEffects.Contains(status))
                    {
                        // An effect already active, from any source, is not added again.
                        if (!__instance.m_seman.HaveStatusEffect(status.NameHash()))
                            __instance.m_seman.AddStatusEffect(status, false, 0, 0f, MagicSkill.None);
                        _ours.Add(status);
                    }
                }
                // Put back after vanilla's recount, so the next recount's prefix can take them out
                // again.
                __instance.m_equipmentStatusEffects.UnionWith(_ours);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hall of Arms: could not keep the Wishbone/Demister effects (non-fatal). " + ex);
            }
        }
    }
}
