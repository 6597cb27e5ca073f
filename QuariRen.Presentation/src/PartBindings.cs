/*
 * Stores where an imported model came from (schema version, game type, 64-character hex hash,
 * scale, bounds) along with references into its visual hierarchy, checks that data against
 * per-type layout rules, and poses a turret and barrel at runtime. Initialize fills every
 * serialized field and then snapshots the rest pose, and Awake takes the same snapshot when the
 * component loads. Validate only reads state and reports the first rule that fails. SetTurretYaw,
 * SetBarrelPitch and SetRecoil each build the transform from the cached rest pose, so repeated
 * calls replace each other instead of adding up. ResetNeutral writes the snapshot back.
 */
using System;
using UnityEngine;
using QuariRen.Presentation.Assets;
using QuariRen.Definitions;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Stable hierarchy binding layout validator and runtime component governing articulation limits.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PartBindings : MonoBehaviour
    {
        [Header("Provenance & Provenance Hash")]
        [SerializeField] private int importSchemaVersion = 1;
        /// <summary>
        /// Empty until Initialize or the inspector sets it; Validate rejects an empty value and any
        /// value other than MediumTank, Minigunner or Barracks, compared without regard to case.
        /// </summary>
        [SerializeField] private string gameType = string.Empty;
        /// <summary>
        /// Validate accepts only exactly 64 characters, each a hexadecimal digit of either case.
        /// </summary>
        [SerializeField] private string sourceHash = string.Empty;
        [SerializeField] private float sourceScale = 1f;
        /// <summary>
        /// Validate checks only that the center is finite and that the size is positive; the bounds
        /// are not compared against the hierarchy.
        /// </summary>
        [SerializeField] private Bounds sourceBounds;

        [Header("Hierarchy References")]
        [SerializeField] private Transform visualsRoot;
        [SerializeField] private Transform hullRoot;
        [SerializeField] private Transform turretTransform;
        [SerializeField] private Transform barrelTransform;
        [SerializeField] private Transform muzzleTransform;

        [Header("Articulation Limits (Source Space)")]
        [SerializeField] private float minPitch = -5.0f;
        [SerializeField] private float maxPitch = 25.0f;
        [SerializeField] private Vector3 muzzleOffsetSourceSpace;
        /// <summary>
        /// Local-space displacement of the barrel at full recoil; SetRecoil scales it by a progress
        /// value in [0, 1].
        /// </summary>
        [SerializeField] private Vector3 recoilOffsetLocal = new Vector3(0f, 0f, 0.5f);

        [Header("Runtime Cached Neutral Transforms")]
        [SerializeField] private Vector3 neutralTurretLocalPosition;
        [SerializeField] private Quaternion neutralTurretLocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 neutralBarrelLocalPosition;
        [SerializeField] private Quaternion neutralBarrelLocalRotation = Quaternion.identity;
        /// <summary>
        /// Lets the posing methods take the snapshot lazily if it has not been taken yet. It
        /// becomes true even when turret and barrel are both null, and in that case the stored pose
        /// is left as it was.
        /// </summary>
        [SerializeField] private bool hasNeutralCached;

        public int ImportSchemaVersion => importSchemaVersion;
        public string GameType => gameType;
        public string SourceHash => sourceHash;
        public float SourceScale => sourceScale;
        public Bounds SourceBounds => sourceBounds;
        public Transform VisualsRoot => visualsRoot;
        public Transform HullRoot => hullRoot;
        public Transform TurretTransform => turretTransform;
        public Transform BarrelTransform => barrelTransform;
        public Transform MuzzleTransform => muzzleTransform;
        public Vector3 MuzzleOffsetSourceSpace => muzzleOffsetSourceSpace;
        public float MinPitch => minPitch;
        public float MaxPitch => maxPitch;
        public Vector3 RecoilOffsetLocal => recoilOffsetLocal;

        private void Awake()
        {
            // Re-snapshots on every load, so any serialized neutral values are overwritten with
            // the pose the hierarchy has at that moment.
            CacheNeutralState();
        }

        /// <summary>
        /// Records the current local pose of turret and barrel as neutral. Calling it while the
        /// parts are rotated or recoiled makes that offset the rest pose for all later posing
        /// calls.
        /// </summary>
        public void CacheNeutralState()
        {
            if (turretTransform != null)
            {
                neutralTurretLocalPosition = turretTransform.localPosition;
                neutralTurretLocalRotation = turretTransform.localRotation;
            }
            if (barrelTransform != null)
            {
                neutralBarrelLocalPosition = barrelTransform.localPosition;
                neutralBarrelLocalRotation = barrelTransform.localRotation;
            }
            hasNeutralCached = true;
        }

        public void Initialize(
            string assignedGameType,
            string calculatedSourceHash,
            float calculatedScale,
            Bounds calculatedBounds,
            Transform visuals,
            Transform hull,
            Transform turret,
            Transform barrel,
            Transform muzzle,
            Vector3 muzzleOffset,
            float pitchMin,
            float pitchMax,
            Vector3 recoilOffset)
        {
            // The schema version is always reset to 1 here, which is the only version Validate
            // accepts.
            importSchemaVersion = 1;
            gameType = assignedGameType;
            sourceHash = calculatedSourceHash;
            sourceScale = calculatedScale;
            sourceBounds = calculatedBounds;
            visualsRoot = visuals;
            hullRoot = hull;
            turretTransform = turret;
            barrelTransform = barrel;
            muzzleTransform = muzzle;
            muzzleOffsetSourceSpace = muzzleOffset;
            minPitch = pitchMin;
            maxPitch = pitchMax;
            recoilOffsetLocal = recoilOffset;
            // The snapshot is taken after the references are assigned, so the neutral pose belongs
            // to the new turret and barrel rather than to any previous ones.
            CacheNeutralState();
        }

        /// <summary>
        /// Validates hierarchy and provenance.
        /// </summary>
        public bool Validate(out string failureReason)
        {
            // Checks run in a fixed order and return at the first failure, with a message in
            // failureReason; only a full pass sets it to empty and returns true.
            if (importSchemaVersion != 1)
            {
                failureReason = "Unsupported import schema version.";
                return false;
            }

            if (string.IsNullOrEmpty(gameType))
            {
                failureReason = "GameType is null or empty.";
                return false;
            }

            // IsNullOrWhiteSpace catches blank strings. The length check then requires exactly 64
            // characters before each one is tested as a hex digit below.
            if (string.IsNullOrWhiteSpace(sourceHash) || sourceHash.Length != 64)
            {
                failureReason = $"[{gameType}] Provenance sourceHash is missing or malformed.";
                return false;
            }

            foreach (char c in sourceHash)
            {
                if (!Uri.IsHexDigit(c))
                {
                    failureReason = "Malformed source hash.";
                    return false;
                }
            }

            if (float.IsNaN(sourceBounds.center.x) || float.IsInfinity(sourceBounds.center.x) ||
                float.IsNaN(sourceBounds.center.y) || float.IsInfinity(sourceBounds.center.y) ||
                float.IsNaN(sourceBounds.center.z) || float.IsInfinity(sourceBounds.center.z))
            {
                failureReason = "Non-finite source bounds center.";
                return false;
            }

            // The 0.0001 floor rejects zero, negative and vanishingly small scales alike; for
            // example, 0.00005 fails and 0.001 passes.
            if (float.IsNaN(sourceScale) || float.IsInfinity(sourceScale) || sourceScale <= 0.0001f)
            {
                failureReason = $"[{gameType}] SourceScale {sourceScale} is non-finite or non-positive.";
                return false;
            }

            // Every axis of the size must be finite and above 0.0001, so a flat bounds with a y
            // size of zero fails even when x and z are large.
            Vector3 size = sourceBounds.size;
            if (float.IsNaN(size.x) || float.IsInfinity(size.x) || size.x <= 0.0001f ||
                float.IsNaN(size.y) || float.IsInfinity(size.y) || size.y <= 0.0001f ||
                float.IsNaN(size.z) || float.IsInfinity(size.z) || size.z <= 0.0001f)
            {
                failureReason = $"[{gameType}] SourceBounds extent is non-finite or non-positive.";
                return false;
            }

            if (visualsRoot == null)
            {
                failureReason = $"[{gameType}] Visuals root Transform is null.";
                return false;
            }

            // Visuals must hang directly under the object carrying this component, not deeper.
            if (visualsRoot.parent != transform)
            {
                failureReason = $"[{gameType}] Visuals root must be direct child of prefab root.";
                return false;
            }

            if (string.Equals(gameType, "MediumTank", StringComparison.OrdinalIgnoreCase))
            {
                if (hullRoot == null || turretTransform == null || barrelTransform == null || muzzleTransform == null)
                {
                    failureReason = "[MediumTank] Missing required transform references (Hull, Turret, Barrel, or Muzzle).";
                    return false;
                }

                // Distinctness is checked before parentage, so one Transform assigned to two roles
                // gets this message rather than a parent-mismatch message.
                if (hullRoot == turretTransform || hullRoot == barrelTransform || hullRoot == muzzleTransform ||
                    turretTransform == barrelTransform || turretTransform == muzzleTransform || barrelTransform == muzzleTransform)
                {
                    failureReason = "[MediumTank] Transform references must be distinct objects.";
                    return false;
                }

                if (hullRoot.parent != visualsRoot)
                {
                    failureReason = "[MediumTank] Hull must be direct child of Visuals root.";
                    return false;
                }

                if (turretTransform.parent != hullRoot)
                {
                    failureReason = "[MediumTank] Turret must be direct hierarchical child of Hull.";
                    return false;
                }

                if (barrelTransform.parent != turretTransform)
                {
                    failureReason = "[MediumTank] Barrel must be direct hierarchical child of Turret.";
                    return false;
                }

                if (muzzleTransform.parent != barrelTransform)
                {
                    failureReason = "[MediumTank] Muzzle must be direct hierarchical child of Barrel.";
                    return false;
                }

                // The child count is checked last, so an extra sibling beside Hull under Visuals
                // fails here even when the whole chain is correct.
                if (visualsRoot.childCount != 1)
                {
                    failureReason = $"[MediumTank] Visuals root must contain exactly 1 child (Hull), found {visualsRoot.childCount}.";
                    return false;
                }
            }
            else if (string.Equals(gameType, "Minigunner", StringComparison.OrdinalIgnoreCase))
            {
                // Minigunner needs no part references: only a single child under Visuals named
                // Soldier_Minigunner, in any letter case.
                if (visualsRoot.childCount != 1)
                {
                    failureReason = $"[Minigunner] Visuals root must have exactly 1 child mesh, found {visualsRoot.childCount}.";
                    return false;
                }

                Transform meshChild = visualsRoot.GetChild(0);
                if (!string.Equals(meshChild.name, "Soldier_Minigunner", StringComparison.OrdinalIgnoreCase))
                {
                    failureReason = $"[Minigunner] Visuals child name '{meshChild.name}' does not match expected 'Soldier_Minigunner'.";
                    return false;
                }
            }
            else if (string.Equals(gameType, "Barracks", StringComparison.OrdinalIgnoreCase))
            {
                // Barracks checks only the number of direct children of Visuals, not their names
                // or contents.
                if (visualsRoot.childCount != 7)
                {
                    failureReason = $"[Barracks] Expected exactly 7 static group objects beneath Visuals, found {visualsRoot.childCount}.";
                    return false;
                }
            }
            else
            {
                failureReason = $"Unknown gameType '{gameType}'. Expected MediumTank, Minigunner, or Barracks.";
                return false;
            }

            failureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Rotates turret locally about neutral yaw axis.
        /// </summary>
        public void SetTurretYaw(float yawDegrees)
        {
            if (turretTransform == null || float.IsNaN(yawDegrees) || float.IsInfinity(yawDegrees))
            {
                return;
            }

            if (!hasNeutralCached)
            {
                CacheNeutralState();
            }

            // Yaw about local Y is applied after the neutral rotation, so the angle is measured
            // from rest rather than added to the current pose: two calls with 30 leave the turret
            // at 30 degrees, not 60. A NaN or infinite angle, or a missing turret, leaves the pose
            // unchanged.
            turretTransform.localRotation = neutralTurretLocalRotation * Quaternion.Euler(0f, yawDegrees, 0f);
        }

        /// <summary>
        /// Pitches barrel mount locally about neutral pitch axis, clamped to [MinPitch, MaxPitch].
        /// </summary>
        public void SetBarrelPitch(float pitchDegrees)
        {
            if (barrelTransform == null || float.IsNaN(pitchDegrees) || float.IsInfinity(pitchDegrees))
            {
                return;
            }

            if (!hasNeutralCached)
            {
                CacheNeutralState();
            }

            // Pitch about local X is composed with the neutral rotation in the same way as yaw.
            // With the default limits, a request of 40 degrees gives 25 and a request of -20 gives
            // -5.
            float clampedPitch = Mathf.Clamp(pitchDegrees, minPitch, maxPitch);
            barrelTransform.localRotation = neutralBarrelLocalRotation * Quaternion.Euler(clampedPitch, 0f, 0f);
        }

        /// <summary>
        /// Offsets barrel mount local position from neutral by the recoil offset scaled by progress fraction [0, 1].
        /// </summary>
        public void SetRecoil(float progress01)
        {
            if (barrelTransform == null || float.IsNaN(progress01) || float.IsInfinity(progress01))
            {
                return;
            }

            if (!hasNeutralCached)
            {
                CacheNeutralState();
            }

            // Progress is clamped to [0, 1] and scales the offset linearly. With the default (0,
            // 0, 0.5), progress 0.5 puts the barrel at neutral plus (0, 0, 0.25), and progress 3
            // puts it at neutral plus (0, 0, 0.5). Recoil changes only position, so it combines
            // with any pitch set separately.
            float clampedProgress = Mathf.Clamp01(progress01);
            barrelTransform.localPosition = neutralBarrelLocalPosition + (recoilOffsetLocal * clampedProgress);
        }

        /// <summary>
        /// Restores neutral pose exactly to cached neutral states.
        /// </summary>
        public void ResetNeutral()
        {
            // Without a snapshot there is nothing to restore, so the pose is left as it is; unlike
            // the setters, this method does not take a snapshot itself.
            if (!hasNeutralCached)
            {
                return;
            }

            if (turretTransform != null)
            {
                // The turret's position is restored too, although the setters here only ever
                // change its rotation.
                turretTransform.localPosition = neutralTurretLocalPosition;
                turretTransform.localRotation = neutralTurretLocalRotation;
            }
            if (barrelTransform != null)
            {
                barrelTransform.localPosition = neutralBarrelLocalPosition;
                barrelTransform.localRotation = neutralBarrelLocalRotation;
            }
        }
    }
}
