// Trading in one game: the settlement self-test, /trade's refusals, the trade window with a partner, cancel, refund and claim.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VelriRen.Trading;
using Xunit;

namespace VikingOS.Tests
{
    [Collection("host")]
    public class TradeJobTests
    {
        private readonly HostFixture _game;
        public TradeJobTests(HostFixture game) { _game = game; }

        /// <summary>
        /// The folder holding trades.json and trade-inbox.json.
        /// </summary>
        private string Dir => Path.Combine(_game.Host.Root, "BepInEx", "config", "VikingOS");

        [Fact]
        public void TheSettlementSelfTestPassesEveryStepAndRefusesABadOne()
        {
            _game.Run("spawn KnifeFlint");
            // Every step must report a count of passed checks with none failed, and no FAIL line
            // anywhere.
            foreach (string step in new[] { "roundtrip", "swap 1", "dupe 1", "refund 1" })
            {
                string output = _game.Run("vikingos_tradetest " + step);
                Assert.Matches(@"---- \d+ check\(s\) passed, none failed\.", output);
                Assert.DoesNotContain("FAIL", output);
            }
            // After the steps, the self-test holds nothing and the escrow has no deposits left.
            Assert.Contains("holding nothing.", _game.Run("vikingos_tradetest status"));
            Assert.Contains("escrow is holding 0 deposit(s) now.", _game.Run("vikingos_tradetest claim"));
            // A test name it does not know is refused with a usage list that includes "refund
            // [n]", and nothing runs.
            string bad = _game.Run("vikingos_tradetest swop");
            Assert.Contains("no such test 'swop'", bad);
            Assert.Contains("  refund [n]", bad);
            Assert.DoesNotContain("PASS", bad);
        }

        [Fact]
        public void TradeWithNobodyOrYourselfIsRefusedAndABareTradeListsThePlayers()
        {
            Assert.Contains("[Chat] No player called \"Nobody\" is online.", _game.Run("say /trade Nobody"));
            // A trade with "Tester", the player's own name here, is refused with the same "not
            // online" message.
            Assert.Contains("[Chat] No player called \"Tester\" is online.", _game.Run("say /trade Tester"));
            // A bare /trade only opens the player picker; it starts no trade session. The picker
            // is closed at the end so later tests start without it.
            _game.Run("say /trade");
            string screen = _game.Run("screen");
            Assert.Contains("Label \"TRADE WITH\"", screen);
            Assert.Contains("Nobody else is on this server right now.", screen);
            Assert.False(TradeRpc.Busy);
            VelriRen.ChatOverhaul.PlayerPicker.Close();
        }

        // The partner is a second player in the session's player list whose calls arrive through ZRoutedRpc, as from another peer.
        [Fact]
        public void TheTradeWindowCancelsSettlesIntoEscrowAndAnUncounteredDepositComesBackOnJoin()
        {
            // Two made-up user ids. Adding them to m_players with a ZDOID makes them show up as
            // online players.
            const long ghost = 777000111222L, ghost2 = 777000111333L;
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Ghost", m_characterID = new ZDOID(ghost, 1U) });
            try
            {
                _game.Run("say /trade Ghost");
                string screen = _game.Run("screen");
                Assert.Contains("TRADE — GHOST", screen);
                Assert.Contains("Waiting for Ghost to answer...", screen);
                _game.Run("click Cancel");
                // Two frames let the cancel take effect before the session state is checked.
                _game.Run("frames 2");
                Assert.False(TradeRpc.Busy);
                Assert.DoesNotContain("TRADE — GHOST", _game.Run("screen"));

                // Ghost asks; the request shows Accept and Decline.
                From(ghost, "VikingOS_TradeInvite", "Ghost");
                screen = _game.Run("screen");
                Assert.Contains("TRADE REQUEST", screen);
                Assert.Contains("Ghost wants to trade with you.", screen);
                _game.Run("click Accept");
                screen = _game.Run("screen");
                Assert.Contains("YOU OFFER", screen);
                Assert.Contains("Drag items here from your inventory", screen);
                Assert.Contains("Nothing offered yet.", screen);

                _game.Run("spawn AxeStone");
                _game.Run("drag AxeStone Drag items here");
                screen = _game.Run("screen");
                Assert.Contains("Stone axe", screen);
                Assert.Contains("Button \"×\"", screen);
                // Offered items stay in the inventory until the trade settles.
                Assert.Equal(1, Count("AxeStone"));   // offered, not yet gone

                // Ghost offers nothing and confirms; we confirm: our axe goes to the server's escrow.
                From(ghost, "VikingOS_TradeOffer", TradeItem.Write(new System.Collections.Generic.List<TradeItem>()), 1);
                _game.Run("click Confirm this trade");
                _game.Run("frames 2");
                // Once both sides confirm, the axe leaves the bag and is written to trades.json as
                // a deposit for the partner.
                Assert.Equal(0, Count("AxeStone"));
                Assert.Contains("Both sides confirmed. The server is holding the goods", _game.Run("screen"));
                string escrow = File.ReadAllText(Path.Combine(Dir, "trades.json"));
                Assert.Contains("\"partner\": " + ghost, escrow);
                Assert.Contains("AxeStone", escrow);
                // The self-test refuses to run while a real trade is settling.
                Assert.Contains("you are in a real trade right now (Settling)", _game.Run("vikingos_tradetest swap"));

                // Ghost never deposits: after the 90 s timeout (the deposit's clock) the sweep makes it a refund,
                // which the player claims the next time the game spawns them.
                TradeEscrow.ForTesting.Backdate(TradeEscrow.ForTesting.All().Single(), 91);
                Assert.Contains("waited 90s with no counter-deposit", _game.Run("frames 160"));
                Assert.Equal(0, Count("AxeStone"));
                // Setting the local player again counts as spawning, which hands back the refunded
                // axe.
                _game.Host.Player.SetLocalPlayer();
                Assert.Equal(1, Count("AxeStone"));
                Assert.Equal("Trade complete.", TradeRpc.Status);
                Assert.False(TradeRpc.Busy);
                Assert.DoesNotContain("\"id\"", File.ReadAllText(Path.Combine(Dir, "trades.json")));
                // The deposit id is taken from the escrow snapshot made before the sweep, and it
                // must now be listed in trade-inbox.json.
                string id = Regex.Match(escrow, "\"id\": \"([^\"]+)\"").Groups[1].Value;
                Assert.Contains(id, File.ReadAllText(Path.Combine(Dir, "trade-inbox.json")));

                // Ghost's deposit for us comes while ours is held for Ghost2: it is not ours to take, and after the timeout it goes back to Ghost.
                ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Ghost2", m_characterID = new ZDOID(ghost2, 1U) });
                long self = ZNet.GetUID();
                _game.Run("spawn Stone 2");
                int stone = Count("Stone");
                From(ghost2, "VikingOS_TradeInvite", "Ghost2");
                _game.Run("click Accept");
                _game.Run("drag Stone Drag items here");
                From(ghost2, "VikingOS_TradeOffer", TradeItem.Write(new System.Collections.Generic.List<TradeItem>()), 1);
                _game.Run("click Confirm this trade");
                From(ghost, "VikingOS_TradeDeposit", self, "Ghost", TradeItem.Write(new System.Collections.Generic.List<TradeItem> { new TradeItem { PrefabName = "Wood", Stack = 4 } }));
                int wood = Count("Wood");
                _game.Host.Player.SetLocalPlayer();
                // Ghost's wood is not handed over on spawn, because our own deposit is held for
                // Ghost2.
                Assert.Equal(wood, Count("Wood"));
                TradeEscrow.ForTesting.Backdate(TradeEscrow.ForTesting.Find(ghost), 91);
                TradeEscrow.ForTesting.Backdate(TradeEscrow.ForTesting.Find(self), 91);
                string swept = _game.Run("frames 160");
                // The sweep log writes the partner's user id in hex.
                Assert.Contains("trade: Ghost (" + ghost.ToString("x") + ") waited 90s", swept);
                _game.Host.Player.SetLocalPlayer();
                Assert.Equal(stone, Count("Stone"));
                // Ghost claims and acknowledges its returned wood, after which the escrow holds
                // nothing.
                From(ghost, "VikingOS_TradeClaim");
                From(ghost, "VikingOS_TradeAck", ghost);
                Assert.Contains("escrow is holding 0 deposit(s) now.", _game.Run("vikingos_tradetest claim"));

                // A stack that grows after it was offered is no longer the offer: confirming cancels and takes nothing.
                _game.Run("spawn Resin 3");
                From(ghost, "VikingOS_TradeInvite", "Ghost");
                _game.Run("click Accept");
                _game.Run("drag Resin Drag items here");
                _game.Run("spawn Resin 2");
                // With the stack grown after the offer, the count taken here is what must stay in
                // the bag.
                int resin = Count("Resin");
                From(ghost, "VikingOS_TradeOffer", TradeItem.Write(new System.Collections.Generic.List<TradeItem>()), 1);
                _game.Run("click Confirm this trade");
                Assert.Equal("Trade cancelled: one of your items is no longer in your inventory as offered", TradeRpc.Status);
                Assert.Equal(resin, Count("Resin"));
                // A cancelled confirm leaves nothing in escrow.
                Assert.Empty(TradeEscrow.ForTesting.All());
            }
            finally
            {
                // The ghost players are removed by user id, any open session is reset, and the
                // inventory is closed, so later tests start clean.
                ZNet.instance.m_players.RemoveAll(p => p.m_characterID.UserID == ghost || p.m_characterID.UserID == ghost2);
                if (TradeRpc.Busy) TradeRpc.ResetSession();
                _game.CloseInventory();
            }
        }

        /// <summary>
        /// Adds up the stack sizes of every item whose drop prefab has this name. Items without a
        /// drop prefab never match.
        /// </summary>
        private int Count(string prefab) => _game.Host.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);

        // A routed call from another player to this one.
        private void From(long sender, string method, params object[] args)
        {
            // The call is addressed to this peer and carries the stable hash of the method name,
            // the same hash used to look up the handler.
            var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = ZRoutedRpc.instance.m_id, m_methodHash = method.GetStableHashCode() };
            RoutedMethod.Serialize(data.m_parameters, args);
            ZRoutedRpc.instance.HandleRoutedRPC(data);
            // One frame runs, so whatever the handler changed shows up before the caller checks.
            _game.Host.Frames(1);
        }
    }
}
