/*
 * Rewrites the materials on a spawned object's renderers into runtime URP copies, leaving
 * materials that already use URP shaders alone. Apply walks every renderer under an instance;
 * Resolve turns each source material into a converted copy once and caches it, while empty slots
 * get a shared fallback material keyed by color and blend. Each copy is cloned from the template
 * set through SetTemplate, or built from the first shader FindShader finds. Texture, tiling and
 * color are then copied, and ConfigureBlend sets the blend state. Counters record results, and
 * Clear destroys every generated material and the fallback texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>Converts repository BIRP FX/UI materials to URP at play/runtime without mutating asset files.</summary>
    public static class UrpFxMaterialLibrary
    {
        /// <summary>
        /// Blend categories picked by Classify; ConfigureBlend maps each one to blend factors, a
        /// _Blend value and a render queue.
        /// </summary>
        internal enum FxBlend
        {
            Alpha,
            Premultiply,
            Additive,
            Opaque
        }

        /// <summary>
        /// Shader names tried in order by FindShader; they are looked up with Shader.Find at
        /// runtime.
        /// </summary>
        private const string ParticlesUnlitShader = "Universal Render Pipeline/Particles/Unlit";
        private const string UnlitShader = "Universal Render Pipeline/Unlit";
        private const string LitShader = "Universal Render Pipeline/Lit";
        private const string SpriteShader = "Sprites/Default";
        /// <summary>
        /// Resolve returns unchanged any material whose shader name starts with this prefix
        /// (ordinal, case-sensitive), without caching or counting it.
        /// </summary>
        private const string UrpShaderPrefix = "Universal Render Pipeline";

        /// <summary>
        /// Property IDs are computed once so repeated HasProperty/Set calls avoid string hashing.
        /// </summary>
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// _TintColor is only read, as the last color source in ReadColor.
        /// </summary>
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");

        /// <summary>
        /// Keyed by source material. A value equals its key when Build could not create a material,
        /// and Clear skips destroying those entries.
        /// </summary>
        private static readonly Dictionary<Material, Material> cache = new Dictionary<Material, Material>();
        /// <summary>Optional authored URP template. When set, it is cloned instead of looking up a shader.</summary>
        private static Material templateMaterial;

        /// <summary>Call early with the URP-native template.</summary>
        public static void SetTemplate(Material template)
        {
            // Affects only materials built afterwards; conversions and fallbacks already cached
            // keep their old base until Clear.
            templateMaterial = template;
        }
        /// <summary>
        /// Keyed by the packed color and additive key from GetFallbackMaterial.
        /// </summary>
        private static readonly Dictionary<int, Material> fallbackCache = new Dictionary<int, Material>();
        private static Texture2D fallbackTexture;
        /// <summary>
        /// Clear resets missingMaterialCount only; convertedCount and unsupportedCount keep growing
        /// for the life of the process.
        /// </summary>
        private static int convertedCount;
        private static int unsupportedCount;
        private static int missingMaterialCount;

        /// <summary>Authored URP FX template, if one has been set.</summary>
        public static Material TemplateMaterial => templateMaterial;
        public static int ConvertedCount => convertedCount;
        public static int UnsupportedCount => unsupportedCount;
        public static int MissingMaterialCount => missingMaterialCount;
        /// <summary>
        /// Reading this builds the radial texture on first access.
        /// </summary>
        public static Texture2D FallbackParticleTexture => GetFallbackTexture();

        public static void Apply(GameObject instance)
        {
            // White fallback with alpha blending for null or empty material slots.
            Apply(instance, Color.white, false);
        }

        public static void Apply(GameObject instance, Color fallbackColor, bool additive)
        {
            if (instance == null)
            {
                return;
            }

            // includeInactive is true, so renderers on disabled children are converted too.
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                ApplyToRenderer(renderers[i], fallbackColor, additive);
            }
        }

        /// <summary>Returns a URP material for a source material, converting only supported non-URP legacy materials.</summary>
        public static Material Resolve(Material source)
        {
            if (source == null)
            {
                return null;
            }

            Shader sourceShader = source.shader;
            if (sourceShader != null && sourceShader.name.StartsWith(UrpShaderPrefix, StringComparison.Ordinal))
            {
                return source;
            }

            Material cached;
            // A cached copy that has been destroyed compares equal to null in Unity, so it is
            // rebuilt and the entry is overwritten.
            if (cache.TryGetValue(source, out cached) && cached != null)
            {
                return cached;
            }

            Material converted = Build(source);
            // A failed Build returns source, and that result is cached, so later calls return
            // source without counting it as unsupported again.
            cache[source] = converted;
            return converted;
        }

        public static void Clear()
        {
            // Only values different from their key are destroyed, so materials this class did not
            // create are left alone.
            foreach (KeyValuePair<Material, Material> pair in cache)
            {
                if (pair.Value != null && pair.Value != pair.Key)
                {
                    SafeDestroy(pair.Value);
                }
            }

            cache.Clear();
            foreach (KeyValuePair<int, Material> pair in fallbackCache)
            {
                if (pair.Value != null)
                {
                    SafeDestroy(pair.Value);
                }
            }

            fallbackCache.Clear();
            missingMaterialCount = 0;
            if (fallbackTexture != null)
            {
                SafeDestroy(fallbackTexture);
                fallbackTexture = null;
            }
        }

        private static void ApplyToRenderer(Renderer renderer, Color fallbackColor, bool additive)
        {
            if (renderer == null)
            {
                return;
            }

            // Works on sharedMaterials, so one converted copy is shared by every renderer that
            // used the same source.
            Material[] source = renderer.sharedMaterials;
            if (source == null || source.Length == 0)
            {
                // A renderer with no slots gets a single fallback material and adds one to the
                // missing count.
                Material emptyFallback = GetFallbackMaterial(fallbackColor, additive);
                if (emptyFallback != null)
                {
                    renderer.sharedMaterial = emptyFallback;
                    missingMaterialCount++;
                }

                return;
            }

            Material fallback = null;
            bool changed = false;
            Material[] resolved = new Material[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Material current = source[i];
                if (current == null)
                {
                    // The fallback is fetched at most once per renderer and reused for every null
                    // slot.
                    if (fallback == null)
                    {
                        fallback = GetFallbackMaterial(fallbackColor, additive);
                    }

                    if (fallback == null)
                    {
                        // With no fallback available the slot stays null, does not mark the array
                        // changed and is not counted.
                        resolved[i] = null;
                    }
                    else
                    {
                        resolved[i] = fallback;
                        changed = true;
                        missingMaterialCount++;
                    }

                    continue;
                }

                Material converted = Resolve(current);
                resolved[i] = converted;
                // Compares references, so the array is written back only when at least one slot
                // really changed.
                if (!ReferenceEquals(converted, current))
                {
                    changed = true;
                }
            }

            if (changed)
            {
                renderer.sharedMaterials = resolved;
            }
        }

        private static Material GetFallbackMaterial(Color color, bool additive)
        {
            // Packs 8-bit RGB plus the additive flag into bit 24; alpha is ignored. For example,
            // (1, 0.5, 0) additive gives 0xFF0000 | (127 << 8) | 0 | 0x1000000 = 0x01FF7F00.
            // Colors that differ only in alpha therefore share the material made for the first
            // caller.
            int key = ((int)(Mathf.Clamp01(color.r) * 255f) << 16)
                | ((int)(Mathf.Clamp01(color.g) * 255f) << 8)
                | (int)(Mathf.Clamp01(color.b) * 255f)
                | (additive ? 1 << 24 : 0);
            Material cached;
            if (fallbackCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            Material material = null;
            // Same base choice as Build: clone the template, or fall back to a non-opaque shader
            // found through FindShader.
            if (templateMaterial != null)
            {
                material = new Material(templateMaterial);
            }
            else
            {
                Shader shader = FindShader(false);
                if (shader != null)
                {
                    material = new Material(shader);
                }
            }

            if (material == null)
            {
                // Nothing is cached on failure, so later calls try again.
                return null;
            }

            // The hex key goes into the name, for example CC_FxFallback_01FF7F00.
            material.name = "CC_FxFallback_" + key.ToString("X8");
            // DontSave keeps these runtime-only materials out of saved scenes and assets.
            material.hideFlags = HideFlags.DontSave;
            Texture2D tex = GetFallbackTexture();
            if (tex != null && material.HasProperty(BaseMapId))
            {
                material.SetTexture(BaseMapId, tex);
            }

            if (material.HasProperty(BaseColorId))
            {
                material.SetColor(BaseColorId, color);
            }

            if (material.HasProperty(ColorId))
            {
                material.SetColor(ColorId, color);
            }

            ConfigureBlend(material, additive ? FxBlend.Additive : FxBlend.Alpha);
            fallbackCache[key] = material;
            return material;
        }

        private static Material Build(Material source)
        {
            // Classified before the base is chosen, because Opaque asks FindShader for Lit.
            FxBlend blend = Classify(source);
            Material converted = null;
            if (templateMaterial != null)
            {
                converted = new Material(templateMaterial);
            }
            else
            {
                Shader shader = FindShader(blend == FxBlend.Opaque);
                if (shader != null)
                {
                    converted = new Material(shader);
                }
            }

            if (converted == null)
            {
                unsupportedCount++;
                // No shader could be found, so the source is returned unchanged and cached by
                // Resolve.
                return source;
            }

            converted.name = source.name + " (URP FX)";
            converted.hideFlags = HideFlags.DontSave;

            // Texture comes from _BaseMap, then _MainTex, then the generated radial texture.
            Texture texture = ReadTexture(source);
            if (texture == null)
            {
                texture = GetFallbackTexture();
            }

            if (texture != null && converted.HasProperty(BaseMapId))
            {
                converted.SetTexture(BaseMapId, texture);
            }

            // Tiling is copied from _MainTex even when the texture came from _BaseMap; default
            // scale and offset are not written.
            if (source.HasProperty(MainTexId) && converted.HasProperty(BaseMapId))
            {
                Vector2 scale = source.GetTextureScale(MainTexId);
                Vector2 offset = source.GetTextureOffset(MainTexId);
                if (scale != Vector2.one)
                {
                    converted.SetTextureScale(BaseMapId, scale);
                }

                if (offset != Vector2.zero)
                {
                    converted.SetTextureOffset(BaseMapId, offset);
                }
            }

            Color color = ReadColor(source);
            if (converted.HasProperty(BaseColorId))
            {
                converted.SetColor(BaseColorId, color);
            }

            if (converted.HasProperty(ColorId))
            {
                converted.SetColor(ColorId, color);
            }

            // Runs last so its blend settings replace any that a cloned template carried.
            ConfigureBlend(converted, blend);
            convertedCount++;
            return converted;
        }

        private static Texture ReadTexture(Material source)
        {
            if (source.HasProperty(BaseMapId))
            {
                Texture baseMap = source.GetTexture(BaseMapId);
                if (baseMap != null)
                {
                    return baseMap;
                }
            }

            // Returns null when neither property exists or both are empty.
            return source.HasProperty(MainTexId) ? source.GetTexture(MainTexId) : null;
        }

        private static Texture2D GetFallbackTexture()
        {
            if (fallbackTexture != null)
            {
                return fallbackTexture;
            }

            // 64x64 RGBA32 texture, no mipmaps, linear color space (last argument true).
            const int size = 64;
            fallbackTexture = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
            {
                name = "CC_FxRadial",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };

            Color[] pixels = new Color[size * size];
            // Center is 31.5, so pixels are normalized to about -1..1 from the center. A corner
            // pixel lies at distance sqrt(2), which clamps to 0 alpha. Pixel (31,31) is about
            // 0.022 from the center, giving 0.978 and alpha about 0.956. Alpha falls off
            // quadratically and is zero outside the inscribed circle.
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    float alpha = dist * dist;
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            fallbackTexture.SetPixels(pixels);
            // Uploads to the GPU without mipmaps and marks the texture non-readable, releasing its
            // CPU pixel copy.
            fallbackTexture.Apply(false, true);
            return fallbackTexture;
        }

        private static Color ReadColor(Material source)
        {
            // Color precedence is _BaseColor, then _Color, then _TintColor, with white when none
            // exist.
            if (source.HasProperty(BaseColorId))
            {
                return source.GetColor(BaseColorId);
            }

            if (source.HasProperty(ColorId))
            {
                return source.GetColor(ColorId);
            }

            return source.HasProperty(TintColorId) ? source.GetColor(TintColorId) : Color.white;
        }

        /// <summary>
        /// Shader-name checks win over material-name checks. A shader named "…/Additive" gives
        /// Additive; a shader named exactly "Standard" gives Opaque. A material named "FireGlow" on
        /// any other shader gives Additive. Substring tests ignore case, but the "Standard" test is
        /// exact and ordinal.
        /// </summary>
        private static FxBlend Classify(Material source)
        {
            Shader sourceShader = source.shader;
            string shaderName = sourceShader != null ? sourceShader.name : string.Empty;
            string materialName = source.name ?? string.Empty;
            if (Contains(shaderName, "Additive"))
            {
                return FxBlend.Additive;
            }

            if (Contains(shaderName, "Premultiply"))
            {
                return FxBlend.Premultiply;
            }

            if (string.Equals(shaderName, "Standard", StringComparison.Ordinal))
            {
                return FxBlend.Opaque;
            }

            if (Contains(materialName, "Glow") || Contains(materialName, "Additive") || Contains(materialName, "Flash"))
            {
                return FxBlend.Additive;
            }

            return FxBlend.Alpha;
        }

        internal static void ConfigureBlend(Material material, FxBlend blend)
        {
            // Every category except Opaque is treated as transparent.
            bool transparent = blend != FxBlend.Opaque;
            float src;
            float dst;
            float srcAlpha;
            float dstAlpha;
            float additive;
            int queue;
            switch (blend)
            {
                case FxBlend.Additive:
                    src = (float)UnityEngine.Rendering.BlendMode.SrcAlpha;
                    dst = (float)UnityEngine.Rendering.BlendMode.One;
                    srcAlpha = (float)UnityEngine.Rendering.BlendMode.One;
                    dstAlpha = (float)UnityEngine.Rendering.BlendMode.One;
                    // Values written to _Blend are 2 for Additive, 1 for Premultiply and 0
                    // otherwise.
                    additive = 2f;
                    // Queue 3050 draws additive effects after ordinary transparent ones at 3000.
                    queue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 50;
                    break;
                case FxBlend.Premultiply:
                    src = (float)UnityEngine.Rendering.BlendMode.One;
                    dst = (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha;
                    srcAlpha = (float)UnityEngine.Rendering.BlendMode.One;
                    dstAlpha = (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha;
                    additive = 1f;
                    queue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;
                case FxBlend.Opaque:
                    src = (float)UnityEngine.Rendering.BlendMode.One;
                    dst = (float)UnityEngine.Rendering.BlendMode.Zero;
                    srcAlpha = (float)UnityEngine.Rendering.BlendMode.One;
                    dstAlpha = (float)UnityEngine.Rendering.BlendMode.Zero;
                    additive = 0f;
                    // Opaque results use the AlphaTest queue (2450), not Geometry.
                    queue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
                    break;
                default:
                    src = (float)UnityEngine.Rendering.BlendMode.SrcAlpha;
                    dst = (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha;
                    srcAlpha = (float)UnityEngine.Rendering.BlendMode.One;
                    dstAlpha = (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha;
                    additive = 0f;
                    queue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;
            }

            // Each property is written only if the shader has it, so shaders without these
            // properties skip them. The keyword, tag, queue and GI flags are still applied.
            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", transparent ? 1f : 0f);
            }

            if (material.HasProperty("_Blend"))
            {
                material.SetFloat("_Blend", additive);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", src);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetFloat("_DstBlend", dst);
            }

            if (material.HasProperty("_SrcBlendAlpha"))
            {
                material.SetFloat("_SrcBlendAlpha", srcAlpha);
            }

            if (material.HasProperty("_DstBlendAlpha"))
            {
                material.SetFloat("_DstBlendAlpha", dstAlpha);
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", transparent ? 0f : 1f);
            }

            if (material.HasProperty("_Cull"))
            {
                // Back faces are culled for every category.
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            }

            if (material.HasProperty("_AlphaClip"))
            {
                material.SetFloat("_AlphaClip", 0f);
            }

            if (material.HasProperty("_QueueOffset"))
            {
                // The offset is zeroed because the queue is assigned directly below.
                material.SetFloat("_QueueOffset", 0f);
            }

            if (transparent)
            {
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }
            else
            {
                material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }

            material.SetOverrideTag("RenderType", transparent ? "Transparent" : "Opaque");
            material.renderQueue = queue;
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }

        private static Shader FindShader(bool opaque)
        {
            // Opaque tries Lit first, the others Particles Unlit. Then Unlit, Particles Unlit and
            // Sprites/Default are tried in turn. Null means none were found, which Build counts as
            // unsupported.
            Shader shader = Shader.Find(opaque ? LitShader : ParticlesUnlitShader);
            if (shader == null)
            {
                shader = Shader.Find(UnlitShader);
            }

            if (shader == null)
            {
                shader = Shader.Find(ParticlesUnlitShader);
            }

            if (shader == null)
            {
                shader = Shader.Find(SpriteShader);
            }

            return shader;
        }

        private static bool Contains(string value, string token)
        {
            // Case-insensitive substring test; null or empty values never match.
            return !string.IsNullOrEmpty(value) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SafeDestroy(UnityEngine.Object target)
        {
            if (target == null)
            {
                return;
            }

            // Destroy is deferred and meant for play mode; outside play mode DestroyImmediate is
            // used.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(target);
                return;
            }

            UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
