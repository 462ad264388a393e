// One started game shared by every test that needs the plug-in running (the plug-in and the stand-ins keep static state).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VikingOS.Host;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("VikingOS.Tests.HostLast", "VikingOS.Tests")]

namespace VikingOS.Tests
{
    /// Tests that drive the game put [Collection("host")] on their class and take a HostFixture in the constructor.
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }

    /// The game starts after the plain unit tests, which set up their own stand-in objects and globals.
    public sealed class HostLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName == "host");
    }

    public sealed class HostFixture : IDisposable
    {
        /// The game, started the way `dotnet run --project host` starts it (a player named Tester in a fresh root).
        public GameHost Host { get; } = new GameHost();
        /// Everything printed while the game started (the log, the console).
        public string StartOutput { get; }

        public HostFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "vikingos-host-tests-" + Environment.ProcessId);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            StartOutput = Host.Start(new HostOptions { Root = root, Name = "Tester" });
        }

        /// Runs a typed line as a player would type it (console command, `say ...`, `spawn ...`, `key ...`, ...)
        /// and returns what it printed, the frames after it included.
        public string Run(string line) => Host.Run(line);

        /// A `mouse` line at a point as `screen` lists it, e.g. Mouse("drag", at, "ctrl").
        public string Mouse(string verb, UnityEngine.Vector2 at, string more = "") => Run(FormattableString.Invariant($"mouse {verb} {at.x} {at.y} {more}"));

        /// Closes the inventory with its key (Tab) if it is open.
        public void CloseInventory() { if (global::InventoryGui.IsVisible()) Run("key Tab"); }

        /// Presses the left button there, drags by so much and lets go, the modifiers (e.g. "ctrl") held for each event.
        public void Drag(UnityEngine.Vector2 from, UnityEngine.Vector2 by, string mods = "")
        {
            Mouse("down", from, mods);
            Mouse("drag", from + by, mods);
            Mouse("up", from + by, mods);
        }

        public void Dispose()
        {
            Host.Quit();
            try { Directory.Delete(Host.Root, true); } catch (IOException) { }
        }
    }
}
