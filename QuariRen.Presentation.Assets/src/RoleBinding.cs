using System;
using UnityEngine;

namespace QuariRen.Presentation.Assets
{
    /// <summary>One role: immutable reference metadata + runtime transform.
    /// Elevation uses axis-angle onto the captured neutral pose (no stacking).
    /// Recoil applies ONLY to the Barrel role's pivot along its declared local-space
    /// offset, as a bounded delta from the captured neutral pivot.</summary>
    [Serializable]
    public sealed class RoleBinding
    {
        /// <summary>
        /// Role key matched by exact, case-sensitive string comparison; recoil acts only on the
        /// role named "Barrel".
        /// </summary>
        public string Name;
        public Transform Transform;
        public Vector3 SourcePivot;
        public Vector3 Axis;
        /// <summary>Local-space offset at full recoil (0..1). Ignored
        /// for non-barrel roles.</summary>
        public Vector3 RecoilOffset;
        /// <summary>
        /// Pitch limits in degrees; MinPitch &lt;= -360 with MaxPitch &gt;= 360 makes SetAngle wrap
        /// modulo 360 instead of clamping.
        /// </summary>
        public float MinPitch;
        public float MaxPitch;
        /// <summary>True when the role has a real movable geometry child bound to Transform.</summary>
        public bool GeometryBound;

        /// <summary>Neutral pose of the role. Transform.localRotation = NeutralLocalRotation *
        /// AngleAxis(theta), NEVER Transform.Rotate(delta).</summary>
        public Vector3 NeutralLocalPosition;
        /// <summary>
        /// Validation checks only that components are finite, not that the quaternion is unit
        /// length.
        /// </summary>
        public Quaternion NeutralLocalRotation;
    }
}
