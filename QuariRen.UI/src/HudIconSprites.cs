using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.UI
{
    /// <summary>
    /// The built-in HUD glyphs (cancel, ability, stop, pan...), loaded once per key from
    /// Resources/HudIcons. A missing glyph is null, which every caller accepts: the button then
    /// shows its label alone.
    /// </summary>
    public static class HudIconSprites
    {
        public const string ResourceFolder = "HudIcons/";

        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        public static Sprite Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Sprite sprite;
            // A miss is cached as null too, so an absent glyph is looked up only once.
            if (!cache.TryGetValue(key, out sprite))
            {
                sprite = Resources.Load<Sprite>(ResourceFolder + key);
                cache[key] = sprite;
            }
            return sprite;
        }
    }
}
