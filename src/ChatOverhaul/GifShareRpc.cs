using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    // GIF shares travel between clients as a tiny relayed package and nothing else: the share
    // id, a KLIPY media URL, the slug, a title and a size hint.
    //
    // Shape:
    //   - one RPC name, registered by this class's own Chat.Awake postfix;
    //   - the send and receive rate limits refuse SILENTLY on the receiving side: a flooder who
    //     is being ignored should not learn how to get answered;
    //   - the wire format lives in static helpers so it can be driven with no game loaded.
    internal static class GifShareRpc
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.GifShare");

        private const string RpcName = "VikingOS_ChatGif";
        private const int PayloadVersion = 1;
        // The caption note is the line the sender "says": the GIF itself rides the payload.
        private const string LinePrefix = "sent a GIF ";

        private const float SendCooldown = 2.0f;
        private const float ReceiveCooldown = 1.5f;

        /// <summary>
        /// Starts 10 s in the past so the first send of a session is never refused by the 2 s
        /// cooldown.
        /// </summary>
        private static float _lastSentAt = -10f;
        /// <summary>
        /// Keyed by sender id and cleared only by ResetSession, so it gains one entry per distinct
        /// sender during a session.
        /// </summary>
        private static readonly Dictionary<long, float> _lastFrom = new Dictionary<long, float>();
        private static long _counter;

        // Send entry point - the GIF analogue of ItemShareRpc.Send. Refusals carry the reason so
        // the panel can say so.
        public static bool Send(GifResult result, Talker.Type type, out string refusal)
        {
            refusal = null;
            try
            {
                // Exact KLIPY media URLs only - see GifUrlGuard. Checked at the sending end so the
                // only thing ever relayed is clean; receivers check again, because the sender is
                // someone else's client.
                string gifUrl;
                if (result == null || !GifUrlGuard.TryMedia(result.ShareUrl, ".gif", out gifUrl))
                {
                    refusal = "That GIF has no usable address.";
                    return false;
                }
                if (!ChatFeatures.Enabled || !GifSearch.AllowedByServer)
                {
                    refusal = "This server has turned GIF sharing off.";
                    return false;
                }
                ZNet net = ZNet.instance;
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                Player local = Player.m_localPlayer;
                if (net == null || rpc == null || local == null
                    || net.LocalPlayerCharacterID == ZDOID.None)
                {
                    refusal = "Not in a world yet.";
                    return false;
                }
                // Unscaled time, so pausing or slowing game time does not lengthen or shorten the
                // cooldown.
                if (Time.unscaledTime - _lastSentAt < SendCooldown)
                {
                    refusal = "Easy - one GIF every couple of seconds.";
                    return false;
                }
                // Stamped before the send is attempted, so a send that fails later still uses up
                // the cooldown.
                _lastSentAt = Time.unscaledTime;

                long senderId = net.LocalPlayerCharacterID.UserID;
                // Pre-increment makes the first id of a session carry counter 1; the counter is
                // not reset by ResetSession, so ids stay unique across sessions of one process.
                string shareId = GifShareProtocol.MakeId(senderId, ++_counter);
                string title = GifUrlGuard.Title(result.Title, 48);
                string slug = GifUrlGuard.IsSlug(result.Slug) ? result.Slug : string.Empty;
                // Own entry first so the sender's own render resolves however loopback delivers.
                GifShareCache.Add(new GifShareEntry
                {
                    SenderId = senderId, Id = shareId, Url = gifUrl, Slug = slug, Title = title
                });
                ZPackage payload = WritePayload(
                    shareId, gifUrl, slug, title, result.ShareWidth, result.ShareHeight);
                string text = LinePrefix + ItemShareProtocol.Wrap(shareId);
                Vector3 pos = local.GetHeadPoint();
                int channel = (int)type;
                Diagnostics.Trace(() =>
                    "sending gif \"" + shareId + "\" (" + title + ") as " + type
                    + ", payload " + payload.Size() + " bytes.");

                // The game's own permission gate - the same gate every chat message goes through.
                Chat.CheckPermissionsAndSendChatMessageRPCsAsync(
                    delegate (long user, bool filterText)
                    {
                        // When filterText is set the line is dropped for that recipient only; Send
                        // has already returned true by then.
                        if (filterText)
                        {
                            // There is no text of ours to filter here, so drop rather than send a
                            // text-less share line.
                            return;
                        }
                        Chat.GetChatMessageData(text, false, out UserInfo info, out string messageText);
                        // The argument order must match the Register<Vector3, int, UserInfo,
                        // string, ZPackage> call in Chat_Awake_Postfix, or receivers will read the
                        // wrong types.
                        rpc.InvokeRoutedRPC(user, RpcName, new object[]
                        {
                            pos, channel, info, messageText, payload
                        });
                    });
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Send failed - GIF not shared. Reason: " + ex);
                refusal = "Something went wrong sending that.";
                return false;
            }
        }

        private static void RPC_ChatGif(
            long sender, Vector3 pos, int type, UserInfo user, string ignoredText, ZPackage payload)
        {
            try
            {
                // The gate applies on the receiver, the same shape as ItemShareRpc.RPC_ChatItem.
                if (Chat.instance == null || !ChatFeatures.Enabled
                    || !GifSearch.AllowedByServer)
                {
                    return;
                }
                // The payload is validated before the rate limit is applied, so malformed packages
                // never update _lastFrom.
                GifShareEntry entry = ReadPayload(sender, payload);
                if (entry == null)
                {
                    return;
                }
                // Per-sender rate limit - silent refusal, as above.
                float now = Time.unscaledTime;
                if (_lastFrom.TryGetValue(sender, out float last) && now - last < ReceiveCooldown)
                {
                    Diagnostics.Trace(() =>
                        "gif from " + sender.ToString("x") + 
                        " ignored: faster than one per " + ReceiveCooldown + " s.");
                    return;
                }
                // Only accepted packages reset the sender's window; refused ones do not extend it.
                _lastFrom[sender] = now;

                // Cached even when out of range, so a later line that quotes the id can still
                // resolve.
                GifShareCache.Add(entry);
                Talker.Type channel = (Talker.Type)type;
                if (!ItemShareRpc.InSpeakingRange(pos, channel))
                {
                    Diagnostics.Trace(() =>
                        "gif from " + sender.ToString("x") + 
                        " cached but not displayed: out of " + channel + " range.");
                    return;
                }
                // The shown text is rebuilt from the checked id, and the sender's own text
                // argument is never used.
                string text = LinePrefix + ItemShareProtocol.Wrap(entry.Id);
                // The hook renders the card; external hooks get the raw text.
                Chat.instance.OnNewChatMessage(null, sender, pos, channel, user, text);
                // Quiet peek for receivers who looked away (display first).
                GifPeek.Notify(entry);
            }
            catch (Exception ex)
            {
                Log.LogError("RPC_ChatGif failed for sender=" + sender + ". Reason: " + ex);
            }
        }

        // -- The wire format, separated out so it can be driven with no game loaded -------------

        // Writes the share payload, rewound to the start.
        internal static ZPackage WritePayload(string id, string url, string slug, string title,
            int width, int height)
        {
            ZPackage package = new ZPackage();
            package.Write(PayloadVersion);
            package.Write(1); // count: exactly one - GIFs are single-image
            package.Write(id);
            package.Write(url);
            package.Write(slug ?? string.Empty);
            package.Write(title ?? string.Empty);
            package.Write(Mathf.Clamp(width, 0, 4096));
            package.Write(Mathf.Clamp(height, 0, 4096));
            package.SetPos(0);
            return package;
        }

        // Reads and validates a payload; null when it is unusable. Nothing untrusted survives:
        // the id's embedded origin id must be the sender (a peer may not pre-cache an id stamped
        // with someone else's origin), the URL is rebuilt through GifUrlGuard (exact KLIPY media
        // host, .gif - anything else is dropped here), and the title is stripped of rich-text
        // markup before it can ever reach a log line or a card.
        internal static GifShareEntry ReadPayload(long sender, ZPackage payload)
        {
            if (payload == null)
            {
                return null;
            }
            // ReadInt reads a fixed position; a version mismatch has to be decided before any
            // other field is read.
            int version = payload.ReadInt();
            if (version != PayloadVersion)
            {
                // A future version's fields would be misaligned under this reader - drop.
                Log.LogWarning("Ignoring GIF payload version " + version
                    + " from " + sender + " (this build speaks " + PayloadVersion + ").");
                return null;
            }
            int count = payload.ReadInt();
            // A count of 1 to 8 is accepted so that later versions may send more; anything outside
            // that is dropped before the loop allocates strings.
            if (count < 1 || count > 8)
            {
                return null;
            }
            GifShareEntry entry = null;
            // Every entry is read so the package is fully consumed, even though only the first
            // entry becomes the result.
            for (int i = 0; i < count; i++)
            {
                string id = payload.ReadString();
                string url = payload.ReadString();
                string slug = payload.ReadString();
                string title = payload.ReadString();
                payload.ReadInt(); // width  - layout hint only, informational
                payload.ReadInt(); // height - layout hint only, informational
                // Only the first entry is used; later ones are read and ignored.
                if (entry != null)
                {
                    continue;
                }
                // Checking here means a peer can only cache ids under its own origin, so replaying
                // someone else's id cannot plant a card under their name.
                if (!GifShareProtocol.IsGifId(id)
                    || !ItemShareProtocol.TryGetOriginId(id, out long origin)
                    || origin != sender)
                {
                    Log.LogWarning("Dropping GIF share \"" + id + "\" from "
                        + sender + ": id does not belong to that sender.");
                    return null;
                }
                string gifUrl;
                if (!GifUrlGuard.TryMedia(url, ".gif", out gifUrl))
                {
                    Log.LogWarning("Dropping GIF share \"" + id + "\" from "
                        + sender + ": address is not an allowed KLIPY GIF.");
                    return null;
                }
                entry = new GifShareEntry
                {
                    SenderId = sender, Id = id, Url = gifUrl,
                    Slug = GifUrlGuard.IsSlug(slug) ? slug : string.Empty,
                    Title = GifUrlGuard.Title(title, 48),
                };
            }
            return entry;
        }

        public static void ResetSession()
        {
            // _counter is kept on purpose so ids minted after a reset cannot collide with ids
            // still held in peers' caches.
            _lastFrom.Clear();
            _lastSentAt = -10f;
        }

        // Registers the RPC inside Chat.Awake.
        [HarmonyPatch]
        internal static class RegisterPatch
        {
            // Patching Chat.Awake registers the RPC even if GIF sharing ends up disabled - the
            // handler, not this registration, is what gates the feature.
            [HarmonyPatch(typeof(Chat), "Awake")]
            [HarmonyPostfix]
            private static void Chat_Awake_Postfix()
            {
                try
                {
                    if (ZRoutedRpc.instance == null)
                    {
                        // Without registration, incoming shares are never handled and sends reach
                        // no handler on the receiving side.
                        Diagnostics.Health("GIF sharing", false,
                            "Chat.Awake ran with no ZRoutedRpc, so the RPC could not be registered. "
                            + "GIF sharing is disabled for this session.");
                        return;
                    }
                    ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string, ZPackage>(
                        RpcName, RPC_ChatGif);
                    Diagnostics.Health("GIF sharing", true,
                        RpcName + " registered for this session");
                }
                catch (Exception ex)
                {
                    Diagnostics.Health("GIF sharing", false,
                        "registering " + RpcName + " threw, so GIF sharing is disabled for this "
                        + "session. Reason: " + ex.Message);
                    Log.LogError(ex.ToString());
                    // Never let a chat RPC failure take vanilla chat down with it.
                }
            }
        }
    }
}
