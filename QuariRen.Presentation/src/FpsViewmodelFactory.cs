/*
 * Builds a first-person weapon model for a unit id, parents it to the camera and returns an
 * FpsViewmodel holding the muzzle point, its flash light and quad, and the flashlight light and
 * lens renderer. Build first runs EnsureMaterials to make the shared materials, then picks one of
 * five builders from the id, testing vehicles first. Each builder places its parts through
 * CreatePart and sets vm.Muzzle before AttachMuzzleFlash, which hangs the flash off that point.
 * Every material goes through Own so that Dispose can destroy them all, while the built
 * GameObjects are left to their owner. TracerMaterial lazily makes one extra material whose colour
 * follows the last profile it was given.
 */
using System.Collections.Generic;
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Creates first-person weapon viewmodels from primitive geometry. Every part is created
    /// as a primitive, its Collider is stripped before it is parented under the viewmodel root,
    /// and it is given one of the factory's owned materials, so no part steals the player's raycast.
    /// </summary>
    public sealed class FpsViewmodelFactory : System.IDisposable
    {
        /// <summary>
        /// Made once by EnsureMaterials and shared by every viewmodel this factory builds;
        /// sleeveMat also serves as the marker that the set exists.
        /// </summary>
        private Material sleeveMat;
        private Material gloveMat;
        private Material gunMat;
        private Material barrelMat;
        private Material sightMat;
        private Material flashlightMat;
        private Material launcherMat;
        private Material flashSparksMat;
        /// <summary>
        /// Made lazily by TracerMaterial, separately from the rest, so it can exist before any
        /// Build or without one.
        /// </summary>
        private Material tracerMat;
        /// <summary>
        /// Every material made through Own, in creation order; Dispose destroys exactly these.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();

        /// <summary>
        /// Set in EnsureMaterials and shared by every lens renderer built, so a change to its
        /// colour shows on all lenses at once.
        /// </summary>
        public Material FlashlightLensMaterial { get; private set; }

        /// <summary>
        /// A registered id takes its category from UnitDefinitions even if its name looks like a
        /// vehicle; only unregistered ids fall back to the name test. In that fallback any id
        /// containing Tank counts (an unregistered LightTank is a vehicle), while the other seven
        /// names must match whole, ignoring case.
        /// </summary>
        public static bool IsVehicleCategory(string definitionId)
        {
            // Null or empty ids are never vehicles, which also keeps IndexOf off a null string.
            if (string.IsNullOrEmpty(definitionId)) return false;

            // A registered id whose definition is null is handled like an unregistered one and
            // falls through to the name test.
            if (UnitDefinitions.TryGet(definitionId, out UnitDefinition definition) && definition != null)
                return definition.Category == UnitCategory.Vehicle;

            return definitionId.IndexOf("Tank", System.StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(definitionId, "Humvee", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "APC", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "Artillery", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "Harvester", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "AntiAir", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "SupplyTruck", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "MCV", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Local position of the viewmodel root under the camera, with z as the distance ahead. The
        /// vehicle test runs first, so a vehicle id never reaches the name checks; anything
        /// unmatched, null included, sits at the lower right.
        /// </summary>
        public static Vector3 DefaultOffset(string definitionId)
        {
            if (IsVehicleCategory(definitionId))
                return new Vector3(0f, -0.42f, 0.65f);

            if (string.Equals(definitionId, "RocketSoldier", System.StringComparison.OrdinalIgnoreCase))
                return new Vector3(0.18f, -0.12f, 0.38f);

            if (string.Equals(definitionId, "AttackDog", System.StringComparison.OrdinalIgnoreCase))
                return new Vector3(0f, -0.25f, 0.35f);

            return new Vector3(0.2f, -0.22f, 0.42f);
        }

        public FpsViewmodel Build(Transform cameraTransform, string definitionId)
        {
            // Must run before any builder, because the parts read the material fields and would
            // otherwise get null; after Dispose it makes a fresh set.
            EnsureMaterials();

            // A null id becomes empty, which gives the root name [FpsViewmodel_], the default
            // offset and the assault rifle.
            string id = definitionId ?? string.Empty;
            FpsViewmodel viewmodel = new FpsViewmodel
            {
                Root = new GameObject("[FpsViewmodel_" + id + "]")
            };
            // With worldPositionStays false, the offset set next is relative to the camera, so the
            // model follows every camera move and turn.
            viewmodel.Root.transform.SetParent(cameraTransform, false);
            viewmodel.Root.transform.localPosition = DefaultOffset(id);
            viewmodel.Root.transform.localRotation = Quaternion.identity;

            // The names are compared as given, with no prefix stripped, so F2_Sniper falls through
            // to the assault rifle unless it counts as a vehicle.
            if (IsVehicleCategory(id))
                BuildVehicleTurret(viewmodel);
            else if (string.Equals(id, "RocketSoldier", System.StringComparison.OrdinalIgnoreCase))
                BuildRocketLauncher(viewmodel);
            else if (string.Equals(id, "Sniper", System.StringComparison.OrdinalIgnoreCase))
                BuildSniper(viewmodel);
            else if (string.Equals(id, "AttackDog", System.StringComparison.OrdinalIgnoreCase))
                BuildDogPaws(viewmodel);
            else
                BuildAssaultRifle(viewmodel);

            return viewmodel;
        }

        public Material TracerMaterial(WeaponType weapon)
        {
            // With no unit id, only the weapon type decides, so Bullets always gets the rifle
            // tracer here and never the vehicle one.
            return TracerMaterial(FpsWeaponProfiles.For(null, weapon));
        }

        public Material TracerMaterial(FpsWeaponProfile profile)
        {
            // One tracer material serves every call; making it only once keeps Own from adding a
            // new entry on each shot.
            if (tracerMat == null)
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Unlit/Color")
                    ?? Shader.Find("Sprites/Default");
                tracerMat = Own(new Material(shader) { name = "FpsTracer (owned)" });
            }
            // The colour is rewritten on every call, so every renderer using this material shows
            // the latest profile's colour: asking for Cannon after Sniper turns cyan tracers to
            // the shell colour.
            tracerMat.color = profile.TracerColor;
            return tracerMat;
        }

        public void Dispose()
        {
            // Only materials are destroyed; viewmodels built earlier stay alive for their owner to
            // destroy and still reference these destroyed materials.
            for (int i = 0; i < owned.Count; i++)
                SafeDestroy(owned[i]);

            owned.Clear();
            // Nulling sleeveMat makes the next Build run EnsureMaterials again, and nulling
            // tracerMat makes TracerMaterial create a new one, so the factory stays usable after
            // Dispose.
            sleeveMat = gloveMat = gunMat = barrelMat = sightMat = flashlightMat = launcherMat = flashSparksMat = tracerMat = null;
            FlashlightLensMaterial = null;
        }

        // ---------------- materials ----------------

        private void EnsureMaterials()
        {
            // sleeveMat stands for the whole lit set, which is always made together; tracerMat is
            // not part of this check.
            if (sleeveMat != null) return;

            // Tries URP shaders first, then built-in ones, and takes the first that Shader.Find
            // returns.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                ?? Shader.Find("Standard")
                ?? Shader.Find("Unlit/Color");

            sleeveMat = Own(new Material(shader) { color = new Color(0.24f, 0.28f, 0.22f, 1f) });
            gloveMat = Own(new Material(shader) { color = new Color(0.12f, 0.13f, 0.15f, 1f) });
            gunMat = Own(new Material(shader) { color = new Color(0.18f, 0.20f, 0.22f, 1f) });
            barrelMat = Own(new Material(shader) { color = new Color(0.10f, 0.11f, 0.12f, 1f) });
            sightMat = Own(new Material(shader) { color = new Color(0.2f, 0.95f, 0.3f, 1f) });
            flashlightMat = Own(new Material(shader) { color = new Color(0.14f, 0.15f, 0.16f, 1f) });
            launcherMat = Own(new Material(shader) { color = new Color(0.22f, 0.27f, 0.18f, 1f) });
            FlashlightLensMaterial = Own(new Material(shader) { color = new Color(0.2f, 0.22f, 0.25f, 1f) });

            // The spark quad uses an unlit shader, so its colour shows at full strength whatever
            // the scene lighting.
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
            flashSparksMat = Own(new Material(unlit) { color = new Color(1f, 0.88f, 0.45f, 1f) });
        }

        private Material Own(Material m)
        {
            // DontSave keeps the material out of saved scenes and out of Unity's unused-asset
            // unloading, so it lives until Dispose destroys it.
            m.hideFlags = HideFlags.DontSave;
            owned.Add(m);
            return m;
        }

        // ---------------- weapon builders ----------------

        private void BuildAssaultRifle(FpsViewmodel vm)
        {
            // Positions are in the root's space. The first four parts are the two arms in sleeve
            // and glove materials, and the rest make up the gun.
            Transform root = vm.Root.transform;

            CreateBoxPart(root, new Vector3(0.04f, -0.16f, 0.08f), Quaternion.Euler(25f, -12f, 0f), new Vector3(0.075f, 0.075f, 0.24f), sleeveMat);
            CreateBoxPart(root, new Vector3(0.005f, -0.06f, 0.18f), Quaternion.Euler(15f, -5f, 0f), new Vector3(0.065f, 0.065f, 0.09f), gloveMat);

            CreateBoxPart(root, new Vector3(-0.16f, -0.18f, 0.22f), Quaternion.Euler(30f, 32f, -15f), new Vector3(0.07f, 0.07f, 0.22f), sleeveMat);
            CreateBoxPart(root, new Vector3(-0.04f, -0.04f, 0.32f), Quaternion.Euler(10f, 20f, -10f), new Vector3(0.06f, 0.055f, 0.08f), gloveMat);

            CreateBoxPart(root, new Vector3(0f, 0f, 0.18f), Quaternion.identity, new Vector3(0.055f, 0.08f, 0.28f), gunMat);
            CreateBoxPart(root, new Vector3(0f, -0.075f, 0.12f), Quaternion.Euler(-25f, 0f, 0f), new Vector3(0.04f, 0.09f, 0.045f), gunMat);
            CreateBoxPart(root, new Vector3(0f, -0.095f, 0.24f), Quaternion.Euler(15f, 0f, 0f), new Vector3(0.038f, 0.12f, 0.055f), barrelMat);
            CreateBoxPart(root, new Vector3(0f, 0.005f, 0.35f), Quaternion.identity, new Vector3(0.05f, 0.065f, 0.16f), gunMat);

            // Unity's cylinder is two units tall along its y axis, and a 90 degree turn about x
            // lays it along z. A y scale of 0.11 therefore gives a 0.22 barrel spanning z 0.35 to
            // 0.57, and the 0.025 piece at 0.58 spans 0.555 to 0.605.
            CreateCylinderPart(root, new Vector3(0f, 0.015f, 0.46f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.026f, 0.11f, 0.026f), barrelMat);
            CreateCylinderPart(root, new Vector3(0f, 0.015f, 0.58f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.032f, 0.025f, 0.032f), barrelMat);

            CreateBoxPart(root, new Vector3(0f, 0.052f, 0.42f), Quaternion.identity, new Vector3(0.008f, 0.014f, 0.012f), sightMat);

            // The muzzle point sits just ahead of the last barrel piece. It must be assigned
            // before AttachMuzzleFlash, which parents the flash to vm.Muzzle.
            vm.Muzzle = CreateMuzzle(root, new Vector3(0f, 0.015f, 0.62f));
            AttachMuzzleFlash(vm, 1f);
            AttachFlashlight(vm, new Vector3(-0.045f, 0.015f, 0.32f), flashlightMat);
        }

        private void BuildRocketLauncher(FpsViewmodel vm)
        {
            Transform root = vm.Root.transform;

            CreateBoxPart(root, new Vector3(-0.06f, -0.16f, 0.18f), Quaternion.Euler(20f, 15f, 0f), new Vector3(0.08f, 0.08f, 0.24f), sleeveMat);
            CreateBoxPart(root, new Vector3(-0.03f, -0.06f, 0.28f), Quaternion.identity, new Vector3(0.07f, 0.07f, 0.09f), gloveMat);
            CreateBoxPart(root, new Vector3(-0.16f, -0.18f, 0.3f), Quaternion.Euler(25f, 35f, -10f), new Vector3(0.07f, 0.07f, 0.22f), sleeveMat);
            CreateBoxPart(root, new Vector3(-0.02f, -0.05f, 0.44f), Quaternion.identity, new Vector3(0.065f, 0.06f, 0.08f), gloveMat);

            // The tube is 0.96 long (a y scale of 0.48 on a two-unit cylinder), so centred at 0.3
            // it runs from -0.18, where the wider rear cap sits, to 0.78, just short of the muzzle
            // at 0.80.
            CreateCylinderPart(root, new Vector3(0f, 0.04f, 0.3f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.11f, 0.48f, 0.11f), launcherMat);
            CreateCylinderPart(root, new Vector3(0f, 0.04f, -0.18f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.14f, 0.06f, 0.14f), barrelMat);
            CreateBoxPart(root, new Vector3(-0.07f, 0.09f, 0.35f), Quaternion.identity, new Vector3(0.05f, 0.06f, 0.12f), barrelMat);
            CreateBoxPart(root, new Vector3(-0.07f, 0.09f, 0.42f), Quaternion.identity, new Vector3(0.02f, 0.02f, 0.01f), sightMat);

            vm.Muzzle = CreateMuzzle(root, new Vector3(0f, 0.04f, 0.80f));
            // A scale of 1.8 gives the flash light a range of 25.2 and an intensity of 8.1, and
            // makes the spark quad 0.63 across.
            AttachMuzzleFlash(vm, 1.8f);
            // Here the flashlight body uses barrelMat instead of flashlightMat.
            AttachFlashlight(vm, new Vector3(-0.08f, -0.02f, 0.45f), barrelMat);
        }

        private void BuildSniper(FpsViewmodel vm)
        {
            Transform root = vm.Root.transform;

            CreateBoxPart(root, new Vector3(0.04f, -0.16f, 0.06f), Quaternion.Euler(22f, -10f, 0f), new Vector3(0.075f, 0.075f, 0.24f), sleeveMat);
            CreateBoxPart(root, new Vector3(0.005f, -0.06f, 0.16f), Quaternion.identity, new Vector3(0.065f, 0.065f, 0.09f), gloveMat);
            CreateBoxPart(root, new Vector3(-0.16f, -0.18f, 0.26f), Quaternion.Euler(28f, 30f, -12f), new Vector3(0.07f, 0.07f, 0.22f), sleeveMat);
            CreateBoxPart(root, new Vector3(-0.04f, -0.04f, 0.38f), Quaternion.identity, new Vector3(0.06f, 0.055f, 0.08f), gloveMat);

            CreateBoxPart(root, new Vector3(0f, 0f, 0.20f), Quaternion.identity, new Vector3(0.05f, 0.07f, 0.36f), gunMat);
            CreateBoxPart(root, new Vector3(0f, -0.075f, 0.10f), Quaternion.Euler(-25f, 0f, 0f), new Vector3(0.04f, 0.085f, 0.04f), gunMat);

            // The barrel is 0.56 long and spans z 0.30 to 0.86; the box at 0.88 caps it, and the
            // muzzle at 0.92 sits just in front.
            CreateCylinderPart(root, new Vector3(0f, 0.015f, 0.58f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.022f, 0.28f, 0.022f), barrelMat);
            CreateBoxPart(root, new Vector3(0f, 0.015f, 0.88f), Quaternion.identity, new Vector3(0.035f, 0.025f, 0.06f), barrelMat);

            // A 0.28-long tube above the body, spanning z 0.08 to 0.36, with a green ring in
            // sightMat overlapping its front end.
            CreateCylinderPart(root, new Vector3(0f, 0.075f, 0.22f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.045f, 0.14f, 0.045f), barrelMat);
            CreateCylinderPart(root, new Vector3(0f, 0.075f, 0.37f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.052f, 0.04f, 0.052f), sightMat);

            vm.Muzzle = CreateMuzzle(root, new Vector3(0f, 0.015f, 0.92f));
            AttachMuzzleFlash(vm, 1.4f);
            AttachFlashlight(vm, new Vector3(-0.045f, 0.015f, 0.40f), flashlightMat);
        }

        private void BuildVehicleTurret(FpsViewmodel vm)
        {
            Transform root = vm.Root.transform;

            // The parts are far larger than the infantry ones, matching the farther, centred
            // vehicle offset; the barrel is 1.2 long, spans z 0.3 to 1.5, and is capped by the box
            // at 1.52.
            CreateBoxPart(root, new Vector3(0f, -0.15f, 0.45f), Quaternion.Euler(-15f, 0f, 0f), new Vector3(1.20f, 0.22f, 0.60f), gunMat);
            CreateCylinderPart(root, new Vector3(0f, 0.02f, 0.90f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.14f, 0.60f, 0.14f), barrelMat);
            CreateBoxPart(root, new Vector3(0f, 0.02f, 1.52f), Quaternion.identity, new Vector3(0.22f, 0.12f, 0.18f), barrelMat);

            vm.Muzzle = CreateMuzzle(root, new Vector3(0f, 0.02f, 1.65f));
            // A scale of 3.5 gives the flash light a range of 49 and an intensity of 15.75, with a
            // quad 1.225 across.
            AttachMuzzleFlash(vm, 3.5f);
            AttachFlashlight(vm, new Vector3(0.25f, -0.05f, 0.7f), barrelMat);
        }

        private void BuildDogPaws(FpsViewmodel vm)
        {
            Transform root = vm.Root.transform;

            CreateBoxPart(root, new Vector3(-0.2f, -0.15f, 0.35f), Quaternion.Euler(15f, 25f, 0f), new Vector3(0.09f, 0.07f, 0.14f), gloveMat);
            CreateBoxPart(root, new Vector3(0.2f, -0.15f, 0.35f), Quaternion.Euler(15f, -25f, 0f), new Vector3(0.09f, 0.07f, 0.14f), gloveMat);

            // Only a muzzle point is made. No flash light, flash quad or flashlight is attached,
            // so this builder leaves those viewmodel fields unassigned.
            vm.Muzzle = CreateMuzzle(root, new Vector3(0f, -0.05f, 0.45f));
        }

        /// <summary>
        /// An empty transform with no renderer or collider, returned as vm.Muzzle and used as the
        /// parent for the flash.
        /// </summary>
        private static Transform CreateMuzzle(Transform root, Vector3 localPosition)
        {
            GameObject go = new GameObject("MuzzlePoint");
            go.transform.SetParent(root, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        /// <summary>
        /// scale multiplies the light range, the intensity and the quad size alike; at 1 that gives
        /// a range of 14, an intensity of 4.5 and a 0.35 quad.
        /// </summary>
        private void AttachMuzzleFlash(FpsViewmodel vm, float scale)
        {
            GameObject lightObject = new GameObject("MuzzleFlashLight");
            lightObject.transform.SetParent(vm.Muzzle, false);
            lightObject.transform.localPosition = Vector3.zero;
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 14f * scale;
            light.intensity = 4.5f * scale;
            light.color = new Color(1f, 0.85f, 0.4f);
            light.shadows = LightShadows.None;
            // Both the light and the quad start switched off, so nothing shows until something
            // enables vm.MuzzleFlashLight and activates vm.MuzzleFlashMesh.
            light.enabled = false;
            vm.MuzzleFlashLight = light;

            GameObject flash = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // CreatePrimitive gives the quad a collider, which is removed here as for every other
            // part.
            SafeDestroy(flash.GetComponent<Collider>());
            flash.transform.SetParent(vm.Muzzle, false);
            // A small forward nudge places the quad just ahead of the muzzle point.
            flash.transform.localPosition = Vector3.forward * 0.02f;
            flash.transform.localScale = Vector3.one * 0.35f * scale;
            flash.GetComponent<Renderer>().sharedMaterial = flashSparksMat;
            flash.SetActive(false);
            vm.MuzzleFlashMesh = flash;
        }

        private void AttachFlashlight(FpsViewmodel vm, Vector3 localMountPos, Material mountMat)
        {
            Transform root = vm.Root.transform;

            // Flashlight body mounted on the weapon.
            GameObject mount = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            SafeDestroy(mount.GetComponent<Collider>());
            mount.transform.SetParent(root, false);
            mount.transform.localPosition = localMountPos;
            mount.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // A y scale of 0.065 makes the body 0.13 long along z, so its front face lies at
            // localMountPos plus 0.065, where the lens goes.
            mount.transform.localScale = new Vector3(0.024f, 0.065f, 0.024f);
            mount.GetComponent<Renderer>().sharedMaterial = mountMat;

            // Lens cap at the front of the body, near the cone origin, so the player can see
            // where the beam comes from.
            GameObject lens = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            SafeDestroy(lens.GetComponent<Collider>());
            lens.transform.SetParent(root, false);
            lens.transform.localPosition = localMountPos + Vector3.forward * 0.065f;
            lens.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // A y scale of 0.004 makes the lens a 0.008-thick disc centred on that front face.
            lens.transform.localScale = new Vector3(0.022f, 0.004f, 0.022f);
            // Stored on the viewmodel; it shares FlashlightLensMaterial with every other lens this
            // factory builds.
            vm.FlashlightLensRenderer = lens.GetComponent<Renderer>();
            vm.FlashlightLensRenderer.sharedMaterial = FlashlightLensMaterial;

            GameObject lightObject = new GameObject("TacticalFlashlight");
            lightObject.transform.SetParent(root, false);
            // The light sits 0.015 in front of the lens, so the cone starts just past the visible
            // disc. With identity rotation, the spot points along the root's forward axis.
            lightObject.transform.localPosition = localMountPos + Vector3.forward * 0.08f;
            lightObject.transform.localRotation = Quaternion.identity;

            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Spot;
            light.range = 65f;
            light.spotAngle = 55f;
            // The beam is at full strength within the 35 degree inner cone and fades out toward
            // the 55 degree edge.
            light.innerSpotAngle = 35f;
            light.color = new Color(0.96f, 0.98f, 1f);
            light.intensity = 4.2f;
            light.shadows = LightShadows.None;
            // Starts switched off, so the beam shows only once something enables
            // vm.FlashlightLight.
            light.enabled = false;
            vm.FlashlightLight = light;
        }

        // ---------------- primitive helpers ----------------

        private static GameObject CreateBoxPart(Transform root, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            // The cube primitive is one unit on each side, so scale is the box's size in root
            // space.
            return CreatePart(PrimitiveType.Cube, root, pos, rot, scale, mat);
        }

        private static GameObject CreateCylinderPart(Transform root, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            return CreatePart(PrimitiveType.Cylinder, root, pos, rot, scale, mat);
        }

        private static GameObject CreatePart(PrimitiveType type, Transform root, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            SafeDestroy(go.GetComponent<Collider>());
            // Parenting with worldPositionStays false before the local values are set keeps pos,
            // rot and scale in the root's space.
            go.transform.SetParent(root, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            // sharedMaterial assigns the factory's own material without a per-renderer copy, so
            // every part stays tied to materials that Dispose destroys.
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        internal static void SafeDestroy(Object obj)
        {
            // Unity's overloaded null test also catches objects that were already destroyed, so a
            // second call on the same object does nothing.
            if (obj == null) return;
            // Destroy is deferred to the end of the frame and is meant for play mode, so
            // DestroyImmediate is used outside play; in play mode a stripped collider therefore
            // lingers until that frame ends.
            if (Application.isPlaying) Object.Destroy(obj);
            else Object.DestroyImmediate(obj);
        }
    }
}
