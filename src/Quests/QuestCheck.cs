/*
 * Prints a diagnostic report through the caller's say callback. It starts with the bridge's mode,
 * facade, settings and windows. Only when IxtalixQuestBridge.Bound is true does it add a live
 * reading of the journal and dialog JSON the facade returns, and it ends with the offline
 * self-test. Live parses each JSON string with QuestJson and reports either a summary with one
 * line per quest or entry, or the reason the parse failed. The self-test's output is filtered so
 * only failing lines and its summary reach say, and the returned failure count chooses the closing
 * line.
 */
using System;
using VelriRen.Configuration;

namespace VelriRen.Quests
{
    /// <summary>
    /// `questcheck`: what the quest bridge is seeing, live, and then the
    /// offline self-test.
    ///
    /// First the runtime facts: the IxtaLix mode, the facade, the settings and
    /// windows, and - when the facade is bound - the current journal and
    /// dialog with their quests and entries.
    ///
    /// Then the offline checks, of which only failing lines and the summary
    /// line are printed.
    /// </summary>
    internal static class QuestCheck
    {
        public static void Run(Action<string> say)
        {
            say("questcheck: the bridge");
            say("  IxtaLix mode : " + (Skin.IxtalixMode.Active
                ? "on (this world runs IxtaLixOnline)"
                : "off (no world, or a world without IxtaLixOnline)"));
            say("  facade       : " + IxtalixQuestBridge.Describe());
            say("  settings     : IxtaLix Quest Windows "
                + OnOff(ConfigManager.questWindows) + ", Quest Tracker "
                + OnOff(ConfigManager.hudQuestTracker) + ", journal key "
                + ConfigManager.questJournalKey.Value);

            say("  windows      : " + QuestWindows.Describe());

            // When the facade is not bound, the live header and Live are both skipped, and the
            // report goes straight to the offline checks.
            if (IxtalixQuestBridge.Bound)
            {
                say("questcheck: what the facade says right now");
                Live(say);
            }

            say("questcheck: offline");
            var failures = QuestSelfTest.Run(line =>
            {
                // A line is kept when it contains FAIL anywhere (ordinal, so case-sensitive) or
                // begins with the summary prefix; every other self-test line is dropped.
                if (line.IndexOf("FAIL", StringComparison.Ordinal) >= 0
                    || line.StartsWith("questcheck (offline)", StringComparison.Ordinal))
                {
                    say(line); // only failing lines, and the summary line
                }
            });
            // The failure count comes from QuestSelfTest.Run; for example, 2 prints "questcheck: 2
            // offline check(s) FAILED - see above."
            say(failures == 0
                ? "questcheck: all offline checks passed."
                : string.Format("questcheck: {0} offline check(s) FAILED - see above.", failures));
        }

        /// <summary>Reads whatever the facade is handing us right now, and says so.</summary>
        private static void Live(Action<string> say)
        {
            // Ready gates only the journal; the dialog section below runs whether or not the
            // journal has arrived.
            if (!IxtalixQuestBridge.Ready)
            {
                say("  journal      : not arrived (join a world that runs IxtaLixOnline, with quests enabled)");
            }
            else
            {
                var journal = IxtalixQuestBridge.JournalJson();
                if (journal == null)
                {
                    say("  journal      : Ready, but the facade gave no text");
                }
                else
                {
                    QuestJournal parsed;
                    string reason;
                    if (QuestJson.TryParseJournal(journal, out parsed, out reason))
                    {
                        // MaxActive is the parsed cap, so "3 active of 5" means three quests out
                        // of a possible five; the pinned count comes from QuestPins, not from the
                        // journal text.
                        say(string.Format("  journal      : read - {0} bytes, {1} active of {2}, {3} finished, {4} pinned",
                            journal.Length, parsed.Active.Count, parsed.MaxActive, parsed.Done.Count, QuestPins.Count));
                        foreach (var q in parsed.Active)
                        {
                            say(string.Format("                 {0}  [{1}]  \"{2}\"  {3} objective(s){4}",
                                q.Id, q.State, q.Title, q.Objectives.Count, QuestPins.IsPinned(q.Id) ? "  PINNED" : ""));
                        }
                    }
                    else
                    {
                        say("  journal      : NOT READABLE - " + reason);
                        say("                 (VikingOS hands the quest UI back to IxtaLix when this happens)");
                    }
                }
            }

            var dialog = IxtalixQuestBridge.DialogJson();
            if (dialog == null)
            {
                say("  dialog       : none open (talk to a quest giver, then run this again)");
                // Returning here ends Live, because the dialog is its last section.
                return;
            }

            QuestDialog d;
            string why;
            if (QuestJson.TryParseDialog(dialog, out d, out why))
            {
                // Chooses the plural: a count of 1 gives "entry", while 0 or 2 give "entries".
                say(string.Format("  dialog       : read - {0} bytes, {1} ({2}), {3} entr{4}",
                    dialog.Length, d.NpcName, d.NpcId, d.Entries.Count, d.Entries.Count == 1 ? "y" : "ies"));
                foreach (var e in d.Entries)
                {
                    // Chooser is the first "choose" reward, so the number shown is its option
                    // count; the credit is added only when it has characters.
                    say("                 " + e.QuestId + "  [" + e.State + "]  \"" + e.Title + "\""
                        + (e.Chooser != null ? ", a choice of " + e.Chooser.Options.Count : "")
                        + (e.Credit.Length > 0 ? ", by " + e.Credit : ""));
                }
            }
            else
            {
                say("  dialog       : NOT READABLE - " + why);
            }
        }

        private static string OnOff(BepInEx.Configuration.ConfigEntry<bool> entry)
        {
            // A null entry reads as off instead of throwing.
            return entry != null && entry.Value ? "on" : "off";
        }
    }
}
