using VelriRen.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace VelriRen.ChatOverhaul
{
  /// <summary>
  /// VikingOS chat features (GIFs, emoji, whispers, item shares).
  /// Server-owned ("4 - Compatibility/Enable VikingOS Chat"), latched once
  /// per session.
  /// </summary>
  internal static class ChatFeatures
  {
    private static readonly ManualLogSource Log = Logger.CreateLogSource("VikingOS.ChatFeatures");

    /// <summary>
    /// Defaults to on so code running before a world is joined behaves as enabled.
    /// </summary>
    private static bool _enabled = true;
    private static bool _latched;

    public static bool Enabled => _enabled;

    public static void LatchForSession()
    {
      // The first call per session wins; later config changes are ignored until ResetSession.
      if (_latched)
      {
        return;
      }
      _latched = true;

      // A missing config entry reads as on.
      _enabled = ConfigManager.chatEnabled == null || ConfigManager.chatEnabled.Value;
      if (_enabled)
      {
        Diagnostics.Trace(() => "chat features enabled for this session.");
      }
      else
      {
        Log.LogInfo(
          "VikingOS chat is switched OFF for this session by the server " +
          "('Enable VikingOS Chat' in the server's weldevex.VikingOS.cfg). " +
          "The vanilla chat is left alone. Changing it takes a server restart.");
      }
    }

    // Clears the latch so the next world decides afresh.
    public static void ResetSession()
    {
      _latched = false;
      // Back to the pre-join default so nothing is left off between worlds.
      _enabled = true;
    }

    public static string Describe()
    {
      // Describe tells "not decided" apart from "on", which Enabled alone cannot.
      if (!_latched)
      {
        return "not decided yet (no world joined)";
      }
      return _enabled ? "on" : "off (server switched it off)";
    }
  }
}
