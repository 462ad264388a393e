/*
 * Draws four movable HUD widgets each frame and lets the player move and rescale them with the
 * mouse. Draw is the single entry point: it checks the player, the HUD and the toggles, then calls
 * each enabled widget's draw method. Each of those measures its content at the current scale,
 * places itself with WidgetRect from saved screen fractions, passes the rectangle through
 * HandleInput, frames it with DrawShell and paints its content. Drag and resize state sits in
 * shared static fields keyed by widget id, so only one widget moves or resizes at a time, and
 * config is written only on mouse release. Scaled GUIStyle copies are cached and rebuilt only when
 * their source style or the scale changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelriRen.Configuration;
using BepInEx.Configuration;
using BepInEx.Logging;
using SharedUI;
using UnityEngine;

namespace VelriRen.UI
{
    /// <summary>
    /// The always-on HUD strip: a clock panel (local, Eastern and game time), a weight gauge, a compass tape and a
    /// pinned-quest tracker. Each widget is toggle-gated, can be dragged and resized while the cursor is visible,
    /// and saves its anchor position and scale to its config entries.
    /// </summary>
    internal static class HudWidgets
    {
        /// <summary>
        /// Receives the exception text when Draw's catch block swallows a failure, so a broken
        /// widget shows up here and not as a crash.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.HudWidgets");

        // Live ad-hoc resize factor; persisted as a normal scale setting only on release.
        private static float _liveScale = 1f;
        /// <summary>
        /// Parallel to ClockValues: index i pairs a row label with its value, so both arrays must
        /// keep the same order and length of three.
        /// </summary>
        private static readonly string[] ClockLabels = { "Local", "Server", "Game" };
        /// <summary>
        /// Refilled on every DrawClock call and reused, so no new array is made per frame.
        /// </summary>
        private static readonly string[] ClockValues = new string[3];
        // Compass cardinal/ordinal letters, starting due North.
        private static readonly string[] CardinalNames = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        // Cached scaled copies of the shared label/value styles (resolution-independent).
        private static float _keyScale = float.NaN;
        private static float _valueScale = float.NaN;
        // Quest tracker: sample content for the layout-edit window (below).
        private static readonly List<Quests.TrackerBlock> PreviewBlocks = MakePreview();
        // Cached scaled copies of the quest tracker styles.
        private static float _qScale = float.NaN;
        /// <summary>
        /// Shared by the dot and the text of a finished objective in the quest tracker.
        /// </summary>
        private static readonly Color DoneGreen = new Color(0.53f, 0.82f, 0.47f, 1f);

        /// <summary>Stable layout identifier of the HUD clock.</summary>
        public const int ClockId = 1;

        /// <summary>Stable layout identifier of the HUD weight readout.</summary>
        public const int WeightId = 2;

        /// <summary>Stable layout identifier of the HUD compass.</summary>
        public const int CompassId = 3;

        /// <summary>Stable layout identifier of the HUD quest tracker.</summary>
        public const int QuestTrackerId = 4;

        // Independent sizing for each HUD strip: 50% compact .. 300% building-scale.
        /// <summary>Lower bound of the per-widget HUD scale.</summary>
        public const float MinScale = 0.5f;
        /// <summary>Upper bound of the per-widget HUD scale.</summary>
        public const float MaxScale = 3f;

        /// <summary>
        /// Id of the widget being dragged, or 0 when none is; this is why every widget id starts at
        /// 1.
        /// </summary>
        private static int _dragging;
        /// <summary>
        /// Id of the widget being resized, or 0; MouseDown only starts a drag or resize when both
        /// this and _dragging are 0.
        /// </summary>
        private static int _resizing;
        /// <summary>
        /// Mouse position minus the widget's top-left at the press, so the widget keeps the same
        /// grab point and does not jump under the cursor.
        /// </summary>
        private static Vector2 _dragOffset;
        /// <summary>
        /// Screen position of the dragged widget; it overrides the config-derived rectangle until
        /// release, because config is only saved on MouseUp.
        /// </summary>
        private static Vector2 _dragPos;
        private static float _resizeStartScale;
        private static float _resizeStartX;
        /// <summary>
        /// Width of the widget at scale 1, captured at the press; horizontal mouse travel divided
        /// by it gives the scale change.
        /// </summary>
        private static float _resizeNaturalWidth;
        private static TimeZoneInfo _eastern;
        /// <summary>
        /// Set even when both time zone lookups fail, so a failed lookup is not retried every frame
        /// and the fixed offset is used.
        /// </summary>
        private static bool _easternLookedUp;

        // Compass: degrees shown either side of the heading, and how close a mark must be to get the centre label.
        private const float CompassHalfSweep = 90f;
        private const float LabelWindow = 12f;

        // Cached centred style copies, rebuilt only when their source style changes.
        private static GUIStyle _centred;
        /// <summary>
        /// Compared by reference with the incoming style; a different source object causes the
        /// centred copy to be rebuilt.
        /// </summary>
        private static GUIStyle _centredSource;
        private static GUIStyle _centredKey;
        private static GUIStyle _centredKeySource;

        private static GUIStyle _key;
        private static GUIStyle _keySource;
        private static GUIStyle _value;
        private static GUIStyle _valueSource;
        private static GUIStyle _qHead;
        private static GUIStyle _qLine;
        private static GUIStyle _qDone;
        private static GUIStyle _qCount;
        private static GUIStyle _qStatus;
        private static GUIStyle _qReady;
        private static GUIStyle _qSource;

        /// <summary>
        /// Draws the enabled HUD widgets and handles their drag/resize input, the snap guides and the
        /// first-draw layout defaults.
        /// </summary>
        public static void Draw()
        {
            try
            {
                // Runs before any early return, so it happens every frame; DrawShell later adds
                // each drawn widget's rectangle with RegisterWidgetRect.
                Layout.LayoutSnap.BeginWidgetRects();
                // Nothing is painted before the player is in the world.
                if (!SessionState.PlayerReady) return;
                // Nothing is drawn while there is no HUD instance or the user has hidden the HUD.
                if (Hud.instance == null || Hud.IsUserHidden()) return;
                // A config entry that is null counts as switched off, here and for the other three
                // toggles.
                bool clock = ConfigManager.hudClock != null && ConfigManager.hudClock.Value;
                bool weight = ConfigManager.hudWeight != null && ConfigManager.hudWeight.Value;
                bool compass = ConfigManager.hudCompass != null && ConfigManager.hudCompass.Value;
                bool tracker = ConfigManager.hudQuestTracker != null && ConfigManager.hudQuestTracker.Value;
                if (!clock && !weight && !compass && !tracker) return;

                // Only reached when at least one widget is enabled, and it runs before any widget
                // measures text with the theme styles.
                ConfigManager.ApplyTheme();

                // Declaration order: the clock, then the weight gauge, then the compass, then the quest tracker.
                if (clock) DrawClock();
                if (weight) DrawWeight();
                if (compass) DrawCompass();
                if (tracker) DrawQuestTracker();
                // Runs after every enabled widget has had its chance to report its measured size
                // through LayoutDefaults.Measured.
                Layout.LayoutDefaults.ApplyIfDue();
                // Guides are painted only during a drag, and after all widgets so they lie on top
                // of them.
                if (_dragging != 0) Layout.LayoutSnap.DrawGuides();
            }
            catch (Exception ex)
            {
                // Fail safe: a HUD widget must never take down the caller's screen.
                Log.LogError($"{nameof(Draw)} failed (non-fatal, HUD widgets hidden this frame). Reason: {ex}");
            }
        }

        private static void DrawClock()
        {
            // While this widget is being resized, ScaleOf returns the live drag scale, so the
            // clock grows and shrinks under the mouse before anything is saved.
            float scale = ScaleOf(ClockId, ConfigManager.hudClockScale);
            GUIStyle labelStyle = KeyStyle(scale);
            GUIStyle valueStyle = ValueStyle(scale);

            // Local wall-clock time in the system's short format.
            ClockValues[0] = DateTime.Now.ToShortTimeString();
            // The suffix is appended as is, whichever path EasternNow takes.
            ClockValues[1] = EasternNow().ToString("HH:mm") + " EST";
            ClockValues[2] = GameTimeText();

            float pad = Px(2f, scale), gap = Px(10f, scale);
            float labelW = 0, valueW = 0, rowH = 0;
            // Finds the widest label, the widest value and the tallest row over all three rows, so
            // both columns line up and every row has the same height.
            for (int i = 0; i < 3; i++)
            {
                Vector2 l = labelStyle.CalcSize(new GUIContent(ClockLabels[i]));
                Vector2 v = valueStyle.CalcSize(new GUIContent(ClockValues[i]));
                labelW = Mathf.Max(labelW, l.x);
                valueW = Mathf.Max(valueW, v.x);
                rowH = Mathf.Max(rowH, Mathf.Max(l.y, v.y));
            }
            // A little breathing room between rows.
            rowH += Px(3f, scale);
            // Example: if Px gives pad 2 and gap 10, with labelW 40 and valueW 90 the width is 2*2
            // + 40 + 10 + 90 = 144.
            float w = pad * 2 + labelW + gap + valueW;
            float h = pad * 2 + rowH * 3;
            Layout.LayoutDefaults.Measured(ClockId, w, h);
            Rect r = WidgetRect(ClockId, ConfigManager.hudClockX, ConfigManager.hudClockY, w, h);
            // The last argument is the width at scale 1; the 0.01 floor keeps the division finite
            // if the scale were ever zero.
            HandleInput(ClockId, ref r, ConfigManager.hudClockX, ConfigManager.hudClockY, ConfigManager.hudClockScale, w / Mathf.Max(0.01f, scale));
            // The shell is drawn first, so the text rows paint over its outline.
            DrawShell(r, scale);
            float x = r.x + pad, y = r.y + pad;
            for (int i = 0; i < 3; i++)
            {
                GiltFrameTheme.DrawShadowed(new Rect(x, y, labelW, rowH), ClockLabels[i], labelStyle);
                GiltFrameTheme.DrawShadowed(new Rect(x + labelW + gap, y, valueW, rowH), ClockValues[i], valueStyle);
                y += rowH;
            }
        }

        /// <summary>
        /// The day fraction is clamped to 0..1 and turned into minutes of a 24-hour day; for
        /// example 0.75 gives 1080 minutes, shown as 18:00.
        /// </summary>
        private static string GameTimeText()
        {
            // Without an environment manager the game time is shown as a single dash.
            if (EnvMan.instance == null) return "-";
            int minutes = Mathf.FloorToInt(Mathf.Clamp01(EnvMan.instance.GetDayFraction()) * 24f * 60f);
            return $"Day {EnvMan.instance.GetDay()} · {minutes / 60:00}:{minutes % 60:00}";
        }

        /// <summary>
        /// Returns the current Eastern time, looking the zone up once and caching the result for
        /// later calls.
        /// </summary>
        private static DateTime EasternNow()
        {
            if (!_easternLookedUp)
            {
                _easternLookedUp = true;
                // Tries the Windows zone id first and the IANA id second, because the two
                // platforms name the zone differently.
                try { _eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
                catch { try { _eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); } catch { _eastern = null; } }
            }
            // If neither id resolved, a fixed UTC-5 offset is used instead of a zone conversion.
            return _eastern == null ? DateTime.UtcNow.AddHours(-5) : TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _eastern);
        }

        /// <summary>
        /// Draws the carry-weight readout as a compact gold label plus a "used / max" value over a fill bar.
        /// </summary>
        private static void DrawWeight()
        {
            Player player = Player.m_localPlayer;
            // With no local player the gauge neither draws nor reports a measured size this frame.
            if (player == null) return;

            float scale = ScaleOf(WeightId, ConfigManager.hudWeightScale);
            GUIStyle labelStyle = KeyStyle(scale);
            GUIStyle valueStyle = ValueStyle(scale);
            // Rounded up, so a load of 12.1 shows as 13; the maximum is rounded up the same way.
            int current = Mathf.CeilToInt(player.GetInventory().GetTotalWeight());
            int max = Mathf.CeilToInt(player.GetMaxCarryWeight());
            // Only strictly over the limit counts, so being exactly at max is not flagged.
            bool over = current > max;
            string text = current + "/" + max;

            float pad = Px(2f, scale), gap = Px(10f, scale);
            float barH = Px(7f, scale);
            Vector2 labelSize = labelStyle.CalcSize(new GUIContent("Weight"));
            Vector2 valueSize = valueStyle.CalcSize(new GUIContent(text));
            float rowH = Mathf.Max(labelSize.y, valueSize.y);
            float w = pad * 2 + labelSize.x + gap + valueSize.x;
            float h = pad * 2 + rowH + barH + Px(3f, scale);
            Layout.LayoutDefaults.Measured(WeightId, w, h);
            Rect r = WidgetRect(WeightId, ConfigManager.hudWeightX, ConfigManager.hudWeightY, w, h);
            HandleInput(WeightId, ref r, ConfigManager.hudWeightX, ConfigManager.hudWeightY, ConfigManager.hudWeightScale, w / Mathf.Max(0.01f, scale));
            DrawShell(r, scale);
            float x = r.x + pad, y = r.y + pad;
            float innerW = r.width - pad * 2;
            GiltFrameTheme.DrawShadowed(new Rect(x, y, labelSize.x, rowH), "Weight", labelStyle);
            // When over the limit, Sin(time*10) is positive about half of each cycle of roughly
            // 0.63 seconds, so only the current figure blinks red.
            string drawn = over && Mathf.Sin(Time.time * 10f) > 0f ? "<color=red>" + current + "</color>/" + max : text;
            // The value rectangle runs from after the label and gap to the right padding, so it
            // takes up any extra width.
            Rect valueR = new Rect(x + labelSize.x + gap, y, r.width - pad - (x + labelSize.x + gap - r.x), rowH);
            // The strings match exactly when no red tag was added, so the normal shadowed draw is
            // used then.
            if (drawn == text) GiltFrameTheme.DrawShadowed(valueR, text, valueStyle);
            else
            {
                // The blink toggles a <color> tag, so the shadow is drawn by hand: a dim copy
                // offset down-right, then the coloured value on top.
                Color was = valueStyle.normal.textColor;
                // The value style is the shared cached copy, so its colour is changed only for the
                // shadow and restored straight after.
                valueStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
                GUI.Label(new Rect(valueR.x + 1.5f, valueR.y + 1.5f, valueR.width, valueR.height), text, valueStyle);
                valueStyle.normal.textColor = was;
                GUI.Label(valueR, drawn, valueStyle);
            }
            y += rowH + Px(3f, scale);
            Rect track = new Rect(x, y, innerW, barH);
            GiltFrameTheme.DrawInset(track);
            // Example: 150/300 fills half the bar; overloads cap at full, and a max of 0 gives an
            // empty bar so nothing is divided by zero.
            float fill = max > 0 ? Mathf.Clamp01((float)current / max) : 0f;
            if (fill > 0f)
            {
                Color fillColor = over ? new Color(0.85f, 0.25f, 0.2f, 0.95f) : GiltFrameTheme.Gold;
                // The fill sits 1 pixel inside the inset track on every side.
                GiltFrameTheme.DrawFill(new Rect(track.x + 1f, track.y + 1f, (track.width - 2f) * fill, track.height - 2f), fillColor);
            }
        }

        /// <summary>
        /// Draws the heading readout above a sliding compass tape, with map and player marks in a pin band
        /// and, optionally, a label naming the mark nearest the heading.
        /// </summary>
        private static void DrawCompass()
        {
            float scale = ScaleOf(CompassId, ConfigManager.hudCompassScale);
            GUIStyle keyStyle = KeyStyle(scale);
            GUIStyle valueStyle = ValueStyle(scale);
            float heading = CurrentHeading();
            // Rounding comes before the modulo, so 359.6 degrees becomes 360 and then shows as 000
            // with N.
            string headingText = $"{Mathf.RoundToInt(heading) % 360:000}° {NearestCardinal(heading)}";
            bool marks = MarksWanted;
            bool pinLabel = marks && ConfigManager.hudCompassPinLabel != null && ConfigManager.hudCompassPinLabel.Value;

            float pad = Px(2f, scale);
            float tapeW = Px(230f, scale);
            // The pin band exists only when marks are wanted; its height follows the pin size
            // setting as well as the widget scale.
            float pinBand = marks ? Px(18f * PinIconScale, scale) : 0f;
            float tapeH = Px(22f, scale) + pinBand;
            Vector2 headingSize = valueStyle.CalcSize(new GUIContent(headingText));
            float headingH = headingSize.y;
            // The text "Ag" is measured to get a line height that covers both ascenders and
            // descenders.
            float labelH = pinLabel ? keyStyle.CalcSize(new GUIContent("Ag")).y : 0f;
            float labelGap = pinLabel ? Px(3f, scale) : 0f;
            // The widget is as wide as the tape or the heading text, whichever is wider.
            float w = pad * 2 + Mathf.Max(tapeW, headingSize.x);
            float h = pad * 2 + headingH + Px(4f, scale) + tapeH + labelGap + labelH;
            Layout.LayoutDefaults.Measured(CompassId, w, h);
            Rect r = WidgetRect(CompassId, ConfigManager.hudCompassX, ConfigManager.hudCompassY, w, h);
            HandleInput(CompassId, ref r, ConfigManager.hudCompassX, ConfigManager.hudCompassY, ConfigManager.hudCompassScale, w / Mathf.Max(0.01f, scale));
            DrawShell(r, scale);

            Rect headingR = new Rect(r.x + pad, r.y + pad, r.width - pad * 2, headingH);
            GiltFrameTheme.DrawShadowed(headingR, headingText, CentredValue(valueStyle));
            Rect tape = new Rect(r.x + pad, headingR.yMax + Px(4f, scale), r.width - pad * 2, tapeH);
            GiltFrameTheme.DrawInset(tape);
            if (marks)
            {
                // Distances and bearings are measured from the player, then the camera, then the
                // world origin.
                Vector3 origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
                    : GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
                // Refreshed before the tape is drawn, because DrawPinMarks and DrawCentreLabel
                // both read CompassPins.Marks.
                CompassPins.Refresh(origin);
            }
            DrawCompassTape(tape, heading, scale, keyStyle, pinBand);
            // Centre caret.
            GiltFrameTheme.DrawFill(new Rect(tape.center.x - 1f, tape.y + 1f, 2f, tape.height - 2f), GiltFrameTheme.GoldBright);
            // The label row exists only when the pin label option is on and marks are shown.
            if (pinLabel) DrawCentreLabel(new Rect(r.x + pad, tape.yMax + labelGap, r.width - pad * 2, labelH), heading, keyStyle);
        }

        /// <summary>The pin icon edge as a multiple of the compass scale, default 100%.</summary>
        private static float PinIconScale => ConfigManager.hudCompassPinSize != null ? Mathf.Clamp(ConfigManager.hudCompassPinSize.Value, 0.4f, 2f) : 1f;
        /// <summary>
        /// True when pins or players are switched on; a null entry counts as off.
        /// </summary>
        private static bool MarksWanted => (ConfigManager.hudCompassPins != null && ConfigManager.hudCompassPins.Value) || (ConfigManager.hudCompassPlayers != null && ConfigManager.hudCompassPlayers.Value);

        /// <summary>Names the mark nearest the heading (within <see cref="LabelWindow"/> degrees) together with its distance.</summary>
        private static void DrawCentreLabel(Rect where, float heading, GUIStyle key)
        {
            // Linear scan for the mark with the smallest absolute bearing difference from the
            // heading.
            IList<CompassPins.Mark> marks = CompassPins.Marks;
            // Starting the best distance at LabelWindow means only marks within 12 degrees can
            // win. Marks at 5 and 10 degrees off give the 5-degree one.
            int nearest = -1; float along = LabelWindow;
            for (int i = 0; i < marks.Count; i++)
            {
                float delta = Mathf.Abs(Mathf.DeltaAngle(heading, marks[i].Bearing));
                // Equal differences do not skip, so on a tie the later mark in the list wins.
                if (delta > along) continue;
                along = delta; nearest = i;
            }
            // No mark inside the window leaves the label row empty.
            if (nearest < 0) return;
            CompassPins.Mark m = marks[nearest];
            GiltFrameTheme.DrawShadowed(where, m.Label + "  " + CompassPins.DistanceText(m.Distance), CentredKey(key));
        }

        /// <summary>The tape itself: ticks and cardinal letters sliding past the centre, then the pin band's marks.</summary>
        private static void DrawCompassTape(Rect tape, float heading, float scale, GUIStyle key, float pinBand)
        {
            // From here on coordinates are relative to the tape and anything outside it is
            // clipped; the finally block keeps BeginGroup and EndGroup paired even if drawing
            // throws.
            GUI.BeginGroup(tape);
            try
            {
                // The tape always shows 180 degrees; a 230-pixel tape gives about 1.28 pixels per
                // degree.
                float pxPerDeg = tape.width / (CompassHalfSweep * 2f);
                float half = tape.width * 0.5f;
                // Letters and ticks sit in the band below the pin band, which takes the top
                // pinBand pixels.
                float top = pinBand, bandH = tape.height - pinBand;
                // A tick every 15 degrees; every third one is a cardinal/ordinal letter.
                int first = Mathf.CeilToInt((heading - CompassHalfSweep) / 15f);
                int last = Mathf.FloorToInt((heading + CompassHalfSweep) / 15f);
                for (int deg = first; deg <= last; deg++)
                {
                    float bearing = deg * 15f;
                    // Bearings are not wrapped to 0..360; the tick range is centred on the
                    // heading, so the plain difference places each tick.
                    float x = half + (bearing - heading) * pxPerDeg;
                    // Positive modulo so negative indices still work: -3 gives 0 (a letter), -1
                    // gives 2 (a tick).
                    if ((deg % 3 + 3) % 3 == 0)
                    {
                        // Maps tick index to a letter index that wraps: deg -3 is -45 degrees, and
                        // -1 % 8 plus 8 gives 7, which is NW.
                        int card = (deg / 3 % 8 + 8) % 8;
                        string card8 = CardinalNames[card];
                        Vector2 labelSize = key.CalcSize(new GUIContent(card8));
                        Rect label = new Rect(x - labelSize.x * 0.5f, top + (bandH - labelSize.y) * 0.5f, labelSize.x, labelSize.y);
                        Color was = key.normal.textColor;
                        // North is shown in bright gold and the rest in parchment; the shared key
                        // style's colour is restored after each letter.
                        key.normal.textColor = card == 0 ? GiltFrameTheme.GoldBright : GiltFrameTheme.Parchment;
                        GUI.Label(label, card8, key);
                        key.normal.textColor = was;
                    }
                    else
                    {
                        // Minor ticks are 28% of the band's height, at least 2 pixels, and stand
                        // on the bottom edge of the tape.
                        float tick = Mathf.Max(2f, bandH * 0.28f);
                        GiltFrameTheme.DrawFill(new Rect(x - 0.5f, tape.height - tick - 2f, 1f, tick),
                            new Color(GiltFrameTheme.Gold.r, GiltFrameTheme.Gold.g, GiltFrameTheme.Gold.b, 0.55f));
                    }
                }
                if (pinBand > 0f) DrawPinMarks(heading, pxPerDeg, half, pinBand);
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>Icons across the pin band at their bearing, tinted per mark.</summary>
        private static void DrawPinMarks(float heading, float pxPerDegree, float half, float pinBand)
        {
            IList<CompassPins.Mark> marks = CompassPins.Marks;
            if (marks.Count == 0) return;
            // The icon edge fills the pin band less 2 pixels, with a floor of 6 pixels.
            float edge = Mathf.Max(6f, pinBand - 2f);
            // GUI.color is global; it is restored in finally so the tint does not leak into later
            // drawing.
            Color was = GUI.color;
            try
            {
                for (int i = 0; i < marks.Count; i++)
                {
                    CompassPins.Mark m = marks[i];
                    // Signed shortest difference in the range -180..180, so a mark at 350 seen
                    // from heading 10 is -20 degrees.
                    float off = Mathf.DeltaAngle(heading, m.Bearing);
                    // Five extra degrees let a mark just past the edge show in part, the group
                    // clipping the rest.
                    if (Mathf.Abs(off) > CompassHalfSweep + 5f) continue;
                    float x = half + off * pxPerDegree;
                    // The icon is centred both across its bearing and within the pin band, moved
                    // down by 1 pixel.
                    Rect at = new Rect(x - edge * 0.5f, (pinBand - edge) * 0.5f + 1f, edge, edge);
                    if (m.Icon != null)
                    {
                        // Icons are tinted through GUI.color, which DrawSprite's texture draw
                        // picks up.
                        GUI.color = m.Tint;
                        DrawSprite(at, m.Icon);
                    }
                    else
                    {
                        // No icon: a dot, red for players and gold otherwise, under the mark's tint.
                        Color dot = m.Player ? new Color(0.85f, 0.25f, 0.2f, 0.95f) : GiltFrameTheme.Gold;
                        // Without an icon the tint is applied by multiplying each channel into the
                        // dot colour.
                        GiltFrameTheme.DrawDot(at, new Color(dot.r * m.Tint.r, dot.g * m.Tint.g, dot.b * m.Tint.b, dot.a * m.Tint.a));
                    }
                }
            }
            finally { GUI.color = was; }
        }

        /// <summary>Draws a sprite's region of its atlas texture into <paramref name="r"/>.</summary>
        private static void DrawSprite(Rect r, Sprite sprite)
        {
            Texture2D tex = sprite.texture;
            if (tex == null) return;
            Rect u = sprite.textureRect;
            // textureRect is in pixels and Unity texture coordinates are normalised, so each value
            // is divided by the texture size; a 32x32 region at (64,0) in a 256 texture gives
            // (0.25, 0, 0.125, 0.125).
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(u.x / tex.width, u.y / tex.height, u.width / tex.width, u.height / tex.height));
        }

        /// <summary>
        /// Degrees from North (0-360, clockwise), read off the camera's world forward, or the player's when
        /// there is no camera.
        /// </summary>
        private static float CurrentHeading()
        {
            // The camera is preferred, so the heading follows where the view looks rather than
            // where the character faces.
            Transform subject = GameCamera.instance != null ? GameCamera.instance.transform
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
            if (subject == null) return 0f;
            Vector3 f = subject.forward;
            // Atan2(x, z) takes world +Z as 0 degrees and +X as 90; a forward of (-1,0,0) gives
            // -90, which the next line turns into 270.
            float h = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            return h < 0f ? h + 360f : h;
        }

        private static string NearestCardinal(float heading)
        {
            // Rounds to the nearest 45-degree step; 350/45 is 7.78, which rounds to 8 and wraps to
            // 0, giving N.
            int card = Mathf.RoundToInt(heading / 45f) % 8;
            return CardinalNames[(card + 8) % 8];
        }

        /// <summary>Centred twin of the shared value style, for the heading readout.</summary>
        private static GUIStyle CentredValue(GUIStyle source)
        {
            // Reuses the copy while the same source object is passed in; a different source
            // rebuilds it.
            if (_centred != null && _centredSource == source) return _centred;
            _centredSource = source;
            _centred = new GUIStyle(source) { alignment = TextAnchor.MiddleCenter };
            return _centred;
        }

        /// <summary>
        /// Centred, clipped, plain-text twin of the scaled key style, for the pin label.
        /// </summary>
        private static GUIStyle CentredKey(GUIStyle source)
        {
            if (_centredKey != null && _centredKeySource == source) return _centredKey;
            _centredKeySource = source;
            // Rich text is off so a mark name is shown literally, and clipping keeps a long name
            // inside the label row.
            _centredKey = new GUIStyle(source) { alignment = TextAnchor.MiddleCenter, richText = false, clipping = TextClipping.Clip };
            return _centredKey;
        }

        private static GUIStyle KeyStyle(float scale)
        {
            // Rebuilt when the theme's Key style is a different object or the scale has changed;
            // the NaN start value never matches, so the first call always builds.
            if (_key != null && _keySource == GiltFrameTheme.Key && Mathf.Approximately(_keyScale, scale)) return _key;
            _keySource = GiltFrameTheme.Key;
            _keyScale = scale;
            _key = Scaled(GiltFrameTheme.Key, scale);
            return _key;
        }

        private static GUIStyle ValueStyle(float scale)
        {
            if (_value != null && _valueSource == GiltFrameTheme.Value && Mathf.Approximately(_valueScale, scale)) return _value;
            _valueSource = GiltFrameTheme.Value;
            _valueScale = scale;
            _value = Scaled(GiltFrameTheme.Value, scale);
            return _value;
        }

        private static GUIStyle Scaled(GUIStyle source, float scale)
        {
            // The font size has a floor of 8 points, so text stays readable at the smallest scale.
            return new GUIStyle(source)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(source.fontSize * scale)),
                wordWrap = false,
                clipping = TextClipping.Overflow
            };
        }

        /// <summary>
        /// Source pixels through the theme's <c>GiltFrameTheme.S</c> and the widget scale, rounded to whole
        /// pixels so text and chrome stay crisp at every widget size.
        /// </summary>
        private static float Px(float v, float scale) { return Mathf.Round(GiltFrameTheme.S(v) * scale); }

        // Quest tracker: sample content for the layout-edit window, shown until a quest is pinned.
        private static List<Quests.TrackerBlock> MakePreview()
        {
            // One placeholder block with a single objective that is not yet done, used so the
            // tracker has something to size and position in layout mode.
            Quests.TrackerBlock q = new Quests.TrackerBlock { Title = "Pinned quests" };
            q.Objectives.Add(new Quests.QuestObjective { Id = "tick", Kind = "talk", Label = "Tick a quest in the journal", Have = 0, Need = 1 });
            return new List<Quests.TrackerBlock> { q };
        }

        private static void EnsureQuestStyles(float scale)
        {
            // Only the Header source and the scale are checked; all six quest styles are rebuilt
            // together when either changes.
            if (_qHead != null && _qSource == GiltFrameTheme.Header && Mathf.Approximately(_qScale, scale)) return;
            _qSource = GiltFrameTheme.Header;
            _qScale = scale;
            _qHead = Scaled(GiltFrameTheme.Header, scale);
            _qLine = Scaled(GiltFrameTheme.Key, scale);
            _qDone = Scaled(GiltFrameTheme.Key, scale);
            _qCount = Scaled(GiltFrameTheme.Key, scale);
            _qStatus = Scaled(GiltFrameTheme.Key, scale);
            _qReady = Scaled(GiltFrameTheme.Key, scale);
            // Quest text is shown literally.
            foreach (GUIStyle s in new[] { _qHead, _qLine, _qDone, _qCount, _qStatus, _qReady }) s.richText = false;
            _qLine.normal.textColor = GiltFrameTheme.Parchment;
            _qDone.normal.textColor = DoneGreen;
            _qCount.alignment = TextAnchor.MiddleRight;
            _qStatus.fontStyle = FontStyle.Italic;
            _qReady.normal.textColor = GiltFrameTheme.GoldBright;
            _qReady.fontStyle = FontStyle.Bold;
        }

        /// <summary>
        /// An objective with an empty label falls back to its id.
        /// </summary>
        private static string QuestLabel(Quests.QuestObjective o) { return o.Label.Length > 0 ? o.Label : o.Id; }

        private static float TextWidth(GUIStyle style, string text)
        {
            // Rounded up to whole pixels so measured widths never fall short of the drawn text.
            return UnityEngine.Mathf.Ceil(style.CalcSize(new GUIContent(text)).x);
        }

        private static float TextHeight(GUIStyle style)
        {
            return Mathf.Ceil(style.CalcSize(new GUIContent("Ag")).y);
        }

        /// <summary>
        /// Tail-ellipsis fit for the one-line quest tracker rows: when the text would exceed
        /// <paramref name="maxWidth"/>, it is cut to the longest prefix that still fits with "..." appended.
        /// </summary>
        private static string Fit(string text, GUIStyle style, float maxWidth)
        {
            // Text that already fits is returned unchanged; null comes back as an empty string.
            if (string.IsNullOrEmpty(text) || TextWidth(style, text) <= maxWidth) return text ?? "";
            // Binary search for the longest prefix that still fits with "..." after it; low always
            // holds a length known to fit, or 0.
            int low = 0, high = text.Length;
            while (low < high)
            {
                // Rounding mid up makes sure low moves forward each step, so the loop ends. For a
                // 20-character text where 12 characters plus "..." fit, low ends at 12.
                int mid = (low + high + 1) / 2;
                if (TextWidth(style, text.Substring(0, mid) + "...") <= maxWidth) low = mid;
                else high = mid - 1;
            }
            // When not even one character fits, just the ellipsis is returned, even if that is
            // wider than maxWidth.
            if (low <= 0) return "...";
            // Trailing spaces are dropped so the ellipsis sits right after the last visible
            // character.
            string head = text.Substring(0, low).TrimEnd();
            return head + "...";
        }

        private static void DrawQuestTracker()
        {
            IList<Quests.TrackerBlock> blocks = Quests.QuestWindows.PinnedBlocks;
            int overflow = Quests.QuestWindows.PinnedOverflow;
            if (blocks.Count == 0)
            {
                // With nothing pinned, the preview block is shown only while both the quest
                // windows and the layout editor are active; otherwise the tracker is hidden.
                if (!Quests.QuestWindows.Active || !Layout.LayoutEditor.Active) return;
                blocks = PreviewBlocks; overflow = 0;
            }
            string overflowLine = overflow > 0 ? ("+" + overflow + " more pinned") : "";

            float scale = ScaleOf(QuestTrackerId, ConfigManager.hudQuestTrackerScale);
            EnsureQuestStyles(scale);
            float pad = Px(7f, scale);
            float gap = Px(10f, scale);
            float marker = Px(8f, scale);
            float indent = Px(6f, scale);
            // Width floor and cap of the text column.
            float minInner = Px(150f, scale);
            float maxInner = Px(320f, scale);
            float blockGap = Px(8f, scale);
            // Each row height comes from the "Ag" height of its style plus a few scaled pixels.
            float lineH = TextHeight(_qLine) + Px(2f, scale);
            float headH = TextHeight(_qHead) + Px(3f, scale);

            // Size to the widest pinned row, clipped to the cap like every other widget.
            float innerW = minInner;
            float innerH = 0;
            // This sizing pass adds the same rows in the same order as the drawing loop below; a
            // row added to one must be added to the other, or the panel and its content will
            // differ in height.
            for (int b = 0; b < blocks.Count; b++)
            {
                Quests.TrackerBlock bl = blocks[b];
                innerW = Mathf.Max(innerW, TextWidth(_qHead, bl.Title));
                innerH += headH;
                for (int i = 0; i < bl.Objectives.Count; i++)
                {
                    Quests.QuestObjective q = bl.Objectives[i];
                    // An objective row is as wide as marker, indent, label, gap and count
                    // together.
                    innerW = Mathf.Max(innerW, marker + indent + TextWidth(_qLine, QuestLabel(q)) + gap + TextWidth(_qCount, Quests.QuestText.Count(q)));
                    innerH += lineH;
                }
                if (bl.More > 0) { innerH += lineH; }
                if (bl.Status.Length > 0) { innerW = Mathf.Max(innerW, TextWidth(_qStatus, bl.Status)); innerH += lineH; }
                if (b < blocks.Count - 1) innerH += blockGap;
            }
            if (overflowLine.Length > 0) { innerW = Mathf.Max(innerW, TextWidth(_qStatus, overflowLine)); innerH += blockGap + lineH; }

            // The text column is never narrower than minInner nor wider than maxInner; longer text
            // is cut with Fit when it is drawn.
            float widgetW = Mathf.Min(innerW, maxInner);
            float w = pad * 2f + widgetW;
            float h = pad * 2f + innerH;

            Rect r = WidgetRect(QuestTrackerId, ConfigManager.hudQuestTrackerX, ConfigManager.hudQuestTrackerY, w, h);
            // The natural width passed in is the full widget width divided by the scale, as for
            // the other widgets.
            HandleInput(QuestTrackerId, ref r, ConfigManager.hudQuestTrackerX, ConfigManager.hudQuestTrackerY, ConfigManager.hudQuestTrackerScale, w / Mathf.Max(0.01f, scale));
            // At an opacity of 0.01 or less no panel background is drawn, only the shell.
            float opacity = Mathf.Clamp01(ConfigManager.hudQuestTrackerOpacity.Value);
            if (opacity > 0.01f)
            {
                // The panel colour comes from the UI setting, or the fixed dark colour when that
                // entry is null.
                Color panel = ConfigManager.uiPanelColour != null ? ConfigManager.uiPanelColour.Value : new Color(0.075f, 0.065f, 0.051f, 1f);
                GiltFrameTheme.DrawFill(r, new Color(panel.r, panel.g, panel.b, opacity));
                // The outline fades with the background but keeps a small base alpha of 0.05.
                GiltFrameTheme.DrawOutline(r, GiltFrameTheme.Metal(0.2f * opacity + 0.05f), 1f);
            }
            DrawShell(r, scale);
            float x = r.x + pad, y = r.y + pad;
            for (int b = 0; b < blocks.Count; b++)
            {
                Quests.TrackerBlock bl = blocks[b];
                GiltFrameTheme.DrawShadowed(new Rect(x, y, widgetW, headH), Fit(bl.Title, _qHead, widgetW), _qHead);
                y += headH;
                for (int i = 0; i < bl.Objectives.Count; i++)
                {
                    Quests.QuestObjective q = bl.Objectives[i];
                    string count = Quests.QuestText.Count(q);
                    float countW = TextWidth(_qCount, count);
                    float tw = marker + indent;
                    // The label column keeps at least 20 scaled pixels even when the count is
                    // wide.
                    float availW = Mathf.Max(Px(20f, scale), widgetW - tw - gap - countW);
                    // The status dot is centred vertically within the row.
                    Rect mark = new Rect(x + 1f, y + (lineH - marker) * 0.5f, marker, marker);
                    GiltFrameTheme.DrawDot(mark, q.Done ? DoneGreen : GiltFrameTheme.Metal(0.55f));
                    GiltFrameTheme.DrawShadowed(new Rect(x + tw, y, availW, lineH), Fit(QuestLabel(q), _qLine, availW), q.Done ? _qDone : _qLine);
                    // Counts are drawn right-aligned against the right edge of the text column.
                    GiltFrameTheme.DrawShadowed(new Rect(x + widgetW - countW, y, countW, lineH), count, _qCount);
                    y += lineH;
                }
                if (bl.More > 0)
                {
                    string more = "+" + bl.More + " more";
                    // The "+N more" row is indented to line up with the objective labels.
                    GiltFrameTheme.DrawShadowed(new Rect(x + marker + indent, y, widgetW, lineH), more, _qStatus);
                    y += lineH;
                }
                if (bl.Status.Length > 0)
                {
                    // Ready blocks use the bold bright-gold style for both fitting and drawing, so
                    // the width measured matches the font drawn.
                    GiltFrameTheme.DrawShadowed(new Rect(x, y, widgetW, lineH), Fit(bl.Status, bl.Ready ? _qReady : _qStatus, widgetW), bl.Ready ? _qReady : _qStatus);
                    y += lineH;
                }
                y += blockGap;
            }
            if (overflowLine.Length > 0)
            {
                GiltFrameTheme.DrawShadowed(new Rect(x, y, widgetW, lineH), overflowLine, _qStatus);
            }
        }

        private static void DrawShell(Rect r, float scale)
        {
            // Registration comes before the cursor check, so a widget is registered for snapping
            // even while its chrome is hidden.
            Layout.LayoutSnap.RegisterWidgetRect(r);
            if (!Cursor.visible) return; // chrome + grip appear only while the cursor is visible (layout mode / inventory)
            GiltFrameTheme.DrawOutline(r, new Color(GiltFrameTheme.Gold.r, GiltFrameTheme.Gold.g, GiltFrameTheme.Gold.b, 0.35f), 1f);
            Rect grip = GripRect(r, scale);
            GiltFrameTheme.DrawFill(grip, GiltFrameTheme.Metal(0.45f));
            GiltFrameTheme.DrawOutline(grip, GiltFrameTheme.MetalDeep(0.9f), 1f);
        }
        /// <summary>
        /// The resize grip is a square of at least 10 pixels, 2 pixels in from the bottom-right
        /// corner.
        /// </summary>
        private static Rect GripRect(Rect r, float scale) { float g = Mathf.Max(10f, Px(11f, scale)); return new Rect(r.xMax - g - 2f, r.yMax - g - 2f, g, g); }

        private static float ScaleOf(int id, ConfigEntry<float> entry)
        {
            // The live scale is used only by the widget being resized; the rest read their saved
            // entries.
            if (_resizing == id) return _liveScale;
            // Saved scales are clamped to 0.5..3, and a missing entry gives 1.
            return entry != null ? Mathf.Clamp(entry.Value, MinScale, MaxScale) : 1f;
        }

        /// <summary>
        /// Which part of a widget its saved <c>pos</c> coordinate pins: the top centre for the clock and the
        /// compass, the top right for the weight gauge and the quest tracker.
        /// </summary>
        private static Anchor AnchorOf(int id)
        {
            switch (id)
            {
                case ClockId:
                case CompassId: return Anchor.TopCentre;
                case WeightId: return Anchor.TopRight;
                case QuestTrackerId: return Anchor.TopRight;
                // Any id not listed is anchored at its top-left corner.
                default: return Anchor.TopLeft;
            }
        }

        /// <summary>Horizontal unscaled pixels from a widget's left edge to the anchor point its <c>pos</c> names.</summary>
        private static float AnchorInset(Anchor anchor, float w)
        {
            switch (anchor)
            {
                case Anchor.TopCentre: return w * 0.5f;
                case Anchor.TopRight: return w;
                default: return 0f;
            }
        }

        /// <summary>Rectangle of a widget at its saved anchor, clamped onto the screen.</summary>
        private static Rect WidgetRect(int id, ConfigEntry<float> cx, ConfigEntry<float> cy, float w, float h)
        {
            float inset = AnchorInset(AnchorOf(id), w);
            // Example: x fraction 0.5 on a 1920-wide screen with a 200-wide centre-anchored widget
            // gives left = 960 - 100 = 860.
            float left = Mathf.Clamp01(cx.Value) * Screen.width - inset;
            float top = Mathf.Clamp01(cy.Value) * Screen.height;
            // Keeps the widget fully on screen; when it is wider than the screen, the Max(0) floor
            // pins it to the left edge.
            float x = Mathf.Clamp(left, 0f, Mathf.Max(0f, Screen.width - w));
            float y = Mathf.Clamp(top, 0f, Mathf.Max(0f, Screen.height - h));
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Fraction of the screen width that, on save, puts a widget's anchor point where the dragged widget
        /// landed: the left edge <paramref name="left"/> plus <see cref="AnchorInset"/>.
        /// </summary>
        private static float AnchorFraction(int id, float left, float w)
        {
            // Inverse of WidgetRect: a left of 860 plus an inset of 100 on a 1920 screen saves
            // 0.5. The floor of 1 guards against a zero screen width.
            return Mathf.Clamp01((left + AnchorInset(AnchorOf(id), w)) / Mathf.Max(1f, Screen.width));
        }

        /// <summary>
        /// Called once per GUI event by each widget's draw method, with that widget's config
        /// entries; a press on the grip starts a resize, and a press elsewhere on the widget starts
        /// a drag.
        /// </summary>
        private static void HandleInput(int id, ref Rect r, ConfigEntry<float> cx, ConfigEntry<float> cy, ConfigEntry<float> scaleEntry, float naturalWidth)
        {
            Event e = Event.current;
            if (e == null) return;
            // During a drag the position from config is replaced by the live drag position, since
            // config is only written on release.
            if (_dragging == id) { r.x = _dragPos.x; r.y = _dragPos.y; }

            switch (e.type)
            {
                case EventType.MouseDown:
                    // Only a left-button press while the cursor is visible starts anything, and
                    // only when no drag or resize is already running.
                    if (e.button != 0 || _dragging != 0 || _resizing != 0 || !Cursor.visible) break;
                    if (!r.Contains(e.mousePosition)) break;
                    // Presses inside the quest panel's area are left to that panel rather than
                    // starting a tracker drag.
                    if (id == QuestTrackerId && Quests.QuestWindows.PanelRect.Contains(e.mousePosition)) break;
                    // The grip is checked first, so a press on it resizes and never drags.
                    if (scaleEntry != null && GripRect(r, ScaleOf(id, scaleEntry)).Contains(e.mousePosition))
                    {
                        _resizing = id;
                        // The live scale starts from the saved value, clamped, so the widget does
                        // not jump when the resize begins.
                        _liveScale = Mathf.Clamp(scaleEntry.Value, MinScale, MaxScale);
                        _resizeStartScale = _liveScale;
                        _resizeStartX = e.mousePosition.x;
                        _resizeNaturalWidth = Mathf.Max(1f, naturalWidth);
                    }
                    else
                    {
                        _dragging = id;
                        _dragOffset = e.mousePosition - new Vector2(r.x, r.y);
                        _dragPos = new Vector2(r.x, r.y);
                        // Snap data is built once at the start of the drag, from the widget's
                        // rectangle at the press.
                        Layout.LayoutSnap.Build(null, r);
                    }
                    // The event is consumed so controls drawn later do not also react to this
                    // press.
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (_dragging == id)
                    {
                        // Subtracting the grab offset keeps the cursor at the same spot on the
                        // widget.
                        Vector2 p = e.mousePosition - _dragOffset;
                        // Snap to the other widgets when the snap modifier is held.
                        Layout.LayoutSnap.Clear();
                        if (Layout.LayoutSnap.Wanted(e)) p += Layout.LayoutSnap.ForBox(new Rect(p.x, p.y, r.width, r.height));
                        // The dragged widget is clamped onto the screen just as WidgetRect clamps
                        // a saved position.
                        _dragPos.x = Mathf.Clamp(p.x, 0f, Mathf.Max(0f, Screen.width - r.width));
                        _dragPos.y = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, Screen.height - r.height));
                        r.x = _dragPos.x; r.y = _dragPos.y;
                        e.Use();
                    }
                    else if (_resizing == id)
                    {
                        // The change in scale is horizontal mouse travel divided by the natural
                        // width: with a natural width of 200, dragging 100 pixels right from 1.0
                        // gives 1.5, clamped to 0.5..3.
                        _liveScale = Mathf.Clamp(_resizeStartScale + (e.mousePosition.x - _resizeStartX) / _resizeNaturalWidth, MinScale, MaxScale);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (_dragging == id)
                    {
                        _dragging = 0;
                        Layout.LayoutSnap.Clear();
                        // Saved as screen fractions, x at the widget's anchor point and y at its
                        // top edge, so the layout follows resolution changes.
                        cx.Value = AnchorFraction(id, _dragPos.x, r.width);
                        cy.Value = Mathf.Clamp01(_dragPos.y / Screen.height);
                        e.Use();
                    }
                    else if (_resizing == id)
                    {
                        _resizing = 0;
                        // Scale is written only here; once _resizing is back to 0, ScaleOf reads
                        // the saved entry again.
                        if (scaleEntry != null) scaleEntry.Value = _liveScale;
                        e.Use();
                    }
                    break;
            }
        }

        /// <summary>
        /// Which point of a widget its saved x fraction marks; AnchorInset turns it into a pixel
        /// offset from the left edge.
        /// </summary>
        private enum Anchor
        {
            TopLeft = 0,
            TopCentre = 1,
            TopRight = 2,
        }
    }
}
