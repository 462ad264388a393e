/*
 * Runs the trade settlement path inside one process by acting as both parties: the local player is
 * one, and a fixed synthetic uid is the other. Run reads a step and a count, makes the steps that
 * deposit pass Ready, sends the step to its method, and ends with the report's Summary. The swap,
 * dupe and refund steps capture items with TradeItem.From, take the originals out of the
 * inventory, and push deposits through the TradeEscrow and TradeRpc testing hooks. They judge the
 * outcome by comparing inventory signatures taken before and after with Signature and Diff. The
 * disk checks read trades.json and trade-inbox.json themselves rather than asking the running
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VelriRen.Trading
{
    // vikingos_tradetest — a way to check the trade machinery without a second player.
    //
    // It drives the real escrow and RPC handlers against a synthetic partner, so deposit, match,
    // delivery, the delivery ledger and the refund sweep are genuinely run in this process.
    //
    // Steps:
    //   vikingos_tradetest roundtrip   every item you carry through capture -> wire -> read -> rebuild
    //   vikingos_tradetest swap [n]    a whole trade, and your own n items coming back to you
    //   vikingos_tradetest dupe [n]    swap, then the same delivery again — nothing may arrive twice
    //   vikingos_tradetest refund [n]  a deposit nobody counters, aged past the timeout, swept and claimed
    //   vikingos_tradetest status      what escrow and the ledger currently hold
    //   vikingos_tradetest claim       (recovery) ask for anything escrow is holding for you
    internal static class TradeTest
    {
        /// <summary>
        /// Only full exception text and file-read warnings go here; the console report gets the
        /// short message.
        /// </summary>
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.TradeTest");

        // The synthetic partner. Escrow, the ledger and the wire all treat it as a player.
        const long PartnerUid = 6217583538779652097L;
        /// <summary>
        /// Passed to TradeEscrow.Accept as the depositor's name and printed by Status next to the
        /// synthetic uid.
        /// </summary>
        const string PartnerName = "Test Partner";

        // TradeItem.Read refuses a payload with more items than this, so the framing pass stops here.
        // An offer is capped at 16 items anyway.
        const int MaxItemsPerPayload = 64;

        // --- console entry point -----------------------------------------------------------------

        public static void Run(Terminal.ConsoleEventArgs args)
        {
            // Every step writes its lines and pass/fail checks into this one report, which is
            // bound to the console context that issued the command.
            TestReport report = new TestReport(args.Context);

            // Args[0] is the command word itself, so the step is the second token. It is
            // lower-cased so "Swap" and "swap" both match, and a missing token becomes empty,
            // which shows the usage text.
            string step = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : string.Empty;
            // The count is parsed before the step is known; roundtrip, claim and status never read
            // it.
            int count = ParseCount(args, 2);

            // Status only reads, so it skips Ready and still answers when this process is not the
            // server or is mid-trade.
            if (step.Length == 0 || step == "help" || step == "?") { Usage(report); return; }
            if (step == "status") { Status(report); return; }

            string refusal;
            // Only the three steps that put new deposits in need an empty escrow. Claim is allowed
            // with deposits present, because draining them is its whole job.
            if (!Ready(needsEmptyEscrow: step == "swap" || step == "dupe" || step == "refund", out refusal))
            { report.Line("vikingos_tradetest: " + refusal); return; }

            try
            {
                // An unknown step returns from inside the switch, so no Summary is printed for a
                // mistyped name.
                switch (step)
                {
                    case "roundtrip": RoundTrip(report); break;
                    case "swap":      Swap(report, count, alsoTestDupe: false); break;
                    case "dupe":      Swap(report, count, alsoTestDupe: true); break;
                    case "refund":    Refund(report, count); break;
                    case "claim":     Claim(report); break;
                    default:          report.Line("vikingos_tradetest: no such test '" + step + "'."); Usage(report); return;
                }
            }
            catch (Exception e)
            {
                // Any exception from Swap reaches this handler only after Swap's finally has
                // already discarded the synthetic deposit.
                report.Fail("the test threw: " + e.Message);
                report.Line("  Nothing is lost. Run 'vikingos_tradetest status' to see what escrow is holding,");
                report.Line("  then 'vikingos_tradetest claim' (or just relog) to bring it home.");
                Log.LogError(e.ToString());
            }

            // Reached after a completed step or a caught exception, but not after the early
            // returns for help, status, refusal or an unknown step.
            report.Summary();
        }

        static void Usage(TestReport report)
        {
            report.Line("vikingos_tradetest - drives the REAL trade settlement path against a synthetic partner.");
            report.Line("  roundtrip     every item you are carrying through capture -> wire -> read -> rebuild.");
            report.Line("                Moves nothing. Catches lossy serialisation eating another mod's data.");
            report.Line("  swap [n]      a whole trade: deposit both sides, match, deliver, acknowledge.");
            report.Line("                Your n items come back to you, so your pack is the expected result.");
            report.Line("  dupe [n]      a swap, then the same delivery re-sent. Nothing may arrive twice.");
            report.Line("  refund [n]    a deposit nobody counters, aged past the timeout, swept and claimed.");
            report.Line("  status        what escrow and the delivery ledger currently hold.");
            report.Line("  claim         ask the server for anything it is holding for you (recovery).");
            report.Line("Single player / listen server only - it must be able to be both halves at once.");
        }

        /// <summary>
        /// Missing, non-numeric and out-of-range values are all forced into 1..16. For example,
        /// "swap 40" gives 16, "swap abc" gives 1, and "swap 0" or "swap -3" both give 1.
        /// </summary>
        static int ParseCount(Terminal.ConsoleEventArgs args, int index)
        {
            int count;
            if (args.Args.Length <= index || !int.TryParse(args.Args[index], out count)) return 1;
            return Mathf.Clamp(count, 1, 16);
        }

        // --- readiness ----------------------------------------------------------------------------

        // Everything here needs a live session and AUTHORITY: the server half runs in this process, so
        // this cannot be run from a client on somebody else's server.
        static bool Ready(bool needsEmptyEscrow, out string reason)
        {
            // Left empty on success; every refusal path overwrites it before returning false.
            reason = string.Empty;

            // Both a live session and a local player are required, because every step reads or
            // changes Player.m_localPlayer's inventory.
            if (!SessionState.IsLive || Player.m_localPlayer == null)
            { reason = "not in a world yet (" + SessionState.Describe() + ")."; return false; }

            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            { reason = "there is no network session, so there is no server half to talk to."; return false; }

            // The deposit and claim handlers the harness calls are the server's. On a remote
            // server they would run against that server's state, not this process's.
            if (!ZNet.instance.IsServer())
            {
                reason = "this is a client on somebody else's server. The self-test has to BE the server "
                       + "(single player, or your own listen server) because it plays both halves.";
                return false;
            }

            // A real trade in progress goes through the same TradeRpc, so the harness refuses and
            // shows TradeRpc.State.
            if (TradeRpc.Busy)
            {
                reason = string.Format("you are in a real trade right now ({0}). Finish or cancel it first.", TradeRpc.State);
                return false;
            }

            // The count is taken for every step, but it only blocks the three steps that deposit.
            int held = TradeEscrow.ForTesting.All().Count;
            if (needsEmptyEscrow && held > 0)
            {
                reason = string.Format("escrow is already holding {0} deposit(s). Run 'vikingos_tradetest status' to see ", held)
                       + "what, and 'vikingos_tradetest claim' to bring anything owed to you home first.";
                return false;
            }
            return true;
        }

        // --- roundtrip ----------------------------------------------------------------------------

        static void RoundTrip(TestReport report)
        {
            // A snapshot of the inventory list; both passes below walk this same list.
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(Player.m_localPlayer.GetInventory().GetAllItems());
            report.Line(string.Format("roundtrip: {0} item(s) in your inventory.", all.Count));

            int tested = 0, skipped = 0;
            foreach (ItemDrop.ItemData item in all)
            {
                // Null entries and entries without shared data are dropped silently and count as
                // neither tested nor skipped.
                if (item == null || item.m_shared == null) continue;
                if (item.m_dropPrefab == null)
                { report.Line("  skip  " + Describe(item) + " - no drop prefab, so a trade could not identify it."); skipped++; continue; }

                // Counted before the try, so an item that fails a check or throws still counts as
                // checked.
                tested++;
                try
                {
                    // The whole stack is captured, so a stack size lost on the wire shows up in
                    // CompareFields as a stack difference.
                    TradeItem forward = TradeItem.From(item, item.m_stack);
                    // A one-item payload is written and read straight back. A null result or any
                    // count other than one means the framing itself failed, and the field
                    // comparison is not attempted.
                    List<TradeItem> wire = TradeItem.Read(TradeItem.Write(new List<TradeItem> { forward }));
                    if (wire == null || wire.Count != 1)
                    { report.Fail(Describe(item) + " - the payload could not be read back off the wire."); continue; }

                    // Rebuild only makes a new ItemData; nothing is added to the inventory, so
                    // this step moves no items.
                    ItemDrop.ItemData rebuilt = wire[0].Rebuild();
                    if (rebuilt == null)
                    { report.Fail(Describe(item) + " - Rebuild returned nothing, so this item could not be received."); continue; }

                    List<string> problems = new List<string>();
                    // Problems are collected in a list so that every changed field of one item is
                    // reported under a single Fail.
                    CompareFields(item, rebuilt, problems);
                    if (problems.Count > 0)
                    {
                        report.Fail(Describe(item) + " does not survive the round trip:");
                        foreach (string problem in problems) report.Line("        " + problem);
                    }
                }
                catch (Exception e)
                { report.Fail(Describe(item) + " threw on the way round: " + e.Message); Log.LogError(e.ToString()); }
            }
            report.Line(string.Format("  {0} item(s) checked, {1} skipped.", tested, skipped));

            // And the same thing with the whole inventory as one payload, because that is the actual
            // shape of a wire transfer — an off-by-one in the framing shifts every following item.
            List<TradeItem> pack = new List<TradeItem>();
            // The second pass uses the same filter as the first pass, minus the skip messages.
            foreach (ItemDrop.ItemData item in all)
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null) continue;
                // The check sits before Add, so the pack stops at exactly MaxItemsPerPayload
                // items.
                if (pack.Count >= MaxItemsPerPayload) break;
                pack.Add(TradeItem.From(item, item.m_stack));
            }
            if (pack.Count == 0) { report.Line("  nothing tradeable to test the multi-item framing with."); return; }
            // The note is driven by the first pass's tested count, which also includes items that
            // failed there.
            if (tested > MaxItemsPerPayload)
                report.Line(string.Format("  framing pass covers the first {0} - TradeItem.Read refuses more, ", MaxItemsPerPayload)
                          + "deliberately, and an offer is capped at 16 anyway.");

            List<TradeItem> unpacked = TradeItem.Read(TradeItem.Write(pack));
            if (unpacked == null)
            { report.Fail(string.Format("a {0}-item payload could not be read back at all.", pack.Count)); return; }

            // A count mismatch is reported, and the per-position comparison below still runs over
            // the shorter of the two lists.
            report.Check(unpacked.Count == pack.Count,
                         string.Format("a {0}-item payload comes back with {1} item(s)", pack.Count, unpacked.Count));

            // KeyOf(TradeItem) includes the stack, so a shifted or merged entry shows up here. If
            // item 3 of 10 went missing, items 3 through 8 would each be reported as changed.
            int reordered = 0;
            for (int i = 0; i < Math.Min(unpacked.Count, pack.Count); i++)
            {
                string a = KeyOf(pack[i]), b = KeyOf(unpacked[i]);
                if (a == b) continue;
                reordered++;
                report.Line(string.Format("  item {0} changed in a multi-item payload:", i));
                report.Line("        sent " + a);
                report.Line("        got  " + b);
            }
            report.Check(reordered == 0, "every item survives being sent alongside the others");
        }

        // --- swap and dupe ------------------------------------------------------------------------

        // A whole two-sided exchange, run through the real handlers. The partner's offer is a copy of
        // ours, so a settled swap leaves your inventory EXACTLY as it was — which is itself an
        // assertion, not just tidiness.
        static void Swap(TestReport report, int count, bool alsoTestDupe)
        {
            try
            {
                // All the real work is in RunSwap, so the cleanup below runs whether it returns
                // early, finishes, or throws.
                RunSwap(report, count, alsoTestDupe);
            }
            finally
            {
                // Goods that some fault left stranded under the synthetic uid would be released to a
                // playerdb that does not exist. Take the deposit back rather than leave a record nobody
                // owns sitting in the save file. This cannot duplicate anything - the deposit only holds
                // COPIES of the source item - it just discards them.
                if (TradeEscrow.ForTesting.Find(PartnerUid) != null)
                {
                    // Withdraw is given the synthetic uid, which takes out only the harness's own
                    // deposit.
                    TradeEscrow.Withdraw(PartnerUid);
                    report.Line("  the harness's synthetic deposit was still in escrow and has been discarded (its items were copies - nothing real was in it).");
                }
            }
        }

        static void RunSwap(TestReport report, int count, bool alsoTestDupe)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            // The local session uid is the second party in every escrow call below.
            long self = ZNet.GetUID();

            if (self == PartnerUid)
            {
                // A collision here would make every owner check pass for the wrong reason.
                report.Fail("your session uid collided with the harness's synthetic partner. Rejoin the world.");
                return;
            }

            string note;
            // Pick skips equipped items and prefers unstackable ones, so removing and re-adding
            // them disturbs as little as possible.
            List<ItemDrop.ItemData> picked = Pick(inventory, count, out note);
            if (picked.Count == 0) { report.Line("swap: nothing in your inventory can be traded (everything is equipped, or has no drop prefab)."); return; }
            if (note.Length > 0) report.Line("  " + note);
            if (picked.Count < count) report.Line(string.Format("  asked for {0}, only {1} could be traded.", count, picked.Count));

            report.Line(string.Format("swap: putting up {0} item(s):", picked.Count));
            foreach (ItemDrop.ItemData item in picked) report.Line("        " + Describe(item));

            // Taken before anything is removed. The final Diff against this must come out empty
            // for the swap to count as lossless.
            Dictionary<string, int> before = Signature(inventory);

            // 1. Our side. Capture first; the originals are taken out further down.
            List<TradeItem> ours = new List<TradeItem>();
            // The capture has to happen while the originals are still in the inventory, because
            // From reads the live item.
            foreach (ItemDrop.ItemData item in picked) ours.Add(TradeItem.From(item, item.m_stack));

            // The partner's offer is our own, sent once through the wire encoding.
            List<TradeItem> his = TradeItem.Read(TradeItem.Write(ours));
            // A failed read returns before escrow is touched and before anything is removed, so
            // nothing needs undoing.
            if (his == null)
            { report.Fail("the partner's offer could not be read off the wire, so the swap was not started. Nothing moved."); return; }

            // The partner's deposit goes in before any of our items leave the inventory, so a
            // refusal here also leaves nothing to undo.
            if (!TradeEscrow.Accept(PartnerUid, self, PartnerName, his))
            { report.Fail("escrow refused the partner's deposit, so the swap was not started. Nothing moved."); return; }

            // The partner's record and its id are read now so the ledger checks further down can
            // look for the same id.
            TradeEscrow.Deposit theirs = TradeEscrow.ForTesting.Find(PartnerUid);
            string theirId = TradeEscrow.IdOf(theirs);
            report.Check(!string.IsNullOrEmpty(theirId), "the partner's deposit was minted an id (" + theirId + ")");
            // A fresh id must be unknown to the ledger; otherwise the delivery below would be
            // treated as already applied for the wrong reason.
            report.Check(!TradeInbox.AlreadyApplied(theirId), "that id is one your ledger has never seen");

            // From here on, a refused deposit means our originals are gone, which is why
            // RestoreIfMissing is called on that path.
            foreach (ItemDrop.ItemData item in picked) inventory.RemoveItem(item);

            // Our deposit goes in through the real handler; with the partner's already waiting, the
            // match delivers theirs to us.
            TradeRpc.ForTesting.SendDeposit(PartnerUid, player.GetPlayerName(), ours);

            // Our record exists under our own uid only if the deposit handler accepted it; null
            // means it was refused.
            TradeEscrow.Deposit myDeposit = TradeEscrow.ForTesting.Find(self);
            if (myDeposit == null)
            {
                report.Fail("escrow never took our deposit in - RPC_Deposit refused it.");
                // The refusal path may already have echoed the items back, so RestoreIfMissing
                // only re-adds them if the Diff shows something LOST.
                RestoreIfMissing(report, inventory, before, ours);
            }
            else
            {
                // Sent means the match handed our goods on to the synthetic partner, who never
                // acknowledges them.
                report.Check(TradeEscrow.ForTesting.IsSent(myDeposit), "our goods were handed on to the partner");
                report.Check(!TradeEscrow.ForTesting.IsCollected(myDeposit), "our deposit is still held, because the synthetic partner has not acknowledged yet");
            }

            // These checks run even when our deposit was refused. In that case they fail, so the
            // report shows how far the match got.
            report.Check(TradeEscrow.ForTesting.IsCollected(theirs),
                         "the partner's deposit was acknowledged by us and escrow closed it");
            report.Check(TradeInbox.AlreadyApplied(theirId), "the delivery ledger now remembers " + theirId);
            // Checked on disk rather than in memory, so this proves the id was written to the
            // ledger file.
            report.Check(FileMentions(TradeInbox.FilePath, theirId), "trade-inbox.json on disk holds that id - it survived, which is the whole point of it");

            // The dupe part reuses the delivered record rather than making a new one, so its id is
            // one the ledger already holds.
            if (alsoTestDupe)
            {
                // Rebuild the condition on purpose: re-open the record that was already delivered,
                // and let the same path run its course a second time.
                Dictionary<string, int> afterOnce = Signature(inventory);

                report.Line("dupe: reopening the delivery you were already paid, and asking for it again.");
                report.Line("      (the same edit the multiplayer sheet describes: set 'collected' back to false)");
                // Uncollect makes the record look undelivered again, which is the state a second
                // delivery would need.
                TradeEscrow.ForTesting.Uncollect(theirs);
                report.Check(!TradeEscrow.ForTesting.IsCollected(theirs), "the record is open again");

                // ClaimPending asks for every delivery escrow still holds for us; the reopened
                // record is the only one.
                TradeRpc.ClaimPending();
                Dictionary<string, int> afterTwo = Signature(inventory);
                // Compared against the state right after the first delivery, so any GAINED or
                // APPEARED line means the same goods were applied twice.
                List<string> doubled = Diff(afterOnce, afterTwo);
                report.Check(doubled.Count == 0, "NOTHING ARRIVED A SECOND TIME");
                foreach (string what in doubled) report.Line("        " + what);
                report.Check(TradeEscrow.ForTesting.IsCollected(theirs),
                             "the redelivery was acknowledged without adding anything, so escrow closed it again");
                report.Line("      (with 'vikingos_debug on' the log also says: was already applied)");
            }

            // Tidy up: close the partner's deposit. After that, the inventory must be what it was at
            // the top of this method.
            TradeEscrow.Collect(PartnerUid, self);
            // Both sides have to be closed by this point, or escrow would still hold a record.
            report.Check(TradeEscrow.Count == 0, "escrow is empty");
            // The on-disk escrow file must agree with the in-memory count, because that file is
            // what a reload would read.
            report.Check(EscrowFileIsEmpty(), "trades.json on disk holds no deposits");

            // Our items left and an identical copy came back. For example, one quality-3 axe out
            // and the same axe back leaves every signature key and count unchanged.
            Dictionary<string, int> after = Signature(inventory);
            List<string> lost = Diff(before, after);
            report.Check(lost.Count == 0, "your inventory is EXACTLY as it was - every field survived capture, wire, disk, rebuild and add");
            foreach (string what in lost) report.Line("        " + what);
        }

        // --- refund -------------------------------------------------------------------------------

        // A deposit that no counter-offer ever meets. Past the timeout, the record is handed BACK to
        // its depositor and sits under their own uid, ready for their next claim.
        static void Refund(TestReport report, int count)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            // Unlike RunSwap, this step does not check for a collision with PartnerUid.
            long self = ZNet.GetUID();

            string note;
            // Uses the same picking rules as swap, so the same note about stackable items applies.
            List<ItemDrop.ItemData> picked = Pick(inventory, count, out note);
            if (picked.Count == 0) { report.Line("refund: nothing in your inventory can be traded."); return; }
            if (note.Length > 0) report.Line("  " + note);
            if (picked.Count < count) report.Line(string.Format("  asked for {0}, only {1} could be traded.", count, picked.Count));

            report.Line(string.Format("refund: depositing {0} item(s) that nobody will counter:", picked.Count));
            foreach (ItemDrop.ItemData item in picked) report.Line("        " + Describe(item));

            Dictionary<string, int> before = Signature(inventory);

            List<TradeItem> offered = new List<TradeItem>();
            foreach (ItemDrop.ItemData item in picked) offered.Add(TradeItem.From(item, item.m_stack));
            // The originals are removed before the deposit is sent, as in swap, so a refusal has
            // to go through RestoreIfMissing.
            foreach (ItemDrop.ItemData item in picked) inventory.RemoveItem(item);

            // Addressed to the synthetic partner, who never deposits anything in this step, so no
            // match can happen.
            TradeRpc.ForTesting.SendDeposit(PartnerUid, player.GetPlayerName(), offered);

            // If the handler refused the deposit, there is nothing to age, so the step restores
            // the inventory if needed and stops.
            TradeEscrow.Deposit deposit = TradeEscrow.ForTesting.Find(self);
            if (deposit == null)
            { report.Fail("escrow never took the deposit in - RPC_Deposit refused it."); RestoreIfMissing(report, inventory, before, offered); return; }

            // The id is kept so the ledger check after the claim can look for this same record.
            string id = TradeEscrow.IdOf(deposit);
            // A non-empty Diff is the expected result here; it shows the items actually left.
            report.Check(Diff(before, Signature(inventory)).Count > 0, "the items have left your inventory");
            report.Check(!TradeEscrow.ForTesting.IsSent(deposit), "nothing was delivered - there is no counterpart to match");

            // Age it past the unmatched timeout, then let the REAL sweep run. If the sweep worked, the
            // deposit is now addressed to us, and the claim below brings it home.
            double timeout = TradeEscrow.ForTesting.UnmatchedTimeout;
            report.Line(string.Format("  ageing the record past the {0:F0}s unmatched timeout and running the sweep.", timeout));
            // Backdate makes the record look older than the timeout by five seconds. With a
            // 300-second timeout, it would read as 305 seconds old.
            TradeEscrow.ForTesting.Backdate(deposit, timeout + 5.0);
            // ForceTick runs the sweep now instead of waiting for its next scheduled pass.
            TradeEscrow.ForTesting.ForceTick();

            // A swept deposit keeps its items but is addressed to the depositor, so the ordinary
            // claim path can return it.
            report.Check(TradeEscrow.ForTesting.PartnerOf(deposit) == self,
                         "the sweep re-addressed the deposit to you, so it is now a normal pending delivery");

            // The refund comes home through the same claim call a real player would use, so it is
            // recorded in the ledger like any delivery.
            TradeRpc.ClaimPending();
            report.Check(TradeInbox.AlreadyApplied(id), "the delivery ledger remembers " + id);
            report.Check(TradeEscrow.Count == 0, "escrow is empty");
            report.Check(EscrowFileIsEmpty(), "trades.json on disk holds no deposits");

            List<string> lost = Diff(before, Signature(inventory));
            report.Check(lost.Count == 0, "your inventory is EXACTLY as it was before the deposit");
            foreach (string what in lost) report.Line("        " + what);
        }

        // --- claim --------------------------------------------------------------------------------

        static void Claim(TestReport report)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            // The signature is taken first so that whatever the claim brings is listed as GAINED
            // or APPEARED.
            Dictionary<string, int> before = Signature(inventory);

            report.Line(string.Format("claim: escrow is holding {0} deposit(s) before the ask.", TradeEscrow.Count));
            // Anything the ledger already lists is acknowledged without being added, so a held
            // record can leave escrow while nothing arrives.
            TradeRpc.ClaimPending();

            List<string> arrived = Diff(before, Signature(inventory));
            if (arrived.Count == 0)
                report.Line("  nothing arrived. Either escrow held nothing for you, or your ledger says you have already been paid for what it holds.");
            else
                foreach (string what in arrived) report.Line("        " + what);

            // The count before and after shows how many records the claim closed.
            report.Line(string.Format("  escrow is holding {0} deposit(s) now.", TradeEscrow.Count));
        }

        // --- status -------------------------------------------------------------------------------

        static void Status(TestReport report)
        {
            // Prints 0 when there is no network session, since Status runs without Ready.
            long self = ZNet.instance != null ? ZNet.GetUID() : 0;
            // Both uids are printed in hex, matching the from and to lines below.
            report.Line(string.Format("you are {0:x}; the harness's synthetic partner is {1:x} ({2}).", self, PartnerUid, PartnerName));
            report.Line("escrow  : " + TradeEscrow.FilePath);

            // Lists every record, not only the ones involving this player or the synthetic
            // partner.
            List<TradeEscrow.Deposit> deposits = TradeEscrow.ForTesting.All();
            if (deposits.Count == 0) report.Line("          holding nothing.");
            foreach (TradeEscrow.Deposit deposit in deposits)
            {
                report.Line("          " + TradeEscrow.IdOf(deposit));
                // PartyOf is the depositor and PartnerOf is the recipient. After a refund sweep
                // the two are the same uid.
                report.Line(string.Format("            from {0:x} ({1}) ", TradeEscrow.PartyOf(deposit), TradeEscrow.NameOf(deposit))
                          + string.Format("to {0:x}", TradeEscrow.ForTesting.PartnerOf(deposit))
                          + (TradeEscrow.IsRefund(deposit) ? "  [refund, on its way home]" : string.Empty));
                report.Line(string.Format("            {0} item(s), ", TradeEscrow.ForTesting.ItemCountOf(deposit))
                          + (TradeEscrow.ForTesting.IsSent(deposit) ? "sent" : "not sent") + ", "
                          + (TradeEscrow.ForTesting.IsCollected(deposit) ? "acknowledged" : "NOT acknowledged") + ", "
                          + string.Format("age {0:F0}s", TradeEscrow.ForTesting.AgeSeconds(deposit)));
                // A record whose item list is null prints its header lines but no item names.
                List<TradeItem> items = TradeEscrow.ItemsOf(deposit);
                if (items != null) foreach (TradeItem item in items) report.Line("              " + item.DisplayName());
            }

            report.Line("ledger  : " + TradeInbox.FilePath);
            // Reads the ledger file itself; -1 here means the file exists but could not be read or
            // parsed.
            report.Line(string.Format("          {0} delivery(ies) remembered on disk.", CountLedgerEntries()));
        }

        // --- helpers ------------------------------------------------------------------------------

        // Equipped items are skipped, and items that do not stack are preferred over stackable ones.
        static List<ItemDrop.ItemData> Pick(Inventory inventory, int count, out string note)
        {
            // Only set when stackable items are actually drawn on.
            note = string.Empty;
            List<ItemDrop.ItemData> stackless = new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> stackable = new List<ItemDrop.ItemData>();
            // Iterates a copy, so the caller may remove the returned items without changing the
            // list being walked.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                // Equipped items are left alone, and items without a drop prefab cannot be
                // captured by TradeItem.From.
                if (item == null || item.m_shared == null || item.m_dropPrefab == null || item.m_equipped) continue;
                // A maximum stack size of 1 or less counts as unstackable.
                if (item.m_shared.m_maxStackSize <= 1) stackless.Add(item); else stackable.Add(item);
            }

            List<ItemDrop.ItemData> chosen = new List<ItemDrop.ItemData>();
            // Unstackable items are taken first. For example, asking for 3 with 2 swords and 5
            // wood stacks gives both swords plus the first wood stack, and sets the note.
            foreach (ItemDrop.ItemData item in stackless) { if (chosen.Count >= count) break; chosen.Add(item); }
            if (chosen.Count < count)
            {
                foreach (ItemDrop.ItemData item in stackable) { if (chosen.Count >= count) break; chosen.Add(item); }
                if (stackable.Count > 0)
                    note = "using stackable items - if one of them merges into a stack you already hold, vanilla's AddItem keeps the stack it merged INTO, and a difference below may be that rather than the trade. Carry a few pieces of gear to test cleanly.";
            }
            return chosen;
        }

        // If escrow refused a deposit and the inventory is missing anything, put the payload back by
        // hand. If nothing is missing, the refusal already returned the items, and adding them again
        // here would duplicate.
        static void RestoreIfMissing(TestReport report, Inventory inventory, Dictionary<string, int> before, List<TradeItem> payload)
        {
            // Only LOST lines count as missing. A GAINED or APPEARED line alone does not trigger a
            // restore.
            List<string> missing = Diff(before, Signature(inventory));
            bool anyLost = false;
            foreach (string line in missing) if (line.StartsWith("LOST", StringComparison.Ordinal)) anyLost = true;
            // With nothing lost, re-adding the payload would put a second copy of every item into
            // the inventory.
            if (!anyLost) { report.Line("  your items are back in your inventory - the refused deposit was echoed straight back."); return; }

            int restored = 0;
            foreach (TradeItem item in payload)
            {
                // Items are rebuilt from the captured payload, because the originals were already
                // removed.
                ItemDrop.ItemData rebuilt = item.Rebuild();
                if (rebuilt == null) continue;
                // AddItem can fail, for example when the inventory is full; those items are not
                // counted as restored.
                if (inventory.AddItem(rebuilt)) restored++;
            }
            report.Line(string.Format("  the harness has put {0} of {1} item(s) back into your inventory by ", restored, payload.Count)
                      + "hand. Check them over before trading anything for real.");
        }

        // --- inventory signature and comparison ---------------------------------------------------

        // A coarse but honest picture of an inventory: every item, keyed by its prefab and every field
        // a trade is supposed to carry, and how much of it there is. The prefab name is used rather
        // than the item's display name, so a localization change does not read as an item change.
        static Dictionary<string, int> Signature(Inventory inventory)
        {
            // Ordinal comparison, so keys that differ only in case or culture count as different
            // items.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                // The key leaves out the stack size; the amount is summed into the value instead.
                string key = KeyOf(item);
                int have;
                counts.TryGetValue(key, out have);
                // Stacks of the same key add up, so 20 and 30 of an identical item read as 50. A
                // stack value below 1 still counts as one item.
                counts[key] = have + Mathf.Max(1, item.m_stack);
            }
            return counts;
        }

        /// <summary>
        /// Compares the two signatures key by key. For example, before {A:5} and after {A:3, B:1}
        /// gives "LOST 2 of A" and "APPEARED 1 of B".
        /// </summary>
        static List<string> Diff(Dictionary<string, int> before, Dictionary<string, int> after)
        {
            List<string> differences = new List<string>();
            foreach (KeyValuePair<string, int> entry in before)
            {
                int now;
                // A key that has vanished from after reads as 0, so it is reported as LOST in
                // full.
                after.TryGetValue(entry.Key, out now);
                if (now != entry.Value)
                    differences.Add(now < entry.Value
                        ? string.Format("LOST {0} of  {1}", entry.Value - now, entry.Key)
                        : string.Format("GAINED {0} of  {1}", now - entry.Value, entry.Key));
            }
            // Keys found only in after are new items; they are reported as APPEARED rather than
            // GAINED.
            foreach (KeyValuePair<string, int> entry in after)
                if (!before.ContainsKey(entry.Key))
                    differences.Add(string.Format("APPEARED {0} of  {1}", entry.Value, entry.Key));
            return differences;
        }

        /// <summary>
        /// This form has no stack suffix, because Signature counts stacks in the dictionary value.
        /// </summary>
        static string KeyOf(ItemDrop.ItemData item)
        {
            return Key(item.m_dropPrefab != null ? item.m_dropPrefab.name : "(no prefab)",
                       item.m_quality, item.m_variant, item.m_durability,
                       item.m_crafterID, item.m_crafterName, item.m_worldLevel, item.m_pickedUp, item.m_customData);
        }

        /// <summary>
        /// This form appends the stack, so the payload comparison in RoundTrip catches a stack that
        /// changed between sent and received. Its keys never equal the ItemData form's, and only
        /// like forms are compared.
        /// </summary>
        static string KeyOf(TradeItem item)
        {
            return Key(item.PrefabName, item.Quality, item.Variant, item.Durability,
                       item.CrafterID, item.CrafterName, item.WorldLevel, item.PickedUp, item.CustomData)
                 + string.Format(" x{0}", item.Stack);
        }

        static string Key(string prefab, int quality, int variant, float durability, long crafterId,
                          string crafterName, int worldLevel, bool pickedUp, Dictionary<string, string> custom)
        {
            // Durability is formatted "R" on purpose, so that any change to it shows.
            StringBuilder sb = new StringBuilder();
            // For example, quality 2, variant 0, durability 150, no crafter, world level 0 and not
            // picked up gives "<prefab> q2 v0 d150 by0: w0".
            sb.Append(prefab).Append(" q").Append(quality).Append(" v").Append(variant)
              .Append(" d").Append(durability.ToString("R", CultureInfo.InvariantCulture))
              .Append(" by").Append(crafterId).Append(':').Append(crafterName ?? string.Empty)
              .Append(" w").Append(worldLevel).Append(pickedUp ? " picked" : string.Empty);
            // Empty custom data adds nothing, so a null dictionary and an empty one produce the
            // same key.
            if (custom == null || custom.Count == 0) return sb.ToString();

            List<string> keys = new List<string>(custom.Keys);
            keys.Sort(StringComparer.Ordinal); // Dictionary order is arbitrary per instance
            sb.Append(" {");
            // Each pair is written as key=value; in sorted key order, so two equal dictionaries
            // always give the same text.
            foreach (string key in keys) sb.Append(key).Append('=').Append(custom[key]).Append(';');
            sb.Append('}');
            return sb.ToString();
        }

        static void CompareFields(ItemDrop.ItemData original, ItemDrop.ItemData rebuilt, List<string> problems)
        {
            // A missing prefab on either side becomes an empty string, so a prefab lost in the
            // rebuild is reported as a change to empty.
            string wantPrefab = original.m_dropPrefab != null ? original.m_dropPrefab.name : string.Empty;
            string gotPrefab = rebuilt.m_dropPrefab != null ? rebuilt.m_dropPrefab.name : string.Empty;
            if (wantPrefab != gotPrefab) problems.Add("prefab: " + wantPrefab + " -> " + gotPrefab);

            if (original.m_stack != rebuilt.m_stack) problems.Add(string.Format("stack: {0} -> {1}", original.m_stack, rebuilt.m_stack));
            if (original.m_quality != rebuilt.m_quality) problems.Add(string.Format("quality: {0} -> {1}", original.m_quality, rebuilt.m_quality));
            // Exact float equality, so even a one-bit change in durability is reported, printed
            // round-trip so the two values visibly differ.
            if (original.m_durability != rebuilt.m_durability) problems.Add(string.Format("durability: {0:R} -> {1:R}", original.m_durability, rebuilt.m_durability));
            if (original.m_crafterID != rebuilt.m_crafterID) problems.Add(string.Format("crafter id: {0} -> {1}", original.m_crafterID, rebuilt.m_crafterID));
            // Null and empty crafter names are treated as equal; only real text differences are
            // reported.
            if ((original.m_crafterName ?? string.Empty) != (rebuilt.m_crafterName ?? string.Empty)) problems.Add("crafter name: \"" + original.m_crafterName + "\" -> \"" + rebuilt.m_crafterName + "\"");
            if (original.m_worldLevel != rebuilt.m_worldLevel) problems.Add(string.Format("world level: {0} -> {1}", original.m_worldLevel, rebuilt.m_worldLevel));
            if (original.m_pickedUp != rebuilt.m_pickedUp) problems.Add(string.Format("picked up: {0} -> {1}", original.m_pickedUp, rebuilt.m_pickedUp));
            // The message explains the difference using the rebuilt item's icon count, read
            // null-tolerantly and shown as 0 when unavailable.
            if (original.m_variant != rebuilt.m_variant)
                problems.Add(string.Format("variant: {0} -> {1} ", original.m_variant, rebuilt.m_variant)
                           + string.Format("(Rebuild clamps to the prefab's {0} icon(s) - a difference here means this ", rebuilt.m_shared?.m_icons?.Length ?? 0)
                           + "item's variant is outside that range and would change appearance on arrival)");

            // Custom data is compared key by key, not as one string, so each lost, changed or
            // extra key gets its own line.
            CompareCustomData(original.m_customData, rebuilt.m_customData, problems);
        }

        static void CompareCustomData(Dictionary<string, string> sent, Dictionary<string, string> got, List<string> problems)
        {
            // When nothing was sent, null and empty both count as empty; only keys that arrive
            // anyway are a problem.
            if (sent == null || sent.Count == 0) { if (got != null && got.Count > 0) problems.Add(string.Format("custom data: nothing sent, {0} key(s) arrived", got.Count)); return; }
            // Sent keys against a null dictionary are reported once as a whole, instead of one
            // LOST line per key.
            if (got == null) { problems.Add(string.Format("custom data: {0} key(s) sent, the dictionary itself is missing", sent.Count)); return; }

            // Each sent key must arrive with an identical value.
            foreach (KeyValuePair<string, string> entry in sent)
            {
                string value;
                if (!got.TryGetValue(entry.Key, out value))
                    problems.Add("custom data: \"" + entry.Key + "\" was LOST - another mod's per-item state would be destroyed by a trade");
                else if (value != entry.Value)
                    problems.Add("custom data: \"" + entry.Key + "\" changed, \"" + entry.Value + "\" -> \"" + value + "\"");
            }
            // The reverse pass catches keys that arrived but were never sent.
            foreach (KeyValuePair<string, string> entry in got)
                if (!sent.ContainsKey(entry.Key)) problems.Add("custom data: \"" + entry.Key + "\" appeared from nowhere");
        }

        // Reads the ACTUAL file rather than trusting what the running process says it wrote — the
        // difference between "saved in memory" and "survived the world being re-loaded" is the whole
        // reason both of these files exist.
        static bool FileMentions(string path, string needle)
        {
            // A plain substring search, not a JSON parse. It returns false for a missing file, an
            // empty needle, or a read error, which is also logged.
            try { return File.Exists(path) && !string.IsNullOrEmpty(needle) && File.ReadAllText(path).Contains(needle); }
            catch (Exception e) { Log.LogWarning("could not read " + path + ": " + e.Message); return false; }
        }

        // Looks on disk for any record with an id after the "deposits" key of the escrow file.
        static bool EscrowFileIsEmpty()
        {
            try
            {
                // A missing escrow file means nothing is persisted, so it counts as empty.
                if (!File.Exists(TradeEscrow.FilePath)) return true;
                string text = File.ReadAllText(TradeEscrow.FilePath);
                // The search is case-insensitive and ignores everything before the deposits key,
                // so an "id" earlier in the file does not count.
                int deposits = text.IndexOf("\"deposits\"", StringComparison.OrdinalIgnoreCase);
                if (deposits < 0) return true;
                // Any "id" text after the deposits key counts as a record, whatever its value.
                return text.IndexOf("\"id\"", deposits, StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch (Exception e) { Log.LogWarning("could not read " + TradeEscrow.FilePath + ": " + e.Message); return false; }
        }

        static int CountLedgerEntries()
        {
            try
            {
                if (!File.Exists(TradeInbox.FilePath)) return 0;
                // Parsed as JSON, unlike the substring checks above, because the answer is a count
                // of entries.
                JObject persisted = JObject.Parse(File.ReadAllText(TradeInbox.FilePath));
                // A missing or non-array "applied" value counts as zero deliveries.
                JArray applied = persisted["applied"] as JArray;
                return applied != null ? applied.Count : 0;
            }
            catch (Exception e) { Log.LogWarning("could not read " + TradeInbox.FilePath + ": " + e.Message); return -1; }
        }

        static string Describe(ItemDrop.ItemData item)
        {
            // Uses the localized display name when localization is available, otherwise the prefab
            // name, and "?" if neither exists.
            string name = (item.m_shared != null && Localization.instance != null)
                ? Localization.instance.Localize(item.m_shared.m_name)
                : (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?");
            // Quality and stack are shown only above 1. For example, a quality-3 item in a stack
            // of 5 reads as "<name> *3 x5".
            string quality = item.m_quality > 1 ? string.Format(" *{0}", item.m_quality) : string.Empty;
            string stack = item.m_stack > 1 ? string.Format(" x{0}", item.m_stack) : string.Empty;
            return name + quality + stack;
        }
    }
}
