/*
 * Holds each player's trade offer on the server, keyed by the depositing player's id, and rewrites
 * trades.json after every change. Accept stores an offer addressed to a partner. Once the
 * partner's offer points back, TryMatch and PendingFor expose each bundle to the other side,
 * MarkSent and Collect record progress, and the pair is removed only after both sides have
 * collected. Tick turns an offer left unmatched past the timeout into a self-addressed refund,
 * which CounterOf then treats as its own counter. Most entry points load the file lazily first,
 * and Save writes nothing until that load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace VelriRen.Trading
{
    // --- ESCROW -----------------------------------------------------------------
    //
    // This is the only part of trading that touches any player's items, and it
    // runs on the dedicated server.
    //
    // Two clients never exchange an item directly. Each one hands its offer to
    // the server, which holds it. When the server has BOTH offers it simply
    // swaps who can collect what; only once both sides have actually collected
    // does the record go away.
    //
    // Why this is safe: an item is never in two places. Between deposit and
    // collection the server is the only holder, and the records are persisted
    // to disk, so a restart or a crash cannot lose or duplicate an item - the
    // record just waits until someone comes back for it.
    internal static class TradeEscrow
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.TradeEscrow");

        /// <summary>
        /// Keyed by the depositing player's id, so each player holds at most one open deposit. A
        /// partner's deposit is found by using Deposit.Partner as a key.
        /// </summary>
        private static readonly Dictionary<long, Deposit> _deposits = new Dictionary<long, Deposit>();
        /// <summary>
        /// Age in seconds, measured from DepositedAtUtcTicks, after which Tick turns an unmatched
        /// deposit into a refund.
        /// </summary>
        private const double UnmatchedTimeoutSeconds = 90.0;

        /// <summary>
        /// Counter folded into deposit ids. It is saved in the file and restored on load, so
        /// numbering carries on across sessions.
        /// </summary>
        private static long _sequence;
        /// <summary>
        /// Set before the file is read and cleared only when the read fails, so Save writes nothing
        /// while the file on disk is still unread.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Unscaled game time at which Tick next sweeps. It starts at zero, so the first call on
        /// the server sweeps.
        /// </summary>
        private static float _nextTick;

        public static string FilePath { get { return ModPaths.InConfigDir("trades.json"); } }
        public static int Count { get { return _deposits.Count; } }

        /// <summary>Hold <paramref name="party"/>'s offer, addressed to <paramref name="partner"/>.
        /// Returns false if that party already has an unresolved deposit of its own.</summary>
        public static bool Accept(long party, long partner, string partyName, List<TradeItem> items)
        {
            // Loading comes before the duplicate check, so a deposit recovered from disk also
            // blocks a second one.
            EnsureLoaded();

            // Zero ids and self-addressed offers are refused here. A record whose party equals its
            // partner is only ever created by Tick, as a refund.
            if (party == 0L || partner == 0L || party == partner) return false;
            if (items == null) return false;

            // One open deposit per player.
            if (_deposits.ContainsKey(party))
            {
                Log.LogWarning($"trade: refused a second deposit from {party:x} - one is already open. The client will be refunded.");
                return false;
            }

            // The id is party + a per-session sequence + the clock, so two
            // deposits arriving in the same tick still get distinct ids.
            long stamp = DateTime.UtcNow.Ticks;
            // The caller's list is stored by reference. Example id: party 0x1a with the sequence
            // moving from 4 to 5 gives "1a-5-" followed by the tick count in hex.
            _deposits[party] = new Deposit
            {
                Id = $"{party:x}-{++_sequence:x}-{stamp:x}",
                Party = party,
                Partner = partner,
                PartyName = partyName ?? string.Empty,
                Items = items,
                DepositedAtUtcTicks = stamp
            };
            // The new deposit is written to disk before true is returned.
            Save();

            Log.LogInfo($"trade: holding {items.Count} item(s) from {partyName} ({party:x}) for {partner:x}.");
            return true;
        }

        /// <summary>True once <paramref name="party"/>'s partner has also
        /// deposited, so the two bundles can now be exchanged.</summary>
        public static bool TryMatch(long party, out Deposit forParty, out Deposit forPartner)
        {
            forParty = null;
            forPartner = null;

            Deposit mine;
            // Without a deposit of its own, party has nothing to match.
            if (!_deposits.TryGetValue(party, out mine)) return false;
            // A partner deposit counts only when it names party back. One addressed to someone
            // else leaves this unmatched.
            Deposit theirs = CounterOf(mine);
            if (theirs == null) return false;

            // forParty is what `party` receives: the OTHER player's items.
            forParty = theirs;
            // The partner receives party's own bundle. For a refund, CounterOf returns the record
            // itself, so both outputs are the same deposit.
            forPartner = mine;
            return true;
        }

        /// <summary>Deposits that still await collection by <paramref name="party"/>.</summary>
        public static List<Deposit> PendingFor(long party)
        {
            EnsureLoaded();

            var result = new List<Deposit>();
            // A linear scan over every open deposit, because deposits are keyed by sender, not by
            // receiver.
            foreach (var deposit in _deposits.Values)
            {
                // Only a deposit naming us, and only once we hold a deposit
                // of our own - an unmatched deposit may still be returned,
                // and we must not let the receiver leave with it.
                if (deposit.Partner != party) continue;
                // A bundle already collected is not offered again.
                if (deposit.Collected) continue;
                // For a refund, Partner equals party and CounterOf returns the deposit itself, so
                // the refund is listed without any counter-offer.
                if (CounterOf(deposit) == null) continue;
                result.Add(deposit);
            }
            return result;
        }

        /// <summary>The partner's deposit when it is addressed back to this deposit's party, else
        /// null. A refund is its own counter.</summary>
        private static Deposit CounterOf(Deposit deposit)
        {
            Deposit other;
            // Example: player 1 deposits for 2 and player 2 deposits for 1. CounterOf on 1's
            // deposit looks up key 2, finds Partner 1 equal to Party 1, and returns 2's deposit.
            // If 2 had addressed player 3, the result is null. For a refund (1 to 1), key 1
            // returns the record itself.
            return _deposits.TryGetValue(deposit.Partner, out other) && other.Partner == deposit.Party ? other : null;
        }

        /// <summary>
        /// The flag is persisted so a restart keeps it. Tick clears it again when a deposit becomes
        /// a refund.
        /// </summary>
        public static void MarkSent(Deposit deposit) { if (deposit != null) { deposit.Sent = true; Save(); } }

        /// <summary>Marks one side collected. The record is removed only when
        /// neither side still has anything it has not taken.</summary>
        public static void Collect(long party, long partner)
        {
            EnsureLoaded();

            Deposit mine;
            // What party collects is the partner's deposit, found under the partner's key. It must
            // be addressed to party; otherwise the call changes nothing and saves nothing.
            if (!_deposits.TryGetValue(partner, out mine)) return;
            if (mine.Partner != party) return;
            mine.Collected = true;

            Deposit theirs;
            // The pair is released only when party's own deposit, addressed to partner, has also
            // been collected. Otherwise only the flag is saved. For a refund, Collect(1, 1) finds
            // the same record twice and removes it at once.
            if (_deposits.TryGetValue(party, out theirs) && theirs.Collected && theirs.Partner == partner)
            {
                // Both keys are removed together, so neither side's record outlives the completed
                // trade.
                _deposits.Remove(party);
                _deposits.Remove(partner);
                Log.LogInfo($"trade: completed between {party:x} and {partner:x}; escrow released.");
            }
            Save();
        }

        /// <summary>Cancels a deposit and hands the bundle back.</summary>
        public static List<TradeItem> Withdraw(long party)
        {
            EnsureLoaded();

            Deposit deposit;
            // An unknown party returns null, which callers can tell apart from an empty bundle.
            if (!_deposits.TryGetValue(party, out deposit)) return null;
            // The partner's deposit stays in escrow. The list returned is the one stored by
            // Accept.
            _deposits.Remove(party);
            Save();
            return deposit.Items;
        }

        /// <summary>
        /// Returns deposits whose partner never deposited.
        ///
        /// A trade needs both offers on the server before anything moves. If one
        /// player deposits and the other never does, the first player's bundle
        /// would otherwise sit in escrow indefinitely. After the timeout the
        /// deposit is turned into a refund that its owner can collect.
        /// </summary>
        public static void Tick()
        {
            // Only the server sweeps; clients hold no escrow.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.unscaledTime < _nextTick) return;
            // Throttles the sweep to once every five seconds of unscaled time, so time scale does
            // not stretch the interval.
            _nextTick = Time.unscaledTime + 5f;

            EnsureLoaded();
            if (_deposits.Count == 0) return;

            DateTime now = DateTime.UtcNow;
            List<long> expired = null;

            // Expired keys are gathered first and rewritten in a second pass, so every deposit is
            // judged against the state at the start of the sweep.
            foreach (KeyValuePair<long, Deposit> entry in _deposits)
            {
                Deposit deposit = entry.Value;
                // Refunds also pass this test, because CounterOf returns them themselves, so a
                // refund is never expired a second time.
                if (CounterOf(deposit) != null) continue; // matched - the normal path
                // Example: a deposit made 95 s ago gives 95 ≥ 90 and expires; one made 60 s ago is
                // skipped until a later sweep.
                if ((now - new DateTime(deposit.DepositedAtUtcTicks)).TotalSeconds < UnmatchedTimeoutSeconds) continue;

                (expired ?? (expired = new List<long>())).Add(entry.Key);
            }

            if (expired == null) return;

            foreach (long party in expired)
            {
                Deposit deposit = _deposits[party];
                Log.LogInfo($"trade: {deposit.PartyName} ({party:x}) waited {UnmatchedTimeoutSeconds:F0}s with no " +
                            $"counter-deposit. {deposit.Items.Count} item(s) are being returned - held here until they claim them.");

                // Hand the bundle back by resetting the record to a
                // self-trade. The server keeps the items until they are
                // collected.
                deposit.Partner = party;
                // Cleared so the refund counts as not yet sent out to its owner.
                deposit.Sent = false;
                // The timestamp is restarted so the record's age reflects when it became a refund.
                deposit.DepositedAtUtcTicks = DateTime.UtcNow.Ticks;
            }
            // One save covers every refund made in this sweep.
            Save();
        }

        /// <summary>
        /// A deposit where party and partner are the same player is a
        /// refund - see <see cref="Tick"/> - and must be collectable on
        /// its own, without a counter-offer ever arriving.
        /// </summary>
        public static bool IsRefund(Deposit deposit)
        {
            return deposit != null && deposit.Party == deposit.Partner;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Once per process. A second read could forget a deposit that was
            // accepted after the first, and then save over the top of it.
            _loaded = true;
            try
            {
                // A missing file means there is nothing to recover. _loaded stays true, so the
                // first Save creates the file.
                if (!File.Exists(FilePath)) return;

                // The data is the ONLY copy of the items held in escrow, so a
                // file that cannot be read is left untouched on disk.
                EscrowFile data = JsonConvert.DeserializeObject<EscrowFile>(File.ReadAllText(FilePath));
                // An empty document loads nothing and leaves the escrow empty.
                if (data == null || data.Deposits == null) return;

                _sequence = data.Sequence;
                foreach (Deposit deposit in data.Deposits)
                {
                    // Records with no party are skipped, since the party is the dictionary key and
                    // zero is never accepted.
                    if (deposit == null || deposit.Party == 0L) continue;
                    // A record written without an id is still a real deposit,
                    // so it is recovered with a derived id rather than dropped.
                    if (string.IsNullOrEmpty(deposit.Id)) deposit.Id = $"{deposit.Party:x}-legacy-{deposit.DepositedAtUtcTicks:x}";
                    // Whenever any record is recovered, the sequence is at least 1.
                    if (_sequence < 1L) _sequence = 1L;
                    // If two records share a party, the later one in the file wins.
                    _deposits[deposit.Party] = deposit;
                }
                if (_deposits.Count > 0)
                    Log.LogInfo($"trade: recovered {_deposits.Count} deposit(s) still in escrow from a previous session.");
            }
            catch (Exception ex)
            {
                _loaded = false; // retry next time, rather than writing an empty set over a good file
                Diagnostics.Health("Trade escrow", false,
                    $"trades.json could not be read, so items held in escrow are NOT recoverable this session and the file has been left untouched for manual recovery. Reason: {ex.Message}");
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
                // The sequence is saved so the next process resumes numbering from it.
                var data = new EscrowFile { Sequence = _sequence };
                // The whole current set is written each time, so the file is always a full
                // snapshot.
                data.Deposits.AddRange(_deposits.Values);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // The in-memory record is still correct, so the current
                // session is fine - but the operator must be able to find out.
                Log.LogError($"trade: COULD NOT WRITE {FilePath}. Items currently in escrow will be LOST if this " +
                             $"server restarts before the trades complete. Reason: {ex}");
            }
        }

        [Serializable]
        private sealed class EscrowFile
        {
            /// <summary>
            /// Written as 1; the load above does not read it.
            /// </summary>
            [JsonProperty("version")] public int Version = 1;
            [JsonProperty("sequence")] public long Sequence;
            [JsonProperty("deposits")] public List<Deposit> Deposits = new List<Deposit>();
        }

        [Serializable]
        internal sealed class Deposit
        {
            [JsonProperty("id")] public string Id = string.Empty;
            /// <summary>
            /// Also the dictionary key. It equals Partner once the record has become a refund.
            /// </summary>
            [JsonProperty("party")] public long Party;
            [JsonProperty("partner")] public long Partner;
            [JsonProperty("items")] public List<TradeItem> Items = new List<TradeItem>();
            [JsonProperty("partyName")] public string PartyName = string.Empty;
            /// <summary>
            /// UTC ticks, used by Tick for the timeout and reset when a refund is made.
            /// </summary>
            [JsonProperty("at")] public long DepositedAtUtcTicks;
            /// <summary>
            /// Set by Collect when the receiving side has taken this bundle.
            /// </summary>
            [JsonProperty("collected")] public bool Collected;

            /// <summary>The deposit has been sent out for collection.</summary>
            [JsonProperty("sent")] public bool Sent;
        }

        // --- Identity helpers ---------------------------------------------
        //
        // These exist so callers never have to open a TradeEscrow.Deposit
        // themselves.

        public static string IdOf(TradeEscrow.Deposit deposit)
        {
            return deposit?.Id ?? string.Empty;
        }

        public static List<TradeItem> ItemsOf(TradeEscrow.Deposit deposit)
        {
            // A null deposit gives null rather than an empty list, so callers can tell the two
            // apart.
            return deposit == null ? null : deposit.Items;
        }

        public static string NameOf(TradeEscrow.Deposit deposit)
        {
            return deposit?.PartyName ?? string.Empty;
        }

        public static long PartyOf(TradeEscrow.Deposit deposit)
        {
            // Zero is also the id Accept rejects, so it never matches a real deposit.
            return deposit == null ? 0L : deposit.Party;
        }

        // --- Test seams --------------------------------------------------
        //
        // Access to the escrow's internal state for tests: the nested
        // `Deposit` records and their ages, which are not visible from the
        // wire.
        internal static class ForTesting
        {
            /// <summary>
            /// Loads first, so tests also see deposits recovered from disk.
            /// </summary>
            public static Deposit Find(long party) { EnsureLoaded(); Deposit d; return _deposits.TryGetValue(party, out d) ? d : null; }
            public static System.Collections.Generic.List<Deposit> All() { EnsureLoaded(); return new System.Collections.Generic.List<Deposit>(_deposits.Values); }
            public static bool IsCollected(Deposit deposit) { return deposit != null && deposit.Collected; }
            public static bool IsSent(Deposit deposit) { return deposit != null && deposit.Sent; }
            public static long PartnerOf(Deposit deposit) { return deposit == null ? 0L : deposit.Partner; }
            /// <summary>
            /// Null-safe on both the deposit and its item list.
            /// </summary>
            public static int ItemCountOf(Deposit deposit) { return deposit == null ? 0 : deposit.Items?.Count ?? 0; }
            public static double AgeSeconds(Deposit deposit) { return deposit == null ? 0.0 : (DateTime.UtcNow - new DateTime(deposit.DepositedAtUtcTicks)).TotalSeconds; }

            /// <summary>Age a deposit without waiting the real timeout out.</summary>
            public static void Backdate(Deposit deposit, double seconds)
            {
                if (deposit == null) return;
                // Moves the timestamp back. Example: Backdate(d, 91) followed by a sweep on the
                // server makes d exceed the 90 s timeout and become a refund.
                deposit.DepositedAtUtcTicks = DateTime.UtcNow.AddSeconds(-seconds).Ticks;
                Save();
            }

            /// <summary>Force a collection back to its uncollected state so a
            /// second run in the same world starts clean.</summary>
            public static void Uncollect(Deposit deposit)
            {
                if (deposit == null) return;
                deposit.Collected = false;
                deposit.Sent = false;
                Save();
            }

            /// <summary>Run the expiry sweep immediately, ignoring the 5s
            /// throttle the game loop uses.</summary>
            public static void ForceTick() { _nextTick = 0f; Tick(); }

            /// <summary>
            /// Exposes the timeout so tests can backdate just past it.
            /// </summary>
            public static double UnmatchedTimeout { get { return UnmatchedTimeoutSeconds; } }
        }
    }
}
