using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using VelriRen.Configuration;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Keeps a transcript of chat and lets a text file announce to every player.
    ///
    ///   Inbox  - postfixes on ZRoutedRpc.HandleRoutedRPC and RouteRPC read the ChatMessage invocation
    ///            (and the item/gif share RPCs) and append one line to Chats/chat-yyyy-MM-dd.log in the
    ///            config folder. The package is only read and its position restored afterwards, so the
    ///            chat itself is left untouched.
    ///
    ///   Outbox - lines written to Chats/outbox.txt are sent to every player as shouts, signed SERVER
    ///            unless the line starts with "Name: ", and the file is then reset to its header.
    /// </summary>
    internal static class ChatRelay
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.ChatRelay");

        const string ChatMessageRpc = "ChatMessage";
        const string ItemShareRpcName = "VikingOS_ChatItem";
        const string GifShareRpcName = "VikingOS_ChatGif";

        /// <summary>
        /// Hashes are computed once so each observed RPC costs an int compare; they must match the
        /// hash the game uses for the same method name, or nothing is logged.
        /// </summary>
        static readonly int ChatMessageHash = ChatMessageRpc.GetStableHashCode();
        static readonly int ItemShareHash = ItemShareRpcName.GetStableHashCode();
        static readonly int GifShareHash = GifShareRpcName.GetStableHashCode();

        public static string ChatsDir => ModPaths.InConfigDir("Chats");

        /// <summary>
        /// A missing config entry counts as enabled, so the transcript and outbox run before the
        /// config is bound.
        /// </summary>
        static bool Enabled => ConfigManager.chatLog == null || ConfigManager.chatLog.Value;

        // The same message can be seen by both the HandleRoutedRPC and the RouteRPC postfix.
        // Dropping repeats inside a short window keeps the log close to what the player actually
        // read, without hiding a genuine repeat said seconds later.
        const float SameMessageWindow = 0.75f;
        const int SeenCapacity = 256;
        static readonly Dictionary<string, float> _seen = new Dictionary<string, float>();
        static float _nextSeenSweep;

        /// <summary>
        /// True the first time a key is seen within the window. A repeat inside the window
        /// refreshes the timestamp, so a burst of copies stays suppressed as long as the gaps are
        /// under 0.75s.
        /// </summary>
        static bool FirstSighting(string key)
        {
            float now = Time.unscaledTime;
            if (_seen.TryGetValue(key, out float last) && (now - last) < SameMessageWindow)
            {
                _seen[key] = now;
                return false;
            }
            _seen[key] = now;
            // Stale entries are swept at most every 5 seconds, or sooner once more than 256 keys
            // build up. Only keys older than the window are dropped, so the dictionary can still
            // exceed 256 during a burst.
            if (now >= _nextSeenSweep || _seen.Count > SeenCapacity)
            {
                _nextSeenSweep = now + 5f;
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                var stale = new List<string>();
                foreach (var kv in _seen)
                    if ((now - kv.Value) >= SameMessageWindow) stale.Add(kv.Key);
                foreach (var k in stale) _seen.Remove(k);
            }
            return true;
        }

        // =====================================================================
        //  Inbox
        // =====================================================================

        static void Observe(ZRoutedRpc.RoutedRPCData data)
        {
            if (!Enabled || data == null || data.m_parameters == null) return;
            if (data.m_methodHash != ChatMessageHash && data.m_methodHash != ItemShareHash
                && data.m_methodHash != GifShareHash) return;
            try
            {
                // Any hash other than the two share RPCs is ChatMessage, since the filter above
                // lets through only these three.
                string kind = data.m_methodHash == ItemShareHash ? "item"
                            : data.m_methodHash == GifShareHash ? "gif" : "text";
                if (!TryReadChat(data.m_parameters, out int type, out string name, out string id, out string text))
                    return;
                string key = string.Join("\u0001", new[] { id ?? string.Empty, name ?? string.Empty,
                           type.ToString(CultureInfo.InvariantCulture), kind, text ?? string.Empty });
                if (!FirstSighting(key)) return;
                Append(type, name, id, text, kind);
            }
            catch (Exception e)
            {
                // Only the message is logged, so a malformed package costs one transcript line and
                // never the chat itself.
                Log.LogError($"chat transcript failed for one message (non-fatal). Reason: {e.Message}");
            }
        }

        // Parameters in order: position (three floats), message type int, sender name, platform id, text.
        // ZPackage carries no field names, so this cannot be done by name.
        static bool TryReadChat(ZPackage p, out int type, out string name, out string id, out string text)
        {
            type = 0; name = null; id = null; text = null;
            // The package is shared with the game's own handler, so its read position must be put
            // back even when a read throws.
            int pos = p.GetPos();
            try
            {
                p.SetPos(0);
                p.ReadSingle(); p.ReadSingle(); p.ReadSingle();   // position
                type = p.ReadInt();
                name = p.ReadString();
                id = p.ReadString();
                text = p.ReadString();
            }
            finally
            {
                p.SetPos(pos);
            }
            // A message with neither text nor sender name is not logged.
            return !string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(name);
        }

        static void Append(int type, string name, string id, string text, string kind)
        {
            DateTime now = DateTime.Now;
            string file = System.IO.Path.Combine(ChatsDir, $"chat-{now:yyyy-MM-dd}.log");
            System.IO.Directory.CreateDirectory(ChatsDir);

            var sb = new StringBuilder();
            // The header is written only for a new file. The cached name skips the existence check
            // after the first line of each day, and a date change makes a new file name, so the
            // new day gets its own header.
            if (_writtenHeaderFor != file && !System.IO.File.Exists(file))
            {
                sb.AppendLine($"# VikingOS chat transcript - {now:yyyy-MM-dd}");
                sb.AppendLine("# time     | channel | player (platform id) | message");
            }
            _writtenHeaderFor = file;

            string channel = Channel(type) + (kind == "text" ? string.Empty : "+" + kind);
            // The channel is left-aligned to 8 characters, so "normal" becomes "normal  " and the
            // columns line up.
            sb.AppendLine($"{now:HH:mm:ss} | {channel,-8} | {name} ({id}) | {text}");
            System.IO.File.AppendAllText(file, sb.ToString(), Encoding.UTF8);
        }

        static string Channel(int type)
        {
            switch (type)
            {
                case 0: return "whisper";
                case 1: return "normal";
                case 2: return "shout";
                case 3: return "ping";
                // Unknown types are kept as "type7" and the like, so a new game message type is
                // still logged.
                default: return "type" + type.ToString(CultureInfo.InvariantCulture);
            }
        }

        static string _writtenHeaderFor;

        // =====================================================================
        //  Outbox
        // =====================================================================

        static float _nextOutboxPoll;
        const string OutboxName = "outbox.txt";
        const float OutboxPollSeconds = 1f;

        /// <summary>
        /// Polls outbox.txt at most once per second and broadcasts any non-comment lines found in it.
        /// Cheap when called more often: one timestamp compare and no I/O.
        /// </summary>
        public static void Pump()
        {
            if (!Enabled) return;
            // Unscaled time keeps polling at one second when the game is paused or time-scaled.
            if (Time.unscaledTime < _nextOutboxPoll) return;
            _nextOutboxPoll = Time.unscaledTime + OutboxPollSeconds;

            // Without a routed RPC instance there is no session to broadcast to, and the file
            // stays as it is until one exists.
            if (ZRoutedRpc.instance == null) return;
            string path = System.IO.Path.Combine(ChatsDir, OutboxName);
            try
            {
                if (!System.IO.File.Exists(path)) return;
                var lines = new List<string>();
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string l = raw?.Trim();
                    if (string.IsNullOrEmpty(l) || l.StartsWith("#", StringComparison.Ordinal)) continue;
                    lines.Add(l);
                }
                if (lines.Count == 0) return;
                // Lines already read are sent even if later ones fail, and anything appended
                // between the read and this rewrite is lost.
                WriteStub(path); // reset before broadcasting, so a fault below cannot re-send it forever
                foreach (string l in lines) Broadcast(l);
            }
            catch (System.IO.IOException) { /* try again next poll */ }
            catch (Exception e)
            {
                Log.LogError($"outbox pump failed (non-fatal). Reason: {e.Message}");
            }
        }

        static void Broadcast(string line)
        {
            string name = "SERVER";
            string text = line;
            int split = line.IndexOf(": ", StringComparison.Ordinal);
            // A prefix counts as a sender name only if ": " sits within the first 32 characters
            // and not at index 0. "Bob: hi" sends "hi" as Bob, while a long sentence containing ":
            // " goes out whole as SERVER.
            if (split > 0 && split <= 32) { name = line.Substring(0, split); text = line.Substring(split + 2); }

            var sender = new UserInfo { Name = name, UserId = Splatform.PlatformUserID.None };
            // Target 0 with a zero position and type 2 sends the message to everyone as a shout.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ChatMessageRpc,
                UnityEngine.Vector3.zero, 2, sender, text);
            Log.LogInfo($"outbox -> all: {name}: {text}");
        }

        static void WriteStub(string path)
        {
            System.IO.File.WriteAllText(path,
                "# VikingOS outbox. Any line written below is broadcast to every player as a shout, and" + Environment.NewLine +
                "# this file is then reset to these three lines. Prefix a line with \"Name: \" to choose the" + Environment.NewLine +
                "# displayed sender; without one it goes out as SERVER. Lines starting with # are ignored." + Environment.NewLine,
                Encoding.UTF8);
        }

        /// <summary>
        /// Creates the chat folder and writes outbox.txt when it is missing or blank.
        /// </summary>
        public static void Init()
        {
            try
            {
                System.IO.Directory.CreateDirectory(ChatsDir);
                string path = System.IO.Path.Combine(ChatsDir, OutboxName);
                // A blank file is restored to the header, so a user who emptied it still gets the
                // instructions.
                if (!System.IO.File.Exists(path) || string.IsNullOrWhiteSpace(System.IO.File.ReadAllText(path)))
                    WriteStub(path);
            }
            catch (Exception e)
            {
                Log.LogError($"could not create {ChatsDir} (chat transcript disabled). Reason: {e.Message}");
            }
        }

        [HarmonyPatch]
        internal static class RoutedRpcPatch
        {
            // Invocations handled on this node.
            [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
            [HarmonyPostfix]
            static void HandleRoutedRPC_Postfix(ZRoutedRpc.RoutedRPCData data) => Observe(data);

            // Invocations routed through this node.
            [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
            [HarmonyPostfix]
            static void RouteRPC_Postfix(ZRoutedRpc.RoutedRPCData rpcData) => Observe(rpcData);
        }
    }
}
