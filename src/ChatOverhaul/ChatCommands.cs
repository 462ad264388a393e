using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
  /// <summary>
  /// VikingOS's home for chat commands.
  ///
  /// Intercepts the INPUT path: when the player submits a line starting with
  /// "/" whose first word is one of our commands, we act and swallow it
  /// instead of sending it as chat. Anything else passes through untouched.
  /// </summary>
  internal static class ChatCommands
  {
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.ChatCommands");

    [HarmonyPatch(typeof(Chat), nameof(Chat.InputText))]
    internal static class InputTextPatch
    {
      [HarmonyPrefix]
      private static bool Prefix(Chat __instance)
      {
        try
        {
          // A missing input field yields null, which TryHandle treats as not a command.
          string typed = __instance.m_input != null ? __instance.m_input.text : null;
          if (typed != null && ChatFeatures.Enabled)
          {
            string digested = EmojiPicker.CloseTypedShortcodes(typed);
            // A reference compare is enough: a changed result is a different string object.
            if (!ReferenceEquals(digested, typed))
            {
              // Rewrite the field itself, so even a path that reads it directly
              // rather than the argument below sees the emoji.
              __instance.m_input.text = digested;
              typed = digested;
            }
          }

          // Harmony prefix: false skips vanilla InputText, so a consumed command is never sent as
          // chat.
          return !TryHandle(typed);
        }
        catch (Exception ex)
        {
          // Fail OPEN: if we cannot even read the line, let it be sent as
          // ordinary chat rather than vanishing.
          Log.LogError($"chat command handling failed (non-fatal, the line runs as normal chat). Reason: {ex}");
          return true;
        }
      }
    }

    /// <summary>
    /// Returns true when the line was consumed as a command and must NOT be
    /// sent as chat. When the server has VikingOS chat off, /gif and whisper
    /// verbs fall through as ordinary chat. /trade is not gated on it.
    /// </summary>
    private static bool TryHandle(string typed)
    {
      if (string.IsNullOrEmpty(typed) || typed[0] != '/')
      {
        return false;
      }

      // Example: "/Trade  Bob " gives verb "trade" and rest "Bob"; only the first space splits,
      // and rest is trimmed.
      string body = typed.Substring(1);
      int space = body.IndexOf(' ');
      // Lowercased so "/GIF" and "/gif" match; rest keeps its case for names.
      string verb = (space < 0 ? body : body.Substring(0, space)).ToLowerInvariant();
      string rest = space < 0 ? string.Empty : body.Substring(space + 1).Trim();

      // Handled before the Enabled gate, so /trade works even with VikingOS chat off.
      if (verb == "trade")
      {
        Trade(rest);
        return true;
      }

      if (!ChatFeatures.Enabled)
      {
        return false;
      }

      if (verb == "gif")
      {
        return GifPicker.OnEnter(rest);
      }

      // Unknown verbs return false here and go out as ordinary chat.
      return WhisperRpc.TryHandleVerb(verb, rest);
    }

    /// <summary>
    /// /trade: a bare name is the direct invite; a bare /trade opens the player
    /// list for picking. The picker needs VikingOS chat; a typed name works
    /// regardless.
    /// </summary>
    private static void Trade(string rest)
    {
      // A second /trade during a trade raises the open window instead of starting another.
      if (Trading.TradeRpc.Busy)
      {
        Trading.TradeWindow.BringToFront();
        return;
      }

      if (string.IsNullOrWhiteSpace(rest))
      {
        if (!ChatFeatures.Enabled)
        {
          // The picker needs VikingOS chat, so say how to proceed rather than
          // failing silently.
          Notice("Type /trade <player name> - the player list needs VikingOS chat, which this server has switched off.");
          return;
        }

        PlayerPicker.Open("TRADE WITH", (name, uid) => Trading.TradeRpc.Invite(name, uid));
        return;
      }

      foreach (KeyValuePair<string, long> player in WhisperRpc.OnlinePlayers())
      {
        // Case-insensitive and exact, so "bob" finds "Bob" but a partial name does not match.
        if (string.Equals(player.Key, rest, StringComparison.OrdinalIgnoreCase))
        {
          Trading.TradeRpc.Invite(player.Key, player.Value);
          return;
        }
      }

      Notice("No player called \"" + rest + "\" is online.");
    }

    /// <summary>Local-only chat line.</summary>
    private static void Notice(string text)
    {
      Chat chat = Chat.instance;
      if (chat == null)
      {
        return;
      }

      chat.AddString(text);
      // Zeroing the hide timer keeps the chat window visible so the notice is seen.
      chat.m_hideTimer = 0f;
    }
  }
}
