// Chat jobs in the shared game (one player, its own server): whispers, /trade and /gif as commands, transcript and
// outbox, Always Shout, the chat box settings, item links; KG Chat's override in a game of its own.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VelriRen.ChatOverhaul;
using VelriRen.Configuration;
using Xunit;

namespace VikingOS.Tests
{
    /// What a player does at the chat box: Enter opens it, keys type into it, the mouse rests somewhere.
    internal static class ChatBox
    {
        /// Opens the box (Enter) and clears what an earlier line left in it.
        public static void Open(HostFixture game)
        {
            if (!Chat.instance.HasFocus()) game.Run("key Return");
            Chat.instance.m_input.text = "";
        }

        public static void Type(HostFixture game, string text)
        {
            foreach (char c in text) game.Run("key " + (c == ':' ? "Colon" : c == ' ' ? "Space" : c.ToString()));
        }

        /// Empties the line and presses Enter, which sends nothing and leaves the box.
        public static void Close(HostFixture game)
        {
            Chat.instance.m_input.text = "";
            if (Chat.instance.HasFocus()) game.Run("key Return");
        }

        /// Rests the mouse at a GUI point (top-left origin) and returns the screen drawn there.
        public static string Hover(HostFixture game, Vector2 at)
        {
            game.Mouse("move", at);
            return game.Run("screen");
        }

        /// The middle of the last chat-log link whose id starts so, where `screen` lists it.
        public static Vector2 Link(HostFixture game, string idStart)
        {
            Match m = Regex.Matches(game.Run("screen"), @"Link "".*"" \(([-.\d]+),([-.\d]+),([-.\d]+),([-.\d]+)\) name=" + idStart).Last();
            float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
            return new Vector2(F(1) + F(3) / 2f, F(2) + F(4) / 2f);
        }

        public static GUIControlRecord Control(string text) => GUIHost.LastFrame.FirstOrDefault(r => r.Text == text);

        public static string Chats(HostFixture game) => Path.Combine(game.Host.Root, "BepInEx", "config", "VikingOS", "Chats");
        public static string Transcript(HostFixture game) => Path.Combine(Chats(game), $"chat-{DateTime.Now:yyyy-MM-dd}.log");
        public static string TranscriptText(HostFixture game) => File.Exists(Transcript(game)) ? File.ReadAllText(Transcript(game)) : "";
    }

    [Collection("host")]
    public class ChatJobTests
    {
        private readonly HostFixture _game;
        public ChatJobTests(HostFixture game) { _game = game; }

        [Fact]
        public void WhisperTestWhispersYourselfAndReplyAnswersTheLastWhisper()
        {
            string test = _game.Run("vikingos_whispertest");
            Assert.Contains("7 check(s) passed, none failed.", test);
            Assert.Contains("[Tester → you]</color> hello  /color  size=200 BIG /size  world", test);

            string reply = _game.Run("say /reply back at me");
            Assert.Contains("[you → Tester]</color> back at me", reply);
            Assert.Contains("[Tester → you]</color> back at me", reply);
            Assert.Contains("Usage: /r <message>   ·   replies to Tester.", _game.Run("say /r"));
            Assert.DoesNotContain("back at me", ChatBox.TranscriptText(_game));
        }

        [Fact]
        public void WhisperVerbsAnswerMistakesAndSendNothing()
        {
            WhisperRpc.ResetSession();   // as a session starts: nobody has whispered yet
            string before = ChatBox.TranscriptText(_game);
            Assert.Contains("Nobody has whispered you yet, so there is nobody to reply to.", _game.Run("say /r are you there"));
            Assert.Contains("Usage: /w <player> <message>", _game.Run("say /w"));
            Assert.Contains("No player called \"Nobody\" is online.", _game.Run("say /msg Nobody hi"));
            // The roster a whisper picks from leaves you out: only vikingos_whispertest whispers yourself.
            Assert.Contains("No player called \"Tester\" is online.", _game.Run("say /tell Tester hi"));
            Assert.Equal(before, ChatBox.TranscriptText(_game));
        }

        [Fact]
        public void TradeAndGifAreTakenAsCommandsNotAsChat()
        {
            string trade = _game.Run("say /trade");
            string screen = _game.Run("screen");
            Assert.Contains("Label \"TRADE WITH\"", screen);
            Assert.Contains("Nobody else is on this server right now.", screen);
            _game.Run("click ⇄ Trade");
            string gif = _game.Run("say /GIF");
            Assert.Contains("GIF SEARCH", _game.Run("screen"));
            _game.Run("click GIF: shown");
            Assert.DoesNotContain("Unknown command", trade + gif);
        }

        [Fact]
        public void TheTranscriptKeepsChatAndOutboxLinesGoOutAsShouts()
        {
            string word = "saga" + Environment.TickCount64;
            Assert.Contains("Tester: " + word, _game.Run("say " + word));
            Assert.Matches(@"\d\d:\d\d:\d\d \| normal   \| Tester \(\S+\) \| " + word, ChatBox.TranscriptText(_game));

            string outbox = Path.Combine(ChatBox.Chats(_game), "outbox.txt");
            string header = File.ReadAllText(outbox);
            Assert.StartsWith("# VikingOS outbox.", header);
            File.AppendAllText(outbox, "Herald: hear " + word + "\n# a note " + word + "\n\nplain " + word + "\n");
            string sent = _game.Run("frames 40");
            Assert.Contains("Herald: hear " + word, sent, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("SERVER: plain " + word, sent, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("a note", sent);
            Assert.Equal(header, File.ReadAllText(outbox));
            string log = ChatBox.TranscriptText(_game);
            Assert.Contains("| shout    | Herald (", log);
            Assert.Contains(") | plain " + word, log);
        }

        [Fact]
        public void AlwaysShoutFromTheChatStripSendsEveryLineAsAShout()
        {
            string word = "horn" + Environment.TickCount64;
            ChatBox.Open(_game);
            Assert.Contains("Button \"Shout: OFF\"", _game.Run("screen"));
            _game.Run("click Shout: OFF");
            try
            {
                Assert.True(ConfigManager.alwaysShout.Value);
                _game.Run("say loud " + word);
                Assert.Contains("Button \"Shout: ON\"", _game.Run("screen"));
            }
            finally { _game.Run("click Shout: ON"); ChatBox.Close(_game); }
            Assert.False(ConfigManager.alwaysShout.Value);
            _game.Run("say soft " + word);
            string log = ChatBox.TranscriptText(_game);
            Assert.Matches(@"\| shout    \| Tester \(\S+\) \| loud " + word, log);
            Assert.Matches(@"\| normal   \| Tester \(\S+\) \| soft " + word, log);
        }

        [Fact]
        public void TheChatBoxFollowsItsTextSizeAndClipSettings()
        {
            Chat chat = Chat.instance;
            RectTransform input = (RectTransform)chat.m_input.transform, output = chat.m_output.rectTransform;
            UnityEngine.UI.RectMask2D clip = output.parent.GetComponent<UnityEngine.UI.RectMask2D>();
            string size = ConfigManager.chatTextSize.GetSerializedValue();
            Assert.True(clip != null && clip.enabled);
            try
            {
                Assert.Contains("[5 - Chat] Chat Text Size = 30", _game.Run("setting 5 - Chat/Chat Text Size = 30"));
                Assert.Equal(30f, chat.m_output.fontSize);
                Assert.Equal(30f, chat.m_input.textComponent.fontSize);
                Assert.Equal(49.5f, input.offsetMax.y - input.offsetMin.y, 2);   // the input line grows with the font
                Assert.True(output.offsetMin.y >= input.offsetMax.y + 4f);       // and the log stays above it

                // vikingos_dumpui lists the chat box on the in-game canvas, with its mask and font size.
                string dump = Regex.Match(_game.Run("vikingos_dumpui"), @"vikingos_dumpui: wrote (.+\.txt)").Groups[1].Value;
                string text = File.ReadAllText(dump);
                File.Delete(dump);
                Assert.Matches(@"m_chatWindow +: IngameGui/Chat/Chat_box ", text);
                Assert.Contains("root | RectMask2D |", text);
                Assert.Contains("fontSize=30 style=Normal align=BottomLeft", text);
                _game.Run("setting Chat Log Stays In The Box = false");
                Assert.False(clip.enabled);
            }
            finally { _game.Run("setting Chat Text Size = " + size); _game.Run("setting Chat Log Stays In The Box = true"); }
            Assert.True(clip.enabled);
            Assert.Equal(ConfigManager.chatTextSize.Value, chat.m_output.fontSize);
        }

        [Fact]
        public void ADraggedItemBecomesALinkWhoseHoverShowsTheTooltip()
        {
            Inventory bag = Player.m_localPlayer.GetInventory();
            int before = bag.CountItems("Resin");
            _game.Run("spawn Resin 1");
            string shared = _game.Run("drag Resin Drag an item");
            Assert.Matches("Tester: shared <link=\"VikingOS_item:[0-9a-f]+-\\d+\"><sprite name=\"buiitem_resin_0\"> Resin</link>", shared);
            Assert.Equal(before + 1, bag.CountItems("Resin"));   // shared, not dropped
            Assert.Contains("| normal+item | Tester (", ChatBox.TranscriptText(_game));

            // The mouse over the link's text in the chat log brings up the item's tooltip.
            ChatBox.Open(_game);
            try
            {
                Vector2 at = ChatBox.Link(_game, "VikingOS_item:");
                Assert.Contains("Label \"RESIN\"", ChatBox.Hover(_game, at));
                Assert.DoesNotContain("Label \"RESIN\"", ChatBox.Hover(_game, at - new Vector2(0f, 200f)));
            }
            finally { _game.Run("mouse move -1 -1"); ChatBox.Close(_game); }
        }

        [Fact]
        public void KgChatIsKeptOutUnlessTheSettingLetsItIn()
        {
            string root = Directory.CreateTempSubdirectory("vikingos-kgchat-").FullName;
            try
            {
                string blocked = HostProcess.Run(root, new[] { "--name", "Tester", "--mods", "kgchat" }, "vikingos_debug", "say hi :fire:");
                Assert.Contains("VikingOS blocked it", blocked);
                Assert.Contains("OK        KG Chat override  -  KG Chat install suppressed", blocked);
                Assert.DoesNotContain("KG Chat replaced the game's chat window.", blocked);
                Assert.Contains("[Chat] Tester: hi <sprite name=\"fire\">", blocked);

                // On at start (KG patched), off at the title screen: KG installs, and the health line says it was let in.
                string letIn = HostProcess.Run(root, new[] { "--name", "Tester", "--title", "--mods", "kgchat" },
                    "setting Disable KG Chat = false", "play", "vikingos_debug");
                Assert.Contains("KG Chat replaced the game's chat window.", letIn);
                Assert.Contains("OK        KG Chat override  -  KG Chat is installed and VikingOS is configured to leave it alone", letIn);
                Assert.DoesNotContain("install suppressed", letIn);

                string cfg = Path.Combine(root, "BepInEx", "config", "weldevex.VikingOS.cfg");
                Assert.Contains("Disable KG Chat = false", File.ReadAllText(cfg));
                // Off at start (KG left unpatched), on again at the title screen: KG takes the chat over as it wakes, and the check sees it.
                string kept = HostProcess.Run(root, new[] { "--name", "Tester", "--title", "--mods", "kgchat" },
                    "vikingos_debug", "setting Disable KG Chat = true", "play", "vikingos_debug");
                Assert.Contains("KG Chat is installed and VikingOS is configured to leave it alone", kept);
                Assert.Contains("KG Chat replaced the game's chat window.", kept);
                Assert.Contains("DEGRADED  KG Chat override  -  KG Chat took over the chat window despite the override", kept);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
