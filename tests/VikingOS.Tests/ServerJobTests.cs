// Job 27 beyond MultiplayerTests' routing: the dedicated server patches no UI, and its chat policy and outbox reach a client.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using VelriRen;
using Xunit;

namespace VikingOS.Tests
{
    public sealed class ServerJobTests
    {
        [Fact]
        public void TheServerPatchesNoUiAndItsChatPolicyAndOutboxReachTheClient()
        {
            // A temp root of its own, apart from any other test, holds the server's and the
            // client's folders.
            string root = Directory.CreateTempSubdirectory("vikingos-server-").FullName;
            try
            {
                // The same probe as in MultiplayerTests: bind port 0, read back the chosen port,
                // then release it for the server.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
                probe.Stop();
                string config = Directory.CreateDirectory(Path.Combine(root, "server", "BepInEx", "config")).FullName;
                // The config is written before the server starts, so the server starts with
                // VikingOS chat switched off in section "5 - Chat".
                File.WriteAllText(Path.Combine(config, "weldevex.VikingOS.cfg"), "[5 - Chat]\nEnable VikingOS Chat = false\n");

                using var server = new MultiplayerTests.HostProcess(Path.Combine(root, "server"), "--server", "--port", port);
                server.WaitFor("Running as dedicated server (no UI; chat policy and item-link routing only).");
                server.WaitFor("[Net] server listening");
                int from;
                // The count taken before vikingos_debug limits the report to this one answer.
                lock (server.Output) from = server.Output.Count;
                server.Send("vikingos_debug");
                // The "quests    :" line is awaited before the report is read.
                server.WaitFor("quests    :", from: from);
                string report;
                lock (server.Output) report = string.Join("\n", server.Output.Skip(from));
                // Reads a private static Type[] field of Plugin by reflection, so the test checks
                // the plug-in's own patch lists.
                Type[] Patches(string list) => (Type[])typeof(Plugin).GetField(list, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Type[] shared = Patches("PatchTypes");
                // Every shared patch type except ChatMessagePatch must appear in the report as
                // patched.
                foreach (Type t in shared.Where(t => t.Name != "ChatMessagePatch")) Assert.Contains("OK        " + t.Name + "  -  patched", report);
                // A UI patch type that is not also in the shared list must not be mentioned at all
                // on the dedicated server.
                foreach (Type t in Patches("UiPatchTypes").Where(t => shared.All(s => s.Name != t.Name))) Assert.DoesNotContain(t.Name, report);
                Assert.Contains("chat      : off (server switched it off)", report);

                using var alice = new MultiplayerTests.HostProcess(Path.Combine(root, "alice"), "--connect", "127.0.0.1:" + port, "--name", "Alice");
                alice.WaitFor("entered the world");
                // Poll keeps asking until the server's chat switch has reached the client.
                alice.Poll("vikingos_debug", "chat      : off (server switched it off)");

                string chats = Path.Combine(config, "VikingOS", "Chats");
                // A line appended to outbox.txt is broadcast under the name SERVER and written to
                // a chat log. The outbox then no longer holds it.
                File.AppendAllText(Path.Combine(chats, "outbox.txt"), "hello from the hall\n");
                alice.WaitFor("[Chat] SERVER: hello from the hall");
                server.WaitFor("outbox -> all: SERVER: hello from the hall");
                Assert.Contains(Directory.GetFiles(chats, "chat-*.log").Select(File.ReadAllText), t => t.Contains("| SERVER (None_) | hello from the hall"));
                Assert.DoesNotContain("hello from the hall", File.ReadAllText(Path.Combine(chats, "outbox.txt")));
            }
            finally
            {
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }
    }
}
