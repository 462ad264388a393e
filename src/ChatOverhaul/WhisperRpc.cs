using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using SharedUI;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Private messages between players on THIS server: <b>/w &lt;player&gt; &lt;message&gt;</b> and
    /// <b>/r &lt;message&gt;</b> to answer.
    /// </summary>
    /// <remarks>
    /// <para><b>The target is a routed UID.</b> A player's routed UID is their user id
    /// (<c>ZDOID.UserID</c>, reached through <c>PlayerInfo.m_characterID</c> in
    /// <c>ZNet.GetPlayerList()</c>), and routing to that UID lands on exactly that client.
    /// <b>UID 0 is deliberately not reachable here:</b> in Valheim 0 means "everyone".</para>
    /// </remarks>
    internal static class WhisperRpc
    {
        // ---- wire format ------------------------------------------------------

        private const string RpcName = "VikingOS_Whisper";

        // A calm violet, so whisper lines stand apart from vanilla chat.
        private const string Colour = "#E39BFF";

        // ---- session memory (never persisted: a whisper outlives no run) ---

        private static long _lastFromId;
        /// <summary>
        /// Paired with _lastFromId; both are set together on receive and cleared together in
        /// ResetSession.
        /// </summary>
        private static string _lastFromName;

        /// <summary>Usage line for <c>/w</c>.</summary>
        public const string Usage = "/w <player> <message> · /r <message> replies to the last whisper you got";

        /// <summary>Whether <c>/r</c> has a sender to answer.</summary>
        public static bool CanReply => _lastFromId != 0L && !string.IsNullOrEmpty(_lastFromName);

        /// <summary>The last sender.</summary>
        public static string LastFromName => _lastFromName;

        /// <summary>Forget the last whisper sender, so a stale id cannot aim <c>/r</c> at the wrong player.</summary>
        public static void ResetSession()
        {
            _lastFromId = 0L;
            _lastFromName = null;
        }

        /// <summary>
        /// Handles <c>/w</c> and <c>/r</c> and their aliases. Returns false for any other verb.
        /// </summary>
        public static bool TryHandleVerb(string verb, string rest)
        {
            switch (verb)
            {
                case "w":
                case "whisper":
                case "msg":
                case "tell":
                    SendToTypedName(rest);
                    return true;
                case "r":
                case "reply":
                    Reply(rest);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// <c>rest</c> is <c>&lt;player&gt; &lt;message&gt;</c>, and player names may
        /// CONTAIN a space. Greedy longest-prefix match against the live roster, so a whisper can
        /// ONLY reach someone actually on the server.
        /// </summary>
        private static void SendToTypedName(string rest)
        {
            if (string.IsNullOrEmpty(rest))
            {
                Notice("Usage: /w <player> <message>   ·   /r <message> replies to the last whisper you got.");
                return;
            }

            if (!TryMatchName(rest, out string name, out long uid, out string text))
            {
                // Only the first word is echoed because a name may contain spaces and none
                // matched.
                string firstWord = rest.Split(' ')[0];
                Notice("No player called \"" + firstWord + "\" is online. Whisper reaches players on this server only.");
                return;
            }

            // A name match with nothing after it only prompts; no empty whisper is sent.
            if (string.IsNullOrWhiteSpace(text))
            {
                Notice("Say something to " + name + ".");
                return;
            }

            Send(uid, name, text);
        }

        private static void Reply(string text)
        {
            if (!CanReply)
            {
                Notice("Nobody has whispered you yet, so there is nobody to reply to.");
                return;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                Notice("Usage: /r <message>   ·   replies to " + _lastFromName + ".");
                return;
            }

            // Replies go to the stored uid, so they still aim at the sender if that player's name
            // has changed.
            Send(_lastFromId, _lastFromName, text);
        }

        // ---- sender -----------------------------------------------------------

        /// <summary>Whisper <paramref name="text"/> to the player with routed UID <paramref name="targetUid"/>.</summary>
        public static void Send(long targetUid, string targetName, string text)
        {
            try
            {
                if (ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                {
                    return;
                }

                // UID 0 is Valheim's "everybody" sentinel, so a 0 here is refused rather than
                // broadcast to every client on the server.
                if (targetUid == 0L)
                {
                    Notice("That player cannot be reached.");
                    return;
                }

                string fromName = Player.m_localPlayer.GetPlayerName();
                // The sender's own name is sent as text; the receiver sanitises it and uses it for
                // display only, with the routed sender id as the reply target.
                ZRoutedRpc.instance.InvokeRoutedRPC(targetUid, RpcName, fromName, text);
                // The echo shows the original text, while the receiver shows its sanitised copy.
                Show("[you → " + targetName + "]", text);

                // The text is DELIBERATELY not logged - a whisper is private by definition.
                Diagnostics.Trace(() => $"whisper -> {targetName} ({targetUid:x}): {text.Length} chars.");
            }
            catch (Exception ex) { Log.LogError($"{nameof(Send)} failed - whisper not sent. Reason: {ex}"); Notice("That whisper could not be sent."); }
        }

        // ---- receiver ---------------------------------------------------------

        private static void RPC_Whisper(long sender, string fromName, string text)
        {
            try
            {
                if (Chat.instance == null)
                {
                    return;
                }

                // Angle brackets become spaces so the sender cannot inject rich-text tags; name
                // capped at 32 characters, text at 500.
                string cleanFrom = Sanitise(fromName, 32);
                string safeText = Sanitise(text, 500);
                // A message that is empty after sanitising is dropped and does not change the
                // reply target.
                if (string.IsNullOrEmpty(safeText))
                {
                    return;
                }

                // The reply target is the routed sender id, not the name the peer sent.
                _lastFromId = sender;
                _lastFromName = string.IsNullOrEmpty(cleanFrom) ? "someone" : cleanFrom;

                ForTesting.LastReceivedText = safeText;
                ForTesting.LastReceivedFrom = sender;
                ForTesting.ReceivedCount++;

                Show("[" + _lastFromName + " → you]", safeText);

                Diagnostics.Trace(() => $"whisper <- {_lastFromName} ({sender:x}): {safeText.Length} chars.");
            }
            catch (Exception ex) { Log.LogError($"{nameof(RPC_Whisper)} failed for sender={sender}. Reason: {ex}"); }
        }

        private static string Sanitise(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Replaced, not removed, so words on either side of a tag stay apart, e.g. "a<b>c"
            // becomes "a b c".
            string cleaned = value.Replace('<', ' ').Replace('>', ' ').Trim();
            return cleaned.Length > maxLength ? cleaned.Substring(0, maxLength) : cleaned;
        }

        // ---- display ----------------------------------------------------------

        /// <summary>
        /// Add a whisper line to the chat window and keep it on screen. Does nothing while
        /// there is no chat.
        /// </summary>
        private static void Show(string tag, string text)
        {
            Chat chat = Chat.instance;
            if (chat == null)
            {
                return;
            }

            chat.AddString("<color=" + Colour + ">" + tag + "</color> " + text);

            // Reset the hide timer so the line does not flash by.
            chat.m_hideTimer = 0f;
        }

        /// <summary>A line that came from THIS mod rather than a player.</summary>
        private static void Notice(string text)
        {
            Chat chat = Chat.instance;
            if (chat == null)
            {
                return;
            }

            chat.AddString("<color=" + Colour + ">" + text + "</color>");
            // Zero on the hide timer keeps the chat window visible for its full time.
            chat.m_hideTimer = 0f;
        }

        // ---- player lookup ----------------------------------------------------

        /// <summary>
        /// Longest-name-first prefix match of <paramref name="rest"/> against the server's live player list.
        /// </summary>
        private static bool TryMatchName(string rest, out string name, out long uid, out string text)
        {
            name = null;
            uid = 0L;
            text = null;

            int best = -1;
            foreach (KeyValuePair<string, long> player in OnlinePlayers())
            {
                // Skips names no longer than the current best, so with "Ann" and "Ann Lee" online,
                // "Ann Lee hi" goes to "Ann Lee".
                if (player.Key.Length <= best)
                {
                    continue;
                }

                // Case-insensitive, so "ann hi" matches "Ann". A name followed by no space also
                // matches, e.g. "Annhi" goes to "Ann" with text "hi".
                if (!rest.StartsWith(player.Key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                best = player.Key.Length;
                name = player.Key;
                uid = player.Value;
                text = rest.Substring(player.Key.Length).Trim();
            }

            return best >= 0;
        }

        /// <summary>
        /// Live <c>(name, uid)</c> pairs for every OTHER named player on the server, for the
        /// whisper pick UI as well as the verb. One walk, so the picker can never offer a name
        /// the verb would then refuse.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, long>> OnlinePlayers()
        {
            if (ZNet.instance == null)
            {
                yield break;
            }

            ZDOID self = ZNet.instance.LocalPlayerCharacterID;
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                // Skips entries without a character yet and the local player, so a UID of 0 is not
                // offered by the roster.
                if (player.m_characterID == ZDOID.None || player.m_characterID == self)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(player.m_name))
                {
                    continue;
                }

                yield return new KeyValuePair<string, long>(player.m_name, player.m_characterID.UserID);
            }
        }

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Whisper");

        // ---- registration -----------------------------------------------------

        /// <summary>
        /// Registers the whisper RPC from a <c>Chat.Awake</c> postfix.
        /// </summary>
        [HarmonyPatch]
        internal static class RegisterPatch
        {
            [HarmonyPatch(typeof(Chat), "Awake")]
            [HarmonyPostfix]
            private static void Chat_Awake_Postfix()
            {
                try
                {
                    if (ZRoutedRpc.instance == null)
                    {
                        Diagnostics.Health(
                            "Whisper",
                            false,
                            "Chat.Awake ran with no ZRoutedRpc, so the whisper RPC could not be " +
                            "registered. Whispers are disabled for this session.");
                        return;
                    }

                    // Parameter order here must match InvokeRoutedRPC in Send: name first, then
                    // text.
                    ZRoutedRpc.instance.Register<string, string>(RpcName, new Action<long, string, string>(RPC_Whisper));
                    Diagnostics.Health("Whisper", true, "VikingOS_Whisper registered for this session");
                }
                catch (Exception ex)
                {
                    Diagnostics.Health(
                        "Whisper",
                        false,
                        "registering VikingOS_Whisper threw, so whispers are disabled for this session. " +
                        "Reason: " + ex.Message);
                    Log.LogError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Direct observability for the /r flow, read by <c>vikingos_whispertest</c>.
        /// </summary>
        internal static class ForTesting
        {
            /// <summary>The sanitised text of the last whisper received.</summary>
            public static string LastReceivedText = string.Empty;

            /// <summary>The routed UID of the last whisper's sender.</summary>
            public static long LastReceivedFrom;

            public static int ReceivedCount;

            /// <summary>
            /// Cleared before each test send so the counts reflect only that send.
            /// </summary>
            public static void Forget()
            {
                LastReceivedText = string.Empty;
                LastReceivedFrom = 0L;
                ReceivedCount = 0;
            }

            /// <summary>The uid <c>/r</c> would aim at RIGHT NOW (test support only).</summary>
            public static long ReplyTargetId => _lastFromId;

            /// <summary>The name half of <see cref="ReplyTargetId"/>.</summary>
            public static string ReplyTargetName => _lastFromName;
        }
    }
}
