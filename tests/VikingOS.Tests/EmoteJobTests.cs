// Emote jobs in the shared game (one player, its own server): :name: sprites, emojipacks and the server library,
// vikingos_emotes / vikingos_emotereload, typed completion and the emoji picker.
using System.IO;
using System.Linq;
using UnityEngine;
using VelriRen.ChatOverhaul;
using Xunit;

namespace VikingOS.Tests
{
    [Collection("host")]
    public class EmoteJobTests
    {
        private readonly HostFixture _game;
        public EmoteJobTests(HostFixture game) { _game = game; }

        private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_game.Host.Root, "BepInEx", "config", "VikingOS", name)).FullName;

        private static byte[] Png(string code)
        {
            using Stream s = typeof(VelriRen.Plugin).Assembly.GetManifestResourceStream("VelriRen.EmojiAssets.twemoji." + code + ".png");
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// Frames until the emote atlas has been rebuilt with (or without) the named emote.
        private void AwaitAtlas(string name, bool ready)
        {
            for (int i = 0; i < 60 && EmoteRenderer.IsReady(name) != ready; i++) _game.Run("frames 5");
            Assert.Equal(ready, EmoteRenderer.IsReady(name));
        }

        [Fact]
        public void TypedShortcodesBecomeSpritesAndUnknownOnesStayText()
        {
            string line = _game.Run("say hail :fire: :HEART: :wave: :nosuch: 3:100");
            Assert.Contains("Tester: hail <sprite name=\"fire\"> <sprite name=\"heart\"> <sprite anim=\"", line);
            Assert.Contains("\"> :nosuch: 3:100", line);
        }

        [Fact]
        public void PackAndServerEmotesArePickedUpAndABrokenFileIsRefused()
        {
            string pack = Path.Combine(Folder("emojipacks"), "packraven.png");
            string served = Path.Combine(Folder("emotes"), "shieldbash.png"), broken = Path.Combine(Folder("emotes"), "cracked.png");
            int before = EmoteRenderer.Count;
            File.WriteAllBytes(pack, Png("1f525"));
            File.WriteAllBytes(served, Png("1f44d"));
            File.WriteAllBytes(broken, new byte[] { 1, 2, 3, 4 });
            try
            {
                // In a world of its own the player is the server, so the rescan runs here at once.
                string reload = _game.Run("vikingos_emotereload");
                Assert.Contains("vikingos_emotereload: now offering 1 emote(s).", reload);
                Assert.Contains("not offering 'cracked.png' - it is not a readable PNG or GIF.", reload);
                _game.Run("vikingos_emotes");
                AwaitAtlas("packraven", true);
                string list = _game.Run("vikingos_emotes");
                Assert.Contains($"vikingos_emotes: {before + 2} emoji(s) ready in all - 1 of them this server's own:", list);
                Assert.Contains("  :shieldbash:", list);
                Assert.DoesNotContain("cracked", list);
                Assert.Contains("Tester: <sprite name=\"packraven\"> <sprite name=\"shieldbash\">", _game.Run("say :packraven: :shieldbash:"));
            }
            finally
            {
                File.Delete(pack);
                File.Delete(served);
                File.Delete(broken);
                Assert.Contains("now offering 0 emote(s).", _game.Run("vikingos_emotereload"));
                _game.Run("vikingos_emotes");
                AwaitAtlas("packraven", false);
            }
        }

        [Fact]
        public void TypingAShortcodeOffersTheStripAndAFullNameClosesItself()
        {
            ChatBox.Open(_game);
            try
            {
                ChatBox.Type(_game, ":fi");
                _game.Run("frames 1");
                Assert.Contains("Label \":fi...\"", _game.Run("screen"));
                // The strip's match is the image above its status line; the mouse on it names it, a click puts it in.
                Vector2 first = GUIHost.LastFrame.TakeWhile(r => r.Text != ":fi...").Last(r => r.Kind == "Image").Rect.center;
                Assert.Contains("Label \":fire:\"", ChatBox.Hover(_game, first));
                _game.Mouse("down", first);
                _game.Mouse("up", first);
                Assert.Equal(":fire: ", Chat.instance.m_input.text);

                // A full name followed by a space gains its closing colon, a half name does not; Enter closes the last one.
                ChatBox.Type(_game, ":wink :smi :heart");
                Assert.Equal(":fire: :wink: :smi :heart", Chat.instance.m_input.text);
                string sent = _game.Run("key Return");
                Assert.Contains("Tester: <sprite name=\"fire\"> <sprite name=\"wink\"> :smi <sprite name=\"heart\">", sent);
            }
            finally { _game.Run("mouse move -1 -1"); ChatBox.Close(_game); }
        }

        [Fact]
        public void TheEmojiPickerOpensFromTheChatStripAndInsertsTheClickedEmoji()
        {
            ChatBox.Open(_game);
            try
            {
                ChatBox.Type(_game, "look ");
                _game.Run("click ☺ Emoji");
                _game.Run("frames 1");
                string screen = _game.Run("screen");
                Assert.Contains($"Label \"{EmoteRenderer.Previews.Count} EMOJI - CLICK TO CHAT ONE\"", screen);
                Assert.Contains("Button \"☺ Emoji: shown\"", screen);
                // The grid's cells are the images below the header, sorted by name: the first is :fire:.
                Vector2 cell = GUIHost.LastFrame.SkipWhile(r => !r.Text.EndsWith("EMOJI - CLICK TO CHAT ONE")).First(r => r.Kind == "Image" && r.Text != "1x1").Rect.center;
                Assert.Contains("Label \":fire:\"", ChatBox.Hover(_game, cell));
                _game.Mouse("down", cell);
                _game.Mouse("up", cell);
                Assert.Equal("look :fire: ", Chat.instance.m_input.text);
                _game.Run("key Escape");
                Assert.DoesNotContain("EMOJI - CLICK TO CHAT ONE", _game.Run("screen"));
            }
            finally { _game.Run("mouse move -1 -1"); ChatBox.Close(_game); }
        }
    }
}
