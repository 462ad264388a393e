using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRen.Quests
{
    /// <summary>
    /// The quests a player has pinned to the on-screen tracker: a bounded set of quest ids, not an
    /// open-ended one, stored as a JSON array of ids.
    /// </summary>
    internal sealed class PinSet
    {
        /// <summary>
        /// The most pins a set holds. Pinning past it is simply not offered rather than silently unpinning something.
        /// </summary>
        public const int Max = 64;

        private const int MaxIdLength = 240;

        private readonly HashSet<string> _ids = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>How many quests are pinned.</summary>
        public int Count
        {
            get { return _ids.Count; }
        }

        /// <summary>Whether <paramref name="id"/> is pinned.</summary>
        public bool Contains(string id)
        {
            return id != null && _ids.Contains(id);
        }

        /// <summary>
        /// Flips <paramref name="id"/>'s membership: adds it when unpinned and there is room, removes it when pinned. Returns
        /// whether it is pinned afterwards — so a pin asked for at cap (or for a nonsense id) comes back <c>false</c>.
        /// </summary>
        public bool Toggle(string id)
        {
            // Null, empty and overlong ids are refused before any lookup, so they can neither be
            // pinned nor unpinned.
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength)
            {
                return false;
            }

            // Removing first lets a pinned id be unpinned even when the set is full.
            if (_ids.Remove(id))
            {
                return false;
            }

            // At cap a new pin is refused and nothing existing is dropped.
            if (_ids.Count >= Max)
            {
                return false;
            }

            _ids.Add(id);
            return true;
        }

        /// <summary>
        /// Drops every pin whose id is not in <paramref name="keep"/> — the "when content is removed" case, where a
        /// quest's JSON disappears and its pin must go rather than point at nothing. Returns how many were dropped.
        /// </summary>
        public int Prune(IEnumerable<string> keep)
        {
            // A null keep list means nothing is kept, so every pin is dropped.
            var wanted = new HashSet<string>(keep ?? new string[0], StringComparer.Ordinal);
            return _ids.RemoveWhere(id => !wanted.Contains(id));
        }

        /// <summary>The set as a JSON array, sorted so the file diffs cleanly between saves.</summary>
        public string Serialize()
        {
            var sorted = new List<string>(_ids);
            // Ordinal sort gives the same text for the same set regardless of hash order.
            sorted.Sort(StringComparer.Ordinal);
            var array = new JArray();
            foreach (string id in sorted)
            {
                array.Add(id);
            }

            return array.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads a saved set back. Never throws: text that is present but not parseable — hand-edited wrong, truncated by
        /// a crash mid-write — yields an empty set rather than an error, and entries that are not plain strings, empty, or
        /// overlong are skipped.
        /// </summary>
        public static PinSet Parse(string text)
        {
            var set = new PinSet();
            if (string.IsNullOrWhiteSpace(text))
            {
                return set;
            }

            try
            {
                // Valid JSON that is not an array, such as an object or a bare string, also yields
                // an empty set.
                var array = JToken.Parse(text) as JArray;
                if (array == null)
                {
                    return set;
                }

                foreach (JToken token in array)
                {
                    // Entries past the first 64 accepted ids are ignored, so an oversized file
                    // loads with the cap intact; duplicates do not count twice.
                    if (set._ids.Count >= Max)
                    {
                        break;
                    }

                    // Numbers, nulls and nested values are skipped rather than converted to ids.
                    if (token.Type == JTokenType.String)
                    {
                        string id = (string)token;
                        if (!string.IsNullOrEmpty(id) && id.Length <= MaxIdLength)
                        {
                            set._ids.Add(id);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A fresh set is returned so ids read before the failure are discarded too.
                return new PinSet();
            }

            return set;
        }
    }
}
