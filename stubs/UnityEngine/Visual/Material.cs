// Part of the plain Unity stand-in, written from the game's calls: no shader exists, so a material
// only holds the values set on it, and Shader.Find gives a blank shader of the asked name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!found.TryGetValue(name, out var shader))
                found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0 }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
            values = new Dictionary<int, object>(source.values);
            offsets = new Dictionary<int, Vector2>(source.offsets);
            scales = new Dictionary<int, Vector2>(source.scales);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Left unset this reads -1 in this stub, whereas Unity's material then reads back its
        /// shader's own queue.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        // A blank shader declares nothing, so a property is there once the material holds a value for it.
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out var v) ? v as Texture : null;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public Vector2 GetTextureOffset(int nameID) => offsets.TryGetValue(nameID, out var v) ? v : Vector2.zero;
        public Vector2 GetTextureScale(int nameID) => scales.TryGetValue(nameID, out var v) ? v : Vector2.one;
        public void SetTextureOffset(int nameID, Vector2 value) => offsets[nameID] = value;
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => scales[nameID] = value;
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        /// <summary>
        /// Keeps nothing in this stub; Unity stores the tag on the material, where GetTag reads it
        /// back.
        /// </summary>
        public void SetOverrideTag(string tag, string val) { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void Clear() => colors.Clear();
    }
}
