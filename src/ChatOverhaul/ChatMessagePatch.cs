/*
 * Removes Valheim's forced upper and lower casing from chat text and layers VikingOS item shares
 * and emotes onto it. Three transpilers delete calls to string.ToUpper() and
 * string.ToLowerInvariant() from the two Terminal.AddString overloads and from
 * Chat.AddInworldText. Each transpiler then reports a health result by comparing how many calls it
 * removed against the expected count. Harmony prefixes gated on ChatFeatures.Enabled resolve
 * incoming share tokens in OnNewChatMessage, and rewrite outgoing text through ItemShareProtocol
 * and then EmoteRenderer.Expand. A postfix on AddInworldText hands each floating-text mesh to
 * EmoteRenderer. The transpilers themselves check no flag, so case preservation applies even when
 * the server has VikingOS chat switched off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
  /// <summary>
  /// The message pipeline. Transpilers strip Valheim's case-forcing from the
  /// chat log, the titled AddString overload and floating world text, so
  /// messages keep the case they were typed in. Prefixes resolve item shares
  /// on arrival and expand item shares and emotes on output; a postfix points
  /// floating text meshes at the emote provider.
  /// </summary>
  [HarmonyPatch]
  internal static class ChatMessagePatch
  {
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Chat");

    /// <summary>
    /// ReportCaseFix grades each patched method by its removal count. Exactly 2 counts as healthy,
    /// 1 or 3 as partial, and 0 as unknown.
    /// </summary>
    private const int ExpectedRemovalsPerMethod = 2;

    // The case-forcing calls the transpilers delete.
    private static readonly MethodInfo ToUpperMethod =
      AccessTools.Method(typeof(string), nameof(string.ToUpper), Type.EmptyTypes);
    /// <summary>
    /// Both lookups ask for the parameterless overloads. A call such as ToUpper(CultureInfo) does
    /// not match and stays in the method.
    /// </summary>
    private static readonly MethodInfo ToLowerInvariantMethod =
      AccessTools.Method(typeof(string), nameof(string.ToLowerInvariant), Type.EmptyTypes);

    // Drops every case-forcing call and reports, per patched method, whether
    // the removal still bit.
    private static IEnumerable<CodeInstruction> RemoveForcedCase(
      IEnumerable<CodeInstruction> instructions,
      string target)
    {
      // RemoveForcedCase is an iterator. Counting and the report at the end only happen as Harmony
      // enumerates the result, after the last instruction is yielded.
      int removed = 0;
      foreach (CodeInstruction instruction in instructions)
      {
        // Dropping the call is enough. Both methods take the string already on the stack and leave
        // a string there, so removing the call leaves the original string with the stack still
        // balanced.
        if (instruction.Calls(ToUpperMethod) || instruction.Calls(ToLowerInvariantMethod))
        {
          removed++;
          continue; // Drop it.
        }
        yield return instruction;
      }
      // Runs once per patched method. Each target label therefore gets exactly one health entry.
      ReportCaseFix(target, removed);
    }

    private static void ReportCaseFix(string target, int removed)
    {
      string name = "Case preservation (" + target + ")";
      // This is an exact match, so any count other than 2 falls to the branches below, even a
      // count above the expected one.
      if (removed == ExpectedRemovalsPerMethod) // healthy
      {
        Diagnostics.Health(name, true, $"removed {removed} case-forcing calls as expected");
      }
      else if (removed > 0) // partially broken
      {
        Diagnostics.Health(
          name,
          false,
          $"removed {removed} case-forcing call(s), expected {ExpectedRemovalsPerMethod}. Valheim has changed this " +
          $"method; case preservation may be partial (one channel fixed, the other not). Please report the game version.");
      }
      else // nothing found to remove
      {
        // A count of zero cannot show whether the calls were already gone or were never found. The
        // message tells the player how to test this in game.
        Diagnostics.HealthUnknown(
          name,
          "found no case-forcing calls to remove. Either another chat mod's transpiler already removed them " +
          "(KG Chat does exactly this, and is harmless here - the calls are gone either way), or Valheim has changed " +
          "this method and case preservation is dead. To tell which: shout something in mixed case - if it displays " +
          "as you typed it, this is fine.");
      }
    }

    /// <summary>
    /// The two AddString overloads differ only in their first parameter type. The explicit type
    /// array picks the right one for each transpiler and prefix.
    /// </summary>
    [HarmonyPatch(
      typeof(Terminal),
      nameof(Terminal.AddString),
      new Type[] { typeof(PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AddString_PlatformUserID_CaseFix(
      IEnumerable<CodeInstruction> instructions)
    {
      return RemoveForcedCase(instructions, "chat log");
    }

    [HarmonyPatch(
      typeof(Terminal),
      nameof(Terminal.AddString),
      new Type[] { typeof(string), typeof(string), typeof(Talker.Type), typeof(bool) })]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AddString_Title_CaseFix(
      IEnumerable<CodeInstruction> instructions)
    {
      return RemoveForcedCase(instructions, "titled overload, unused by vanilla");
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.AddInworldText), new Type[]
      {
        typeof(GameObject),
        typeof(long),
        typeof(Vector3),
        typeof(Talker.Type),
        typeof(UserInfo),
        typeof(string)
      })]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AddInworldText_CaseFix(
      IEnumerable<CodeInstruction> instructions)
    {
      return RemoveForcedCase(instructions, "floating world text");
    }

    /// <summary>
    /// Patches the receiving side, before the message is stored. The sender ID is passed along so
    /// ResolveLinks can tie share tokens to whoever sent them.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
    [HarmonyPrefix]
    private static void OnNewChatMessage_ResolveLinks(long senderID, ref string text)
    {
      if (!ChatFeatures.Enabled)
      {
        return;
      }

      try
      {
        // ContainsShare is the cheap gate; only pay for the full resolution
        // when a share token is actually in the message.
        if (ItemShareProtocol.ContainsShare(text))
        {
          // Only rewrites when a share token is found. Otherwise the incoming text stays exactly
          // as received.
          text = ItemShareProtocol.ResolveLinks(text, senderID);
        }
      }
      catch (Exception ex)
      {
        Log.LogError($"OnNewChatMessage_ResolveLinks failed (non-fatal, item share will show as raw text). Reason: {ex}");
      }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new Type[] { typeof(PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
    [HarmonyPrefix]
    private static void AddString_PlatformUserID_Output(ref string text)
    {
      // ForChatLog runs first and EmoteRenderer.Expand runs on its output. The emote pass
      // therefore sees the share markup already rewritten.
      Apply(ref text, s => EmoteRenderer.Expand(ItemShareProtocol.ForChatLog(s)), nameof(AddString_PlatformUserID_Output));
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new Type[] { typeof(string), typeof(string), typeof(Talker.Type), typeof(bool) })]
    [HarmonyPrefix]
    private static void AddString_Title_Output(ref string text)
    {
      Apply(ref text, s => EmoteRenderer.Expand(ItemShareProtocol.ForChatLog(s)), nameof(AddString_Title_Output));
    }

    /// <summary>
    /// This prefix targets the same method as the transpiler and postfix. It runs before the
    /// original, so the original receives the rewritten text.
    /// </summary>
    [HarmonyPatch(typeof(Chat), nameof(Chat.AddInworldText), new Type[]
      {
        typeof(GameObject),
        typeof(long),
        typeof(Vector3),
        typeof(Talker.Type),
        typeof(UserInfo),
        typeof(string)
      })]
    [HarmonyPrefix]
    private static void AddInworldText_Output(ref string text)
    {
      // ForWorldText, not ForChatLog.
      Apply(ref text, s => EmoteRenderer.Expand(ItemShareProtocol.ForWorldText(s)), nameof(AddInworldText_Output));
    }

    /// <summary>
    /// Point every world-text mesh at the emote provider.
    /// </summary>
    [HarmonyPatch(typeof(Chat), nameof(Chat.AddInworldText), new Type[]
      {
        typeof(GameObject),
        typeof(long),
        typeof(Vector3),
        typeof(Talker.Type),
        typeof(UserInfo),
        typeof(string)
      })]
    [HarmonyPostfix]
    private static void AddInworldText_AssignSprites(Chat __instance)
    {
      // With chat features off, meshes keep their default settings and no emote provider is
      // assigned.
      if (!ChatFeatures.Enabled)
      {
        return;
      }

      try
      {
        // Loops over every row in m_worldTexts, not only the one just added. Existing rows are
        // reassigned on each call.
        foreach (Chat.WorldTextInstance row in __instance.m_worldTexts)
        {
          EmoteRenderer.AssignTo(row.m_textMeshField);
        }
      }
      catch (Exception ex)
      {
        Log.LogError($"{nameof(AddInworldText_AssignSprites)} failed (non-fatal, floating text shows emote markup as boxes). Reason: {ex}");
      }
    }

    /// <summary>
    /// Shared wrapper for the output prefixes. It applies one stage under the Enabled gate and logs
    /// any exception it throws.
    /// </summary>
    private static void Apply(ref string text, Func<string, string> stage, string caller)
    {
      // The server owner's decision is the whole gate.
      if (!ChatFeatures.Enabled)
      {
        return;
      }

      try
      {
        // The assignment only happens once stage returns. If stage throws, text keeps its incoming
        // value and the message still shows.
        text = stage(text);
      }
      catch (Exception ex)
      {
        Log.LogError($"{caller} failed (non-fatal, item share markup may show literally). Reason: {ex}");
      }
    }
  }
}
