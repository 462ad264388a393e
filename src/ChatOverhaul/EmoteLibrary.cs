using BepInEx.Logging;
using ServerSync;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VelriRen.Configuration;
using SharedMedia;
using SharedNet;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Server emotes as a chat feature - <c>:name:</c> → a small image inside chat messages.
    ///
    /// Everything transport-related lives in SharedNet.BlobLibrary:
    ///
    ///  * A DEDICATED SERVER reads <c>config/VikingOS/emotes/</c>, offers the
    ///    directory listing over ServerSync, and serves individual files to any
    ///    client that asks.
    ///  * A CLIENT receives the listing and fetches what it's missing into its
    ///    disk cache.
    ///
    /// A bad, oversized or fetch-failed file is skipped (byte cap 4 MB; 512x256 cap;
    /// oversized animated GIFs are shrunk to fit rather than being skipped), never
    /// silently substituted - the shortcode simply renders as plain text.
    /// </summary>
    internal static class EmoteLibrary
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Emotes");

        static readonly CustomSyncedValue<string> SyncedCatalogue =
            new CustomSyncedValue<string>(ConfigManager.Sync, "vikingos_emotecatalogue", "");

        /// <summary>A GIF over the cap isn't simply skipped - it's downsized into a
        /// 512x256 box (a maximum, never an upscale) with at most 16 frames spread over
        /// the original duration. Each pass that still exceeds the 4 MB byte cap shrinks
        /// it further, up to four passes. Returns null when no pass fits or the GIF can't
        /// be decoded, and the file is then skipped.</summary>
        static byte[] TranscodeOversizeGif(string path, byte[] bytes)
        {
            try
            {
                if (!GifDecoder.TryDecode(bytes, out int srcW, out int srcH, out List<GifDecoder.Frame> frames)) return null;

                // Dimensions here are a ceiling, not a fixed size - targetW/H only drop below
                // the gif's natural size when it actually needs a downsize.
                float scale = Mathf.Min(1f, Mathf.Min(512f / srcW, 256f / srcH));
                for (int pass = 0; pass < 4; pass++)
                {
                    // Each side stays at least 16 pixels, even on later passes that shrink by 0.7
                    // each time.
                    int targetW = Mathf.Max(16, Mathf.RoundToInt(srcW * scale));
                    int targetH = Mathf.Max(16, Mathf.RoundToInt(srcH * scale));

                    int outFrames = Math.Min(frames.Count, 16);
                    float srcDur = 0f;
                    // Each delay is floored at 0.02 seconds, so frames with a zero delay still add
                    // to the total duration.
                    foreach (GifDecoder.Frame f in frames) srcDur += Mathf.Max(0.02f, f.DelaySeconds);
                    var resized = new System.Collections.Generic.List<GifEncoder.Frame>(outFrames);
                    for (int fi = 0; fi < outFrames; fi++)
                    {
                        // Frames are sampled evenly across the source. For example, 40 frames
                        // reduced to 16 take every 2.5th frame. The long cast guards the
                        // multiplication from overflow.
                        GifDecoder.Frame src = frames[(int)((long)fi * frames.Count / outFrames)];
                        // Every output frame gets an equal share of the total duration, so the
                        // overall playback length is kept.
                        resized.Add(new GifEncoder.Frame { Pixels = GifEncoder.Resize(src.Pixels, srcW, srcH, targetW, targetH), DelaySeconds = srcDur / outFrames });
                    }

                    byte[] encoded = GifEncoder.Encode(targetW, targetH, resized);
                    // 4194304 is the same 4 MB byte cap as MaxBytes in the limits below.
                    if (encoded != null && encoded.Length <= 4194304) return encoded;
                    scale *= 0.7f;
                }
                return null;   // the 4 MB cap could not be met
            }
            catch (Exception ex)
            {
                Log.LogWarning("transcoding '" + Path.GetFileName(path) + "' failed (the file is skipped). Reason: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates the server emotes folder and, where there is a UI, hooks the renderer
        /// to library changes.
        /// </summary>
        public static void Init()
        {
            try { Directory.CreateDirectory(ModPaths.InConfigDir("emotes")); }
            catch (Exception ex) { Log.LogWarning("could not create the emotes folder (non-fatal): " + ex.Message); }

            // Headless servers never touch the picker, and EmoteRenderer is a HUD
            // class, so the library's consumer hook only exists on the HUD side.
            if (RunMode.HasUI) Library.Changed += EmoteRenderer.OnLibraryChanged;
        }

        // The feature supplies its wire-prefix, folder/cache paths, sync value, limits
        // and the sharing gate; the transport is SharedNet.BlobLibrary's.

        public static readonly BlobLibrary Library = new BlobLibrary(
            name: "emote",
            rpcPrefix: "VikingOS_Emote",
            catalogue: SyncedCatalogue,
            packFolder: () => ModPaths.InConfigDir("emotes"),
            cacheDir: ModPaths.InConfigDir("emotecache"),
            limits: new BlobLibrary.Limits { MaxBytes = 4194304, MaxWidth = 512, MaxHeight = 256, MaxCount = 256, AcceptGif = true, OversizeRewriter = TranscodeOversizeGif },
            sharingEnabled: () => ChatFeatures.Enabled && (ConfigManager.shareEmotes == null || ConfigManager.shareEmotes.Value),
            coroutineHost: () => Plugin.Instance,
            logInfo: (msg) => Log.LogInfo(msg),
            logWarning: (msg) => Log.LogWarning(msg),
            logError: (msg) => Log.LogError(msg));

        [HarmonyLib.HarmonyPatch]
        internal static class SessionPatch
        {
            /// <summary>
            /// InitTerminal can run more than once per run, and this flag keeps the commands from
            /// being registered twice.
            /// </summary>
            static bool _commandsRegistered;

            [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyLib.HarmonyPostfix]
            static void ZNet_Awake_Postfix()
            {
                try { Library.OnSessionStart(); Diagnostics.Health("Emotes", true, "library registered for this session"); }
                catch (Exception ex)
                {
                    Diagnostics.Health("Emotes", false, "the emote library could not start, emotes are plain text this session. Reason: " + ex.Message);
                    Log.LogError(ex.ToString());
                }
            }

            [HarmonyLib.HarmonyPatch(typeof(ZNet), "Shutdown")]
            [HarmonyLib.HarmonyPostfix]
            static void ZNet_Shutdown_Postfix()
            {
                try { Library.OnSessionEnd(); }
                catch (Exception ex) { Log.LogError(ex.ToString()); }
            }

            // The console commands are registered once, on the first terminal init of the run.
            [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyLib.HarmonyPostfix]
            static void Terminal_InitTerminal_Postfix()
            {
                if (_commandsRegistered) return;
                _commandsRegistered = true;
                try
                {
                    new Terminal.ConsoleCommand(
                        "vikingos_emotereload",
                        "rescans the server's config/VikingOS/emotes folder and offers any new emotes to every player, without a restart. Admins only.",
                        args =>
                        {
                            Library.RequestReload(msg => args.Context?.AddString("vikingos_emotereload: " + msg));
                        },
                        false, false, false, false, false, false, null, false, false, false);

                    new Terminal.ConsoleCommand(
                        "vikingos_emotes",
                        "lists this world's SERVER emotes and the total emoji count. Type :name: in chat; standard names (:joy:, :fire:) come from the embedded library.",
                        args =>
                        {
                            var list = Library.Entries();
                            // The list is sorted case-insensitively, so names in the listing do
                            // not group by letter case.
                            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                            bool displayed = RunMode.HasUI;   // the renderer (and its cache) exist here, not on a dedicated server
                            args.Context?.AddString(displayed
                                ? string.Format("vikingos_emotes: {0} emoji(s) ready in all - {1} of them this server's own:",
                                    EmoteRenderer.Count, list.Count)
                                : string.Format("vikingos_emotes: offering {0} server emote(s):", list.Count));
                            foreach (var entry in list)
                            {
                                // "downloading" is shown only where a renderer exists. A dedicated
                                // server just lists what it offers.
                                string tag = displayed && !EmoteRenderer.IsReady(entry.Name) ? "   (downloading...)" : "";
                                args.Context?.AddString("  :" + entry.Name.ToLowerInvariant() + ":" + (entry.Kind == BlobLibrary.BlobKind.Gif ? " (animated)" : "") + tag);
                            }
                        },
                        false, false, false, false, false, false, null, false, false, false);
                }
                catch (Exception ex) { Log.LogError("could not register the emote console commands (non-fatal). Reason: " + ex); }
            }
        }
    }
}
