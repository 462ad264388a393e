/*
 * Runs a two-player item trade as a client-side state machine (Idle, then Inviting or Invited,
 * then Open, then Settling) whose messages travel as routed RPCs, with the final exchange passing
 * through the server's escrow. The local player builds an offer of snapshots taken from inventory
 * items. Every edit resends the whole offer and clears both ready flags, and a change in the
 * partner's offer clears our own flag. When both flags are set, Tick calls Settle, which checks
 * everything again, removes the offered items and deposits them with the server; the server pairs
 * the two deposits and sends each to the other party, and the receiver applies it once and
 * acknowledges it. Heartbeats let either side drop a silent partner before settling, and the
 * handlers only work once the Harmony postfix on ZNet.Awake has registered them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.Trading
{
    /// <summary>
    /// Item swapping backed by the server's own trade escrow.
    ///
    /// A swap between two clients is not atomic. Whoever goes first can drop, stall, or wait for
    /// the other to commit and then vanish.
    ///
    /// So the server holds both offers in `TradeEscrow` and delivers nothing until each side has
    /// deposited. Either player may cancel any time before settlement starts. A player who
    /// reconnects asks the server for anything still held for it.
    /// </summary>
    internal static class TradeRpc
    {
        /// <summary>
        /// Inviting means we sent an invite and await the reply; Invited means we received one;
        /// Open allows editing offers; Settling means our items are already deposited and the trade
        /// ends only when a delivery arrives.
        /// </summary>
        internal enum Phase { Idle, Inviting, Invited, Open, Settling }

        public static Phase State { get; private set; } = Phase.Idle;
        public static string PartnerName { get; private set; } = string.Empty;
        public static string Status { get; private set; } = string.Empty;
        /// <summary>
        /// The partner's UID, used as the routed-RPC target; 0 means no partner, and every send
        /// path checks for it.
        /// </summary>
        public static long PartnerId { get; private set; }

        public static bool MyReady { get; private set; }
        public static bool TheirReady { get; private set; }

        // The items belong to one side each, and what goes over the wire is snapshots, never live
        // gear: two clients must never end up holding references to the same ItemData.
        internal static readonly List<TradeItem> MyOffer = new List<TradeItem>();
        /// <summary>
        /// Index-parallel to MyOffer: entry i is the live inventory item that MyOffer[i] snapshots.
        /// RemoveFromOffer and Settle depend on both lists keeping the same length and order.
        /// </summary>
        internal static readonly List<ItemDrop.ItemData> MyOfferSources = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Replaced as a whole by every offer message from the partner, never edited item by item.
        /// </summary>
        internal static readonly List<TradeItem> TheirOffer = new List<TradeItem>();

        // Compared so a change by the partner un-ticks *our* ready box, which is what makes
        // "confirm you saw my final offer" mean something.
        private static string _theirSignature = string.Empty;

        /// <summary>
        /// These strings are the routing keys both ends register; a peer that registered a
        /// different name would never receive the call.
        /// </summary>
        private const string RpcInvite  = "VikingOS_TradeInvite";
        private const string RpcReply   = "VikingOS_TradeReply";
        private const string RpcOffer   = "VikingOS_TradeOffer";
        private const string RpcCancel  = "VikingOS_TradeCancel";
        private const string RpcDeposit = "VikingOS_TradeDeposit";
        private const string RpcDeliver = "VikingOS_TradeDeliver";
        private const string RpcAck     = "VikingOS_TradeAck";
        private const string RpcClaim   = "VikingOS_TradeClaim";
        private const string RpcPing    = "VikingOS_TradePing";

        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.Trade");

        // How often a live trade sends a heartbeat.
        private const float PingInterval = 2.0f;

        // How long the partner may stay silent before they are believed gone.
        private const float PingTimeout = 6.0f;

        /// <summary>
        /// Unscaled time of the last message from the partner. 0 means nothing heard yet, and
        /// PartnerIsLive then skips the silence check.
        /// </summary>
        private static float _lastHeard;
        /// <summary>
        /// Next heartbeat time; 0 makes the very next tick send one.
        /// </summary>
        private static float _nextPing;

        // Set once both players are ready and settlement has started, so it is not started twice.
        private static bool _settled;

        /// <summary>Whether a trade is in progress.</summary>
        public static bool Busy => State != Phase.Idle;

        /// <summary>
        /// Drop whatever trade is open, without telling the partner.
        /// </summary>
        public static void ResetSession() => Reset("left the world");

        #region Lifecycle

        /// <summary>
        /// Returns every trade field to its idle default. A null or empty reason leaves Status as
        /// it was, so Invite and RPC_Invite can clear state and then post their own message.
        /// </summary>
        private static void Reset(string reason)
        {
            State = Phase.Idle;
            PartnerId = 0;
            PartnerName = string.Empty;
            MyOffer.Clear();
            MyOfferSources.Clear();
            TheirOffer.Clear();
            MyReady = false;
            TheirReady = false;
            _settled = false;
            _theirSignature = string.Empty;
            _lastHeard = 0f;
            _nextPing = 0f;
            if (!string.IsNullOrEmpty(reason)) Status = reason;
        }

        /// <summary>Something has arrived from the partner - they are here, so keep the trade alive.</summary>
        private static void HeardFromPartner() => _lastHeard = Time.unscaledTime;

        /// <summary>
        /// Ask the server to hand over anything it is holding for this player.
        /// </summary>
        public static void ClaimPending()
        {
            try
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
                // The overload without a target UID routes to the server, whose RPC_Claim answers
                // with a delivery for each deposit still held for this player.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcClaim);
                Diagnostics.Trace(() => "trade: asked the server for anything held in escrow for us.");
            }
            catch (Exception e)
            {
                Log.LogError($"could not ask the server for pending trade items. Reason: {e}");
            }
        }

        public static void Invite(string name, long uid)
        {
            if (Busy) { Say("You are already in a trade."); return; }
            if (uid == 0 || ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;

            // Clears any leftover state from an earlier trade before the new partner is recorded.
            Reset(null);
            State = Phase.Inviting;
            PartnerId = uid;
            PartnerName = name ?? string.Empty;
            // Starts the silence clock. While the invitee is holding the invite it is in the
            // Invited phase and sends heartbeats itself, so the invite stays alive while they
            // decide.
            HeardFromPartner();
            // The invitee's RPC_Invite stores our UID as its partner, and it is the routed sender
            // UID that it uses.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcInvite, Player.m_localPlayer.GetPlayerName());
            Say($"Asked {PartnerName} to trade...");
        }

        public static void AcceptInvite()
        {
            if (State != Phase.Invited) return;
            State = Phase.Open;
            // Reply 1 means accept; the inviter's RPC_Reply then opens its side too.
            ZRoutedRpc.instance.InvokeRoutedRPC(PartnerId, RpcReply, Player.m_localPlayer.GetPlayerName(), 1);
            Say($"Trading with {PartnerName}.");
            // Sends our current offer, still empty, so the partner's TheirOffer and ready flag
            // start from a known state.
            SendMyState();
        }

        public static void DeclineInvite()
        {
            if (State != Phase.Invited) return;
            // Reply 0 makes the inviter reset with a "declined" status.
            ZRoutedRpc.instance.InvokeRoutedRPC(PartnerId, RpcReply, Player.m_localPlayer.GetPlayerName(), 0);
            Reset("Declined.");
        }

        public static void Cancel(string reason)
        {
            if (State == Phase.Idle) return;

            // In Settling our items have already left the inventory for the server, so a local
            // reset would drop the trade state while the swap is still under way.
            if (State == Phase.Settling)
            {
                Say("Too late to cancel - the server has both sides and is completing the swap.");
                return;
            }

            // The partner resets on RPC_Cancel unless it has already reached Settling itself.
            if (PartnerId != 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(PartnerId, RpcCancel, reason ?? "cancelled");

            Reset(string.IsNullOrEmpty(reason) ? "Trade cancelled." : "Trade cancelled: " + reason);
        }
        #endregion

        #region Offer editing (driven by the trade window)

        public static void AddToOffer(ItemDrop.ItemData item)
        {
            // Only Open trades accept edits; an item without shared data is ignored without a
            // message.
            if (State != Phase.Open || item?.m_shared == null) return;

            // The receiver rebuilds each item from its prefab name, so an item without a drop
            // prefab could never be rebuilt.
            if (item.m_dropPrefab == null)
            { Say("That item cannot be traded - it has no prefab to identify it by."); return; }

            // One trade carries at most 16 entries.
            if (MyOffer.Count >= 16) { Say("That is as much as one trade will carry."); return; }
            // Contains compares references, so the same ItemData object can be offered once, while
            // two separate stacks of one kind can both be listed.
            if (MyOfferSources.Contains(item)) { Say("That one is already on the table."); return; }

            // Snapshots the whole stack as it stands now; Settle later requires m_stack to equal
            // this snapshot's Stack.
            MyOffer.Add(TradeItem.From(item, item.m_stack));
            MyOfferSources.Add(item);
            // Both flags drop locally. The partner's copy of our offer changes signature, which
            // clears their own flag, and their next offer message reports their ready state again.
            MyReady = false;
            TheirReady = false;
            SendMyState();
        }

        public static void RemoveFromOffer(int index)
        {
            if (State != Phase.Open) return;
            if (index < 0 || index >= MyOffer.Count) return;
            // Removes the same index from both lists, keeping them parallel.
            MyOffer.RemoveAt(index);
            MyOfferSources.RemoveAt(index);
            MyReady = false;
            TheirReady = false;
            SendMyState();
        }

        public static void SetReady(bool ready)
        {
            if (State != Phase.Open) return;
            // Only sets our flag; settling starts on a later Tick once the partner's flag is set
            // too.
            MyReady = ready;
            SendMyState();
        }
        #endregion

        #region Networking

        private static void SendMyState()
        {
            if (PartnerId == 0 || ZRoutedRpc.instance == null) return;
            // Always sends the complete offer and our flag, so the partner can replace its view in
            // one step instead of applying changes.
            ZRoutedRpc.instance.InvokeRoutedRPC(PartnerId, RpcOffer, TradeItem.Write(MyOffer), MyReady ? 1 : 0);
        }

        public static void Tick()
        {
            // Runs before the idle check, so escrow housekeeping continues on every tick even when
            // this player is not trading.
            TradeEscrow.Tick();

            if (State == Phase.Idle) return;

            PumpHeartbeat();

            // Heartbeats cover every non-idle phase, but settlement is only attempted from Open,
            // and only once.
            if (State != Phase.Open || _settled) return;

            // Only a peer whose own state says both are ready triggers settlement.
            if (!MyReady || !TheirReady) return;

            // Each peer reaches this on its own once it sees both flags, and each deposits only
            // its own side.
            Settle();
        }

        /// <summary>
        /// Everything the trade loop does while it waits.
        ///
        /// Two jobs:
        ///
        /// - send a heartbeat, so the partner can tell we are alive (`RPC_Ping`)
        /// - decide whether the partner has gone, and if so cancel the trade *ourselves*.
        /// </summary>
        private static void PumpHeartbeat()
        {
            float now = Time.unscaledTime;

            // With PingInterval 2, a tick at 10.0 sends a ping and schedules 12.0, and ticks from
            // 10.1 to 11.9 send nothing.
            if (now >= _nextPing)
            {
                _nextPing = now + PingInterval;
                if (PartnerId != 0 && ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(PartnerId, RpcPing);
            }

            // Settling is checked only after liveness, so a partner who vanishes after both have
            // deposited never undoes the swap.
            if (PartnerIsLive()) return;

            // After settlement the server has both sides and will complete the swap; there is
            // nothing for the client to cancel, and the deposits must stay where they are.
            if (State == Phase.Settling) return;

            // Ends the trade locally without telling the partner; their side runs the same check.
            Reset($"{PartnerName} disconnected - the trade was called off. Nothing left your inventory.");
            Diagnostics.Trace(() => "trade: partner went quiet before settlement; cancelled with nothing moved.");
        }

        /// <summary>
        /// Is the partner still connected?
        ///
        /// Silence for longer than `PingTimeout`, or absence from the player list, says no.
        /// </summary>
        private static bool PartnerIsLive()
        {
            if (PartnerId == 0) return false;

            // Example: last heard at 20.0 and now 26.5 gives 6.5 > 6, so the partner counts as
            // gone.
            if (_lastHeard > 0f && Time.unscaledTime - _lastHeard > PingTimeout) return false;

            return PartnerInPeerList();
        }

        /// <summary>
        /// Is a character with the partner's UserID still in the player list?
        /// </summary>
        private static bool PartnerInPeerList()
        {
            if (ZNet.instance == null) return false;

            var peers = ZNet.instance.GetPlayerList();
            foreach (var peer in peers)
                if (peer.m_characterID != ZDOID.None && peer.m_characterID.UserID == PartnerId) return true;

            return false;
        }

        /// <summary>A heartbeat from the partner.</summary>
        private static void RPC_Ping(long sender)
        {
            // Pings from anyone but the current partner, or while idle, do not refresh the clock.
            if (State == Phase.Idle || sender != PartnerId) return;

            HeardFromPartner();
        }

        /// <summary>
        /// Steps run in a fixed order: liveness, the state of our own items, rebuilding theirs,
        /// room, and only then removal and deposit, so every refusal happens while the inventory is
        /// untouched.
        /// </summary>
        private static void Settle()
        {
            // Every refusal below clears the flag again, so a later Tick can retry if the trade is
            // still Open.
            _settled = true;

            // Last look, in case the partner has gone since the last heartbeat.
            if (!PartnerIsLive())
            {
                _settled = false;
                Reset($"{PartnerName} dropped just before the swap. Nothing left your inventory.");
                return;
            }

            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            // Cancel goes through Reset, which also clears _settled.
            if (inventory == null) { Cancel("no inventory"); return; }

            // Re-checked at the last moment rather than trusting what the rows said when ready
            // was last pressed - something may have moved since.
            for (int i = 0; i < MyOfferSources.Count; i++)
            {
                var item = MyOfferSources[i];
                // Both identity and count must still match: a stack that was split, used up or
                // moved out since it was offered cancels the trade.
                if (!inventory.ContainsItem(item) || item.m_stack != MyOffer[i].Stack)
                {
                    _settled = false;
                    Cancel("one of your items is no longer in your inventory as offered");
                    return;
                }
            }

            // Build what the partner brought *before* removing anything, so a prefab
            // that does not exist here can be refused while nothing needs undoing.
            var theirs = new List<ItemDrop.ItemData>(TheirOffer.Count);
            foreach (var t in TheirOffer)
            {
                // Rebuild returns null when this client has no prefab for the name.
                var built = t.Rebuild();
                if (built == null)
                {
                    _settled = false;
                    Cancel($"\"{t.PrefabName}\" does not exist on your client - you may be missing a mod they have");
                    return;
                }
                theirs.Add(built);
            }

            // Each outgoing item counts as one freed slot, because all of them are removed before
            // the incoming items arrive.
            if (!HasRoomFor(inventory, theirs, MyOfferSources.Count))
            {
                _settled = false;
                Cancel("your inventory has no room for what they are offering");
                return;
            }

            foreach (var item in MyOfferSources)
            {
                // The equip action and the equipped state are cleared before removal, so a worn
                // item is taken off before it leaves the inventory.
                player.RemoveEquipAction(item);
                player.UnequipItem(item, false);
                inventory.RemoveItem(item);
            }

            // From here on Cancel, RPC_Cancel and the heartbeat timeout no longer reset the trade;
            // only a delivery does.
            State = Phase.Settling;
            Say("Both confirmed - the server is completing the swap.");
            // No target UID means it goes to the server. The payload is the snapshot list, and the
            // items come back only through a delivery, either the partner's or our own returned.
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcDeposit, PartnerId, Player.m_localPlayer.GetPlayerName(),
                TradeItem.Write(MyOffer));
        }

        /// <summary>
        /// Whether arriving items will fit, assuming the outgoing ones have been removed first.
        ///
        /// One incoming stack can need several slots of `m_maxStackSize` each.
        /// </summary>
        private static bool HasRoomFor(Inventory inventory, List<ItemDrop.ItemData> incoming, int slotsBeingFreed)
        {
            // Counts only empty slots plus freed ones and ignores room left in partial stacks.
            // Example: 3 empty plus 1 freed gives 4; 120 incoming with a max stack of 50 needs
            // ceil(2.4) = 3 slots, leaving 1, so it fits.
            int cells = inventory.GetEmptySlots() + slotsBeingFreed;
            foreach (var item in incoming)
            {
                // Max(1, ...) keeps a max stack size of 0 from dividing by zero.
                int stack = Mathf.Max(1, item.m_shared.m_maxStackSize);
                cells -= Mathf.CeilToInt(item.m_stack / (float)stack);
            }

            return cells >= 0;
        }
        #endregion

        #region Two-player deposits

        /// <summary>
        /// Two players' offers → one server-side swap.
        ///
        /// `sender` is the player whose offer this is; the partner is their trading partner. A
        /// deposit the escrow will not accept is sent back to its sender.
        /// </summary>
        private static void RPC_Deposit(long sender, long partner, string partyName, ZPackage payload)
        {
            try
            {
                // Only the server acts on deposits; on a client this handler does nothing.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                var items = TradeItem.Read(payload);

                if (items == null || !TradeEscrow.Accept(sender, partner, partyName, items))
                {
                    // `items` is null when the payload did not parse. Returning the same payload to the
                    // sender, untouched, hands their items back.
                    Log.LogWarning($"trade: refusing a deposit from {sender:x}; echoing it back untouched.");
                    // Rewinds the package that has just been read, so the recipient reads the same
                    // bytes from the start.
                    payload.SetPos(0);
                    // fromUid is the sender's own UID, so their RPC_Deliver reports the items as
                    // returned, and the acknowledgement names the sender as both parties.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDeliver, string.Empty, sender, partyName ?? string.Empty, payload);
                    return;
                }

                // Checked after each accepted deposit, so the swap goes ahead as soon as the
                // second side arrives, whichever player deposits last.
                DeliverIfMatched(sender);
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Deposit)} failed for sender={sender}. Reason: {e}"); }
        }

        private static void DeliverIfMatched(long party)
        {
            // As traced here, a goes to the player whose deposit just arrived and b goes to
            // whoever made a, so each side receives the other's offer.
            if (!TradeEscrow.TryMatch(party, out var a, out var b)) return;

            long aParty = TradeEscrow.PartyOf(a);
            Send(party, a);
            Send(aParty, b);
        }

        private static void Send(long to, TradeEscrow.Deposit deposit)
        {
            // A deposit without a recipient, or a null one, sends nothing.
            if (deposit == null || to == 0) return;

            var items = TradeEscrow.ItemsOf(deposit);
            long fromParty = TradeEscrow.PartyOf(deposit);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcDeliver, TradeEscrow.IdOf(deposit),
                fromParty, TradeEscrow.NameOf(deposit), TradeItem.Write(items));
            // Marked after the invoke. Whatever PendingFor still returns is sent again on a later
            // claim, and RPC_Ack's Collect is the path that releases it.
            TradeEscrow.MarkSent(deposit);
            Log.LogInfo($"trade: sent {items.Count} item(s) from {TradeEscrow.NameOf(deposit)} to {to:x}.");
        }

        /// <summary>
        /// A receiving client has applied a delivery and is telling the server it may go.
        /// </summary>
        private static void RPC_Ack(long sender, long partner)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // sender is the receiving player and partner is the fromUid the delivery carried.
                TradeEscrow.Collect(sender, partner);
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Ack)} failed for sender={sender}. Reason: {e}"); }
        }

        /// <summary>
        /// "I have just connected - give me anything you are holding for me."
        ///
        /// A player with nothing waiting simply receives nothing. Keyed on the *caller's* UID,
        /// so one cannot fish for another player's pending deliveries.
        /// </summary>
        private static void RPC_Claim(long sender)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                // Looks up only the caller's own UID.
                var pending = TradeEscrow.PendingFor(sender);
                if (pending.Count == 0) return;

                Log.LogInfo($"trade: {sender:x} reconnected with {pending.Count} delivery(ies) waiting.");
                foreach (var deposit in pending) Send(sender, deposit);
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Claim)} failed for sender={sender}. Reason: {e}"); }
        }

        /// <summary>Another player asks to trade; a busy player declines on the spot.</summary>
        private static void RPC_Invite(long sender, string fromName)
        {
            try
            {
                if (Player.m_localPlayer == null) return;

                // The name is cleaned before it is shown, and a busy player never stores it.
                string name = Sanitise(fromName);
                if (Busy)
                {
                    // Reply 0 resets the inviter only if it is still Inviting with us as its
                    // partner.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply, Player.m_localPlayer.GetPlayerName(), 0);
                    return;
                }

                Reset(null);
                State = Phase.Invited;
                PartnerId = sender;
                PartnerName = name;
                HeardFromPartner();
                Say($"{name} wants to trade.");
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Invite)} failed. Reason: {e}"); }
        }

        /// <summary>The invited player's answer.</summary>
        private static void RPC_Reply(long sender, string fromName, int accepted)
        {
            try
            {
                // Drops replies from anyone but the invited UID, and late replies that arrive
                // after a reset or a timeout.
                if (State != Phase.Inviting || sender != PartnerId) return;
                HeardFromPartner();

                if (accepted == 0) { Reset($"{Sanitise(fromName)} declined."); return; }

                State = Phase.Open;
                Say($"Trading with {PartnerName}.");
                // The inviter sends its offer as well, so both sides have exchanged state once
                // after opening.
                SendMyState();
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Reply)} failed. Reason: {e}"); }
        }
        private static void RPC_Offer(long sender, ZPackage payload, int ready)
        {
            try
            {
                // Offers are taken only while Open; ones that arrive during Settling are ignored.
                if (State != Phase.Open || sender != PartnerId) return;
                HeardFromPartner();

                var items = TradeItem.Read(payload);

                // An undecodable offer cannot be honoured, so the trade ends here - and says so.
                if (items == null)
                {
                    Cancel("their offer could not be read");
                    return;
                }

                // Compared with the last signature seen on this client. An empty first offer
                // matches the initial empty signature and so counts as unchanged.
                bool changed = Signature(items) != _theirSignature;
                _theirSignature = Signature(items);

                TheirOffer.Clear();
                TheirOffer.AddRange(items);
                // Their flag is always taken as they report it, including the clear that follows
                // an edit on their side.
                TheirReady = ready != 0;

                // If their offer changed under us, any confirmation we had is now void.
                if (changed && MyReady)
                {
                    MyReady = false;
                    Say("They changed their offer - confirm again.");
                    SendMyState();
                }
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Offer)} failed. Reason: {e}"); }
        }

        private static void RPC_Cancel(long sender, string reason)
        {
            try
            {
                if (State == Phase.Idle || sender != PartnerId) return;

                // Once settling, the server completes the swap whatever the partner says.
                if (State == Phase.Settling) return;

                Reset($"{PartnerName} cancelled: {Sanitise(reason)}");
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Cancel)} failed. Reason: {e}"); }
        }
        #endregion

        #region Escrow deliveries

        /// <summary>
        /// A deposit came home, or a delivery addressed to this player arrived.
        ///
        /// One method serves both jobs, because both are "stop holding these items somewhere
        /// else". A client that meets the same delivery twice applies it once.
        /// </summary>
        private static void RPC_Deliver(long sender, string deliveryId, long fromUid, string fromName, ZPackage payload)
        {
            try
            {
                // Deliveries come only from the server's escrow.
                if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
                {
                    Log.LogWarning($"trade: ignoring a delivery from {sender:x}, which is not the server.");
                    return;
                }

                var player = Player.m_localPlayer;
                var inventory = player != null ? player.GetInventory() : null;
                // Without a local player nothing is acknowledged, so the delivery can be claimed
                // again later.
                if (inventory == null) return;

                // Already applied: say yes again without adding anything. Refusing it would leave
                // the server repeating a delivery for ever.
                if (TradeInbox.AlreadyApplied(deliveryId))
                {
                    Diagnostics.Trace(() => $"trade: delivery \"{deliveryId}\" was already applied; re-acknowledging without adding anything.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcAck, fromUid);
                    // A repeated delivery still ends a Settling trade, because the swap has
                    // already reached this player.
                    if (State == Phase.Settling) Reset("Trade complete.");
                    return;
                }

                var items = TradeItem.Read(payload);

                // An unreadable delivery stays in the server's escrow, un-acknowledged.
                if (items == null)
                {
                    Log.LogError("trade: a delivery from the server could not be read. It has NOT been acknowledged and remains in escrow.");
                    Say("A trade delivery arrived damaged and was left with the server. Report this.");
                    return;
                }

                // Rebuild everything before adding anything, so a missing prefab
                // withholds the whole delivery rather than delivering half of it.
                var built = new List<ItemDrop.ItemData>(items.Count);
                foreach (var t in items)
                {
                    var rebuilt = t.Rebuild();
                    if (rebuilt != null) built.Add(rebuilt);
                    else
                    {
                        Log.LogError($"trade: cannot rebuild \"{t.PrefabName}\" on this client, so the whole delivery is left in escrow.");
                        Say($"A trade contained \"{t.PrefabName}\", which does not exist on your client. It is still held by the server.");
                        return;
                    }
                }

                // What does not fit is dropped at the player's feet.
                foreach (var item in built)
                {
                    // When AddItem refuses an item, it is dropped one unit in front of the player
                    // instead.
                    if (!inventory.AddItem(item))
                        ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward, Quaternion.identity);
                }

                // Recorded before the acknowledgement, so a repeat of this delivery takes the
                // re-acknowledge branch.
                TradeInbox.MarkApplied(deliveryId);

                // Deliveries whose fromUid is our own UID are deposits returned to us; any other
                // is the partner's offer.
                long own = ZNet.instance != null ? ZNet.instance.LocalPlayerCharacterID.UserID : 0;
                Say(fromUid == own
                    ? $"Returned to you: {built.Count} item(s) from a trade that did not complete."
                    : $"Received {built.Count} item(s) from {Sanitise(fromName)}.");

                // The server's RPC_Ack receives our UID as sender and fromUid as partner.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcAck, fromUid);

                if (State == Phase.Settling) Reset("Trade complete.");
            }
            catch (Exception e) { Log.LogError($"{nameof(RPC_Deliver)} failed - the delivery was NOT acknowledged and stays in escrow. Reason: {e}"); }
        }
        #endregion

        /// <summary>
        /// Builds one string per offer, in list order, so reordering the same items also counts as
        /// a change. Example: one entry gives "Wood|50|1|0|100;". Durability keeps at most two
        /// decimals, so 99.999 prints as "100".
        /// </summary>
        private static string Signature(List<TradeItem> items)
        {
            // Empty and null offers both give the same empty signature.
            if (items == null || items.Count == 0) return string.Empty;

            var sb = new StringBuilder();
            foreach (var t in items)
                sb.Append(t.PrefabName).Append('|').Append(t.Stack).Append('|')
                  .Append(t.Quality).Append('|').Append(t.Variant).Append('|')
                  .Append(t.Durability.ToString("0.##")).Append(';');
            return sb.ToString();
        }

        private static string Sanitise(string value)
        {
            if (string.IsNullOrEmpty(value)) return "someone";
            // Angle brackets become spaces, which stops rich-text tags. Example: "<b>X</b>"
            // becomes "b X /b" after trimming.
            var clean = value.Replace('<', ' ').Replace('>', ' ').Trim();
            // Names are cut to 40 characters; a value that ends up empty becomes "someone".
            if (clean.Length > 40) clean = clean.Substring(0, 40);
            return clean.Length == 0 ? "someone" : clean;
        }

        private static void Say(string text)
        {
            // Status is what the trade window shows; every message replaces the previous one.
            Status = text ?? string.Empty;
            Diagnostics.Trace(() => "trade: " + Status);
        }

        /// <summary>
        /// Direct routed-RPC entry point for tests.
        /// </summary>
        internal static class ForTesting
        {
            /// <summary>Send a deposit for the given partner straight to the server.</summary>
            public static void SendDeposit(long partner, string partyName, List<TradeItem> items)
            {
                // Sends straight to the server as the local player, without Settle's checks or any
                // inventory removal.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcDeposit, partner, partyName, TradeItem.Write(items));
            }
        }
        #region Registration

        [HarmonyPatch]
        internal static class RegisterPatch
        {
            /// <summary>
            /// Runs after ZNet.Awake, once per network session, when ZRoutedRpc exists.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            private static void ZNet_Awake_Postfix()
            {
                try
                {
                    if (ZRoutedRpc.instance == null)
                    {
                        Diagnostics.Health("Trading", false,
                            "ZNet.Awake ran with no ZRoutedRpc, so trade RPCs could not be registered. Trading is disabled for this session.");
                        return;
                    }

                    // Each set of type arguments must match the values its InvokeRoutedRPC calls
                    // send; the sender UID arrives as the first delegate parameter.
                    ZRoutedRpc.instance.Register<string>(RpcInvite,  (System.Action<long, string>)RPC_Invite);
                    ZRoutedRpc.instance.Register<string, int>(RpcReply, (System.Action<long, string, int>)RPC_Reply);
                    ZRoutedRpc.instance.Register<ZPackage, int>(RpcOffer, (System.Action<long, ZPackage, int>)RPC_Offer);
                    ZRoutedRpc.instance.Register<string>(RpcCancel, (System.Action<long, string>)RPC_Cancel);
                    ZRoutedRpc.instance.Register<long, string, ZPackage>(RpcDeposit, (System.Action<long, long, string, ZPackage>)RPC_Deposit);
                    // Registered with the library's RoutedMethod delegate type for its four
                    // arguments.
                    ZRoutedRpc.instance.Register<string, long, string, ZPackage>(RpcDeliver, (RoutedMethod<string, long, string, ZPackage>.Method)RPC_Deliver);
                    ZRoutedRpc.instance.Register<long>(RpcAck, (System.Action<long, long>)RPC_Ack);
                    // Claim and Ping carry no arguments beyond the sender UID.
                    ZRoutedRpc.instance.Register(RpcClaim, (System.Action<long>)RPC_Claim);
                    ZRoutedRpc.instance.Register(RpcPing, (System.Action<long>)RPC_Ping);

                    // Diagnostics records the outcome under "Trading", whether registration
                    // succeeded or failed.
                    Diagnostics.Health("Trading", true, "trade RPCs registered for this session");
                }
                catch (Exception e)
                {
                    Diagnostics.Health("Trading", false,
                        "registering the trade RPCs threw, so trading is disabled for this session. Reason: " + e.Message);
                    Log.LogError(e.ToString());
                }
            }
        }
        #endregion
    }
}
