// Stand-in for BepInEx's KeyboardShortcut: a main key with modifiers, written as "LeftControl + F8".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode _mainKey;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _mainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != mainKey && k != KeyCode.None).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey => _mainKey;

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>Modifiers first, the main key last, joined by " + "; an empty shortcut is "".</summary>
        public string Serialize() =>
            MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        /// <summary>Reads the Serialize form; an unknown key name gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = new List<KeyCode>();
            foreach (string part in (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key)) return Empty;
                keys.Add(key);
            }
            // The last key becomes the main key in this stub, while BepInEx writes the main key
            // first and reads the first key back as the main one.
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[keys.Count - 1], keys.Take(keys.Count - 1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
