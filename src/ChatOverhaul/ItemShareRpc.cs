using System;
using BepInEx.Logging;
using HarmonyLib;
using SharedUI;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Shares an item into chat so other players can hover it.
    /// </summary>
    /// <remarks>
    /// <para>The item itself never travels. Only its parameters do: prefab name, quality, variant,
    /// durability and crafter name. Every client rebuilds them through <c>ObjectDB</c> into a
    /// <i>local, display-only</i> copy, which is never anyone's live inventory entry. The wire
    /// format is a <c>ZPackage</c>.</para>
    ///
    /// <para>A share id starts with the sender's user id. A receiver drops any share whose id
    /// does not belong to the routed sender.</para>
    /// </remarks>
    internal static class ItemShareRpc
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.ItemShareRpc");

        // ---- wire format --------------------------------------------------------

        private const string RpcName = "VikingOS_ChatItem";

        /// <summary>
        /// Bumped whenever the payload layout changes; a receiver drops any payload whose version
        /// differs, so both sides must ship the same value.
        /// </summary>
        private const int PayloadVersion = 1;

        /// <summary>
        /// Per-session counter that makes share ids unique for this sender; it is not persisted, so
        /// ids restart after a restart of the game.
        /// </summary>
        private static long _counter;

        // ---- sender -------------------------------------------------------------

        /// <summary>Share <paramref name="item"/> as type <paramref name="type"/> to every client.</summary>
        /// <returns>Whether the share was dispatched.</returns>
        public static bool Send(ItemDrop.ItemData item, Talker.Type type)
        {
            try
            {
                // An item with no prefab cannot be rebuilt anywhere, so there is nothing to share.
                if (item?.m_shared == null || item.m_dropPrefab == null)
                {
                    Log.LogWarning("Send: item has no m_shared/m_dropPrefab, refusing to share an item with nothing to identify it by.");
                    return false;
                }

                if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                {
                    return false;
                }

                // The share id is prefixed with the user id of the local character's ZDOID,
                // which receivers check against the routed sender.
                ZDOID characterId = ZNet.instance.LocalPlayerCharacterID;
                if (characterId == ZDOID.None)
                {
                    return false;
                }
                long uid = characterId.UserID;

                string prefabName = item.m_dropPrefab.name;
                // The id is "<uid hex>-<counter hex>", e.g. uid 255 and the third share give
                // "ff-3". Receivers parse the part before the dash back to the sender's uid.
                string shareId = string.Format("{0:x}-{1:x}", uid, _counter += 1);

                // Seed the cache right now, under the same id that goes on the wire.
                ItemShareCache.Add(shareId, BuildEntry(
                    uid, prefabName, item.m_quality, item.m_variant, item.m_durability,
                    item.m_crafterName));

                // The payload carries no item object, only parameters, so the receiver rebuilds
                // its own copy and nothing from the sender's inventory is shared by reference.
                ZPackage payload = WritePayload(
                    shareId, prefabName, item.m_quality, item.m_variant, item.m_durability,
                    item.m_crafterName ?? string.Empty);

                // Chat only carries the wrapped share id as a token; the card is resolved from the
                // cache by that id when the line is drawn.
                string text = "shared " + ItemShareProtocol.Wrap(shareId);

                Vector3 pos = Player.m_localPlayer.GetHeadPoint();
                // Sent as an int because the routed RPC signature takes int, and the receiver
                // casts it back to Talker.Type.
                int channel = (int)type;

                Diagnostics.Trace(() => $"sending share \"{shareId}\": {prefabName} q{item.m_quality} v{item.m_variant} dur{item.m_durability:F1} as {type}, payload {payload.Size()} bytes.");

                int recipients = 0;
                // The callback runs once per permitted recipient, possibly later than Send
                // returns, so true only means dispatch started, not that anyone received it.
                Chat.CheckPermissionsAndSendChatMessageRPCsAsync((long user, bool filterText) =>
                {
                    // Filtering is decided per recipient.
                    UserInfo userInfo;
                    string filteredText;
                    Chat.GetChatMessageData(text, filterText, out userInfo, out filteredText);
                    // The same payload object is reused for every recipient; its read position was
                    // reset to zero in WritePayload.
                    ZRoutedRpc.instance.InvokeRoutedRPC(user, RpcName, pos, channel, userInfo, filteredText, payload);
                    recipients++;
                    Diagnostics.Trace(() => $"share \"{shareId}\" dispatched to {user:x} (recipient {recipients}, filtered={filterText}).");
                });

                return true;
            }
            catch (Exception ex) { Log.LogError($"{nameof(Send)} failed - item not shared. Reason: {ex}"); return false; }
        }

        // ---- receiver -----------------------------------------------------------

        private static void RPC_ChatItem(long sender, Vector3 pos, int type, UserInfo user, string text, ZPackage payload)
        {
            try
            {
                if (Chat.instance == null)
                {
                    return;
                }

                // The cache write happens before the range check, so the share still resolves
                // here even when the chat line itself is not shown.
                ReadPayload(sender, payload);

                var channel = (Talker.Type)type;

                if (!InSpeakingRange(pos, channel))
                {
                    Diagnostics.Trace(() => $"share message from {sender:x} cached but not displayed: out of {channel} range.");
                    return;
                }

                // Passing null as the first argument hands the message to the normal chat path,
                // which then displays it as coming from the routed sender.
                Chat.instance.OnNewChatMessage(null, sender, pos, channel, user, text);
            }
            catch (Exception ex) { Log.LogError($"{nameof(RPC_ChatItem)} failed for sender={sender}. Reason: {ex}"); }
        }

        /// <summary>
        /// Whether a message should be SHOWN here. Shouts and pings always are. Any other
        /// message is shown only within the local talker's whisper or normal distance.
        /// </summary>
        internal static bool InSpeakingRange(Vector3 pos, Talker.Type type)
        {
            // SHOUT and PING both reach every player on the server by design.
            if (type == Talker.Type.Shout || type == Talker.Type.Ping)
            {
                return true;
            }

            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return false;
            }

            var talker = local.GetComponent<Talker>();
            if (talker == null)
            {
                // With no Talker component there is no distance to test against, so the message is
                // shown rather than hidden.
                return true;
            }

            // Shout and Ping returned above; anything still here is Whisper/Normal.
            float range = type == Talker.Type.Whisper ? talker.m_visperDistance : talker.m_normalDistance;
            // Strictly less than the range, so a speaker exactly at the limit is not shown.
            return Vector3.Distance(local.transform.position, pos) < range;
        }

        // ---- payload ------------------------------------------------------------

        private static ZPackage WritePayload(string shareId, string prefabName, int quality, int variant, float durability, string crafterName)
        {
            ZPackage package = new ZPackage();
            package.Write(PayloadVersion);
            package.Write(1); // one entry
            package.Write(shareId);
            package.Write(prefabName);
            package.Write(quality);
            package.Write(variant);
            package.Write(durability);
            package.Write(crafterName ?? string.Empty);
            package.SetPos(0);
            return package;
        }

        private static void ReadPayload(long sender, ZPackage payload)
        {
            if (payload == null)
            {
                return;
            }

            // Fields must be read in exactly the order WritePayload wrote them: version, count,
            // then per entry id, prefab, quality, variant, durability, crafter.
            int version = payload.ReadInt();
            if (version != PayloadVersion)
            {
                Log.LogWarning($"Ignoring item share payload version {version} from {sender} (this build speaks {PayloadVersion}).");
                return;
            }

            // Count is taken from the sender as is; this build only ever writes 1.
            int count = payload.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string shareId = payload.ReadString();
                string prefabName = payload.ReadString();
                int quality = payload.ReadInt();
                int variant = payload.ReadInt();
                float durability = payload.ReadSingle();
                string crafterName = payload.ReadString();

                // A share whose id prefix names another uid is skipped, so one client cannot plant
                // cache entries under someone else's ids.
                if (!ItemShareProtocol.TryGetOriginId(shareId, out long originId) || originId != sender)
                {
                    Log.LogWarning($"Dropping item share \"{shareId}\" from {sender}: id does not belong to that sender.");
                    continue;
                }

                ItemShareEntry entry = BuildEntry(sender, prefabName, quality, variant, durability, crafterName);
                ItemShareCache.Add(shareId, entry);
                Diagnostics.Trace(() =>
                    $"received share \"{shareId}\" from {sender:x}: {prefabName} q{quality} v{variant} " +
                    "-> \"" + entry.DisplayName + "\", icon=" + (entry.Icon != null ? "yes" : "no") +
                    ", tooltip=" + (entry.TooltipText != null ? entry.TooltipText.Length + " chars" : "none") + ". " +
                    $"Cache now holds {ItemShareCache.Count}.");
            }
        }

        /// <summary>
        /// Rebuilds a display-only copy of the item from its parameters. When the prefab is
        /// unknown on this client, the raw prefab name is used for display.
        /// </summary>
        private static ItemShareEntry BuildEntry(long sender, string prefabName, int quality, int variant, float durability, string crafterName)
        {
            var entry = new ItemShareEntry
            {
                SenderId = sender,
                PrefabName = prefabName ?? "unknown",
                Quality = quality,
                Variant = variant,
                Durability = durability,
                CrafterName = crafterName ?? string.Empty,
                DisplayName = prefabName ?? "unknown",
                TooltipText = null,
                Icon = null
            };

            // Without a name or an ObjectDB only the raw fallback entry is possible, with no icon
            // and no tooltip.
            if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null)
            {
                return entry;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData?.m_shared == null)
            {
                Log.LogWarning("BuildEntry: prefab \"" + prefabName + "\" not found in this client's ObjectDB (different mod list?) - falling back to the raw prefab name for display.");
                return entry;
            }

            // Cloned so the prefab's own item data is never changed by the quality and variant
            // overrides below.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            // Quality below 1 is raised to 1, e.g. a received 0 is shown as quality 1.
            data.m_quality = Mathf.Max(1, quality);
            data.m_variant = ClampVariant(variant, data.m_shared);
            data.m_durability = durability;
            data.m_crafterName = crafterName ?? string.Empty;
            data.m_dropPrefab = prefab;
            // Uses the local world level, not the sender's, so tooltip numbers follow this
            // client's world.
            data.m_worldLevel = Game.m_worldLevel;

            entry.Variant = data.m_variant;
            entry.DisplayName = Localization.instance != null ? Localization.instance.Localize(data.m_shared.m_name) : data.m_shared.m_name;
            string tooltip = data.GetTooltip(-1);
            entry.TooltipText = Localization.instance != null ? Localization.instance.Localize(tooltip) : tooltip;
            entry.Icon = data.GetIcon();
            return entry;
        }

        private static int ClampVariant(int variant, ItemDrop.ItemData.SharedData shared)
        {
            // Variant is an icon index; e.g. 5 with 3 icons becomes 2, a negative one becomes 0,
            // and no icons gives 0.
            int icons = shared.m_icons?.Length ?? 0;
            if (icons == 0)
            {
                return 0;
            }

            return Mathf.Clamp(variant, 0, icons - 1);
        }

        // ---- registration -------------------------------------------------------

        [HarmonyPatch]
        internal static class RegisterPatch
        {
            /// <summary>
            /// Registers once per Chat.Awake, so the RPC exists for each session that creates a
            /// chat.
            /// </summary>
            [HarmonyPatch(typeof(Chat), "Awake")]
            [HarmonyPostfix]
            private static void Chat_Awake_Postfix()
            {
                try
                {
                    if (ZRoutedRpc.instance == null)
                    {
                        Diagnostics.Health(
                            "Item sharing",
                            false,
                            "Chat.Awake ran with no ZRoutedRpc, so the RPC could not be registered. " +
                            "Sharing is disabled for this session.");
                        return;
                    }

                    ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string, ZPackage>(
                        RpcName,
                        new RoutedMethod<Vector3, int, UserInfo, string, ZPackage>.Method(RPC_ChatItem));
                    Diagnostics.Health("Item sharing", true, "VikingOS_ChatItem registered for this session");
                }
                catch (Exception ex)
                {
                    Diagnostics.Health(
                        "Item sharing",
                        false,
                        "registering VikingOS_ChatItem threw, so sharing is disabled for this session. " +
                        "Reason: " + ex.Message);
                    Log.LogError(ex.ToString());
                }
            }
        }
    }
}
