// Part of the plain Unity stand-in, written from the game's calls: there is no physics; colliders,
// bodies and LOD groups are only looked up, switched off and destroyed, and hold their values.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; } = Vector3.one;
    }

    // The colliders GameObject.CreatePrimitive adds to spheres, capsules and cylinders, planes and quads.
    public sealed class SphereCollider : Collider { }
    public sealed class CapsuleCollider : Collider { }
    public sealed class MeshCollider : Collider { }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public sealed class LODGroup : Component { }
}
