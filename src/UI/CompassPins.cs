/*
 * Builds the compass markers from the minimap's pin list at most ten times a second, reading the
 * pin fields by reflection. Refresh takes the viewer's position, throttles itself, looks the
 * fields up once through Resolve, and filters each pin by config, the map's type filters,
 * shared-data fade and distance. It then keeps the nearest pins up to the configured cap. The
 * result stays in the shared Marks list until the next refresh replaces it. If the pin field
 * cannot be found, the marks stay empty for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using VelriRen.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.UI
{
    // The markers on the compass: map pins and the players around you.
    //
    // The work is done at 0.1s intervals rather than per anchor per frame: an anchor is
    // asked for every frame, and copying a few hundred pins that often would be silly.
    internal static class CompassPins
    {
        const float RefreshInterval = 0.1f;
        const float CheckedFade = 0.45f;
        const float MinDistance = 0.5f;

        /// <summary>
        /// Unscaled time of the next allowed refresh, so pausing or slowing game time does not stop
        /// updates.
        /// </summary>
        static float _nextRefresh;

        static FieldInfo _pinsField;
        static FieldInfo _visibleField;
        static FieldInfo _sharedFadeField;
        /// <summary>
        /// _resolved makes the lookup run once; _broken, set only when m_pins is missing, makes
        /// every later Refresh return with an empty list.
        /// </summary>
        static bool _resolved;
        static bool _broken;

        static readonly List<Mark> _marks = new List<Mark>();
        /// <summary>
        /// Reused across refreshes; holds every pin that passed the filters before sorting and
        /// capping.
        /// </summary>
        static readonly List<Mark> _scratch = new List<Mark>();
        static readonly Comparison<Mark> ByDistance = (a, b) => a.Distance.CompareTo(b.Distance);

        internal struct Mark
        {
            /// <summary>
            /// Degrees clockwise from +z, from 0 up to but not including 360.
            /// </summary>
            public float Bearing;
            public float Distance;
            public Sprite Icon;
            public string Label;
            public Color Tint;
            public bool Player;
        }

        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.CompassPins");

        public static IList<Mark> Marks => _marks;

        public static void Refresh(Vector3 origin)
        {
            // Calls inside the interval return before clearing, so the previous marks stay in
            // place.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;

            // Cleared before every early return below, so a disabled feature, a missing map or a
            // broken lookup leaves the compass empty rather than stale.
            _marks.Clear();
            if (_broken) return;

            var wantPins = ConfigManager.hudCompassPins != null && ConfigManager.hudCompassPins.Value;
            var wantPlayers = ConfigManager.hudCompassPlayers != null && ConfigManager.hudCompassPlayers.Value;
            if (!wantPins && !wantPlayers) return;

            var map = Minimap.instance;
            if (map == null) return;   // not in a world yet - nothing to read

            Resolve();
            if (_broken) return;

            var pins = _pinsField.GetValue(map) as List<Minimap.PinData>;
            if (pins == null) return;

            var visible = _visibleField != null ? _visibleField.GetValue(map) as bool[] : null;
            // With no fade field the fade is 0, which drops every shared pin at the check below.
            // The shared tint's alpha is 0.8 times fade, so fade 0.5 gives 0.4.
            var fade = _sharedFadeField != null ? (float) _sharedFadeField.GetValue(map) : 0f;
            var shared = new Color(0.7f, 0.7f, 0.7f, 0.8f * fade);
            // A range of 0 or less means no distance limit.
            var range = ConfigManager.hudCompassPinRange != null ? ConfigManager.hudCompassPinRange.Value : 0f;

            _scratch.Clear();
            for (int i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];

                if (pin == null || pin.m_shouldDelete) continue;

                var isPlayer = pin.m_type == Minimap.PinType.Player;
                if (isPlayer ? !wantPlayers : !wantPins) continue;

                // The same filters the map itself applies. A pin type hidden there is
                // hidden on the compass too.
                var type = (int) pin.m_type;
                // Types outside the array's bounds are let through rather than indexed.
                if (visible != null && type >= 0 && type < visible.Length && !visible[type]) continue;

                // A nonzero owner marks a pin that came from shared map data.
                var shareType = pin.m_ownerID != 0;
                if (shareType && fade <= 0f) continue;

                float dx = pin.m_pos.x - origin.x, dz = pin.m_pos.z - origin.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Very near points are skipped because their bearing swings with tiny movements.
                if (dist < MinDistance) continue;
                if (range > 0f && dist > range) continue;

                // Atan2 of x over z measures clockwise from +z. With dz 0, dx 10 gives 90, and dx
                // -10 gives -90, which becomes 270.
                float bearing = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                if (bearing < 0f) bearing += 360f;

                var tint = shareType ? shared : Color.white;
                // A checked non-shared pin drops from alpha 1 to 0.45.
                if (pin.m_checked) tint.a *= CheckedFade;   // Valheim's own "this one is done" treatment

                _scratch.Add(new Mark
                {
                    Bearing = bearing,
                    Distance = dist,
                    Icon = pin.m_icon,
                    Label = LabelFor(pin),
                    Tint = tint,
                    Player = isPlayer
                });
            }
            // Nearest pins are kept when the cap is hit.
            _scratch.Sort(ByDistance);
            int limit = ConfigManager.hudCompassPinLimit != null ? ConfigManager.hudCompassPinLimit.Value : 24;
            // Copies the nearest limit entries in reverse, so _marks runs farthest-first and ends
            // with the nearest. With limit 24 and 30 candidates, indices 23 down to 0 are added. A
            // limit of 0 or less adds nothing.
            for (int i = Mathf.Min(limit, _scratch.Count) - 1; i >= 0; i--) _marks.Add(_scratch[i]);
        }

        static void Resolve()
        {
            if (_resolved) return;
            // Set before the lookups so a failed lookup is not retried on every refresh.
            _resolved = true;

            _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            _visibleField = AccessTools.Field(typeof(Minimap), "m_visibleIconTypes");
            _sharedFadeField = AccessTools.Field(typeof(Minimap), "m_sharedMapDataFade");

            if (_pinsField == null)
            {
                _broken = true;
                Log.LogWarning("FEATURE-HEALTH: Minimap.m_pins was not found, so map pins and players cannot be read. " +
                               "The compass still works; the pin marks are off for this session.");
                return;
            }
            if (_visibleField == null)
                Log.LogWarning("Minimap.m_visibleIconTypes was not found - the map's pin-type filters will not be " +
                               "mirrored on the compass, so a type hidden on the map still shows here.");
            // Refresh casts this value to float, so a field of any other type is dropped here
            // instead.
            if (_sharedFadeField != null && _sharedFadeField.FieldType != typeof(float))
                _sharedFadeField = null;    // shape check - better no fade than a misread
        }

        static string LabelFor(Minimap.PinData p)
        {
            // A named pin keeps its own name; otherwise its type picks a generic label.
            if (!string.IsNullOrEmpty(p.m_name)) return p.m_name;
            switch (p.m_type)
            {
                case Minimap.PinType.Death: return "Death";
                case Minimap.PinType.Bed: return "Home";
                case Minimap.PinType.Boss: return "Boss";
                case Minimap.PinType.Shout: return "Shout";
                case Minimap.PinType.Ping: return "Ping";
                case Minimap.PinType.RandomEvent: return "Event";
                case Minimap.PinType.Player: return "Player";
                default: return "Pin";
            }
        }

        public static string DistanceText(float metres)
        {
            // Below a kilometre the value rounds to whole metres, so 999.6 shows as 1000m. From
            // 1000 up it shows one decimal in kilometres, so 1540 gives 1.5km.
            if (metres < 1000f) return Mathf.RoundToInt(metres) + "m";
            return (metres / 1000f).ToString("0.0") + "km";
        }
    }
}
