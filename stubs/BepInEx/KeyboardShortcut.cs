// Stand-in for BepInEx.Configuration.KeyboardShortcut (BepInEx is not available here): a main key plus held modifiers, read through Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        // Modifier keys that must NOT be held unless the shortcut names them, so Alt+Z does not also fire Z.
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift,
        };

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>True on the frame the main key goes down while every modifier (and no other one) is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        private bool ModifiersHeld()
        {
            KeyCode[] mods = _modifiers ?? new KeyCode[0];
            KeyCode main = MainKey;
            return mods.All(Input.GetKey)
                && ModifierKeys.Where(k => k != main && Array.IndexOf(mods, k) < 0).All(k => !Input.GetKey(k));
        }

        /// <summary>"Main + Mod1 + Mod2".</summary>
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));

        /// <summary>Parses "Z + LeftAlt" or "LeftAlt + Z": the first key that is not a modifier is the main key.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                if (keys.Length == 0) return Empty;
                KeyCode main = keys.FirstOrDefault(k => Array.IndexOf(ModifierKeys, k) < 0);
                if (main == KeyCode.None) main = keys[0];
                return new KeyboardShortcut(main, keys.Where(k => k != main).ToArray());
            }
            catch (Exception e)
            {
                BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Error, "BepInEx", "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
