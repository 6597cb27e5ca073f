/*
 * Turns a unit id and weapon type into an immutable FpsWeaponProfile covering fire mode, zoom,
 * recoil, spread, tracer look, projectile visual and crosshair. For strips one faction prefix from
 * the id and lets a known unit id choose its profile outright; only when no id matches does it
 * switch on the weapon type. Each profile is built fresh by a small method, and the constructor
 * clamps every float at zero.
 */
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Per-weapon tuning for the first-person local fire presentation: how the trigger behaves
    /// (auto vs semi), recoil kick and spread blur, the zoom field of view while aiming
    /// (zero when the weapon has no scope), the tracer colour/width the local player sees,
    /// the projectile silhouette and the crosshair style.
    /// </summary>
    public readonly struct FpsWeaponProfile
    {
        public readonly FireMode FireMode;
        public readonly float ZoomFov;
        public readonly float RecoilPitchDeg;
        public readonly float RecoilKick;
        public readonly float SpreadVisualDeg;
        public readonly Color TracerColor;
        public readonly float TracerWidth;
        public readonly ProjectileVisual ProjectileVisual;
        public readonly CrosshairStyle CrosshairStyle;

        public FpsWeaponProfile(
            FireMode fireMode,
            float zoomFov,
            float recoilPitchDeg,
            float recoilKick,
            float spreadVisualDeg,
            Color tracerColor,
            float tracerWidth,
            ProjectileVisual projectileVisual,
            CrosshairStyle crosshairStyle)
        {
            FireMode = fireMode;
            // Negative inputs become zero, so a negative zoom reads as unscoped, and no recoil,
            // spread or tracer width can fall below zero.
            ZoomFov = Mathf.Max(0f, zoomFov);
            RecoilPitchDeg = Mathf.Max(0f, recoilPitchDeg);
            RecoilKick = Mathf.Max(0f, recoilKick);
            SpreadVisualDeg = Mathf.Max(0f, spreadVisualDeg);
            TracerColor = tracerColor;
            TracerWidth = Mathf.Max(0f, tracerWidth);
            ProjectileVisual = projectileVisual;
            CrosshairStyle = crosshairStyle;
        }

        /// <summary>
        /// The Sniper profile's zoom of 20 makes it scoped; every other profile here passes 0.
        /// </summary>
        public bool IsScoped => ZoomFov > 0f;
    }

    public static class FpsWeaponProfiles
    {
        /// <summary>
        /// TracerYellow has the same value as the factory's muzzle spark colour.
        /// </summary>
        private static readonly Color TracerYellow = new Color(1f, 0.88f, 0.45f, 1f);
        private static readonly Color TracerCyan = new Color(0.4f, 0.95f, 1f, 1f);
        private static readonly Color TracerOrange = new Color(1f, 0.6f, 0.2f, 1f);
        private static readonly Color TracerFlame = new Color(1f, 0.45f, 0.1f, 1f);
        private static readonly Color TracerShell = new Color(1f, 0.75f, 0.35f, 1f);
        private static readonly Color TracerGrenade = new Color(0.7f, 0.9f, 0.45f, 1f);

        /// <summary>
        /// Stripped once, ignoring case, by Normalize before the unit checks.
        /// </summary>
        private const string FactionPrefix = "F2_";

        public static FpsWeaponProfile For(string definitionId, WeaponType weaponType)
        {
            // Null becomes empty and matches no unit, so the weapon type alone decides.
            string id = Normalize(definitionId);

            // Unit ids win over the weapon type: a Grenadier gets Grenade even with Bullets, and
            // f2_sniper matches Sniper once the prefix is gone.
            if (Is(id, "Minigunner")) return Rifle();
            if (Is(id, "Sniper")) return Sniper();
            if (Is(id, "RocketSoldier")) return Rocket();
            if (Is(id, "Grenadier")) return Grenade();
            if (Is(id, "Flamethrower")) return Flamethrower();
            if (Is(id, "AttackDog")) return Claws();

            switch (weaponType)
            {
                case WeaponType.Bullets:
                    // The vehicle check receives the id as passed, prefix included, not the
                    // normalized one. Compared with Rifle, VehicleBullets has less pitch (0.35
                    // against 0.55), more spread (1 against 0.8) and a wider tracer (0.05 against
                    // 0.04).
                    return FpsViewmodelFactory.IsVehicleCategory(definitionId) ? VehicleBullets() : Rifle();
                case WeaponType.Cannon:
                    return Cannon();
                case WeaponType.Rockets:
                    // Rockets take the rocket profile: semi fire, 2.6 degrees of pitch, a rocket
                    // visual.
                    return Rocket();
                case WeaponType.AARockets:
                    return AntiAirRockets();
                case WeaponType.Claws:
                    return Claws();
                case WeaponType.Sniper:
                    return Sniper();
                case WeaponType.Flame:
                    return Flamethrower();
                case WeaponType.Grenade:
                    return Grenade();
                case WeaponType.Bomb:
                    return Bomb();
                // Any weapon type not listed gets Unarmed, with no recoil, tracer or crosshair.
                default:
                    return Unarmed();
            }
        }

        private static FpsWeaponProfile Rifle()
        {
            // Arguments follow the constructor's order: fire mode, zoom FOV, pitch degrees, kick,
            // spread degrees, tracer colour, tracer width, projectile visual and crosshair.
            return new FpsWeaponProfile(FireMode.Auto, 0f, 0.55f, 0.004f, 0.8f, TracerYellow, 0.04f, ProjectileVisual.Tracer, CrosshairStyle.Cross);
        }

        private static FpsWeaponProfile VehicleBullets()
        {
            return new FpsWeaponProfile(FireMode.Auto, 0f, 0.35f, 0.0025f, 1f, TracerYellow, 0.05f, ProjectileVisual.Tracer, CrosshairStyle.Cross);
        }

        private static FpsWeaponProfile Sniper()
        {
            // The only profile with a zoom; it also has zero spread and the Scope crosshair.
            return new FpsWeaponProfile(FireMode.Semi, 20f, 1.8f, 0.016f, 0f, TracerCyan, 0.03f, ProjectileVisual.Tracer, CrosshairStyle.Scope);
        }

        private static FpsWeaponProfile Rocket()
        {
            return new FpsWeaponProfile(FireMode.Semi, 0f, 2.6f, 0.02f, 0f, TracerOrange, 0.09f, ProjectileVisual.Rocket, CrosshairStyle.Circle);
        }

        private static FpsWeaponProfile AntiAirRockets()
        {
            return new FpsWeaponProfile(FireMode.Semi, 0f, 1.4f, 0.01f, 0.4f, TracerOrange, 0.07f, ProjectileVisual.Rocket, CrosshairStyle.Circle);
        }

        private static FpsWeaponProfile Grenade()
        {
            return new FpsWeaponProfile(FireMode.Semi, 0f, 1.5f, 0.012f, 0f, TracerGrenade, 0.05f, ProjectileVisual.Grenade, CrosshairStyle.Circle);
        }

        private static FpsWeaponProfile Flamethrower()
        {
            return new FpsWeaponProfile(FireMode.Auto, 0f, 0.3f, 0.002f, 1.6f, TracerFlame, 0.02f, ProjectileVisual.Flame, CrosshairStyle.None);
        }

        private static FpsWeaponProfile Claws()
        {
            // A clear colour, zero width and no projectile visual mean no tracer shows; only a dot
            // crosshair remains.
            return new FpsWeaponProfile(FireMode.Semi, 0f, 0.9f, 0.006f, 0f, Color.clear, 0f, ProjectileVisual.None, CrosshairStyle.Dot);
        }

        private static FpsWeaponProfile Cannon()
        {
            // The heaviest recoil of all the profiles: 3.6 degrees of pitch and a 0.05 kick.
            return new FpsWeaponProfile(FireMode.Semi, 0f, 3.6f, 0.05f, 0.35f, TracerShell, 0.12f, ProjectileVisual.Shell, CrosshairStyle.Circle);
        }

        private static FpsWeaponProfile Bomb()
        {
            // Uses the shell tracer colour but shows a grenade projectile.
            return new FpsWeaponProfile(FireMode.Semi, 0f, 2.4f, 0.02f, 0.5f, TracerShell, 0.1f, ProjectileVisual.Grenade, CrosshairStyle.Circle);
        }

        private static FpsWeaponProfile Unarmed()
        {
            return new FpsWeaponProfile(FireMode.Semi, 0f, 0f, 0f, 0f, Color.clear, 0f, ProjectileVisual.None, CrosshairStyle.None);
        }

        private static string Normalize(string definitionId)
        {
            string id = definitionId ?? string.Empty;
            // Only one prefix is removed, so F2_F2_Sniper becomes F2_Sniper and matches no unit.
            if (!id.StartsWith(FactionPrefix, System.StringComparison.OrdinalIgnoreCase)) return id;
            return id.Substring(FactionPrefix.Length);
        }

        private static bool Is(string definitionId, string unitId)
        {
            return string.Equals(definitionId, unitId, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
