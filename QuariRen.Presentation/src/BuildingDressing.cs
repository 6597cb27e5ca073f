/*
 * Adds procedural dressing under a building's transform: a concrete slab, four team-coloured kerb
 * strips around it, and two or four lamp posts topped with glowing heads. The constructor sizes
 * the lamp set from the footprint, then Build measures the building's existing renderers to place
 * the slab before adding any parts of its own, so those parts are never measured. Every part is a
 * scaled cube sharing one mesh and a few static materials, with per-renderer property blocks for
 * colour. Tick is meant to be called each frame to toggle the lamp heads, and Dispose removes only
 * the objects this instance created, leaving the shared mesh and materials in place.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Input;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Per-building dressing: a concrete foundation slab, thin team-coloured kerb
    /// strips framing it, and corner lamp posts with faction-coloured glowing heads.
    /// Walls and mines are skipped.
    ///
    /// Everything is drawn in code from a cached cube mesh and cached materials:
    /// no prefabs, no imported art, no Resources folder assets. Call
    /// <see cref="Dispose"/> to destroy the created GameObjects.
    ///
    /// Lamp heads are shown only while the building is built and alive; below 25% HP
    /// they flicker pseudo-randomly, except at the Low quality tier.
    /// </summary>
    public sealed class BuildingDressing
    {
        // --- Footprint / height constants (world units) ---
        public const float CellSize = 8f;
        public const float SliceSpecFill = 0.92f;
        public const float FoundationThickness = 0.5f;
        public const float FoundationInset = 0.04f;
        public const float KerbWidth = 0.35f;
        public const float KerbHeight = 0.12f;
        public const float LampPostWidth = 0.25f;
        public const float LampPostHeight = 2.2f;
        public const float LampHeadSize = 0.45f;
        /// <summary>
        /// Compared against the footprint's longer side divided by 7.36, with a 0.01 tolerance, to
        /// choose between LampsSmall and LampsLarge.
        /// </summary>
        public const int LargeMinCells = 4;           // large footprints get 4 lamps
        public const int LampsSmall = 2;
        public const int LampsLarge = 4;
        public const float LowHpRatio = 0.25f;        // the 25% low-health threshold
        public const float ApronTop = 0.12f;
        public const float ApronClearance = 0.02f;
        /// <summary>
        /// Minimum slab thickness used by both short-slab cases in ComputeSlabVerticalBounds.
        /// </summary>
        private const float ThinSlabMinHeight = 0.04f;
        private const float GroundClearance = 0.02f;

        // --- Cosmetic palette ---
        public static readonly Color AtlanticAccent = new Color(0.3529412f, 0.8235294f, 1f, 1f);      // Color(0.3529412f, 0.8235294f, 1f)
        public static readonly Color AtlanticNight = new Color(0.78431374f, 0.9019608f, 1f, 1f);      // Color(0.78431374f, 0.9019608f, 1f)
        public static readonly Color SyndicateAccent = new Color(1f, 0.5882353f, 0.19607843f, 1f);    // Color(1f, 0.5882353f, 0.19607843f)
        public static readonly Color SyndicateNight = new Color(1f, 0.74509805f, 0.47058824f, 1f);    // Color(1f, 0.74509805f, 0.47058824f)
        public static readonly Color FoundationColor = new Color(0.47058824f, 0.47058824f, 0.4627451f, 1f); // Color256(120, 120, 118) concrete
        public static readonly Color LampPostColor = new Color(0.1764706f, 0.18431373f, 0.19607843f, 1f);   // Color256(45, 47, 50)

        /// <summary>
        /// Case-insensitive match, so "wall" and "MINE" are skipped too; a null id matches neither
        /// string and still gets dressing.
        /// </summary>
        public static bool ShouldSkip(string definitionId) =>
            string.Equals(definitionId, "Wall", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(definitionId, "Mine", StringComparison.OrdinalIgnoreCase);

        public static Color AccentColorFor(Faction faction)
        {
            // Any faction other than Syndicate gets the Atlantic colours.
            return faction == Faction.Syndicate ? SyndicateAccent : AtlanticAccent;
        }

        public static Color NightColorFor(Faction faction)
        {
            return faction == Faction.Syndicate ? SyndicateNight : AtlanticNight;
        }

        /// <summary>
        /// Property IDs are resolved once; both _BaseColor and _Color are written so colours apply
        /// whether the shader uses the URP or the built-in name.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        // Shared cube mesh and materials (created lazily once).
        private static Mesh sharedCubeMesh;
        private static Material sharedConcreteMat;
        private static readonly Dictionary<Faction, Material> sharedLampHeadMats = new Dictionary<Faction, Material>(2);

        private readonly Transform buildingRoot;
        /// <summary>
        /// Capacity 13 is the largest part count: one slab, four kerbs, and a post plus a head for
        /// each of four lamps.
        /// </summary>
        private readonly List<GameObject> createdObjects = new List<GameObject>(13);
        /// <summary>
        /// Seeds the low-health flicker so buildings with different keys flicker out of step.
        /// </summary>
        private readonly int entityHash;
        private readonly Renderer[] kerbRenderers = new Renderer[4];
        /// <summary>
        /// Holds only the head objects, indexed like the lamp corners, so Tick can switch them
        /// without touching the posts.
        /// </summary>
        private readonly GameObject[] lampHeads;
        private MaterialPropertyBlock kerbBlock;
        private Color appliedTeamColor;
        private bool hasAppliedTeamColor;
        /// <summary>
        /// Null until the first SetLampHeadsActive call, so that first call always applies its
        /// state.
        /// </summary>
        private bool? lastLampsVisible;

        public BuildingDressing(
            Transform root,
            EntityKey key,
            string definitionId,
            Vector3 footprintSize,
            Color teamColor,
            Faction faction)
        {
            buildingRoot = root;
            // Taken before the skip check so Faction and the hash are set even on undressed
            // instances.
            entityHash = key.GetHashCode();
            Faction = faction;

            if (buildingRoot == null || ShouldSkip(definitionId))
            {
                // An empty array lets the loops in SetLampHeadsActive and Dispose run zero times;
                // HasDressing stays false, so Tick returns early.
                lampHeads = Array.Empty<GameObject>();
                return;
            }

            // Sizes are clamped to at least 1, so a zero or negative footprint still gives a small
            // slab.
            float x = Mathf.Max(1f, footprintSize.x);
            float z = Mathf.Max(1f, footprintSize.z);
            // Example: a 30 by 20 footprint gives 30 / 7.36 ≈ 4.08, which reaches 3.99 and yields
            // 4 lamps; 20 by 20 gives ≈ 2.72 and yields 2.
            float apron = Mathf.Max(x, z) / 7.36f;
            LampCount = apron >= (LargeMinCells - 0.01f) ? LampsLarge : LampsSmall;
            lampHeads = new GameObject[LampCount];

            Build(x, z, teamColor);
            HasDressing = true;
        }

        public bool HasDressing { get; }
        public int LampCount { get; }
        public Faction Faction { get; }

        private void Build(float fpX, float fpZ, Color teamColor)
        {
            // The slab covers 96% of the footprint on each axis, e.g. 20 becomes 19.2.
            float apronX = fpX * 0.96f;
            float apronZ = fpZ * 0.96f;

            // Ground-contact apron: compute from world bounds of existing geometry to avoid overlap.
            ComputeSlabVerticalBounds(out float slabBottom, out float slabHeight);
            // The slab top is the reference height for the kerbs, posts and heads.
            float slabTop = slabBottom + slabHeight;
            float foundationCenterY = slabBottom + slabHeight * 0.5f;

            Material concrete = GetConcreteMaterial();
            Mesh cube = GetCubeMesh();

            // Foundation: full-footprint concrete yard base.
            CreatePart("T78_Foundation",
                new Vector3(0f, foundationCenterY, 0f),
                new Vector3(apronX, slabHeight, apronZ),
                cube, concrete,
                shadows: UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows: true);

            // Kerb strips framing the slab, team-coloured via a per-instance property block.
            float inset = apronX * 0.5f;
            // inset and insetZ are half the slab size, i.e. the distance from the centre to each
            // slab edge.
            float insetZ = apronZ * 0.5f;
            // The kerb is centred 0.06 above the slab top with height 0.12, so it rests on the
            // slab.
            float kerbTop = slabTop + 0.06f;
            // Side strips are shortened by two kerb widths so they fit between the front and back
            // strips instead of overlapping them at the corners.
            float kerbDepthX = Mathf.Max(0.01f, apronZ - KerbWidth * 2f);
            kerbBlock = new MaterialPropertyBlock();

            // Front and back strips run the full slab width, centred half a kerb width inside the
            // edge; with apronZ 19.2 they sit at z = ±9.425.
            kerbRenderers[0] = CreatePart("T78_Kerb_Front",
                new Vector3(0f, kerbTop, -(insetZ - KerbWidth * 0.5f)),
                new Vector3(apronX, KerbHeight, KerbWidth), cube, concrete,
                UnityEngine.Rendering.ShadowCastingMode.Off, false);

            kerbRenderers[1] = CreatePart("T78_Kerb_Back",
                new Vector3(0f, kerbTop, insetZ - KerbWidth * 0.5f),
                new Vector3(apronX, KerbHeight, KerbWidth), cube, concrete,
                UnityEngine.Rendering.ShadowCastingMode.Off, false);

            kerbRenderers[2] = CreatePart("T78_Kerb_Left",
                new Vector3(-(inset - KerbWidth * 0.5f), kerbTop, 0f),
                new Vector3(KerbWidth, KerbHeight, kerbDepthX), cube, concrete,
                UnityEngine.Rendering.ShadowCastingMode.Off, false);

            kerbRenderers[3] = CreatePart("T78_Kerb_Right",
                new Vector3(inset - KerbWidth * 0.5f, kerbTop, 0f),
                new Vector3(KerbWidth, KerbHeight, kerbDepthX), cube, concrete,
                UnityEngine.Rendering.ShadowCastingMode.Off, false);

            // Runs before HasDressing is set, and is allowed through because createdObjects is
            // already non-empty at this point.
            SetTeamColor(teamColor);

            // Lamp posts and glow heads at the corners, dark post + faction luminous head.
            float postInset = KerbWidth * 0.5f;
            // Posts stand on the kerb centreline; the 0.1 floor keeps them from collapsing onto
            // the centre on tiny slabs.
            float xCorner = Mathf.Max(0.1f, inset - postInset);
            float zCorner = Mathf.Max(0.1f, insetZ - postInset);
            // Posts share the concrete material, and this block overrides their colour to
            // LampPostColor per renderer.
            var lampBlock = new MaterialPropertyBlock();
            lampBlock.SetColor(BaseColorId, LampPostColor);
            lampBlock.SetColor(ColorId, LampPostColor);
            Material lampHeadMat = GetLampHeadMaterial(Faction);
            // 1.1 is half of LampPostHeight, so each post's centre places its base on the slab
            // top.
            float postBaseY = slabTop + 1.1f;
            // The head's centre sits half its size above the post top, so it rests on the post.
            float headY = slabTop + LampPostHeight + LampHeadSize * 0.5f;

            for (int i = 0; i < LampCount; i++)
            {
                // Bit 0 of i picks the x side and i < 2 picks the −z side: with two lamps both
                // stand on the front corners (−x,−z) and (+x,−z); with four, every corner gets
                // one.
                float x = (i & 1) == 0 ? -xCorner : xCorner;
                float zZ = i < 2 ? -zCorner : zCorner;

                CreatePart($"T78_LampPost_{i}",
                    new Vector3(x, postBaseY, zZ),
                    new Vector3(LampPostWidth, LampPostHeight, LampPostWidth),
                    cube, concrete,
                    UnityEngine.Rendering.ShadowCastingMode.Off, false, lampBlock);

                MeshRenderer headPart = CreatePart($"T78_LampHead_{i}",
                    new Vector3(x, headY, zZ),
                    new Vector3(LampHeadSize, LampHeadSize, LampHeadSize),
                    cube, lampHeadMat,
                    UnityEngine.Rendering.ShadowCastingMode.Off, false);
                lampHeads[i] = headPart.gameObject;
            }

            // Heads start hidden and stay so until a Tick call sees a built, alive building.
            SetLampHeadsActive(false); // dark until Tick() decides built && alive && not low-health flicker
        }

        private void ComputeSlabVerticalBounds(out float slabBottom, out float slabHeight)
        {
            const float defaultSlabTop = 0.14f;
            // Equals 0.64, the top of a default slab that runs from 0.14 with FoundationThickness
            // 0.5.
            const float defaultSlabBottom = defaultSlabTop + FoundationThickness;
            // The default slab is used when no qualifying renderer is found or the lowest one
            // starts at or above 0.64.
            if (TryGetPrefabMinY(buildingRoot, out float prefabMinY)
                && prefabMinY < defaultSlabBottom)
            {
                const float slabTopAboveGround = 0.14f;
                // Example: a measured bottom of 0.4 exceeds 0.18, so the slab spans 0.14 to 0.4
                // with height 0.26 and meets the geometry.
                if (prefabMinY > slabTopAboveGround + ThinSlabMinHeight)
                {
                    // Thin slab: fill down to the prefab's real bottom.
                    slabBottom = slabTopAboveGround;
                    slabHeight = prefabMinY - slabTopAboveGround;
                    return;
                }

                // Unknown bottom: extend foundation close to the ground plane instead of a tiny hidden slab.
                float groundPlaneTop = 0.02f;
                float shortTopAt = slabTopAboveGround + ThinSlabMinHeight;
                slabBottom = groundPlaneTop;
                slabHeight = shortTopAt - groundPlaneTop;
                return;
            }

            slabBottom = defaultSlabTop;
            slabHeight = FoundationThickness;
        }

        /// <summary>
        /// Returns the lowest y, in root-local space, of renderers large enough to count as
        /// building geometry; minY stays float.MaxValue when nothing qualifies.
        /// </summary>
        private static bool TryGetPrefabMinY(Transform root, out float minY)
        {
            minY = float.MaxValue;
            bool found = false;
            // Inactive children are excluded, so only geometry visible now can lower the slab.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(includeInactive: false);
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                Bounds worldBounds = renderer.bounds;
                // Near-zero bounds are skipped so empty or degenerate renderers cannot pull the
                // minimum down.
                if (worldBounds.size.sqrMagnitude < 1e-6f)
                {
                    continue;
                }

                Vector3 min = worldBounds.min;
                Vector3 max = worldBounds.max;
                // All eight world-bounds corners are transformed because a rotated or scaled root
                // can map any of them to the lowest local y.
                corners[0] = new Vector3(min.x, min.y, min.z);
                corners[1] = new Vector3(max.x, min.y, min.z);
                corners[2] = new Vector3(min.x, max.y, min.z);
                corners[3] = new Vector3(max.x, max.y, min.z);
                corners[4] = new Vector3(min.x, min.y, max.z);
                corners[5] = new Vector3(max.x, min.y, max.z);
                corners[6] = new Vector3(min.x, max.y, max.z);
                corners[7] = new Vector3(max.x, max.y, max.z);

                float localMinY = float.MaxValue;
                float localMaxY = float.MinValue;
                for (int c = 0; c < 8; c++)
                {
                    float localY = root.InverseTransformPoint(corners[c]).y;
                    localMinY = Mathf.Min(localMinY, localY);
                    localMaxY = Mathf.Max(localMaxY, localY);
                }

                float localHeight = localMaxY - localMinY;
                // Renderers under 0.5 local units tall or topping out below 0.8 are treated as
                // ground clutter rather than the building itself.
                if (localHeight < 0.5f || localMaxY < 0.8f)
                {
                    continue;
                }

                if (localMinY < minY)
                {
                    minY = localMinY;
                    found = true;
                }
            }

            return found;
        }

        private MeshRenderer CreatePart(
            string name,
            Vector3 localPos,
            Vector3 localScale,
            Mesh mesh,
            Material mat,
            UnityEngine.Rendering.ShadowCastingMode shadows,
            bool receiveShadows,
            MaterialPropertyBlock propertyBlock = null)
        {
            var part = new GameObject(name);
            // worldPositionStays false makes the position, rotation and scale below relative to
            // the building root.
            part.transform.SetParent(buildingRoot, false);
            part.transform.localPosition = localPos;
            part.transform.localRotation = Quaternion.identity;
            part.transform.localScale = localScale;

            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = part.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows;
            r.receiveShadows = receiveShadows;
            // Probes are turned off for every part.
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            if (propertyBlock != null)
            {
                r.SetPropertyBlock(propertyBlock);
            }

            // Every part is recorded here so Dispose can remove exactly what this instance
            // created.
            createdObjects.Add(part);
            return r;
        }

        /// <summary>
        /// Team-coloured kerb material property block. Idempotent for the same colour.
        /// </summary>
        public void SetTeamColor(Color teamColor)
        {
            // Undressed instances have no kerbs, so there is nothing to colour.
            if (!HasDressing && createdObjects.Count == 0)
            {
                return;
            }

            // Repeated calls with an unchanged colour skip the property-block upload.
            if (hasAppliedTeamColor && appliedTeamColor == teamColor)
            {
                return;
            }

            hasAppliedTeamColor = true;
            appliedTeamColor = teamColor;

            if (kerbBlock == null)
            {
                kerbBlock = new MaterialPropertyBlock();
            }

            // The block is cleared so it holds only the two colour entries written next.
            kerbBlock.Clear();
            kerbBlock.SetColor(BaseColorId, teamColor);
            kerbBlock.SetColor(ColorId, teamColor);
            for (var i = 0; i < kerbRenderers.Length; i++)
            {
                // Null slots occur after Dispose, which clears this array.
                if (kerbRenderers[i] != null)
                {
                    kerbRenderers[i].SetPropertyBlock(kerbBlock);
                }
            }
        }

        /// <summary>
        /// Lamp heads show only on built, alive buildings; below 25% HP they flicker
        /// pseudo-randomly in 1/12 s windows seeded by time and the entity hash,
        /// except at the Low quality tier.
        /// </summary>
        public void Tick(double healthFraction, bool isBuilt, bool isAlive, float now)
        {
            if (!HasDressing)
            {
                return;
            }

            bool visible = isBuilt && isAlive;
            // Flicker applies only when the lamps would otherwise be on, health is below 0.25, and
            // the quality tier is not Low.
            if (visible && healthFraction < LowHpRatio && RenderQualityController.CurrentTier != GraphicsQuality.Low)
            {
                // The window index advances every 1/12 second, so each on/off decision holds for
                // that long.
                uint window = (uint)Mathf.FloorToInt(now * 12f);
                unchecked
                {
                    // unchecked lets the multiplications wrap, mixing the entity hash with the
                    // window index into one integer.
                    int x = entityHash * -1640531535 ^ (int)window * -2048144777;
                    x = (x ^ (int)((uint)x >> 13)) * 1274126177;
                    // The low 8 bits give 0 to 255 and values 76 to 255 count as lit, so heads are
                    // on for about 180 of 256 windows.
                    visible = (uint)((x ^ (int)((uint)x >> 16)) & 0xFF) > 75u;
                }
            }

            SetLampHeadsActive(visible);
        }

        private void SetLampHeadsActive(bool active)
        {
            // Repeat calls with the same state return at once, so Tick costs nothing extra while
            // the state is steady.
            if (lastLampsVisible.HasValue && lastLampsVisible.Value == active)
            {
                return;
            }

            lastLampsVisible = active;
            for (int i = 0; i < lampHeads.Length; i++)
            {
                GameObject head = lampHeads[i];
                // activeSelf is checked so heads already in the target state are not toggled
                // again.
                if (head != null && head.activeSelf != active)
                {
                    head.SetActive(active);
                }
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < createdObjects.Count; i++)
            {
                GameObject part = createdObjects[i];
                if (part == null)
                {
                    continue;
                }

                // In play mode Destroy is deferred to the end of the frame, so parts are first
                // hidden and unparented to leave the building's hierarchy at once; in edit mode
                // DestroyImmediate removes them now.
                if (Application.isPlaying)
                {
                    part.SetActive(false);
                    part.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(part);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }
            // The shared mesh and materials are left alone because other instances may still use
            // them.
            createdObjects.Clear();
            Array.Clear(kerbRenderers, 0, kerbRenderers.Length);
            Array.Clear(lampHeads, 0, lampHeads.Length);
        }

        // --------------------------------------------------------------
        // Shared resources: mesh/material created lazily, reused across
        // instances, never duplicated per building. Kept minimal (one cube,
        // one concrete, two accent luminous head materials).
        // --------------------------------------------------------------

        private static Mesh GetCubeMesh()
        {
            if (sharedCubeMesh != null)
            {
                return sharedCubeMesh;
            }

            // The primitive is created only to take its built-in cube mesh.
            var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sharedCubeMesh = temp.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(temp); // only the mesh asset is retained
            return sharedCubeMesh;
        }

        private static Material GetConcreteMaterial()
        {
            if (sharedConcreteMat != null)
            {
                return sharedConcreteMat;
            }

            // Shaders are tried in order and the first one found is used.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit")
                            ?? Shader.Find("Standard")
                            ?? Shader.Find("Sprites/Default")
                            ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                // With no shader available the method returns null, so concrete parts get a null
                // material.
                return null;
            }

            var mat = new Material(shader)
            {
                name = "BuildingDressingConcreteShared",
                hideFlags = HideFlags.DontSave,
            };
            if (mat.HasProperty(BaseColorId))
            {
                mat.SetColor(BaseColorId, FoundationColor);
            }

            if (mat.HasProperty(ColorId))
            {
                mat.SetColor(ColorId, FoundationColor);
            }

            // Smoothness is lowered only when the shader has that property.
            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", 0.15f);
            }

            sharedConcreteMat = mat;
            return sharedConcreteMat;
        }

        private static Material GetLampHeadMaterial(Faction faction)
        {
            // Non-Syndicate factions share the Vanguard key, so at most two head materials exist.
            Faction key = faction == Faction.Syndicate ? Faction.Syndicate : Faction.Vanguard;
            // The null check catches a material that was destroyed while still in the dictionary,
            // which is then rebuilt.
            if (sharedLampHeadMats.TryGetValue(key, out Material mat) && mat != null)
            {
                return mat;
            }

            // Same order as the concrete material, with URP Unlit added before the sprite and
            // unlit fallbacks.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit")
                            ?? Shader.Find("Standard")
                            ?? Shader.Find("Universal Render Pipeline/Unlit")
                            ?? Shader.Find("Sprites/Default")
                            ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                return null;
            }

            Color accent = AccentColorFor(key);
            var created = new Material(shader)
            {
                name = "BuildingDressingLampHead_" + key,
                hideFlags = HideFlags.DontSave,
            };
            if (created.HasProperty(BaseColorId))
            {
                created.SetColor(BaseColorId, accent);
            }

            if (created.HasProperty(ColorId))
            {
                created.SetColor(ColorId, accent);
            }

            if (created.HasProperty(EmissionColorId))
            {
                // The keyword turns on emission in shaders that use it; the emissive colour is the
                // accent scaled by 2.2 so the head reads as lit.
                created.EnableKeyword("_EMISSION");
                created.SetColor(EmissionColorId, accent * LampPostHeight);
            }

            // Overwrites any destroyed entry for the key with the new material.
            sharedLampHeadMats[key] = created;
            return created;
        }
    }
}
