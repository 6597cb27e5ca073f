/*
 * Adds night lighting to one building's transform hierarchy and switches it with the day/night and
 * build state. The constructor creates a disabled floodlight and completion light, and boosts
 * emission on child materials whose names contain glow keywords. The rest waits for the first Tick
 * in which the building is built, alive and EnvironmentController.IsNight is true. On that Tick,
 * PlaceFixturesOnGeometry measures the enabled renderers into root-local boxes and snaps beams,
 * beacon spheres, halos and ground glows onto them. Tick must run every frame, since it drives the
 * completion fade, the beacon blink and all on/off switching; Dispose destroys what was created.
 */
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Night lighting for a finished building: an unshadowed floodlight over
    /// the footprint, glowing trim materials, building-specific beacons and
    /// cheap ground glows, all switched on only at night.
    /// </summary>
    public sealed class BuildingLighting
    {
        /// <summary>
        /// Per-building tuning. The range sets the floodlight range, which is never below 26, and
        /// the brightness is multiplied by 12 to give the floodlight intensity.
        /// </summary>
        private struct LightDef
        {
            public float range;
            public float brightness;
            public Color color;

            public LightDef(float r, float b, Color c)
            {
                range = r; brightness = b; color = c;
            }
        }

        /// <summary>
        /// Keys compare case-insensitively, so "powerplant" finds the PowerPlant entry. Any id not
        /// listed falls back to DefaultDef.
        /// </summary>
        private static readonly Dictionary<string, LightDef> NightLightDefs =
            new Dictionary<string, LightDef>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "ConstructionYard",     new LightDef(26f, 0.75f, new Color(0.9607843f, 0.8039216f, 0.54901963f)) },
                { "WarFactory",           new LightDef(24f, 0.7f, new Color(0.9607843f, 0.74509805f, 0.4509804f)) },
                { "PowerPlant",           new LightDef(20f, 0.65f, new Color(0.9411765f, 0.8039216f, 0.54901963f)) },
                { "Refinery",             new LightDef(22f, 0.7f, new Color(0.9607843f, 0.7647059f, 0.47058824f)) },
                { "Barracks",             new LightDef(20f, 0.65f, new Color(0.9607843f, 0.8039216f, 0.54901963f)) },
                { "Airfield",             new LightDef(24f, 0.65f, new Color(0.9607843f, 0.8235294f, 0.5882353f)) },
                { "NuclearSilo",          new LightDef(26f, 0.75f, new Color(1f, 0.7058824f, 0.43137255f)) },
                { "GuardTower",           new LightDef(16f, 0.55f, new Color(0.9411765f, 0.7647059f, 0.50980395f)) },
                { "AntiTankBunker",       new LightDef(16f, 0.55f, new Color(0.9411765f, 0.7647059f, 0.50980395f)) },
                { "AATower",              new LightDef(16f, 0.55f, new Color(0.9411765f, 0.7647059f, 0.50980395f)) },
                { "Headquarters",         new LightDef(26f, 0.75f, new Color(0.9607843f, 0.8039216f, 0.54901963f)) },
                { "CommunicationsCenter", new LightDef(20f, 0.65f, new Color(0.9411765f, 0.8039216f, 0.5686275f)) },
                { "Radar",                new LightDef(20f, 0.65f, new Color(0.9411765f, 0.8039216f, 0.5686275f)) },
                { "TiberiumSilo",         new LightDef(16f, 0.55f, new Color(0.9411765f, 0.7647059f, 0.50980395f)) },
                { "OilDerrick",           new LightDef(18f, 0.6f, new Color(0.9607843f, 0.74509805f, 0.4509804f)) },
                { "ServiceDepot",         new LightDef(20f, 0.65f, new Color(0.9607843f, 0.78431374f, 0.50980395f)) },
            };

        /// <summary>
        /// Used for unlisted ids and for the empty string that replaces a null id.
        /// </summary>
        private static readonly LightDef DefaultDef =
            new LightDef(18f, 0.6f, new Color(0.9607843f, 0.8039216f, 0.54901963f));

        private readonly Transform buildingRoot;
        private readonly string definitionId;
        /// <summary>
        /// Expected footprint size. It places the lights before any geometry is measured, rejects
        /// oversized renderers in CollectPieces, and becomes the fallback box when no renderer
        /// qualifies.
        /// </summary>
        private readonly Vector3 footprintSize;

        private Light floodLight;
        /// <summary>
        /// Unfaded intensity. Tick multiplies it by NightLightKit.Fade on every lit frame.
        /// </summary>
        private float floodBaseIntensity;
        /// <summary>
        /// Colour before any faction tint. SetFaction always lerps from this value, so repeated
        /// calls do not compound.
        /// </summary>
        private Color floodBaseColor;
        private GameObject lanternSphereGo;
        /// <summary>
        /// Holds every halo created. Fixture halos are parented to their core sphere and follow its
        /// active state. Facade-lamp halos are parented directly to buildingRoot, so Tick,
        /// SetAllNightFixturesActive and Dispose handle those ones themselves.
        /// </summary>
        private readonly List<Transform> halos = new List<Transform>(8);
        private Transform[] skyBeamPlanes;   // sky beams (night only)
        private Transform[] nightSoftParts;  // facade washes etc.
        /// <summary>
        /// Set only for ConstructionYard and Headquarters. Tick makes it blink instead of holding
        /// it on.
        /// </summary>
        private GameObject craneBeacon;
        private GameObject[] extraFixtures;

        private Light completionLight;
        /// <summary>
        /// Seconds left of the green completion flash. It is set to 0.7 when Tick sees the built
        /// flag go from false to true.
        /// </summary>
        private float completionLightTimer;
        /// <summary>
        /// Seeded from initiallyBuilt, so a building that starts out built never flashes.
        /// </summary>
        private bool wasBuilt;
        /// <summary>
        /// Set once PlaceFixturesOnGeometry has run. The geometry-based fixtures are never rebuilt
        /// after that.
        /// </summary>
        private bool fixturesPlaced;
        /// <summary>
        /// Holds the definition from construction until placement. SetFaction rewrites its colour,
        /// and the WarFactory apron lamps read that colour when they are created.
        /// </summary>
        private LightDef pendingDef;
        /// <summary>
        /// Union of all pieces, in buildingRoot local space.
        /// </summary>
        private Bounds allBounds;
        /// <summary>
        /// Root-local boxes of the qualifying renderers. After CollectPieces it always holds at
        /// least one box, which SnapTop and TallestTop rely on when they index it.
        /// </summary>
        private readonly List<Bounds> pieces = new List<Bounds>(32);

        /// <summary>
        /// Pairs a boosted material with its unscaled emission colour, so Tick can rescale the
        /// emission without reading the material back.
        /// </summary>
        private struct EmissiveEntry
        {
            public Material material;
            public Color baseEmission;
        }
        private List<EmissiveEntry> emissiveEntries;

        /// <summary>
        /// Stores the inputs and creates the lights only when root is not null. With a null root
        /// nothing is created and Tick returns at once.
        /// </summary>
        public BuildingLighting(Transform root, string defId, Vector3 size, bool initiallyBuilt)
        {
            buildingRoot = root;
            definitionId = defId ?? "";
            footprintSize = size;
            wasBuilt = initiallyBuilt;

            if (buildingRoot != null)
            {
                CreateLights();
            }
        }

        private void CreateLights()
        {
            // At least 2.5 units up, otherwise three quarters of the footprint height; a 6-high
            // footprint gives 4.5.
            float lanternLocalY = Mathf.Max(2.5f, footprintSize.y * 0.75f);

            // Floodlight aimed down at the footprint from close to the top.
            LightDef def = NightLightDefs.TryGetValue(definitionId, out LightDef overrideDef) ? overrideDef : DefaultDef;
            GameObject floodGo = new GameObject("NightFloodLight");
            floodGo.transform.SetParent(buildingRoot, false);
            // Provisional height until the geometry is measured. A 6-high footprint gives max(4,
            // 7.8) = 7.8, set forward by 0.3 of the depth. PlaceFixturesOnGeometry moves the light
            // later.
            float floodLocalY = Mathf.Max(4f, footprintSize.y * 1.05f + 1.5f);
            floodGo.transform.localPosition = new Vector3(0f, floodLocalY, footprintSize.z * 0.3f);
            floodLight = floodGo.AddComponent<Light>();
            floodLight.type = LightType.Point;
            // ConstructionYard gives 26 × 1.5 = 39. GuardTower's 16 × 1.5 = 24 is raised to the
            // floor of 26.
            floodLight.range = Mathf.Max(26f, def.range * 1.5f);
            floodBaseColor = def.color;
            floodLight.color = floodBaseColor;
            // Bright and without shadows to keep night rendering cheap.
            floodBaseIntensity = def.brightness * 12f;
            floodLight.intensity = floodBaseIntensity;
            floodLight.shadows = LightShadows.None;
            // Starts disabled; Tick enables it only while the building is lit.
            floodLight.enabled = false;

            // Emission boosting happens here at construction, over all child renderers including
            // inactive ones. The geometry-based fixtures wait for the first lit Tick.
            SetupEmissivePieces();

            // The geometry-based fixtures need measured pieces, so the definition is parked until
            // PlaceFixturesOnGeometry uses it.
            pendingDef = def;

            // Completion ping: a short-lived green light at the top that
            // fades when the building finishes building.
            GameObject completionGo = new GameObject("CompletionLight");
            completionGo.transform.SetParent(buildingRoot, false);
            completionGo.transform.localPosition = new Vector3(0f, lanternLocalY, 0f);
            completionLight = completionGo.AddComponent<Light>();
            completionLight.type = LightType.Point;
            // The range scales with the footprint width but is capped at 35. A width of 10 gives
            // 22; a width of 20 would give 44 and is capped.
            completionLight.range = Mathf.Min(35f, footprintSize.x * 2.2f);
            completionLight.color = new Color(0.5882353f, 1f, 0.7058824f);
            completionLight.intensity = 0f;
            completionLight.shadows = LightShadows.None;
            completionLight.enabled = false;

            // Everything starts off; Tick() keeps it in lockstep with night/built.
            SetAllNightFixturesActive(false);
        }

        /// <summary>
        /// Adds extra fixtures chosen by a case-insensitive id check, and ids that match no branch
        /// get none. Positions come from SnapTop, SnapFront and TallestTop, so CollectPieces must
        /// already have filled pieces and allBounds. Sky beams go to skyBeamPlanes, the blinking
        /// beacon to craneBeacon and everything else to extraFixtures.
        /// </summary>
        private void SetupBuildingSpecificLights(LightDef lDef)
        {
            List<GameObject> extras = new List<GameObject>();
            Vector3 center = allBounds.center;

            if (string.Equals(definitionId, "ConstructionYard", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(definitionId, "Headquarters", System.StringComparison.OrdinalIgnoreCase))
            {
                // Both beams rise 70 units from the roof above the bounds centre. One is built
                // along Vector3.right and the other along Vector3.forward.
                Vector3 mast = SnapTop(center.x, center.z);
                Transform beamA = NightLightKit.CreateBeam("CommandSkyBeam_A", buildingRoot, mast, mast + new Vector3(0f, 70f, 0f), 1.1f, 4.2f, Vector3.right, NightLightKit.Tint.SkyBeam);
                Transform beamB = NightLightKit.CreateBeam("CommandSkyBeam_B", buildingRoot, mast, mast + new Vector3(0f, 70f, 0f), 1.1f, 4.2f, Vector3.forward, NightLightKit.Tint.SkyBeam);
                skyBeamPlanes = new Transform[] { beamA, beamB };
                craneBeacon = CreateFixture("CraneBeacon", TallestTop(), GetBeaconMaterial(), 0.35f, NightLightKit.Tint.Beacon, 2.6f);
            }
            else if (string.Equals(definitionId, "PowerPlant", System.StringComparison.OrdinalIgnoreCase))
            {
                Material turbineMat = GetTurbineMaterial();
                extras.Add(CreateFixture("TurbineCore1", SnapTop(center.x - 1.2f, center.z), turbineMat, 0.55f, NightLightKit.Tint.Turbine, 3f));
                extras.Add(CreateFixture("TurbineCore2", SnapTop(center.x + 1.2f, center.z), turbineMat, 0.55f, NightLightKit.Tint.Turbine, 3f));
            }
            else if (string.Equals(definitionId, "NuclearSilo", System.StringComparison.OrdinalIgnoreCase))
            {
                Material gantryMat = GetBeaconMaterial();
                // The four beacons sit at 80% of the half-extents from the centre. A 10 by 8 box
                // puts them at ±4 and ±3.2 before each is snapped onto the roof below it.
                float exI = allBounds.extents.x * 0.8f;
                float exZ = allBounds.extents.z * 0.8f;
                extras.Add(CreateFixture("GantryBeacon1", SnapTop(center.x - exI, center.z - exZ), gantryMat, 0.30f, NightLightKit.Tint.Beacon, 2f));
                extras.Add(CreateFixture("GantryBeacon2", SnapTop(center.x + exI, center.z - exZ), gantryMat, 0.30f, NightLightKit.Tint.Beacon, 2f));
                extras.Add(CreateFixture("GantryBeacon3", SnapTop(center.x - exI, center.z + exZ), gantryMat, 0.30f, NightLightKit.Tint.Beacon, 2f));
                extras.Add(CreateFixture("GantryBeacon4", SnapTop(center.x + exI, center.z + exZ), gantryMat, 0.30f, NightLightKit.Tint.Beacon, 2f));
            }
            else if (string.Equals(definitionId, "WarFactory", System.StringComparison.OrdinalIgnoreCase))
            {
                // Returns a new material instance tinted with the definition colour, including any
                // faction tint applied before placement. The result is null if no shader was
                // found.
                Material apronMat = GetLanternMaterial(lDef.color);
                float apronHalfX = allBounds.extents.x * 0.75f;
                // Half the measured height, held between 2 and 5; a 12-high factory puts the lamps
                // at 5.
                float apronY = Mathf.Clamp(allBounds.size.y * 0.5f, 2f, 5f);
                extras.Add(CreateFixture("ApronLight1", SnapFront(center.x - apronHalfX, apronY), apronMat, 0.32f, NightLightKit.Tint.BuildingWarm, 2.4f));
                extras.Add(CreateFixture("ApronLight2", SnapFront(center.x + apronHalfX, apronY), apronMat, 0.32f, NightLightKit.Tint.BuildingWarm, 2.4f));
            }
            else if (string.Equals(definitionId, "Barracks", System.StringComparison.OrdinalIgnoreCase))
            {
                Material barracksMat = GetTurbineMaterial();
                // A single lamp at height 1.8 on the front face, above the centre.
                extras.Add(CreateFixture("DoorStatusLight", SnapFront(center.x, 1.8f), barracksMat, 0.25f, NightLightKit.Tint.Turbine, 1.6f));
            }
            else if (string.Equals(definitionId, "Refinery", System.StringComparison.OrdinalIgnoreCase))
            {
                Material refineryMat = GetBeaconMaterial();
                extras.Add(CreateFixture("StackBeacon", TallestTop(), refineryMat, 0.30f, NightLightKit.Tint.Beacon, 2.2f));
            }

            // extraFixtures stays null when the branch added nothing, and every loop over it
            // checks for that.
            if (extras.Count > 0)
            {
                extraFixtures = extras.ToArray();
            }
        }

        /// <summary>
        /// Scans every child MeshRenderer, including inactive ones, for materials whose lowercased
        /// name contains a glow keyword. It turns on their emission and records them for Tick.
        /// Reading renderer.materials gives that renderer its own material instances, so the tint
        /// affects only this building. The array is written back only when one of its materials was
        /// changed.
        /// </summary>
        private void SetupEmissivePieces()
        {
            if (buildingRoot == null)
            {
                return;
            }

            MeshRenderer[] renderers = buildingRoot.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer renderer in renderers)
            {
                // Renderers whose object name contains "beam", in any case, are skipped.
                if (renderer == null || renderer.gameObject.name.ToLowerInvariant().Contains("beam"))
                {
                    continue;
                }

                Material[] materials = renderer.materials;
                bool anyChanged = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material mat = materials[i];
                    if (mat == null)
                    {
                        continue;
                    }

                    string matName = mat.name.ToLowerInvariant();
                    if (matName.Contains("neon") || matName.Contains("glow") || matName.Contains("led") ||
                        matName.Contains("beacon") || matName.Contains("status_light") || matName.Contains("intake_green") ||
                        matName.Contains("taxiway_light") || matName.Contains("holographic") || matName.Contains("catwalk") ||
                        matName.Contains("booth_glass") || matName.Contains("optics_red") || matName.Contains("containment_green"))
                    {
                        // The base colour comes from _BaseColor, else from _Color, else defaults
                        // to cyan.
                        Color baseCol = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : (mat.HasProperty("_Color") ? mat.color : Color.cyan);
                        // Guarantee the driver color is bright: if it's near-black,
                        // replace with a teal glow.
                        if (baseCol.grayscale < 0.15f)
                        {
                            // Near-black base colours are replaced, so a family-less name still
                            // ends up with a visible glow.
                            baseCol = new Color(0.25f, 0.85f, 1.0f);
                        }
                        // Map material name to beacon color family:
                        //   Cyan/Holo  → HDR friendly teal
                        //   Green      → HDR green (status/crystal)
                        //   Red        → HDR beacon red (safety warning)
                        //   Amber/Gold → warm amber beacon
                        Color emitCol = baseCol;
                        // The families are tested in this order and the first match wins. For
                        // example, "beacon_green" lands in green because green is tested before
                        // beacon. A name that matches no family, such as one containing only
                        // "neon", keeps its base colour.
                        if (matName.Contains("cyan") || matName.Contains("holo") || matName.Contains("catwalk"))
                            emitCol = new Color(0.2f, 0.8f, 1.2f);          // friendly teal HDR
                        else if (matName.Contains("green") || matName.Contains("status") || matName.Contains("crystal"))
                            emitCol = new Color(0.2f, 1.2f, 0.4f);           // status green HDR
                        else if (matName.Contains("beacon") || matName.Contains("red") || matName.Contains("optics"))
                            emitCol = new Color(1.2f, 0.15f, 0.15f);         // beacon red HDR
                        else if (matName.Contains("glow") || matName.Contains("spark") || matName.Contains("terminal"))
                            emitCol = new Color(1.2f, 0.85f, 0.25f);         // amber beacon HDR

                        // _EMISSION must be on for _EmissionColor to take effect. The 2.5 factor
                        // lasts only until the first Tick, which switches to 2.8 when lit or 0.6
                        // otherwise.
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", emitCol * 2.5f);

                        if (emissiveEntries == null)
                        {
                            emissiveEntries = new List<EmissiveEntry>();
                        }
                        // The unscaled colour is stored so each Tick's multiplier applies to it
                        // rather than compounding.
                        emissiveEntries.Add(new EmissiveEntry { material = mat, baseEmission = emitCol });
                        anyChanged = true;
                    }
                }

                if (anyChanged)
                {
                    // Assigning the edited array back is what applies the changed instances to the
                    // renderer.
                    renderer.materials = materials;
                }
            }
        }

        /// <summary>
        /// Creates a small sphere at localPos with a camera-facing halo parented to it. Because the
        /// halo's parent is scaled by coreScale, the diameter is divided by coreScale (for example
        /// 2.6 / 0.35 ≈ 7.43) to offset the inherited scale. Mathf.Max keeps a zero scale from
        /// causing a divide by zero.
        /// </summary>
        private GameObject CreateFixture(string name, Vector3 localPos, Material coreMat, float coreScale, NightLightKit.Tint haloTint, float haloDiameter)
        {
            GameObject core = CreateMeshObject(name, localPos, GetSphereMesh(), coreMat, coreScale);
            Transform halo = NightLightKit.CreateHalo(name + "_Halo", core.transform, Vector3.zero, haloDiameter / Mathf.Max(0.01f, coreScale), haloTint);
            halos.Add(halo);
            return core;
        }

        /// <summary>
        /// Cheap unlit ground pools, facade lamps and light cones around the base.
        /// </summary>
        private void SetupSoftBaseLights()
        {
            // The results go into nightSoftParts, which Tick switches as a group. The facade halos
            // go into halos instead.
            List<Transform> parts = new List<Transform>(8);
            Vector3 center = allBounds.center;
            // Small buildings are treated as at least 4 by 4 here.
            float sizeX = Mathf.Max(4f, allBounds.size.x);
            float sizeZ = Mathf.Max(4f, allBounds.size.z);

            // The pool sits slightly forward of the centre and spans 1.9 times the size plus 8; a
            // 10-wide base gives 27.
            parts.Add(NightLightKit.CreateGroundGlow(
                "BaseGroundPool", buildingRoot,
                new Vector3(center.x, 0.08f, center.z + sizeZ * 0.08f),
                sizeX * 1.9f + 8f, sizeZ * 1.9f + 8f, NightLightKit.Tint.BuildingPool));

            // Just over half the measured height, kept within 2.2 to 5.5.
            float lampY = Mathf.Clamp(allBounds.size.y * 0.55f, 2.2f, 5.5f);
            // Bases narrower than 7 get one lamp at the centre. Wider ones get two at ±30% of the
            // width, so a width of 10 centred at 0 gives x = -3 and x = 3.
            float[] lampXs = sizeX < 7f ? new[] { center.x } : new[] { center.x - sizeX * 0.3f, center.x + sizeX * 0.3f };
            List<Vector3> usedTops = new List<Vector3>(2);

            for (int i = 0; i < lampXs.Length; i++)
            {
                // Only pieces at least 1.8 high count here. A lamp with no such piece is skipped.
                if (!TrySnapFront(lampXs[i], lampY, 1.8f, out Vector3 facade))
                {
                    continue;
                }

                bool tooClose = false;
                foreach (Vector3 used in usedTops)
                {
                    // 2.25 is 1.5 squared. A lamp that lands within 1.5 units of one already
                    // placed is dropped, which happens when both clamp onto the same narrow piece.
                    if ((used - facade).sqrMagnitude < 2.25f)
                    {
                        tooClose = true;
                    }
                }

                if (tooClose)
                {
                    continue;
                }

                usedTops.Add(facade);
                // Facade halos hang directly on buildingRoot, so Tick switches them itself instead
                // of relying on a parent fixture.
                halos.Add(NightLightKit.CreateHalo("FacadeLamp_" + i, buildingRoot, facade + new Vector3(0f, 0f, 0.12f), 1.3f, NightLightKit.Tint.BuildingWarm));
                // The cone runs from just below the lamp down to 0.2 above the ground, 2.6 units
                // forward.
                parts.Add(NightLightKit.CreateBeam("FacadeCone_" + i, buildingRoot, facade + new Vector3(0f, -0.1f, 0.1f), new Vector3(facade.x, 0.2f, facade.z + 2.6f), 0.22f, 2.3f, Vector3.right, NightLightKit.Tint.HeadlightBeam));
                parts.Add(NightLightKit.CreateGroundGlow("FacadePool_" + i, buildingRoot, new Vector3(facade.x, 0.1f, facade.z + 2f), 7f, 5.5f, NightLightKit.Tint.BuildingWarm));
            }

            // Always assigned, possibly with only the base pool in it.
            nightSoftParts = parts.ToArray();
        }

        /// <summary>
        /// Rebuilds pieces and allBounds from the building's active, enabled mesh and skinned
        /// renderers, expressed in buildingRoot local space. It keeps only boxes that look like
        /// solid building parts.
        /// </summary>
        private void CollectPieces()
        {
            pieces.Clear();
            // Becomes true once a qualifying renderer has seeded allBounds.
            bool first = false;
            // Only renderers on active objects are returned here, and each must also be enabled to
            // count.
            Renderer[] renderers = buildingRoot.GetComponentsInChildren<Renderer>(false);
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

                // Renderer.bounds is a world-space box. Its eight corners are transformed into
                // root space and re-wrapped, giving a root-local box that contains the renderer
                // even when the root is rotated, though the box can be larger than the mesh.
                Bounds wb = renderer.bounds;
                Vector3 min = wb.min;
                Vector3 max = wb.max;
                corners[0] = new Vector3(min.x, min.y, min.z);
                corners[1] = new Vector3(max.x, min.y, min.z);
                corners[2] = new Vector3(min.x, max.y, min.z);
                corners[3] = new Vector3(max.x, max.y, min.z);
                corners[4] = new Vector3(min.x, min.y, max.z);
                corners[5] = new Vector3(max.x, min.y, max.z);
                corners[6] = new Vector3(min.x, max.y, max.z);
                corners[7] = new Vector3(max.x, max.y, max.z);

                Bounds local = new Bounds(buildingRoot.InverseTransformPoint(corners[0]), Vector3.zero);
                for (int c = 1; c < 8; c++)
                {
                    local.Encapsulate(buildingRoot.InverseTransformPoint(corners[c]));
                }

                // Drops pieces under 0.5 tall or topping out below 0.8, and any wider or deeper
                // than three footprints plus 20. A 6-wide footprint rejects anything wider than
                // 38.
                if (local.size.y < 0.5f || local.max.y < 0.8f ||
                    local.size.x > footprintSize.x * 3f + 20f || local.size.z > footprintSize.z * 3f + 20f)
                {
                    continue; // decals, thin sheeting, oversized static background models
                }

                pieces.Add(local);
                if (!first)
                {
                    allBounds = local;
                    first = true;
                }
                else
                {
                    allBounds.Encapsulate(local);
                }
            }

            // With no qualifying renderer, the footprint becomes a single box standing on the
            // origin, at least 4 by 2.5 by 4, so the snapping methods always have a piece.
            if (!first)
            {
                Vector3 size = new Vector3(Mathf.Max(4f, footprintSize.x), Mathf.Max(2.5f, footprintSize.y), Mathf.Max(4f, footprintSize.z));
                allBounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size);
                pieces.Add(allBounds);
            }
        }

        /// <summary>
        /// Returns a point on top of a piece under (x, z). It prefers the tallest piece whose XZ
        /// rectangle contains the point, and otherwise uses the nearest piece. For pieces A
        /// spanning x 0..4 with top 3 and B spanning x 1..3 with top 5, the point (2, 0) picks B
        /// and gets y = 5.15.
        /// </summary>
        private Vector3 SnapTop(float x, float z)
        {
            int bestHit = -1;
            float bestTop = float.MinValue;
            float bestDist = float.MaxValue;
            int nearest = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                Bounds piece = pieces[i];
                if (x >= piece.min.x && x <= piece.max.x && z >= piece.min.z && z <= piece.max.z
                    && piece.max.y > bestTop)
                {
                    bestTop = piece.max.y;
                    bestHit = i;
                }

                // Squared XZ distance from the point to the piece's rectangle; it is zero when the
                // point lies inside.
                float dx = Mathf.Max(0f, Mathf.Max(piece.min.x - x, x - piece.max.x));
                float dz = Mathf.Max(0f, Mathf.Max(piece.min.z - z, z - piece.max.z));
                float d = dx * dx + dz * dz;
                if (d < bestDist)
                {
                    bestDist = d;
                    nearest = i;
                }
            }

            // A containing piece wins over the nearest one. The point is clamped into the chosen
            // piece and lifted 0.15 above its top.
            Bounds target = pieces[bestHit >= 0 ? bestHit : nearest];
            return new Vector3(Mathf.Clamp(x, target.min.x, target.max.x), target.max.y + 0.15f, Mathf.Clamp(z, target.min.z, target.max.z));
        }

        /// <summary>
        /// Centre of the piece with the highest top, lifted 0.15. When tops tie, the earliest piece
        /// is kept.
        /// </summary>
        private Vector3 TallestTop()
        {
            int best = 0;
            for (int i = 1; i < pieces.Count; i++)
            {
                if (pieces[i].max.y > pieces[best].max.y)
                {
                    best = i;
                }
            }

            Bounds piece = pieces[best];
            return new Vector3(piece.center.x, piece.max.y + 0.15f, piece.center.z);
        }

        /// <summary>
        /// When no piece is at least 0.8 high and 0.6 wide, this falls back to the roof at the
        /// front edge of allBounds.
        /// </summary>
        private Vector3 SnapFront(float x, float y)
        {
            return TrySnapFront(x, y, 0.8f, out Vector3 point) ? point : SnapTop(x, allBounds.max.z);
        }

        /// <summary>
        /// Finds a point on the front (+z) face of a piece at about (x, y). Pieces lower than
        /// minHeight or narrower than 0.6 are ignored. It returns false only when no piece passes
        /// those filters.
        /// </summary>
        private bool TrySnapFront(float x, float y, float minHeight, out Vector3 point)
        {
            int best = -1;
            float bestFront = float.MinValue;
            int near = -1;
            float nearDist = float.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                Bounds piece = pieces[i];
                if (piece.max.y < minHeight || piece.size.x < 0.6f)
                {
                    continue;
                }

                // Among the pieces spanning x, the one reaching furthest toward +z is taken as the
                // front face.
                if (x >= piece.min.x && x <= piece.max.x)
                {
                    if (piece.max.z > bestFront)
                    {
                        bestFront = piece.max.z;
                        best = i;
                    }
                }
                else
                {
                    // Pieces that do not span x are ranked by the gap to their nearer edge, and
                    // are used only if no piece spans x.
                    float gap = Mathf.Min(Mathf.Abs(piece.min.x - x), Mathf.Abs(x - piece.max.x));
                    if (gap < nearDist)
                    {
                        nearDist = gap;
                        near = i;
                    }
                }
            }

            if (best < 0)
            {
                best = near;
            }

            if (best < 0)
            {
                point = Vector3.zero;
                return false;
            }

            Bounds target = pieces[best];
            // x is kept 0.3 inside each side of the chosen piece, which the 0.6 minimum width
            // allows.
            float px = Mathf.Clamp(x, target.min.x + Mathf.Min(0.3f, target.extents.x), target.max.x - Mathf.Min(0.3f, target.extents.x));
            // y is held between min(1.4, top - 0.3) and top - 0.3. With a top of 5, y = 6 becomes
            // 4.7; with a top of 1.5, both limits are 1.2.
            float py = Mathf.Clamp(y, Mathf.Min(1.4f, target.max.y - 0.3f), target.max.y - 0.3f);
            point = new Vector3(px, py, target.max.z + 0.06f); // 6 cm proud of the facade so nothing is buried
            return true;
        }

        /// <summary>
        /// Runs once, on the first lit Tick. It measures the pieces, moves the floodlight above the
        /// measured top, then adds the building-specific and soft fixtures, both of which read
        /// pieces and allBounds. The flag is set first so the call is never repeated.
        /// </summary>
        private void PlaceFixturesOnGeometry()
        {
            fixturesPlaced = true;
            CollectPieces();

            // Flood light now comes from above, down onto the footprint.
            if (floodLight != null)
            {
                // 1.5 above the highest point, centred, and pushed forward by a quarter of the
                // depth.
                floodLight.transform.localPosition = new Vector3(allBounds.center.x, allBounds.max.y + 1.5f, allBounds.center.z + allBounds.extents.z * 0.5f);
            }

            SetupBuildingSpecificLights(pendingDef);
            SetupSoftBaseLights();
            SetAllNightFixturesActive(false); // Tick re-applies the current phase
        }

        /// <summary>
        /// Makes a uniformly scaled child of buildingRoot that draws the given mesh and material,
        /// with shadow casting and receiving both off.
        /// </summary>
        private GameObject CreateMeshObject(string name, Vector3 localPos, Mesh mesh, Material mat, float scale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(buildingRoot, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = new Vector3(scale, scale, scale);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            return go;
        }

        /// <summary>
        /// Borrows the built-in sphere mesh from a throwaway primitive once and caches it
        /// statically for all buildings. The temporary object is destroyed right away.
        /// </summary>
        private static Mesh GetSphereMesh()
        {
            if (sharedSphereMesh != null)
            {
                return sharedSphereMesh;
            }

            GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sharedSphereMesh = temp.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(temp);
            return sharedSphereMesh;
        }

        /// <summary>
        /// These caches are shared by every BuildingLighting instance and marked DontSave. Dispose
        /// never destroys them.
        /// </summary>
        private static Material sharedLanternMat;
        private static Material sharedBeaconMat;
        private static Material sharedTurbineMat;
        private static Mesh sharedSphereMesh;

        /// <summary>
        /// Unlike the other two getters, this returns a new instance on every call, copied from the
        /// cached template and tinted with col. Emission at 1.5 times col is set only when the
        /// shader has _EmissionColor. It returns null when none of the three shaders is found.
        /// </summary>
        private static Material GetLanternMaterial(Color col)
        {
            if (sharedLanternMat == null)
            {
                // Tries the URP unlit shader first, then two built-in fallbacks.
                Shader urpUnlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (urpUnlitShader != null)
                {
                    sharedLanternMat = new Material(urpUnlitShader);
                    sharedLanternMat.name = "BuildingLanternShared";
                    sharedLanternMat.hideFlags = HideFlags.DontSave;
                }
            }

            if (sharedLanternMat != null)
            {
                Material instance = new Material(sharedLanternMat);
                instance.name = "BuildingLanternInstance";
                instance.SetColor("_BaseColor", col);
                if (instance.HasProperty("_Color"))
                {
                    instance.SetColor("_Color", col);
                }
                if (instance.HasProperty("_EmissionColor"))
                {
                    instance.EnableKeyword("_EMISSION");
                    instance.SetColor("_EmissionColor", col * 1.5f);
                }
                instance.hideFlags = HideFlags.DontSave;
                return instance;
            }

            return null;
        }

        /// <summary>
        /// Returns one red material shared by all beacons in every building, or null if no shader
        /// is found.
        /// </summary>
        private static Material GetBeaconMaterial()
        {
            if (sharedBeaconMat == null)
            {
                Shader urpUnlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (urpUnlitShader != null)
                {
                    sharedBeaconMat = new Material(urpUnlitShader);
                    sharedBeaconMat.name = "BuildingBeaconShared";
                    sharedBeaconMat.SetColor("_BaseColor", new Color(1f, 0.14f, 0.14f, 1f));
                    if (sharedBeaconMat.HasProperty("_Color"))
                    {
                        sharedBeaconMat.color = new Color(1f, 0.14f, 0.14f, 1f);
                    }
                    sharedBeaconMat.hideFlags = HideFlags.DontSave;
                }
            }
            return sharedBeaconMat;
        }

        /// <summary>
        /// Returns one green material shared by the turbine and barracks lamps. Its 1.8 green
        /// channel is above the usual 0 to 1 range.
        /// </summary>
        private static Material GetTurbineMaterial()
        {
            if (sharedTurbineMat == null)
            {
                Shader urpUnlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (urpUnlitShader != null)
                {
                    sharedTurbineMat = new Material(urpUnlitShader);
                    sharedTurbineMat.name = "BuildingTurbineShared";
                    sharedTurbineMat.SetColor("_BaseColor", new Color(0.25f, 1.8f, 0.7f, 1f));
                    if (sharedTurbineMat.HasProperty("_Color"))
                    {
                        sharedTurbineMat.color = new Color(0.25f, 1.8f, 0.7f, 1f);
                    }
                    sharedTurbineMat.hideFlags = HideFlags.DontSave;
                }
            }
            return sharedTurbineMat;
        }

        /// <summary>Tints the floodlight slightly toward the faction's night colour.</summary>
        public void SetFaction(Faction faction)
        {
            // Moves 35% of the way from the base colour to the faction's night colour. Storing the
            // result in pendingDef means fixtures placed afterwards, such as the WarFactory apron
            // lamps, pick up the tint. Fixtures already placed keep their colour.
            Color tinted = Color.Lerp(floodBaseColor, BuildingDressing.NightColorFor(faction), 0.35f);
            pendingDef.color = tinted;
            if (floodLight != null)
            {
                floodLight.color = tinted;
            }
        }

        /// <summary>
        /// Drives all per-frame state. The now value sets the blink phase and dt runs the
        /// completion fade.
        /// </summary>
        public void Tick(bool isBuilt, bool isAlive, float now, float dt)
        {
            if (buildingRoot == null)
            {
                return;
            }

            // Only a false-to-true edge starts the flash, so a building that stays built does not
            // restart it.
            if (!wasBuilt && isBuilt)
            {
                completionLightTimer = 0.7f;
            }

            wasBuilt = isBuilt;
            if (completionLightTimer > 0f)
            {
                completionLightTimer -= dt;
                if (completionLight != null)
                {
                    completionLight.enabled = true;
                    // Fades linearly from 2.5 to 0 over 0.7 s. With dt = 0.1, the first frame
                    // leaves 0.6 s and an intensity of about 2.14.
                    completionLight.intensity = Mathf.Clamp01(completionLightTimer / 0.7f) * 2.5f;
                }
            }
            else if (completionLight != null && completionLight.enabled)
            {
                completionLight.enabled = false;
            }

            // Lighting needs all three conditions; a destroyed building or one still under
            // construction stays dark at night.
            bool lit = isAlive && isBuilt && EnvironmentController.IsNight;
            if (lit && !fixturesPlaced)
            {
                // Placement is deferred to the first lit frame, so the renderers measured are
                // those enabled at that moment. A building that never reaches a lit frame never
                // builds these fixtures.
                PlaceFixturesOnGeometry();
            }

            if (floodLight != null && floodLight.enabled != lit)
            {
                floodLight.enabled = lit;
            }

            if (floodLight != null && lit)
            {
                // The fade is applied every lit frame, so changes to NightLightKit.Fade show up
                // immediately.
                floodLight.intensity = floodBaseIntensity * NightLightKit.Fade;
            }

            if (lanternSphereGo != null && lanternSphereGo.activeSelf != lit)
            {
                lanternSphereGo.SetActive(lit);
            }

            // Called every frame; null arrays, such as a building without sky beams, do nothing.
            SetPartsActive(skyBeamPlanes, lit);
            SetPartsActive(nightSoftParts, lit);

            if (lit)
            {
                // Halos face the camera so they read as glowing light from any angle.
                Camera cam = NightLightKit.Cam;
                for (int i = 0; i < halos.Count; i++)
                {
                    Transform halo = halos[i];
                    // Only halos active in the hierarchy are turned, so halos on hidden cores or
                    // ones still switched off are skipped.
                    if (halo != null && halo.gameObject.activeInHierarchy)
                    {
                        NightLightKit.FaceCamera(halo, cam);
                    }
                }
            }

            // Halos parented directly to the building follow the night state.
            for (int i = 0; i < halos.Count; i++)
            {
                Transform halo = halos[i];
                // Fixture halos are children of their core and follow its active state instead of
                // being switched here.
                if (halo != null && halo.parent == buildingRoot)
                {
                    NightLightKit.SetActive(halo, lit);
                }
            }

            // Crane beacon blinks while lit.
            if (craneBeacon != null)
            {
                // Toggles every 0.4 s: now = 1.0 gives floor(2.5) = 2, so the beacon is on; now =
                // 1.3 gives 3, so it is off. It stays off whenever the building is not lit.
                bool blinkOn = lit && Mathf.FloorToInt(now * 2.5f) % 2 == 0;
                if (craneBeacon.activeSelf != blinkOn)
                {
                    craneBeacon.SetActive(blinkOn);
                }
            }

            if (extraFixtures != null)
            {
                for (int i = 0; i < extraFixtures.Length; i++)
                {
                    if (extraFixtures[i] != null && extraFixtures[i].activeSelf != lit)
                    {
                        extraFixtures[i].SetActive(lit);
                    }
                }
            }

            if (emissiveEntries != null)
            {
                // Emission stays at 0.6 of the base even by day, so the trim never goes fully
                // dark.
                float emitMul = lit ? 2.8f : 0.6f;
                for (int i = 0; i < emissiveEntries.Count; i++)
                {
                    EmissiveEntry entry = emissiveEntries[i];
                    if (entry.material != null)
                    {
                        entry.material.SetColor("_EmissionColor", entry.baseEmission * emitMul);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores a null array, so callers need not check for it.
        /// </summary>
        private static void SetPartsActive(Transform[] parts, bool on)
        {
            if (parts == null)
            {
                return;
            }

            for (int i = 0; i < parts.Length; i++)
            {
                NightLightKit.SetActive(parts[i], on);
            }
        }

        /// <summary>
        /// Forces every night fixture into one state, without the blink. It is used after creation
        /// and after placement so Tick starts from a known off state. The completion light is not
        /// touched here.
        /// </summary>
        private void SetAllNightFixturesActive(bool active)
        {
            if (floodLight != null)
            {
                floodLight.enabled = active;
            }

            if (lanternSphereGo != null)
            {
                lanternSphereGo.SetActive(active);
            }

            SetPartsActive(skyBeamPlanes, active);
            SetPartsActive(nightSoftParts, active);

            for (int i = 0; i < halos.Count; i++)
            {
                if (halos[i] != null && halos[i].parent == buildingRoot)
                {
                    NightLightKit.SetActive(halos[i], active);
                }
            }

            if (craneBeacon != null)
            {
                craneBeacon.SetActive(active);
            }

            if (extraFixtures != null)
            {
                for (int i = 0; i < extraFixtures.Length; i++)
                {
                    if (extraFixtures[i] != null)
                    {
                        extraFixtures[i].SetActive(active);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys everything this instance created. Fixture halos go with their core objects, so
        /// only the root-parented halos are destroyed one by one. The emissive materials are this
        /// building's per-renderer instances; the static shared materials and sphere mesh are left
        /// alone.
        /// </summary>
        public void Dispose()
        {
            if (floodLight != null)
            {
                Object.Destroy(floodLight.gameObject);
            }

            if (lanternSphereGo != null)
            {
                Object.Destroy(lanternSphereGo);
            }

            if (skyBeamPlanes != null)
            {
                for (int i = 0; i < skyBeamPlanes.Length; i++)
                {
                    NightLightKit.Destroy(skyBeamPlanes[i]);
                }
            }

            if (nightSoftParts != null)
            {
                for (int i = 0; i < nightSoftParts.Length; i++)
                {
                    NightLightKit.Destroy(nightSoftParts[i]);
                }
            }

            for (int i = 0; i < halos.Count; i++)
            {
                if (halos[i] != null && halos[i].parent == buildingRoot)
                {
                    NightLightKit.Destroy(halos[i]);
                }
            }

            // Cleared so the list keeps no destroyed halos.
            halos.Clear();

            if (craneBeacon != null)
            {
                Object.Destroy(craneBeacon);
            }

            if (extraFixtures != null)
            {
                for (int i = 0; i < extraFixtures.Length; i++)
                {
                    if (extraFixtures[i] != null)
                    {
                        Object.Destroy(extraFixtures[i]);
                    }
                }
            }

            if (completionLight != null)
            {
                Object.Destroy(completionLight.gameObject);
            }

            if (emissiveEntries != null)
            {
                for (int i = 0; i < emissiveEntries.Count; i++)
                {
                    if (emissiveEntries[i].material != null)
                    {
                        Object.Destroy(emissiveEntries[i].material);
                    }
                }
                // Cleared so a later Tick finds no destroyed materials to update.
                emissiveEntries.Clear();
            }
        }
    }
}
