// Stand-in for the BetterContinents mod (not available here): its "Directory" setting (BetterContinents.cfg) and the
// sites.json it keeps there, whose Moongate pins VikingOS's MoongatePins puts on the map.
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterContinents
{
    [BepInPlugin(Guid, "Better Continents", "0.7.40")]
    public partial class BetterContinentsPlugin : BaseUnityPlugin
    {
        public const string Guid = "BetterContinents";
        public static ConfigEntry<string> DirectoryEntry;

        private const string Sites = """
        { "pins": [
          { "kind": "Moongate", "Name": "Britain Moongate", "worldX": "1210.5", "worldZ": "-340", "aboveWaterM": "32" },
          { "kind": "Moongate", "Name": "Trinsic Moongate", "worldX": "-880", "worldZ": "1510", "aboveWaterM": "12" },
          { "kind": "Town", "Name": "Britain", "worldX": "1300", "worldZ": "-300" }
        ] }
        """;

        private void Awake()
        {
            DirectoryEntry = Config.Bind("BetterContinents.Global", "Directory", Path.Combine(Application.persistentDataPath, "BetterContinents"),
                "Where the maps and sites.json are kept.");
            Directory.CreateDirectory(DirectoryEntry.Value);
            File.WriteAllText(Path.Combine(DirectoryEntry.Value, "sites.json"), Sites);
        }
    }
}
