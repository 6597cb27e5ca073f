using System;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.UI
{
    /// <summary>
    /// Unit and building ids resolve through the faction's own icon keys first
    /// ("Syndicate/Minigunner"), then the shared id ("Minigunner").
    /// </summary>
    public static class UnitIconKeys
    {
        public static string FactionKey(Faction faction, string definitionId)
        {
            return faction + "/" + definitionId;
        }

        /// <summary>The first sprite the lookup finds for the candidate keys, or null.</summary>
        public static Sprite Resolve(Faction faction, string definitionId, Func<string, Sprite> lookup)
        {
            if (string.IsNullOrEmpty(definitionId) || lookup == null) return null;
            Sprite sprite = lookup(FactionKey(faction, definitionId));
            return sprite != null ? sprite : lookup(definitionId);
        }
    }
}
