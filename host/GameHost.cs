// The host example: plays BepInEx's and the game's part around the VikingOS plug-in (neither runs here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelriRen;

namespace VikingOS.Host
{
    public sealed class HostOptions
    {
        /// <summary>
        /// A relative root is allowed here: StartCore resolves it to a full path with
        /// Path.GetFullPath before anything uses it.
        /// </summary>
        public string Root = Path.Combine(Environment.CurrentDirectory, "game");
        public string Name;               // the character's name; default: the saved one, else "Viking"
        public bool Title;                // stop at the title screen
        public bool Server;               // a dedicated server: no graphics, no player, no UI
        public List<string> Mods = new List<string>();
        /// <summary>
        /// How many frames are stepped after Start and after each Run line, so a typed command's
        /// effects have settled before its output is returned.
        /// </summary>
        public int FramesPerLine = 3;

        /// <summary>
        /// Network's own options are appended, because Parse hands every flag it does not know to
        /// Network.Option.
        /// </summary>
        public const string Usage = "usage: Host [--root DIR] [--name NAME] [--title | --server] [--mods a,b]" + Network.Usage;

        public static HostOptions Parse(string[] args)
        {
            var o = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                // Consumes the following argument by advancing the loop index, so the value is
                // never read again as a flag; a flag given last, without its value, throws.
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--root": o.Root = Next(); break;
                    case "--name": o.Name = Next(); break;
                    case "--title": o.Title = true; break;
                    case "--server": o.Server = true; break;
                    // Repeated --mods flags accumulate, and empty or blank entries are dropped:
                    // "--mods a, ,b" adds just "a" and "b".
                    case "--mods": o.Mods.AddRange(Next().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
                    // Network.Option gets Next as well, so a network flag can consume its own
                    // value; a flag that neither switch nor Network claims throws.
                    default: if (!Network.Option(args[i], Next)) throw new ArgumentException("unknown option " + args[i]); break;
                }
            }
            return o;
        }
    }

    /// One game in this process: Start, then Run typed lines (each returns what it printed), then Quit.
    public sealed class GameHost
    {
        public HostOptions Options { get; private set; }
        public bool Running { get; private set; }
        public Player Player { get; private set; }
        public string Root { get; private set; }
        public string CharacterFile => Path.Combine(Root, "character.json");

        /// <summary>
        /// Each Tee wraps the writer that was current when the host was built, so output still
        /// reaches the real stdout and stderr.
        /// </summary>
        private readonly Tee _out = new Tee(System.Console.Out), _err = new Tee(System.Console.Error);

        public GameHost()
        {
            // From here on, everything written through System.Console, whoever writes it, passes
            // through the Tees and can be captured.
            System.Console.SetOut(_out);
            System.Console.SetError(_err);
        }

        /// <summary>
        /// Each public entry point runs under Capture and returns the text printed while it ran.
        /// </summary>
        public string Start(HostOptions options) => Capture(() => StartCore(options));
        /// <summary>
        /// No frames are stepped once the line has stopped the game (quit clears Running).
        /// </summary>
        public string Run(string line) => Capture(() => { Do(line); if (Running) StubHost.Frames(Options.FramesPerLine); });
        public string Frames(int n) => Capture(() => StubHost.Frames(n));
        public string Quit() => Capture(QuitCore);

        // Everything printed meanwhile (console, chat, log, errors) is returned, and still goes to stdout/stderr.
        private string Capture(Action action)
        {
            // A nested call (Run("quit") calling QuitCore, say) is already being captured, so it
            // runs straight into the outer buffer and returns an empty string.
            if (_out.Capture != null) { action(); return ""; }
            var sb = new StringBuilder();
            // Both streams fill the same buffer, so the returned text interleaves errors and
            // normal output in the order they were written.
            _out.Capture = _err.Capture = sb;
            try { action(); }
            finally { _out.Capture = _err.Capture = null; }
            // Tee appends under a lock on the same builder, so reading it under that lock waits
            // for any write still in progress on another thread.
            lock (sb) return sb.ToString();
        }

        private static void Print(string text) => System.Console.Out.WriteLine(text);

        private void StartCore(HostOptions o)
        {
            // Running is cleared by QuitCore, so this only refuses a second start while a game is
            // still going.
            if (Running) throw new InvalidOperationException("one game per process");
            Options = o;
            // Every game path below is derived from this absolute root, so they all sit in one
            // folder tree.
            Root = Path.GetFullPath(o.Root);
            // The game folder: BepInEx's folders and the game's user data live under the root.
            Paths.GameRootPath = Root;
            Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            // The config and plug-in folders are created up front, so code that writes into them
            // finds them in place.
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Application.persistentDataPath = Path.Combine(Root, "userdata");
            Directory.CreateDirectory(Application.persistentDataPath);
            // The screen size is fixed at 1920x1080, and screen-space layout is computed against
            // it.
            Screen.width = 1920;
            Screen.height = 1080;
            StubHost.Headless = o.Server;   // before anything reads the graphics device

            // BepInEx's chainloader: other mods first (VikingOS depends on them softly), then the plug-in.
            foreach (string mod in o.Mods) ModStandIns.Load(mod);
            // The plug-in component goes onto a GameObject named like BepInEx's manager object,
            // after the mods, as the comment above orders.
            Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The plug-in's info is registered under its GUID, so a lookup of
            // Chainloader.PluginInfos finds VikingOS loaded.
            Chainloader.PluginInfos[Plugin.PluginGUID] = plugin.Info;

            // The game's console exists from the title screen on.
            Add<global::Console>("Console");
            // The spawn command is registered once the console exists; its handler is the static
            // Spawn below.
            new Terminal.ConsoleCommand("spawn", "<item> [amount] [level] - spawn an item (into your inventory, the rest on the ground)", Spawn);
            Network.AddCommands();
            // Running is set before the world or title screen is built, so Run steps frames from
            // the first line on.
            Running = true;
            // With --title only the title screen is built; the typed "play" later destroys it and
            // calls EnterWorld.
            if (o.Title) Add<FejdStartup>("FejdStartup");
            else EnterWorld(o);
            // Frames are stepped once, so Awake and Start have run on the new objects before Start
            // returns its output.
            StubHost.Frames(o.FramesPerLine);
        }

        private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        private void EnterWorld(HostOptions o)
        {
            // A missing file means a new character; the file present but unreadable makes
            // JsonConvert throw, and Start fails.
            SavedCharacter saved = File.Exists(CharacterFile) ? JsonConvert.DeserializeObject<SavedCharacter>(File.ReadAllText(CharacterFile)) : null;
            // The name is chosen in order: --name, then the saved name, then "Viking".
            string name = o.Name ?? saved?.name ?? "Viking";
            ZNet.s_isServer = Network.ConnectTo == null;   // a local world is its own server; a client joins one
            ZNet.s_isDedicated = o.Server;
            ZNet.s_localPlayerName = name;
            if (saved != null && saved.id != 0) ZNet.s_uid = saved.id;   // the same character comes back under the same uid
            ZNet.s_dataFolder = Root;
            World.s_saveRoot = Path.Combine(Root, "worlds");
            // Every run gets the same world name and seed, and that world is saved under
            // World.s_saveRoot.
            ZNet.World = new World("Midgard", "HostSeed");
            Add<ZNet>("ZNet");
            Network.Start(o.Server);
            Add<Game>("Game");
            Add<ZoneSystem>("ZoneSystem");
            Add<EnvMan>("EnvMan");
            // ObjectDB is filled before the player is made, because Load and the spawn command
            // look item prefabs up in it.
            LoadItems(Add<ObjectDB>("ObjectDB"));
            // A dedicated server stops here with no UI and no player, so Player stays null and
            // QuitCore saves nothing.
            if (o.Server) return;

            Add<MessageHud>("MessageHud");
            // The chat, the HUD and the inventory sit on the game's screen-space canvas: their world space is screen pixels.
            Transform ingameGui = new GameObject("IngameGui", typeof(RectTransform)).AddComponent<Canvas>().transform;
            var chat = (RectTransform)new GameObject("Chat", typeof(RectTransform)).transform;
            chat.SetParent(ingameGui, false);
            chat.anchorMin = Vector2.zero;
            chat.anchorMax = Vector2.one;
            chat.sizeDelta = Vector2.zero;   // the whole canvas, so the chat box keeps its place at the bottom left
            chat.gameObject.AddComponent<Chat>();
            Add<Hud>("Hud").transform.SetParent(ingameGui, false);
            Add<InventoryGui>("InventoryGui").transform.SetParent(ingameGui, false);
            // The minimap sits on its own RectTransform, outside the in-game canvas.
            new GameObject("MiniMap", typeof(RectTransform)).AddComponent<Minimap>();
            Add<Menu>("Menu");
            Add<StoreGui>("StoreGui");
            Add<GameCamera>("GameCamera");

            // Game.SpawnPlayer: the player object, SetLocalPlayer, the profile's data, then the character id.
            var go = new GameObject("Player");
            Player = go.AddComponent<Player>();
            go.AddComponent<PlayerController>();
            go.AddComponent<Talker>();
            Player.m_playerName = name;
            // A saved non-zero id is reused, the same rule as for ZNet.s_uid above; otherwise the
            // id comes from ZNet.GetUID.
            Player.m_playerID = saved != null && saved.id != 0 ? saved.id : ZNet.GetUID();
            // The player becomes the local player before the saved data is loaded, so
            // Player.m_localPlayer (which Spawn reads) is this player.
            Player.SetLocalPlayer();
            if (saved != null) Load(Player, saved);
            // Equipping runs after Load, so the items the save marked as equipped are already in
            // the inventory.
            Player.EquipInventoryItems();
            ZNet.instance.AddLocalPlayer(name);
            Print("[Host] " + name + " entered the world" + (saved != null ? " (character read from " + CharacterFile + ")" : ""));
        }

        // ObjectDB from items.json: one prefab GameObject (named as the item) with an ItemDrop per item.
        private static void LoadItems(ObjectDB db)
        {
            // items.json is read from beside the host's assembly, not from the game root; a
            // missing file throws and Start fails.
            string file = Path.Combine(Path.GetDirectoryName(typeof(GameHost).Assembly.Location), "items.json");
            var prefabs = new GameObject("Prefabs");
            // The holder is inactive, so every item prefab under it is inactive in the hierarchy
            // and exists only as a template.
            prefabs.SetActive(false);
            foreach (ItemDef def in JsonConvert.DeserializeObject<List<ItemDef>>(File.ReadAllText(file)))
            {
                var go = new GameObject(def.prefab);
                go.transform.SetParent(prefabs.transform, false);
                ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
                // The display name goes through a localization token: prefab "SwordIron" becomes
                // "$item_swordiron", which then localizes to def.display, or to "SwordIron" if no
                // display is given.
                string token = "$item_" + def.prefab.ToLowerInvariant();
                Localization.instance.AddWord(token, def.display ?? def.prefab);
                // The prefab points back at itself, so clones of its ItemData keep a drop prefab;
                // NameOf, FindItem and Save all rely on it.
                data.m_dropPrefab = go;
                // The item's status effect: granted while worn, or for its time when eaten or drunk.
                StatusEffect se = def.effect == null ? null
                    : new StatusEffect { name = def.effect.name, m_name = def.effect.name, m_ttl = def.effect.ttl, m_addMaxCarryWeight = def.effect.carry };
                // Enum.Parse throws on a type that is not an ItemType name, which aborts loading.
                // Stack and quality are raised to at least 1 (stack 0 becomes 1). Durability is
                // used only when quality is above 1. A status effect goes to consume for
                // "Consumable" and to equip for any other type.
                data.m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = token, m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(def.type), m_maxStackSize = Math.Max(1, def.stack),
                    m_weight = def.weight, m_maxQuality = Math.Max(1, def.quality), m_armor = def.armor, m_food = def.food,
                    m_useDurability = def.quality > 1,
                    m_icons = new[] { ModStandIns.BlankIcon(def.prefab) },
                    m_consumeStatusEffect = def.type == "Consumable" ? se : null, m_equipStatusEffect = def.type == "Consumable" ? null : se,
                };
                // Items are added in file order, so lookups that take the first match (Spawn's
                // FirstOrDefault) favour the earlier entry.
                db.m_items.Add(go);
            }
        }

        private void Do(string line)
        {
            // A null or blank line does nothing.
            line = (line ?? "").Trim();
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            // Only the verb is case-insensitive: "Say  Hello there" gives verb "say" and rest
            // "Hello there".
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                // The verbs below are the host's own; any other line goes whole, verb included, to
                // the game's console.
                case "quit": QuitCore(); break;
                // Does nothing unless the title screen is up, so "play" inside a world is ignored.
                case "play": if (FejdStartup.instance != null) { UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject); EnterWorld(Options); } break;
                // A missing or non-numeric count steps a single frame.
                case "frames": StubHost.Frames(int.TryParse(rest, out int n) ? n : 1); break;
                case "say": if (Chat.instance != null) Chat.instance.Submit(rest); else Print("[Host] there is no chat here"); break;
                case "inv": PrintInventory(); break;
                case "equip": Equip(rest); break;
                case "goto": Goto(rest); break;
                case "drag": Drag(rest); break;
                case "key": Key(rest); break;
                case "cell": Cell(rest); break;
                // With no player, or a row count that is not a number, only the usage is printed.
                case "bagsize": if (Player != null && int.TryParse(rest, out int rows)) Player.SetInventorySize(rows); else Print("[Host] bagsize <rows>"); break;
                case "screen": Print((GUIHost.Describe() + GUIHost.DescribeLinks(Chat.instance?.m_output)).TrimEnd()); break;
                case "mouse": Mouse(rest); break;
                case "click": Click(rest); break;
                // Console commands such as "spawn" arrive here with their original case and
                // spacing.
                default:
                    if (global::Console.instance != null) global::Console.instance.Submit(line);
                    else Print("[Host] there is no console here");
                    break;
            }
        }

        private void QuitCore()
        {
            // A second quit, or a quit after Run("quit"), returns at once, so logout, shutdown and
            // save happen once.
            if (!Running) return;
            Running = false;
            // Logout and network shutdown run before the save; the save reads only the player's
            // own inventory and data.
            if (Game.instance != null) Game.instance.Logout();
            if (ZNet.instance != null) ZNet.instance.Shutdown();
            if (Player != null) Save(Player);
            // One more frame is stepped after saving, so the components run once under the
            // shut-down state.
            StubHost.Frame();
        }

        // ---- what a player does by hand ----

        private static void Spawn(Terminal.ConsoleEventArgs args)
        {
            Player p = Player.m_localPlayer;
            // args[0] is "spawn" itself, so fewer than two words means no item was named.
            if (args.Length < 2) { args.Context.AddString("spawn <item> [amount] [level]"); return; }
            // The item name matches a prefab name in any case: "wood" finds "Wood".
            GameObject prefab = ObjectDB.instance?.m_items.FirstOrDefault(g => string.Equals(g.name, args[1], StringComparison.OrdinalIgnoreCase));
            if (prefab == null || p == null) { args.Context.AddString("Missing object " + args[1]); return; }
            // A missing or non-numeric amount or level counts as 1, and values below 1 are raised
            // to 1.
            int count = args.TryParameterInt(2, out int c) ? Math.Max(1, c) : 1;
            int level = args.TryParameterInt(3, out int l) ? Math.Max(1, l) : 1;
            // Items go in one at a time until the inventory refuses one, so stacking and free
            // cells are left to the inventory.
            int added = 0;
            while (added < count && p.GetInventory().AddItem(prefab.name, 1, level) != null) added++;
            // Example: "spawn Wood 50" with room for 30 adds 30, then drops the other 20 as one
            // stack.
            if (added < count)
            {
                ItemDrop.ItemData rest = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                rest.m_dropPrefab = prefab;
                rest.m_quality = level;
                // The rest is dropped one unit along world +Z from the player, whatever way the
                // player faces.
                ItemDrop.DropItem(rest, count - added, p.transform.position + Vector3.forward, Quaternion.identity);
            }
            // The message reports the amount asked for, with the part left on the ground noted
            // separately.
            args.Context.AddString("Spawned " + count + " " + prefab.name + (added < count ? " (" + (count - added) + " on the ground, the inventory is full)" : ""));
        }

        private ItemDrop.ItemData FindItem(string name)
        {
            if (Player == null) { Print("[Host] there is no player here"); return null; }
            // Matches the prefab name or the localized display name, in any case, and takes the
            // first such item in inventory order.
            ItemDrop.ItemData item = Player.GetInventory().GetAllItems().FirstOrDefault(i =>
                string.Equals(i.m_dropPrefab?.name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Localization.instance.Localize(i.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase));
            if (item == null) Print("[Host] no " + name + " in the inventory");
            return item;
        }

        /// <summary>
        /// Falls back to the unlocalized name token ("$item_…") when the item has no drop prefab.
        /// </summary>
        private static string NameOf(ItemDrop.ItemData i) => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name;

        private void PrintInventory()
        {
            if (Player == null) { Print("[Host] there is no player here"); return; }
            Inventory inv = Player.GetInventory();
            // Weight is printed with at most one decimal, carry capacity as a whole number.
            Print($"{Player.GetPlayerName()}'s inventory: {inv.GetWidth()}x{inv.GetHeight()}, weight {inv.GetTotalWeight():0.#}/{Player.GetMaxCarryWeight():0}");
            // Prints the grid row by row: "." for an empty cell, " xN" when the stack is above 1,
            // and " (worn)" when the item is equipped.
            for (int y = 0; y < inv.GetHeight(); y++)
            {
                var cells = new List<string>();
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    ItemDrop.ItemData i = inv.GetItemAt(x, y);
                    cells.Add(i == null ? "." : NameOf(i) + (i.m_stack > 1 ? " x" + i.m_stack : "") + (Player.IsItemEquiped(i) ? " (worn)" : ""));
                }
                Print($"  row {y}: " + string.Join(" | ", cells));
            }
            // Items whose grid position falls beyond the current width or height (say, after
            // bagsize shrinks the bag) never appear in the rows above, so they are listed here.
            foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => i.m_gridPos.x >= inv.GetWidth() || i.m_gridPos.y >= inv.GetHeight()))
                Print($"  outside the grid at ({i.m_gridPos.x},{i.m_gridPos.y}): {NameOf(i)}");
            var slots = new (string, ItemDrop.ItemData)[] { ("right", Player.m_rightItem), ("left", Player.m_leftItem), ("helmet", Player.m_helmetItem),
                ("chest", Player.m_chestItem), ("legs", Player.m_legItem), ("shoulder", Player.m_shoulderItem), ("utility", Player.m_utilityItem),
                ("trinket", Player.m_trinketItem), ("ammo", Player.m_ammoItem) };
            // Only occupied slots are named, in the fixed order of the array above.
            string worn = string.Join(", ", slots.Where(s => s.Item2 != null).Select(s => s.Item1 + " " + NameOf(s.Item2)));
            Print("  worn: " + (worn.Length > 0 ? worn : "nothing"));
        }

        private void Equip(string name)
        {
            ItemDrop.ItemData item = FindItem(name);
            if (item == null) return;
            // Reports whether Player.EquipItem accepted the item; a name that matches nothing has
            // already been reported by FindItem.
            Print(Player.EquipItem(item) ? "[Host] equipped " + NameOf(item) : "[Host] could not equip " + NameOf(item));
        }

        // Moves the player to the place (x, z) on the ground, as walking or teleporting there would.
        private void Goto(string rest)
        {
            string[] xz = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Exactly two numbers are needed, parsed in the invariant culture, so "12.5" works
            // under any system locale.
            if (xz.Length != 2 || !Num(xz[0], out float x) || !Num(xz[1], out float z)) { Print("[Host] goto <x> <z>"); return; }
            if (Player == null) { Print("[Host] there is no player here"); return; }
            // Height is kept, so the player stays at its current y.
            Player.transform.position = new Vector3(x, Player.transform.position.y, z);
            Print($"[Host] {Player.GetPlayerName()} is at ({x:0.#}, {z:0.#})");
        }

        // Picks the item up in the inventory and lets it go over the control showing that text (InventoryGui.OnDropOutside).
        private void Drag(string rest)
        {
            // The item name is everything before the first space and the control text is
            // everything after it, so the item must be named by a single word.
            int space = rest.IndexOf(' ');
            if (space < 0) { Print("[Host] drag <item> <text of a control>"); return; }
            // The item is looked up before the inventory check, so with no player FindItem prints
            // its own message and the method returns.
            ItemDrop.ItemData item = FindItem(rest.Substring(0, space));
            string text = rest.Substring(space + 1).Trim();
            InventoryGui gui = InventoryGui.instance;
            if (item == null || gui == null) return;
            // A closed inventory is opened, and one frame is stepped so its controls are in
            // GUIHost.LastFrame before FindControl searches it.
            if (!InventoryGui.IsVisible()) { gui.Show(null); StubHost.Frame(); }
            GUIControlRecord target = FindControl(text);
            if (target == null) { Print("[Host] no control \"" + text + "\" on screen"); return; }
            // The whole stack is picked up.
            gui.SetupDragItem(item, Player.GetInventory(), item.m_stack);
            StubHost.Frame();
            // A frame passes between pick-up and moving the pointer, and another before the drop,
            // so the GUI sees each state in turn.
            GUIHost.MousePosition = target.Rect.center;
            StubHost.Frame();
            // OnDropOutside runs only while something is still being dragged; if that frame
            // already ended the drag, nothing is dropped.
            if (gui.m_dragGo != null) gui.OnDropOutside();
            Print("[Host] let " + NameOf(item) + " go over " + target);
        }

        // A click on a cell of the open inventory's player grid (it opens first), through the grid as the pointer gives it.
        private void Cell(string rest)
        {
            // Words are lowercased, so "RIGHT" and "Shift" are accepted too.
            string[] w = rest.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            InventoryGui gui = InventoryGui.instance;
            // Both coordinates must be integers, and the inventory GUI must exist.
            if (w.Length < 2 || !int.TryParse(w[0], out int x) || !int.TryParse(w[1], out int y) || gui == null) { Print("[Host] cell <x> <y> [right] [shift|ctrl]"); return; }
            if (!InventoryGui.IsVisible()) { gui.Show(null); StubHost.Frame(); }
            InventoryGrid grid = gui.m_playerGrid;
            // Cells are found in the player grid by position and the grid's width; a position the
            // grid does not have gives null.
            InventoryElement cell = grid.GetElement(x, y, grid.m_width);
            // "right" takes precedence over the modifiers. Otherwise shift splits, ctrl moves, and
            // a plain click selects; with both shift and ctrl, shift wins.
            if (cell == null) Print("[Host] no cell " + x + "," + y);
            else if (w.Contains("right")) grid.OnRightClick(cell);
            else grid.OnLeftClick(cell, w.Contains("shift") ? InventoryGrid.Modifier.Split : w.Contains("ctrl") ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select);
        }

        // `click <text> #<n>`: the n-th control of that text (1-based, in the order `screen` lists them; uGUI buttons in the order they were made).
        private static void Click(string text)
        {
            // Example: "OK #2" yields text "OK" and n = 2.
            int hash = text.LastIndexOf(" #", StringComparison.Ordinal), n = 1;
            // A suffix that is not a positive number (like "#0" or "#x") leaves the text whole and
            // resets n to 1, since TryParse sets n to 0 when it fails.
            if (hash > 0 && int.TryParse(text.Substring(hash + 2), out n) && n > 0) text = text.Substring(0, hash).Trim(); else n = 1;
            GUIControlRecord control = FindControl(text, n);
            // An IMGUI control is preferred; a uGUI button is tried only when no recorded control
            // matches.
            if (control == null && PressButton(text, n)) return;
            // QueueClick is given only a text, so an n-th control beyond the first is reached by a
            // mouse down and up at its centre instead.
            if (n > 1 && control != null) { GUIHost.QueueMouse(EventType.MouseDown, control.Rect.center); GUIHost.QueueMouse(EventType.MouseUp, control.Rect.center); }
            else if (n > 1 || !GUIHost.QueueClick(control?.Text ?? text)) Print("[Host] no control \"" + text + "\"" + (n > 1 ? " #" + n : "") + " on screen");
        }

        private static GUIControlRecord FindControl(string text, int n = 1)
        {
            // Newlines in a control's text become spaces, so a wrapped two-line label can be typed
            // on one line.
            static string Flat(string s) => (s ?? "").Replace('\n', ' ').Trim();
            // Three passes, each taking the n-th match: exact text, then case-insensitive
            // equality, then a case-insensitive substring. The first pass that has an n-th match
            // wins.
            return GUIHost.LastFrame.Where(r => r.Text == text).ElementAtOrDefault(n - 1)
                   ?? GUIHost.LastFrame.Where(r => Flat(r.Text).Equals(text, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(n - 1)
                   ?? GUIHost.LastFrame.Where(r => text.Length > 0 && Flat(r.Text).Contains(text, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(n - 1);
        }

        // No IMGUI control: an active, interactable uGUI Button named or labelled so (else a pointer target named so), clicked as the EventSystem clicks it.
        private static bool PressButton(string text, int n = 1)
        {
            // A TextMeshPro label is preferred to a legacy Text label; a button with neither gets
            // an empty label.
            static string Label(Button b) => b.GetComponentInChildren<TMPro.TMP_Text>()?.text ?? b.GetComponentInChildren<Text>()?.text ?? "";
            // Disabled or non-interactable buttons are left out before counting, so n counts only
            // buttons that could be pressed.
            var live = UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.IsActive() && b.IsInteractable()).ToList();
            // Same three passes as FindControl, matched against the GameObject's name or the
            // label; an empty text is kept out of the substring pass, because every string
            // contains "".
            Button button = live.Where(b => b.name == text || Label(b) == text).ElementAtOrDefault(n - 1)
                ?? live.Where(b => b.name.Equals(text, StringComparison.OrdinalIgnoreCase) || Label(b).Equals(text, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(n - 1)
                ?? live.Where(b => text.Length > 0 && (b.name.Contains(text, StringComparison.OrdinalIgnoreCase) || Label(b).Contains(text, StringComparison.OrdinalIgnoreCase))).ElementAtOrDefault(n - 1);
            // Not a Button: an active object so named whose child takes the pointer's press (a Hall of Arms socket).
            GameObject go = button != null ? button.gameObject : UnityEngine.Object.FindObjectsOfType<Transform>()
                .Where(t => t.gameObject.activeInHierarchy && t.name.Equals(text, StringComparison.OrdinalIgnoreCase))
                .Select(t => (t.GetComponentInChildren<IPointerDownHandler>() as Component)?.gameObject).Where(g => g != null).ElementAtOrDefault(n - 1);
            // False sends Click back to its IMGUI path, which then prints that nothing was found.
            if (go == null) return false;
            // One event object, with pointerPress set to the target, is shared by all three
            // events, as a real press-release-click carries it.
            var click = new PointerEventData(EventSystem.current) { clickCount = 1, pointerPress = go };
            // Down, up, then click: handlers that wait for the press before acting on the release
            // see them in that order.
            ExecuteEvents.Execute(go, click, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(go, click, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(go, click, ExecuteEvents.pointerClickHandler);
            return true;
        }

        private static void Key(string rest)
        {
            // Both spaces and plus signs split, so "Z ctrl" and "Z+ctrl" mean the same.
            string[] words = rest.Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries);
            string name = words.Length > 0 ? words[0] : "";
            // A lone digit names a number-row key: "5" becomes Alpha5.
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            // Enum.TryParse also accepts numeric strings like "13", so any numeric name is
            // rejected, so that only KeyCode names are taken.
            if (!Enum.TryParse(name, true, out KeyCode key) || int.TryParse(name, out _)) { Print("[Host] key <KeyCode> [shift|ctrl|alt|cmd]"); return; }
            EventModifiers mods = EventModifiers.None;
            foreach (string w in words.Skip(1))
                if (!Modifier(w, ref mods)) { Print("[Host] unknown modifier " + w); return; }
            // The key is sent only after every modifier has been recognised; one unknown word
            // cancels the whole press.
            GUIHost.PressKey(key, mods);
        }

        private static bool Modifier(string word, ref EventModifiers mods)
        {
            // Accepts a word in any case; "control" and "command" are synonyms of "ctrl" and
            // "cmd".
            switch (word.ToLowerInvariant())
            {
                case "shift": mods |= EventModifiers.Shift; return true;
                case "ctrl": case "control": mods |= EventModifiers.Control; return true;
                case "alt": mods |= EventModifiers.Alt; return true;
                case "cmd": case "command": mods |= EventModifiers.Command; return true;
                default: return false;
            }
        }

        // One pointer event at a GUI point (screen pixels, top-left origin, as `screen` lists them), these modifiers held for it.
        private static void Mouse(string rest)
        {
            // The first three words are the event type, X and Y.
            string[] w = rest.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var types = new Dictionary<string, EventType> { ["move"] = EventType.MouseMove, ["down"] = EventType.MouseDown,
                ["drag"] = EventType.MouseDrag, ["up"] = EventType.MouseUp, ["scroll"] = EventType.ScrollWheel };
            // The non-short-circuit & evaluates all three parses, so x and y are assigned even
            // when the event type is unknown.
            bool ok = types.TryGetValue(w.FirstOrDefault() ?? "", out EventType type) & Num(w.ElementAtOrDefault(1), out float x) & Num(w.ElementAtOrDefault(2), out float y);
            int button = 0;
            float notches = 1f;
            EventModifiers mods = EventModifiers.None;
            // Any number of trailing words, in any order: left or right picks the button (the last
            // one given wins); anything else must be a modifier, or, for scroll only, the notch
            // count.
            foreach (string word in w.Skip(3))
                if (word == "left" || word == "right") button = word == "right" ? 1 : 0;
                else ok &= Modifier(word, ref mods) || type == EventType.ScrollWheel && Num(word, out notches);
            if (!ok) { Print("[Host] mouse move|down|drag|up X Y [left|right] [shift|ctrl|alt], mouse scroll X Y [notches, + down]"); return; }
            // A scroll delta is 3 per notch on y: "mouse scroll 100 200 -2" sends (0, -6). Other
            // events carry no delta.
            GUIHost.QueueMouse(type, new Vector2(x, y), button, type == EventType.ScrollWheel ? new Vector2(0f, 3f * notches) : Vector2.zero, mods);
        }

        /// <summary>
        /// Also used for mouse and goto coordinates; null or text that is not a number gives false.
        /// </summary>
        private static bool Num(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        // ---- the character's save (the game's profile, in short) ----

        private sealed class SavedItem
        {
            /// <summary>
            /// The JSON field names of each saved inventory item; they match what Save writes and
            /// Load reads.
            /// </summary>
            public string prefab;
            /// <summary>
            /// Defaults of 1 apply when a field is missing from the JSON.
            /// </summary>
            public int stack = 1, quality = 1, variant, x, y;
            public float durability;
            public bool equipped;
            public Dictionary<string, string> customData;
        }

        /// <summary>
        /// The whole character file: identity, bag size, items, and the player's two string
        /// dictionaries.
        /// </summary>
        private sealed class SavedCharacter
        {
            public string name;
            public long id;
            public int width, height;
            public List<SavedItem> items = new List<SavedItem>();
            public Dictionary<string, string> customData, uniqueKeys;
        }

        /// <summary>
        /// One entry of items.json; the field initialisers are the defaults for fields the entry
        /// leaves out.
        /// </summary>
        private sealed class ItemDef
        {
            public string prefab, display, type;
            public int stack = 1, quality = 1;
            public float weight = 1f, armor, food;
            public EffectDef effect;
        }

        /// <summary>
        /// An item's status effect: its name, its duration (ttl), and the carry weight it adds.
        /// </summary>
        private sealed class EffectDef
        {
            public string name;
            public float ttl, carry;
        }

        private static void Load(Player p, SavedCharacter c)
        {
            // Saved entries overwrite or add to the player's dictionaries; keys the save lacks
            // stay as they were.
            foreach (var kv in c.customData ?? new Dictionary<string, string>()) p.m_customData[kv.Key] = kv.Value;
            foreach (var kv in c.uniqueKeys ?? new Dictionary<string, string>()) p.m_uniqueKeyValues[kv.Key] = kv.Value;
            Inventory inv = p.GetInventory();
            // The bag size is restored only when both dimensions are positive; otherwise the
            // default is kept.
            if (c.width > 0 && c.height > 0) { inv.m_width = c.width; inv.m_height = c.height; }
            foreach (SavedItem s in c.items)
            {
                // A prefab missing from ObjectDB (an items.json that lost an entry, say) is
                // reported, and that item is skipped.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(s.prefab);
                if (prefab == null) { Print("[Host] the save holds an unknown item " + s.prefab + "; left out"); continue; }
                // Each item is a clone of the prefab's ItemData with the saved values applied, so
                // shared data comes from items.json, not from the save.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = s.stack;
                item.m_quality = s.quality;
                item.m_variant = s.variant;
                item.m_durability = s.durability;
                item.m_equipped = s.equipped;
                item.m_customData = s.customData ?? new Dictionary<string, string>();
                // An item goes to its saved cell first, then anywhere free; if both fail it is
                // reported and dropped from the inventory.
                if (!inv.AddItem(item, new Vector2i(s.x, s.y)) && !inv.AddItem(item)) Print("[Host] no room for the saved " + s.prefab);
            }
        }

        private void Save(Player p)
        {
            Inventory inv = p.GetInventory();
            // Only items with a drop prefab are saved, because Load rebuilds every item from its
            // prefab name.
            var c = new SavedCharacter
            {
                name = p.GetPlayerName(), id = p.GetPlayerID(), width = inv.GetWidth(), height = inv.GetHeight(),
                customData = p.m_customData, uniqueKeys = p.m_uniqueKeyValues,
                items = inv.GetAllItems().Where(i => i.m_dropPrefab != null).Select(i => new SavedItem
                {
                    prefab = i.m_dropPrefab.name, stack = i.m_stack, quality = i.m_quality, variant = i.m_variant, x = i.m_gridPos.x,
                    y = i.m_gridPos.y, durability = i.m_durability, equipped = p.IsItemEquiped(i), customData = i.m_customData,
                }).ToList(),
            };
            // The whole file is rewritten each time, as indented JSON.
            File.WriteAllText(CharacterFile, JsonConvert.SerializeObject(c, Formatting.Indented));
            Print("[Host] saved " + c.name + " to " + CharacterFile);
        }

        // Writes through to the real stream and, while a Run is capturing, into its buffer.
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _inner;
            /// <summary>
            /// Set and cleared by GameHost.Capture; null means output only passes through.
            /// </summary>
            public StringBuilder Capture;
            public Tee(TextWriter inner) { _inner = inner; }
            public override Encoding Encoding => _inner.Encoding;
            /// <summary>
            /// Every overload writes to the inner writer first, then appends the same text to the
            /// capture buffer.
            /// </summary>
            public override void Write(char value) { _inner.Write(value); Append(value.ToString()); }
            public override void Write(string value) { _inner.Write(value); Append(value); }
            /// <summary>
            /// Delegates to Write(string), so a character array is written and appended only once.
            /// </summary>
            public override void Write(char[] buffer, int index, int count) { Write(new string(buffer, index, count)); }
            /// <summary>
            /// Appends Environment.NewLine, so captured lines end as they do on the real stream.
            /// </summary>
            public override void WriteLine(string value) { _inner.WriteLine(value); Append(value + Environment.NewLine); }
            public override void Flush() => _inner.Flush();
            /// <summary>
            /// Capture is read once into a local, so clearing it on another thread cannot slip in
            /// between the null check and the append.
            /// </summary>
            private void Append(string s) { StringBuilder sb = Capture; if (sb != null) lock (sb) sb.Append(s); }
        }
    }
}
