/*
 * Builds a decorative faction base far from the map and drives the lobby camera around it.
 * Configure may supply the prefab set and ground material. The first SetActive(true) runs Build
 * once: it lays out buildings, vehicles, extras and aircraft, derives sceneRadius from their
 * bounds, scatters seeded environment props, adds the ground, strips colliders and hides the root.
 * Tick then advances the orbit yaw and rotors, eases the framing toward the selected shot and
 * poses the camera through OrbitPose. SetTier hides a recorded subset of the environment props on
 * low quality.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// The lobby background: a faction base drawn up on a parade ground, watched by a slowly
    /// orbiting camera. The base is built from plain display meshes (colliders stripped), far
    /// away from the play area.
    /// </summary>
    public sealed class LobbyDiorama : MonoBehaviour
    {
        /// <summary>Where the diorama is constructed, far outside the map bounds.</summary>
        public static readonly Vector3 Origin = new Vector3(-3000f, 0f, -3000f);

        /// <summary>Biome used for the ground detail texture and environment prop materials.</summary>
        public const string Biome = "desert";

        /// <summary>Hour of day used for lighting while the diorama is shown.</summary>
        public const float LobbyHour = 16f;

        /// <summary>Orbit speed around the scene's Y axis.</summary>
        public const float OrbitDegreesPerSecond = 1.6f;

        /// <summary>
        /// Starting yaw. Tick advances yaw only above Low tier, so a low-quality camera stays at
        /// this angle, which lies on the local -Z side where the vehicle parade stands.
        /// </summary>
        public const float LowTierYawDegrees = 205f;

        /// <summary>
        /// Fixed seed for the environment scatter, so every Build lays out the same props in the
        /// same places.
        /// </summary>
        private const int Seed = 4817;

        /// <summary>Smoothing time when the camera moves between shot framings.</summary>
        public const float ShotSmoothTime = 0.24f;

        private LobbyDioramaSet set;
        private Material groundTemplate;
        private GameObject root;
        /// <summary>
        /// Filled by CollectRotors; Tick spins main rotors about local Y and tail rotors about
        /// local X.
        /// </summary>
        private readonly List<Transform> rotors = new List<Transform>();
        private readonly List<Transform> tailRotors = new List<Transform>();
        /// <summary>
        /// Props that SetTier hides on Low and shows on any other tier; filled in PlaceEnvironment.
        /// </summary>
        private readonly List<GameObject> lowTierHidden = new List<GameObject>();
        private Color groundColor = new Color(0.78f, 0.66f, 0.47f);
        private GraphicsQuality tier = GraphicsQuality.Medium;
        /// <summary>
        /// Initialised to the low-tier angle, so the first pose is the same on every tier.
        /// </summary>
        private float yawDegrees = LowTierYawDegrees;
        private float sceneRadius = 40f;
        private bool built;
        private bool active;
        private LobbyShot shot;
        /// <summary>
        /// Current framing, eased toward ShotFraming(shot) in Tick; framingVelocity holds the
        /// SmoothDamp state.
        /// </summary>
        private Vector3 framing = ShotFraming(LobbyShot.Orbit);
        private Vector3 framingVelocity;

        /// <summary>The point the camera looks at, slightly ahead of the scene's centre line.</summary>
        private Vector3 focus;

        /// <summary><c>true</c> while the diorama was asked to be shown and could be built.</summary>
        public bool IsActive => active;

        /// <summary>
        /// Set at the start of Build, so it stays true even if Build produced an empty scene.
        /// </summary>
        public bool IsBuilt => built;

        /// <summary>
        /// Derived in Build from the placed models; it is 40 until then.
        /// </summary>
        public float SceneRadius => sceneRadius;
        public Vector3 Focus => focus;

        public LobbyShot Shot => shot;

        /// <summary>The camera framing currently applied (eased toward the selected shot).</summary>
        public Vector3 CurrentFraming => framing;

        public void SetShot(LobbyShot next)
        {
            // Only records the choice. Tick eases toward it, and SetActive snaps to it when the
            // diorama becomes visible.
            shot = next;
        }

        /// <summary>
        /// Framing for a shot: x scales the orbit distance, y scales the camera height, and z is the
        /// look-at height as a fraction of the scene radius.
        /// </summary>
        public static Vector3 ShotFraming(LobbyShot s)
        {
            switch (s)
            {
            // Wide pulls back 10%, rises to 1.75 times the height and looks at the base of the
            // scene.
            case LobbyShot.Wide:
                return new Vector3(1.1f, 1.75f, 0f);
            case LobbyShot.Close:
                return new Vector3(0.85f, 0.8f, 0.14f);
            default:
                // Orbit, or any other value: unscaled distance and height, looking 12% of the
                // radius up.
                return new Vector3(1f, 1f, 0.12f);
            }
        }

        public void Configure(LobbyDioramaSet dioramaSet, Material groundMaterialTemplate, Color desertGroundColor)
        {
            set = dioramaSet;
            groundTemplate = groundMaterialTemplate;

            // Grey the desert sand part of the way toward its own luminance.
            float luma = desertGroundColor.r * 0.3f + desertGroundColor.g * 0.59f + desertGroundColor.b * 0.11f;
            // Example: the default sand (0.78, 0.66, 0.47) has a luma of about 0.675, so red moves
            // 40% of the way from 0.78 toward about 0.64 and ends near 0.72.
            groundColor = Color.Lerp(desertGroundColor, new Color(luma * 0.95f, luma, luma * 0.97f, 1f), 0.4f);
        }

        public void SetTier(GraphicsQuality effective)
        {
            tier = effective;
            // Only objects whose active flag differs from the wanted one are touched, and
            // destroyed entries are skipped. Build calls this last, so the list it has just filled
            // takes the current tier.
            bool lowTier = tier == GraphicsQuality.Low;
            for (int i = 0; i < lowTierHidden.Count; i++)
            {
                if (lowTierHidden[i] != null && lowTierHidden[i].activeSelf == lowTier) { lowTierHidden[i].SetActive(!lowTier); }
            }
        }

        public void SetActive(bool show)
        {
            // Build runs at most once; built is set at its start, so a build without models is not
            // retried.
            if (show && !built) { Build(); }
            bool wasActive = active;
            // The diorama stays inactive when no root exists.
            active = show && root != null;
            if (active && !wasActive)
            {
                // Becoming visible snaps to the selected framing instead of easing in from a stale
                // one.
                framing = ShotFraming(shot);
                framingVelocity = Vector3.zero;
            }
            if (root != null && root.activeSelf != active) { root.SetActive(active); }
        }

        /// <summary>Per-frame: slow orbit and rotor spin (not on low quality), shot easing, then re-aim the camera.</summary>
        public void Tick(Camera cam, float deltaTime)
        {
            if (!active || cam == null) { return; }

            // A stepped/zero/negative delta (pause, alt-tab) must not fling the yaw.
            if (tier != GraphicsQuality.Low && deltaTime > 0f && deltaTime < 1f)
            {
                // Example: at 60 fps each frame adds about 0.027 degrees; Repeat keeps yaw within
                // [0, 360).
                yawDegrees = Mathf.Repeat(yawDegrees + OrbitDegreesPerSecond * deltaTime, 360f);

                // Rotors turn 900 degrees per second, which is 15 degrees per frame at 60 fps.
                float spin = 900f * deltaTime;
                for (int i = 0; i < rotors.Count; i++)
                {
                    if (rotors[i] != null) { rotors[i].Rotate(0f, spin, 0f, Space.Self); }
                }
                for (int i = 0; i < tailRotors.Count; i++)
                {
                    if (tailRotors[i] != null) { tailRotors[i].Rotate(spin, 0f, 0f, Space.Self); }
                }
            }

            Vector3 targetFraming = ShotFraming(shot);
            // Same delta window as the orbit. Outside it, the framing jumps straight to the target
            // and the velocity is cleared.
            if (deltaTime > 0f && deltaTime < 1f)
            {
                // Passing the caller's delta with an unlimited max speed makes the easing follow
                // the caller's clock rather than Time.deltaTime.
                framing = Vector3.SmoothDamp(framing, targetFraming, ref framingVelocity, ShotSmoothTime, float.PositiveInfinity, deltaTime);
            }
            else
            {
                framing = targetFraming;
                framingVelocity = Vector3.zero;
            }

            // Uses the focus computed in Build; before any Build it is the zero vector.
            OrbitPose(focus, sceneRadius, yawDegrees, framing, out Vector3 pos, out Quaternion rot);
            cam.transform.SetPositionAndRotation(pos, rot);
        }

        /// <summary>The orbit camera pose with the default orbit framing.</summary>
        public static void OrbitPose(Vector3 centre, float radius, float yawDegrees, out Vector3 position, out Quaternion rotation)
        {
            OrbitPose(centre, radius, yawDegrees, ShotFraming(LobbyShot.Orbit), out position, out rotation);
        }

        /// <summary>The orbit camera pose as a pure function of (centre, scene radius, yaw, framing).</summary>
        public static void OrbitPose(Vector3 centre, float radius, float yawDegrees, Vector3 framing, out Vector3 position, out Quaternion rotation)
        {
            // The radius is floored at 10. Example with radius 40 and the Orbit framing (1, 1,
            // 0.12): distance 46 + 10 = 56, height 16.8 + 6 = 22.8, look target 4.8 above centre;
            // yaw 0 puts the camera at centre + (0, 22.8, 56).
            float scene = Mathf.Max(10f, radius);
            float radialDistance = (scene * 1.15f + 10f) * framing.x;
            float height = (scene * 0.42f + 6f) * framing.y;

            // Yaw is measured from +Z toward +X, the same convention Polar uses.
            float yaw = yawDegrees * Mathf.Deg2Rad;
            position = centre + new Vector3(Mathf.Sin(yaw) * radialDistance, height, Mathf.Cos(yaw) * radialDistance);
            Vector3 lookTarget = centre + new Vector3(0f, scene * framing.z, 0f);
            rotation = Quaternion.LookRotation(lookTarget - position, Vector3.up);
        }

        private void Build()
        {
            built = true;
            // Falls back to the Resources asset when Configure gave none. If that is also null,
            // only the environment (when a palette exists) and the ground are built.
            if (set == null) { set = LobbyDioramaSet.Load(); }

            root = new GameObject("[LobbyDiorama]");
            // Parented under this object but moved to Origin in world space.
            root.transform.SetParent(transform, false);
            root.transform.position = Origin;

            System.Random rng = new System.Random(Seed);

            // --- Back row buildings: centre first, then alternating right and left.
            float backRowDepth = 0f;
            float backRowMin = 0f;
            float backRowMax = 0f;
            List<(GameObject go, Bounds bounds)> buildings = new List<(GameObject, Bounds)>();
            if (set != null)
            {
                foreach (GameObject prefab in set.buildings)
                {
                    // Each building is spawned at the root with yaw 180 and measured afterwards,
                    // so Place works with the rotated footprint.
                    GameObject go = Spawn(prefab, Vector3.zero, 180f);
                    if (go != null) { buildings.Add((go, WorldBounds(go))); }
                }
            }

            float maxDepth = 0f;
            foreach ((GameObject _, Bounds bounds) in buildings) { maxDepth = Mathf.Max(maxDepth, bounds.size.z); }
            // The row's centre line sits half the deepest building plus 6 units toward +Z.
            float centerZ = maxDepth * 0.5f + 6f;

            for (int i = 0; i < buildings.Count; i++)
            {
                (GameObject go, Bounds b) = buildings[i];
                float width = b.size.x;
                float x;
                // Example with widths 20, 10, 12: the first is centred at 0 (span -10 to 10), the
                // second goes right at 10 + 6 + 5 = 21, and the third goes left at -10 - 6 - 6 =
                // -22, each leaving a 6-unit gap.
                if (i == 0) { x = 0f; backRowMin = -width * 0.5f; backRowMax = width * 0.5f; }
                else if (i % 2 == 1) { x = backRowMax + 6f + width * 0.5f; backRowMax = x + width * 0.5f; }
                else { x = backRowMin - 6f - width * 0.5f; backRowMin = x - width * 0.5f; }
                // The centre building sits 4 units further back than the rest.
                Place(go, b, new Vector3(x, 0f, centerZ + (i == 0 ? 4f : 0f)));
            }

            backRowDepth = Mathf.Max(new[] { Mathf.Abs(backRowMin), Mathf.Abs(backRowMax), LobbyHour });

            // --- Vehicle parade, in front.
            float vehicleExtent = 8f;
            List<(GameObject go, Bounds b)> vehicles = new List<(GameObject, Bounds)>();
            if (set != null)
            {
                for (int i = 0; i < set.vehicles.Length; i++)
                {
                    GameObject go = Spawn(set.vehicles[i], Vector3.zero, 0f);
                    if (go == null) { continue; }
                    Bounds bounds = WorldBounds(go);
                    // vehicleExtent becomes the largest footprint side among the vehicles, floored
                    // at 8, and it scales every slot offset below.
                    vehicleExtent = Mathf.Max(vehicleExtent, Mathf.Max(bounds.size.x, bounds.size.z));
                    vehicles.Add((go, bounds));
                }
            }

            Vector2[] unitSlots = new[]
            {
                new Vector2(-0.9f, -1.0f), new Vector2(0.75f, -1.55f), new Vector2(2.0f, -0.55f),
                new Vector2(-2.2f, -0.2f), new Vector2(0.1f, -2.5f)
            };
            float[] unitYaws = { 20f, -15f, -40f, 35f, 5f };
            for (int i = 0; i < vehicles.Count; i++)
            {
                GameObject go = vehicles[i].go;
                // Example: with extent 8 the multiplier is 10, so the first vehicle goes to (-9,
                // -10); a sixth vehicle reuses the first slot and yaw.
                Vector2 slot = unitSlots[i % unitSlots.Length] * vehicleExtent * 1.25f;
                // The rotation is set before the bounds are measured again, because turning the
                // model changes its axis-aligned bounds.
                go.transform.rotation = Quaternion.Euler(0f, unitYaws[i % unitYaws.Length] + 180f, 0f);
                Place(go, WorldBounds(go), new Vector3(slot.x, 0f, slot.y));
            }

            // Small prop extras (e.g. AttackDog) beside the vehicles, a touch further out front.
            // Unknown/empty `extras` entries are skipped without perturbing the positions of others.
            if (set != null)
            {
                for (int i = 0; i < set.extras.Length; i++)
                {
                    GameObject go = Spawn(set.extras[i], Vector3.zero, 160f + 30f * i);
                    if (go == null) { continue; }
                    // Each extra steps a further 0.6 vehicle extents along +X, starting at 1.2
                    // extents.
                    Place(go, WorldBounds(go), new Vector3(vehicleExtent * (1.2f + 0.6f * i), 0f, -vehicleExtent * OrbitDegreesPerSecond));
                }
            }

            // Everything placed after this point, the ground and the camera all scale from this
            // radius.
            sceneRadius = Mathf.Max(backRowDepth, centerZ + maxDepth * 0.5f, vehicleExtent * 3f);

            // --- Aircraft, above the parade, with their spinning rotors.
            if (set != null)
            {
                for (int i = 0; i < set.aircraft.Length; i++)
                {
                    GameObject go = Spawn(set.aircraft[i], Vector3.zero, 150f + 25f * i);
                    if (go == null) { continue; }
                    Bounds b = WorldBounds(go);
                    // Aircraft hang 22% of the radius plus 6 units up, on the -Z side, spaced two
                    // vehicle extents apart along X.
                    Place(go, b, new Vector3(-sceneRadius * 0.45f + i * vehicleExtent * 2f, sceneRadius * 0.22f + 6f, -sceneRadius * 0.3f));
                    // Rotor transforms are collected once, here, for Tick to spin.
                    CollectRotors(go.transform);
                }
            }

            // --- Environment props: landmarks around the parade, clutter, rocks, trees, mountains beyond.
            PlaceEnvironment(rng);

            // --- Parade ground.
            CreateGround();

            // The camera looks at a point slightly ahead of the scene's centre.
            focus = Origin + new Vector3(0f, 0f, sceneRadius * 0.05f);

            // Decorative only: authored prefabs may carry colliders.
            RockBounds.StripColliders(root);

            // Hidden until shown.
            root.SetActive(false);
            SetTier(tier);
        }

        private void PlaceEnvironment(System.Random rng)
        {
            BiomeEnvironmentPalette palette = BiomeEnvironmentPalette.Instance;
            // With no palette, no environment props are placed at all.
            if (palette == null) { return; }
            // Rocks, foliage and the near mountains come from the Desert set, matching Biome.
            BiomeEnvironmentPalette.BiomePrefabs wasteland = palette.Desert;
            BiomeEnvironmentPalette.LandmarkPrefabs landmarks = palette.Landmarks;
            float scene = sceneRadius;

            GameObject[] borderLandmarks = Concat(landmarks != null ? landmarks.fortifications : null, landmarks != null ? landmarks.defensiveProps : null);
            // Ten slots 36 degrees apart, each jittered by up to 18 degrees, about 1.15 radii out.
            for (int i = 0; i < 10 && borderLandmarks.Length > 0; i++)
            {
                float degrees = (i / 10f) * 360f + (float)rng.NextDouble() * 18f;
                // Slots in the 150 to 210 degree arc, the -Z side with the parade, are dropped, so
                // fewer than ten landmarks appear.
                if (degrees > 150f && degrees < 210f) { continue; }
                float radius = scene * 1.15f + (float)rng.NextDouble() * 4f;
                GameObject landmark = SpawnEnv(borderLandmarks[rng.Next(borderLandmarks.Length)], Polar(degrees, radius), degrees + 90f, 1f);
                // Odd-index landmarks are hidden on Low.
                if (landmark != null && i % 2 == 1) { lowTierHidden.Add(landmark); }
            }

            GameObject[] clutterProps = Concat(landmarks != null ? landmarks.clutterProps : null, landmarks != null ? landmarks.militaryInfrastructure : null);
            for (int i = 0; i < 7 && clutterProps.Length > 0; i++)
            {
                // Clutter sits in front of the parade: X within ±0.8 radii, Z between -0.25 and
                // -0.8 radii.
                Vector3 local = new Vector3(((float)rng.NextDouble() - 0.5f) * scene * 1.6f, 0f, -scene * (0.25f + (float)rng.NextDouble() * 0.55f));
                GameObject prop = SpawnEnv(clutterProps[rng.Next(clutterProps.Length)], local, (float)rng.NextDouble() * 360f, 1f);
                if (prop != null && i >= 3) { lowTierHidden.Add(prop); }
            }

            GameObject[] rocks = wasteland != null ? Concat(wasteland.rocks, wasteland.foliage) : new GameObject[0];
            for (int i = 0; i < 14 && rocks.Length > 0; i++)
            {
                float degrees = (float)rng.NextDouble() * 360f;
                float radius = scene * (1.45f + (float)rng.NextDouble() * 0.9f);
                // Rocks and foliage ring 1.45 to 2.35 radii out, scaled 0.8 to 1.7.
                GameObject rock = SpawnEnv(rocks[rng.Next(rocks.Length)], Polar(degrees, radius), degrees, 0.8f + (float)rng.NextDouble() * 0.9f);
                if (rock != null && i % 2 == 1) { lowTierHidden.Add(rock); }
            }

            // A few clustered trees in the gaps; not a forest.
            GameObject[] trees = palette.Temperate != null ? palette.Temperate.foliage : null;
            if (trees != null && trees.Length > 0)
            {
                for (int cluster = 0; cluster < 6; cluster++)
                {
                    // Six cluster centres 60 degrees apart; those in the front arc are dropped,
                    // and each kept cluster gets four trees within a 14-unit square.
                    float degrees = cluster * 60f + 25f + (float)rng.NextDouble() * 20f;
                    if (degrees > 150f && degrees < 210f) { continue; }
                    Vector3 centreSpot = Polar(degrees, scene * (1.3f + (float)rng.NextDouble() * 0.5f));
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 local = centreSpot + new Vector3(((float)rng.NextDouble() - 0.5f) * 14f, 0f, ((float)rng.NextDouble() - 0.5f) * 14f);
                        GameObject tree = Spawn(trees[rng.Next(trees.Length)], local, (float)rng.NextDouble() * 360f);
                        if (tree == null) { continue; }
                        // Trees use plain Spawn, so their scale and temperate material are applied
                        // here; the first two in each cluster stay visible on Low.
                        tree.transform.localScale *= 0.9f + (float)rng.NextDouble() * 0.7f;
                        palette.ApplyBiomeMaterial(tree, "temperate");
                        if (i >= 2) { lowTierHidden.Add(tree); }
                    }
                }
            }

            GameObject[] mountains = Concat(wasteland?.mountains, palette.Wasteland?.mountains);
            for (int i = 0; i < 16 && mountains.Length > 0; i++)
            {
                bool nearRange = i < 8;
                // Eight near peaks sit at 20 + 45k degrees, 3.4 radii plus 50 out; eight far ones
                // at 45k degrees, 6 radii plus 110 out, and they are scaled larger. Each is turned
                // by degrees + 180.
                float degrees = (nearRange ? i * 45f + 20f : (i - 8) * 45f) + (float)rng.NextDouble() * 18f;
                float radius = nearRange ? scene * 3.4f + 50f : scene * 6f + 110f;
                float scale = nearRange ? 2.2f + (float)rng.NextDouble() * 1.0f : 3f + (float)rng.NextDouble() * 1.4f;
                GameObject mountain = SpawnEnv(mountains[rng.Next(mountains.Length)], Polar(degrees, radius), degrees + 180f, scale);
                if (mountain != null && i % 2 == 1) { lowTierHidden.Add(mountain); }
            }
        }

        private void CreateGround()
        {
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.transform.SetParent(root.transform, false);
            // Unity's built-in plane is 10 units across, hence the division. Example: radius 40
            // gives extent 960, scale 96 and sand tiling 15.
            float extent = sceneRadius * 14f + 400f;
            ground.transform.localPosition = new Vector3(0f, 0.02f, 0f); // fractionally proud of the floor below
            ground.transform.localScale = new Vector3(extent / 10f, 1f, extent / 10f);

            MeshRenderer renderer = ground.GetComponent<MeshRenderer>();
            // Copying the template leaves the shared asset unchanged. Without a template the URP
            // Lit shader is tried; with neither, the plane keeps its default material.
            Material material = groundTemplate != null ? new Material(groundTemplate) : null;
            if (material == null)
            {
                Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
                if (urpLit != null) { material = new Material(urpLit); }
            }
            if (material != null)
            {
                // Both colour property names are set, so either kind of shader gets the tint.
                if (material.HasProperty("_BaseColor")) { material.SetColor("_BaseColor", groundColor); }
                if (material.HasProperty("_Color")) { material.SetColor("_Color", groundColor); }

                // A sand-grain detail texture, tiled once per 64 world units, so the large flat
                // plane still reads as ground up close.
                Texture2D sand = BiomeGroundDetail.Create(Biome);
                float sandTiling = extent / 64f;
                foreach (string textureProperty in new[] { "_BaseMap", "_MainTex" })
                {
                    if (!material.HasProperty(textureProperty)) { continue; }
                    material.SetTexture(textureProperty, sand);
                    material.SetTextureScale(textureProperty, new Vector2(sandTiling, sandTiling));
                }

                renderer.sharedMaterial = material;
            }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private GameObject Spawn(GameObject prefab, Vector3 localPos, float yaw)
        {
            if (prefab == null) { return null; }
            // The object is instantiated under root in local space, so localPos and yaw are
            // relative to root; root must already exist.
            GameObject go = Instantiate(prefab, root.transform, false);
            go.name = prefab.name;
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return go;
        }

        private GameObject SpawnEnv(GameObject prefab, Vector3 localPos, float yaw, float scale)
        {
            GameObject go = Spawn(prefab, localPos, yaw);
            if (go == null) { return null; }
            // Multiplies the prefab's own scale rather than replacing it.
            go.transform.localScale *= scale;
            BiomeEnvironmentPalette.Instance?.ApplyBiomeMaterial(go, Biome);
            return go;
        }

        /// <summary>Translates a just-instantiated object so its world bounds centre (and bottom) lands on local <paramref name="target"/>.</summary>
        private void Place(GameObject go, Bounds b, Vector3 target)
        {
            // The target is local to root. X and Z align the bounds centre and Y aligns the bounds
            // bottom, so models stand on the ground wherever their pivot is. The bounds passed in
            // must match the object's current pose.
            Vector3 worldTarget = root.transform.TransformPoint(target);
            Vector3 delta = new Vector3(worldTarget.x - b.center.x, worldTarget.y - b.min.y, worldTarget.z - b.center.z);
            go.transform.position += delta;
        }

        private static Bounds WorldBounds(GameObject go)
        {
            // Includes inactive children. Particle, trail and line renderers are ignored so that
            // effects don't enlarge the footprint; with no renderer left, the result is a unit box
            // at the pivot.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            Bounds b = new Bounds(go.transform.position, Vector3.one);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] is ParticleSystemRenderer || renderers[i] is TrailRenderer || renderers[i] is LineRenderer) { continue; }
                if (!found) { b = renderers[i].bounds; found = true; }
                else { b.Encapsulate(renderers[i].bounds); }
            }
            return b;
        }

        private void CollectRotors(Transform t)
        {
            string name = t.name.ToLowerInvariant();
            // Tail names are tested first because they also contain "rotor". A matched transform
            // is not searched further, so nested rotor parts turn with their parent.
            if (name.Contains("tailrotor") || name.Contains("tail_rotor")) { tailRotors.Add(t); return; }
            if (name.Contains("rotor")) { rotors.Add(t); return; }
            for (int i = 0; i < t.childCount; i++) { CollectRotors(t.GetChild(i)); }
        }

        private static Vector3 Polar(float degrees, float radius)
        {
            float rad = degrees * Mathf.Deg2Rad;
            // 0 degrees points along +Z and 90 degrees along +X.
            return new Vector3(Mathf.Sin(rad) * radius, 0f, Mathf.Cos(rad) * radius);
        }

        private static GameObject[] Concat(GameObject[] a, GameObject[] b)
        {
            List<GameObject> all = new List<GameObject>();
            // Null entries are dropped, so random picks never get null; an empty result makes the
            // callers' loops skip.
            if (a != null) { foreach (GameObject g in a) { if (g != null) { all.Add(g); } } }
            if (b != null) { foreach (GameObject g in b) { if (g != null) { all.Add(g); } } }
            return all.ToArray();
        }

        private void OnDestroy()
        {
            // root is a child of this object, and it is destroyed explicitly here as well.
            if (root != null) { Destroy(root); }
        }
    }
}
