/*
 * Holds item shares by share id in a dictionary, with a queue recording insertion order; once more
 * than 300 ids are held, the oldest inserted ids are evicted from both. Re-adding an id replaces
 * its entry in place without re-queuing it, so it keeps its original eviction position.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    // One received or sent item share.
    internal sealed class ItemShareEntry
    {
        public long SenderId;
        public string PrefabName;
        public int Quality;
        public int Variant;
        public float Durability;
        public string CrafterName;
        public string DisplayName;
        public string TooltipText;
        public Sprite Icon;
    }

    // FIFO cache of item shares seen or sent this session, capped so a long session cannot grow
    // it without bound.
    internal static class ItemShareCache
    {
        private const int MaxEntries = 300;

        private static readonly Dictionary<string, ItemShareEntry> _entries =
            new Dictionary<string, ItemShareEntry>();
        private static readonly Queue<string> _order = new Queue<string>();

        public static void Add(string shareId, ItemShareEntry entry)
        {
            // Not enqueued again, so the queue holds each id once and stays the same size as the
            // dictionary.
            if (_entries.ContainsKey(shareId))
            {
                _entries[shareId] = entry;
                return;
            }
            _entries[shareId] = entry;
            _order.Enqueue(shareId);
            // With 300 ids held, the 301st new id dequeues and removes the first one added.
            while (_order.Count > MaxEntries)
            {
                string oldest = _order.Dequeue();
                _entries.Remove(oldest);
            }
        }

        public static bool TryGet(string shareId, out ItemShareEntry entry)
        {
            return _entries.TryGetValue(shareId, out entry);
        }

        public static int Count
        {
            get { return _entries.Count; }
        }

        public static void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }
    }
}
