using VelriRen.Configuration;
using HarmonyLib;

namespace VelriRen.ChatOverhaul
{
  /// <summary>
  /// Force every outgoing message to be a shout when the config asks for it,
  /// whatever modifier the player is holding.
  ///
  /// A type override (Normal becomes Shout) rather than a text prefix: vanilla
  /// does the shouting, so the message renders loud everywhere a shout renders.
  /// </summary>
  [HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
  internal static class AlwaysShoutPatch
  {
    [HarmonyPrefix]
    private static void Prefix(ref Talker.Type type)
    {
      // The server switch overrides the player's own always-shout setting.
      if (!ChatFeatures.Enabled)
      {
        return;
      }

      if (ConfigManager.alwaysShout.Value)
      {
        // Runs before SendText reads the type, so everything downstream sees a shout.
        type = Talker.Type.Shout;
      }
    }
  }
}
