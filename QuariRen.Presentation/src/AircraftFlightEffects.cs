/*
 * Gives one spawned aircraft its procedural motion values and attached visual effects, and drives
 * them each frame. The constructor reads the definition id once: "Fighter" or "Bomber" (any case)
 * gets exhaust plumes and, above Low quality, contrails; any other id gets rotor wash and a rotor
 * blur disc. Every aircraft also gets damage smoke and three navigation bulbs, all parented under
 * the root transform. The owner then calls Tick every frame, and reads BankAngle, PitchAngle and
 * HoverBob to pose the model. Dispose destroys the per-instance objects, while the lazily built
 * static meshes and materials stay shared by all instances.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Per-aircraft procedural flight feel: banking into turns, pitching on climb/descend,
    /// hover bob for helicopters, and engine exhaust / rotor-wash particle trails.
    /// All generated on spawn so every aircraft definition gets consistent, alive motion.
    /// </summary>
    public sealed class AircraftFlightEffects
    {
        /// <summary>
        /// When null, the constructor creates nothing and Tick returns at once.
        /// </summary>
        private readonly Transform rootTransform;
        private readonly bool isJet;

        /// <summary>
        /// Smoothed visual angles in degrees, updated only by Tick; hoverBob is a vertical offset.
        /// </summary>
        private float bankAngle;
        private float pitchAngle;
        private float hoverBob;

        /// <summary>
        /// The last* values hold the previous Tick's inputs so rates can be derived; the has* flags
        /// make the first Tick use a rate of zero instead of a jump from the default 0.
        /// </summary>
        private float lastYaw;
        private bool hasLastYaw;
        private float lastAltitude;
        private bool hasAltitude;

        private ParticleSystem leftExhaust;
        private ParticleSystem rightExhaust;
        private ParticleSystem rotorWash;
        private ParticleSystem damageSmoke;
        /// <summary>
        /// Kept separately so Tick can pin the wash to the ground under the aircraft each frame.
        /// </summary>
        private Transform rotorWashTransform;
        private GameObject portNavLight;
        private GameObject starboardNavLight;
        private GameObject tailStrobeLight;

        private GameObject rotorBlur;
        /// <summary>
        /// Static caches shared by every instance, built on first use with HideFlags.DontSave and
        /// never destroyed by Dispose.
        /// </summary>
        private static Mesh discMesh;
        private static Material rotorBlurMat;

        private TrailRenderer leftContrail;
        private TrailRenderer rightContrail;

        private static Mesh quadMesh;       // small unit quad for nav-light bulb meshes
        private static Material exhaustMat;

        public float BankAngle => bankAngle;
        public float PitchAngle => pitchAngle;
        public float HoverBob => hoverBob;

        public AircraftFlightEffects(Transform root, string definitionId, Vector3 size)
        {
            rootTransform = root;
            // Any id other than these two, including null, takes the helicopter branch.
            isJet = string.Equals(definitionId, "Fighter", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(definitionId, "Bomber", StringComparison.OrdinalIgnoreCase);

            if (rootTransform != null)
            {
                if (isJet)
                {
                    CreateJetPlumes(size);
                    // Contrails are skipped entirely on the Low tier, so leftContrail and
                    // rightContrail stay null and Tick's null checks skip them.
                    if (RenderQualityController.CurrentTier != GraphicsQuality.Low)
                        CreateContrails(size);
                }
                else
                {
                    CreateRotorWash();
                    CreateRotorBlur();
                }

                CreateDamageSmoke(size);
                CreateNavigationLights(size);
            }
        }

        /// <summary>
        /// Depth-first search with a case-insensitive substring match: each child is tested before
        /// its own descendants, then the next sibling, so the first match in that order wins even
        /// if a shallower match exists later.
        /// </summary>
        private static Transform FindChildContaining(Transform parent, string nameSub)
        {
            if (parent == null) return null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name.IndexOf(nameSub, StringComparison.OrdinalIgnoreCase) >= 0)
                    return child;
                
                Transform nested = FindChildContaining(child, nameSub);
                if (nested != null) return nested;
            }
            return null;
        }

        private static Mesh GetDiscMesh()
        {
            if (discMesh != null) return discMesh;
            
            // Builds a triangle fan: vertex 0 is the centre and vertices 1..32 lie on a unit
            // circle in the XZ plane, so the disc has radius 1 and callers scale it to the wanted
            // size.
            int segments = 32;
            Mesh mesh = new Mesh();
            mesh.name = "RotorBlurDisc";

            Vector3[] vertices = new Vector3[segments + 1];
            Vector3[] normals = new Vector3[segments + 1];
            Vector2[] uv = new Vector2[segments + 1];
            int[] triangles = new int[segments * 3];

            vertices[0] = Vector3.zero;
            normals[0] = Vector3.up;
            uv[0] = new Vector2(0.5f, 0.5f);

            float step = (2f * Mathf.PI) / segments;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * step;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);

                vertices[i + 1] = new Vector3(cos, 0f, sin);
                normals[i + 1] = Vector3.up;
                uv[i + 1] = new Vector2(0.5f + 0.5f * cos, 0.5f + 0.5f * sin);

                // The modulo closes the fan: for i = 31, nextIdx is 0 and the last triangle is (0,
                // 1, 32), joining the final rim vertex back to the first.
                int nextIdx = (i + 1) % segments;
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = nextIdx + 1;
                triangles[i * 3 + 2] = i + 1;
            }

            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.triangles = triangles;

            mesh.hideFlags = HideFlags.DontSave;
            discMesh = mesh;
            return discMesh;
        }

        private void CreateRotorBlur()
        {
            // Without a matching "Blades_Main" child, or if that child has no parent, no blur disc
            // is made and rotorBlur stays null.
            Transform mainRotor = FindChildContaining(rootTransform, "Blades_Main");
            if (mainRotor == null || mainRotor.parent == null) return;

            Transform parent = mainRotor.parent;
            GameObject blurGo = new GameObject("RotorBlur");
            // Parenting to the rotor's parent, not the rotor, keeps the disc free of the rotor's
            // own rotation and scale while sitting at the same local position.
            blurGo.transform.SetParent(parent, false);
            blurGo.transform.localPosition = mainRotor.localPosition;
            blurGo.transform.localRotation = Quaternion.identity;

            // Scale calculation to match the visual disc radius of the rotor
            float maxRadius = 2.0f;
            Renderer rotorRenderer = mainRotor.GetComponent<Renderer>() ?? mainRotor.GetComponentInChildren<Renderer>();
            if (rotorRenderer != null)
            {
                // Renderer bounds are world-space, so the radius is half the larger horizontal
                // extent in world units.
                Vector3 b = rotorRenderer.bounds.size;
                maxRadius = Mathf.Max(b.x, b.z) * 0.5f;
            }

            Vector3 pScale = parent.lossyScale;
            // Converts the world radius into the parent's local units because the disc mesh has
            // radius 1. Example: bounds 8 by 6 give maxRadius 4; with parent lossy scale 2 on X
            // and Z the local scale is 2, which renders back at world radius 4. The 0.001 floor
            // avoids dividing by a zero scale.
            float parentAvgH = Mathf.Max(0.001f, (Mathf.Abs(pScale.x) + Mathf.Abs(pScale.z)) * 0.5f);
            float localScale = maxRadius / parentAvgH;
            blurGo.transform.localScale = new Vector3(localScale, 1f, localScale);

            blurGo.AddComponent<MeshFilter>().sharedMesh = GetDiscMesh();
            MeshRenderer mr = blurGo.AddComponent<MeshRenderer>();

            // The blur material is cloned once from the team ring material and shared; if that
            // source is still null here, the disc gets no material and a later aircraft may create
            // it.
            if (rotorBlurMat == null && TeamRingVisual.SharedMaterial != null)
            {
                rotorBlurMat = new Material(TeamRingVisual.SharedMaterial);
                rotorBlurMat.name = "RotorBlurShared";
                Color transparentGray = new Color(0.15f, 0.15f, 0.15f, 0.22f);
                rotorBlurMat.SetColor("_BaseColor", transparentGray);
                if (rotorBlurMat.HasProperty("_Color")) rotorBlurMat.SetColor("_Color", transparentGray);
                rotorBlurMat.hideFlags = HideFlags.DontSave;
            }

            mr.sharedMaterial = rotorBlurMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            rotorBlur = blurGo;
        }
        private void CreateContrails(Vector3 size)
        {
            // High gets 1.2 s trails; every other tier that reaches here gets 0.7 s.
            float trailTime = RenderQualityController.CurrentTier == GraphicsQuality.High ? 1.2f : 0.7f;
            float wing = size.x * 0.5f;
            leftContrail = CreateContrailTrail("LeftContrail", new Vector3(-wing, 0f, 0f), trailTime);
            rightContrail = CreateContrailTrail("RightContrail", new Vector3(wing, 0f, 0f), trailTime);
        }

        private TrailRenderer CreateContrailTrail(string name, Vector3 localPos, float trailTime)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(rootTransform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;

            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            trail.alignment = LineAlignment.View;
            trail.time = trailTime;
            trail.widthMultiplier = 0.35f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.35f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = g;
            trail.sharedMaterial = TeamRingVisual.TrailMaterial;
            // Trails start off and empty so nothing is drawn from spawn; Tick switches emitting on
            // only while moving.
            trail.emitting = false;
            trail.Clear();
            return trail;
        }

        private void CreateJetPlumes(Vector3 size)
        {
            // Nozzles sit 16% of the width to each side and 45% of the length back on +Z, with
            // floors for small models. Example: size (4, 1, 6) gives offsets of ±0.64 and 2.7.
            float wing = Mathf.Max(0.35f, size.x * 0.16f);
            float back = Mathf.Max(0.5f, size.z * 0.45f);
            leftExhaust = CreateExhaustEmitter("LeftExhaust", new Vector3(-wing, 0f, back));
            rightExhaust = CreateExhaustEmitter("RightExhaust", new Vector3(wing, 0f, back));
        }

        private static Mesh GetQuadMesh()
        {
            if (quadMesh != null) return quadMesh;
            // A temporary primitive is created only to take its quad mesh reference, then
            // destroyed at once so no stray object remains in the scene.
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quadMesh = q.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(q);
            return quadMesh;
        }

        private void CreateNavigationLights(Vector3 size)
        {
            // Floors keep the bulbs spread apart on small models; the tail strobe sits 0.4 higher
            // than the wing bulbs and at the rear offset.
            float wing = Mathf.Max(1.2f, size.x * 0.48f);
            float back = Mathf.Max(1.0f, size.z * 0.45f);
            float topY = Mathf.Max(0.2f, size.y * 0.35f);

            // Port Side (Left) - Red
            portNavLight = CreateNavBulb("Nav_Port_Red", new Vector3(-wing, topY, 0f), new Color(1f, 0.15f, 0.15f, 0.9f));
            // Starboard Side (Right) - Green
            starboardNavLight = CreateNavBulb("Nav_Starboard_Green", new Vector3(wing, topY, 0f), new Color(0.15f, 1f, 0.25f, 0.9f));
            // Tail-top White Strobe
            tailStrobeLight = CreateNavBulb("Nav_Tail_White", new Vector3(0f, topY + 0.4f, back), new Color(1f, 1f, 1f, 1f));
        }

        private GameObject CreateNavBulb(string name, Vector3 localPos, Color color)
        {
            GameObject bulb = new GameObject(name);
            bulb.transform.SetParent(rootTransform, false);
            bulb.transform.localPosition = localPos;
            bulb.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            bulb.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);

            bulb.AddComponent<MeshFilter>().sharedMesh = GetQuadMesh();
            MeshRenderer mr = bulb.AddComponent<MeshRenderer>();
            // Each bulb gets its own material copy so it can carry its own colour; DestroyBulb
            // later destroys that copy along with the bulb.
            Material mat = new Material(GetExhaustMaterial());
            mat.name = name + "_mat";
            mat.color = color;
            mat.hideFlags = HideFlags.DontSave;
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return bulb;
        }

        private ParticleSystem CreateExhaustEmitter(string name, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(rootTransform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            // Each emitter starts with zero emission and no autoplay; nothing is emitted until
            // Tick raises the rate through SetRate.
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 0.12f;
            // Lifetime 0.12 s at speed 9 gives a plume about 1.08 units long, and local simulation
            // space keeps it attached to the nozzle as the jet moves.
            main.startSpeed = 9f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
            main.startColor = new Color(1f, 0.6f, 0.22f, 0.9f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 5f;
            shape.radius = 0.15f;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = GetExhaustMaterial();
            return ps;
        }

        private void CreateRotorWash()
        {
            GameObject go = new GameObject("RotorWash");
            go.transform.SetParent(rootTransform, false);
            // This starting offset only lasts until the first Tick, which moves the wash to world
            // height 0.15 under the aircraft.
            go.transform.localPosition = new Vector3(0f, -2f, 0f);
            // The 90 degree X rotation lays the Circle emission shape flat so the wash spreads
            // horizontally.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            rotorWashTransform = go.transform;
            rotorWash = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = rotorWash.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 0.9f;
            main.startSpeed = 2.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 5.5f);
            main.startColor = new Color(0.62f, 0.56f, 0.46f, 0.22f);
            // World simulation space lets emitted dust stay where it was released instead of
            // following the helicopter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = rotorWash.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = rotorWash.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 2.0f;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = GetExhaustMaterial();
        }

        private void CreateDamageSmoke(Vector3 size)
        {
            GameObject go = new GameObject("AircraftDamageSmoke");
            go.transform.SetParent(rootTransform, false);
            go.transform.localPosition = new Vector3(0f, Mathf.Max(0.3f, size.y * 0.25f), Mathf.Max(0.5f, size.z * 0.35f));
            // The -90 degree X rotation points the cone's forward axis upward so smoke rises from
            // the rear of the fuselage.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            damageSmoke = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = damageSmoke.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 1.4f;
            main.startSpeed = 2.4f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
            main.startColor = new Color(0.12f, 0.12f, 0.12f, 0.5f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = damageSmoke.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = damageSmoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.35f;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = GetExhaustMaterial();
        }

        /// <summary>
        /// Lazily builds one shared material, preferring a copy of the library template and
        /// otherwise trying three shaders in order. If none is available it returns null and leaves
        /// the cache empty, so the next call tries again.
        /// </summary>
        private static Material GetExhaustMaterial()
        {
            if (exhaustMat == null)
            {
                if (UrpFxMaterialLibrary.TemplateMaterial != null)
                {
                    exhaustMat = new Material(UrpFxMaterialLibrary.TemplateMaterial);
                    exhaustMat.name = "AircraftExhaustShared";
                    exhaustMat.hideFlags = HideFlags.DontSave;
                    if (exhaustMat.HasProperty("_BaseMap") && UrpFxMaterialLibrary.FallbackParticleTexture != null)
                        exhaustMat.SetTexture("_BaseMap", UrpFxMaterialLibrary.FallbackParticleTexture);
                }
                else
                {
                    Shader s = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                               ?? Shader.Find("Particles/Standard Unlit")
                               ?? Shader.Find("Sprites/Default");
                    if (s != null)
                    {
                        exhaustMat = new Material(s);
                        exhaustMat.name = "AircraftExhaustShared";
                        exhaustMat.hideFlags = HideFlags.DontSave;
                    }
                }
            }
            return exhaustMat;
        }

        public void Tick(float currentYaw, float travel, bool isMoving, float dt, float altitude, double healthFraction)
        {
            if (rootTransform == null) return;
            // Zero, negative or large frame times (over 0.25 s) are replaced by 0.016 so rate
            // divisions and smoothing stay bounded after pauses or hitches.
            if (dt <= 0f || dt > 0.25f) dt = 0.016f;

            float yawDelta = 0f;
            if (hasLastYaw)
                yawDelta = Mathf.DeltaAngle(lastYaw, currentYaw) / dt;
            lastYaw = currentYaw;
            hasLastYaw = true;

            float maxBank = isJet ? 20f : 12f;
            // The yaw rate is scaled by 0.15, clamped to the type's limit and negated. Continuing
            // the example, 1250 * 0.15 = 187.5 clamps to 20 for a jet, giving a target bank of
            // -20; when not moving the target is level.
            float targetBank = isMoving ? -Mathf.Clamp(yawDelta * 0.15f, -maxBank, maxBank) : 0f;
            // Frame-rate independent exponential smoothing: with k = 8 and dt = 0.016 the blend
            // factor is 1 - e^-0.128, about 0.12 of the remaining gap per frame.
            bankAngle = Mathf.Lerp(bankAngle, targetBank, 1f - Mathf.Exp(-8f * dt));

            float climbRate = 0f;
            if (hasAltitude)
                climbRate = (altitude - lastAltitude) / dt;
            lastAltitude = altitude;
            hasAltitude = true;

            // The floor of 1 keeps a near-zero travel from producing a near-vertical pitch.
            float forwardSpeed = Mathf.Max(1f, travel / dt);
            // The pitch angle is the flight path angle: climbing 5 units per second at forward
            // speed 20 gives atan2(5, 20), about 14 degrees, clamped to ±25.
            float targetPitch = isMoving ? Mathf.Clamp(Mathf.Atan2(climbRate, forwardSpeed) * Mathf.Rad2Deg, -25f, 25f) : 0f;
            pitchAngle = Mathf.Lerp(pitchAngle, targetPitch, 1f - Mathf.Exp(-6f * dt));

            // Driven by Time.time rather than dt: an amplitude of 0.12 with a period of about 2.5
            // s, and always 0 for jets.
            hoverBob = isJet ? 0f : Mathf.Sin(Time.time * 2.5f) * 0.12f;

            if (isJet)
            {
                // Jets: exhaust plumes and contrails only run while under way.
                float rate = isMoving ? 55f : 0f;
                SetRate(leftExhaust, rate);
                SetRate(rightExhaust, rate);

                if (leftContrail != null) leftContrail.emitting = isMoving;
                if (rightContrail != null) rightContrail.emitting = isMoving;
            }
            else if (rotorWash != null)
            {
                // Helicopters: rotor wash stays on the ground beneath the aircraft and blasts harder while moving.
                if (rotorWashTransform != null)
                {
                    Vector3 pos = rootTransform.position;
                    rotorWashTransform.position = new Vector3(pos.x, 0.15f, pos.z);
                }

                // Helicopter wash never stops; it only drops from 16 to 7 particles per second
                // when idle.
                SetRate(rotorWash, isMoving ? 16f : 7f);
            }

            if (damageSmoke != null)
            {
                // Smoke runs only for health strictly between 0 and 0.5, rising linearly from 4 at
                // 0.5 to 20 near 0. Example: 0.25 gives 0.25 / 0.5 * 16 + 4 = 12. Health of 0 or
                // less, or 0.5 and above, gives no smoke.
                float smokeRate = healthFraction > 0d && healthFraction < 0.50d ? (float)((0.50d - healthFraction) / 0.50d * 16d + 4d) : 0f;
                SetRate(damageSmoke, smokeRate);
            }

            bool showNavLights = EnvironmentController.IsNight || isMoving;
            if (portNavLight != null) portNavLight.SetActive(showNavLights);
            if (starboardNavLight != null) starboardNavLight.SetActive(showNavLights);
            if (tailStrobeLight != null)
            {
                // The strobe cycle repeats every 1 / 1.2, about 0.83 s, and is lit for the first
                // 12% of it, roughly 0.1 s.
                bool strobeFlash = Mathf.Repeat(Time.time * 1.2f, 1f) < 0.12f;
                tailStrobeLight.SetActive(showNavLights && strobeFlash);
            }
        }

        /// <summary>
        /// Null-safe rate setter: Play is called only when not already playing so emission is not
        /// restarted every frame, and a zero rate calls Stop, which by default stops emitting but
        /// lets live particles finish.
        /// </summary>
        private static void SetRate(ParticleSystem ps, float rate)
        {
            if (ps == null) return;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = rate;
            if (rate > 0f)
            {
                if (!ps.isPlaying) ps.Play();
            }
            else if (ps.isPlaying)
            {
                ps.Stop();
            }
        }

        /// <summary>
        /// Destroys only the objects this instance created; the static shared meshes and materials
        /// stay for other aircraft. Unity's Destroy is deferred to the end of the frame.
        /// </summary>
        public void Dispose()
        {
            if (leftExhaust != null) UnityEngine.Object.Destroy(leftExhaust.gameObject);
            if (rightExhaust != null) UnityEngine.Object.Destroy(rightExhaust.gameObject);
            if (rotorWash != null) UnityEngine.Object.Destroy(rotorWash.gameObject);
            if (damageSmoke != null) UnityEngine.Object.Destroy(damageSmoke.gameObject);
            if (portNavLight != null) DestroyBulb(portNavLight);
            if (starboardNavLight != null) DestroyBulb(starboardNavLight);
            if (tailStrobeLight != null) DestroyBulb(tailStrobeLight);
            if (rotorBlur != null) UnityEngine.Object.Destroy(rotorBlur);
            if (leftContrail != null) UnityEngine.Object.Destroy(leftContrail.gameObject);
            if (rightContrail != null) UnityEngine.Object.Destroy(rightContrail.gameObject);
        }

        private static void DestroyBulb(GameObject bulb)
        {
            // Only the bulb's own material copy is destroyed here; the shared exhaust material it
            // was cloned from stays alive.
            MeshRenderer mr = bulb.GetComponent<MeshRenderer>();
            if (mr != null && mr.sharedMaterial != null) UnityEngine.Object.Destroy(mr.sharedMaterial);
            UnityEngine.Object.Destroy(bulb);
        }
    }
}
