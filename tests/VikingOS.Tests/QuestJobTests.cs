// Job 24 as a player does it: the IxtaLix quest windows in a game started with the mod (`--mods ixtalix`).
using System.IO;
using Xunit;

namespace VikingOS.Tests
{
    public sealed class QuestJobTests
    {
        [Fact]
        public void DialogJournalPinTrackerTurnInDeclineAndAbandonThroughTheWindows()
        {
            string root = Directory.CreateTempSubdirectory("vikingos-quests-").FullName;
            try
            {
                using var game = new MultiplayerTests.HostProcess(root, "--name", "Tester", "--mods", "ixtalix");
                game.WaitFor("entered the world");
                game.Poll("vikingos_questcheck", "questcheck: all offline checks passed.");
                game.WaitFor("facade       : bound, API version 1, journal ready, UI owner VikingOS");

                // Declined, the tailor's refusal shows under the offer; spoken to again, she offers it with a choice of rewards.
                game.Send("talk edda");
                game.Poll("screen", "Label \"Hides for the Looms\"");
                game.Send("click Decline");
                game.Poll("screen", "Label \"\"The looms will wait, then. They are patient; I am not.\"\"");
                game.Send("click Close");
                game.Send("talk edda");
                game.Poll("screen", "Label \"1 Leather helmet\"");
                game.Send("click Accept");
                game.WaitFor("Quest accepted: Hides for the Looms");
                game.Send("click Close");

                // J opens the journal on the quest; pinned, it shows on the HUD tracker once the journal is shut.
                game.Send("key J");
                game.Poll("screen", "Button \"Quests 1/10\"");
                game.Send("click Pin to screen");
                game.Poll("screen", "Button \"Unpin\"");
                game.Send("key J");
                game.Send("spawn DeerHide 6");
                game.Poll("screen", "Label \"Ready - hand in to Mistress Edda\"");

                // Turned in with the second reward: five hides go, the helmet comes.
                game.Send("talk edda");
                game.Poll("screen", "Button \"Complete\"");
                game.Send("click 1 Leather helmet");
                game.Send("click Complete");
                game.WaitFor("Quest complete: Hides for the Looms");
                game.Poll("inv", "row 0: DeerHide | HelmetLeather | .");
                game.Send("click Close");

                // Another quest, accepted and abandoned from the journal (the button asks twice).
                game.Send("talk gwen");
                game.Poll("screen", "Label \"Word from the Crier\"");
                game.Send("click Accept");
                game.Send("click Close");
                game.Send("key J");
                game.Poll("screen", "Button \"Quests 1/10\"");
                game.Send("click Abandon");
                game.Poll("screen", "Button \"Click again to abandon\"");
                game.Send("click Click again to abandon");
                game.WaitFor("Quest abandoned: Word from the Crier");
                game.Poll("screen", "Button \"Quests 0/10\"");
                game.Poll("vikingos_questcheck", "0 active of 10, 1 finished, 0 pinned");
            }
            finally
            {
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }
    }
}
