// The host's network part: a dedicated server listens (--server [--port N]), a client joins it (--connect 127.0.0.1:N); see stubs/Game/Net/Transport.cs.
using System;
using System.Linq;
using System.Net.Sockets;
using BepInEx.Configuration;
using UnityEngine;
using VelriRen;

namespace VikingOS.Host
{
    public static class Network
    {
        /// The server's port: --port, else the VIKINGOS_PORT environment variable, else 2456.
        public static int Port = int.TryParse(Environment.GetEnvironmentVariable("VIKINGOS_PORT"), out int p) ? p : ZTransport.DefaultPort;
        /// The server this process joins ("127.0.0.1:N"), or null for a world of its own.
        public static string ConnectTo;

        public const string Usage = " [--port N] [--connect 127.0.0.1:N] [--id PLATFORM_ID]";

        /// Takes a network option (false for any other): --port, --connect, --id (the player's platform id, as adminlist.txt lists it).
        public static bool Option(string arg, Func<string> next)
        {
            switch (arg)
            {
                case "--port": Port = int.Parse(next()); return true;
                case "--connect": ConnectTo = next(); return true;
                case "--id": UserInfo.s_localUserId = next(); return true;
                default: return false;
            }
        }

        /// The console line `setting`, there from the title screen on (as the settings window is).
        public static void AddCommands() =>
            new Terminal.ConsoleCommand("setting", "<[Section/]Key> [= value] - shows or changes a VikingOS setting (as the settings window does)", Setting);

        /// Right after ZNet wakes (before the player spawns): the dedicated server listens, a client joins.
        public static void Start(bool server)
        {
            if (server)
            {
                try { ZTransport.Listen(Port); }
                catch (SocketException e) { System.Console.Error.WriteLine("[Host] cannot listen on port " + Port + ": " + e.Message); return; }
            }
            else if (ConnectTo != null)
            {
                int colon = ConnectTo.LastIndexOf(':');
                try { ZTransport.Connect(colon < 0 ? ConnectTo : ConnectTo.Substring(0, colon), colon < 0 ? Port : int.Parse(ConnectTo.Substring(colon + 1))); }
                catch (Exception e)
                {
                    System.Console.Error.WriteLine("[Host] cannot join " + ConnectTo + ": " + (e.InnerException ?? e).Message);
                    Environment.Exit(3);
                }
            }
            else return;
            new GameObject("ZTransport").AddComponent<NetPump>();
        }

        private static void Setting(Terminal.ConsoleEventArgs args)
        {
            string text = args.FullLine.Substring(args[0].Length).Trim();
            int eq = text.IndexOf('=');
            string key = (eq < 0 ? text : text.Substring(0, eq)).Trim();
            ConfigFile config = Plugin.Instance?.Config;
            ConfigDefinition def = config?.Keys.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.Section + "/" + k.Key, key, StringComparison.OrdinalIgnoreCase));
            if (def == null) { args.Context.AddString("no setting \"" + key + "\""); return; }
            ConfigEntryBase entry = config[def];
            if (eq >= 0) entry.SetSerializedValue(text.Substring(eq + 1).Trim());
            args.Context.AddString("[" + def.Section + "] " + def.Key + " = " + entry.GetSerializedValue());
        }

        /// Dispatches what arrived from the other processes, once a frame.
        private sealed class NetPump : MonoBehaviour
        {
            private void Update() => ZTransport.Pump();
        }
    }
}
