// Stand-in of the BepInEx mod loader (BepInEx.Configuration.KeyboardShortcut): a main key plus modifier
// keys, checked against UnityEngine.Input. A shortcut only counts while no other modifier key
// (Shift/Control/Alt) than its own is held, so F9 does not fire when LeftShift+F9 is pressed.
// Stored in the .cfg as "F9" or "F9 + LeftShift".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private static readonly KeyCode[] ModifierBlockKeyCodes =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        public static readonly KeyboardShortcut Empty = new();

        // Main key first, then the modifiers sorted by key code; null for an empty shortcut.
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None)
            {
                allKeys = null;
                return;
            }
            allKeys = new[] { mainKey }
                .Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k))
                .ToArray();
        }

        public KeyCode MainKey => allKeys != null ? allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => allKeys != null ? allKeys.Skip(1) : Enumerable.Empty<KeyCode>();

        /// <summary>Reads "Key", "Key + Modifier + ..." (also accepts ',', ';', '|' or spaces between keys).</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true))
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public string Serialize() => allKeys == null ? KeyCode.None.ToString() : string.Join(" + ", allKeys);

        /// <summary>True on the frame the main key goes down while exactly the modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>True while the main key and exactly the modifiers are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        private bool ModifiersHeld()
        {
            var keys = allKeys;
            return Modifiers.All(k => Input.GetKey(k)) && ModifierBlockKeyCodes.All(k => keys.Contains(k) || !Input.GetKey(k));
        }

        public override string ToString() => allKeys == null ? "Not set" : string.Join(" + ", allKeys);

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => allKeys == null ? 0 : allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
    }
}
