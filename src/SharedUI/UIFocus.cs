using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SharedUI
{
    /// <summary>
    /// Focus claims that windows make against the game: show the cursor, block game input, or
    /// take text focus. Each claim is held per owner id, and a read is true while any owner holds
    /// it, so one window letting go never releases another's claim. Callers set their claims
    /// every frame, so setting a value an owner already holds changes nothing.
    /// </summary>
    internal static class UIFocus
    {
        private static readonly HashSet<string> _cursor = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _blocks = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _text = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True while any owner wants the cursor visible and unlocked.</summary>
        public static bool WantsCursor => _cursor.Count > 0;

        /// <summary>True while any owner keeps character, mouse-look and panel keys from the game.</summary>
        public static bool BlocksGameInput => _blocks.Count > 0;

        /// <summary>True while any owner has a text field taking keys, so hotkeys stand down.</summary>
        public static bool HasTextFocus => _text.Count > 0;

        public static void SetWantsCursor(string owner, bool on) => Set(_cursor, owner, on);

        public static void SetBlocksGameInput(string owner, bool on) => Set(_blocks, owner, on);

        public static void SetHasTextFocus(string owner, bool on) => Set(_text, owner, on);

        private static void Set(HashSet<string> claims, string owner, bool on)
        {
            // Add and Remove are no-ops for a claim already in that state, and allocate nothing.
            if (on) claims.Add(owner);
            else claims.Remove(owner);
        }

        /// <summary>
        /// Makes the claims take effect in the game. Applied on a dedicated server too, where none
        /// of the patched methods run: no camera or player controller exists there, and nothing
        /// claims text focus.
        /// </summary>
        [HarmonyPatch]
        internal static class UIFocusPatch
        {
            /// <summary>
            /// The game locks and hides the cursor here each frame unless one of its own menus is
            /// open; while a window wants the cursor it stays visible and free instead.
            /// </summary>
            [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
            [HarmonyPrefix]
            private static bool GameCamera_UpdateMouseCapture_Prefix()
            {
                if (!WantsCursor) return true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }

            /// <summary>
            /// The local player's controller reads movement, mouse look and the game's Inventory
            /// and Map buttons only while this is true. The layout editor routes those two buttons
            /// itself while input is blocked, so they are not blocked at ZInput.
            /// </summary>
            [HarmonyPatch(typeof(PlayerController), "TakeInput")]
            [HarmonyPostfix]
            private static void PlayerController_TakeInput_Postfix(ref bool __result)
            {
                if (BlocksGameInput) __result = false;
            }

            /// <summary>
            /// The game's hotkeys stand down while the chat has focus; a window's text field counts
            /// as typing in chat. The mod's own chat code reads the input field, not this.
            /// </summary>
            [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
            [HarmonyPostfix]
            private static void Chat_HasFocus_Postfix(ref bool __result)
            {
                if (HasTextFocus) __result = true;
            }
        }
    }
}
