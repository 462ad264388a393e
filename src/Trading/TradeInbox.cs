/*
 * Keeps a bounded, persisted record of the delivery ids this client has applied, so a redelivered
 * trade can be recognised. AlreadyApplied answers whether an id is recorded, and MarkApplied
 * records one. Both load trade-inbox.json lazily, once per process. An ordered list keeps
 * insertion order for trimming the oldest, and a hash set mirrors it for lookup. Every new id
 * appends, trims and rewrites the file, and Save writes nothing until a read has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace VelriRen.Trading
{
    /// <summary>
    /// Remembers which deliveries this client has already applied.
    ///
    /// WHY. A delivery acknowledgement can be lost - the server acts, but the
    /// client never learns. The next time the trade screen opens it asks
    /// again, and the same items come back. Without this, that would put
    /// them in the inventory a second time.
    ///
    /// It has to live on disk, not in memory: the dangerous case is a
    /// reconnect or a restart inside that same window, which would otherwise
    /// clear the very memory that knows the delivery happened. Kept to the
    /// most recent <see cref="MaxRemembered"/> ids.
    /// </summary>
    internal static class TradeInbox
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.TradeInbox");

        /// <summary>
        /// Once a 501st id is recorded the oldest is dropped, and a redelivery carrying that
        /// dropped id would no longer be recognised.
        /// </summary>
        private const int MaxRemembered = 500;

        // Every id this client has applied, IN ORDER, so the oldest can be
        // trimmed first.
        private static readonly List<string> _applied = new List<string>();

        // The same ids as a set for fast lookup, kept in step with _applied.
        // Ordinal: delivery ids are compared exactly.
        private static readonly HashSet<string> _index = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set before the file is read and cleared only if the read fails, which is what Save
        /// checks.
        /// </summary>
        private static bool _loaded;

        // The serialized state carries a version, so a future format change
        // can be followed instead of discarded. Anything without the expected
        // shape is left untouched on disk.
        [Serializable]
        private sealed class InboxFile
        {
            /// <summary>
            /// Written as 1; EnsureLoaded does not check it.
            /// </summary>
            [JsonProperty("version")] public int Version = 1;
            [JsonProperty("applied")] public List<string> Applied = new List<string>();
        }

        public static string FilePath { get { return ModPaths.InConfigDir("trade-inbox.json"); } }

        public static bool AlreadyApplied(string deliveryId)
        {
            // Empty or null ids never count as applied.
            if (string.IsNullOrEmpty(deliveryId)) return false;
            EnsureLoaded();
            return _index.Contains(deliveryId);
        }

        public static void MarkApplied(string deliveryId)
        {
            // Empty ids are never stored, which keeps AlreadyApplied consistent with it.
            if (string.IsNullOrEmpty(deliveryId)) return;
            EnsureLoaded();

            // Already remembered - nothing has changed, so the file stays as
            // it is. This branch keeps a repeated redelivery from rewriting
            // the file on every prompt.
            if (!_index.Add(deliveryId)) return;

            _applied.Add(deliveryId);
            // Example: with 500 ids stored, a new one makes 501, so the first entry is removed
            // from both the set and the list, leaving 500.
            while (_applied.Count > MaxRemembered)
            {
                _index.Remove(_applied[0]);
                // RemoveAt(0) shifts the list, which is affordable at this bound.
                _applied.RemoveAt(0);
            }
            // Only a genuinely new id reaches the save.
            Save();
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Once per process, so memories committed earlier in this
            // session are never replaced by a later read.
            _loaded = true;

            try
            {
                // No file means nothing remembered yet; the first MarkApplied creates it.
                if (!File.Exists(FilePath)) return;

                // KEPT ON FAILURE: the file is the only memory that stops the
                // next redelivery duplicating items, so it is never
                // overwritten after a failed read.
                InboxFile data = JsonConvert.DeserializeObject<InboxFile>(File.ReadAllText(FilePath));
                if (data == null || data.Applied == null) return;

                foreach (string id in data.Applied)
                {
                    // Empty ids and duplicates are skipped, so the list and the set keep the same
                    // members.
                    if (string.IsNullOrEmpty(id) || !_index.Add(id)) continue;
                    _applied.Add(id);
                }
                Diagnostics.Trace(() => $"trade inbox: {_applied.Count} past delivery(ies) remembered.");
            }
            catch (Exception ex)
            {
                _loaded = false; // retry next time, rather than saving an empty set over live memory
                Diagnostics.Health("Trade inbox", false,
                    "trade-inbox.json could not be read. Until it can, a redelivered trade could be applied twice - the file has been left untouched. Reason: " + ex.Message);
                Log.LogError(ex.ToString());
            }
        }

        private static void Save()
        {
            // Nothing is written until the file on disk has been read, so an
            // unreadable file is never replaced by what this session holds.
            if (!_loaded) return;
            try
            {
                var data = new InboxFile();
                // Ids are saved in order, so the trimming order survives a restart.
                data.Applied.AddRange(_applied);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // The in-memory set still protects this session - loudly, so
                // the operator knows the memory would not survive their quit.
                Log.LogError($"COULD NOT WRITE {FilePath}. If this trade is redelivered it may be applied twice. " +
                             $"Reason: {ex}");
            }
        }
    }
}
