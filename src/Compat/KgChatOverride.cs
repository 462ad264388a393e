/*
 * Stops KG Chat, a component of the KG Marketplace mod, from replacing the chat window. Apply
 * looks the KG Chat type up by name through reflection. When killKgChat is on, Apply patches
 * ApplyKGChat with a prefix that returns false, so that method's body is skipped. SuppressInstall
 * re-reads the same config value at call time. VerifyOutcome later checks whether the live Chat
 * object carries KG Chat's GameObject name. Every outcome, including exceptions, is reported
 * through Diagnostics or the log rather than thrown.
 */
using System;
using System.Reflection;
using VelriRen.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelriRen.Compat
{
  internal static class KgChatOverride
  {
    /// <summary>
    /// If AccessTools.TypeByName finds no type under this name, Apply treats KG Chat as not
    /// installed.
    /// </summary>
    private const string KgChatTypeName = "Marketplace.Modules.KG_Chat.KG_Chat";
    private const string ApplyMethodName = "ApplyKGChat";

    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Compat.KGChat");

    /// <summary>
    /// Static and never reset, so the block notice is logged at most once per process.
    /// </summary>
    private static bool _announced;

    public static void Apply(Harmony harmony)
    {
      try
      {
        Type kgChat = AccessTools.TypeByName(KgChatTypeName);
        if (kgChat == null)
        {
          Diagnostics.Trace(() => "KG Chat not installed - nothing to override.");
          return;
        }

        // KG Chat is there, but the config says to leave it alone.
        if (!ConfigManager.killKgChat.Value)
        {
          ReportLeftAlone();
          return;
        }

        // The method is looked up by name alone, with no parameter types.
        MethodInfo apply = AccessTools.Method(kgChat, ApplyMethodName);
        if (apply == null)
        {
          Diagnostics.Health(
            "KG Chat override",
            false,
            "found Marketplace.Modules.KG_Chat.KG_Chat but not its ApplyKGChat method - KG Marketplace has changed. KG Chat will take over the chat window and VikingOS's chat features will not work. Please report this.");
          return;
        }

        // The patch is installed only when the type exists, the method is found and the config
        // asks for suppression.
        harmony.Patch(
          apply,
          prefix: new HarmonyMethod(AccessTools.Method(
            typeof(KgChatOverride),
            nameof(SuppressInstall))));

        Diagnostics.Health(
          "KG Chat override",
          true,
          "KG Chat install suppressed; the rest of KG Marketplace is untouched");
      }
      catch (Exception ex)
      {
        // A failure here leaves ApplyKGChat unpatched. KG Chat then installs as normal.
        Diagnostics.Health(
          "KG Chat override",
          false,
          "could not suppress KG Chat, so it will take over the chat window. Reason: " + ex.Message);
        Log.LogError(ex.ToString());
      }
    }

    private static void ReportLeftAlone()
    {
      Diagnostics.Health(
        "KG Chat override",
        true,
        "KG Chat is installed and VikingOS is configured to leave it alone - VikingOS's chat features will not work while it owns the chat window");
    }

    // Prefix on ApplyKGChat: returning false skips it, so the vanilla chat
    // window stays in place.
    private static bool SuppressInstall()
    {
      // Re-reading the config at call time matters if the value changed after the patch went in.
      // In that case the prefix returns true and ApplyKGChat runs.
      if (!ConfigManager.killKgChat.Value)
      {
        ReportLeftAlone();
        return true;
      }

      if (!_announced)
      {
        _announced = true;
        Log.LogInfo(
          "KG Chat tried to replace the vanilla chat window; VikingOS blocked it. The rest of KG Marketplace is unaffected. Set '9 - Compatibility/Disable KG Chat' to false if you would rather keep KG Chat.");
      }

      // Returning false from a Harmony prefix skips the original ApplyKGChat.
      return false;
    }

    /// <summary>
    /// Post-world check: if KG Chat is installed, the override is on and
    /// Chat.instance turned out to be KG's chat object anyway, VikingOS's
    /// chat path is dead and the user is told loudly.
    /// </summary>
    public static void VerifyOutcome()
    {
      try
      {
        // Repeats Apply's type lookup and config check. The check therefore stays silent when no
        // override was attempted.
        if (AccessTools.TypeByName(KgChatTypeName) == null)
        {
          return; // not installed - nothing to verify
        }

        if (!ConfigManager.killKgChat.Value)
        {
          return; // we chose to leave it in charge
        }

        if (Chat.instance == null)
        {
          return;
        }

        // KG Chat is detected only by the GameObject name "KGChat". A Chat object under any other
        // name counts as vanilla.
        if (Chat.instance.gameObject.name == "KGChat")
        {
          Diagnostics.Health(
            "KG Chat override",
            false,
            "KG Chat took over the chat window despite the override - VikingOS's chat features will not work this session. KG Marketplace has probably changed how it installs. Please report this.");
        }
        else
        {
          Diagnostics.Trace(() => "Verified: vanilla Chat is still the live chat window.");
        }
      }
      catch (Exception ex)
      {
        Log.LogError($"KG Chat outcome verification failed (non-fatal). Reason: {ex}");
      }
    }
  }
}
