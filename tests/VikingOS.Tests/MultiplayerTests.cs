// Several players: a dedicated server and two clients, each a host process of its own, talking over loopback TCP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VikingOS.Tests
{
    /// <summary>
    /// xUnit makes a new instance of this class for each test, so every test gets its own temp
    /// root, its own port and its own list of processes. Dispose stops the processes before it
    /// deletes the root.
    /// </summary>
    public sealed class MultiplayerTests : IDisposable
    {
        /// <summary>
        /// Every game's --root folder lives under this directory, so the server and each client
        /// keep their own config and save files apart.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("vikingos-mp-").FullName;
        private readonly int _port;
        private readonly List<HostProcess> _games = new List<HostProcess>();

        public MultiplayerTests()
        {
            // Binding to port 0 lets the system choose a free port. The number is read back and
            // the listener released, so the dedicated server can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        /// <summary>
        /// CreateDirectory also succeeds on a folder that already exists. A test can seed files
        /// into Dir("server") first, and Start later gets the same path.
        /// </summary>
        private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

        /// The dedicated server, then the named clients; returns once every client has entered the world.
        private HostProcess[] Start(Dictionary<string, string> ids, params string[] names)
        {
            // Clients are launched only after the server reports that it is listening; otherwise
            // their connect would find no listener.
            var server = new HostProcess(Dir("server"), "--server", "--port", _port.ToString());
            _games.Add(server);
            server.WaitFor("[Net] server listening");
            var clients = names.Select(n => new HostProcess(Dir(n), new[] { "--connect", "127.0.0.1:" + _port, "--name", n }
                .Concat(ids != null && ids.ContainsKey(n) ? new[] { "--id", ids[n] } : new string[0]).ToArray())).ToList();
            _games.AddRange(clients);
            // The clients must have entered the world, and the server must have logged each join,
            // before any test sends a command that needs both sides.
            foreach (HostProcess c in clients) c.WaitFor("entered the world");
            foreach (string n in names) server.WaitFor("[Net] " + n + " joined");
            // The array holds the server first, then the clients in the order of names; Three
            // relies on this order.
            return new[] { server }.Concat(clients).ToArray();
        }

        [Fact]
        public void WhispersRepliesItemLinksAndTheServerTranscript()
        {
            var (server, alice, bob) = Three(Start(null, "Alice", "Bob"));
            alice.Send("say /w Bob hi");
            // The line counts only once it shows up with the closing color tag, meaning it reached
            // Bob as a formatted whisper.
            bob.WaitFor("[Alice → you]</color> hi");
            // /r goes back to whoever whispered last, so Bob's reply ends up with Alice.
            bob.Send("say /r yo");
            alice.WaitFor("[Bob → you]</color> yo");

            alice.Send("spawn Wood 2");
            // Dragging the spawned wood onto the chat field labelled "Drag an item" shares it as a
            // link tag in chat.
            alice.Send("drag Wood Drag an item");
            bob.WaitFor("Alice: shared <link=\"VikingOS_item:");
            // Bob opens his chat, rests the pointer on the link where his screen lists it and sees the item's tooltip.
            bob.Send("key Return");
            // Poll asks for "screen" again and again, because the chat has to open and lay out
            // before the link's line shows up.
            bob.Poll("screen", "name=VikingOS_item:");
            string link;
            // The last matching line is used, so the rectangle comes from the newest screen dump.
            lock (bob.Output) link = bob.Output.Last(l => l.Contains("name=VikingOS_item:"));
            // Group 0 is the whole match, so Skip(1) leaves the four numbers x, y, width and
            // height. For example, (10,20,40,16) gives a centre of 10 + 40/2 = 30 and 20 + 16/2 =
            // 28.
            float[] r = Regex.Match(link, @"\(([-.\d]+),([-.\d]+),([-.\d]+),([-.\d]+)\)").Groups.Values.Skip(1).Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
            // Formatting with the invariant culture writes decimals with a dot, whatever the
            // machine's culture.
            bob.Send(FormattableString.Invariant($"mouse move {r[0] + r[2] / 2} {r[1] + r[3] / 2}"));
            // A "WOOD" label proves the hover found the link; the Return that follows closes the
            // chat again.
            bob.Poll("screen", "Label \"WOOD\"");
            bob.Send("key Return");

            // 100 m off, beyond speaking range, Bob gets Alice's chat line but no longer her item link.
            bob.Send("goto 100 0");
            // Alice only speaks after the host confirms Bob's new position, so the range check
            // sees him 100 m away.
            bob.WaitFor("[Host] Bob is at (100, 0)");
            alice.Send("drag Wood Drag an item");
            alice.Send("say hello everyone");
            bob.WaitFor("Alice: hello everyone");
            // Bob's output still holds the first share line, so exactly one match means the second
            // share never reached him.
            lock (bob.Output) Assert.Single(bob.Output, l => l.Contains("Alice: shared"));
            string chats = Path.Combine(server.Root, "BepInEx", "config", "VikingOS", "Chats");
            // The server's transcript is checked with Until, because the log file may be written
            // only after Bob has already seen the line.
            Until(() => Directory.GetFiles(chats, "chat-*.log").Select(File.ReadAllText).Any(t => t.Contains("| Alice (") && t.Contains("hello everyone") && t.Contains("normal+item")));
        }

        [Fact]
        public void ATradeSwapsItemsThroughTheServerEscrow()
        {
            // Alice played here before: her partner dropped out after both confirmed, so the server holds her 5 Wood as a refund.
            File.WriteAllText(Path.Combine(Dir("Alice"), "character.json"), "{ \"name\": \"Alice\", \"id\": 4242424242 }");
            string escrow = Path.Combine(Directory.CreateDirectory(Path.Combine(Dir("server"), "BepInEx", "config", "VikingOS")).FullName, "trades.json");
            // The escrow file is written before the server starts, so it is read when the server
            // starts up.
            File.WriteAllText(escrow, "{ \"deposits\": [ { \"id\": \"4242-r\", \"party\": 4242424242, \"partner\": 4242424242, \"partyName\": \"Alice\", \"items\": [ { \"prefab\": \"Wood\", \"stack\": 5 } ] } ] }");
            var (server, alice, bob) = Three(Start(null, "Alice", "Bob"));
            alice.Poll("inv", "row 0: Wood x5 |");   // returned as she joins
            bob.Send("spawn Stone 3");
            alice.Send("say /trade Bob");
            // Alice's trade window only opens its drop area once Bob has accepted.
            bob.Poll("screen", "Button \"Accept\"");
            bob.Send("click Accept");
            alice.Poll("screen", "Drag items here");
            alice.Send("drag Wood Drag items here");
            bob.Send("drag Stone Drag items here");
            // Each side must see the other's offer before the two confirmations are sent.
            bob.Poll("screen", "Wood  ×5");
            alice.Poll("screen", "Stone  ×3");
            alice.Send("click Confirm this trade");
            bob.Send("click Confirm this trade");
            // After both confirm, each player's first inventory row holds what the partner
            // offered.
            alice.Poll("inv", "row 0: Stone x3 |");
            bob.Poll("inv", "row 0: Wood x5 |");
            Until(() => !File.ReadAllText(escrow).Contains("\"id\""));   // both bundles collected, escrow empty
        }

        [Fact]
        public void ServerEmotesAndServerOwnedSettingsReachTheClientsAndTheLockHolds()
        {
            // The server offers one emote, named after its file, and the admin list names only the
            // id Bob is started with.
            string emotes = Directory.CreateDirectory(Path.Combine(Dir("server"), "BepInEx", "config", "VikingOS", "emotes")).FullName;
            File.WriteAllBytes(Path.Combine(emotes, "shieldwall.png"), TinyPng());
            File.WriteAllText(Path.Combine(Dir("server"), "adminlist.txt"), "Steam_42\n");
            var (server, alice, bob) = Three(Start(new Dictionary<string, string> { ["Bob"] = "Steam_42" }, "Alice", "Bob"));
            bob.WaitFor("(server uid");
            // Bob's connect line ends with "admin)" because his id is on the server's admin list.
            Assert.Contains("admin)", bob.Output.First(l => l.Contains("[Net] connected")));

            alice.Poll("vikingos_emotes", ":shieldwall:");
            alice.Send("vikingos_emotereload");
            // An emote reload from a player who is not an admin is refused. Bob's reload is
            // accepted and reports the single emote.
            alice.WaitFor("the server refused the emote reload");
            bob.Send("vikingos_emotereload");
            bob.WaitFor("the server is now offering 1 emote(s)");

            alice.Send("setting Always Shout = true");
            alice.WaitFor("is locked by the server; the change is refused");
            // Alice's refused change leaves her value at false, and Poll keeps asking until the
            // answer shows it.
            alice.Poll("setting Always Shout", "Always Shout = false");
            bob.Send("setting Always Shout = true");
            // Bob's change, made as admin, reaches Alice and the server alike.
            alice.Poll("setting Always Shout", "Always Shout = true");
            server.Poll("setting Always Shout", "Always Shout = true");

            // The lock itself is the server's: Alice cannot switch it off, so her line still goes out as a shout.
            alice.Send("setting 1 - General/Lock Configuration = false");
            // The command names the setting as section/key, while the refusal message prints it as
            // section.key.
            alice.WaitFor("\"1 - General.Lock Configuration\" is locked by the server; the change is refused");
            alice.Send("setting Always Shout = false");
            alice.Send("say steady");
            string chats = Path.Combine(server.Root, "BepInEx", "config", "VikingOS", "Chats");
            // Alice turned Always Shout off locally, yet the server still logs her line in the
            // shout column, because the locked value stays in force.
            Until(() => Directory.GetFiles(chats, "chat-*.log").Select(File.ReadAllText).Any(t => t.Contains("| shout    | Alice (") && t.Contains("steady")));
        }

        /// <summary>
        /// Needs at least three games; Start with two names returns exactly three.
        /// </summary>
        private static (HostProcess, HostProcess, HostProcess) Three(HostProcess[] g) => (g[0], g[1], g[2]);

        /// <summary>
        /// Checks the condition first, then every 200 ms, and fails with "timed out" once the limit
        /// (20 s unless given) has passed.
        /// </summary>
        private static void Until(Func<bool> done, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(200);
            }
        }

        // A small PNG: one of the plug-in's own embedded emoji.
        private static byte[] TinyPng()
        {
            using Stream s = typeof(VelriRen.Plugin).Assembly.GetManifestResourceStream("VelriRen.EmojiAssets.twemoji.1f44d.png");
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        public void Dispose()
        {
            // Every process is stopped before the root is deleted, so none of them still holds a
            // file inside it.
            foreach (HostProcess g in _games) g.Dispose();
            // An IOException while deleting is ignored, so cleanup never fails a test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// One host process: lines go to its standard input, its output is collected line by line.
        internal sealed class HostProcess : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// Stdout and stderr lines both land in this one list, in the order they arrive. The
            /// reader callbacks and the test thread all lock on the list itself.
            /// </summary>
            public readonly List<string> Output = new List<string>();
            public string Root { get; }

            public HostProcess(string root, params string[] args)
            {
                Root = root;
                // Host.dll is run from the test output folder. It goes through the dotnet host
                // named by DOTNET_HOST_PATH when that is set, and through "dotnet" otherwise.
                var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
                // --root always comes first, followed by the caller's arguments. ArgumentList
                // passes each one as a separate argument.
                foreach (string a in new[] { "--root", root }.Concat(args)) info.ArgumentList.Add(a);
                _process = new Process { StartInfo = info };
                _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
                _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
                _process.Start();
                // Asynchronous line reading has to start after Start, or the OutputDataReceived
                // and ErrorDataReceived handlers never fire.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            /// <summary>
            /// Flushing after every line hands each command to the host straight away.
            /// </summary>
            public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

            /// <summary>
            /// Only lines at index from or later count, so older output cannot satisfy a newer
            /// wait.
            /// </summary>
            private bool Has(string text, int from) { lock (Output) return Output.Skip(from).Any(l => l.Contains(text)); }

            public void WaitFor(string text, int seconds = 30, int from = 0)
            {
                var clock = Stopwatch.StartNew();
                while (!Has(text, from))
                {
                    // Fails when the time is up or the process has exited. Has is checked first,
                    // so a line that arrived just before the exit still passes. The failure prints
                    // the last 60 lines.
                    if (clock.Elapsed.TotalSeconds > seconds || _process.HasExited)
                        lock (Output) Assert.Fail($"\"{text}\" did not show in {Root}:\n" + string.Join("\n", Output.TakeLast(60)));
                    Thread.Sleep(100);
                }
            }

            /// Types the line again (about every half second) until its answer holds the text.
            public void Poll(string line, string text, int seconds = 30)
            {
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    int from;
                    lock (Output) from = Output.Count;
                    Send(line);
                    Thread.Sleep(500);
                    if (Has(text, from)) return;
                    // Calling WaitFor with zero seconds is a last look at the output: if the text
                    // is still missing, it fails with the same tail of the output that WaitFor
                    // prints.
                    if (clock.Elapsed.TotalSeconds > seconds) WaitFor(text, 0, from);
                }
            }

            public void Dispose()
            {
                // Closing stdin signals end of input to the host. If it has not exited within 10
                // s, the whole process tree is killed.
                try { _process.StandardInput.Close(); } catch (IOException) { }
                if (!_process.WaitForExit(10000)) _process.Kill(true);
                _process.Dispose();
            }
        }
    }
}
