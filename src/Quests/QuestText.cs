using System;
using System.Collections.Generic;
using System.Globalization;

namespace VelriRen.Quests
{
    /// <summary>
    /// The wording decisions, kept away from the widget code so they can be read and changed in one
    /// place. Everything here is a fact the server sent, phrased for a player.
    /// </summary>
    internal static class QuestText
    {
        /// <summary>A readable duration; never "-1s".</summary>
        public static string Duration(int seconds)
        {
            // A negative duration, or the -1 meaning no timer, is shown as "0 s".
            if (seconds < 0) seconds = 0;
            var inv = CultureInfo.InvariantCulture;
            if (seconds >= 3600)
            {
                // From one hour up, seconds are dropped: 3725 gives "1 h 2 min" and 7200 gives "2
                // h".
                var h = seconds / 3600;
                var m = (seconds % 3600) / 60;
                return m == 0 ? h.ToString(inv) + " h" : h.ToString(inv) + " h " + m.ToString(inv) + " min";
            }
            // From 10 to 59 minutes, only whole minutes are shown: 754 gives "12 min".
            if (seconds >= 600) return (seconds / 60).ToString(inv) + " min";
            if (seconds >= 60)
            {
                var sSec = seconds % 60;
                // Under 10 minutes, seconds are kept: 75 gives "1 min 15 s" and 120 gives "2 min".
                return sSec == 0 ? (seconds / 60).ToString(inv) + " min" : (seconds / 60).ToString(inv) + " min " + sSec.ToString(inv) + " s";
            }
            return seconds.ToString(inv) + " s";
        }

        /// <summary>One readable line for a reward. The chance suffix appears only below 100, because "100 %" would be noise.</summary>
        public static string Reward(QuestReward r)
        {
            if (r == null) return "";
            string what;
            switch (r.Kind)
            {
                case "item":
                    // A readable label is preferred over the prefab name. Count is always at least
                    // 1 from the parser.
                    var itemName = r.Label.Length > 0 ? r.Label : r.Prefab;
                    what = itemName.Length == 0 ? "an item" : r.Count.ToString(CultureInfo.InvariantCulture) + " " + itemName;
                    break;
                case "skill_xp":
                    var skill = r.Label.Length > 0 ? r.Label : r.Skill;
                    what = skill.Length == 0 ? "experience" : skill + " experience";
                    break;
                case "flag":
                case "key":
                case "boost":
                    what = r.Label.Length > 0 ? r.Label : r.Kind;
                    break;
                case "random":
                    // Reward and Join call each other over the nested options. This recursion
                    // stays shallow only because the parser limits depth.
                    what = r.Options.Count == 0 ? "a surprise" : "one of " + Join(r.Options, " / ");
                    break;
                case "choose":
                    what = r.Options.Count == 0 ? "a choice" : "your choice of " + Join(r.Options, " / ");
                    break;
                default:
                    what = "something";
                    break;
            }
            // A chance of 0 still lists the reward, shown as " (0%)".
            return r.Chance >= 100 ? what : what + " (" + r.Chance.ToString(CultureInfo.InvariantCulture) + "%)";
        }

        private static string Join(List<QuestReward> list, string separator)
        {
            var parts = new List<string>(list.Count);
            foreach (var it in list) parts.Add(Reward(it));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// The reward summary for a quest row: automatic rewards only, because a choice is offered at
        /// hand-in rather than promised at posting. Pass <paramref name="skipChoose"/> false to include it.
        /// </summary>
        public static string RewardsLine(List<QuestReward> rewards, bool skipChoose)
        {
            var parts = new List<string>();
            foreach (var r in rewards)
            {
                // IsChoose decides what is skipped. Nothing else in the line leaves out any reward
                // kind.
                if (skipChoose && r.IsChoose) continue;
                var line = Reward(r);
                if (line.Length > 0) parts.Add(line);
            }
            return parts.Count == 0 ? "" : string.Join(", ", parts);
        }

        /// <summary>An objective's count: have/need for a goal, just have for a raw counter.</summary>
        public static string Count(QuestObjective o)
        {
            var inv = CultureInfo.InvariantCulture;
            return o.IsRawCounter ? o.Have.ToString(inv) : o.Have.ToString(inv) + "/" + o.Need.ToString(inv);
        }

        /// <summary>"Label  have/need", falling back to the id when the server sent no label.</summary>
        public static string ObjectiveLine(QuestObjective o)
        {
            var what = o.Label.Length > 0 ? o.Label : o.Id;
            return what.Length == 0 ? Count(o) : what + "  " + Count(o);
        }

        /// <summary>Strip anything the console rich-text dialect would render in a Label - a single angle bracket in a title would swallow the rest of the line.</summary>
        public static string Plain(string s)
        {
            // Both brackets are removed rather than escaped, so "<b>Wolf</b>" shows as "bWolf/b".
            return string.IsNullOrEmpty(s) ? "" : s.Replace("<", "").Replace(">", "");
        }

        /// <summary>A short attribution line, empty when there is no credit.</summary>
        public static string Credit(string credit)
        {
            return string.IsNullOrEmpty(credit) ? "" : "Quest by " + credit;
        }
    }
}
