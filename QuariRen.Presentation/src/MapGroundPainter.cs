using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// The always-current terrain layer: anything the player drives over or detonates is painted onto the
    /// ground itself rather than spawned as a decal quad that botches on the terrain.
    ///
    /// Two systems cooperate:
    ///  - <b>Static rasterisation</b>: roads, the biome's dirt patches and granite, areas of strategic
    ///    value, starting positions, built up low-resolution float masks at bake time. An organic
    ///    noise perturbs every stamped edge, so even a perfect rectangle rasterises as a ragged
    ///    patch.
    ///  - <b>Burn stamping</b>: each shell, rocket, and ground-blinking mech blurs one soft blob into a
    ///    low-frequency scorch mask, and crossing tracks/bodies darken a rut. The scorch is
    ///    never written back -- it is composed afresh every pass over the same neutral masks, so solid
    ///    pixels cannot smear across the ground over a game.
    ///
    /// A single <see cref="float"/>-weight mask per decal type sits next to the composed result. The mask
    /// resolution stays small (up to 1024) and the GPU filters every use, so mask blur is what
    /// gives the final texture its smooth, melted-into-the-ground edges.
    ///
    /// All rasterisation runs on float masks, never on the colour texture, so the blur stays linear no
    /// matter what the produced texture's sRGB flag is, and only ever writes to a live Texture2D.
    /// </summary>
    public readonly struct GroundLayerColors
    {
        public readonly Color Base;
        public readonly Color Dirt;
        public readonly Color Rock;
        public readonly Color Scorch;
        public readonly float MacroStrength;

        // The contrast a flat tint cannot give: smooth, low-frequency dirt and grass breakup (the opposite
        // of the high-frequency log/tread ticks that read as pixel noise). Zero strength paints none, so a
        // caller that does not pick patch colours keeps the old uniform field.
        public readonly Color PatchLight;
        public readonly Color PatchDark;

        /// <summary>0 disables the patch breakup; it is also kept separate from the broad macro variation.</summary>
        public readonly float PatchStrength;

        /// <summary>
        /// Patch strength 0 makes Compose skip the patch breakup entirely.
        /// </summary>
        public GroundLayerColors(Color baseColor, Color dirt, Color rock, Color scorch, float macro)
            : this(baseColor, dirt, rock, scorch, macro, Color.white, Color.white, 0f)
        {
        }

        public GroundLayerColors(Color baseColor, Color dirt, Color rock, Color scorch, float macro,
            Color patchLight, Color patchDark, float patchStrength)
        {
            Base = baseColor;
            Dirt = dirt;
            Rock = rock;
            Scorch = scorch;
            MacroStrength = macro;
            PatchLight = patchLight;
            PatchDark = patchDark;
            PatchStrength = patchStrength;
        }

        /// <summary>The same palette with a different patch strength.</summary>
        public GroundLayerColors WithPatchStrength(float strength) =>
            new(Base, Dirt, Rock, Scorch, MacroStrength, PatchLight, PatchDark, strength);

        /// <summary>
        /// Biome palettes. <paramref name="baseColor"/> is kept as given; a missing or unknown biome
        /// gets the default palette. Every biome gets its own contrast recipe.
        /// </summary>
        public static GroundLayerColors For(string biome, Color baseColor)
        {
            // Null, case and surrounding spaces are normalised, so " Desert " matches and null
            // falls to the default.
            switch ((biome ?? "").Trim().ToLowerInvariant())
            {
                case "desert":
                    return new GroundLayerColors(baseColor,
                        dirt: new Color(0.47f, 0.38f, 0.28f), rock: new Color(0.56f, 0.47f, 0.38f),
                        scorch: new Color(0.24f, 0.20f, 0.16f), 0.03f,
                        patchLight: new Color(1.07f, 1.03f, 0.94f), patchDark: new Color(0.84f, 0.81f, 0.77f),
                        patchStrength: 0.50f);
                case "arctic":
                    return new GroundLayerColors(baseColor,
                        dirt: new Color(0.62f, 0.64f, 0.66f), rock: new Color(0.50f, 0.54f, 0.58f),
                        scorch: new Color(0.40f, 0.44f, 0.48f), 0.04f,
                        patchLight: new Color(1.04f, 1.04f, 1.06f), patchDark: new Color(0.86f, 0.89f, 0.95f),
                        patchStrength: 0.45f);
                case "wasteland":
                    return new GroundLayerColors(baseColor,
                        dirt: new Color(0.27f, 0.24f, 0.21f), rock: new Color(0.38f, 0.36f, 0.34f),
                        scorch: new Color(0.08f, 0.07f, 0.06f), 0.08f,
                        patchLight: new Color(1.10f, 0.98f, 0.84f), patchDark: new Color(0.78f, 0.76f, 0.74f),
                        patchStrength: 0.55f);
                case "river":
                    return new GroundLayerColors(baseColor,
                        dirt: new Color(0.36f, 0.30f, 0.21f), rock: new Color(0.40f, 0.40f, 0.37f),
                        scorch: new Color(0.12f, 0.11f, 0.10f), 0.08f,
                        patchLight: new Color(1.06f, 1.04f, 0.84f), patchDark: new Color(0.76f, 0.88f, 0.76f),
                        patchStrength: 0.60f);
                default:
                    return new GroundLayerColors(baseColor,
                        dirt: new Color(0.40f, 0.32f, 0.22f), rock: new Color(0.40f, 0.40f, 0.37f),
                        scorch: new Color(0.12f, 0.11f, 0.10f), 0.08f,
                        patchLight: new Color(1.10f, 1.05f, 0.82f), patchDark: new Color(0.80f, 0.90f, 0.78f),
                        patchStrength: 0.60f);
            }
        }
    }

    public sealed class MapGroundPainter
    {
        public enum Layer { Dirt, Rock, Scorch, Rut, Rim }

        /// <summary>
        /// Texels on the longest side; each mask layer therefore holds at most the square of this many
        /// floats (4 MiB at 1024x1024).
        /// </summary>
        public const int MaxResolution = 1024;
        public const int MinResolution = 64;
        public const float TargetTexelWorld = 0.75f;

        // Stamps rasterise by bounding box, so a degenerate argument (a hostile save, a NaN) must not be
        // able to ask us to fill a near-infinite range. This is the total texel budget for all stamps;
        // beyond it a stamp is dropped rather than clamped into a misleading patch.
        public const int MaxStampTexels = 4_000_000;

        long _stampWork;

        public int Width { get; }
        public int Height { get; }

        /// <summary>The map rectangle the masks cover, in metres.</summary>
        public double MapWidth { get; }
        public double MapHeight { get; }

        /// <summary>
        /// Indexed by the Layer enum's values, so the array length must equal the number of Layer
        /// members.
        /// </summary>
        readonly float[][] _layers = new float[5][];
        readonly float _sx, _sz;

        public MapGroundPainter(double mapWidth, double mapHeight, int maxResolution = MaxResolution)
        {
            // Written as !(x > 0) so that NaN is rejected as well as zero and negative sizes.
            if (!(mapWidth > 0) || !(mapHeight > 0) || double.IsInfinity(mapWidth) || double.IsInfinity(mapHeight))
                throw new ArgumentOutOfRangeException(nameof(mapWidth));

            var cap = Mathf.Clamp(maxResolution, MinResolution, MaxResolution);
            MapWidth = mapWidth;
            MapHeight = mapHeight;
            // One texel per 0.75 m, clamped to the cap. A 600 m side gives 800 texels; a 2000 m
            // side wants 2667 and is held at 1024, so the true texel size then grows to about 1.95
            // m.
            Width = Mathf.Clamp((int)Math.Ceiling(mapWidth / TargetTexelWorld), MinResolution, cap);
            Height = Mathf.Clamp((int)Math.Ceiling(mapHeight / TargetTexelWorld), MinResolution, cap);
            // Texels per metre on each axis. These can differ once either side is clamped, so
            // every metre-to-texel conversion must use these and never TargetTexelWorld.
            _sx = (float)(Width / mapWidth);
            _sz = (float)(Height / mapHeight);
            for (var i = 0; i < _layers.Length; i++) _layers[i] = new float[Width * Height];
        }

        /// <summary>
        /// There is no range check. x must be in 0..Width-1 and z in 0..Height-1, or the index
        /// lands on another row or throws.
        /// </summary>
        public float Weight(Layer layer, int x, int z) => _layers[(int)layer][z * Width + x];

        /// <summary>Soft-edged filled disc in map metres. Overlapping stamps keep the higher weight, so
        /// repainting a burn does not let it accumulate darkness.</summary>
        public void Disc(Layer layer, float cx, float cz, float radius, float strength, float feather = 0.5f)
        {
            Ring(layer, cx, cz, 0f, radius, strength, feather);
        }

        /// <summary>Soft annulus between <paramref name="inner"/> and <paramref name="outer"/> with noisy,
        /// feathered edges.</summary>
        public void Ring(Layer layer, float cx, float cz, float inner, float outer, float strength, float feather = 0.5f)
        {
            // Bad centres, radii or strengths are dropped silently rather than clamped.
            if (!Finite(cx) || !Finite(cz) || !(outer > 0) || !Finite(outer) || !(strength > 0)) return;
            // If inner is at least outer, it clamps to outer and the ring paints nothing visible.
            inner = Mathf.Clamp(inner, 0f, outer);
            feather = Mathf.Clamp(feather, 0.05f, 1f);
            strength = Mathf.Min(strength, 1f);
            // An annulus has two edges sharing the width, so each gets half the band. For outer 4,
            // inner 2 and feather 0.5 the band is 0.5 m; a disc of radius 4 gets 2 m.
            var band = (outer - inner) * feather * (inner > 0 ? 0.5f : 1f);
            if (!Bounds(cx - outer, cz - outer, cx + outer, cz + outer,
                out var x0, out var z0, out var x1, out var z1)) return;
            var layerWeights = _layers[(int)layer];
            for (var z = z0; z <= z1; z++)
            {
                var dz = (z + 0.5f) / _sz - cz;
                for (var x = x0; x <= x1; x++)
                {
                    var dx = (x + 0.5f) / _sx - cx;
                    var d = Mathf.Sqrt(dx * dx + dz * dz);
                    // Edge jitter is scaled by the band, so the raggedness is at most 0.4 band
                    // either way and never eats into the solid core.
                    var noise = (EdgeNoise(x, z) - 0.5f) * band * 0.8f;
                    // The outer falloff and the inner rise are combined with Min, so a texel is
                    // only as strong as its weaker edge.
                    var w = Mathf.Min(Smooth(outer + noise, outer - band + noise, d),
                        inner > 0 ? Smooth(inner - noise, inner + band - noise, d) : 1f) * strength;
                    var i = z * Width + x;
                    // Max, not add, so overlapping or repeated stamps never exceed the stronger
                    // one.
                    if (w > layerWeights[i]) layerWeights[i] = w;
                }
            }
        }

        /// <summary>Axis-aligned rectangle with a noisy, feathered outline.</summary>
        public void Rect(Layer layer, float minX, float minZ, float maxX, float maxZ, float strength, float feather)
        {
            if (!Finite(minX) || !Finite(minZ) || !Finite(maxX) || !Finite(maxZ)
                || maxX <= minX || maxZ <= minZ || !(strength > 0)) return;
            // The feather floor prevents a zero-width outline, which would make Smooth a hard step
            // with no room for noise.
            feather = Mathf.Max(feather, 0.01f);
            if (!Bounds(minX - feather, minZ - feather, maxX + feather, maxZ + feather,
                out var x0, out var z0, out var x1, out var z1)) return;
            var layerWeights = _layers[(int)layer];
            strength = Mathf.Min(strength, 1f);

            for (var z = z0; z <= z1; z++)
            {
                var wz = (z + 0.5f) / _sz;
                var ez = Mathf.Max(new[] { minZ - wz, wz - maxZ, 0f });
                for (var x = x0; x <= x1; x++)
                {
                    var wx = (x + 0.5f) / _sx;
                    // ex is the outside distance to the rectangle: zero inside, otherwise the
                    // larger of the per-axis overshoots.
                    var ex = Mathf.Max(Mathf.Max(new[] { minX - wx, wx - maxX, 0f }), ez);
                    var noise = (EdgeNoise(x, z) - 0.5f) * feather * 0.6f;
                    // Weight is full inside and fades to 0 at feather metres outside, with jitter
                    // that grows from none at the edge to ±0.3 feather at feather metres out.
                    var w = Smooth(feather, 0f, ex + noise * Mathf.Clamp01(ex / feather)) * strength;
                    var i = z * Width + x;
                    if (w > layerWeights[i]) layerWeights[i] = w;
                }
            }
        }

        /// <summary>
        /// Road as min-distance fields over the polyline: the surface edge is perturbed by noise, so even
        /// a 30 m freight ramp reads as a ragged patch rather than an exact outline. Lane ribs run
        /// parallel to the centre-line and are painted into the rut layer.
        /// </summary>
        public void Road(IReadOnlyList<Vector2> points, float width, float strength = 1f)
        {
            // Needs at least one segment. Degenerate input paints nothing and consumes no budget.
            if (points == null || points.Count < 2 || !(width > 0) || !Finite(width)) return;
            // One sweep per segment: each segment only rasterises its own stroke, as a max over the
            // stored weights, and is bounded by the stamp work cap.
            var half = width * 0.5f;
            var edgeRing = width * 0.22f;          // rib offset from the centre-line
            var ribHalf = Mathf.Max(width * 0.07f, 0.35f);
            for (var i = 0; i + 1 < points.Count; i++)
            {
                Vector2 a = points[i], b = points[i + 1];
                // A non-finite vertex skips only the segments touching it; the rest of the
                // polyline still paints.
                if (!Finite(a.x) || !Finite(a.y) || !Finite(b.x) || !Finite(b.y)) continue;
                var ab = b - a;
                var len2 = ab.sqrMagnitude;
                // The box is padded by 1 m beyond the half width to cover the ±0.6 m edge jitter.
                if (!Bounds(Mathf.Min(a.x, b.x) - half - 1f, Mathf.Min(a.y, b.y) - half - 1f,
                    Mathf.Max(a.x, b.x) + half + 1f, Mathf.Max(a.y, b.y) + half + 1f,
                    out var x0, out var z0, out var x1, out var z1)) continue;
                // A zero-length segment gets a zero normal, and t is forced to 0 below, so it
                // paints a round blob centred on a.
                var normal = len2 > 1e-6f ? new Vector2(-ab.y, ab.x) / Mathf.Sqrt(len2) : Vector2.zero;
                var tarmac = _layers[(int)Layer.Dirt];
                var lanes = _layers[(int)Layer.Rut];
                for (var z = z0; z <= z1; z++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        var p = new Vector2((x + 0.5f) / _sx, (z + 0.5f) / _sz);
                        var t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
                        var onLine = a + ab * t;
                        var distance = Vector2.Distance(p, onLine);
                        if (distance > half + 1f) continue;
                        // Unlike Ring and Rect, the jitter here is a fixed ±0.6 m, independent of
                        // road width.
                        var noise = (EdgeNoise(x, z) - 0.5f) * 1.2f;
                        // Solid out to 55% of the half width, then fades to 0 at the jittered
                        // edge. A 10 m road is solid within 2.75 m of the centre-line.
                        var surface = Smooth(half + noise, half * 0.55f + noise, distance) * strength;
                        var i2 = z * Width + x;
                        if (surface > tarmac[i2]) tarmac[i2] = surface;
                        // Lateral offset from the centre-line. The ribs peak where it equals
                        // edgeRing, on both sides, since the value is absolute.
                        var lane = Mathf.Abs(Vector2.Dot(p - onLine, normal));
                        // Each rib is capped at 0.8 strength, so lanes never fully saturate the
                        // rut darkening.
                        var rib = Smooth(ribHalf, ribHalf * 0.3f, Mathf.Abs(lane - edgeRing)) * 0.8f * strength;
                        if (rib > lanes[i2]) lanes[i2] = rib;
                    }
                }
            }
        }

        /// <summary>
        /// Composes the layer masks over the biome palette into the final ground pixels.
        /// </summary>
        public Color32[] Compose(GroundLayerColors colors, uint seed)
        {
            var result = new Color32[Width * Height];
            var dirt = _layers[(int)Layer.Dirt];
            var rock = _layers[(int)Layer.Rock];
            var scorch = _layers[(int)Layer.Scorch];
            var rut = _layers[(int)Layer.Rut];
            var rim = _layers[(int)Layer.Rim];

            // Low-frequency variation (features tens of metres across): does not hand the ground a high-frequency texture
            var macroFreq = 1f / 96f;
            var secondFreq = 1f / 31f;

            // Broad patch breakup, kept separate from the macro variation.
            var patchFreq = 1f / 110f;
            var patchFreq2 = 1f / 58f;
            var patchLight = colors.PatchLight;
            var patchDark = colors.PatchDark;
            var patchStrength = Mathf.Clamp01(colors.PatchStrength);

            var baseColor = colors.Base;
            var dirtCol = colors.Dirt;
            var rockCol = colors.Rock;
            var scorchCol = colors.Scorch;
            // Track cut: a lighter blend of ground and dirt
            var rutCol = Color.Lerp(baseColor * 1.18f, dirtCol * 1.12f, 0.40f);

            for (var z = 0; z < Height; z++)
            {
                var wz = (z + 0.5f) / _sz;
                for (var x = 0; x < Width; x++)
                {
                    var wx = (x + 0.5f) / _sx;
                    var i = z * Width + x;

                    var macro = ValueNoise(wx * macroFreq, wz * macroFreq, seed) * 0.65f
                              + ValueNoise(wx * secondFreq, wz * secondFreq, seed + 7u) * 0.35f;
                    var grain = ValueNoise(wx * (1f / 7f), wz * (1f / 7f), seed + 13u);

                    // Vignette the variation toward the map rim
                    var edge = Mathf.Min(Mathf.Min(wx, (float)MapWidth - wx), Mathf.Min(wz, (float)MapHeight - wz));
                    // This ramps from 0 at the map border to full 24 m in. With MacroStrength 0.08
                    // the base shifts by up to ±8%, with red ±8.8% and blue ±6.4%.
                    var amount = (macro - 0.5f) * 2f * colors.MacroStrength * Mathf.Clamp01(edge / 24f);
                    var c = new Color(
                        baseColor.r * (1f + amount * 1.1f),
                        baseColor.g * (1f + amount),
                        baseColor.b * (1f + amount * 0.8f));

                    // Sand, grass, or rock brightness at this point. The breakup is generated here, on
                    // the neutral ground (never on a burn), so scorch composited over it stays an even
                    // overlay rather than a patchwork.
                    if (patchStrength > 0f)
                    {
                        var p = ValueNoise(wx * patchFreq, wz * patchFreq, seed + 29u) * 0.70f
                              + ValueNoise(wx * patchFreq2, wz * patchFreq2, seed + 31u) * 0.30f;

                        var patch = patchStrength * Mathf.Clamp01(edge / 24f);
                        // p above 0.54 lightens and reaches full at 0.68. p below 0.46 darkens and
                        // reaches full at 0.32. The band between is left untouched.
                        var lightAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p - 0.54f) / 0.14f));
                        var darkAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.46f - p) / 0.14f));
                        // Unclamped, because the patch colours may exceed 1 to brighten. The final
                        // clamp happens in ToByte.
                        var breakup = Color.LerpUnclamped(Color.white, patchLight, lightAmount * patch);
                        breakup = Color.LerpUnclamped(breakup, patchDark, darkAmount * patch);

                        // Multiplied, so it keeps its contrast wherever another layer lands on top instead
                        // of being washed out to the layer's flat colour.
                        c = new Color(c.r * breakup.r, c.g * breakup.g, c.b * breakup.b);
                    }

                    // The order matters: dirt, rock, rim, then scorch, so a burn always covers the
                    // other layers. Grain varies each layer's opacity by ±15–25%.
                    c = Color.LerpUnclamped(c, dirtCol * (1f + amount * 0.6f), Mathf.Clamp01(dirt[i] * (0.85f + 0.30f * grain)));
                    c = Color.LerpUnclamped(c, rockCol * (1f + amount * 0.5f), Mathf.Clamp01(rock[i] * (0.80f + 0.40f * grain)));
                    c = Color.LerpUnclamped(c, rutCol, Mathf.Clamp01(rim[i] * (0.80f + 0.40f * grain)));
                    c = Color.LerpUnclamped(c, scorchCol, Mathf.Clamp01(scorch[i] * (0.75f + 0.50f * grain)));

                    // Ruts darken the ground beneath them.
                    c *= 1f - 0.22f * rut[i];

                    result[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), 255);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates and initialises the owned map colour texture synchronously from locally generated
        /// biome pixels. Mipmaps and filtering matter because the texture is coarse.
        /// </summary>
        public Texture2D Bake(GroundLayerColors colors, uint seed)
        {
            var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, true)
            {
                name = "Map ground albedo (owned)",
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };

            try
            {
                texture.SetPixels32(Compose(colors, seed));
                // Mipmaps are built from the base level. The CPU copy is then released, so the
                // returned texture cannot be read or repainted.
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return texture;
            }
            catch
            {
                // Destroys the texture on failure so it does not leak. Destroy is deferred and
                // only valid in play mode; the editor needs DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
                else UnityEngine.Object.DestroyImmediate(texture);
                throw;
            }
        }

        bool Bounds(float minX, float minZ, float maxX, float maxZ, out int x0, out int z0, out int x1, out int z1)
        {
            x0 = Mathf.Max(0, Mathf.FloorToInt(minX * _sx));
            z0 = Mathf.Max(0, Mathf.FloorToInt(minZ * _sz));
            x1 = Mathf.Min(Width - 1, Mathf.CeilToInt(maxX * _sx));
            z1 = Mathf.Min(Height - 1, Mathf.CeilToInt(maxZ * _sz));
            // An empty box means the stamp lies wholly off the map, so it is skipped without
            // spending any budget.
            if (x1 < x0 || z1 < z0) return false;
            var texels = (long)(x1 - x0 + 1) * (z1 - z0 + 1);
            // The budget is cumulative over the painter's lifetime and is never reset. Once spent,
            // every later stamp is dropped. At 1024x1024 a full-map stamp costs 1,048,576 texels,
            // so only three such stamps fit.
            if (_stampWork + texels > MaxStampTexels) return false;
            _stampWork += texels;
            return true;
        }

        static float Smooth(float e0, float e1, float x)
        {
            // Guards against a divide by zero and falls back to a hard step. Callers pass e0 > e1
            // to get a falloff: 1 inside e1, 0 beyond e0.
            if (Mathf.Approximately(e0, e1)) return x < e0 ? 1f : 0f;
            var t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Clamps first, because patch and macro gains can push channels above 1 or below 0.
        /// </summary>
        static byte ToByte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Uses a fixed seed in texel space, so the edge raggedness ignores the Compose seed and
        /// stays identical between bakes of the same stamps.
        /// </summary>
        static float EdgeNoise(int x, int z) => ValueNoise(x * 0.21f, z * 0.21f, 991u);

        /// <summary>Smoothstep-interpolated lattice noise in 0..1. Deterministic per seed.</summary>
        internal static float ValueNoise(float x, float z, uint seed)
        {
            // Floor rather than a cast, so negative coordinates still land on the correct lattice
            // cell.
            int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
            var fx = x - ix; var fz = z - iz;
            // The smoothstep fade gives the noise a zero slope at lattice lines, so no creases
            // show at cell borders.
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            var a = Mathf.Lerp(Hash(ix, iz, seed), Hash(ix + 1, iz, seed), fx);
            var b = Mathf.Lerp(Hash(ix, iz + 1, seed), Hash(ix + 1, iz + 1, seed), fx);
            return Mathf.Lerp(a, b, fz);
        }

        static float Hash(int x, int z, uint seed)
        {
            unchecked
            {
                // Relies on unchecked int wraparound. The seed is reinterpreted as a signed int,
                // so large seeds still mix deterministically.
                var h = x * 374761393 + z * 668265263 + (int)seed * -2048144777;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h = h ^ (int)((uint)h >> 16);
                // The low 16 bits are divided by 65535, so both 0 and 1 are reachable and the
                // range is inclusive.
                return (h & 0xFFFF) / 65535f;
            }
        }
    }
}
