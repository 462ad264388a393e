using System;
using System.Collections.Generic;
using System.Linq;
using VelriRen.HallOfArms;
using Newtonsoft.Json;

namespace VelriRen
{
    /// <summary>
    /// VikingSlots - the Hall of Arms slot API, for other mods.
    ///
    /// A mod registers a named slot with RegisterSlot, asks what is in a slot with
    /// GetItemPrefab, and reads every registered slot as JSON with GetSlotsJson
    /// (key, label, owner, kind, anatomy, available, occupied, prefab, equipped).
    ///
    /// rune is drawn over an empty slot.
    /// </summary>
    public static class VikingSlots
    {
        public const int ApiVersion = 1;

        /// <summary>The player and a Hall of Arms box exist. Everything else here
        /// returns "nothing" until this is true.</summary>
        public static bool Ready => ArmsEngine.CurrentPlayer != null && ArmsEngine.PlayerBox != null;

        /// <summary>Fired after the Hall of Arms has changed. A listener that throws
        /// is logged and skipped, so the others still run.</summary>
        public static event Action Changed;

        /// <summary>
        /// The static constructor runs before the class is first used, including before the first
        /// subscription to Changed. The forwarding is therefore in place by the time anyone can
        /// listen.
        /// </summary>
        static VikingSlots()
        {
            ArmsEngine.Changed += delegate
            {
                // Copied to a local so listeners added or removed during this pass do not affect
                // it.
                var e = Changed;
                if (e == null) return;
                // Each listener is called separately. A multicast call would stop at the first
                // exception and skip the rest.
                foreach (Action listener in e.GetInvocationList())
                {
                    try { listener(); }
                    catch (Exception ex) { Plugin.Log.LogWarning("VikingSlots: a Changed listener threw (ignored): " + ex.Message); }
                }
            };
        }

        /// <summary>
        /// Register a slot. A key that belongs to one of VikingOS's own slots is refused.
        /// </summary>
        /// <param name="owner">The consumer's name.</param>
        /// <param name="prefabs">The ItemDrop prefab names it accepts.</param>
        /// <param name="kind">"gear" or anything else for a bag slot.</param>
        /// <param name="anatomy">An Anatomy name; an unknown name or Pouch falls back to Satchel.</param>
        /// <param name="rune">The rune drawn over the empty cell.</param>
        public static bool RegisterSlot(string owner, string key, string label,
                                        string[] prefabs, string kind, string anatomy,
                                        string rune)
        {
            try
            {
                // Keys are 1 to 48 characters with no ';' or '='. For example, "quiver" passes and
                // "a=b" is refused.
                if (string.IsNullOrEmpty(key) || key.Length > 48 || key.IndexOf(';') >= 0 || key.IndexOf('=') >= 0)
                    throw new ArgumentException("the key must be 1-48 characters without ';' or '='");
                if (prefabs == null || prefabs.Length == 0)
                    throw new ArgumentException("no prefab names");
                // A consumer can add slots, never take over one of VikingOS's own.
                var existing = SlotRegistry.Get(key);
                // A null Owner marks a built-in slot. A key already registered by another consumer
                // passes this check.
                if (existing != null && existing.Owner == null)
                    throw new ArgumentException("'" + key + "' is one of VikingOS's own slots");

                // Blank names are dropped and duplicates collapse. Matching is case-sensitive. If
                // every name is blank, the slot is still registered but accepts no item.
                var names = new HashSet<string>(prefabs.Where(n => !string.IsNullOrEmpty(n)),
                                                StringComparer.Ordinal);
                // Any kind other than "gear" in any case, including null, becomes a bag slot.
                var k = string.Equals(kind, "gear", StringComparison.OrdinalIgnoreCase)
                    ? SlotKind.Gear : SlotKind.Holder;
                Anatomy a;
                // A null anatomy is parsed as an empty string, which fails, so it falls back to
                // Satchel. Parsing ignores case.
                if (!Enum.TryParse(anatomy ?? "", true, out a) || a == Anatomy.Pouch)
                    a = Anatomy.Satchel;

                SlotRegistry.Register(new SlotDef
                {
                    Key      = key,
                    Label    = string.IsNullOrEmpty(label) ? key : label,
                    Rune     = rune,
                    Anatomy  = a,
                    Kind     = k,
                    Owner    = string.IsNullOrEmpty(owner) ? "another mod" : owner,
                    Priority = 20,
                    Accepts  = item => item?.m_dropPrefab != null && names.Contains(item.m_dropPrefab.name)
                });
                Plugin.Log.LogInfo($"VikingSlots: {owner} registered '{key}' ({k}, {a}, {names.Count} item(s)).");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"VikingSlots: RegisterSlot('{key}') from {owner} refused: {ex.Message}");
                // Every refusal is logged and returned as false, so a caller's bad input never
                // throws into its own code.
                return false;
            }
        }

        /// <summary>The prefab name of what is in a slot, or null when it is empty or there
        /// is no character yet.</summary>
        public static string GetItemPrefab(string key)
        {
            // Only the item is wanted here, and the cell number is discarded.
            int _;
            var item = ItemIn(key, out _);
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        /// <summary>Every registered slot, as JSON.</summary>
        public static string GetSlotsJson()
        {
            var rows = new List<object>();
            foreach (var slot in SlotRegistry.All)
            {
                // Stays -1 when there is no player or box yet, or the key has no cell. The
                // "occupied" field carries this value as is.
                int cell;
                var item = ItemIn(slot.Key, out cell);
                rows.Add(new
                {
                    key       = slot.Key,
                    label     = slot.Label,
                    owner     = slot.Owner ?? "VikingOS",
                    kind      = slot.Kind.ToString().ToLowerInvariant(),
                    anatomy   = slot.Anatomy.ToString(),
                    available = SlotRegistry.IsAvailable(slot),
                    occupied  = cell,
                    prefab    = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null,
                    equipped  = item != null && Player.m_localPlayer != null
                              && Player.m_localPlayer.IsItemEquiped(item)
                });
            }
            // Anonymous-type property names serialize as written, so the JSON keys are the
            // lowercase names above.
            return JsonConvert.SerializeObject(rows);
        }

        private static ItemDrop.ItemData ItemIn(string key, out int cell)
        {
            // Assigned first because every return path must set the out value. -1 means no cell.
            cell = -1;
            var player = ArmsEngine.CurrentPlayer;
            var box    = ArmsEngine.PlayerBox;
            // A null key, a missing player or box, or an unmapped key all return null without
            // reading the inventory.
            if (player == null || box == null || key == null || !box.Cells.TryGet(key, out cell)) return null;
            // The cell number is turned into the x, y position in the player's inventory grid.
            var p = box.PosOf(cell);
            return player.GetInventory().GetItemAt(p.x, p.y);
        }
    }
}
