/*
 * Loads the quest mod into the shared game and binds the bridge to the facade type in the mod's
 * own assembly. It then drives one quest through the bridge from offer to accept, track, ready and
 * turn-in, and a second quest through accept and abandon. After each step the dialog or journal
 * JSON is read back through QuestJson. The bag counts taken at the start let the finally block
 * remove only the items this test added, so later tests find the bag as it was.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using VelriRen.Quests;
using Xunit;

namespace VikingOS.Tests
{
    /// The IxtaLix quest bridge against the IxtaLixOnline stand-in (stubs/Mods), in the shared game: the mod is loaded
    /// for this test only and taken out again afterwards, so the other games' tests see a world without it.
    [Collection("host")]
    public class QuestBridgeTests
    {
        /// <summary>
        /// Quest ids passed to the bridge calls and used to find the matching entries in the parsed
        /// dialog and journal.
        /// </summary>
        private const string Hides = "britain_tailor_hides";
        private const string News = "britain_crier_news";
        private readonly HostFixture _game;
        public QuestBridgeTests(HostFixture game) { _game = game; }

        [Fact]
        public void TheBridgeAcceptsTracksAndTurnsInAQuestThroughTheFacade()
        {
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            Assert.True(ModStandIns.Load("ixtalix"));
            PluginInfo info = Chainloader.PluginInfos[IxtaLixOnline.IxtaLixOnlinePlugin.Guid];
            // Counts taken before anything is spawned. For example, with 2 hides at the start, 6
            // spawned and 5 handed over, the bag ends with 3, and the cleanup removes 3 − 2 = 1.
            int hides = bag.CountItems("DeerHide"), helmets = bag.CountItems("HelmetLeather"), changes = 0;
            // Counts Changed events so the test can prove that Accept raised at least one.
            Action changed = () => changes++;
            try
            {
                // Bound as the plug-in binds: the facade type found in the mod's own assembly, every member proven.
                IxtalixQuestBridge.UnbindForTest();
                Type facade = info.Instance.GetType().Assembly.GetType("IxtaLixOnline.IxtalixQuests");
                Assert.True(IxtalixQuestBridge.BindFacade(facade, info.Instance), IxtalixQuestBridge.Problem);
                IxtalixQuestBridge.Changed += changed;
                Assert.True(IxtalixQuestBridge.Ready);
                Assert.Equal("bound, API version 1, journal ready, UI owner none, journal key L", IxtalixQuestBridge.Describe());
                // The console command must report the same binding the bridge describes, and its
                // offline checks must all pass.
                string check = _game.Run("vikingos_questcheck");
                Assert.Contains("facade       : bound, API version 1", check);
                Assert.Contains("questcheck: all offline checks passed.", check);

                // Talking to the tailor opens her dialog: one offer, with a choice of three rewards.
                Assert.Contains("you speak with Mistress Edda", _game.Run("talk edda"));
                QuestDialog dialog = Dialog();
                Assert.Equal("britain.tailor", dialog.NpcId);
                Assert.Equal("Journeyman Adventurer", dialog.PlayerTitle);
                DialogEntry offer = dialog.Entries.Single();
                // The tuple compares the quest id and the dialog state in a single assertion.
                Assert.Equal((Hides, "offer"), (offer.QuestId, offer.State));
                Assert.True(offer.Choice);
                Assert.Equal(3, offer.Chooser.Options.Count);
                // The option at index 1 is the reward the later TurnIn call picks.
                Assert.Equal("HelmetLeather", offer.Chooser.Options[1].Prefab);

                // Accepting puts it in the journal, its objective counted from the bag.
                Assert.True(IxtalixQuestBridge.Accept(Hides));
                Assert.True(changes > 0);
                JournalQuest quest = Journal().Find(Hides);
                Assert.Equal(("active", 0, 5), (quest.State, quest.Objectives[0].Have, quest.Objectives[0].Need));
                Assert.Equal("progress", Dialog().Entries.Single().State);
                // Turn-in is refused while the objective stands at 0 of 5.
                Assert.False(IxtalixQuestBridge.TurnIn(Hides, 1));
                Assert.True(IxtalixQuestBridge.Track(Hides, true));
                Assert.Equal(Hides, Journal().Tracked);

                // Six hides in the bag: the quest is ready, and the tailor takes five of them for the chosen helmet.
                _game.Run("spawn DeerHide 6");
                quest = Journal().Find(Hides);
                // With six hides spawned, the objective reads 5 and counts as done.
                Assert.Equal(("ready", 5, true), (quest.State, quest.Objectives[0].Have, quest.Objectives[0].Done));
                DialogEntry report = Dialog().Entries.Single();
                Assert.Equal("report", report.State);
                Assert.True(report.AllObjectivesDone);
                Assert.True(IxtalixQuestBridge.TurnIn(Hides, 1));
                // Six hides went in and five were taken, so the bag holds one hide more than at
                // the start, plus the chosen helmet.
                Assert.Equal(hides + 1, bag.CountItems("DeerHide"));
                Assert.Equal(helmets + 1, bag.CountItems("HelmetLeather"));
                QuestJournal journal = Journal();
                Assert.Empty(journal.Active);
                Assert.Equal("", journal.Tracked);
                Assert.Equal((Hides, 1), (journal.Done.Single().Id, journal.Done.Single().Times));
                // A quest already turned in cannot be turned in again.
                Assert.False(IxtalixQuestBridge.TurnIn(Hides, 1));

                // Another giver: accepted, then abandoned.
                _game.Run("talk gwen");
                // The finished quest can no longer be accepted, while the crier's own quest can.
                Assert.False(IxtalixQuestBridge.Accept(Hides));
                Assert.True(IxtalixQuestBridge.Accept(News));
                Assert.Equal(News, Journal().Active.Single().Id);
                Assert.True(IxtalixQuestBridge.Abandon(News));
                Assert.Empty(Journal().Active);
                Assert.True(IxtalixQuestBridge.CloseDialog());
                // Once the dialog is closed, the bridge gives no dialog JSON.
                Assert.Null(IxtalixQuestBridge.DialogJson());
            }
            finally
            {
                // Teardown runs in this order: unhook the event, unbind the bridge, close the
                // mod's dialog, switch its mode off, drop the plug-in entry, destroy its object,
                // remove its console commands and its saved quest data, then remove the extra
                // items.
                IxtalixQuestBridge.Changed -= changed;
                IxtalixQuestBridge.UnbindForTest();
                IxtaLixOnline.IxtalixQuests.CloseDialog();
                IxtaLixOnline.IxtalixMode.Set(false);
                Chainloader.PluginInfos.Remove(info.Metadata.GUID);
                UnityEngine.Object.Destroy(info.Instance.gameObject);
                Terminal.commands.Remove("talk");
                Terminal.commands.Remove("ixtalix_mode");
                me.m_customData.Remove(IxtaLixOnline.IxtalixQuests.SaveKey);
                // RemoveItem takes the difference between the current count and the count at the
                // start, so items that were already in the bag stay.
                bag.RemoveItem("DeerHide", bag.CountItems("DeerHide") - hides);
                bag.RemoveItem("HelmetLeather", bag.CountItems("HelmetLeather") - helmets);
                // Unity's Destroy only takes effect at the end of a frame, so one frame is run to
                // let the object go before the next test.
                _game.Run("frames 1");
            }
        }

        /// <summary>
        /// Parses the bridge's current dialog JSON, and fails with the parser's reason if the text
        /// does not parse.
        /// </summary>
        private static QuestDialog Dialog()
        {
            Assert.True(QuestJson.TryParseDialog(IxtalixQuestBridge.DialogJson(), out QuestDialog dialog, out string why), why);
            return dialog;
        }

        /// <summary>
        /// Parses the bridge's journal JSON in the same way, and fails with the parser's own
        /// reason.
        /// </summary>
        private static QuestJournal Journal()
        {
            Assert.True(QuestJson.TryParseJournal(IxtalixQuestBridge.JournalJson(), out QuestJournal journal, out string why), why);
            return journal;
        }
    }
}
