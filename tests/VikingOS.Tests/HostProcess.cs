// A game in a process of its own (title screen, a prepared game folder): typed lines in, everything it printed out.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VikingOS.Tests
{
    internal static class HostProcess
    {
        /// Starts Host.dll on the root with the options, types the lines, then quits and returns stdout and stderr.
        public static string Run(string root, string[] options, params string[] lines)
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--root", root }.Concat(options)) info.ArgumentList.Add(a);
            using Process p = Process.Start(info);
            var err = p.StandardError.ReadToEndAsync();
            foreach (string line in lines.Append("quit")) p.StandardInput.WriteLine(line);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(60000)) p.Kill(true);
            return output + err.Result;
        }
    }
}
