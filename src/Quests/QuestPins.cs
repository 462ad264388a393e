using System;
using System.Collections.Generic;

namespace VelriRen.Quests
{
    /// <summary>
    /// Per-character pinning, persisted in the character itself. The game gives every character a
    /// free-form string bag that travels with the save - exactly the field this panel already wants.
    ///
    /// Boundaries, on purpose:
    ///  - Only the player's own ids are stored, never a synced state: whose quest this is lives on the
    ///    server, and copying it here would just be a cache that can go stale.
    ///  - Ids the server stops listing are dropped rather than stored forever, so the field cannot
    ///    grow without bound.
    ///  - A missing or damaged field reads as "nothing pinned".
    /// </summary>
    internal static class QuestPins
    {
        /// <summary>The character field the selection is kept under.</summary>
        public const string DataKey = "vikingos.quest.pins";

        private static PinSet _set = new PinSet();

        /// <summary>The player the selection was last read for; it is re-read when the character changes.</summary>
        private static long _loadedFor;

        public static bool IsPinned(string questId) => _set.Contains(questId);

        /// <summary>How many are pinned, for the label next to the switch.</summary>
        public static int Count => _set.Count;

        /// <summary>
        /// Read the selection for the current character when it changes.
        /// </summary>
        public static bool Sync(Player me)
        {
            if (me == null) return false;
            var id = me.GetPlayerID();
            // An id of 0 means there is no usable character yet. The same id is not re-read, so
            // in-memory toggles are not overwritten by the save.
            if (id == 0 || id == _loadedFor) return false;

            me.m_customData.TryGetValue(DataKey, out var raw);
            // Reading does not rewrite the save.
            _set = PinSet.Parse(raw);
            // _loadedFor is set after the parse, so Save only ever writes a selection that belongs
            // to this character.
            _loadedFor = id;
            return true;
        }

        /// <summary>Toggle one quest and write the whole selection back into the character.</summary>
        public static bool Toggle(string questId)
        {
            // The toggle is held in memory even when Save refuses to write, for example before
            // Sync has run.
            var on = _set.Toggle(questId);
            Save();
            return on;
        }

        /// <summary>Forget pins for quests the journal no longer lists.</summary>
        public static void Prune(QuestJournal journal)
        {
            if (journal == null) return;
            var known = new List<string>(journal.Active.Count);
            foreach (var q in journal.Active) known.Add(q.Id);
            // The character is only written when a pin was actually removed, so an unchanged
            // journal leaves the save untouched.
            if (_set.Prune(known) > 0) Save();
        }

        /// <summary>Drop everything held for the current character (world leave / logout).</summary>
        public static void Reset()
        {
            _set = new PinSet();
            // A zero _loadedFor makes the next Sync re-read and stops Save from writing until
            // then.
            _loadedFor = 0;
        }

        private static void Save()
        {
            var me = Player.m_localPlayer;
            // A character switch that hasn't been synced yet must not receive the previous
            // character's pins.
            if (me == null || _loadedFor == 0 || me.GetPlayerID() != _loadedFor) return;

            try
            {
                // An empty selection removes the key instead of storing an empty value, so the
                // field disappears from the save.
                if (_set.Count == 0) me.m_customData.Remove(DataKey);
                else me.m_customData[DataKey] = _set.Serialize();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("quests: could not save the pinned quests (non-fatal, they stay pinned until you leave). Reason: " + ex.Message);
            }
        }
    }
}
