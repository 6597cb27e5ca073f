/*
 * Holds baked reference metadata for a vehicle visual and drives its movable roles at runtime. A
 * bake step calls Initialize to store the hashes, scales, bounds, root transforms and the
 * RoleBinding array. Validate then checks those values and the transform hierarchy, reporting the
 * first failure as a reason string. At runtime, SetAngle, SetElevation and SetRecoil overwrite a
 * role's local rotation or position from its captured neutral pose, so repeated calls replace
 * rather than accumulate, and ResetNeutral restores the neutral pose. Roles are found by exact
 * name with a linear scan, so the first role with a given name wins.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation.Assets
{
    /// <summary>Reference visual component with baked role bindings and strict
    /// finite/required validation.</summary>
    [DisallowMultipleComponent]
    public sealed class VehiclePartBindings : MonoBehaviour
    {
        [SerializeField] private string _gameType;
        [SerializeField] private string _sourceHash;
        [SerializeField] private string _artifactHash;
        [SerializeField] private float _sourceScale = 1.0f;
        [SerializeField] private float _sourceModelScale = 1.0f;
        [SerializeField] private Vector3 _sourceBounds;
        [SerializeField] private Vector3 _sourceShift;
        [SerializeField] private Transform _visualsRoot;
        [SerializeField] private Transform _hullRoot;
        [SerializeField] private Transform _muzzleTransform;
        [SerializeField] private bool _hasMuzzle;
        [SerializeField] private RoleBinding[] _roles = new RoleBinding[0];
        /// <summary>
        /// Not serialized, so after deserialization this is the empty array until Initialize or
        /// EnsureAccum resizes it to one slot per role; ResetNeutral zeroes each slot.
        /// </summary>
        private float[] _accumulated = new float[0];

        public string GameType { get { return _gameType; } }
        public string SourceHash { get { return _sourceHash; } }
        public string ArtifactHash { get { return _artifactHash; } }
        public float SourceScale { get { return _sourceScale; } }
        public float SourceModelScale { get { return _sourceModelScale; } }
        public Vector3 SourceBounds { get { return _sourceBounds; } }
        public Vector3 SourceShift { get { return _sourceShift; } }
        public Transform VisualsRoot { get { return _visualsRoot; } }
        public Transform HullRoot { get { return _hullRoot; } }
        public Transform MuzzleTransform { get { return _muzzleTransform; } }
        public bool HasMuzzle { get { return _hasMuzzle; } }
        /// <summary>
        /// RoleCount tolerates a null array, but GetRoleAt does not check bounds or null and lets
        /// the array access throw.
        /// </summary>
        public int RoleCount { get { return _roles == null ? 0 : _roles.Length; } }
        public RoleBinding GetRoleAt(int index) { return _roles[index]; }

        /// <summary>Bake helper that sets all serialized values.</summary>
        public void Initialize(string gameType, string sourceHash, string artifactHash, float sourceScale, float sourceModelScale, Vector3 sourceBounds, Vector3 sourceShift, Transform visualsRoot, Transform hullRoot, Transform muzzleTransform, bool hasMuzzle, RoleBinding[] roles)
        {
            _gameType = gameType; _sourceHash = sourceHash; _artifactHash = artifactHash; _sourceScale = sourceScale; _sourceModelScale = sourceModelScale;
            _sourceBounds = sourceBounds; _sourceShift = sourceShift; _visualsRoot = visualsRoot; _hullRoot = hullRoot;
            _muzzleTransform = muzzleTransform; _hasMuzzle = hasMuzzle;
            // A null roles argument becomes an empty array, so the accumulator created next always
            // matches the role count.
            _roles = roles ?? new RoleBinding[0];
            _accumulated = new float[_roles.Length];
        }

        /// <summary>Conservative fail-closed validation.</summary>
        public bool Validate(out string reason)
        {
            // Checks run in a fixed order and return on the first failure, so reason names only
            // one problem even when several exist.
            reason = null;
            if (string.IsNullOrEmpty(_gameType)) { reason = "gameType missing"; return false; }
            if (string.IsNullOrEmpty(_sourceHash)) { reason = "sourceHash missing"; return false; }
            if (string.IsNullOrEmpty(_artifactHash)) { reason = "artifactHash missing"; return false; }
            if (!Finite(_sourceScale) || _sourceScale <= 0f) { reason = "sourceScale invalid"; return false; }
            if (!FiniteV(_sourceBounds) || !FiniteV(_sourceShift)) { reason = "bounds/shift non-finite"; return false; }
            if (_visualsRoot == null || _hullRoot == null) { reason = "roots missing"; return false; }
            // The hull root may be the visuals root itself or any descendant of it.
            if (_hullRoot != _visualsRoot && !_hullRoot.IsChildOf(_visualsRoot)) { reason = "hull not under visuals"; return false; }
            if (_hasMuzzle && _muzzleTransform == null) { reason = "muzzle flag without transform"; return false; }
            if (!Finite(_sourceModelScale) || _sourceModelScale <= 0f) { reason = "model scale invalid"; return false; }
            // The visuals root must be a direct child of this component's transform, not just any
            // descendant, and a muzzle transform, when set, must sit under the hull root.
            if (_visualsRoot.parent != transform ||
                (_muzzleTransform != null && !_muzzleTransform.IsChildOf(_hullRoot))) { reason = "reference hierarchy invalid"; return false; }
            if (_roles == null) { reason = "roles null"; return false; }
            for (int i = 0; i < _roles.Length; i++)
            {
                var role = _roles[i];
                if (role == null || string.IsNullOrEmpty(role.Name)) { reason = "role " + i + " invalid"; return false; }
                if (!FiniteV(role.SourcePivot) || !FiniteV(role.Axis) || !FiniteV(role.RecoilOffset)) { reason = "role " + role.Name + " non-finite"; return false; }
                if (!Finite(role.MinPitch) || !Finite(role.MaxPitch) || role.MinPitch > role.MaxPitch) { reason = "role " + role.Name + " pitch invalid"; return false; }
                // A squared length below 1e-8 means an axis shorter than 1e-4, which is rejected
                // so AngleAxis always has a usable direction.
                if (role.Axis.sqrMagnitude < 1e-8f) { reason = "role " + role.Name + " axis zero"; return false; }
                // The neutral rotation is checked only for finite components, not for unit length.
                if (!FiniteV(role.NeutralLocalPosition) || !Finite(role.NeutralLocalRotation.x) || !Finite(role.NeutralLocalRotation.y) || !Finite(role.NeutralLocalRotation.z) || !Finite(role.NeutralLocalRotation.w)) { reason = "neutral pose invalid"; return false; }
                // A role may have a null Transform and still pass, unless it is marked
                // GeometryBound.
                if (role.Transform != null && !role.Transform.IsChildOf(_hullRoot)) { reason = "role outside hull"; return false; }
                if (role.GeometryBound && role.Transform == null) { reason = "role " + role.Name + " bound without transform"; return false; }
            }
            return true;
        }

        /// <summary>
        /// Stops at the first role with a matching name; if that role is unbound or has no
        /// Transform, it returns false even if a later role with the same name is bound.
        /// </summary>
        public bool TryGetRole(string name, out RoleBinding binding)
        {
            binding = null;
            if (string.IsNullOrEmpty(name) || _roles == null) return false;
            for (int i = 0; i < _roles.Length; i++)
            {
                var role = _roles[i];
                if (role != null && role.Name == name)
                {
                    if (!role.GeometryBound || role.Transform == null) return false;
                    binding = role;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Rotate a role about its declared axis, applied to the CAPTURED neutral
        /// pose (never composed/stacked). Full-circle ranges take the angle modulo 360;
        /// other roles stay bounded by MinPitch/MaxPitch.
        /// Throws for a non-finite angle or an unknown or unbound role.</summary>
        public void SetAngle(string role, float degrees)
        {
            if (!Finite(degrees)) throw new ArgumentException("SetAngle requires a finite angle", nameof(degrees));
            int index = IndexOf(role);
            if (index < 0)
            {
                throw new ArgumentException("unknown role " + role, nameof(role));
            }
            // Not null here, because IndexOf skips null entries.
            var binding = _roles[index];
            if (!binding.GeometryBound || binding.Transform == null)
            {
                throw new ArgumentException("role not geometry-bound " + role, nameof(role));
            }
            // Full-circle mode applies only when the range spans both -360 and 360. For example,
            // 370 becomes 10 and -450 becomes -90, since C# % keeps the sign of the dividend.
            // Otherwise the angle is clamped: with a range of -10..20, an input of 35 becomes 20.
            float applied = (binding.MinPitch <= -360f && binding.MaxPitch >= 360f)
                ? degrees % 360f
                : Mathf.Clamp(degrees, binding.MinPitch, binding.MaxPitch);
            // Multiplying neutral by AngleAxis rotates about Axis in the role's neutral local
            // frame, and assigning instead of composing with the current rotation keeps earlier
            // calls from stacking.
            binding.Transform.localRotation = binding.NeutralLocalRotation * Quaternion.AngleAxis(applied, binding.Axis);
        }

        /// <summary>Apply gun elevation onto the neutral pose, clamped to MinPitch/MaxPitch.
        /// Positive elevation is nose-up (AngleAxis of the negated angle). False is a
        /// mutation no-op for unknown, unbound or non-finite input.</summary>
        public bool SetElevation(string role, float elevationDegrees)
        {
            // Unlike SetAngle, every rejection here returns false and leaves the transform
            // unchanged instead of throwing.
            if (!Finite(elevationDegrees)) return false;
            int index = IndexOf(role);
            if (index < 0) return false;
            var binding = _roles[index];
            if (binding == null || !binding.GeometryBound || binding.Transform == null) return false;
            // There is no full-circle case here. For example, 15 with a range of -5..10 clamps to
            // 10, and the rotation is then AngleAxis(-10, Axis).
            float applied = Mathf.Clamp(elevationDegrees, binding.MinPitch, binding.MaxPitch);
            binding.Transform.localRotation = binding.NeutralLocalRotation * Quaternion.AngleAxis(-applied, binding.Axis);
            return true;
        }

        /// <summary>Advance the Barrel role's pivot along its declared local-space
        /// offset by a BOUNDED delta from its captured neutral pivot.
        /// Position = neutralPosition + RecoilOffset * clamp01(normalized). Other roles
        /// and the hull transform are untouched.</summary>
        public void SetRecoil(float normalized0to1)
        {
            // The finiteness check comes before the roles check, so a non-finite value throws even
            // when there are no roles.
            if (!Finite(normalized0to1)) throw new ArgumentException("SetRecoil requires a finite value", nameof(normalized0to1));
            float clamped = Mathf.Clamp01(normalized0to1);
            if (_roles == null) return;
            for (int i = 0; i < _roles.Length; i++)
            {
                var binding = _roles[i];
                // Every role named exactly "Barrel" is moved, not just the first, and unbound or
                // transform-less ones are skipped.
                if (binding == null || binding.Name != "Barrel" || !binding.GeometryBound || binding.Transform == null) continue;
                // A near-zero offset leaves the current position as it is rather than snapping it
                // back to neutral.
                if (binding.RecoilOffset.sqrMagnitude < 1e-12f) continue;
                // For example, with an offset of (0,0,-0.3), an input of 0.5 gives neutral +
                // (0,0,-0.15), and an input of 1.5 clamps to 1, giving neutral + (0,0,-0.3).
                binding.Transform.localPosition = binding.NeutralLocalPosition + binding.RecoilOffset * clamped;
            }
        }

        /// <summary>Restore every role to its captured NEUTRAL pose (position and rotation)
        /// and zero smoother accumulation.</summary>
        public void ResetNeutral()
        {
            // Resizing first guarantees that _accumulated has a slot for every index the loop
            // writes.
            EnsureAccum();
            if (_roles == null) return;
            for (int i = 0; i < _roles.Length; i++)
            {
                _accumulated[i] = 0f;
                var binding = _roles[i];
                // Unlike the setters, this also restores roles that are not GeometryBound, as long
                // as they have a Transform.
                if (binding == null || binding.Transform == null) continue;
                binding.Transform.localPosition = binding.NeutralLocalPosition;
                binding.Transform.localRotation = binding.NeutralLocalRotation;
            }
        }

        /// <summary>
        /// Returns the index of the first non-null role whose name matches exactly, or -1 for a
        /// null or empty name, a null array or no match.
        /// </summary>
        private int IndexOf(string name)
        {
            if (string.IsNullOrEmpty(name) || _roles == null) return -1;
            for (int i = 0; i < _roles.Length; i++)
                if (_roles[i] != null && _roles[i].Name == name) return i;
            return -1;
        }

        private void EnsureAccum()
        {
            int count = _roles == null ? 0 : _roles.Length;
            // A mismatched length reallocates the array, which discards any existing values.
            if (_accumulated == null || _accumulated.Length != count)
                _accumulated = new float[count];
        }

        /// <summary>
        /// Rejects NaN and both infinities, and FiniteV applies the same test to each component.
        /// </summary>
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        private static bool FiniteV(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
    }
}
