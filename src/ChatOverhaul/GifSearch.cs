/*
 * Holds the search state the picker reads. Begin starts at page 1 and More asks for the next page;
 * both go through Fetch, which builds a trending URL for an empty query or a search URL otherwise
 * and issues an asynchronous GET. Each request takes a new id, and OnAnswer drops any answer that
 * is not for the latest one; Reset bumps the id the same way. Failures become player-facing text
 * through Friendly and may set KeyRejected. After a send it posts a share receipt to KLIPY, and
 * GifShareCache keeps a bounded, id-keyed memory of shares.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using VelriRen.Configuration;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// KLIPY searching: trending and search pages, error wording, and the
    /// share receipt.
    /// </summary>
    internal static class GifSearch
    {
        /// <summary>
        /// One shared list, changed in place: a page-1 answer replaces it, More appends to it, and
        /// Reset clears it.
        /// </summary>
        public static readonly List<GifResult> Results = new List<GifResult>();

        public static Phase State { get; private set; } = Phase.Idle;
        public static string Error { get; private set; }
        public static string ResultsQuery { get; private set; }
        /// <summary>
        /// Set when a request is sent, while ResultsQuery changes only when an answer is accepted;
        /// during loading the two can differ.
        /// </summary>
        public static string Requested { get; private set; }
        public static bool HasNext { get; private set; }

        /// <summary>
        /// Page of the last accepted answer; More asks for _page + 1.
        /// </summary>
        private static int _page;
        private static int _requestId;
        /// <summary>
        /// Starts far in the past, so the first fetch can never fall inside the 0.25 s repeat
        /// window.
        /// </summary>
        private static float _lastRequestAt = -10f;
        private static string _locale;

        // Set when KLIPY refuses the key; cleared by the next good answer or a reset.
        public static bool KeyRejected { get; private set; }

        // The key used when the config field is left blank.
        private const string BuiltInKey = "KLIPY_API_KEY_PLACEHOLDER";

        /// <summary>Your own key, or the built-in one when the config field is left blank.</summary>
        public static string Key
        {
            get
            {
                string configured = ConfiguredKey();
                return string.IsNullOrEmpty(configured) ? BuiltInKey : configured;
            }
        }

        /// <summary>
        /// Null when the config entry is missing. Otherwise trims spaces and surrounding quote
        /// marks, so a pasted `  "abc"  ` becomes abc.
        /// </summary>
        private static string ConfiguredKey()
        {
            string raw = ConfigManager.gifApiKey?.Value;
            return raw?.Trim().Trim('"', '\'').Trim();
        }

        /// <summary>
        /// True only while the config key is blank; Friendly words its key and rate-limit errors
        /// differently in that case.
        /// </summary>
        public static bool UsingBuiltInKey => BuiltInKey.Length > 0 && string.IsNullOrEmpty(ConfiguredKey());

        /// <summary>
        /// True means this install can search - either the player's own key, or
        /// the built-in one.
        /// </summary>
        public static bool Configured => GifUrlGuard.IsKey(Key);

        /// <summary>
        /// A missing config entry counts as allowed.
        /// </summary>
        public static bool AllowedByServer => ConfigManager.gifAllowShared == null || ConfigManager.gifAllowShared.Value;

        /// <summary>
        /// How strict KLIPY's own screen may be.  Read at request time.
        /// </summary>
        public static string ContentFilter
        {
            get
            {
                // A missing entry counts as High. Any value not listed falls to "high".
                switch (ConfigManager.gifContentFilter == null ? ConfigManager.GifContentFilter.High : ConfigManager.gifContentFilter.Value)
                {
                    case ConfigManager.GifContentFilter.Low: return "low";
                    case ConfigManager.GifContentFilter.Medium: return "medium";
                    default: return "high";
                }
            }
        }

        /// <summary>
        /// A random id, created once and kept in the config so it stays stable
        /// across restarts.
        /// </summary>
        private static string CustomerId
        {
            get
            {
                ConfigEntry<string> entry = ConfigManager.gifCustomerId;
                if (entry == null) return null;
                // On first use it generates 32 hex digits without dashes and writes them back to
                // the config entry, so later reads return the same value.
                if (string.IsNullOrEmpty(entry.Value)) entry.Value = Guid.NewGuid().ToString("N");
                return entry.Value;
            }
        }

        private static string Locale
        {
            get
            {
                // Worked out once per process and cached.
                if (_locale != null) return _locale;

                string region = "us";
                try
                {
                    string iso = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
                    // Accepts only two-letter alphabetic codes and skips "IV", which .NET reports
                    // for the invariant region; anything else keeps "us".
                    if (iso != null && iso.Length == 2
                        && char.IsLetter(iso[0]) && char.IsLetter(iso[1])
                        && !string.Equals(iso, "IV", StringComparison.OrdinalIgnoreCase))
                    {
                        region = iso.ToLowerInvariant();
                    }
                }
                catch (Exception)
                {
                    // Local results are a preference, not a need.
                }

                return _locale = region;
            }
        }

        // ---------------------------------------------------------------
        // Querying
        // ---------------------------------------------------------------

        public static void Begin(string query)
        {
            Fetch(GifKlipy.CleanQuery(query), 1, append: false);
        }

        public static void More()
        {
            if (!HasNext || State == Phase.Loading) return;
            // Continues the search that produced the shown results; a null ResultsQuery continues
            // trending.
            Fetch(ResultsQuery ?? string.Empty, _page + 1, append: true);
        }

        private static void Fetch(string query, int page, bool append)
        {
            string key = Key;
            // Without a usable key no request is made, and the state goes straight to Error.
            if (!GifUrlGuard.IsKey(key))
            {
                State = Phase.Error;
                Error = "No KLIPY API key is set.";
                return;
            }

            // Debounced by the caller; this only catches the same query being
            // asked twice in quick succession.
            if (Time.unscaledTime - _lastRequestAt < 0.25f && State == Phase.Loading && query == Requested) return;
            // An identical query repeated within 0.25 s while still loading returns just above
            // this line; a different query, or the same one later, goes through.
            _lastRequestAt = Time.unscaledTime;

            // The new id makes any earlier answer still in flight stale.
            int id = ++_requestId;
            Requested = query;
            State = Phase.Loading;
            Error = null;

            string url = query.Length == 0
                ? GifKlipy.TrendingUrl(key, page, CustomerId, Locale, ContentFilter)
                : GifKlipy.SearchUrl(key, query, page, CustomerId, Locale, ContentFilter);
            GifHttp.Get(url, 1500000L, (bytes, error) => OnAnswer(id, query, page, append, bytes, error), true);
        }

        private static void OnAnswer(int id, string query, int page, bool append, byte[] bytes, string error)
        {
            // Stale answers are dropped, whether from an older request or from before Reset.
            if (id != _requestId) return;

            if (error != null)
            {
                // The error text has a status line first, such as "HTTP 403", and any body after
                // the first newline, which ReadErrorMessage turns into KLIPY's own message.
                int split = error.IndexOf('\n');
                string status = split < 0 ? error : error.Substring(0, split);
                string said = split < 0 ? null : GifKlipy.ReadErrorMessage(error.Substring(split + 1));

                // A 401 or 403 status, or a message mentioning an API key, counts as the key being
                // refused.
                KeyRejected = status == "HTTP 401" || status == "HTTP 403"
                              || (said != null && said.IndexOf("api key", StringComparison.OrdinalIgnoreCase) >= 0);

                // Results and ResultsQuery keep their previous values; only the state and error
                // text change.
                State = Phase.Error;
                Error = Friendly(status, said);

                Diagnostics.Trace(() => $"gif: search \"{query}\" failed ({status}{(said != null ? ": " + said : "")}).");
                return;
            }

            string message;
            if (!GifKlipy.TryParse(Encoding.UTF8.GetString(bytes), out List<GifResult> pageResults, out bool hasNext, out message))
            {
                State = Phase.Error;
                Error = "KLIPY sent something unexpected (" + message + ").";
                return;
            }

            // A page-1 answer replaces the list and a More answer adds to it; KeyRejected clears
            // because the key was just accepted.
            if (!append) Results.Clear();
            Results.AddRange(pageResults);
            ResultsQuery = query;
            HasNext = hasNext;
            KeyRejected = false;
            _page = page;
            State = Phase.Ready;

            Diagnostics.Trace(() => $"gif: \"{query}\" page {page} -> {pageResults.Count} result(s), more={hasNext}.");
        }

        /// <summary>
        /// What actually happened, in words a player can act on.
        /// </summary>
        private static string Friendly(string status, string said)
        {
            if (KeyRejected)
            {
                return UsingBuiltInKey
                    ? "KLIPY did not accept the GIF key that comes with VikingOS. Put your own free key in GIF Search API Key (see the README)."
                    : "KLIPY did not accept the API key. Check GIF Search API Key in the settings.";
            }

            switch (status)
            {
                case "HTTP 429":
                    return UsingBuiltInKey
                        ? "The shared GIF allowance for this hour is used up - try again later, or put your own free key in GIF Search API Key."
                        : "Too many searches just now - wait a moment and try again.";
                case "HTTP 404":
                    return said != null ? "KLIPY says: " + said : "KLIPY could not find that.";
            }

            if (status != null && status.StartsWith("HTTP 5", StringComparison.Ordinal))
                return "KLIPY is having trouble right now.";

            return said != null ? "KLIPY says: " + said : "Could not reach KLIPY (" + status + ").";
        }

        /// <summary>
        /// Drops the in-flight request: a closed panel must not be repopulated
        /// by an answer that lands afterwards.
        /// </summary>
        public static void Reset()
        {
            // Bumping the id is what makes an answer already in flight stale; the rest returns the
            // state to Idle.
            _requestId++;
            Results.Clear();
            ResultsQuery = null;
            Requested = null;
            HasNext = false;
            State = Phase.Idle;
            Error = null;
            KeyRejected = false;
            _page = 0;
        }

        // ---------------------------------------------------------------
        // The "we sent one" receipt to KLIPY
        // ---------------------------------------------------------------

        public static void NotifyShared(GifResult result, string query)
        {
            string key = Key;
            if (result == null || !GifUrlGuard.IsKey(key) || !GifUrlGuard.IsSlug(result.Slug)) return;

            StringBuilder body = new StringBuilder("{");
            string customerId = CustomerId;
            if (!string.IsNullOrEmpty(customerId)) body.Append("\"customer_id\":\"").Append(customerId).Append("\",");
            body.Append("\"q\":\"").Append(JsonEscape(query ?? string.Empty)).Append("\"}");

            GifHttp.Post(GifKlipy.ShareTriggerUrl(key, result.Slug), body.ToString());
        }

        /// <summary>
        /// Escapes quotes and backslashes and turns control characters below space into spaces: a,
        /// quote, b, newline becomes a\"b followed by a space.
        /// </summary>
        private static string JsonEscape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 2);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public enum Phase
        {
            Idle,
            Loading,
            Ready,
            Error
        }
    }

    /// <summary>
    /// A GIF share as it is remembered on this machine.
    /// </summary>
    internal sealed class GifShareEntry
    {
        public long SenderId;
        public string Id;
        public string Url;
        public string Slug;
        public string Title;
    }

    /// <summary>
    /// Remembered GIF shares keyed by id.  Bounded - oldest shares are
    /// forgotten first.
    /// </summary>
    internal static class GifShareCache
    {
        /// <summary>
        /// At most this many distinct ids are kept.
        /// </summary>
        private const int MaxEntries = 200;

        private static readonly Dictionary<string, GifShareEntry> _entries = new Dictionary<string, GifShareEntry>();
        /// <summary>
        /// Insertion order of ids, used to forget the oldest first.
        /// </summary>
        private static readonly Queue<string> _order = new Queue<string>();

        public static int Count => _entries.Count;

        public static void Add(GifShareEntry entry)
        {
            if (entry == null || entry.Id == null) return;

            // Re-adding a known id replaces its entry but keeps its original place in the eviction
            // order.
            if (_entries.ContainsKey(entry.Id))
            {
                _entries[entry.Id] = entry;
                return;
            }

            // Adding the 201st distinct id evicts the oldest queued one.
            _entries[entry.Id] = entry;
            _order.Enqueue(entry.Id);
            while (_order.Count > MaxEntries) _entries.Remove(_order.Dequeue());
        }

        public static bool TryGet(string id, out GifShareEntry entry) => _entries.TryGetValue(id, out entry);

        public static void Remove(string id) => _entries.Remove(id);

        public static void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }
    }
}
