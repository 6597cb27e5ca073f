// Part of the plain Unity stand-in, written from the game's calls: nothing is drawn, renderers hold
// their materials and settings; a mesh renderer's bounds are its mesh bounds in world space.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        /// <summary>
        /// material and materials hand back the shared materials, unlike Unity, where the first
        /// read gives this renderer its own copies. A change made through them here therefore
        /// reaches every user of the material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (var kv in _block.colors) properties.colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            if (properties != null) foreach (var kv in properties.colors) _block.colors[kv.Key] = kv.Value;
        }

        // A clone gets its own copies of the material list and the property block.
        internal override void ResetForClone()
        {
            base.ResetForClone();
            _materials = (Material[])_materials.Clone();
            var block = new MaterialPropertyBlock();
            GetPropertyBlock(block);
            _block = block;
        }

        public Bounds bounds
        {
            get
            {
                // Only a MeshRenderer's bounds follow its mesh. Line, trail and skinned renderers
                // get a zero-size box at the transform position here, unlike Unity, which bounds
                // what they draw.
                var filter = this is MeshRenderer ? GetComponent<MeshFilter>() : null;
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? local.max.x : local.min.x,
                        (i & 2) != 0 ? local.max.y : local.min.y, (i & 4) != 0 ? local.max.z : local.min.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public enum LineAlignment { View = 0, TransformZ = 1 }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        internal override void ResetForClone() { base.ResetForClone(); _positions = (Vector3[])_positions.Clone(); }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }

        public void Clear() { }
    }
}
