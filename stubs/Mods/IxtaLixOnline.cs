// Stand-in for the IxtaLixOnline mod (weldevex.ixtalixonline; not available here), written from VikingOS's callers:
// its plug-in and "Journal Key" setting, IxtalixMode, IxtalixTitles, the uo-art folder it writes, its moongates.
// The quest facade is in IxtaLixQuests.cs, the quests in IxtaLixQuestData.cs.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine;

namespace IxtaLixOnline
{
    [BepInPlugin(Guid, "IxtaLixOnline", "1.4.0")]
    public partial class IxtaLixOnlinePlugin : BaseUnityPlugin
    {
        public const string Guid = "weldevex.ixtalixonline";
        public const string MoongatePrefab = "IxtaLix_Moongate";

        public static IxtaLixOnlinePlugin Instance;
        public ConfigEntry<KeyboardShortcut> JournalKey;

        private bool _inWorld;
        private ZoneSystem _zones;
        private float _nextPoll;

        private void Awake()
        {
            Instance = this;
            JournalKey = Config.Bind("1 - Quests", "Journal Key", new KeyboardShortcut(KeyCode.L), "Opens and closes the quest journal.");
            IxtalixQuests.LoadData();
            ModStandIns.AddItems(IxtalixQuests.Items.ToArray());
            new Terminal.ConsoleCommand("talk", "<npc> - speak with an IxtaLix NPC (opens its quest dialog); alone, lists them", args =>
            {
                if (args.Length < 2) { args.Context.AddString("NPCs: " + IxtalixQuests.NpcList()); return; }
                if (!IxtalixQuests.Talk(string.Join(" ", args.Args, 1, args.Length - 1)))
                    args.Context.AddString("Nobody called \"" + args[1] + "\" here (or no character). NPCs: " + IxtalixQuests.NpcList());
            });
            new Terminal.ConsoleCommand("ixtalix_mode", "[on|off] - says or switches whether this is an IxtaLix world", args =>
            {
                bool on = args.Length > 1 && string.Equals(args[1], "on", StringComparison.OrdinalIgnoreCase);
                if (args.Length > 1 && !on && !string.Equals(args[1], "off", StringComparison.OrdinalIgnoreCase)) { args.Context.AddString("ixtalix_mode [on|off]"); return; }
                if (args.Length > 1) IxtalixMode.Set(on);
                args.Context.AddString("IxtaLix mode " + (IxtalixMode.Active ? "on" : "off"));
            });
        }

        private void Update()
        {
            // A world of its own: the art for it is written before the mode turns on, since the skins read it then.
            bool inWorld = ZNet.instance != null && ZNet.World != null;
            if (inWorld != _inWorld)
            {
                _inWorld = inWorld;
                if (inWorld && !StubHost.Headless) UoArt.Write(ZNet.World.m_seedName);
                IxtalixMode.Set(inWorld);
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance != _zones)
            {
                _zones = ZoneSystem.instance;
                _zones.AddLocation(MoongatePrefab, new Vector3(2410f, 28f, 2390f));
                _zones.AddLocation(MoongatePrefab, new Vector3(-3010f, 41f, 770f));
            }
            bool typing = global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            if (Player.m_localPlayer != null && !typing && JournalKey.Value.IsDown()) IxtalixQuests.JournalKeyPressed();
            if (Time.unscaledTime >= _nextPoll)
            {
                _nextPoll = Time.unscaledTime + 0.5f;
                IxtalixQuests.Poll();
            }
        }
    }

    /// <summary>Whether the world being played runs IxtaLixOnline: on in any world, switchable with `ixtalix_mode`.</summary>
    public static partial class IxtalixMode
    {
        public static bool Active { get; private set; }
        public static event Action<bool> Changed;

        public static void Set(bool active)
        {
            if (active == Active) return;
            Active = active;
            Changed?.Invoke(active);
        }
    }

    /// <summary>The local player's chosen title (from the quest data).</summary>
    public static partial class IxtalixTitles
    {
        public static string LocalTitle { get; set; }
    }

    /// <summary>persistentDataPath/IxtaLixOnline/uo-art: manifest.json, skin.json and placeholder pictures of the
    /// manifest's sizes; the radar "radar-world2" is made for the given world seed.</summary>
    public static partial class UoArt
    {
        public static string Folder => Path.Combine(Application.persistentDataPath, "IxtaLixOnline", "uo-art");

        public static void Write(string seed)
        {
            Directory.CreateDirectory(Folder);
            var items = new List<object>
            {
                Picture("inventory-panel", 256, 256, Brown, 0f),
                Picture("container-panel", 256, 256, Brown, 0f),
                Picture("minimap-frame-small", 256, 256, Bronze, 0.8f),
                Picture("minimap-frame-large", 512, 512, Bronze, 0.85f),
                Picture("paperdoll", 262, 300, Parchment, 0f, new { window = new[] { 40, 28, 150, 224 }, plaque = new[] { 40, 262, 150, 26 } }),
                // Another world's map: never drawn here.
                Picture("radar-facet1", 256, 256, Sea, 0f, new
                {
                    world_seed = "Britannia", facet = 1, tiles_per_px = 4, origin_tile = new[] { 0, 0 }, canvas_origin = new[] { 0, 0 },
                    metres_per_tile = 2.0, world_origin_canvas = new[] { 5250.0, 5250.0 },
                }),
                Picture("radar-world2", 256, 256, Sea, 0f, new { world_seed = seed, world_min_m = new[] { -10500.0, -10500.0 }, world_max_m = new[] { 10500.0, 10500.0 } }),
            };
            File.WriteAllText(Path.Combine(Folder, "manifest.json"), JsonConvert.SerializeObject(new { format = 1, items }, Formatting.Indented));
            var roles = new Dictionary<string, object>
            {
                ["inventory.panel"] = new { item = "inventory-panel", slice = new[] { 24, 24, 24, 24 } },
                ["container.panel"] = new { item = "container-panel", slice = new[] { 20, 20, 20, 20 } },
                ["minimap.frame.small"] = new { item = "minimap-frame-small" },
                ["minimap.frame.large"] = new { item = "minimap-frame-large" },
                ["paperdoll.frame"] = new { item = "paperdoll" },
            };
            File.WriteAllText(Path.Combine(Folder, "skin.json"), JsonConvert.SerializeObject(new { format = 1, roles }, Formatting.Indented));
        }

        private static readonly Rgba32 Brown = new Rgba32(92, 64, 40, 255), Bronze = new Rgba32(150, 110, 60, 255),
            Parchment = new Rgba32(214, 196, 160, 255), Sea = new Rgba32(36, 58, 92, 255);

        /// <summary>Writes one plain picture (a frame gets a black round opening of that fraction) and returns its
        /// manifest entry, with any extra fields.</summary>
        private static object Picture(string id, int width, int height, Rgba32 colour, float opening, object extra = null)
        {
            using (var image = new Image<Rgba32>(width, height, colour))
            {
                float r = opening * Math.Min(width, height) / 2f;
                for (int y = 0; y < height && r > 0f; y++)
                    for (int x = 0; x < width; x++)
                        if ((x - width / 2f) * (x - width / 2f) + (y - height / 2f) * (y - height / 2f) < r * r) image[x, y] = new Rgba32(0, 0, 0, 255);
                image.SaveAsPng(Path.Combine(Folder, id + ".png"));
            }
            var entry = Newtonsoft.Json.Linq.JObject.FromObject(new { id, file = id + ".png", width, height });
            if (extra != null) entry.Merge(Newtonsoft.Json.Linq.JObject.FromObject(extra));
            return entry;
        }
    }
}
