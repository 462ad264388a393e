// The GIF jobs as a player runs them: vikingos_gifcheck, the /gif picker and the share, against the media service stand-in.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MediaService;
using UnityEngine;
using VelriRen.ChatOverhaul;
using VelriRen.Configuration;
using Xunit;

namespace VikingOS.Tests
{
    [Collection("host")]
    public class GifJobTests
    {
        private const string Key = "gif-job-key-42";
        private readonly HostFixture _game;
        public GifJobTests(HostFixture game) { _game = game; }

        [Fact]
        public void GifCheckPassesAgainstTheServiceAndSharesOneWithYourself() => WithMedia(_ =>
        {
            string output = Until("vikingos_gifcheck send", s => s.Contains(" failed."));
            Assert.Contains("API key          : your own key (" + Key.Length + " characters)", output);
            Assert.Contains("ok    the KLIPY API answered the real key with trending GIFs", output);
            Assert.Contains("ok    the animation became textures  (Ready, 90x90,", output);
            Assert.Contains("Tester: sent a GIF <link=\"VikingOS_gif:", output);
            Assert.Contains("ok    the GIF was sent", output);
            Assert.Matches(@"gifcheck: \d+ passed, 0 failed\.", output);
        });

        [Fact]
        public void GifSearchOpensThePickerAndAClickedTileIsSent() => WithMedia(server =>
        {
            string picker = Until("say /gif cat", s => Regex.Matches(s, "Image \"48x48\"").Count == 2, "screen");
            Assert.Contains("Label \"GIFS FOR \"CAT\"\"", picker);
            string sent = Until("click 48x48", s => s.Contains("sent a GIF"));
            Match line = Regex.Match(sent, "Tester: sent a GIF <link=\"VikingOS_gif:[0-9a-f]+-g[0-9a-f]+\"><color=#9FD8FF>:clapper: cat (jump|wave)</color></link>");
            Assert.True(line.Success, sent);
            // The share receipt names the GIF that was sent, and the picker has closed.
            Until("frames 1", _ => server.Shares.Any(r => r.Slug == "cat-" + line.Groups[1].Value));
            Assert.DoesNotContain("GIFS FOR", _game.Run("screen"));

            // 25 foxes: the 25th tile is "More", below the fold; the wheel over the grid brings it up, a click fetches page 2.
            for (int i = 1; i <= 25; i++) File.Copy(Path.Combine(server.Folder, "cat-wave.gif"), Path.Combine(server.Folder, $"fox-{i:00}.gif"));
            Until("say /gif fox", s => s.Contains("Image \"48x48\""), "screen");
            Assert.DoesNotContain("Label \"More\"", _game.Run("screen"));
            _game.Mouse("scroll", GUIHost.LastFrame.First(r => r.Text == "48x48").Rect.center, "10");
            Assert.Contains("Label \"More\"", _game.Run("screen"));
            _game.Run("click More");
            Until("frames 1", _ => GifSearch.Results.Count == 25 && !GifSearch.HasNext);
        }, copy: true);

        [Fact]
        public void ASharedGifShowsAsALinkLineAndAPopup() => WithMedia(_ =>
        {
            Until("say /gif dog", s => s.Contains("GIFS FOR \"DOG\""), "screen");
            // Enter on the same line sends the first result; it comes back as the chat line and the popup above the chat.
            string shared = Until("say /gif dog", s => s.Contains("Label \"via KLIPY\""), "screen");
            Assert.Contains("Tester: sent a GIF <link=\"VikingOS_gif:", shared);
            Assert.Contains(":clapper: dog run</color></link>", shared);
            Assert.Contains("Image \"48x48\"", shared);
        });

        [Fact]
        public void ThePickerSaysWhyItCannotSearch() => WithMedia(server =>
        {
            var asked = new ConcurrentQueue<string>();
            server.Log = asked.Enqueue;
            _game.Run("setting GIF Search API Key = not a key");
            Until("say /gif cat", s => s.Contains("GIF search needs a free KLIPY API key."), "screen");
            _game.Run("frames 30");
            Assert.Empty(asked);
            _game.Run("click ×");

            _game.Run("setting GIF Search API Key = wrong-key-1234");
            Until("say /gif cat", s => s.Contains("KLIPY did not accept the API key. Check GIF Search API Key in the settings."), "screen");
            _game.Run("click ×");

            try
            {
                _game.Run("setting GIF Search API Key = " + Key);
                Assert.Contains("Allow Shared GIFs = false", _game.Run("setting Allow Shared GIFs = false"));
                string refused = _game.Run("say /gif cat");
                Assert.Contains("This server has turned GIF sharing off.", refused);
                Assert.DoesNotContain("Powered by KLIPY", _game.Run("screen"));
            }
            finally
            {
                _game.Run("setting Allow Shared GIFs = true");
            }
        });

        [Fact]
        public void AutoShowOffLeavesOnlyTheLinkAndASecondGifWithinTwoSecondsIsRefused() => WithMedia(_ =>
        {
            try
            {
                _game.Run("setting Auto-Show Shared GIFs = false");
                Until("say /gif dog", s => s.Contains("GIFS FOR \"DOG\""), "screen");
                Assert.Contains(":clapper: dog run</color></link>", _game.Run("say /gif dog"));
                Until("say /gif dog", s => s.Contains("GIFS FOR \"DOG\""), "screen");
                string second = _game.Run("say /gif dog") + _game.Run("screen");
                Assert.Contains("Easy - one GIF every couple of seconds.", second);
                Assert.DoesNotContain("sent a GIF", second);
                _game.Run("click ×");
                // Time enough for the first GIF to load and show, had the popup wanted it.
                for (int i = 0; i < 10; i++) { Thread.Sleep(50); _game.Run("frames 1"); }
                Assert.DoesNotContain("via KLIPY", _game.Run("screen"));

                // The pointer resting on the GIF's link in the chat log shows it there.
                ChatBox.Open(_game);
                _game.Mouse("move", ChatBox.Link(_game, "VikingOS_gif:"));
                Until("frames 1", s => s.Contains("Label \"via KLIPY\""), "screen");
            }
            finally
            {
                _game.Run("mouse move -1 -1");
                ChatBox.Close(_game);
                _game.Run("setting Auto-Show Shared GIFs = true");
            }
        });

        /// Starts the media service stand-in (on a copy of the sample folder if asked), points the game at it and types
        /// the key as a setting; afterwards puts all back.
        private void WithMedia(Action<MediaServer> body, bool copy = false)
        {
            string folder = copy ? Directory.CreateTempSubdirectory("vikingos-gifs-").FullName : Sample();
            if (copy) foreach (string f in Directory.GetFiles(Sample())) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
            MediaServer server = MediaServer.Start(folder, Key);
            server.Log = null;
            string baseBefore = Environment.GetEnvironmentVariable("VIKINGOS_MEDIA_BASE");
            string keyBefore = ConfigManager.gifApiKey.Value;
            Environment.SetEnvironmentVariable("VIKINGOS_MEDIA_BASE", server.BaseUrl);
            try
            {
                Assert.Contains("GIF Search API Key = " + Key, _game.Run("setting GIF Search API Key = " + Key));
                // Past an earlier test's send cooldown (2 s) and popup (7 s).
                _game.Host.Frames(300);
                body(server);
            }
            finally
            {
                if (_game.Run("screen").Contains("Powered by KLIPY")) _game.Run("click ×");
                ConfigManager.gifApiKey.Value = keyBefore;
                Environment.SetEnvironmentVariable("VIKINGOS_MEDIA_BASE", baseBefore);
                server.Stop();
                if (copy) Directory.Delete(folder, true);
            }
        }

        /// Types the first line, then the other one again and again (frames pass in real time, so answers arrive),
        /// until one answer satisfies done; returns everything printed.
        private string Until(string first, Func<string, bool> done, string again = "frames 1", int seconds = 20)
        {
            var seen = new StringBuilder();
            var clock = Stopwatch.StartNew();
            string output = _game.Run(first);
            seen.Append(output);
            while (!done(output))
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out after:\n" + string.Concat(seen.ToString().TakeLast(3000)));
                Thread.Sleep(30);
                seen.Append(output = _game.Run(again));
            }
            return seen.ToString();
        }

        private static string Sample()
        {
            for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string sample = Path.Combine(dir.FullName, "stubs", "MediaService", "sample");
                if (Directory.Exists(sample)) return sample;
            }
            throw new DirectoryNotFoundException("stubs/MediaService/sample");
        }
    }
}
