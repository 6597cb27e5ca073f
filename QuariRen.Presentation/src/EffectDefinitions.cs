/*
 * Declares shared effect vocabulary with no state of its own. It holds an interface that exposes
 * produced and consumed energy and a try-get for a ready superweapon kind, and enums for effect
 * priority, shape, motion, slice visual shape, lobby shot, projectile visual and ground decal
 * kind. It also holds a static table of dotted string ids for weapon effects and a delegate that
 * yields a position for an entity key.
 */
using System;
using System.Diagnostics;
using QuariRen.Core;
using UnityEngine;
using Color = UnityEngine.Color;
using ColorUtility = UnityEngine.ColorUtility;
using Conditional = System.Diagnostics.ConditionalAttribute;
using GL = UnityEngine.GL;
using KeyCode = UnityEngine.KeyCode;
using LayerMask = UnityEngine.LayerMask;
using Mathf = UnityEngine.Mathf;
using SerializableAttribute = System.SerializableAttribute;
using Shader = UnityEngine.Shader;
using Time = UnityEngine.Time;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace QuariRen.Presentation
{
    public interface IEvaStateProvider
    {
        double EnergyProduced { get; }
        double EnergyConsumed { get; }
        /// <summary>
        /// Uses the try pattern: the bool result says whether a value is available, and the out
        /// parameter carries the kind string.
        /// </summary>
        bool TryGetSuperweaponReady(out string weaponKind);
    }

    public enum EffectPriority
    {
        Low = 0,
        Normal = 1,
        High = 2,
    }

    public enum EffectShape
    {
        Sphere = 0,
        Cube = 1,
        Cylinder = 2,
    }

    public enum EffectMotion
    {
        Static = 0,
        Linear = 1,
        Arc = 2,
        EaseIn = 3,
        EaseOut = 4,
        Accelerate = 5,
    }

    /// <summary>
    /// Ids are grouped by the prefix before the dot: muzzle, impact, explosion, smoke, fire, dust,
    /// shell, jet and heli. Because they are const, their values are compiled into the assemblies
    /// that use them, so changing one means rebuilding those assemblies.
    /// </summary>
    public static class WeaponFxIds
    {
        public const string MuzzleBullets = "muzzle.bullets";
        public const string MuzzleBulletsHeavy = "muzzle.bulletsHeavy";
        public const string MuzzleCannon = "muzzle.cannon";
        public const string MuzzleRocket = "muzzle.rocket";
        public const string MuzzleFlame = "muzzle.flame";
        public const string ImpactBullets = "impact.bullets";
        public const string ImpactBulletsArea = "impact.bulletsArea";
        public const string ImpactWater = "impact.water";
        public const string ImpactBlood = "impact.blood";
        public const string ExplosionSmall = "explosion.small";
        public const string ExplosionLarge = "explosion.large";
        public const string ExplosionHuge = "explosion.huge";
        public const string ExplosionDirt = "explosion.dirt";
        public const string ExplosionRubble = "explosion.rubble";
        public const string ExplosionFlak = "explosion.flak";
        public const string ExplosionBody = "explosion.body";
        public const string ExplosionGrenade = "explosion.grenade";
        public const string SmokeSmall = "smoke.small";
        public const string SmokeMedium = "smoke.medium";
        public const string SmokeLarge = "smoke.large";
        public const string SmokeHuge = "smoke.huge";
        public const string SmokeTrail = "smoke.trail";
        /// <summary>
        /// The constant is named Fire, but its id string is fire.loop.
        /// </summary>
        public const string Fire = "fire.loop";
        public const string DustSoft = "dust.soft";
        public const string ShellBullets = "shell.bullets";
        public const string JetBooster = "jet.booster";
        public const string HelicopterDust = "heli.dust";
    }

    public enum SliceVisualShape
    {
        BuildingBox = 0,
        InfantryCapsule = 1,
        VehicleBox = 2,
        AirFlat = 3,
        ResourceCrystal = 4,
        UnknownMarker = 5,
    }

    public enum LobbyShot
    {
        Orbit = 0,
        Wide = 1,
        Close = 2,
    }

    /// <summary>
    /// Takes an entity key and a muzzle flag, and in try-pattern form returns whether a position
    /// was produced through the out parameter.
    /// </summary>
    public delegate bool ImpactAnchorResolver(EntityKey key, bool muzzle, out Vector3 position);

    public enum ProjectileVisual
    {
        None = 0,
        Tracer = 1,
        Rocket = 2,
        Grenade = 3,
        Flame = 4,
        Shell = 5,
    }

    public enum GroundDecalKind
    {
        Crater = 0,
        Scorch = 1,
        Track = 2,
    }
}
