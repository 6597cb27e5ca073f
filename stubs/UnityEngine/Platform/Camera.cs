// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// Camera: a perspective projection from the field of view, the screen size and the camera's transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_cameras = new List<Camera>();

        public Camera() { s_cameras.Add(this); }
        internal override void ResetForClone() { s_cameras.Add(this); }

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c.destroyed);
                foreach (var c in s_cameras) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        internal float farClipPlane = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        internal float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
        internal float TanHalf => Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>x, y in 0..1 across the screen; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = p.z, t = TanHalf;
            if (Mathf.Abs(z) < 1e-6f) return new Vector3(0.5f, 0.5f, z);
            return new Vector3(0.5f + p.x / (z * t * aspect) * 0.5f, 0.5f + p.y / (z * t) * 0.5f, z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        /// <summary>A ray from the near plane through the viewport point (0..1).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float t = TanHalf;
            Vector3 dir = new Vector3((pos.x * 2f - 1f) * t * aspect, (pos.y * 2f - 1f) * t, 1f);
            Quaternion r = transform.rotation;
            return new Ray(transform.position + r * (dir * nearClipPlane), r * dir);
        }

        public Ray ScreenPointToRay(Vector3 pos)
            => ViewportPointToRay(new Vector3(Screen.width > 0 ? pos.x / Screen.width : 0f, Screen.height > 0 ? pos.y / Screen.height : 0f, 0f));
    }
}
