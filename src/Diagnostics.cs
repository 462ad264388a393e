/*
 * Keeps a per-feature health table, gates trace logging on the debugLogging config entry, and
 * registers the VikingOS console commands. Health and HealthUnknown write the latest status line
 * for a feature into a dictionary, and note the feature in an ordered list the first time it
 * reports. StatusLines reads them back in that first-report order. RegisterConsoleCommand builds
 * every command inside one try block and guards against repeat calls with a flag. The
 * vikingos_debug handler prints StatusLines, then asks several other subsystems to describe their
 * own state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using VelriRen.ChatOverhaul;
using VelriRen.Configuration;
using VelriRen.HallOfArms;
using VelriRen.Layout;
using VelriRen.Quests;
using VelriRen.Trading;

namespace VelriRen
{
    /// <summary>
    /// Diagnostics.
    ///
    /// Debug logging is OFF by default. Trace lines are built lazily: the Func only
    /// runs when logging is actually on.
    ///
    /// Console command:  vikingos_debug [on|off]
    /// prints a status report in-game and optionally switches debug logging.
    ///
    /// A failure reported through Health() always logs as a warning.
    /// </summary>
    internal static class Diagnostics
    {
        // Separate logger category so the lines are easy to filter in LogOutput.log.
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.Debug");

        /// <summary>
        /// Holds each feature name once, in the order it first reported. A later report for the
        /// same feature replaces its line in _health but keeps its place in the list.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> _healthOrder =
            new System.Collections.Generic.List<string>();
        private static readonly System.Collections.Generic.Dictionary<string, string> _health =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Set only after every command has been constructed without throwing. If registration
        /// fails, the flag stays false, so a later call runs the whole registration again.
        /// </summary>
        private static bool _commandRegistered;

        /// <summary>
        /// Both properties read false while the config entries are still null. Until then Trace
        /// does nothing, and the status header shows "off".
        /// </summary>
        public static bool Enabled => ConfigManager.debugLogging != null && ConfigManager.debugLogging.Value;
        public static bool OverlayEnabled => ConfigManager.debugOverlay != null && ConfigManager.debugOverlay.Value;

        /// <summary>
        /// Log a trace line - but only when debug logging is on, and only THEN is
        /// the string built.
        /// </summary>
        public static void Trace(Func<string> message)
        {
            // Returning before message() is called means the trace string is never built while
            // logging is off.
            if (!Enabled) { return; }
            // A trace line is diagnostics - the traced operation must still succeed even
            // when the message itself cannot be built.
            try { Log.LogInfo(message()); }
            catch (Exception ex) { Log.LogWarning("A trace message threw while being built (the traced operation itself is unaffected): " + ex.Message); }
        }

        /// <summary>
        /// Record whether a feature came up. A failure logs as a warning; success is
        /// only traced.
        /// </summary>
        public static void Health(string feature, bool ok, string detail)
        {
            // "OK" padded to eight characters matches the width of "DEGRADED", so the report
            // columns line up. For example, Health("Chat", false, "no hook") stores "DEGRADED
            // Chat  -  no hook".
            var line = (ok ? "OK      " : "DEGRADED") + "  " + feature + "  -  " + detail;
            // The key check must come before the assignment. After the assignment the key always
            // exists, so the feature would never be added to the order list.
            if (!_health.ContainsKey(feature)) _healthOrder.Add(feature);
            _health[feature] = line;
            // A success only reaches the log when debug logging is on. A failure is logged as a
            // warning whether or not debug logging is on.
            if (ok) Trace(() => "health: " + line);
            else Log.LogWarning(feature + " is not working: " + detail);
        }

        /// <summary>
        /// The feature's state is not known yet. Not a fault; reported quietly.
        /// </summary>
        public static void HealthUnknown(string feature, string detail)
        {
            var line = "UNKNOWN   " + feature + "  -  " + detail;
            if (!_health.ContainsKey(feature)) _healthOrder.Add(feature);
            _health[feature] = line;
            // An unknown state is always logged at info level, with no debug-logging gate.
            Log.LogInfo(feature + ": " + detail);
        }

        /// <summary>The health report as plain lines.</summary>
        public static IEnumerable<string> StatusLines()
        {
            yield return $"VikingOS v0.11.0  -  debug logging {(Enabled ? "ON" : "off")}, overlay {(OverlayEnabled ? "ON" : "off")}";
            // Until some feature has reported, a single placeholder line stands in for the feature
            // list.
            if (_healthOrder.Count == 0)
                yield return "  (nothing has reported in yet - patches attach on load, RPCs on entering a world)";
            else
                foreach (var feature in _healthOrder)
                    yield return "  " + _health[feature];
        }

        /// <summary>
        /// vikingos_debug [on|off]
        ///
        /// Prints the health report in-game and, with 'on'/'off', switches debug logging.
        /// Also registers the other VikingOS console commands.
        /// </summary>
        public static void RegisterConsoleCommand()
        {
            if (_commandRegistered) return;
            try
            {
                new Terminal.ConsoleCommand(
                    "vikingos_debug",
                    "[on|off] - VikingOS:print feature status, and optionally turn debug logging on or off",
                    args =>
                    {
                        // The command name sits at index 0, so the optional on/off word is read
                        // from index 1. ToLowerInvariant makes "ON" and "On" match as well.
                        if (args.Args.Length > 1)
                        {
                            switch (args.Args[1].ToLowerInvariant())
                            {
                                // Because Enabled reads the config entry directly, switching it
                                // here takes effect for the very next Trace call.
                                case "on": case "1": case "true":  ConfigManager.debugLogging.Value = true;  break;
                                case "off": case "0": case "false": ConfigManager.debugLogging.Value = false; break;
                                // An unrecognised word returns here, before the report is printed,
                                // so the user sees only the error line.
                                default:
                                    args.Context.AddString("vikingos_debug: expected 'on' or 'off'.");
                                    return;
                            }
                        }

                        // The report is printed after any switch, so the header already shows the
                        // new debug-logging state.
                        foreach (var line in StatusLines()) args.Context.AddString(line);
                        args.Context.AddString("  session   : " + SessionState.Describe());
                        args.Context.AddString("  chat      : " + ChatFeatures.Describe());
                        args.Context.AddString($"  shares    : {ItemShareCache.Count} cached this session");

                        // What GIF search is holding: whether a key is set and whose it is.
                        args.Context.AddString("  gifs      : "
                            + (GifSearch.Configured
                                ? (GifSearch.UsingBuiltInKey ? "API key set (the shared one built into the mod)" : "API key set (your own)")
                                : "no API key")
                            + ", server " + (GifSearch.AllowedByServer ? "allows" : "forbids") + " sharing"
                            + $", {GifShareCache.Count} shared cached, {GifMedia.Count} loaded (vikingos_gifcheck for a full check)");

                        args.Context.AddString("  whisper   : "
                            + (WhisperRpc.CanReply ? $"/r replies to {WhisperRpc.LastFromName}" : "nobody has whispered you yet"));

                        args.Context.AddString($"  trade     : {TradeRpc.State}"
                            + (TradeRpc.Busy ? " with " + TradeRpc.PartnerName : "")
                            + $"   escrow held here: {TradeEscrow.Count}");

                        // Whether the IxtaLix quest windows were picked up.
                        args.Context.AddString("  quests    : " + QuestWindows.Describe()
                            + " (vikingos_questcheck for a full check)");
                        return;
                    });

                new Terminal.ConsoleCommand(
                    "vikingos_layout",
                    "[edit|reset|reset <element>] - VikingOS:show every movable UI element and its current offset",
                    args =>
                    {
                        // Edit mode requires SessionState.PlayerReady, whereas vikingos_dumpui
                        // below checks SessionState.IsLive instead.
                        if (args.Args.Length > 1 && args.Args[1].ToLowerInvariant() == "edit")
                        {
                            // Only once the player is in a world.
                            if (!SessionState.PlayerReady)
                            { args.Context.AddString($"vikingos_layout: not in a world yet ({SessionState.Describe()})."); return; }
                            LayoutEditor.Toggle();
                            args.Context.AddString("vikingos_layout: edit mode " + (LayoutEditor.Active ? "on" : "off") + ".");
                            return;
                        }
                        if (args.Args.Length > 1 && args.Args[1].ToLowerInvariant() == "reset")
                        {
                            if (args.Args.Length > 2)
                            {
                                // Element names may contain spaces, so every word after "reset" is
                                // joined back together. For example, "vikingos_layout reset Hot
                                // Bar" gives Args of length 4, and Join(" ", Args, 2, 2) yields
                                // "Hot Bar".
                                string wanted = string.Join(" ", args.Args, 2, args.Args.Length - 2);
                                var target = FindTarget(wanted);
                                if (target == null)
                                { args.Context.AddString($"vikingos_layout: no element matching '{wanted}'. Run 'vikingos_layout' for the list."); return; }
                                LayoutEngine.Reset(target);
                                // Resetting a single element is followed by Commit; the reset-all
                                // branch relies on ResetAll alone.
                                LayoutEngine.Commit();
                                args.Context.AddString($"vikingos_layout: {target.Label} reset to where the game left it.");
                            }
                            else { LayoutEngine.ResetAll(); args.Context.AddString("vikingos_layout: every element reset."); }
                            return;
                        }
                        // With no argument: every element and its offset.
                        foreach (var line in LayoutEngine.Describe().Split('\n'))
                            args.Context.AddString(line.TrimEnd('\r'));
                    });

                new Terminal.ConsoleCommand(
                    "vikingos_dumpui",
                    "VikingOS: write the live UI tree (canvases, scalers, every RectTransform) to a file",
                    args =>
                    {
                        if (!SessionState.IsLive)
                        { args.Context.AddString($"vikingos_dumpui: not in a world yet ({SessionState.Describe()})."); return; }
                        // Each command handles its own exceptions. The short message goes to the
                        // console and the full exception text goes to the error log, so a failure
                        // never escapes into the terminal.
                        try { args.Context.AddString("vikingos_dumpui: wrote " + UiDump.Write()); }
                        catch (Exception ex) { args.Context.AddString("vikingos_dumpui failed: " + ex.Message); Log.LogError(ex.ToString()); }
                    });

                new Terminal.ConsoleCommand(
                    "vikingos_tradetest",
                    "[roundtrip|swap|dupe|refund|status|claim] - VikingOS:drive the real trade settlement path solo",
                    args =>
                    {
                        try { TradeTest.Run(args); }
                        catch (Exception ex) { args.Context.AddString("vikingos_tradetest failed: " + ex.Message); Log.LogError(ex.ToString()); }
                    });

                new Terminal.ConsoleCommand(
                    "vikingos_gifcheck",
                    "[send] - VikingOS:check GIF search (settings, address safety, KLIPY reachable, a GIF decodes); 'send' shares a test GIF with yourself",
                    args =>
                    {
                        // Any second word other than "send" is treated the same as no word, so the
                        // check runs without sharing a test GIF.
                        bool send = args.Args.Length > 1 && args.Args[1].ToLowerInvariant() == "send";
                        VelriRen.ChatOverhaul.GifCheck.Run(line => args.Context.AddString(line), send);
                    });

                new Terminal.ConsoleCommand(
                    "vikingos_slotstest",
                    "[status|cells|guards|migrate|all] - VikingOS:Hall of Arms slots - what is where, and the self-tests (on throwaway inventories)",
                    args =>
                    {
                        // With no mode word, the self-test runs in "status" mode. Any other word
                        // is passed through unchanged for SlotsTest to interpret.
                        try { SlotsTest.Run(line => args.Context.AddString(line), args.Args.Length > 1 ? args.Args[1] : "status"); }
                        catch (Exception ex) { args.Context.AddString("vikingos_slotstest failed: " + ex.Message); Log.LogError(ex.ToString()); }
                    });

                new Terminal.ConsoleCommand(
                    "vikingos_slots_unpack",
                    "VikingOS:turn Hall of Arms off and move everything in its rows into your bag (gear stays worn) - run before removing VikingOS",
                    args =>
                    {
                        try { SlotsTest.Unpack(line => args.Context.AddString(line)); }
                        catch (Exception ex) { args.Context.AddString("vikingos_slots_unpack failed: " + ex.Message); Log.LogError(ex.ToString()); }
                    });

                // Whether the IxtaLix dialog and journal windows were both picked up, and
                // whether the reader lifted text out of each.
                new Terminal.ConsoleCommand(
                    "vikingos_questcheck",
                    "VikingOS:check the IxtaLix quest windows (facade found, journal and dialog readable, the reader's offline self-test)",
                    args =>
                    {
                        try { QuestCheck.Run(line => args.Context.AddString(line)); }
                        catch (Exception ex) { args.Context.AddString("vikingos_questcheck failed: " + ex.Message); Log.LogError(ex.ToString()); }
                    });

                new Terminal.ConsoleCommand(
                    "vikingos_whispertest",
                    "VikingOS: whisper yourself and check the whole path - sanitiser, reply target, privacy",
                    args =>
                    {
                        try { WhisperTest.Run(args); }
                        catch (Exception ex) { args.Context.AddString("vikingos_whispertest failed: " + ex.Message); Log.LogError(ex.ToString()); }
                    });

                // This is reached only when all the constructors above have succeeded.
                _commandRegistered = true;
                Health("Console command", true, "'vikingos_debug', 'vikingos_dumpui', 'vikingos_layout', 'vikingos_tradetest', 'vikingos_gifcheck', 'vikingos_questcheck' and 'vikingos_whispertest' registered");
            }
            catch (Exception ex)
            {
                // The failure is recorded as DEGRADED in the status table and logged as a warning
                // by Health. The full exception text then goes to the error log.
                Health("Console command", false, "'vikingos_debug' could not be registered. Reason: " + ex.Message);
                Log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Walks LayoutEngine.Targets in order and returns the first target whose Id or Label
        /// equals the text, ignoring case. Because each target's Id and Label are both checked
        /// before moving on, an earlier target's Label wins over a later target's Id. Returns null
        /// when nothing matches.
        /// </summary>
        private static LayoutTarget FindTarget(string wanted)
        {
            foreach (var target in LayoutEngine.Targets)
            {
                if (string.Equals(target.Id, wanted, StringComparison.OrdinalIgnoreCase)) return target;
                if (string.Equals(target.Label, wanted, StringComparison.OrdinalIgnoreCase)) return target;
            }
            return null;
        }
    }
}
