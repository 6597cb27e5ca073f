/*
 * Maps weapon names to effect id strings for the muzzle, impact and shell slots, and maps those
 * ids to a fallback tint and an additive-blend flag. VisualWeapon can swap the weapon name by
 * definition id before the slot lookups, and the returned ids feed FallbackColor and IsAdditive. A
 * null id means no effect for that slot. Weapon names match exactly and case-sensitively, while id
 * prefix checks ignore case.
 */
using UnityEngine;

namespace QuariRen.Presentation
{
    public static class WeaponFxMap
    {
        /// <summary>
        /// A null or unlisted weapon, such as "Claws" or "Bomb", falls to default and gets no
        /// muzzle effect.
        /// </summary>
        public static string Muzzle(string weapon)
        {
            switch (weapon)
            {
                case "Bullets":
                case "Grenade":
                case "Sniper":
                    return "muzzle.bullets";
                case "Cannon":
                    return "muzzle.cannon";
                case "Rockets":
                case "AARockets":
                    return "muzzle.rocket";
                case "Flame":
                    return "muzzle.flame";
                default:
                    return null;
            }
        }

        public static string Impact(string weapon)
        {
            // Only empty or "None" yields null; any other unknown weapon falls back to
            // "impact.bullets", so "Laser" still gets a bullet impact.
            if (string.IsNullOrEmpty(weapon) || weapon == "None")
                return null;

            switch (weapon)
            {
                case "Bullets":
                case "Sniper":
                    return "impact.bullets";
                case "Cannon":
                case "Rockets":
                    return "explosion.small";
                case "AARockets":
                    return "explosion.flak";
                case "Flame":
                    // Flame reuses its muzzle flame id as the impact effect.
                    return "muzzle.flame";
                case "Grenade":
                    return "explosion.grenade";
                case "Claws":
                    return "dust.soft";
                case "Bomb":
                case "Nuke":
                    return "explosion.large";
                default:
                    return "impact.bullets";
            }
        }

        public static string Shell(string weapon)
        {
            // Only these three exact names eject shells; "sniper" in lower case returns null.
            if (weapon == "Bullets" || weapon == "Sniper" || weapon == "Cannon")
                return "shell.bullets";
            return null;
        }

        public static string VisualWeapon(string definitionId, string weapon)
        {
            // Artillery, matched ignoring case, always shows rocket effects, so ("artillery",
            // "Cannon") gives "Rockets".
            if (string.Equals(definitionId, "Artillery", System.StringComparison.OrdinalIgnoreCase))
                return "Rockets";
            return weapon;
        }

        public static Color FallbackColor(string id)
        {
            // The exact-id checks must stay ahead of broader prefixes: "impact.water" gets light
            // blue only because it is tested before the "impact." prefix.
            if (string.IsNullOrEmpty(id)) return Color.white;
            if (id.StartsWith("muzzle.", System.StringComparison.OrdinalIgnoreCase))
                return new Color(1f, 0.72f, 0.32f);
            if (id.StartsWith("explosion.", System.StringComparison.OrdinalIgnoreCase))
                return new Color(1f, 0.42f, 0.12f);
            if (id == "fire.loop") return new Color(1f, 0.45f, 0.12f);
            if (id == "jet.booster") return new Color(0.35f, 0.7f, 1f);
            if (id.StartsWith("smoke.", System.StringComparison.OrdinalIgnoreCase))
                return new Color(0.58f, 0.58f, 0.58f);
            if (id == "dust.soft" || id == "heli.dust") return new Color(0.62f, 0.56f, 0.46f);
            if (id == "impact.water") return new Color(0.72f, 0.85f, 1f);
            if (id.StartsWith("impact.", System.StringComparison.OrdinalIgnoreCase))
                return new Color(0.75f, 0.68f, 0.55f);
            return Color.white;
        }

        public static bool IsAdditive(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Smoke, dust and impact ids fall through to false and use normal blending.
            if (id.StartsWith("muzzle.", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (id.StartsWith("explosion.", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (id == "fire.loop" || id == "jet.booster") return true;
            return false;
        }
    }
}
