/*
 * Builds a grayscale ground texture procedurally for a biome, with no imported art involved.
 * GeneratePixels layers three tileable value-noise octaves and per-pixel grain into a biome-tuned
 * brightness, clamped to a bright range. GenerateDetailSlotPixels takes the same pixels and
 * re-centres them on mid-gray around their mean, for use as a neutral detail map. Upload turns
 * either array into a repeating, mipmapped, linear texture and frees the CPU copy.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Owned Flat-local ground silhouette. No packaged/Synty texture reference or serialized art.
    /// </summary>
    public static class BiomeGroundDetail
    {
        /// <summary>
        /// Each texture is 128 x 128, giving 16384 pixels per array.
        /// </summary>
        public const int TextureSize = 128;
        public const float WorldTileSize = 64f;
        public const float DetailSlotTileSize = 64f;
        public static Texture2D Create(string biome)
        {
            return Upload(GeneratePixels(biome), "Biome ground detail (owned)");
        }
        public static Texture2D CreateDetailSlot(string biome)
        {
            return Upload(GenerateDetailSlotPixels(biome), "Biome ground detail slot (owned)");
        }
        public static Color32[] GenerateDetailSlotPixels(string biome)
        {
            // Conservative owned-art grayscale detail. No packaged/Synty texture references.
            Color32[] pixels = GeneratePixels(biome);
            long sum = 0;
            for (int i = 0; i < pixels.Length; i++) sum += pixels[i].r;
            // Clamping the mean to at least 1 avoids dividing by zero on an all-black input.
            float mean = Mathf.Max(1f, (float)sum / pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
            {
                // Deviation from the mean is scaled around 128, e.g. with mean 230 a pixel of 240
                // gives 128 + 10 * 128 / 230 ≈ 133.6, stored as 134.
                byte g = (byte)Mathf.RoundToInt(
                    Mathf.Clamp(128f + (pixels[i].r - mean) * 128f / mean, 0f, 255f));
                pixels[i] = new Color32(g, g, g, 255);
            }
            return pixels;
        }
        static Texture2D Upload(Color32[] pixels, string name)
        {
            // RGB24 with mipmaps, and the last argument marks the data as linear, not sRGB.
            Texture2D t = new Texture2D(TextureSize, TextureSize, TextureFormat.RGB24, true, true);
            t.name = name;
            t.hideFlags = HideFlags.DontSave;
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 1;
            Texture2D texture = t;
            try
            {
                texture.SetPixels32(pixels);
                // After this the pixels cannot be read back from the CPU, so callers must keep
                // their own array if they need it.
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return texture;
            }
            catch
            {
                // A failed upload destroys the half-built texture, immediately outside play mode,
                // then rethrows the original exception.
                if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
                else UnityEngine.Object.DestroyImmediate(texture);
                throw;
            }
        }

        /// <summary>
        /// Smoothstepped value noise on a cells x cells lattice; wrapping indices with % cells
        /// makes u and v in [0,1) tile seamlessly.
        /// </summary>
        static float TileNoise(float u, float v, int cells, uint seed)
        {
            float x = u * cells, y = v * cells;
            int ix = (int)x, iy = (int)y;
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // At the right edge, e.g. 3 cells with ix = 2, ix + 1 = 3 wraps to 0, so the last cell
            // blends back into the first.
            float a = Mathf.Lerp(Hash(ix % cells, iy % cells, seed), Hash((ix + 1) % cells, iy % cells, seed), fx);
            float b = Mathf.Lerp(Hash(ix % cells, (iy + 1) % cells, seed), Hash((ix + 1) % cells, (iy + 1) % cells, seed), fx);
            return Mathf.Lerp(a, b, fy);
        }
        static float Hash(int x, int z, uint seed)
        {
            unchecked
            {
                // Integer hash of a lattice point; its low 16 bits divided by 65535 give a value
                // from 0 to 1.
                int h = x * 374761393 + z * 668265263 + (int)seed * -2048144777;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h ^= (int)((uint)h >> 16);
                return (h & 0xFFFF) / 65535f;
            }
        }
        public static Color32[] GeneratePixels(string biome)
        {
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            // Continuous multi-scale brightness noise, tileable; luminance only.
            bool desert = string.Equals(biome, "desert", StringComparison.OrdinalIgnoreCase);
            bool arctic = string.Equals(biome, "arctic", StringComparison.OrdinalIgnoreCase);
            bool wasteland = string.Equals(biome, "wasteland", StringComparison.OrdinalIgnoreCase);
            bool river = string.Equals(biome, "river", StringComparison.OrdinalIgnoreCase);

            for (int z = 0; z < TextureSize; z++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    float u = x / (float)TextureSize, v = z / (float)TextureSize;
                    float macro = TileNoise(u, v, 3, 17u);
                    float meso = TileNoise(u, v, 8, 43u);
                    float micro = TileNoise(u, v, 16, 89u);
                    float grain = Hash(x, z, 53u);
                    float l;
                    if (desert) l = 0.87f + 0.06f * macro + 0.04f * meso + 0.02f * micro + 0.025f * (grain - 0.5f);
                    else if (arctic) l = 0.87f + 0.07f * macro + 0.04f * meso + 0.02f * (grain - 0.5f);
                    else if (wasteland) l = 0.85f + 0.07f * macro + 0.05f * meso + 0.03f * micro + 0.025f * (grain - 0.5f);
                    else
                    {
                        l = 0.86f + 0.06f * macro + 0.05f * meso + 0.025f * micro + 0.02f * (grain - 0.5f);
                        // River adds sparse darker specks, about one pixel in ten where the grain
                        // hash exceeds 0.9.
                        if (river && grain > 0.9f) l -= 0.03f;
                    }
                    // Clamping to 0.65–1 keeps every byte between 166 and 255, e.g. desert with
                    // all noise at 0.5 gives 0.93 and byte 237.
                    byte c = (byte)Mathf.RoundToInt(Mathf.Clamp(l, 0.65f, 1f) * 255f);
                    pixels[z * TextureSize + x] = new Color32(c, c, c, 255);
                }
            }
            return pixels;
        }

    }
}
