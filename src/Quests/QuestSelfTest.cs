/*
 * Runs an offline self-test of the quest client code. Fixed JSON documents held as constants go
 * through QuestJson's journal and dialog readers. The results, along with hand-built rewards and
 * objectives, are checked against QuestText's wording, QuestTracker.Build's choice of blocks, and
 * PinSet's toggling, saving and loading. Run is the only entry point: it stores the output sink
 * and zeroes the counters that Check and every group method share. The groups run in a fixed
 * order, and a failed check is counted and printed rather than thrown; Run returns the number of
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VelriRen.Quests
{
    /// <summary>
    /// The quest system's offline self-test - `questcheck`. It holds pinned copies of the
    /// documents the server sends. They must parse into what the journal, the dialog and the
    /// tracker make of them. A document that is wrong must parse into nothing wild.
    /// </summary>
    static class QuestSelfTest
    {
        // ---- The pinned documents ---------------------------------------------------------

        private const string PinnedJournal =
            "{\"v\":1,\"maxActive\":10,\"tracked\":\"britain_crier_news\",\"active\":[" +
            "{\"id\":\"britain_crier_news\",\"title\":\"Word from the Crier\",\"state\":\"ready\"," +
            "\"giver\":{\"npc\":\"britain.towncrier\",\"name\":\"Gwen the Crier\",\"town\":\"britain\"}," +
            "\"turnIn\":{\"npc\":null,\"name\":\"The Warriors' Guildmaster\",\"hint\":null}," +
            "\"text\":\"The Warriors' hall is where the Guildmaster keeps his post. Speak with him there.\"," +
            "\"objectives\":[{\"id\":\"meet\",\"kind\":\"talk\",\"label\":\"The Warriors' Guildmaster\",\"have\":1,\"need\":1,\"done\":true}]," +
            "\"timeLeftS\":null,\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":10}]}," +
            "{\"id\":\"britain_tailor_hides\",\"title\":\"Hides for the Looms\",\"state\":\"ready\"," +
            "\"giver\":{\"npc\":\"britain.tailorguildmaster\",\"name\":\"Mistress Edda\",\"town\":\"britain\"}," +
            "\"turnIn\":{\"npc\":null,\"name\":\"The Tailors' Guildmaster\",\"hint\":null}," +
            "\"text\":\"Five deer hides, no fewer. The deer keep to the open meadows.\"," +
            "\"objectives\":[{\"id\":\"hides\",\"kind\":\"collect\",\"label\":\"DeerHide\",\"have\":3,\"need\":5,\"done\":false}]," +
            "\"timeLeftS\":null,\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":40}]}]," +
            "\"done\":[{\"id\":\"britain_warriors_boars\",\"title\":\"Boars at the Gates\",\"times\":1}]}";

        /// <summary>
        /// A giver offering one quest whose single talk objective stands at 0 of 1, with a refusal
        /// line and no choice of reward; Dialog expects an offer that is not yet reportable.
        /// </summary>
        private const string PinnedOffer =
            "{\"v\":1,\"npc\":{\"id\":\"britain.towncrier\",\"name\":\"Gwen the Crier\",\"role\":\"TownCrier\",\"town\":\"britain\"}," +
            "\"playerTitle\":\"Journeyman Blacksmith\",\"nothingText\":null,\"entries\":[" +
            "{\"quest\":\"britain_crier_news\",\"state\":\"offer\",\"title\":\"Word from the Crier\"," +
            "\"text\":\"Hear me, traveller! The Warriors' Guild wants strong arms, and my voice carries only so far. Walk to their hall and tell the Guildmaster that the crier sent thee.\"," +
            "\"refuse\":\"Then the news must find other legs.\"," +
            "\"objectives\":[{\"id\":\"meet\",\"kind\":\"talk\",\"label\":\"The Warriors' Guildmaster\",\"have\":0,\"need\":1,\"done\":false}]," +
            "\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":10}],\"choice\":false}]}";

        /// <summary>
        /// A giver with an empty entries array and a nothingText line; its null playerTitle is
        /// expected to read back as the empty string.
        /// </summary>
        private const string NothingToOffer =
            "{\"v\":1,\"npc\":{\"id\":\"britain.warriors\",\"name\":\"The Guildmaster\",\"role\":\"WarriorsGuildmaster\",\"town\":\"britain\"}," +
            "\"playerTitle\":null,\"nothingText\":\"I have no work for thee today.\",\"entries\":[]}";

        // A report carrying a choice of rewards, a locked quest, a cooldown and a quest that
        // lets the player choose a side: every entry shape a dialog can carry.
        private const string MixedDialog =
            "{\"v\":1,\"npc\":{\"id\":\"g.npc\",\"name\":\"Gee\",\"role\":\"\",\"town\":\"\"},\"playerTitle\":null,\"nothingText\":null,\"entries\":[" +
            "{\"quest\":\"rep\",\"state\":\"report\",\"title\":\"Report\",\"text\":\"Well done\",\"objectives\":[]," +
            "\"rewards\":[{\"kind\":\"choose\",\"options\":[{\"kind\":\"item\",\"prefab\":\"Wood\",\"label\":\"Wood\",\"count\":10},{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":5}]}],\"choice\":true,\"choices\":2}," +
            "{\"quest\":\"lock\",\"state\":\"locked\",\"title\":\"Locked\",\"reason\":\"You need the flag vip.\"}," +
            "{\"quest\":\"cool\",\"state\":\"cooldown\",\"title\":\"Cool\",\"timeLeftS\":3600}," +
            "{\"quest\":\"tribes_i001e_the_tribes_united\",\"state\":\"report\",\"title\":\"The Tribes United\"," +
            "\"text\":\"Choose a side.\",\"credit\":\"Fjordstrider\",\"objectives\":[{\"id\":\"o\",\"kind\":\"talk\",\"label\":\"The King's Astronomer\",\"have\":1,\"need\":1,\"done\":true}]," +
            "\"rewards\":[{\"kind\":\"choose\",\"options\":[{\"kind\":\"flag\",\"label\":\"Stand with the clans\"}," +
            "{\"kind\":\"key\",\"label\":\"Take the key\"},{\"kind\":\"boost\",\"label\":\"Stand with the fire-priests\"}]}],\"choice\":true,\"choices\":3}]}";

        /// <summary>
        /// The first quest is retired, has no giver or turn-in names, and holds an objective with
        /// an empty kind that is not done although have equals need. The second quest is timed, has
        /// a turn-in hint and an author, and holds a 25 percent reward, a random reward and a
        /// reward of an unknown kind. Tracked is null.
        /// </summary>
        private const string OddJournal =
            "{\"v\":1,\"maxActive\":10,\"tracked\":null,\"active\":[" +
            "{\"id\":\"gone\",\"title\":\"Old Quest\",\"state\":\"retired\"," +
            "\"giver\":{\"npc\":null,\"name\":null,\"town\":null},\"turnIn\":{\"npc\":null,\"name\":null,\"hint\":null}," +
            "\"text\":\"This quest is no longer available. You can abandon it.\"," +
            "\"objectives\":[{\"id\":\"o1\",\"kind\":\"\",\"label\":\"o1\",\"have\":2,\"need\":2,\"done\":false}]," +
            "\"timeLeftS\":null,\"rewards\":[]}," +
            "{\"id\":\"timed\",\"title\":\"Against the Clock\",\"state\":\"active\"," +
            "\"giver\":{\"npc\":\"x\",\"name\":\"X\",\"town\":\"t\"},\"turnIn\":{\"npc\":null,\"name\":\"Y\",\"hint\":\"the north gate\"}," +
            "\"text\":\"Hurry\",\"objectives\":[{\"id\":\"a\",\"kind\":\"kill\",\"label\":\"Boar\",\"have\":1,\"need\":5,\"done\":false}]," +
            "\"timeLeftS\":600,\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":3,\"chance\":25}," +
            "{\"kind\":\"random\",\"options\":[{\"kind\":\"item\",\"prefab\":\"Wood\",\"label\":\"Wood\",\"count\":1},{\"kind\":\"skill_xp\",\"skill\":\"Swords\",\"label\":\"Swords\",\"amount\":50}]}," +
            "{\"kind\":\"mystery\"}],\"credit\":\"Fjordstrider\"}],\"done\":[]}";

        /// <summary>
        /// Tallies shared by Check and read by Run for the summary; Run zeroes both, so each call
        /// reports only its own checks.
        /// </summary>
        private static int _failed;
        private static int _passed;
        /// <summary>
        /// The sink every output line goes through; Run sets it before any group runs.
        /// </summary>
        private static Action<string> _say;

        /// <summary>
        /// Counts one result and prints one line. The detail is printed only on a failure and only
        /// when given: Check("x", false, "bad") prints "  FAIL  x  (bad)", while a passing check
        /// prints "  ok    x" whatever detail it carries.
        /// </summary>
        private static void Check(string what, bool ok, string detail = null)
        {
            if (ok) _passed++; else _failed++;
            _say(ok ? "  ok    " + what : "  FAIL  " + what + (detail != null && !ok ? "  (" + detail + ")" : ""));
        }

        /// <summary>
        /// Returns the number of failed checks, so a caller can treat zero as success.
        /// </summary>
        public static int Run(Action<string> say)
        {
            _say = say;
            // Zeroing here keeps a second run from adding to the first run's tallies.
            _failed = _passed = 0;

            // Journal and Dialog return early when a pinned document fails to parse. Their
            // remaining checks are then skipped rather than counted as failures, so the summary
            // shows fewer checks in total.
            Journal();
            Dialog();
            Text();
            Pins();
            Hostile();

            say(string.Format("questcheck (offline): {0} passed, {1} failed", _passed, _failed));
            return _failed;
        }

        // ---- 1. The journal --------------------------------------------------------------
        static void Journal()
        {
            _say("questcheck: the journal");
            string why;
            QuestJournal j;
            // The reader's reason is passed as the detail, so a failed parse prints why.
            bool ok = QuestJson.TryParseJournal(PinnedJournal, out j, out why);
            Check("the pinned journal is read", ok && j != null, why);
            // Every check below dereferences j, so none of them could run after a failed parse.
            if (!ok) return;

            Check("two active quests, ten allowed",
                j.Active.Count == 2 && j.MaxActive == 10);
            Check("the tracked quest is named and found",
                j.Tracked == "britain_crier_news" && j.TrackedQuest != null && j.TrackedQuest.Title == "Word from the Crier");

            var q = j.Find("britain_crier_news");
            Check("a quest's id, title, state", q != null && q.Id == "britain_crier_news" && q.Title == "Word from the Crier"
                && q.State == "ready" && q.IsReady);
            // The document's turn-in hint is null, and it must come back as the empty string.
            Check("its giver and its turn-in", q != null && q.GiverName == "Gwen the Crier" && q.GiverTown == "britain"
                && q.TurnInName == "The Warriors' Guildmaster" && q.TurnInHint == "");
            Check("its text", q != null && q.Text.StartsWith("The Warriors' hall"));
            // A null timeLeftS reads as -1, meaning no limit; 0 means out of time, as Hostile
            // checks.
            Check("a null time limit is no limit", q != null && q.TimeLeftS == -1);

            Check("a talk objective, done", q != null && q.Objectives.Count == 1 && q.Objectives[0].Kind == "talk"
                && q.Objectives[0].Done && q.Objectives[0].Have == 1 && q.Objectives[0].Need == 1);

            // The document gives no chance for this reward, so 100 is the expected default when
            // chance is missing.
            Check("a reward: item, label, count", q != null && q.Rewards.Count == 1
                && q.Rewards[0].Kind == "item" && q.Rewards[0].Label == "Coins" && q.Rewards[0].Count == 10
                && q.Rewards[0].Chance == 100);

            var t = j.Find("britain_tailor_hides");
            // Guarding on the count keeps a misread objective list from throwing here; h stays
            // null and the next checks fail instead.
            var h = t != null && t.Objectives.Count == 1 ? t.Objectives[0] : null;
            Check("a collect objective: three of five, not done", h != null && h.Kind == "collect"
                && h.Have == 3 && h.Need == 5 && !h.Done);
            // Fraction is have over need, 3 / 5 = 0.6. It is compared with a small tolerance
            // because it is a float.
            Check("and its bar is three fifths", h != null && Math.Abs(h.Fraction - 0.6f) < 1e-3f);

            Check("the finished list: id, title, times", j.Done.Count == 1 && j.Done[0].Id == "britain_warriors_boars"
                && j.Done[0].Title == "Boars at the Gates" && j.Done[0].Times == 1);

            string why2; QuestJournal j2;
            ok = QuestJson.TryParseJournal(OddJournal, out j2, out why2);
            // The count guards the Find calls below; a wrong count fails this check, but the group
            // goes on while ok is true.
            Check("a journal with a retired quest, a timed one and odd rewards is read", ok && j2 != null && j2.Active.Count == 2, why2);
            if (!ok) return;
            // A null tracked id reads as "", and TrackedQuest finds nothing for it.
            Check("nothing tracked (null) is the empty id", j2.Tracked == "" && j2.TrackedQuest == null);

            var gone = j2.Find("gone");
            Check("a retired quest says so", gone != null && gone.IsRetired && gone.Title == "Old Quest");
            // The objective has an empty kind, so it is a raw counter. QuestText.Count prints just
            // the have value, "2", and its Fraction stays 0 even though have and need are both 2.
            Check("and its objective is a raw counter, without a target",
                gone != null && gone.Objectives.Count == 1 && gone.Objectives[0].IsRawCounter
                && QuestText.Count(gone.Objectives[0]) == "2" && gone.Objectives[0].Fraction == 0);

            var timed = j2.Find("timed");
            // 600 seconds is exactly ten minutes, so Duration prints "10 min" with no seconds
            // part.
            Check("a time limit in seconds", timed != null && timed.TimeLeftS == 600 && QuestText.Duration(timed.TimeLeftS) == "10 min");
            Check("the author of a quest", timed != null && timed.Credit == "Fjordstrider" && QuestText.Credit(timed.Credit) == "Quest by Fjordstrider");
            Check("a turn-in hint", timed != null && timed.TurnInName == "Y" && timed.TurnInHint == "the north gate");
            // The count of three confirms the unknown kind was kept rather than dropped.
            Check("a reward under 100 percent keeps its chance", timed != null && timed.Rewards.Count == 3 && timed.Rewards[0].Chance == 25);
            Check("a random reward keeps its options", timed != null && timed.Rewards[1].Kind == "random"
                && timed.Rewards[1].Options.Count == 2 && timed.Rewards[1].Options[1].Kind == "skill_xp");
            // A kind the text code does not know still reads as a reward and is drawn with the
            // fallback word "something".
            Check("a reward kind nobody has heard of is kept, and drawn as something",
                timed != null && timed.Rewards[2].Kind == "mystery" && QuestText.Reward(timed.Rewards[2]) == "something");
        }

        // ---- 2. The dialog ---------------------------------------------------------------
        static void Dialog()
        {
            _say("questcheck: the dialog");
            string why;
            QuestDialog d;
            bool ok = QuestJson.TryParseDialog(PinnedOffer, out d, out why);
            Check("the pinned offer is read", ok && d != null, why);
            if (!ok) return;

            Check("the NPC: id, name, role, town", d.NpcId == "britain.towncrier" && d.NpcName == "Gwen the Crier"
                && d.NpcRole == "TownCrier" && d.NpcTown == "britain");
            // A null nothingText reads as "", just as a null playerTitle does below.
            Check("the player's title, and no nothing-to-say line", d.PlayerTitle == "Journeyman Blacksmith" && d.NothingText == "");
            // o is null unless there is exactly one entry, so every later check on o fails cleanly
            // instead of throwing.
            var o = d.Entries.Count == 1 ? d.Entries[0] : null;
            Check("one entry, an offer", o != null && o.State == "offer"
                && o.QuestId == "britain_crier_news" && o.Title == "Word from the Crier");
            Check("its text and the line for a refusal", o != null && o.Text.StartsWith("Hear me, traveller!")
                && o.Refuse == "Then the news must find other legs.");
            // AllObjectivesDone is false as soon as one objective is not done; here the only one
            // is at 0 of 1.
            Check("its objective is not done, so the quest is not yet reportable",
                o != null && o.Objectives.Count == 1 && !o.Objectives[0].Done && !o.AllObjectivesDone);
            // With choice false there is no chooser and Choices stays 0.
            Check("no choice of reward", o != null && !o.Choice && o.Choices == 0 && o.Chooser == null);
            Check("no author", o != null && o.Credit == "");

            string why2; QuestDialog bare;
            ok = QuestJson.TryParseDialog(NothingToOffer, out bare, out why2);
            // The giver's line for having nothing is kept as sent, and its null title becomes "".
            Check("a giver with nothing to offer", ok && bare.Entries.Count == 0
                && bare.NothingText == "I have no work for thee today." && bare.PlayerTitle == "", why2);

            // ---- Four entries of one dialog: a choice of reward, locked, cooling, choosing a side.
            string why3; QuestDialog big;
            ok = QuestJson.TryParseDialog(MixedDialog, out big, out why3);
            Check("a dialog with a report, a lock, a cooldown and a side to take is read", ok && big.Entries.Count == 4, why3);
            if (!ok) return;

            var r = big.Entries[0];
            Check("a report with a choice of two items", r.State == "report" && r.Choice && r.Choices == 2
                && r.Chooser != null && r.Chooser.Options.Count == 2);
            // Options keep the document's order because a turn-in refers to a choice by index:
            // index 1 is the second option, 5 Coins.
            Check("the second option is the one TurnIn index 1 means",
                r.Chooser != null && r.Chooser.Options[1].Label == "Coins" && r.Chooser.Options[1].Count == 5);
            // An empty objective list counts as all done, so a report with no objectives can still
            // be handed in.
            Check("no objectives means they are all done", r.AllObjectivesDone);
            // With true, the choose reward is left out of the plain line, leaving it empty here.
            // With false, it is spelled out as "your choice of" followed by the options joined
            // with " / ".
            Check("a choice is not listed among the rewards in plain", QuestText.RewardsLine(r.Rewards, true) == ""
                && QuestText.RewardsLine(r.Rewards, false) == "your choice of 10 Wood / 5 Coins");

            var l = big.Entries[1];
            // A locked entry carries only its reason, so it has no body and its text reads as "".
            Check("a locked entry: the reason, and no body", l.State == "locked" && l.Reason == "You need the flag vip."
                && !l.HasBody && l.Text == "");

            var c = big.Entries[2];
            // 3600 seconds is one whole hour, so Duration prints "1 h" without a minutes part;
            // cooldown entries have no body either.
            Check("a cooldown entry: the time left", c.State == "cooldown" && c.TimeLeftS == 3600
                && QuestText.Duration(c.TimeLeftS) == "1 h" && !c.HasBody);

            var side = big.Entries[3];
            Check("the author on a dialog entry", side.Credit == "Fjordstrider");
            // Choices equals the number of options, three here, since each side is picked by its
            // position.
            Check("a choice of sides: three options by position", side.Chooser != null && side.Chooser.Options.Count == 3 && side.Choices == 3);
            // Flag, key and boost carry no count, so Reward prints their label alone.
            Check("flag, key and boost options carry only their label", side.Chooser != null
                && side.Chooser.Options[0].Kind == "flag" && side.Chooser.Options[1].Kind == "key" && side.Chooser.Options[2].Kind == "boost"
                && QuestText.Reward(side.Chooser.Options[0]) == "Stand with the clans"
                && QuestText.Reward(side.Chooser.Options[1]) == "Take the key"
                && QuestText.Reward(side.Chooser.Options[2]) == "Stand with the fire-priests");
            Check("a side to take is not a thing to carry (no count, no prefab)", side.Chooser != null
                && side.Chooser.Options[0].Prefab == "" && side.Chooser.Options[0].Amount == 0);
        }

        // ---- 3. The words ----------------------------------------------------------------
        static void Text()
        {
            _say("questcheck: the words");
            // Duration shows at most two units and drops a zero trailing unit: 125 s is "2 min 5
            // s", 3900 s is "1 h 5 min", 3600 s is "1 h", and a negative input reads "0 s". The
            // detail joins the actual outputs for all but the negative case.
            Check("durations", QuestText.Duration(0) == "0 s" && QuestText.Duration(45) == "45 s"
                && QuestText.Duration(60) == "1 min" && QuestText.Duration(125) == "2 min 5 s"
                && QuestText.Duration(600) == "10 min" && QuestText.Duration(3600) == "1 h"
                && QuestText.Duration(3900) == "1 h 5 min" && QuestText.Duration(-5) == "0 s",
                QuestText.Duration(0) + "|" + QuestText.Duration(45) + "|" + QuestText.Duration(60) + "|"
                + QuestText.Duration(125) + "|" + QuestText.Duration(600) + "|" + QuestText.Duration(3600) + "|"
                + QuestText.Duration(3900));

            // These two rewards are reused below, alone, inside a random reward and in a reward
            // line, so their wording must agree across those checks.
            var coins = new QuestReward { Kind = "item", Label = "Coins", Prefab = "Coins", Count = 50 };
            var xp = new QuestReward { Kind = "skill_xp", Label = "Swords", Skill = "Swords", Amount = 20 };
            Check("an item: count and name", QuestText.Reward(coins) == "50 Coins");
            Check("skill experience names the skill", QuestText.Reward(xp) == "Swords experience");
            // A chance is appended in brackets after the ordinary wording, "2 Wood (25%)".
            Check("a chance shows as a percentage", QuestText.Reward(new QuestReward { Kind = "item", Label = "Wood", Count = 2, Chance = 25 }) == "2 Wood (25%)");
            Check("an item with no label falls back to its prefab", QuestText.Reward(new QuestReward { Kind = "item", Prefab = "DeerHide", Count = 3 }) == "3 DeerHide");
            // Options = { coins, xp } adds to the list the reward already holds, so Options must
            // exist as soon as a QuestReward is constructed. The random reward prints "one of" and
            // its options joined with " / ".
            Check("a random reward lists what it may be", QuestText.Reward(new QuestReward { Kind = "random", Options = { coins, xp } }) == "one of 50 Coins / Swords experience");
            // Fallbacks: an unknown kind reads "something", and an item with neither label nor
            // prefab reads "an item".
            Check("an unknown kind and a nameless item still read",
                QuestText.Reward(new QuestReward { Kind = "mystery" }) == "something" && QuestText.Reward(new QuestReward { Kind = "item" }) == "an item");
            Check("a reward line joins with commas", QuestText.RewardsLine(new List<QuestReward> { coins, xp }, true) == "50 Coins, Swords experience");

            var kill = new QuestObjective { Id = "boars", Kind = "kill", Label = "Boar", Have = 3, Need = 5 };
            // The line is the label, two spaces, then have/need: "Boar  3/5".
            Check("an objective line", QuestText.ObjectiveLine(kill) == "Boar  3/5");
            Check("an objective with no label uses its id", QuestText.ObjectiveLine(new QuestObjective { Id = "step", Kind = "talk", Have = 0, Need = 1 }) == "step  0/1");
            // A raw counter (empty kind) prints have alone, "o1  2", with no target.
            Check("a raw counter prints the number alone", QuestText.ObjectiveLine(new QuestObjective { Id = "o1", Kind = "", Label = "o1", Have = 2, Need = 2 }) == "o1  2");
            // Plain takes out only the angle brackets, so tag text such as "size=200" stays in the
            // name; null reads as "".
            Check("rich text is taken out of a name", QuestText.Plain("<size=200>Gwen</size>") == "size=200Gwen/size" && QuestText.Plain(null) == "");
        }

        // ---- 4. The tracker, the pins, their save ----------------------------------------
        static void Pins()
        {
            _say("questcheck: pinned quests");
            string why;
            QuestJournal j, odd;
            // Neither result is checked here; Journal has already checked that both documents
            // parse.
            QuestJson.TryParseJournal(PinnedJournal, out j, out why);
            QuestJson.TryParseJournal(OddJournal, out odd, out why);

            var pins = new PinSet();
            // Pins are toggled in the reverse of journal order, so the order check below shows
            // which order Build follows.
            pins.Toggle("britain_tailor_hides");
            pins.Toggle("britain_crier_news");
            int left;
            // Build takes a predicate rather than a PinSet, which is why the checks below can pass
            // pins.Contains or a lambda. left reports how many matching quests did not fit.
            var blocks = QuestTracker.Build(j, pins.Contains, out left);
            Check("two pinned quests make two blocks, none left over", blocks.Count == 2 && left == 0);
            Check("in the journal's order, not the order they were pinned", blocks.Count == 2
                && blocks[0].Id == "britain_crier_news" && blocks[1].Id == "britain_tailor_hides");
            Check("a block has its title and objectives", blocks.Count == 2
                && blocks[1].Title == "Hides for the Looms" && blocks[1].Objectives.Count == 1
                && blocks[1].Objectives[0].Label == "DeerHide" && blocks[1].More == 0);
            // A ready quest's status names the turn-in, as "Ready - hand in to" followed by the
            // turn-in name.
            Check("a ready quest says who to hand it in to", blocks.Count == 2
                && blocks[0].Ready && blocks[0].Status == "Ready - hand in to The Warriors' Guildmaster");

            var just = new PinSet();
            just.Toggle("britain_tailor_hides");
            Check("only the pinned quest is shown", QuestTracker.Build(j, just.Contains, out left).Count == 1);
            Check("nothing pinned shows nothing", QuestTracker.Build(j, new PinSet().Contains, out left).Count == 0);
            Check("a pin for a quest that is not in the journal shows nothing",
                QuestTracker.Build(j, id => id == "ghost", out left).Count == 0);
            // A null journal or a null predicate gives an empty list rather than an exception.
            Check("no journal, no blocks, no throw", QuestTracker.Build(null, id => true, out left).Count == 0 && QuestTracker.Build(j, null, out left).Count == 0);

            // A retired quest is never drawn on the screen, whatever is pinned.
            var got = QuestTracker.Build(odd, id => true, out left);
            Check("a retired quest is never shown on the screen", got.Count == 1 && got[0].Id == "timed");
            // The timed quest is not ready, and its 600 seconds show as "Time left: 10 min".
            Check("a timed quest shows its time left", got.Count == 1 && got[0].Status == "Time left: 10 min" && !got[0].Ready);

            // A long list of objectives is cut to four rows, and the cut is counted.
            var many = new JournalQuest { Id = "c", Title = "Crowded" };
            // Seven objectives against a limit of four rows leaves More = 7 - 4 = 3.
            for (int i = 0; i < 7; i++)
                many.Objectives.Add(new QuestObjective { Id = "o" + i, Kind = "kill", Label = "Thing " + i, Have = 0, Need = 3 });
            // Active = { many } adds to the journal's existing list, so a new QuestJournal must
            // start with Active already created.
            var cut = QuestTracker.Build(new QuestJournal { Active = { many } }, id => true, out left);
            Check("a long list of objectives is cut, and the cut is counted",
                cut.Count == 1 && cut[0].Objectives.Count == 4 && cut[0].More == 3);

            // More quests pinned than fit are cut, the rest counted.
            var busy = new QuestJournal();
            // All twenty quests match the predicate; eight are drawn, and left = 20 - 8 = 12.
            for (int i = 0; i < 20; i++) busy.Active.Add(new JournalQuest { Id = "q" + i, Title = "Quest " + i });
            var cutQuests = QuestTracker.Build(busy, id => true, out left);
            Check("no more quests than fit are drawn, and the rest are counted",
                cutQuests.Count == 8 && left == 12, "left=" + left);

            // The pins themselves: toggle, write, read, prune.
            var set = new PinSet();
            Check("pinning flips on", set.Toggle("a") && set.Contains("a") && set.Count == 1);
            Check("pinning again flips off", !set.Toggle("a") && !set.Contains("a") && set.Count == 0);
            // Null, empty and over-long ids are refused; each refusal returns false and leaves the
            // count unchanged.
            Check("nothing and nonsense cannot be pinned", !set.Toggle(null) && !set.Toggle("")
                && !set.Toggle(new string('x', 500)) && set.Count == 0);

            // Pinned in the order b, a, c; the text below comes out sorted, so it does not depend
            // on pin order.
            set.Toggle("b"); set.Toggle("a"); set.Toggle("c");
            var json = set.Serialize();
            Check("it is written as a JSON array in a fixed order", json == "[\"a\",\"b\",\"c\"]", json);
            var back = PinSet.Parse(json);
            Check("and read back whole", back.Count == 3 && back.Contains("a") && back.Contains("b") && back.Contains("c"));
            // Prune keeps only pins whose ids are in the given list and returns how many it
            // removed. Here a and c go, so it returns 2; "zzz", which was never pinned, adds
            // nothing.
            int dropped = back.Prune(new[] { "b", "zzz" });
            Check("a pin for a quest that is gone is dropped", dropped == 2 && back.Count == 1 && back.Contains("b"));

            // Whatever else is in the saved data is nothing pinned, not an error.
            bool nothing = true;
            string[] junk = { null, "", "  ", "nope", "{", "{}", "5", "null", "[1,2,{\"x\":1}]", "[null,[],true]" };
            for (int i = 0; i < junk.Length; i++)
            {
                var parsed = PinSet.Parse(junk[i]);
                // A null set also counts as a failure: Parse must return an empty set, not null.
                if (parsed == null || parsed.Count != 0) nothing = false;
            }
            Check("whatever else is in the saved data reads as nothing pinned", nothing);
            // Only non-empty strings in the array are kept; the number, the null and "" are
            // skipped.
            Check("strings among junk are kept", PinSet.Parse("[1,\"keep\",null,\"\"]").Count == 1 && PinSet.Parse("[1,\"keep\"]").Contains("keep"));

            // The list is capped, however it lands on disk.
            var capped = new PinSet();
            // 74 distinct ids are toggled but only the first 64 fit; the other ten toggles return
            // false.
            for (int i = 0; i < 74; i++) capped.Toggle("id" + i);
            Check("the set has a size limit, and a full set refuses a new pin",
                capped.Count == 64 && !capped.Toggle("one-more") && capped.Count == 64);
            var bigJson = new StringBuilder("[");
            // Builds an array of 500 ids, "id0" to "id499", to show the cap also holds when
            // reading.
            for (int i = 0; i < 500; i++) bigJson.Append(i == 0 ? "" : ",").Append("\"id").Append(i).Append("\"");
            bigJson.Append("]");
            Check("a saved list of five hundred is read as sixty-four", PinSet.Parse(bigJson.ToString()).Count == 64);
        }

        // ---- 5. Hostile documents --------------------------------------------------------
        static void Hostile()
        {
            _say("questcheck: documents that are wrong");
            // Never throws, never returns something it is not; the journal's own reader too.
            string[] docs = { null, "", "   ", "not json", "{", "[]", "5", "\"text\"", "null", "{}", "{\"v\":2}", "{\"v\":\"one\"}", "{\"v\":0,\"active\":[]}" };
            bool safe = true, noThrow = true;
            foreach (var doc in docs)
            {
                try
                {
                    QuestJournal j; string w;
                    // Both readers get every document; either one reporting success with a
                    // non-null result fails the check.
                    if (QuestJson.TryParseJournal(doc, out j, out w) && j != null) safe = false;
                    QuestDialog d;
                    if (QuestJson.TryParseDialog(doc, out d, out w) && d != null) safe = false;
                }
                catch (Exception) { noThrow = false; }
            }
            Check("text that is not a version 1 document is refused, never thrown at", safe && noThrow);

            string why;
            QuestJournal empty;
            // Only v is required; everything missing gives empty lists and an empty tracked id.
            Check("a version 1 journal with nothing in it is an empty journal",
                QuestJson.TryParseJournal("{\"v\":1}", out empty, out why) && empty.Active.Count == 0 && empty.Done.Count == 0 && empty.Tracked == "", why);

            // A quest with no id is dropped; one with a title but no id is dropped; junk is skipped.
            QuestJournal j2;
            // Of the seven active items, the number, null, string and array are not objects, and
            // the two without a usable id are dropped. Only {"id":"a"} is kept, its title falling
            // back to its id and its state to "active". A done that is a number is not a list and
            // is ignored.
            var ok = QuestJson.TryParseJournal("{\"v\":1,\"active\":[5,null,\"x\",[],{\"id\":\"a\"},{\"title\":\"no id\"},{\"id\":\"\"}],\"done\":7}", out j2, out why);
            Check("garbage among the quests is skipped, the quest with an id kept", ok && j2.Active.Count == 1 && j2.Active[0].Id == "a" && j2.Active[0].Title == "a" && j2.Active[0].State == "active", why);

            // A state the reader has never heard of is an active quest.
            // Numbers that arrive as text, or do not fit; a negative count; Done that is a string.
            QuestJournal j3;
            // The first objective has have as text, need beyond int range and done as text; the
            // second has negative counts; the third has a fractional have and no done.
            ok = QuestJson.TryParseJournal("{\"v\":1,\"active\":[{\"id\":\"a\",\"state\":\"nonsense\",\"objectives\":[{\"id\":\"x\",\"kind\":\"kill\",\"label\":\"B\",\"have\":\"3\",\"need\":99999999999,\"done\":\"true\"},{\"have\":-4,\"need\":-2,\"kind\":\"loot\"},{\"kind\":\"collect\",\"have\":2.6,\"need\":2}]}]}", out j3, out why);
            // hostile is null unless all three objectives survived, so the check below fails
            // instead of throwing.
            var hostile = ok && j3.Active[0].Objectives.Count == 3 ? j3.Active[0].Objectives[0] : null;
            Check("an unknown state is an active quest", ok && j3.Active[0].State == "active", why);
            // "3" reads as 3, 99999999999 is clamped to int.MaxValue, and "true" reads as true.
            Check("numbers that arrive as text, or enormous, are read", hostile != null && hostile.Have == 3 && hostile.Need == int.MaxValue && hostile.Done);
            // Negative have and need both become 0, and that objective is not done. The fractional
            // have 2.6 rounds to 3, which meets need 2, so done is worked out as true.
            Check("negative counts are zero, and a missing done is worked out",
                ok && j3.Active[0].Objectives[1].Have == 0 && j3.Active[0].Objectives[1].Need == 0 && !j3.Active[0].Objectives[1].Done
                && j3.Active[0].Objectives[2].Have == 3 && j3.Active[0].Objectives[2].Done);

            // A negative time limit is zero; time left given as text is no limit.
            QuestJournal j4;
            ok = QuestJson.TryParseJournal("{\"v\":1,\"active\":[{\"id\":\"a\",\"timeLeftS\":-30},{\"id\":\"b\",\"timeLeftS\":\"soon\"},{\"id\":\"c\",\"timeLeftS\":0}]}", out j4, out why);
            // -30 is clamped to 0 (out of time), "soon" becomes -1 (no limit), and 0 stays 0.
            Check("a time limit is never negative; text is no limit; zero is out of time",
                ok && j4.Active[0].TimeLeftS == 0 && j4.Active[1].TimeLeftS == -1 && j4.Active[2].TimeLeftS == 0, why);

            // A huge piece of text is cut; too many quests and too many objectives are cut.
            string boom = new string('x', 100000);
            QuestJournal j5;
            ok = QuestJson.TryParseJournal("{\"v\":1,\"active\":[{\"id\":\"a\",\"title\":\"" + boom + "\",\"text\":\"" + boom + "\"}]}", out j5, out why);
            // The title and text are each 100000 characters long; they must come back at most 240
            // and 6000 characters long.
            Check("a huge title and text are cut",
                ok && j5.Active[0].Title.Length <= 240 && j5.Active[0].Text.Length <= 6000, why);

            var lotsQuests = new StringBuilder("{\"v\":1,\"active\":[");
            for (int i = 0; i < 500; i++) lotsQuests.Append(i == 0 ? "" : ",").Append("{\"id\":\"q").Append(i).Append("\"}");
            lotsQuests.Append("]}");
            QuestJournal j6;
            ok = QuestJson.TryParseJournal(lotsQuests.ToString(), out j6, out why);
            // 500 quests, q0 to q499, are expected to be cut to the first 100.
            Check("five hundred quests are cut to a hundred", ok && j6.Active.Count == 100, why);

            var lotsObj = new StringBuilder("{\"v\":1,\"active\":[{\"id\":\"a\",\"objectives\":[");
            for (int i = 0; i < 200; i++) lotsObj.Append(i == 0 ? "" : ",").Append("{\"id\":\"o").Append(i).Append("\",\"kind\":\"kill\",\"have\":1,\"need\":2}");
            lotsObj.Append("]}]}");
            QuestJournal j7;
            ok = QuestJson.TryParseJournal(lotsObj.ToString(), out j7, out why);
            // 200 objectives in one quest are expected to be cut to 24.
            Check("and two hundred objectives to twenty-four", ok && j7.Active[0].Objectives.Count == 24, why);

            // Rewards nested deep are read to a safe depth and no further.
            string nest = "{\"kind\":\"item\",\"label\":\"leaf\"}";
            // Wraps the leaf item in ten random rewards, each holding the previous one as its only
            // option, eleven levels in all.
            for (int i = 0; i < 10; i++) nest = "{\"kind\":\"random\",\"options\":[" + nest + "]}";
            QuestDialog d1;
            ok = QuestJson.TryParseDialog("{\"v\":1,\"entries\":[{\"quest\":\"a\",\"state\":\"offer\",\"rewards\":[" + nest + "]}]}", out d1, out why);
            int depth = 0;
            // Walks down the first option of each level and counts the levels that still have
            // options. A depth of at most 3 shows the reader stopped well short of the ten in the
            // document.
            if (ok)
                for (QuestReward r = d1.Entries[0].Rewards[0]; r != null && r.Options.Count > 0; r = r.Options[0]) depth++;
            Check("rewards nested ten deep are read to a safe depth and no further", ok && depth <= 3, "depth " + depth);

            // Control characters in text are taken out; a name is one line; the state is lower-cased.
            QuestDialog d2;
            // The title holds NUL, BEL and a CRLF, and the text holds a tab, a LF and a trailing
            // CRLF. future_field is an object the reader does not know.
            ok = QuestJson.TryParseDialog("{\"v\":1,\"entries\":[{\"quest\":\"a\",\"state\":\"OFFER\",\"title\":\"A\\u0000\\u0007\\r\\nB\",\"text\":\"one\\ttwo\\nthree\\r\\n\",\"future_field\":{\"x\":[1,2,3]}}]}", out d2, out why);
            // NUL and BEL vanish and CRLF becomes LF, so the title reads "A\nB". In the text the
            // tab becomes a space and the trailing line break is dropped, giving "one two\nthree".
            // On failure, the detail prints both strings in brackets.
            Check("control characters are removed, a tab becomes a space, line breaks are kept, the state is lower-cased",
                ok && d2.Entries[0].State == "offer"
                && d2.Entries[0].Title == "A\nB" && d2.Entries[0].Text == "one two\nthree", ok ? "[" + d2.Entries[0].Title + "][" + d2.Entries[0].Text + "]" : why);
            Check("a field this reader has never heard of is ignored", ok && d2.Entries.Count == 1);

            // Dialog entries that give no quest are skipped, not shown.
            QuestDialog d3;
            // The entries are one with no quest, one with an empty quest, the number 3, and
            // {"quest":"ok"}; only the last is kept.
            ok = QuestJson.TryParseDialog("{\"v\":1,\"entries\":[{\"state\":\"offer\"},{\"quest\":\"\",\"state\":\"offer\"},3,{\"quest\":\"ok\"}]}", out d3, out why);
            // A kept entry with no title takes its quest id as its title, and a missing state
            // stays "". A journal quest in the same case falls back to "active".
            Check("dialog entries with no quest id are skipped", ok && d3.Entries.Count == 1 && d3.Entries[0].QuestId == "ok" && d3.Entries[0].Title == "ok" && d3.Entries[0].State == "", why);

            // A choice with no options, and a reward with no kind (dropped, not shown blank).
            QuestDialog d4;
            // Four rewards: a choose with no options, a choose with one flag option, an object
            // with no kind, and the number 7.
            ok = QuestJson.TryParseDialog("{\"v\":1,\"entries\":[{\"quest\":\"a\",\"state\":\"report\",\"rewards\":[{\"kind\":\"choose\"},{\"kind\":\"choose\",\"options\":[{\"kind\":\"flag\",\"label\":\"L\"}]},{\"nokind\":1},7]}]}", out d4, out why);
            // The two choose rewards are kept and the other two are skipped. Chooser is the first
            // choose reward, the one with no options.
            Check("a choice with no options reads as a choice with none; a reward with no kind is skipped",
                ok && d4.Entries[0].Rewards.Count == 2 && d4.Entries[0].Chooser != null && d4.Entries[0].Chooser.Options.Count == 0, why);
        }
    }
}
