/*
 * Checks, inside the shared host, that the plug-in was loaded through BepInEx's Chainloader. It
 * also checks that both the vikingos_debug report and Harmony's own patch records show every patch
 * class the plug-in lists as applied.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using VelriRen;
using Xunit;

namespace VikingOS.Tests
{
    /// <summary>
    /// Tests in the host collection share one HostFixture and, under xUnit, never run in parallel
    /// with each other.
    /// </summary>
    [Collection("host")]
    public class HostTests
    {
        private readonly HostFixture _game;
        public HostTests(HostFixture game) { _game = game; }

        [Fact]
        public void ThePlugInLoadsAsBepInExLoadsIt()
        {
            Assert.Contains("VikingOS v0.11.0 loaded successfully.", _game.StartOutput);
            Assert.True(Chainloader.PluginInfos.TryGetValue(Plugin.PluginGUID, out var info));
            Assert.Same(Plugin.Instance, info.Instance);
            Assert.True(_game.Host.Running);
        }

        [Fact]
        public void TheHealthReportListsEveryPatchClassAsOk()
        {
            string report = _game.Run("vikingos_debug");
            Assert.Contains("[Console] VikingOS v0.11.0", report);
            Assert.DoesNotContain("DEGRADED", report);
            // Several patch classes share a name (four RegisterPatch), so Harmony's own record is checked too.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == Plugin.PluginGUID).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            // Both lists are private static fields of Plugin read by name, so renaming them breaks
            // this test at run time.
            foreach (string list in new[] { "PatchTypes", "UiPatchTypes" })
            {
                var types = (Type[])typeof(Plugin).GetField(list, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                foreach (Type t in types)
                {
                    // ChatMessagePatch is left out of the report check only; it must still appear
                    // among the types that own one of Harmony's applied patches.
                    if (t.Name != "ChatMessagePatch") Assert.Contains("OK        " + t.Name + "  -  patched", report);
                    Assert.True(applied.Contains(t), t.FullName + " has no patch applied");
                }
            }
            Assert.Contains("session   : live", report);
        }
    }
}
