/*
 * Maps IMGUI button labels to icon textures and caches one 32×32 texture per glyph name in a
 * static dictionary. ForLabel searches the upper-cased label for keywords, and Get creates or
 * reuses the texture for the matching icon name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    // Icon textures for the IMGUI. The art is not in the project: each glyph is a blank placeholder made once per name.
    public static class UiGlyphs
    {
        const int Size = 32;
        static readonly Dictionary<string, Texture2D> glyphs = new Dictionary<string, Texture2D>();
        // Button label words and their icons, first match wins.
        static readonly string[][] labelIcons =
        {
            new[] { "READY", "ready" }, new[] { "CLOSE", "close" }, new[] { "×", "close" }, new[] { "HELP", "help" },
            new[] { "SOUND", "sound" }, new[] { "UNMUTE", "sound" }, new[] { "BOSS", "contract" }, new[] { "FLAG", "flag" },
            new[] { "SPAWN", "target" }, new[] { "TARGET", "target" }, new[] { "OUTPOST", "outpost" }, new[] { "UPGRADE", "plus" },
            new[] { "ADD ", "plus" }, new[] { "XP", "star" }, new[] { "FUSE", "star" }, new[] { "REROLL", "coin" },
            new[] { "SELL", "coin" }, new[] { "RETURN", "home" }, new[] { "COUNCIL", "muster" }, new[] { "ARMY", "muster" },
            new[] { "SQUAD", "muster" }
        };

        public static Texture2D Logo => Get("logo");

        public static Texture2D Get(string name)
        {
            // A cached entry that compares equal to null is replaced, and Unity's overloaded ==
            // makes a destroyed texture compare that way. So a destroyed glyph gets a fresh
            // texture under the same key.
            if (!glyphs.TryGetValue(name, out Texture2D glyph) || glyph == null)
                glyphs[name] = glyph = new Texture2D(Size, Size) { name = "Glyph " + name };
            return glyph;
        }

        public static Texture2D ForLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            string upper = label.ToUpperInvariant();
            // The search is by substring in table order. For example, "Sell squad" becomes "SELL
            // SQUAD" and matches SELL before SQUAD, so it gets the coin icon.
            foreach (string[] pair in labelIcons)
                if (upper.Contains(pair[0])) return Get(pair[1]);
            return null;
        }
    }
}
