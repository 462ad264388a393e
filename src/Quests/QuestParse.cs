using System;
using System.Collections.Generic;
using Newtonsoft.Json;

// VikingOS's model of the quest facade's JSON: the journal, a quest giver's
// dialog, and the objectives and rewards both carry.
namespace VelriRen.Quests
{
    /// <summary>One row: what to do and how far along.</summary>
    internal sealed class QuestObjective
    {
        /// <summary>
        /// Strings default to "" so callers can take Length without null checks.
        /// </summary>
        public string Id = "";
        /// <summary>"item" or "kill"; empty for a raw counter.</summary>
        public string Kind = "";
        public string Label = "";
        public int Have;
        public int Need;
        public bool Done;

        public bool IsRawCounter
        {
            // A null Kind would throw here; it relies on the "" default holding.
            get { return Kind.Length == 0; }
        }

        /// <summary>How much of it is done, for a progress bar: 0 for a raw counter; with no need, 1 when done and 0 otherwise; else have of need, clamped to 0..1.</summary>
        public float Fraction
        {
            get
            {
                if (IsRawCounter)
                {
                    return 0f;
                }

                // A Need of 0 or less would divide by zero or go negative, so Done decides.
                if (Need <= 0)
                {
                    return Done ? 1f : 0f;
                }

                // With Have 3 and Need 4 this gives 0.75; Have 6 clamps to 1.
                var f = (float)Have / Need;
                return f < 0f ? 0f : (f > 1f ? 1f : f);
            }
        }
    }

    /// <summary>One award, as the facade summarised it.</summary>
    internal sealed class QuestReward
    {
        /// <summary>"gold", "item", "skill", "chance", "choose", or a kind the facade adds later (shown by its Label).</summary>
        public string Kind = "";
        /// <summary>The reward's own words, as the facade wrote them.</summary>
        public string Label = "";
        public int Amount;

        /// <summary>"item" rewards: the item's prefab name and how many.</summary>
        public string Prefab = "";
        /// <summary>
        /// Defaults to one item when the facade gives no count.
        /// </summary>
        public int Count = 1;

        /// <summary>"skill" rewards: the skill raised.</summary>
        public string Skill = "";

        /// <summary>"chance" rewards: the percent chance.</summary>
        public int Chance = 100;

        /// <summary>"choose" rewards: the rewards to pick one of.</summary>
        public List<QuestReward> Options = new List<QuestReward>();
        /// <summary>
        /// Compared case-sensitively; "Choose" would not match.
        /// </summary>
        public bool IsChoose
        {
            get { return Kind == "choose"; }
        }
    }

    /// <summary>One quest in the journal's working set.</summary>
    internal sealed class JournalQuest
    {
        public string Id = "";
        public string Title = "";
        // "active", "ready" or "retired".
        public string State = "active";

        // Who gave the quest, where, and who takes it in.
        public string GiverNpc = "";
        public string GiverName = "";
        public string GiverTown = "";
        public string TurnInName = "";
        public string TurnInHint = "";

        /// <summary>The quest's body text.</summary>
        public string Text = "";

        public List<QuestReward> Rewards = new List<QuestReward>();
        public List<QuestObjective> Objectives = new List<QuestObjective>();

        /// <summary>
        ///   Who the quest is credited to, or "" when it carries no credit.
        /// </summary>
        public string Credit = "";

        /// <summary>Seconds left on a timed quest, or -1 when it is not timed.</summary>
        public int TimeLeftS = -1;

        /// <summary>Whether the quest is ready to turn in.</summary>
        public bool IsReady
        {
            get { return State == "ready"; }
        }

        /// <summary>Whether the facade has retired the quest.</summary>
        public bool IsRetired
        {
            get { return State == "retired"; }
        }
    }

    /// <summary>One finished entry: what it was called, and how many times it was done.</summary>
    internal sealed class DoneQuest
    {
        public string Id = "";
        public string Title = "";
        public int Times;
    }

    /// <summary>The whole log: the active quests, the finished ones, and the tracked one.</summary>
    internal sealed class QuestJournal
    {
        public int MaxActive;
        /// <summary>The id of the tracked quest ("" for none).</summary>
        public string Tracked = "";
        public List<JournalQuest> Active = new List<JournalQuest>();
        public List<DoneQuest> Done = new List<DoneQuest>();

        /// <summary>The tracked quest, or null when it is not among the active ones.</summary>
        public JournalQuest TrackedQuest
        {
            // Looks only in Active, so a finished tracked quest gives null.
            get { return Find(Tracked); }
        }

        public JournalQuest Find(string id)
        {
            // Both null and "" mean nothing is tracked.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            foreach (var q in Active)
            {
                // Ordinal match; the first quest with the id wins when ids repeat.
                if (string.Equals(q.Id, id, StringComparison.Ordinal))
                {
                    return q;
                }
            }

            return null;
        }
    }

    /// <summary>One dialog-window entry, in the facade's bounded vocabulary.</summary>
    internal sealed class DialogEntry
    {
        public string QuestId = "";
        /// <summary>
        ///   The entry's state as the facade names it, such as
        ///   "available_new", "in_progress", "completed" or "locked".
        /// </summary>
        public string State = "";
        public string Title = "";
        /// <summary>
        ///   Why an entry is "locked", verbatim from the facade.
        /// </summary>
        public string Reason = "";
        public string Text = "";
        public string Refuse = "";
        public bool Choice;
        public int Choices;
        public int TimeLeftS;
        public string Credit = "";

        public List<QuestReward> Rewards = new List<QuestReward>();
        public List<QuestObjective> Objectives = new List<QuestObjective>();

        /// <summary>The open chooser among Rewards, or null.</summary>
        public QuestReward Chooser
        {
            get
            {
                // Returns the first choose reward when there are several.
                foreach (var r in Rewards)
                {
                    if (r.IsChoose)
                    {
                        return r;
                    }
                }

                return null;
            }
        }

        /// <summary>True when every objective is done, and when there are none.</summary>
        public bool AllObjectivesDone
        {
            get
            {
                // With no objectives the loop never runs, so the result is true.
                foreach (var o in Objectives)
                {
                    if (!o.Done)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>False for "locked" and "cooldown" entries, whose text is carried by Reason and Refuse instead.</summary>
        public bool HasBody
        {
            // Any other state, including an unknown one, counts as having a body.
            get { return State != "locked" && State != "cooldown"; }
        }
    }

    /// <summary>The answer to one talk with an NPC.</summary>
    internal sealed class QuestDialog
    {
        public string NpcId = "";
        public string NpcName = "";
        public string NpcRole = "";
        public string NpcTown = "";
        public string PlayerTitle = "";

        /// <summary>The text to show when the NPC has nothing to offer.</summary>
        public string NothingText = "";

        public List<DialogEntry> Entries = new List<DialogEntry>();
    }
}
