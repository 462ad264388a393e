/*
 * Maps each rune action to a one-line description and runs it by opening the matching page.
 * Describe and Run switch on the same enum. Describe falls through to the loadouts text for any
 * value it doesn't list, while Run does nothing for a value it doesn't list. Every action Run
 * takes is wrapped so that an exception is logged instead of reaching the caller.
 */
using System;

namespace VelriRen.HallOfArms;

/// <summary>
/// What the runes do: a one-line description of each, and running it.
/// </summary>
internal static class RuneActions
{
    /// <summary>
    /// One sentence on what the rune opens.
    /// </summary>
    public static string Describe(RuneAction action)
    {
        switch (action)
        {
            case RuneAction.Journal: return "Your quest journal (IxtaLix's quests, where IxtaLixOnline runs).";
            case RuneAction.Skills:  return "Valheim's skills page.";
            case RuneAction.Stats:   return "Everything your gear gives you: armour, resistances, eitr, movement.";
            case RuneAction.Wardrobe: return "Give a slot another item's look. Your real gear and its stats stay; other VikingOS players see the look.";
            // The default covers Loadouts and any other unlisted value.
            default:                 return "Save what you wear as a named set, and put a set back on in one click.";
        }
    }
    public static void Run(RuneAction action)
    {
        // A failure while opening one page is logged as an error and swallowed, so it never
        // escapes to whoever pressed the rune.
        try
        {
            switch (action)
            {
                case RuneAction.Skills:
                    // The null-conditional call means nothing happens if the inventory GUI doesn't
                    // exist yet.
                    InventoryGui.instance?.OnOpenSkills();
                    break;
                case RuneAction.Journal:
                    // A false result means the journal couldn't be toggled, so a centre-screen
                    // message tells the player instead.
                    if (!VelriRen.Quests.QuestWindows.ToggleJournalFromHall())
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            "No quest journal here (IxtaLixOnline's quests are not running)");
                    break;
                case RuneAction.Stats:
                    StatsPage.Toggle();
                    break;
                case RuneAction.Wardrobe:
                    Wardrobe.Toggle();
                    break;
                case RuneAction.Loadouts:
                    Loadouts.Toggle();
                    break;
            }
        }
        catch (Exception e) { Plugin.Log.LogError("Hall of Arms: the " + action + " rune failed (non-fatal). " + e); }
    }
}
