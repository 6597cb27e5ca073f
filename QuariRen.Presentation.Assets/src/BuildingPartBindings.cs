/*
 * Stores, on a building prefab root, the recorded setup of its moving parts: the visuals and hull
 * roots, an optional muzzle, and named role bindings, each with a transform, rotation axis, pitch
 * limits, recoil offset and neutral local pose. Initialize fills this serialized state, and
 * Validate checks that the values are finite and that the transforms sit in the expected
 * hierarchy. The setters then rotate or translate role transforms relative to each role's neutral
 * pose, so repeated calls replace earlier poses instead of adding to them. Name lookups use the
 * first entry with a matching name, while SetRecoil and ResetNeutral visit every entry.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation.Assets
{
    /// <summary>Typed pivot binding held as a transform reference</summary>
    [Serializable]
    public sealed class BuildingRoleBinding
    {
        /// <summary>
        /// Lookup key compared by exact, case-sensitive equality; "Barrel" is the one name
        /// SetRecoil acts on.
        /// </summary>
        public string Name;
        public Transform Transform;
        public Vector3 SourcePivot;
        /// <summary>
        /// Used as the AngleAxis axis; Validate rejects a squared length below 1e-8, that is, a
        /// length under 1e-4.
        /// </summary>
        public Vector3 Axis;
        /// <summary>
        /// Local-space displacement at full recoil, scaled by the 0..1 value passed to SetRecoil.
        /// </summary>
        public Vector3 RecoilOffset;
        /// <summary>
        /// Pitch limits in degrees; when MinPitch is -360 or lower and MaxPitch is 360 or higher,
        /// SetAngle wraps the angle instead of clamping it.
        /// </summary>
        public float MinPitch;
        public float MaxPitch;
        /// <summary>
        /// The setters move only roles that are bound and have a transform, but ResetNeutral
        /// ignores this flag.
        /// </summary>
        public bool GeometryBound;
        /// <summary>
        /// The neutral pose is the base each setter composes onto.
        /// </summary>
        public Vector3 NeutralLocalPosition;
        public Quaternion NeutralLocalRotation;
    }

    /// <summary>Component attached to a rigged building prefab root</summary>
    [DisallowMultipleComponent]
    public sealed class BuildingPartBindings : MonoBehaviour
    {
        [SerializeField] private string _gameType;
        [SerializeField] private string _sourceHash;
        [SerializeField] private string _artifactHash;
        [SerializeField] private float _sourceScale = 1f;
        [SerializeField] private float _sourceModelScale = 1f;
        [SerializeField] private Vector3 _sourceBounds;
        [SerializeField] private Vector3 _sourceShift;
        [SerializeField] private Transform _visualsRoot;
        [SerializeField] private Transform _hullRoot;
        [SerializeField] private Transform _muzzleTransform;
        [SerializeField] private bool _hasMuzzle;
        /// <summary>
        /// Starting from an empty array keeps RoleCount at zero and lets the loops run zero times
        /// before Initialize is called.
        /// </summary>
        [SerializeField] private BuildingRoleBinding[] _roles = new BuildingRoleBinding[0];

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
        public int RoleCount { get { return _roles != null ? _roles.Length : 0; } }

        public BuildingRoleBinding GetRoleAt(int index)
        {
            // No bounds check, so an index outside 0..RoleCount-1 throws IndexOutOfRangeException;
            // the entry returned may be null.
            return _roles[index];
        }

        public void Initialize(string gameType, string sourceHash, string artifactHash,
            float sourceScale, float sourceModelScale, Vector3 sourceBounds, Vector3 sourceShift,
            Transform visualsRoot, Transform hullRoot, Transform muzzleTransform, bool hasMuzzle,
            BuildingRoleBinding[] roles)
        {
            _gameType = gameType;
            _sourceHash = sourceHash;
            _artifactHash = artifactHash;
            _sourceScale = sourceScale;
            _sourceModelScale = sourceModelScale;
            _sourceBounds = sourceBounds;
            _sourceShift = sourceShift;
            _visualsRoot = visualsRoot;
            _hullRoot = hullRoot;
            _muzzleTransform = muzzleTransform;
            _hasMuzzle = hasMuzzle;
            // A null roles argument is stored as an empty array, so a later Validate does not fail
            // with "roles null".
            _roles = roles ?? new BuildingRoleBinding[0];
        }

        /// <summary>Reject any mismatched, non-finite, zero-axis, or inverted-pitch binding</summary>
        public bool Validate(out string reason)
        {
            // Checks run in order and stop at the first failure, so reason names only one problem.
            reason = null;
            if (string.IsNullOrEmpty(_gameType)) { reason = "gameType missing"; return false; }
            if (string.IsNullOrEmpty(_sourceHash)) { reason = "sourceHash missing"; return false; }
            if (string.IsNullOrEmpty(_artifactHash)) { reason = "artifactHash missing"; return false; }
            if (!Finite(_sourceScale) || _sourceScale <= 0f) { reason = "sourceScale invalid"; return false; }
            if (!Finite(_sourceModelScale) || _sourceModelScale <= 0f) { reason = "sourceModelScale invalid"; return false; }
            if (!FiniteV(_sourceBounds) || !FiniteV(_sourceShift)) { reason = "bounds or shift non-finite"; return false; }
            if (_visualsRoot == null || _hullRoot == null) { reason = "roots missing"; return false; }
            // Visuals must be a direct child of this object; a deeper descendant fails.
            if (_visualsRoot.parent != transform) { reason = "visuals not child of root"; return false; }
            // The hull may be the visuals root itself or any descendant of it.
            if (_hullRoot != _visualsRoot && !_hullRoot.IsChildOf(_visualsRoot)) { reason = "hull not under visuals"; return false; }
            if (_hasMuzzle && _muzzleTransform == null) { reason = "muzzle flag without transform"; return false; }
            // A muzzle transform may be set while _hasMuzzle is false, but it must still lie under
            // the hull.
            if (_muzzleTransform != null && !_muzzleTransform.IsChildOf(_hullRoot)) { reason = "muzzle outside hull"; return false; }
            if (_roles == null) { reason = "roles null"; return false; }
            for (int i = 0; i < _roles.Length; i++)
            {
                BuildingRoleBinding r = _roles[i];
                // A null or unnamed entry has no name to report, so its index is used.
                if (r == null || string.IsNullOrEmpty(r.Name)) { reason = "role " + i + " invalid"; return false; }
                if (!FiniteV(r.SourcePivot) || !FiniteV(r.Axis) || !FiniteV(r.RecoilOffset)) { reason = "role " + r.Name + " non-finite"; return false; }
                // Equal limits pass, which fixes the role at one angle.
                if (!Finite(r.MinPitch) || !Finite(r.MaxPitch) || r.MinPitch > r.MaxPitch) { reason = "role " + r.Name + " pitch invalid"; return false; }
                if (r.Axis.sqrMagnitude < 1e-8f) { reason = "role " + r.Name + " axis zero"; return false; }
                // Quaternion components are checked only for finiteness, not for unit length.
                if (!FiniteV(r.NeutralLocalPosition) || !Finite(r.NeutralLocalRotation.x) || !Finite(r.NeutralLocalRotation.y) || !Finite(r.NeutralLocalRotation.z) || !Finite(r.NeutralLocalRotation.w)) { reason = "role " + r.Name + " neutral pose invalid"; return false; }
                // A role may have no transform when it is not geometry-bound.
                if (r.Transform != null && !r.Transform.IsChildOf(_hullRoot)) { reason = "role " + r.Name + " outside hull"; return false; }
                if (r.GeometryBound && r.Transform == null) { reason = "role " + r.Name + " bound without transform"; return false; }
            }
            return true;
        }

        /// <summary>Null when no role exists or its role is not geometry-bound</summary>
        public bool TryGetRole(string name, out BuildingRoleBinding binding)
        {
            binding = null;
            if (string.IsNullOrEmpty(name) || _roles == null) { return false; }
            for (int i = 0; i < _roles.Length; i++)
            {
                BuildingRoleBinding r = _roles[i];
                if (r == null || r.Name != name) { continue; }
                // The search stops at the first entry with the name. If that entry is unbound, the
                // result is false even when a later entry with the same name is bound.
                if (!r.GeometryBound || r.Transform == null) { return false; }
                binding = r;
                return true;
            }
            return false;
        }

        public void SetAngle(string role, float degrees)
        {
            // Unlike SetElevation, which returns false, failures here throw ArgumentException.
            if (!Finite(degrees)) { throw new ArgumentException("SetAngle requires a finite angle", "degrees"); }
            int index = IndexOf(role);
            if (index < 0) { throw new ArgumentException("unknown role " + role, "role"); }
            BuildingRoleBinding r = _roles[index];
            // IndexOf skips null entries, so r is non-null at this point.
            if (!r.GeometryBound || r.Transform == null) { throw new ArgumentException("role not geometry-bound " + role, "role"); }
            // With limits -360..360, 450 gives 90 and -450 gives -90, because C# % keeps the sign.
            // With limits -30..60, 75 clamps to 60.
            float clamped = (r.MinPitch <= -360f && r.MaxPitch >= 360f) ? degrees % 360f : Mathf.Clamp(degrees, r.MinPitch, r.MaxPitch);
            // Neutral * AngleAxis turns about the axis expressed in the frame of the neutral
            // rotation.
            r.Transform.localRotation = r.NeutralLocalRotation * Quaternion.AngleAxis(clamped, r.Axis);
        }

        /// <summary>Applies the clamped elevation as a negated rotation about the role axis</summary>
        public bool SetElevation(string role, float elevationDegrees)
        {
            if (!Finite(elevationDegrees)) { return false; }
            int index = IndexOf(role);
            if (index < 0) { return false; }
            BuildingRoleBinding r = _roles[index];
            if (r == null || !r.GeometryBound || r.Transform == null) { return false; }
            // There is no wrapping here, even for full-range roles: with limits -360..360, 450
            // clamps to 360.
            float clamped = Mathf.Clamp(elevationDegrees, r.MinPitch, r.MaxPitch);
            // The angle is negated: with limits -10..45, an elevation of 20 rotates by -20, and 50
            // clamps to 45 and rotates by -45.
            r.Transform.localRotation = r.NeutralLocalRotation * Quaternion.AngleAxis(-clamped, r.Axis);
            return true;
        }

        /// <summary>Normalized 0..1 recoil applied to every bound Barrel role</summary>
        public void SetRecoil(float normalized0to1)
        {
            if (!Finite(normalized0to1)) { throw new ArgumentException("SetRecoil requires a finite value", "normalized0to1"); }
            // The finiteness check and the clamp come before the null check, so NaN throws even
            // when there are no roles.
            float n = Mathf.Clamp01(normalized0to1);
            if (_roles == null) { return; }
            for (int i = 0; i < _roles.Length; i++)
            {
                BuildingRoleBinding r = _roles[i];
                if (r == null || r.Name != "Barrel" || !r.GeometryBound || r.Transform == null) { continue; }
                // Roles with a near-zero offset are skipped, so their position is left as it is.
                if (r.RecoilOffset.sqrMagnitude < 1e-12f) { continue; }
                // Only position changes. Example: n = 0.5 and offset (0,0,-0.2) give the neutral
                // position plus (0,0,-0.1).
                r.Transform.localPosition = r.NeutralLocalPosition + r.RecoilOffset * n;
            }
        }

        /// <summary>Restore every bound role to its recorded neutral pose</summary>
        public void ResetNeutral()
        {
            if (_roles == null) { return; }
            for (int i = 0; i < _roles.Length; i++)
            {
                BuildingRoleBinding r = _roles[i];
                // Roles that are not geometry-bound but have a transform are reset too.
                if (r == null || r.Transform == null) { continue; }
                r.Transform.localPosition = r.NeutralLocalPosition;
                r.Transform.localRotation = r.NeutralLocalRotation;
            }
        }

        private int IndexOf(string name)
        {
            if (string.IsNullOrEmpty(name) || _roles == null) { return -1; }
            for (int i = 0; i < _roles.Length; i++)
            {
                // The first match wins; null entries are skipped.
                if (_roles[i] != null && _roles[i].Name == name) { return i; }
            }
            return -1;
        }

        private static bool Finite(float v)
        {
            // Infinity and NaN are both rejected; any ordinary float, including zero and
            // negatives, passes.
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static bool FiniteV(Vector3 v)
        {
            return Finite(v.x) && Finite(v.y) && Finite(v.z);
        }
    }
}
