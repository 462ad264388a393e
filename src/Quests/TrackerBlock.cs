using System.Collections.Generic;

namespace VelriRen.Quests
{
    // ---------------------------------------------------------------------------------------
    // The tracker blocks - what a pinned quest turns into before it is drawn. Pure data, built
    // from the quest journal, so the choice of what is shown is testable.
    // ---------------------------------------------------------------------------------------

    sealed class TrackerBlock
    {
        /// <summary>
        /// The empty defaults let the drawing code use these fields without checking for null.
        /// </summary>
        public string Id = "";
        public string Title = "";
        /// <summary>Ready to hand in.</summary>
        public bool Ready;
        /// <summary>What is drawn: the kept objectives.</summary>
        public List<QuestObjective> Objectives = new List<QuestObjective>();
        /// <summary>How many objectives were cut to fit.</summary>
        public int More;
        /// <summary>The line under the title: who to hand it in to, or how long is left.</summary>
        public string Status = "";
    }
}
