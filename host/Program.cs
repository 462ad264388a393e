// The host's command line: parses the options, starts the game and feeds it the lines typed on standard input.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace VikingOS.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try { options = HostOptions.Parse(args); }
            catch (ArgumentException e) { System.Console.Error.WriteLine(e.Message + "\n" + HostOptions.Usage); return 2; }

            var host = new GameHost();
            host.Start(options);

            // Lines are read on their own thread; the game runs frames (about 30 a second) while none is waiting.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (host.Running)
            {
                if (lines.TryTake(out string line, 33))
                {
                    if (System.Console.IsInputRedirected) System.Console.Out.WriteLine("> " + line);
                    host.Run(line);
                }
                else if (lines.IsCompleted) host.Quit();
                else host.Frames(1);
            }
            return 0;
        }
    }
}
