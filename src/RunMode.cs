using UnityEngine;
using UnityEngine.Rendering;

namespace VelriRen
{
    /// <summary>
    /// Decides what role this launch of the mod plays, once, at plugin load.
    /// A dedicated server must not paint UI or alter anything that renders on
    /// the local player.
    /// </summary>
    internal static class RunMode
    {
        // GraphicsDeviceType is captured the one time we need it and cached, so
        // every later query is a plain field read.
        private static readonly bool _isDedicatedServer =
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// <summary>True when no graphics device was ever created (-batchmode -nographics).</summary>
        public static bool IsDedicatedServer
        {
            // The value is fixed for the whole process lifetime. A graphics device cannot appear
            // later, so the value never goes stale.
            get { return _isDedicatedServer; }
        }

        /// <summary>
        /// True only when the mod is running as a normal game client and is
        /// therefore allowed to paint UI and hide vanilla HUD elements.
        /// </summary>
        public static bool HasUI
        {
            get { return !_isDedicatedServer; }
        }

        public static string Describe()
        {
            // This string is logged once at load, so it describes what the server half of the mod
            // still does.
            return _isDedicatedServer
                ? "dedicated server (no UI; chat policy and item-link routing only)"
                : "client (full UI)";
        }
    }
}
