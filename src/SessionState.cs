using System;
using VelriRen.ChatOverhaul;
using VelriRen.Skin;
using VelriRen.Quests;
using VelriRen.Trading;
using VelriRen.UI;
using BepInEx.Logging;
using HarmonyLib;
using SharedUI;
using UnityEngine;

namespace VelriRen
{
    /// <summary>
    /// The local client's session - the span a player spends in one live world - is the
    /// boundary that gates nearly every feature here. The same player can cross it
    /// repeatedly over a single run of the game.
    ///
    /// This patches the session's entry/exit points and, on each exit, drops every
    /// piece of mod-owned state tied to a world or identity, so nothing leaks across
    /// a restart.
    /// </summary>
    internal static class SessionState
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.Session");

        /// <summary>
        /// True once ZNet and ZRoutedRpc both exist.
        /// </summary>
        public static bool NetworkReady
        {
            get { return ZNet.instance != null && ZRoutedRpc.instance != null; }
        }

        public static bool PlayerReady
        {
            get
            {
                // Also waits for a character ZDOID. The local player object can exist briefly
                // before one is assigned.
                return NetworkReady
                    && Player.m_localPlayer != null
                    && ZNet.instance.LocalPlayerCharacterID != ZDOID.None;
            }
        }

        /// <summary>Item definitions are loaded - required for share links to resolve.</summary>
        public static bool ContentReady
        {
            get
            {
                // Checks the count as well as null: an existing but empty item list still cannot
                // resolve share links.
                return ObjectDB.instance != null
                    && ObjectDB.instance.m_items != null
                    && ObjectDB.instance.m_items.Count > 0;
            }
        }

        /// <summary>True only while the player has a character and item content is loaded.</summary>
        public static bool IsLive
        {
            get { return PlayerReady && ContentReady; }
        }

        /// <summary>
        /// Increments on every session reset. Callbacks that can outlive one session
        /// capture this and bail if it has moved.
        /// </summary>
        public static int SessionId { get; private set; }

        public static string Describe()
        {
            // The checks follow the same order as PlayerReady and ContentReady, so the first unmet
            // condition is the one reported.
            if (ZNet.instance == null) return "no ZNet (main menu / not connected)";
            if (ZRoutedRpc.instance == null) return "no ZRoutedRpc";
            if (Player.m_localPlayer == null) return "no local player yet (still loading in)";
            if (ZNet.instance.LocalPlayerCharacterID == ZDOID.None)
                return "local player has no character id yet";
            if (!ContentReady) return "ObjectDB not populated yet";
            return "live";
        }

        /// <summary>
        /// Drops every cache, queued transfer and pending confirmation this mod holds
        /// for the current session. Safe to call repeatedly.
        /// </summary>
        public static void Reset(string reason)
        {
            try
            {
                // Incremented first, so callbacks from the old session see a changed id even if a
                // later clear throws.
                SessionId++;

                // Read before Clear so the trace can report how many shares were dropped.
                int cached = ItemShareCache.Count;
                ItemShareCache.Clear();
                GifShareCache.Clear();
                GifMedia.Clear();
                GifSearch.Reset();
                GifPeek.Clear();
                GifShareRpc.ResetSession();
                ItemIconSprites.Clear();
                ChatOverhaul.ChatOverhaulWindow.ResetSession();
                PanelFrame.ResetSession();
                ChatFeatures.ResetSession();
                WhisperRpc.ResetSession();
                TradeRpc.ResetSession();
                TradeWindow.ResetSession();
                QuestWindows.ResetSession();
                PaperdollSkin.Restore();
                MinimapSkin.ResetSession();
                MoongatePins.ResetSession();
                // Releases the chat window's cursor, text-focus and input-blocking claims. If one
                // were left set, the next world could start with game input blocked.
                UIFocus.SetWantsCursor("VikingOS_ChatOverhaulWindow", false);
                UIFocus.SetHasTextFocus("VikingOS_ChatOverhaulWindow", false);
                UIFocus.SetBlocksGameInput("VikingOS_ChatOverhaulWindow", false);

                // The message is built inside a lambda, so string formatting is skipped unless
                // tracing is on.
                Diagnostics.Trace(() => string.Format(
                    "session reset ({0}); dropped {1} cached item share(s).", reason, cached));
            }
            catch (Exception ex)
            {
                // Loud rather than silent, and still non-fatal: a failure here must never
                // be the reason logout or reconnect stops working.
                Log.LogError(string.Format(
                    "Session reset failed after {0} - state may leak into the next world. Reason: {1}",
                    reason, ex));
            }
        }

        [HarmonyPatch]
        internal static class LifecyclePatch
        {
            /// <summary>
            /// Fires once the local player object exists after logging in / reloading.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
            [HarmonyPostfix]
            private static void Player_SetLocalPlayer_Postfix()
            {
                try
                {
                    Diagnostics.Trace(() =>
                        "local player is live; session state: " + Describe() + ".");

                    // Feature latching is redone for each session, because Reset cleared the
                    // previous one.
                    ChatFeatures.LatchForSession();

                    Compat.KgChatOverride.VerifyOutcome();

                    // Runs only once the local player exists, since trade state belongs to a live
                    // player.
                    TradeRpc.ClaimPending();
                }
                catch (Exception ex)
                {
                    Log.LogError(
                        string.Format("SetLocalPlayer postfix failed (non-fatal). Reason: {0}", ex));
                }
            }

            /// <summary>Explicit exit to the main menu.</summary>
            [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
            [HarmonyPrefix]
            private static void Game_Logout_Prefix()
            {
                // Logout and network shutdown can both fire on a single exit, so Reset runs twice.
                // Both runs are harmless because Reset only clears state.
                Reset("logout");
            }

            /// <summary>
            /// Broadest common teardown of the network.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
            [HarmonyPrefix]
            private static void ZNet_Shutdown_Prefix()
            {
                // A prefix, so state is dropped while ZNet still exists, before the game's own
                // teardown.
                Reset("network shutdown");
            }
        }
    }
}
