/*
 * Turns a versioned JSON payload into journal and dialog objects for a quest panel without letting
 * bad input throw. Both public parsers first pass the text through TryRoot, which requires a JSON
 * object whose "v" equals SupportedVersion. They then read fields only through the tolerant
 * accessors Str, Int, Bool, Child, Array and Objects, and each of these returns a fallback for a
 * missing or mistyped value. Strings are limited in length and stripped of control characters by
 * Clean, and lists are capped by the Max constants while they are walked. Objectives and Rewards
 * serve both parsers, and Rewards recurses into options up to a fixed depth.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRen.Quests
{
    /// <summary>
    /// The server speaks JSON inside the console format; this module turns that JSON into the data
    /// the panel draws.
    ///
    /// The contract, everywhere on purpose:
    ///   - an unknown "v" is reported as not understood rather than guessed at;
    ///   - any field may be missing, empty, the wrong type or negative, and none of that throws -
    ///     a panel that crashes while drawing a quest is worse than one that shows nothing.
    /// </summary>
    internal static class QuestJson
    {
        /// <summary>The highest "v" this module understands.</summary>
        public const int SupportedVersion = 1;

        // Hard limits: a misbehaving or compromised server cannot make the panel render something
        // absurd.
        private const int MaxText = 6000;
        private const int MaxShort = 240;
        /// <summary>
        /// Non-object elements are skipped and do not count toward the MaxActive or MaxDone cap.
        /// </summary>
        private const int MaxActive = 100;
        private const int MaxDone = 400;
        private const int MaxEntries = 40;
        private const int MaxObjectives = 24;
        private const int MaxRewards = 24;
        private const int MaxOptions = 24;
        /// <summary>
        /// Rewards starts at depth 0, so option lists are read at depths 1 to 3, and a reward at
        /// depth 3 gets no Options from the payload.
        /// </summary>
        private const int MaxRewardDepth = 3;

        /// <summary>
        /// Parse the whole journal. Returns false, with a reason, when the payload could not be
        /// understood at all; individual malformed items are skipped, never fatal.
        /// </summary>
        public static bool TryParseJournal(string json, out QuestJournal journal, out string error)
        {
            journal = null;
            // On failure TryRoot has already set error, so journal stays null and the reason
            // passes through unchanged.
            if (!TryRoot(json, out var root, out error)) return false;

            try
            {
                // A negative or non-numeric maxActive becomes 0, and a missing tracked field
                // becomes the empty string.
                var result = new QuestJournal
                {
                    MaxActive = Math.Max(0, Int(root, "maxActive", 0)),
                    Tracked = Str(root, "tracked", MaxShort),
                };

                foreach (var q in Objects(root, "active", MaxActive))
                {
                    var id = Str(q, "id", MaxShort);
                    // Quests without an id are dropped. A numeric id such as 42 arrives through
                    // Str as the text "42", and a missing title falls back to the id.
                    if (id.Length == 0) continue;
                    var giver = Child(q, "giver");
                    var turnIn = Child(q, "turnIn");
                    var title = Str(q, "title", MaxShort);
                    // TimeLeftS tells absence apart from zero. Only an Integer or Float token
                    // counts, so a missing, null or quoted value gives -1, while 0 or a negative
                    // number gives 0. A value of 90.6 becomes 91 through Int.
                    var hasTimeLeft = q.TryGetValue("timeLeftS", StringComparison.Ordinal, out var left) && IsNumber(left);
                    // State accepts only the three listed words after lowering, so "READY" becomes
                    // "ready" and an unknown or missing state becomes "active".
                    result.Active.Add(new JournalQuest
                    {
                        Id = id,
                        Title = title.Length > 0 ? title : id,
                        State = State(Str(q, "state", 24), "active", "ready", "retired"),
                        GiverNpc = Str(giver, "npc", MaxShort),
                        GiverName = Str(giver, "name", MaxShort),
                        GiverTown = Str(giver, "town", MaxShort),
                        TurnInName = Str(turnIn, "name", MaxShort),
                        TurnInHint = Str(turnIn, "hint", MaxShort),
                        Text = Str(q, "text", MaxText),
                        Credit = Str(q, "credit", MaxShort),
                        TimeLeftS = hasTimeLeft ? Math.Max(0, Int(q, "timeLeftS", 0)) : -1,
                        Objectives = Objectives(q),
                        Rewards = Rewards(Array(q, "rewards"), 0),
                    });
                }

                // A missing, zero or negative times reads as 1.
                foreach (var q in Objects(root, "done", MaxDone))
                {
                    var id = Str(q, "id", MaxShort);
                    if (id.Length == 0) continue;
                    var title = Str(q, "title", MaxShort);
                    result.Done.Add(new DoneQuest { Id = id, Title = title.Length > 0 ? title : id, Times = Math.Max(1, Int(q, "times", 1)) });
                }

                journal = result;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while building the lists turns into a false result with its
                // message, and journal stays null.
                error = "the journal could not be read: " + ex.Message;
                return false;
            }
        }

        /// <summary>Parse one character's part of a dialog session.</summary>
        public static bool TryParseDialog(string json, out QuestDialog dialog, out string error)
        {
            dialog = null;
            if (!TryRoot(json, out var root, out error)) return false;

            try
            {
                // A missing or non-object npc gives null here, and every Str call on it then
                // returns the empty string.
                var npc = Child(root, "npc");
                var result = new QuestDialog
                {
                    NpcId = Str(npc, "id", MaxShort),
                    NpcName = Str(npc, "name", MaxShort),
                    NpcRole = Str(npc, "role", MaxShort),
                    NpcTown = Str(npc, "town", MaxShort),
                    PlayerTitle = Str(root, "playerTitle", MaxShort),
                    NothingText = Str(root, "nothingText", MaxText),
                };

                foreach (var e in Objects(root, "entries", MaxEntries))
                {
                    var id = Str(e, "quest", MaxShort);
                    if (id.Length == 0) continue;
                    var title = Str(e, "title", MaxShort);
                    // Unlike the journal, the dialog state is only lowered, not checked against
                    // known words, and TimeLeftS defaults to 0 rather than -1.
                    result.Entries.Add(new DialogEntry
                    {
                        QuestId = id,
                        State = Str(e, "state", 24).ToLowerInvariant(),
                        Title = title.Length > 0 ? title : id,
                        Reason = Str(e, "reason", MaxText),
                        TimeLeftS = Math.Max(0, Int(e, "timeLeftS", 0)),
                        Text = Str(e, "text", MaxText),
                        Refuse = Str(e, "refuse", MaxText),
                        Credit = Str(e, "credit", MaxShort),
                        Choice = Bool(e, "choice", false),
                        Choices = Math.Max(0, Int(e, "choices", 0)),
                        Objectives = Objectives(e),
                        Rewards = Rewards(Array(e, "rewards"), 0),
                    });
                }

                dialog = result;
                return true;
            }
            catch (Exception ex)
            {
                error = "the dialog could not be read: " + ex.Message;
                return false;
            }
        }

        // -------------------------------------------------------------- structure

        private static bool TryRoot(string json, out JObject root, out string error)
        {
            root = null;
            error = null;
            // Null or empty text is refused before any parsing.
            if (string.IsNullOrEmpty(json)) { error = "nothing to read"; return false; }

            JToken token;
            // Parse errors become a message rather than an exception.
            try { token = JToken.Parse(json); }
            catch (Exception ex) { error = "not JSON: " + ex.Message; return false; }

            if (!(token is JObject o)) { error = "not a JSON object"; return false; }

            // A missing "v" reads as 0 and is refused. Because Int also accepts strings and
            // floats, "1" and 1.4 both pass as version 1.
            var v = Int(o, "v", 0);
            if (v != SupportedVersion)
            {
                error = "version " + v.ToString(CultureInfo.InvariantCulture) + " is not understood (this reader reads "
                    + SupportedVersion.ToString(CultureInfo.InvariantCulture) + ")";
                return false;
            }

            root = o;
            return true;
        }

        private static List<QuestObjective> Objectives(JObject parent)
        {
            var list = new List<QuestObjective>();
            foreach (var it in Objects(parent, "objectives", MaxObjectives))
            {
                // Negative counts are clamped to 0 before the done rule, so have 3 and need 3 is
                // done, while have 5 and need 0 is not. An explicit "done" of an unreadable type
                // reads as false.
                var have = Math.Max(0, Int(it, "have", 0));
                var need = Math.Max(0, Int(it, "need", 0));
                list.Add(new QuestObjective
                {
                    Id = Str(it, "id", MaxShort),
                    Kind = Str(it, "kind", 24).ToLowerInvariant(),
                    Label = Str(it, "label", MaxShort),
                    Have = have,
                    Need = need,
                    // An explicit done always wins; a counted item is done when it has reached its
                    // target, and a raw counter (need 0) is never "done" because nobody set a goal.
                    Done = it.ContainsKey("done") ? Bool(it, "done", false) : (need > 0 && have >= need),
                });
            }
            return list;
        }

        /// <summary>Rewards, with bounded nesting so a hostile server cannot recurse the panel.</summary>
        private static List<QuestReward> Rewards(JArray array, int depth)
        {
            var list = new List<QuestReward>();
            if (array == null) return list;

            foreach (var tok in array)
            {
                // The cap is checked against accepted rewards, so skipped tokens do not use up
                // slots. The top level uses MaxRewards and nested option lists use MaxOptions.
                if (list.Count >= (depth == 0 ? MaxRewards : MaxOptions)) break;
                if (!(tok is JObject it)) continue;

                var kind = Str(it, "kind", 24).ToLowerInvariant();
                // A reward with no usable kind is dropped together with any options it holds.
                if (kind.Length == 0) continue;

                // Count is at least 1 and amount at least 0. Chance is clamped into 0..100 and is
                // 100 when missing, so 150 becomes 100 and -5 becomes 0.
                var reward = new QuestReward
                {
                    Kind = kind,
                    Label = Str(it, "label", MaxShort),
                    Prefab = Str(it, "prefab", MaxShort),
                    Count = Math.Max(1, Int(it, "count", 1)),
                    Skill = Str(it, "skill", MaxShort),
                    Amount = Math.Max(0, Int(it, "amount", 0)),
                    Chance = Math.Min(100, Math.Max(0, Int(it, "chance", 100))),
                };
                // Each level passes depth + 1, so nesting stops after three levels of options
                // whatever the payload holds.
                if (depth < MaxRewardDepth) reward.Options = Rewards(Array(it, "options"), depth + 1);
                list.Add(reward);
            }
            return list;
        }

        private static string State(string value, string fallback, params string[] known)
        {
            // value comes from Str and so is never null. The lowered text is compared in order,
            // and the first match is returned.
            var v = value.ToLowerInvariant();
            foreach (var k in known) if (v == k) return v;
            return fallback;
        }

        // ------------------------------------------------------ tolerant accessors

        private static JObject Child(JObject parent, string key) =>
            parent != null && parent.TryGetValue(key, StringComparison.Ordinal, out var t) ? t as JObject : null;

        /// <summary>
        /// Child and Array return null for a missing key or a value of another type, and every
        /// caller treats null as empty.
        /// </summary>
        private static JArray Array(JObject parent, string key) =>
            parent != null && parent.TryGetValue(key, StringComparison.Ordinal, out var t) ? t as JArray : null;

        /// <summary>
        /// The walk is lazy: elements are read as the caller's foreach advances, non-objects are
        /// skipped without counting, and the walk ends after max objects.
        /// </summary>
        private static IEnumerable<JObject> Objects(JObject parent, string key, int max)
        {
            var arr = Array(parent, key);
            if (arr == null) yield break;
            var n = 0;
            foreach (var tok in arr)
            {
                if (!(tok is JObject o)) continue;
                // The comparison uses n before incrementing, so exactly max objects are yielded
                // and the next object ends the walk.
                if (n++ >= max) yield break;
                yield return o;
            }
        }

        private static bool IsNumber(JToken t) => t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float);

        /// <summary>
        /// Only strings and numbers are read. Booleans, null, arrays and objects give the empty
        /// string.
        /// </summary>
        private static string Str(JObject parent, string key, int max)
        {
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out var t)) return "";
            switch (t.Type)
            {
                case JTokenType.String: return Clean((string)t, max);
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Numbers are formatted with the invariant culture, so 1.5 reads as "1.5"
                    // whatever the system locale.
                    return Clean(Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture), max);
                default: return "";
            }
        }

        private static int Int(JObject parent, string key, int fallback)
        {
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out var t)) return fallback;
            switch (t.Type)
            {
                case JTokenType.Integer:
                    // An out-of-range integer (someone's error or a hostile payload) must CLAMP, not
                    // wrap: a raw (int) cast would turn 2147483648 into -2147483648. So go via the
                    // boxed value.
                    return ClampToInt(((JValue)t).Value);
                case JTokenType.Float:
                    var f = (double)t;
                    if (double.IsNaN(f)) return fallback;
                    // Floats saturate at the int range. Otherwise they round with Math.Round's
                    // default to-even rule, so 2.5 gives 2 and 3.5 gives 4.
                    return f >= int.MaxValue ? int.MaxValue : f <= int.MinValue ? int.MinValue : (int)Math.Round(f);
                case JTokenType.String:
                    // Only plain integers in invariant form such as "-12" parse. "12.5" or " "
                    // yields the fallback.
                    return int.TryParse((string)t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : fallback;
                default: return fallback;
            }
        }

        /// <summary>Saturating conversion for an Integer token: a value that does not fit an int becomes
        /// the nearest int rather than a wrapped one.</summary>
        private static int ClampToInt(object boxed)
        {
            switch (boxed)
            {
                case int direct: return direct;
                // A long outside the int range saturates, so 2147483648 becomes int.MaxValue and
                // -3000000000 becomes int.MinValue.
                case long i64: return i64 > int.MaxValue ? int.MaxValue : i64 < int.MinValue ? int.MinValue : (int)i64;
            }
            // A number beyond Int64 arrives as a BigInteger. Saturate.
            if (boxed != null && boxed.GetType().Name == "BigInteger") return int.MaxValue;
            try
            {
                // Any other boxed type goes through Convert, and a failed conversion yields 0.
                return Convert.ToInt32(boxed, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return 0; }
        }

        private static bool Bool(JObject parent, string key, bool fallback)
        {
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out var t)) return fallback;
            switch (t.Type)
            {
                case JTokenType.Boolean: return (bool)t;
                // An integer is true when it is non-zero after the same clamping Int applies.
                // Floats, null and other types give the fallback.
                case JTokenType.Integer: return Int(parent, key, 0) != 0;
                case JTokenType.String:
                    // Strings are compared case-insensitively after trimming, so " TRUE " is true
                    // and "yes" gives the fallback.
                    var s = ((string)t).Trim();
                    if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
                    return fallback;
                default: return fallback;
            }
        }

        /// <summary>
        /// Clamp length and drop control characters; newlines are kept and tabs become spaces.
        /// </summary>
        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Truncation happens before characters are removed, so the result can be shorter than
            // max.
            if (s.Length > max) s = s.Substring(0, max);

            StringBuilder sb = null;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                var isTab = c == '\t';
                if ((c < ' ' && c != '\n' && !isTab) || c == 0x7F || isTab)
                {
                    // The builder is created only at the first character that changes, seeded with
                    // the unchanged prefix. A string with nothing to strip is used as it is.
                    if (sb == null) sb = new StringBuilder(s, 0, i, s.Length);
                    if (isTab) sb.Append(' ');
                    continue;
                }
                sb?.Append(c);
            }
            // The final Trim also removes leading and trailing newlines and any spaces that tabs
            // became, so "\tHi\n" becomes "Hi".
            return (sb != null ? sb.ToString() : s).Trim();
        }
    }
}
