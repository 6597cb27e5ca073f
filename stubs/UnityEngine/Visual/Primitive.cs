// Part of the plain Unity stand-in, written from the game's calls: the visual half of
// GameObject.CreatePrimitive, a built-in mesh (blank but for its bounds), a renderer and the
// collider of the primitive's kind.
namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static partial void AddPrimitiveParts(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
        }
    }
}
