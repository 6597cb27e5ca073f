using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class VehicleEffects
    {
        private readonly Transform rootTransform;

        // Bounce & wiggle state
        private float phase;
        private float weight;
        private float pitch;
        private float roll;
        private float recoilDist;
        private float recoilPitch;
        private float lastSpeed;
        private float lastYaw;
        private bool hasLastYaw;

        private float bounceY;
        private float rollWiggle;
        private float pitchWiggle;

        // Particles
        private ParticleSystem leftDust;
        private ParticleSystem rightDust;
        private ParticleSystem damageSmoke;

        // Tactical track marks — faded, low-opacity tread ribbons for the tracked
        // platforms (Medium Tank, Heavy Tank, Anti-Air, APC). Wheeled, light and
        // skimming units leave no persistent scar.
        private TrailRenderer leftTrack;
        private TrailRenderer rightTrack;

        // Tactical night lighting: forward-facing lens halos, dim taillights,
        // road pools and the player's friendly ground fill. The enemy team
        // carries no friendly glow.
        // The ground anchor rotates in yaw only (AlignGround) to carry the
        // road pools and the friendly fill with the chassis into turns.
        private Transform[] lensHalos;       // camera-facing halos (head lenses + tail lamps)
        private Transform[] nightParts;      // beams + headlight road pools
        private Transform friendlyGlow;      // wide flat fill (player-team vehicles only)
        private Transform groundAnchor;      // yaw-only parent of the road pools and the friendly fill
        private bool headlightsActive;       // current on/off state (cached: toggled only on change)
        private bool friendlyGlowActive;

        private static Material particleMat;

        /// <summary>
        /// Recoil reaches the pitch through targetPitch, so this value includes both the recoil
        /// kick and the driving wiggle.
        /// </summary>
        public float CurrentPitch => pitch + pitchWiggle;
        public float CurrentRoll => roll + rollWiggle;
        public float BounceY => bounceY;

        /// <summary>True when the vehicle belongs to the player team → friendly ground fill.</summary>
        public bool IsFriendly { get; set; }

        /// <summary>Biome emission scale: dusty desert/wasteland kick up far more than wet arctic snow.</summary>
        public static float BiomeDustFactor(string biome)
        {
            if (string.Equals(biome, "desert", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(biome, "wasteland", System.StringComparison.OrdinalIgnoreCase))
                return 1.0f;
            if (string.Equals(biome, "arctic", System.StringComparison.OrdinalIgnoreCase))
                return 0.6f;
            // Any other biome, including null, falls through to this damp default.
            return 0.35f; // spring/grass ground is mostly damp — little dust spray
        }

        /// <summary>Tracked platforms (medium / heavy / anti-air / APC) get ground tread marks.</summary>
        public static bool IsTracked(string definitionId)
        {
            // A null or empty id counts as untracked.
            if (string.IsNullOrEmpty(definitionId)) return false;
            return string.Equals(definitionId, "MediumTank", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "HeavyTank", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "AntiAir", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(definitionId, "APC", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Lifecycle gate for the night lights — only living chassis get them.</summary>
        public bool IsAlive { get; set; } = true;

        public VehicleEffects(Transform root, Vector3 footprintSize, string definitionId = null)
        {
            rootTransform = root;

            // With a null root nothing is created, and Tick returns immediately.
            if (rootTransform != null)
            {
                CreateDustAndSmoke(footprintSize);
                CreateHeadlights(footprintSize);
                // Track marks: tracked vehicles only, and only at the High render tier.
                if (IsTracked(definitionId)
                    && RenderQualityController.CurrentTier == GraphicsQuality.High)
                {
                    CreateTrackMarks(footprintSize);
                }
            }
        }

        // ---------------- Tactical track marks ----------------

        private void CreateTrackMarks(Vector3 size)
        {
            // The track marks use the same offsets as the dust emitters, so they sit under the
            // dust. Example: a footprint 2 wide gives x = 0.9, and anything under about 1.33 wide
            // is held at the 0.6 minimum.
            float trackX = Mathf.Max(0.6f, size.x * 0.45f);
            float trackZ = Mathf.Max(0.8f, size.z * 0.45f);
            leftTrack = CreateTrackTrail("LeftTrack", new Vector3(-trackX, 0.04f, trackZ));
            rightTrack = CreateTrackTrail("RightTrack", new Vector3(trackX, 0.04f, trackZ));
        }

        private TrailRenderer CreateTrackTrail(string name, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(rootTransform, false);
            go.transform.localPosition = localPos;
            // Rotating 90 degrees about X points the local Z axis at the ground. With TransformZ
            // alignment below, the ribbon faces that axis and so lies flat.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); // emit along world-down

            var trail = go.AddComponent<TrailRenderer>();
            trail.alignment = LineAlignment.TransformZ; // lie flat on the ground plane
            trail.time = 8f;                            // long-lived faded track
            trail.widthMultiplier = 0.55f;
            trail.minVertexDistance = 0.6f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;

            // Explicit dark gradient, fading out toward the tail of the trail.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.12f, 0.10f, 0.08f), 0f),
                    new GradientColorKey(new Color(0.12f, 0.10f, 0.08f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.35f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            trail.colorGradient = gradient;
            // The material is shared, so Dispose destroys only the trail objects, never the
            // material.
            trail.sharedMaterial = TeamRingVisual.TrailMaterial; // shared material — no per-trail clone
            // The trail starts off and cleared, so no streak is drawn from the spawn point before
            // the first Tick that reports movement.
            trail.emitting = false;
            trail.Clear();

            return trail;
        }

        private void CreateDustAndSmoke(Vector3 size)
        {
            // Dust at the tracks, damage smoke above the turret.
            float trackX = Mathf.Max(0.6f, size.x * 0.45f);
            float trackZ = Mathf.Max(0.8f, size.z * 0.45f);

            leftDust = CreateDustEmitter("LeftDust", new Vector3(-trackX, 0.1f, trackZ));
            rightDust = CreateDustEmitter("RightDust", new Vector3(trackX, 0.1f, trackZ));
            damageSmoke = CreateSmokeEmitter("DamageSmoke", new Vector3(0f, Mathf.Max(1.0f, size.y * 0.7f), 0f));
        }

        /// <summary>
        /// Night lighting:
        /// - two forward headlight lens halos, each with a thin forward beam.
        /// - two ground road pools fanning out ahead of the lenses (on the yaw-only ground anchor).
        /// - two dim red taillight halos on the rear corners.
        /// - a flat, wide ground fill under the hull — friendly (player team) vehicles only.
        /// All pieces start inactive; the night gate in TickNightLights switches them.
        /// </summary>
        private void CreateHeadlights(Vector3 size)
        {
            float lensHalf = Mathf.Max(0.45f, size.x * 0.34f);
            // The vehicle's front faces -Z, so lensZ is negative and rearZ is positive.
            float lensZ = -Mathf.Max(0.6f, size.z * 0.5f);               // body slab front face
            float rearZ = Mathf.Max(0.6f, size.z * 0.49f);               // body slab rear face
            float lensY = Mathf.Clamp(size.y * 0.30f, 0.4f, 1.5f);
            // Example: a footprint 3 deep gives 3 * 2.4 + 6 = 13.2, inside the 11..20 range.
            float beamLen = Mathf.Clamp(size.z * 2.4f + 6f, 11f, 20f);
            float lensRadius = Mathf.Clamp(size.x * 0.30f, 0.55f, 1.3f);

            var night = new System.Collections.Generic.List<Transform>(8); // beams + road pools
            var lenses = new System.Collections.Generic.List<Transform>(4); // halos (rootTransform)

            // Lens halos, forward (-Z), just ahead of the front face.
            var lensL = NightLightKit.CreateHalo("Headlight_L", rootTransform,
                new Vector3(-lensHalf, lensY, lensZ - 0.05f), lensRadius, NightLightKit.Tint.Headlight);
            var lensR = NightLightKit.CreateHalo("Headlight_R", rootTransform,
                new Vector3(lensHalf, lensY, lensZ - 0.05f), lensRadius, NightLightKit.Tint.Headlight);
            lenses.Add(lensL);
            lenses.Add(lensR);

            // A sliver of forward beam — a thin plank from each lens into the dark.
            float beamEnd = lensZ - beamLen * 0.55f;
            night.Add(NightLightKit.CreateBeam("Headlight_Haze_L", rootTransform,
                new Vector3(-lensHalf, lensY, lensZ),
                new Vector3(-lensHalf * 1.1f, 0.35f, beamEnd),
                0.12f, beamLen * 0.17f, Vector3.right, NightLightKit.Tint.HeadlightBeam));
            night.Add(NightLightKit.CreateBeam("Headlight_Haze_R", rootTransform,
                new Vector3(lensHalf, lensY, lensZ),
                new Vector3(lensHalf * 1.1f, 0.35f, beamEnd),
                0.12f, beamLen * 0.17f, Vector3.right, NightLightKit.Tint.HeadlightBeam));

            // The yaw-only groundAnchor carries the ground-level pieces into turns
            // (AlignGround) without the chassis' bounce tilt.
            groundAnchor = new GameObject("NightGroundAnchor").transform;
            groundAnchor.SetParent(rootTransform, false);

            // Road wash — one light pool per headlight, fanning out into the road
            // from under each lens.
            float poolLift = 0.22f;
            for (int s = -1; s <= 1; s += 2)
            {
                float x = lensHalf * s;
                night.Add(NightLightKit.CreateBeam(s < 0 ? "Headlight_RoadPool_L" : "Headlight_RoadPool_R",
                    groundAnchor,
                    new Vector3(x, poolLift, lensZ - 0.1f),               // starts under the lens
                    new Vector3(x * 1.15f, poolLift, lensZ - beamLen),    // fans out into the road
                    0.3f, beamLen * 0.22f + lensHalf * 0.4f, Vector3.right,
                    NightLightKit.Tint.Headlight));
            }

            // Taillights — two small lamps at the rear corners (tactical red).
            float tailRadius = lensRadius * 0.55f;
            lenses.Add(NightLightKit.CreateHalo("Taillight_L", rootTransform,
                new Vector3(-lensHalf * 1.05f, lensY * 0.95f, rearZ + 0.05f), tailRadius, NightLightKit.Tint.Taillight));
            lenses.Add(NightLightKit.CreateHalo("Taillight_R", rootTransform,
                new Vector3(lensHalf * 1.05f, lensY * 0.95f, rearZ + 0.05f), tailRadius, NightLightKit.Tint.Taillight));

            lensHalos = lenses.ToArray();
            nightParts = night.ToArray();

            // A flat underside pool for the player's own units, well wider than
            // the footprint, parented under groundAnchor so it follows turns.
            float glowExtent = Mathf.Max(size.x, size.z) * 2.1f + 2f;
            friendlyGlow = NightLightKit.CreateGroundGlow("FriendlyGroundFill", groundAnchor,
                new Vector3(0f, 0.18f, 0f),
                glowExtent * 0.85f, glowExtent, NightLightKit.Tint.FriendlyGlow);

            // Everything starts off, matching headlightsActive and friendlyGlowActive being false.
            // The first TickNightLights therefore toggles only if it is night.
            SetHeadlightsEnabled(false);
            NightLightKit.SetActive(friendlyGlow, false);
        }

        private void SetHeadlightsEnabled(bool enabled)
        {
            headlightsActive = enabled;
            if (lensHalos != null)
                for (int i = 0; i < lensHalos.Length; i++)
                    NightLightKit.SetActive(lensHalos[i], enabled);
            if (nightParts != null)
                for (int i = 0; i < nightParts.Length; i++)
                    NightLightKit.SetActive(nightParts[i], enabled);
        }

        /// <summary>
        /// Yaw-only follow: the anchor carries the road pools and the friendly fill
        /// with the chassis' heading at ground height, but never inherits bounce
        /// tilt. No-op while headlights are off.
        /// </summary>
        public void AlignGround()
        {
            // While the lights are off the anchor is not updated. Its pose catches up on the first
            // call after they switch on.
            if (groundAnchor == null || rootTransform == null || !headlightsActive) return;

            Vector3 forward = rootTransform.forward;
            forward.y = 0f;                       // yaw only — ignore bounce lean
            // This guards LookRotation against a near-zero vector when the chassis faces straight
            // up or down; the previous rotation is kept in that case.
            if (forward.sqrMagnitude > 0.0001f)
                groundAnchor.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);

            // Cancel the bounce height without inheriting tilt.
            groundAnchor.position = rootTransform.position - Vector3.up * bounceY;
        }

        // ---------------- Night lighting ----------------

        private void TickNightLights()
        {
            // Headlights (+ the friendly fill) follow the night gate with
            // edge caching — no per-frame cost outside of a toggle.
            bool wantHeadlights = EnvironmentController.IsNight && IsAlive;
            if (wantHeadlights != headlightsActive) SetHeadlightsEnabled(wantHeadlights);
            // The fill depends on the headlight gate, so a dead friendly vehicle or daytime turns
            // the fill off too.
            bool wantFriendly = wantHeadlights && IsFriendly;
            if (wantFriendly != friendlyGlowActive)
            {
                friendlyGlowActive = wantFriendly;
                NightLightKit.SetActive(friendlyGlow, wantFriendly);
            }

            // While lit, the lens halos face the camera; during the day
            // nothing is done per frame.
            if (!headlightsActive || lensHalos == null) return;
            Camera cam = NightLightKit.Cam;
            for (int i = 0; i < lensHalos.Length; i++)
                NightLightKit.FaceCamera(lensHalos[i], cam);
        }

        // ---------------- Particle emitters ----------------

        private ParticleSystem CreateDustEmitter(string name, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(rootTransform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 0.5f;
            main.startSpeed = 1.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            // The biome is read once, at creation, so the dust colour stays fixed for this
            // vehicle's lifetime even if the biome changes.
            var activeBiome = BiomeVehiclePalette.Instance != null ? BiomeVehiclePalette.Instance.ActiveBiome : null;
            Color dustColor = string.Equals(activeBiome, "arctic", System.StringComparison.OrdinalIgnoreCase)
                ? new Color(0.92f, 0.94f, 0.97f, 0.35f)   // snow spray
                : new Color(0.6f, 0.55f, 0.46f, 0.35f);    // dust
            main.startColor = dustColor;
            // World-space simulation lets the puffs hang behind a moving vehicle instead of being
            // dragged along with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            // Emission starts at zero; SetRate in Tick turns it on and off.
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.material = GetParticleMaterial();

            return ps;
        }

        private ParticleSystem CreateSmokeEmitter(string name, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(rootTransform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 1.2f;
            main.startSpeed = 2.0f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.0f, 2.8f);
            main.startColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.3f;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.material = GetParticleMaterial();

            return ps;
        }

        private static Material GetParticleMaterial()
        {
            // One material is shared by every vehicle's emitters. If no shader is found, null is
            // returned and the lookup is retried on the next call.
            if (particleMat == null)
            {
                // The lookup tries the URP particle shader first, then the built-in particle
                // shader, then the sprite shader.
                Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                                 ?? Shader.Find("Particles/Standard Unlit")
                                 ?? Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    particleMat = new Material(shader);
                    particleMat.name = "VehicleParticleShared";
                    // DontSave keeps the shared material out of saves and unloads
                    particleMat.hideFlags = HideFlags.DontSave;
                }
            }
            return particleMat;
        }

        /// <summary>Conservative one-shot kick for turret recoil/motion feel (safe, minimal).</summary>
        public void NotifyShot(float time)
        {
            recoilDist = -0.18f;
            recoilPitch = 2.0f;
        }

        public void Tick(float currentYaw, float travel, bool isMoving, double healthFraction, float dt)
        {
            if (rootTransform == null) return;
            // A non-positive step or a hitch longer than 0.25 s is replaced by a nominal 0.016 s
            // frame, so the speed and acceleration divisions below never divide by zero and a long
            // stall does not produce a huge acceleration spike.
            if (dt <= 0f || dt > 0.25f) dt = 0.016f;

            float speed = dt > 0.0001f ? travel / dt : 0f;
            // On the first tick lastSpeed is 0, so a unit spawned already moving gets a large
            // acceleration; the clamp below absorbs it. Example: 0.1 travel in 0.02 s gives 5
            // units/s, so accel is 250 and 250 * 0.04 = 10, which clamps to 3.5 degrees.
            float accel = (speed - lastSpeed) / dt;
            lastSpeed = speed;

            float yawDelta = 0f;
            // The first tick has no previous heading, so roll stays zero instead of reacting to a
            // jump from 0. DeltaAngle wraps, so 359 to 1 degree counts as +2 degrees, not -358.
            if (hasLastYaw)
                yawDelta = Mathf.DeltaAngle(lastYaw, currentYaw) / dt;
            lastYaw = currentYaw;
            hasLastYaw = true;

            // Pitch/roll respond to acceleration and yaw-rate, smoothed to avoid twitch
            float targetPitch = Mathf.Clamp(accel * 0.04f, -3.5f, 3.5f) + recoilPitch;
            // The exponential factor keeps the smoothing independent of frame rate. At dt 0.016 it
            // is 1 - e^-0.192, about 0.175 of the gap closed per frame.
            pitch = Mathf.Lerp(pitch, targetPitch, 1f - Mathf.Exp(-12f * dt));
            float targetRoll = Mathf.Clamp(yawDelta * 0.08f, -4f, 4f);
            roll = Mathf.Lerp(roll, targetRoll, 1f - Mathf.Exp(-10f * dt));

            // Decay kicks
            recoilDist = Mathf.MoveTowards(recoilDist, 0f, dt * 1.5f);
            recoilPitch = Mathf.MoveTowards(recoilPitch, 0f, dt * 15f);

            if (isMoving)
            {
                // The phase advances with distance, not time, so the bob runs faster at higher
                // speed. When the unit stops, the phase freezes and only the weight fades the
                // motion out.
                phase += travel * 1.8f; // track the actual distance traveled per tick
                // The weight ramps in about 1/6 s when driving starts and fades in about 1/8 s
                // when it stops. It scales every bob and wiggle term below.
                weight = Mathf.MoveTowards(weight, 1f, dt * 6f);
            }
            else
            {
                weight = Mathf.MoveTowards(weight, 0f, dt * 8f);
            }

            // Only visual bob/sway is applied here; parent translation/rotation untouched
            bounceY = Mathf.Sin(phase) * 0.035f * weight;
            rollWiggle = Mathf.Sin(phase * 0.7f) * 0.6f * weight;
            pitchWiggle = Mathf.Cos(phase * 0.85f) * 0.5f * weight;

            var dustBiome = BiomeVehiclePalette.Instance != null ? BiomeVehiclePalette.Instance.ActiveBiome : null;

            // Dust at the tracks scales with ground speed; damage smoke appears below half health.
            float dustRate = isMoving
                ? Mathf.Clamp(speed * 1.5f, 4f, 16f) * BiomeDustFactor(dustBiome)
                : 0f;
            SetRate(leftDust, dustRate);
            SetRate(rightDust, dustRate);

            // Tread marks ride the same signal as dust: lay down while driving,
            // stop the moment the vehicle halts.
            if (leftTrack != null) leftTrack.emitting = isMoving;
            if (rightTrack != null) rightTrack.emitting = isMoving;

            // Smoke runs only for health strictly between 0 and 0.5. It starts at 4/s just below
            // half and rises to 22/s near zero. Example: 0.25 health gives 0.25 / 0.5 * 18 + 4 =
            // 13/s. At 0 or below there is none.
            float smokeRate = healthFraction > 0.0 && healthFraction < 0.5
                ? (float)((0.5 - healthFraction) / 0.5 * 18.0 + 4.0)
                : 0f;
            SetRate(damageSmoke, smokeRate);

            TickNightLights();
        }

        private static void SetRate(ParticleSystem ps, float rate)
        {
            // Emitters that were never created, for example because the root was null, are
            // skipped.
            if (ps == null) return;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            // Play is called only when the system is stopped, so an already running emitter is not
            // restarted every tick. Stop lets the particles already emitted finish their lifetime.
            if (rate > 0f)
            {
                if (!ps.isPlaying) ps.Play();
            }
            else if (ps.isPlaying)
            {
                ps.Stop();
            }
        }

        public void Dispose()
        {
            // Unity's Destroy is deferred to the end of the frame, so these objects stay valid for
            // the rest of the current frame.
            if (leftTrack != null) UnityEngine.Object.Destroy(leftTrack.gameObject);
            if (rightTrack != null) UnityEngine.Object.Destroy(rightTrack.gameObject);

            if (leftDust != null) UnityEngine.Object.Destroy(leftDust.gameObject);
            if (rightDust != null) UnityEngine.Object.Destroy(rightDust.gameObject);
            if (damageSmoke != null) UnityEngine.Object.Destroy(damageSmoke.gameObject);

            if (lensHalos != null)
                for (int i = 0; i < lensHalos.Length; i++) NightLightKit.Destroy(lensHalos[i]);
            if (nightParts != null)
                for (int i = 0; i < nightParts.Length; i++) NightLightKit.Destroy(nightParts[i]);
            NightLightKit.Destroy(friendlyGlow);
            // The ground anchor goes last, after the parts parented under it.
            NightLightKit.Destroy(groundAnchor);
        }
    }
}
