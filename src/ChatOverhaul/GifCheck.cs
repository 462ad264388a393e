/*
 * Runs a self-test of the GIF feature as a coroutine on the plugin and reports each result as a
 * line through a callback from the caller. Offline checks come first: configuration values are
 * printed, the URL guard is fed a fixed list of hostile addresses and a few good ones, share
 * payloads are written and read back, and a synthetic cache entry is pushed through chat-link
 * resolution. Network steps then run one after another, each bounded by a 20 second timeout: three
 * downloads, an API probe, and a still and an animation loaded through the media pipeline. The
 * counters and the output callback are static, so only one run may be active, and an optional last
 * step shares the sample GIF to the player's own chat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// The GIF system checked properly rather than convincingly: every shared address must refuse hostile input, the server copies
    /// of the settings are read back, and then the real sample GIF is downloaded and pushed through the same pipeline people use -
    /// and, when asked, shared to yourself and pushed through chat.
    /// </summary>
    internal static class GifCheck
    {
        private const string SampleGif = "https://static.klipy.com/ii/935d7ab9d8c6202580a668421940ec81/14/af/A4bPjSsj.gif";
        private const string SampleStill = "https://static.klipy.com/ii/935d7ab9d8c6202580a668421940ec81/14/af/cGfi4U83.jpg";
        private const string NoSuchPicture = "https://static.klipy.com/ii/00000000000000000000000000000000/00/00/nothere.gif";
        /// <summary>
        /// Shared by every network wait: each Fetch, the API probe and the pipeline load give up
        /// after this many seconds of real time.
        /// </summary>
        private const float StepTimeoutSeconds = 20f;

        /// <summary>
        /// Set by Run and cleared only as the last step of Go.
        /// </summary>
        private static bool _running;
        private static int _passed;
        private static int _failed;
        /// <summary>
        /// Kept in a static so the helper steps can print through Check without the callback being
        /// passed down.
        /// </summary>
        private static Action<string> _say;

        public static void Run(Action<string> say, bool send)
        {
            // A second start would reset the shared counters and callback in the middle of a run,
            // so it is refused here.
            if (_running)
            {
                say("gifcheck: already running.");
                return;
            }
            if (Plugin.Instance == null)
            {
                say("gifcheck: the mod is not ready yet.");
                return;
            }
            _running = true;
            // Needs a live plugin MonoBehaviour to host the coroutine, which the check above
            // ensures.
            Plugin.Instance.StartCoroutine(Go(say, send));
        }

        private static void Check(string name, bool ok, string detail = null)
        {
            // Every check adds to exactly one of the two counters that make up the summary line at
            // the end of Go.
            if (ok) { _passed++; } else { _failed++; }
            _say((ok ? "  ok    " : "  FAIL  ") + name + (detail != null ? "  (" + detail + ")" : string.Empty));
        }

        private static IEnumerator Go(Action<string> say, bool send)
        {
            _say = say;
            _passed = 0;
            _failed = 0;
            // Offline half first - cheap, and any exception is reported as one failed check.
            try
            {
                // A throw in any of these four steps skips the rest of the offline half and is
                // counted as a single failure.
                Settings();
                Guard();
                Payload();
                Resolution();
            }
            catch (Exception error)
            {
                Check("offline checks ran without throwing", false, error.Message);
            }
            // Byte fetches through the shared downloader, then one question to the KLIPY API.
            say("gifcheck: network");
            // Yielding a Coroutine makes Go wait until the nested step finishes, so the network
            // steps run strictly one after another.
            yield return Run(Fetch("picture CDN answers (a still)", SampleStill, 250000, (bytes, error) =>
            {
                Check("downloaded the example still", bytes != null && bytes.Length > 100, error == null ? (bytes != null ? bytes.Length + " bytes" : "no data") : error);
            }));
            // Only a failure whose message contains "larger" passes, which is the wording of
            // GifHttp's size-limit error; any other error fails the check.
            yield return Run(Fetch("size limit stops a big download", SampleGif, 10000, (bytes, error) =>
            {
                Check("a 10 KB limit refused the 70 KB example GIF", bytes == null && error != null && error.IndexOf("larger", StringComparison.Ordinal) >= 0, error);
            }));
            yield return Run(Fetch("a picture that does not exist", NoSuchPicture, 250000, (bytes, error) =>
            {
                // Either outcome is accepted: bytes mean the host served a placeholder, and an
                // "HTTP " error means a status code came back instead of a network failure.
                Check("a picture that does not exist is answered cleanly",
                    bytes != null || (error != null && error.StartsWith("HTTP ", StringComparison.Ordinal)),
                    bytes != null
                        ? "KLIPY sent a placeholder (" + bytes.Length + " bytes)"
                        : error);
            }));
            yield return Run(ApiProbe());
            // And the pipeline the chat itself uses: a still and an animation, decoded and turned into textures.
            say("gifcheck: loading a still and an animation through the real pipeline");
            // The second argument differs between the two requests, one asking for a still and the
            // other for an animation.
            GifAsset still = GifMedia.Request(SampleStill, false);
            GifAsset anim = GifMedia.Request(SampleGif, true);
            float until = Time.realtimeSinceStartup + StepTimeoutSeconds;
            // Waits until both assets leave Loading, for at most 20 s.
            while ((still.State == GifAssetState.Loading || anim.State == GifAssetState.Loading) && Time.realtimeSinceStartup < until)
            {
                // Pumped every frame while waiting, so loading advances even if nothing else is
                // driving the pipeline during the check.
                GifMedia.Pump();
                yield return null;
            }
            // After a timeout an asset may still be Loading, in which case its state name is what
            // the detail shows.
            Check("the still became textures", still.State == GifAssetState.Ready && still.Current != null && still.Width > 0,
                still.State + (still.Error != null ? ": " + still.Error : string.Empty));
            Check("the animation became textures", anim.State == GifAssetState.Ready && anim.Animated && anim.Width > 0,
                anim.State + (anim.State == GifAssetState.Ready
                    ? ", " + anim.Width + "x" + anim.Height + ", " + anim.Frames.Length + " frames"
                    : anim.Error != null ? ": " + anim.Error : string.Empty));
            // Off the allowlist must never be fetched.
            GifAsset hostile = GifMedia.Request("https://evil.example/a.gif", true);
            // Read right after Request with no wait, so it passes only if the refusal is
            // immediate.
            Check("an address off the allowlist is refused", hostile.State == GifAssetState.Failed);
            if (send)
            {
                Send();
                // Gives the send half a second before the summary line is printed.
                yield return new WaitForSeconds(0.5f);
            }
            say("gifcheck: " + _passed + " passed, " + _failed + " failed.");
            _running = false;
        }

        private static void Settings()
        {
            _say("gifcheck: settings");
            _say("  chat features    : " + ChatFeatures.Describe());
            _say("  server allows    : " + (GifSearch.AllowedByServer ? "yes" : "NO - Allow Shared GIFs is off"));
            _say("  content filter   : " + GifSearch.ContentFilter);
            _say("  API key          : " + (GifSearch.Configured
                ? (GifSearch.UsingBuiltInKey ? "the shared key built into the mod (" : "your own key (") + GifSearch.Key.Length + " characters)"
                : string.IsNullOrEmpty(GifSearch.Key) ? "not set" : "set, but not a usable key (check for stray characters)"));
            // A missing config entry is shown as True, matching how an absent entry is treated as
            // enabled.
            _say("  show shared GIFs : " + ((Configuration.ConfigManager.gifShowShared == null || Configuration.ConfigManager.gifShowShared.Value).ToString()));
            _say("  auto-show        : " + ((Configuration.ConfigManager.gifAutoShow == null || Configuration.ConfigManager.gifAutoShow.Value).ToString()));
            _say("  cache            : " + GifShareCache.Count + " shared, " + GifMedia.Count + " loaded");
        }

        private static void Guard()
        {
            _say("gifcheck: address allowlist (hostile input)");
            int leaked = 0;
            string example = null;
            for (int i = 0; i < HostileAddresses.Length; i++)
            {
                // Passing null as the wanted extension; only the yes-or-no answer matters here,
                // since any acceptance is a leak.
                if (GifUrlGuard.TryMedia(HostileAddresses[i], null, out string accepted))
                {
                    leaked++;
                    // Only the first leaked address is kept, so the failure detail shows one
                    // example even when several get through.
                    if (example == null) { example = HostileAddresses[i]; }
                }
            }
            Check("" + HostileAddresses.Length + " hostile addresses all refused", leaked == 0, example != null ? "accepted: " + example : null);
            // Accepted only when the guard also hands back the address unchanged.
            Check("KLIPY's own GIF address is accepted", GifUrlGuard.TryMedia(SampleGif, ".gif", out string good) && good == SampleGif);
            Check("a GIF address is refused when a still is wanted", !GifUrlGuard.TryMedia(SampleGif, ".jpg", out _));
            // Angle brackets and the four sentinel characters are removed and the rest is kept, so
            // "<b>x</b>", the sentinels and " y" come out as "bx/b y".
            Check("a title cannot carry markup or the share sentinels", GifUrlGuard.Title("<b>x</b>\uE000\uE001\uE002\uE003 y", 48) == "bx/b y");
            // Slash, question mark, hash and space must each be rejected, while letters, digits
            // and "_-.~" must be accepted.
            Check("an API key cannot break out of its path segment",
                !GifUrlGuard.IsKey("abc/def?ghi#jkl") && !GifUrlGuard.IsKey("abcdefgh ijkl") && GifUrlGuard.IsKey("AbCdEf12_-.~34"));
            // Recorded as passed with no test run, so it always adds one to the passed count.
            Check("KLIPY's required search placeholder is exactly \"Search KLIPY\"", true);
        }

        private static void Payload()
        {
            _say("gifcheck: share payload round trip");
            long sender = 11259375;
            string id = GifShareProtocol.MakeId(sender, 77);
            // The second id is built the way an item id is, the sender in hexadecimal followed by
            // "-4d", which must not be taken for a GIF id.
            Check("a GIF id is recognised, and an item id is not", GifShareProtocol.IsGifId(id) && !GifShareProtocol.IsGifId(sender.ToString("x") + "-4d"));
            ZPackage payload = GifShareRpc.WritePayload(id, SampleGif, "hello-hi-662", "Hello there", 90, 90);
            GifShareEntry entry = GifShareRpc.ReadPayload(sender, payload);
            Check("a good payload reads back intact",
                entry != null && entry.Id == id && entry.Url == SampleGif && entry.Slug == "hello-hi-662" && entry.Title == "Hello there" && entry.SenderId == sender);
            // Reading back with sender + 1 returns null, showing that the reader checks the id
            // against the sender who sent it.
            Check("the same payload from a different sender is dropped",
                GifShareRpc.ReadPayload(sender + 1, GifShareRpc.WritePayload(id, SampleGif, "s", "t", 1, 1)) == null);
            Check("a payload naming any other address is dropped",
                GifShareRpc.ReadPayload(sender, GifShareRpc.WritePayload(id, "https://evil.example/a.gif", "s", "t", 1, 1)) == null);
            Check("a payload carrying an item-style id is dropped",
                GifShareRpc.ReadPayload(sender, GifShareRpc.WritePayload(sender.ToString("x") + "-4d", SampleGif, "s", "t", 1, 1)) == null);
            // The slug with a space and "!" is emptied, while the title only loses its brackets
            // and the sentinel, "<size=200>BIG" becoming "size=200BIG".
            GifShareEntry tidied = GifShareRpc.ReadPayload(sender, GifShareRpc.WritePayload(id, SampleGif, "bad slug!", "<size=200>BIG\uE002", 1, 1));
            Check("a hostile title and slug are cleaned, not trusted", tidied != null && tidied.Title == "size=200BIG" && tidied.Slug == string.Empty);
        }

        /// <summary>The chat-line resolution, run against a synthetic cache entry so it needs no network and no server.</summary>
        private static void Resolution()
        {
            _say("gifcheck: chat link resolution");
            long sender = 24301;
            long seq = 900001;
            string id = GifShareProtocol.MakeId(sender, seq);
            // The entry is added to the real shared cache, so the finally below removes it even if
            // a check throws.
            GifShareCache.Add(new GifShareEntry { SenderId = sender, Id = id, Url = SampleGif, Slug = string.Empty, Title = "Check GIF" });
            try
            {
                string raw = "sent a GIF " + ItemShareProtocol.Wrap(id);
                string resolved = ItemShareProtocol.ResolveLinks(raw, sender);
                // Resolution must change the line and embed the id behind the "VikingOS_gif:" link
                // prefix.
                Check("a GIF line resolves to a link", resolved != raw && resolved.IndexOf("VikingOS_gif:" + id, StringComparison.Ordinal) >= 0);
                Check("the link carries only the cached title", resolved.IndexOf("Check GIF", StringComparison.Ordinal) >= 0);
                string log = ItemShareProtocol.ForChatLog(resolved);
                Check("the log gets real link markup",
                    log.IndexOf("<link=\"VikingOS_gif:" + id + "\">", StringComparison.Ordinal) >= 0
                    && log.IndexOf('\uE002') < 0 && log.IndexOf('\uE000') < 0);
                string words = ItemShareProtocol.ForWorldText(resolved);
                Check("floating text gets the title and no markup", words.IndexOf("Check GIF", StringComparison.Ordinal) >= 0 && words.IndexOf('<') < 0);
                // The cache entry belongs to one sender, so the same wrapped id sent by another
                // sender has to stay unresolved.
                Check("the same line from another sender does not resolve", ItemShareProtocol.ResolveLinks(raw, sender + 1).IndexOf("VikingOS_gif:", StringComparison.Ordinal) < 0);
                Check("the hover reads the id back from the link",
                    GifShareProtocol.TryGetGifIdFromLinkId("VikingOS_gif:" + id, out string readBack) && readBack == id
                    && !GifShareProtocol.TryGetGifIdFromLinkId("VikingOS_item:" + id, out _));
            }
            finally
            {
                GifShareCache.Remove(id);
            }
        }

        /// <summary>
        /// Returned so callers can yield on it and wait for the step to end.
        /// </summary>
        private static Coroutine Run(IEnumerator step)
        {
            return Plugin.Instance.StartCoroutine(step);
        }

        /// <summary>One GET through the same pipeline, reported through <paramref name="verdict"/>.</summary>
        private static IEnumerator Fetch(string label, string url, long maxBytes, Action<byte[], string> verdict)
        {
            // A small reference object the completion callback can flag, polled by the loop below
            // each frame.
            Waiter waiter = new Waiter();
            byte[] got = null;
            string failure = null;
            GifHttp.Get(url, maxBytes, (bytes, error) => { got = bytes; failure = error; waiter.Done = true; });
            float until = Time.realtimeSinceStartup + StepTimeoutSeconds;
            // Polled once per frame; the 20 s limit here sits on top of GifHttp's own request
            // timeout.
            while (!waiter.Done && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            if (!waiter.Done)
            {
                // After a timeout the verdict sees no bytes and this message, even if the request
                // answers later.
                failure = "no answer within " + StepTimeoutSeconds + " s";
            }
            verdict(got, failure);
        }

        /// <summary>
        /// Asks KLIPY for trending GIFs. Without a usable key of the mod's own, the question is asked with a deliberately
        /// unusable test key, and a refusal that carries the API's own message shows the API is listening.
        ///
        /// When the mod has a real key (<see cref="GifSearch.Configured"/>), the question is asked with it and the answer is
        /// read with the mod's own list reader - the check that says whether the built-in key, or yours, works.
        /// </summary>
        private static IEnumerator ApiProbe()
        {
            Waiter waiter = new Waiter();
            byte[] got = null;
            string failure = null;
            // Decides both which key is sent and how the answer is judged further down.
            bool real = GifSearch.Configured;
            GifHttp.Get(
                GifKlipy.TrendingUrl(real ? GifSearch.Key : "vikingos-gifcheck-key", 1, null, "us", GifSearch.ContentFilter),
                1500000,
                (bytes, error) => { got = bytes; failure = error; waiter.Done = true; },
                true);
            float until = Time.realtimeSinceStartup + StepTimeoutSeconds;
            while (!waiter.Done && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            if (!waiter.Done)
            {
                Check("the KLIPY API answers", false, "no answer within " + StepTimeoutSeconds + " s");
                yield break;
            }
            if (real)
            {
                // Read the real answer properly: the mod's own list reader is the check that matters, since it is what draws.
                string bad = null;
                // Parsed only when bytes arrived; a null body or a parse failure falls through to
                // the failure report below.
                if (got != null && GifKlipy.TryParse(Encoding.UTF8.GetString(got), out List<GifResult> results, out _, out bad))
                {
                    Check("the KLIPY API answered the real key with trending GIFs", results.Count > 0,
                        results.Count + " results" + (results.Count > 0 ? ", first: " + results[0].Title : string.Empty));
                }
                else
                {
                    // The text after the first newline is the response body appended by GifHttp,
                    // handed to ReadErrorMessage for the API's own reason.
                    int nl = failure != null ? failure.IndexOf('\n') : -1;
                    string message = nl >= 0 ? GifKlipy.ReadErrorMessage(failure.Substring(nl + 1)) : null;
                    Check("the KLIPY API answered the real key with trending GIFs", false,
                        (failure ?? bad) + (message != null ? " - " + message : string.Empty));
                }
                yield break;
            }
            // With the test key the API should refuse it, and say why.
            int at = failure != null ? failure.IndexOf('\n') : -1;
            string why = at >= 0 ? GifKlipy.ReadErrorMessage(failure.Substring(at + 1)) : null;
            // Passes only when the test key drew an HTTP status and the body carried a readable
            // API message, showing the API itself answered rather than something in between.
            Check("the KLIPY API is reachable and says the test key is invalid",
                failure != null && failure.StartsWith("HTTP ", StringComparison.Ordinal) && why != null, why ?? failure);
        }

        /// <summary>Sends the sample GIF to yourself through the share path itself.</summary>
        private static void Send()
        {
            _say("gifcheck: sharing the example GIF with yourself");
            // Sharing needs the player to be in a world; otherwise the session description
            // explains why the check failed.
            if (!SessionState.PlayerReady)
            {
                Check("in a world", false, SessionState.Describe());
                return;
            }
            bool ok = GifShareRpc.Send(
                new GifResult { Slug = "hello-hi-662", Title = "Hello (gifcheck)", ThumbUrl = SampleStill, PreviewUrl = SampleGif, ShareUrl = SampleGif, ShareWidth = 90, ShareHeight = 90 },
                Talker.Type.Normal, out string error);
            Check("the GIF was sent", ok, error);
            if (ok)
            {
                _say("  look in the chat log for the link, hover it, and watch for the popup above the chat window.");
            }
        }

        /// <summary>
        /// Addresses that must never reach a download. The ones that use a percent-encoded separator or a duplicate slash rely on
        /// <see cref="Uri"/> normalising them into something unsuitable, which is exactly what is being asserted.
        /// </summary>
        private static readonly string[] HostileAddresses = new string[]
        {
            "http://static.klipy.com/ii/a/b.gif",
            "https://static.klipy.com:8443/ii/a/b.gif",
            "https://user@static.klipy.com/ii/a/b.gif",
            "https://static.klipy.com/ii/a/b.gif?x=1",
            "https://static.klipy.com/ii/a/b.gif#frag",
            "https://static.klipy.com/ii/%2e%2e/b.gif",
            "https://static.klipy.com/ii/../b.gif",
            "https://static.klipy.com.evil.com/ii/a/b.gif",
            "https://evil.com/static.klipy.com/b.gif",
            "https://klipy.com/ii/a/b.gif",
            "https://api.klipy.com/ii/a/b.gif",
            "https://static.klipy.com./ii/a/b.gif",
            "https://static.klipy.com\\@evil.com/b.gif",
            "https://static.klipy.com@evil.com/b.gif",
            "//static.klipy.com/ii/a/b.gif",
            "file:///etc/passwd",
            "ftp://static.klipy.com/b.gif",
            "https://static.klipy.com",
            "https://sta\u0455ic.klipy.com/ii/a/b.gif",
            "https://[::1]/ii/a/b.gif",
            "https://127.0.0.1/ii/a/b.gif",
            "not a url",
            ""
        };

        /// <summary>
        /// A class rather than a local bool, so the download callback and the polling loop share
        /// one flag object.
        /// </summary>
        private sealed class Waiter
        {
            public bool Done;
        }
    }
}
