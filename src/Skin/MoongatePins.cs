using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VelriRen.Skin
{
    /// <summary>
    /// Reads moongate positions from BetterContinents' sites.json, and moongate locations from
    /// the zone system, and stamps them onto the map as named pins.
    ///
    /// The file is looked for in the world save directory or, as a fallback, the
    /// BetterContinents directory from its BepInEx config. Polled on a timer.
    /// </summary>
    internal static class MoongatePins
    {
        private const string SitesFileName = "sites.json";
        private const string MoongateLocationName = "IxtaLix_Moongate";

        private static float _nextCheck;
        private static string _loadedWorld;

        /// <summary>
        /// Runs every frame from Plugin.Update — does work on a timer
        /// (every 4 seconds) to stay off the hot path.
        /// </summary>
        public static void Tick()
        {
            // Work runs at most every 4 s of unscaled time, so a paused game keeps polling.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 4f;

            // Wait for zone/world to be loaded before reading files.
            if (Minimap.instance == null || Player.m_localPlayer == null || ZNet.instance == null) return;

            // A different world name (or none) starts the pins over.
            string currentWorld = (ZNet.World != null) ? ZNet.World.m_worldName : null;
            // Worlds are told apart by name only; a null name after leaving also triggers a reset.
            if (currentWorld != _loadedWorld)
            {
                ResetSession();
                _loadedWorld = currentWorld;
            }

            EnsurePins();
        }

        /// <summary>
        /// Called on world exit — clears all state so the next world starts clean.
        /// </summary>
        public static void ResetSession()
        {
            // Remove registered pins from minimap before clearing refs.
            if (Minimap.instance != null)
            {
                // Only pins this class added are removed; the player's own pins are never touched.
                foreach (Minimap.PinData p in _registeredPins)
                {
                    try { Minimap.instance.RemovePin(p); }
                    catch { /* pin may already be gone */ }
                }
            }
            _registeredPins.Clear();
            _pinnedKeys.Clear();
            _loadedWorld = null;
            // Resetting the timer makes the next Tick work at once.
            _nextCheck = 0f;
        }

        /// <summary>Add pins from sites.json (BetterContinents) + zones (fallback).</summary>
        private static void EnsurePins()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;

            // ---- source 1: sites.json (BetterContinents) ----
            DiscoverFromSitesJson(map);

            // ---- source 2: ZoneSystem.m_locationInstances (fallback) ----
            DiscoverFromLocations(map);
        }

        private static void DiscoverFromSitesJson(Minimap map)
        {
            string path = FindSitesJsonPath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            try
            {
                JObject root = JObject.Parse(File.ReadAllText(path));
                // A missing or non-array "pins" entry is not an error; the file is skipped
                // silently.
                JArray pins = root["pins"] as JArray;
                if (pins == null) return;

                foreach (JToken token in pins)
                {
                    JObject pin = token as JObject;
                    if (pin == null) continue;

                    // Pins are matched on their kind, ignoring case; everything else in the file
                    // is left alone.
                    string kind = (string)pin["kind"] ?? "";
                    if (!string.Equals(kind, "Moongate", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string name = (string)pin.GetValue("name", StringComparison.OrdinalIgnoreCase) ?? "";
                    if (string.IsNullOrEmpty(name)) name = "Moongate";

                    // Coordinates are parsed with the invariant culture, so a comma-decimal system
                    // locale still reads "12.5"; values that do not parse skip the pin.
                    if (float.TryParse((string)pin["worldX"], NumberStyles.Float, CultureInfo.InvariantCulture, out float worldX) &&
                        float.TryParse((string)pin["worldZ"], NumberStyles.Float, CultureInfo.InvariantCulture, out float worldZ))
                    {
                        float altitude = 0f;
                        if (float.TryParse((string)pin["aboveWaterM"], NumberStyles.Float, CultureInfo.InvariantCulture, out float aboveWater))
                            altitude = aboveWater;

                        // Y comes from the height above water, when given.
                        AddMoongatePin(map, name, new Vector3(worldX, altitude, worldZ));
                    }
                }
            }
            catch (Exception e)
            {
                // A bad file is logged on every poll, every 4 s, while it stays unreadable.
                Plugin.Log.LogWarning("[moongates] could not read " + path + ": " + e.Message);
            }
        }

        // Fallback: discover moongate location instances directly from ZoneSystem,
        // matching on the location prefab name.
        private static void DiscoverFromLocations(Minimap map)
        {
            if (ZoneSystem.instance == null) return;

            Dictionary<Vector2s, ZoneSystem.LocationInstance> instances = ZoneSystem.instance.m_locationInstances;
            if (instances == null) return;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in instances)
            {
                ZoneSystem.LocationInstance inst = kv.Value;
                if (inst.m_location == null) continue;

                string prefabName = inst.m_location.m_prefabName ?? "";

                // The named moongate location, or any prefab with "moongate" in its name.
                if (string.Equals(prefabName, MoongateLocationName, StringComparison.OrdinalIgnoreCase) ||
                    prefabName.IndexOf("moongate", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Every location pin shares one name, so two gates are only told apart by
                    // their 15 m cell.
                    string name = "Moongate";

                    // m_position is the location instance's own position.
                    AddMoongatePin(map, name, inst.m_position);
                }
            }
        }

        /// <summary>
        /// Adds a Moongate pin once per name and 15 m cell. If a similar pin already exists
        /// at this position, it is skipped.
        /// </summary>
        private static void AddMoongatePin(Minimap map, string name, Vector3 pos)
        {
            // Positions are bucketed into 15 m cells, so 7 m and 22 m in x give keys 0 and 1;
            // gates close together across a cell edge can still be pinned twice.
            string key = name + "_" + Mathf.RoundToInt(pos.x / 15f) + "_" + Mathf.RoundToInt(pos.z / 15f);
            // Keys ignore case, so "Moongate" and "moongate" at one spot count as one pin.
            if (_pinnedKeys.Contains(key)) return;

            // If a similar pin already exists at this position, skip entirely.
            if (map.HaveSimilarPin(pos, Minimap.PinType.Icon3, name, false))
            {
                // An existing similar pin is recorded too, so it is not checked again on the next
                // poll, and it is never removed on reset.
                _pinnedKeys.Add(key);
                return;
            }

            // The pin is not saved, so it does not outlive the session.
            Minimap.PinData pin = map.AddPin(pos, Minimap.PinType.Icon3, name, false, false);

            if (pin != null)
            {
                _registeredPins.Add(pin);
                _pinnedKeys.Add(key);
                Plugin.Log.LogInfo(string.Format("[moongates] added pin '{0}' at ({1:0}, {2:0}) to map and minimap.", name, pos.x, pos.z));
            }
        }

        /// <summary>
        /// Locate sites.json: world save dir first, then BetterContinents config dir.
        /// </summary>
        private static string FindSitesJsonPath()
        {
            // Priority 1: active world save directory
            if (ZNet.World != null)
            {
                // The world's own save directory wins over the shared BetterContinents directory.
                string worldDir = ZNet.World.GetSaveDirectory(ZNet.World.m_fileSource);
                if (!string.IsNullOrEmpty(worldDir))
                {
                    string candidate = Path.Combine(worldDir, SitesFileName);
                    if (File.Exists(candidate))
                        return candidate;
                }
            }

            // Priority 2: BetterContinents.Directory from BepInEx config
            string bcDir = BetterContinentsDirectory();
            if (!string.IsNullOrEmpty(bcDir))
            {
                string candidate = Path.Combine(bcDir, SitesFileName);
                if (File.Exists(candidate))
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Read BetterContinents.Directory from the BepInEx config file.
        /// </summary>
        private static string BetterContinentsDirectory()
        {
            try
            {
                // The config is read as plain text to avoid depending on BetterContinents being
                // loaded.
                string configPath = Path.Combine(BepInEx.Paths.ConfigPath, "BetterContinents.cfg");
                if (!File.Exists(configPath)) return null;

                foreach (string rawLine in File.ReadAllLines(configPath))
                {
                    string line = rawLine.Trim();
                    // The prefix test also matches keys like "DirectoryX"; the exact key check
                    // below rejects those.
                    if (line.StartsWith("Directory", StringComparison.Ordinal))
                    {
                        int eq = line.IndexOf('=');
                        if (eq >= 0 && line.Substring(0, eq).Trim() == "Directory")
                        {
                            string value = line.Substring(eq + 1).Trim();
                            // Return as-is; callers combine it with Path.Combine.
                            return value.Length > 0 && Directory.Exists(value) ? value : null;
                        }
                    }
                }
            }
            catch { /* BetterContinents not installed or not configured */ }
            return null;
        }

        private static readonly List<Minimap.PinData> _registeredPins = new List<Minimap.PinData>();
        /// <summary>
        /// Keys compare without regard to case, to match how names are matched above.
        /// </summary>
        private static readonly HashSet<string> _pinnedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
