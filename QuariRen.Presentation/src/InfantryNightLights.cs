/*
 * Builds billboard glints, a flashlight and a friendly ground glow as children of a unit's
 * transform, and switches them with night and alive state. The constructor creates every piece
 * once and leaves them all hidden. Tick is meant to run every frame: it changes visibility only
 * when the wanted state differs from the cached flags, and while lit it turns the glints and lens
 * toward the camera. Dispose destroys the pieces it created.
 */
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class InfantryNightLights
    {
        private readonly Transform rootTransform;
        private readonly string definitionId;
        private readonly Vector3 footprintSize;
        private Transform glintLeft, glintRight;        // NVG or dog-eye glints
        private Transform flashLens, flashHaze, flashPool; // flashlight lens, beam and ground pool
        private Transform friendlyGlow;                  // friendly-only ground fill
        /// <summary>
        /// Cached visibility, so Tick calls SetLightsEnabled only on a change; false matches the
        /// hidden state CreateLights ends in.
        /// </summary>
        private bool lightsActive;
        private bool friendlyActive;

        public InfantryNightLights(Transform root, string defId, Vector3 size)
        {
            rootTransform = root;
            // A null id becomes empty, so the dog check in CreateLights sees a plain non-match.
            definitionId = defId ?? "";
            footprintSize = size;
            // With no root nothing is created, and every light field stays null.
            if (rootTransform != null) { CreateLights(); }
        }

        private void CreateLights()
        {
            bool isDog = string.Equals(definitionId, "AttackDog", System.StringComparison.OrdinalIgnoreCase);
            // Example: footprint height 2.4 gives noseY 2.4 and, below, eyeY 2.28; height 1.0
            // gives noseY 1.8, and eyeY clamps up to 2.05.
            float noseY = Mathf.Max(1.8f, footprintSize.y);
            float noseZ = footprintSize.z * 0.35f;

            // Dogs get only low eye glints, set ahead of the body at -noseZ - 0.25; their
            // flashlight fields stay null.
            if (isDog)
            {
                glintLeft = NightLightKit.CreateHalo("DogEye_L", rootTransform, new Vector3(-0.15f, 0.55f, -noseZ - 0.25f), 0.30f, NightLightKit.Tint.DogEye);
                glintRight = NightLightKit.CreateHalo("DogEye_R", rootTransform, new Vector3( 0.15f, 0.55f, -noseZ - 0.25f), 0.30f, NightLightKit.Tint.DogEye);
            }
            else
            {
                float eyeY = Mathf.Max(2.05f, noseY * 0.95f);
                glintLeft = NightLightKit.CreateHalo("NVG_L", rootTransform, new Vector3(-0.12f, eyeY, -0.28f), 0.34f, NightLightKit.Tint.NvgGlint);
                glintRight = NightLightKit.CreateHalo("NVG_R", rootTransform, new Vector3( 0.12f, eyeY, -0.28f), 0.34f, NightLightKit.Tint.NvgGlint);

                float flashY = eyeY;
                flashLens = NightLightKit.CreateHalo("FlashlightLens", rootTransform, new Vector3(0f, flashY, -0.3f), 0.30f, NightLightKit.Tint.Flashlight);
                // The beam runs from the lens down to the ground about 5.25 units out along -Z,
                // where flashPool is centred.
                flashHaze = NightLightKit.CreateBeam("FlashlightHaze", rootTransform, new Vector3(0f, flashY, -0.3f), new Vector3(0f, 0.25f, -5.25f), 0.06f, 1.2f, Vector3.right, NightLightKit.Tint.FlashlightBeam);
                flashPool = NightLightKit.CreateGroundGlow("FlashlightSpot", rootTransform, new Vector3(0f, 0.12f, -5.25f), 2.6f, 3.4f, NightLightKit.Tint.Flashlight);
            }

            // The fill scales with footprint width but never drops below 3.2: width 0.5 gives 3.2,
            // width 1.0 gives 4.5.
            float diameter = Mathf.Max(3.2f, footprintSize.x * 4.5f);
            friendlyGlow = NightLightKit.CreateGroundGlow("FriendlyGroundFill", rootTransform, new Vector3(0f, 0.05f, 0f), diameter, diameter, NightLightKit.Tint.FriendlyGlow);

            // Everything starts hidden; friendlyGlow is switched on its own because
            // SetLightsEnabled does not cover it.
            SetLightsEnabled(false);
            NightLightKit.SetActive(friendlyGlow, false);
        }

        public void Tick(bool isAlive) { Tick(isAlive, false); }

        public void Tick(bool isAlive, bool isFriendly)
        {
            // Lights show only for a living unit at night.
            bool shouldBeActive = isAlive && EnvironmentController.IsNight;
            if (shouldBeActive != lightsActive) { SetLightsEnabled(shouldBeActive); }

            // The friendly fill also needs isFriendly, so it can never stay on after the other
            // lights go off.
            bool glowWanted = shouldBeActive && isFriendly;
            if (glowWanted != friendlyActive)
            {
                friendlyActive = glowWanted;
                NightLightKit.SetActive(friendlyGlow, glowWanted);
            }

            // Camera facing is skipped while the lights are hidden.
            if (!shouldBeActive) { return; }
            Camera cam = NightLightKit.Cam;
            NightLightKit.FaceCamera(glintLeft, cam);
            NightLightKit.FaceCamera(glintRight, cam);
            NightLightKit.FaceCamera(flashLens, cam);
        }

        private void SetLightsEnabled(bool enabled)
        {
            lightsActive = enabled;
            NightLightKit.SetActive(glintLeft, enabled);
            NightLightKit.SetActive(glintRight, enabled);
            NightLightKit.SetActive(flashLens, enabled);
            NightLightKit.SetActive(flashHaze, enabled);
            NightLightKit.SetActive(flashPool, enabled);
        }

        public void Dispose()
        {
            NightLightKit.Destroy(glintLeft);
            NightLightKit.Destroy(glintRight);
            NightLightKit.Destroy(flashLens);
            NightLightKit.Destroy(flashHaze);
            NightLightKit.Destroy(flashPool);
            NightLightKit.Destroy(friendlyGlow);
        }
    }
}
