/*
 * Runs a console self-test of whispers by sending one to the local player's own id. It then reads
 * WhisperRpc's test counters and reply target, and compares the day's chat transcript size before
 * and after. Results go to a TestReport bound to the console context. The report ends with a
 * summary unless the test stops early because there is no world or chat is switched off.
 */
using System;
using System.IO;
using BepInEx.Logging;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Console self-test for whispers: whispers yourself and checks the receive, sanitise and
    /// reply paths, and that nothing reached the chat transcript.
    /// </summary>
    internal static class WhisperTest
    {
        // Markup that must NOT reach a recipient: a closing colour tag and an embedded size.
        private const string Hostile = "hello </color><size=200>BIG</size> world";

        public static void Run(Terminal.ConsoleEventArgs args)
        {
            // Writes ONLY the command scrollback.
            TestReport report = new TestReport(args.Context);

            if (Player.m_localPlayer == null || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                report.Line("vikingos_whispertest: not in a world yet (" + SessionState.Describe() + ").");
                return;
            }

            if (!ChatFeatures.Enabled)
            {
                report.Line("vikingos_whispertest: VikingOS chat is switched off on this server, so whisper is not installed.");
                return;
            }

            try
            {
                // The same id is passed as the target and expected as the sender, so the checks
                // below compare both against it.
                long myUid = ZNet.GetUID();
                string myName = Player.m_localPlayer.GetPlayerName();
                report.Line("whispertest: whispering yourself (" + myName + ", " + myUid.ToString("x") + "). A routed RPC aimed at your");
                report.Line("             own uid is handled in process, so the whole path runs for real.");

                // Measured before sending, so an unchanged byte count afterwards shows the whisper
                // path wrote nothing to the transcript.
                long linesBefore = TranscriptLength();

                // Resets the counters so a ReceivedCount of exactly 1 means this whisper alone
                // reached the handler.
                WhisperRpc.ForTesting.Forget();
                // The checks read ForTesting straight after Send returns, so they assume the
                // self-addressed RPC is handled in process, as the report line above states.
                WhisperRpc.Send(myUid, myName, Hostile);

                report.Check(WhisperRpc.ForTesting.ReceivedCount == 1,
                    "the whisper came back round to the receiving handler (got " + WhisperRpc.ForTesting.ReceivedCount + ")");
                report.Check(WhisperRpc.ForTesting.LastReceivedFrom == myUid,
                    "it arrived attributed to you, which is the uid a reply will aim at");

                string text = WhisperRpc.ForTesting.LastReceivedText ?? string.Empty;
                // Sanitise swaps each angle bracket for a space, so the hostile string arrives as
                // "hello  /color  size=200 BIG /size  world" with no bracket left.
                report.Check(text.IndexOf('<') < 0 && text.IndexOf('>') < 0,
                    "the markup was STRIPPED - a peer cannot reformat your chat window through a whisper");

                // Prints the received text only when a bracket got through, to show what leaked.
                if (text.IndexOf('<') >= 0 || text.IndexOf('>') >= 0)
                {
                    report.Line("        received: " + text);
                }

                // Checks the words around the markup, so a sanitiser that dropped the whole
                // message would fail here.
                report.Check(text.Contains("hello") && text.Contains("world"),
                    "the actual words survived - the sanitiser took the markup and nothing else");
                report.Check(WhisperRpc.CanReply,
                    "/r is now live, so a whisper you receive is answerable");
                report.Check(WhisperRpc.ForTesting.ReplyTargetId == myUid,
                    "/r would answer " + WhisperRpc.ForTesting.ReplyTargetName
                        + " (" + WhisperRpc.ForTesting.ReplyTargetId.ToString("x") + ")");

                long linesAfter = TranscriptLength();
                report.Check(linesAfter == linesBefore,
                    "NOTHING was written to the chat transcript (" + Path.GetFileName(TranscriptPath()) + " "
                        + "unchanged at " + linesAfter + " bytes)");

                report.Line("             Check the chat window: one [you -> name] line and one [name -> you] line,");
                report.Line("             both violet, with the markup showing as plain text.");
            }
            catch (Exception ex) { report.Fail($"the test threw: {ex.Message}"); Log.LogError(ex.ToString()); }

            // Reached after success or after a caught exception; the two early returns above skip
            // it.
            report.Summary();
        }

        /// <summary>
        /// Path of today's chat transcript, whether or not it exists yet.
        /// </summary>
        private static string TranscriptPath()
            => ModPaths.InConfigDir(Path.Combine("Chats", $"chat-{DateTime.Now:yyyy-MM-dd}.log"));

        /// <summary>The transcript's byte count, <c>0</c> when it does not exist, or <c>-1</c> when it cannot be measured right now.</summary>
        private static long TranscriptLength()
        {
            try
            {
                string path = TranscriptPath();
                // A file not yet created counts as 0 bytes, so a day with no transcript still
                // compares equal before and after.
                return File.Exists(path) ? new FileInfo(path).Length : 0L;
            }
            catch (Exception ex)
            {
                // -1 marks a failed measurement, distinct from the 0 of a missing file.
                Log.LogWarning("could not measure the transcript: " + ex.Message);
                return -1L;
            }
        }

        private static readonly ManualLogSource Log = Logger.CreateLogSource("VikingOS.WhisperTest");
    }
}
