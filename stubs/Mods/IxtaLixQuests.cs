// Stand-in for IxtaLixOnline's public quest facade, IxtaLixOnline.IxtalixQuests (the mod is not available here),
// exactly as VikingOS's IxtalixQuestBridge proves it (API version 1), with a small working quest book behind it:
// talking opens an NPC's dialog, Accept/Decline/Abandon/TurnIn change the journal, collect objectives count the
// player's inventory, turning in takes those items and gives the (chosen) reward. State is kept in the character.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace IxtaLixOnline
{
    public static partial class IxtalixQuests
    {
        public const int ApiVersion = 1;
        public const string SaveKey = "IxtaLixOnline.quests";

        public static event Action Changed;
        public static event Action<string> DialogChanged;
        public static event Action JournalRequested;

        /// <summary>Who draws the quest windows instead of IxtaLix's own plain ones; null for nobody.</summary>
        public static string UiOwner { get; private set; }

        /// <summary>Whether the journal has arrived: a character is in the world.</summary>
        public static bool Ready => Player.m_localPlayer != null;

        internal static readonly List<ModItem> Items = new List<ModItem>();
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("IxtaLixOnline");
        private static readonly List<JObject> Quests = new List<JObject>();
        private static readonly List<JObject> Npcs = new List<JObject>();
        private static int _maxActive;
        private static string _nothingText;

        /// <summary>One character's quest state, saved in its custom data.</summary>
        private sealed class Book
        {
            public List<string> active = new List<string>();
            public Dictionary<string, List<string>> talked = new Dictionary<string, List<string>>();
            public Dictionary<string, int> done = new Dictionary<string, int>();
            public string tracked;
        }

        private static Book _book;
        private static Player _bookFor;
        private static string _npc;                        // the NPC whose dialog is open
        private static readonly HashSet<string> Declined = new HashSet<string>();
        private static string _lastJournal, _lastDialog;

        internal static void LoadData()
        {
            JObject data = JObject.Parse(QuestData.Json);
            Quests.Clear(); Npcs.Clear(); Items.Clear();
            Quests.AddRange(data["quests"].Children<JObject>());
            Npcs.AddRange(data["npcs"].Children<JObject>());
            foreach (JObject i in data["items"].Children<JObject>())
                Items.Add(new ModItem((string)i["prefab"], (string)i["token"], (string)i["display"],
                    Enum.Parse<ItemDrop.ItemData.ItemType>((string)i["type"]), (float)i["weight"], (int)i["stack"]));
            _maxActive = (int)data["maxActive"];
            _nothingText = (string)data["nothingText"];
            IxtalixTitles.LocalTitle = (string)data["playerTitle"];
        }

        // ---- the facade ----

        public static string GetJournalJson()
        {
            Book book = Mine();
            if (book == null) return null;
            var active = new JArray();
            foreach (string id in book.active)
            {
                JObject q = Quest(id);
                if (q == null) continue;
                JArray objectives = Objectives(q, book, true);
                active.Add(new JObject
                {
                    ["id"] = id, ["title"] = q["title"], ["state"] = AllDone(objectives) ? "ready" : "active",
                    ["giver"] = Who((string)q["giver"], null), ["turnIn"] = Who((string)q["turnIn"], (string)q["hint"]),
                    ["text"] = q["text"], ["credit"] = q["credit"], ["objectives"] = objectives, ["timeLeftS"] = null, ["rewards"] = q["rewards"],
                });
            }
            var done = new JArray(book.done.Select(d => new JObject { ["id"] = d.Key, ["title"] = Quest(d.Key)?["title"] ?? d.Key, ["times"] = d.Value }));
            return new JObject { ["v"] = 1, ["maxActive"] = _maxActive, ["tracked"] = book.tracked, ["active"] = active, ["done"] = done }.ToString(Formatting.None);
        }

        public static string GetDialogJson()
        {
            Book book = Mine();
            JObject npc = Npc(_npc);
            if (book == null || npc == null) return null;
            var entries = new JArray();
            foreach (JObject q in Quests)
            {
                string id = (string)q["id"];
                bool gives = (string)q["giver"] == _npc, takes = (string)q["turnIn"] == _npc;
                JObject entry = new JObject { ["quest"] = id, ["title"] = q["title"] };
                if (book.active.Contains(id) && (gives || takes))
                {
                    JArray objectives = Objectives(q, book, true);
                    bool report = takes && AllDone(objectives);
                    entry["state"] = report ? "report" : "progress";
                    entry["text"] = report ? q["reportText"] : q["progressText"];
                    entry["objectives"] = objectives;
                }
                else if (gives && !book.active.Contains(id) && !book.done.ContainsKey(id))
                {
                    string requires = (string)q["requires"];
                    if (requires != null && !book.done.ContainsKey(requires))
                    {
                        entry["state"] = "locked";
                        entry["reason"] = "Finish \"" + Quest(requires)?["title"] + "\" first.";
                        entries.Add(entry);
                        continue;
                    }
                    entry["state"] = Declined.Contains(id) ? "declined" : "offer";   // a declined offer stays until the dialog closes
                    entry["text"] = q["text"];
                    entry["refuse"] = q["refuse"];
                    entry["objectives"] = Objectives(q, book, false);
                }
                else continue;
                JObject chooser = q["rewards"].Children<JObject>().FirstOrDefault(r => (string)r["kind"] == "choose");
                entry["rewards"] = q["rewards"];
                entry["choice"] = chooser != null;
                entry["choices"] = chooser != null ? chooser["options"].Count() : 0;
                entry["credit"] = q["credit"];
                entries.Add(entry);
            }
            return new JObject
            {
                ["v"] = 1, ["npc"] = new JObject { ["id"] = npc["id"], ["name"] = npc["name"], ["role"] = npc["role"], ["town"] = npc["town"] },
                ["playerTitle"] = IxtalixTitles.LocalTitle, ["nothingText"] = npc["nothingText"] ?? _nothingText, ["entries"] = entries,
            }.ToString(Formatting.None);
        }

        public static bool Accept(string questId)
        {
            Book book = Mine();
            JObject q = Quest(questId);
            if (book == null || q == null || (string)q["giver"] != _npc || book.active.Contains(questId) || book.done.ContainsKey(questId)) return false;
            string requires = (string)q["requires"];
            if (requires != null && !book.done.ContainsKey(requires)) return false;
            if (book.active.Count >= _maxActive) { Tell("Thy journal is full: abandon a quest first."); return false; }
            book.active.Add(questId);
            book.talked.Remove(questId);
            Tell("Quest accepted: " + q["title"]);
            return Save();
        }

        public static bool Decline(string questId)
        {
            JObject q = Quest(questId);
            if (q == null || _npc == null || (string)q["giver"] != _npc) return false;
            Declined.Add(questId);
            Notify();
            return true;
        }

        public static bool Abandon(string questId)
        {
            Book book = Mine();
            if (book == null || !book.active.Remove(questId)) return false;
            book.talked.Remove(questId);
            if (book.tracked == questId) book.tracked = null;
            Tell("Quest abandoned: " + Quest(questId)?["title"]);
            return Save();
        }

        /// <summary>Hands a finished quest in to the NPC whose dialog is open: takes the collected items and gives the
        /// rewards, of a "choose" reward the option at rewardChoice.</summary>
        public static bool TurnIn(string questId, int rewardChoice)
        {
            Book book = Mine();
            JObject q = Quest(questId);
            if (book == null || q == null || !book.active.Contains(questId) || (string)q["turnIn"] != _npc) return false;
            if (!AllDone(Objectives(q, book, true))) return false;
            var rewards = new List<JObject>();
            foreach (JObject r in q["rewards"].Children<JObject>())
            {
                if ((string)r["kind"] != "choose") { rewards.Add(r); continue; }
                JObject[] options = r["options"].Children<JObject>().ToArray();
                if (rewardChoice < 0 || rewardChoice >= options.Length) return false;
                rewards.Add(options[rewardChoice]);
            }
            Inventory inv = Player.m_localPlayer.GetInventory();
            foreach (JObject o in q["objectives"].Children<JObject>())
                if ((string)o["kind"] == "collect") inv.RemoveItem((string)o["prefab"], (int)o["need"]);
            foreach (JObject r in rewards)
            {
                if ((string)r["kind"] != "item") { Log.LogInfo("reward " + r["label"] + " (" + r["kind"] + ") noted"); continue; }
                if (inv.AddItem((string)r["prefab"], (int?)r["count"] ?? 1) == null) Log.LogWarning("no room for the reward " + r["prefab"]);
            }
            book.active.Remove(questId);
            book.talked.Remove(questId);
            book.done[questId] = book.done.TryGetValue(questId, out int times) ? times + 1 : 1;
            if (book.tracked == questId) book.tracked = null;
            Tell("Quest complete: " + q["title"]);
            return Save();
        }

        public static bool Track(string questId, bool on)
        {
            Book book = Mine();
            if (book == null || (on && !book.active.Contains(questId))) return false;
            if (on) book.tracked = questId;
            else if (book.tracked == questId) book.tracked = null;
            return Save();
        }

        public static bool CloseDialog()
        {
            if (_npc == null) return false;
            _npc = null;
            Declined.Clear();
            Notify();
            return true;
        }

        public static bool ClaimUi(string owner)
        {
            if (string.IsNullOrEmpty(owner) || (UiOwner != null && UiOwner != owner)) return false;
            UiOwner = owner;
            return true;
        }

        public static bool ReleaseUi(string owner)
        {
            if (owner == null || UiOwner != owner) return false;
            UiOwner = null;
            return true;
        }

        // ---- what the player does ----

        /// <summary>Speaks with an NPC (id, one of its names, or a word of its name): completes the talk objectives
        /// that ask for it and opens its dialog. False when nobody matches or there is no character.</summary>
        public static bool Talk(string who)
        {
            Book book = Mine();
            JObject npc = FindNpc(who);
            if (book == null || npc == null) return false;
            _npc = (string)npc["id"];
            Declined.Clear();
            foreach (string id in book.active)
                foreach (JObject o in Quest(id)?["objectives"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
                    if ((string)o["kind"] == "talk" && (string)o["npc"] == _npc)
                    {
                        if (!book.talked.TryGetValue(id, out List<string> met)) book.talked[id] = met = new List<string>();
                        if (!met.Contains((string)o["id"])) met.Add((string)o["id"]);
                    }
            Log.LogInfo("you speak with " + npc["name"] + (UiOwner != null ? " (the dialog is drawn by " + UiOwner + ")" : " (IxtaLix's own dialog window)"));
            Save();
            return true;
        }

        public static string NpcList() => string.Join(", ", Npcs.Select(n => n["names"][0] + " (" + n["name"] + ")"));

        internal static void JournalKeyPressed()
        {
            if (UiOwner != null) Raise(() => JournalRequested?.Invoke());
            else Log.LogInfo("journal (IxtaLix's own window): " + (Mine()?.active.Count ?? 0) + " active quest(s)");
        }

        /// <summary>Every half second: a journal or dialog that changed by itself (the inventory, a new character) is announced.</summary>
        internal static void Poll()
        {
            if (_bookFor != null && _bookFor != Player.m_localPlayer) { _npc = null; Declined.Clear(); }
            if (GetJournalJson() != _lastJournal || GetDialogJson() != _lastDialog) Notify();
        }

        // ---- the book ----

        private static Book Mine()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            if (p != _bookFor)
            {
                _bookFor = p;
                _book = p.m_customData.TryGetValue(SaveKey, out string saved) ? JsonConvert.DeserializeObject<Book>(saved) ?? new Book() : new Book();
            }
            return _book;
        }

        private static bool Save()
        {
            if (_bookFor != null) _bookFor.m_customData[SaveKey] = JsonConvert.SerializeObject(_book);
            Notify();
            return true;
        }

        private static void Notify()
        {
            string journal = GetJournalJson(), dialog = GetDialogJson();
            bool journalChanged = journal != _lastJournal, dialogChanged = dialog != _lastDialog;
            _lastJournal = journal;
            _lastDialog = dialog;
            if (journalChanged) Raise(() => Changed?.Invoke());
            if (dialogChanged) Raise(() => DialogChanged?.Invoke(_npc));
        }

        private static void Raise(Action raise)
        {
            try { raise(); }
            catch (Exception e) { Log.LogWarning("a quest listener failed: " + e.Message); }
        }

        private static void Tell(string text)
        {
            Log.LogInfo(text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
        }

        private static JObject Quest(string id) => Quests.FirstOrDefault(q => (string)q["id"] == id);

        private static JObject Npc(string id) => id == null ? null : Npcs.FirstOrDefault(n => (string)n["id"] == id);

        private static JObject FindNpc(string who)
        {
            who = (who ?? "").Trim();
            if (who.Length == 0) return null;
            return Npcs.FirstOrDefault(n => string.Equals((string)n["id"], who, StringComparison.OrdinalIgnoreCase))
                ?? Npcs.FirstOrDefault(n => n["names"].Any(a => string.Equals((string)a, who, StringComparison.OrdinalIgnoreCase)))
                ?? Npcs.FirstOrDefault(n => ((string)n["name"]).Split(' ').Any(w => string.Equals(w.Trim('\'', ','), who, StringComparison.OrdinalIgnoreCase)));
        }

        private static JObject Who(string npcId, string hint)
        {
            JObject npc = Npc(npcId);
            return new JObject { ["npc"] = npcId, ["name"] = npc?["name"], ["town"] = npc?["town"], ["hint"] = hint };
        }

        /// <summary>have/need/done of each objective: a collect one counts the inventory, a talk one is done once the
        /// NPC was spoken to after accepting.</summary>
        private static JArray Objectives(JObject q, Book book, bool accepted)
        {
            var list = new JArray();
            Inventory inv = Player.m_localPlayer?.GetInventory();
            foreach (JObject o in q["objectives"].Children<JObject>())
            {
                string kind = (string)o["kind"], id = (string)o["id"];
                int need = (int?)o["need"] ?? 1;
                int have = kind == "collect" ? Math.Min(need, inv?.CountItems((string)o["prefab"]) ?? 0)
                    : accepted && book.talked.TryGetValue((string)q["id"], out List<string> met) && met.Contains(id) ? 1 : 0;
                list.Add(new JObject { ["id"] = id, ["kind"] = kind, ["label"] = o["label"], ["have"] = have, ["need"] = need, ["done"] = have >= need });
            }
            return list;
        }

        private static bool AllDone(JArray objectives) => objectives.All(o => (bool)o["done"]);
    }
}
