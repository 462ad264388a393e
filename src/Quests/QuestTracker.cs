using System;
using System.Collections.Generic;

namespace VelriRen.Quests
{
    /// <summary>
    /// Builds the tracker's blocks from the live journal and the pinned set: the quests the player has pinned, in their
    /// current (most-advanced) order, capped so the on-screen block stays a block rather than a wall. A pinned id that is no
    /// longer active — the quest is long-complete, or retired by a config change — contributes nothing; the pin itself is kept
    /// (quests come back).
    /// </summary>
    internal static class QuestTracker
    {
        /// <summary>How many quest blocks the tracker shows at once.</summary>
        public const int MaxQuests = 8;

        /// <summary>How many objective lines a block shows; the rest collapse into "+N more".</summary>
        public const int MaxObjectives = 4;

        /// <summary>
        /// The blocks to show: one per pinned, still-active quest, in the journal's order, up to <see cref="MaxQuests"/>.
        /// <paramref name="more"/> is how many pinned and active quests did not fit (0 when they all did).
        /// </summary>
        public static List<TrackerBlock> Build(QuestJournal journal, Func<string, bool> isPinned, out int more)
        {
            // Returned as-is when either input is null, so the caller gets an empty tracker and
            // more stays 0.
            var blocks = new List<TrackerBlock>();
            more = 0;
            if (journal == null || isPinned == null)
            {
                return blocks;
            }

            foreach (JournalQuest quest in journal.Active)
            {
                if (quest.IsRetired || !isPinned(quest.Id))
                {
                    continue;
                }

                // Once eight blocks exist, later pinned quests are only counted, so more plus the
                // block count equals every pinned active quest seen.
                if (blocks.Count >= MaxQuests)
                {
                    more++;
                    continue;
                }

                var block = new TrackerBlock { Id = quest.Id, Title = quest.Title, Ready = quest.IsReady };
                // Objectives past the fourth are counted rather than shown; a quest with 7
                // objectives shows 4 lines and More = 3.
                for (int i = 0; i < quest.Objectives.Count; i++)
                {
                    if (i < MaxObjectives)
                    {
                        block.Objectives.Add(quest.Objectives[i]);
                    }
                    else
                    {
                        block.More++;
                    }
                }

                // Ready wins over time left, so a ready timed quest shows the hand-in line and no
                // countdown.
                if (quest.IsReady)
                {
                    block.Status = quest.TurnInName.Length > 0 ? "Ready - hand in to " + quest.TurnInName : "Ready to hand in";
                }
                else if (quest.TimeLeftS >= 0)
                {
                    block.Status = "Time left: " + QuestText.Duration(quest.TimeLeftS);
                }

                blocks.Add(block);
            }

            return blocks;
        }
    }
}
