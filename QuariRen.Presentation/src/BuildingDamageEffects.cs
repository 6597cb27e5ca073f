/*
 * Drives particle effects for one building from its state. The constructor creates four looping
 * emitters under the building root, all silent at zero rate. Each Tick then sets every emitter's
 * rate from the health, built, alive and repairing inputs, and SetRate starts or stops the emitter
 * to match. Construction completion is found by comparing isBuilt with the value stored on the
 * previous tick, which fires a one-time dust burst. All emitters share one lazily created static
 * material, and Dispose destroys the emitter objects.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class BuildingDamageEffects
    {
        private readonly Transform buildingRoot;
        private readonly Vector3 footprintSize;

        private ParticleSystem damageSmoke;
        private ParticleSystem damageFire;
        private ParticleSystem repairSparks;
        private ParticleSystem constructionDust;

        private bool wasBuilt;
        private bool isInitialized;

        private static Material buildingFxMat;

        /// <summary>
        /// Emitters are created only for a non-null root; otherwise isInitialized stays false and
        /// Tick returns at once. initiallyBuilt seeds wasBuilt, so a building that already starts
        /// built gets no completion burst on its first tick.
        /// </summary>
        public BuildingDamageEffects(Transform root, Vector3 size, bool initiallyBuilt)
        {
            buildingRoot = root;
            footprintSize = size;
            wasBuilt = initiallyBuilt;

            if (buildingRoot != null)
            {
                CreateEmitters();
                isInitialized = true;
            }
        }

        private void CreateEmitters()
        {
            // The floors keep effects visible on small buildings. A footprint of (2, 1, 2) gives
            // baseHeight 1.5 and mouth 1.0, while (8, 5, 8) gives 3.0 and 2.0.
            float baseHeight = Mathf.Max(1.5f, footprintSize.y * 0.6f);
            float mouth = Mathf.Max(1.0f, footprintSize.x * 0.25f);

            // 1. DAMAGE SMOKE (dark grey)
            damageSmoke = CreateParticleEmitter(
                "DamageSmoke",
                new Vector3(mouth * 0.4f, baseHeight, 0f),
                new Color(0.15f, 0.15f, 0.15f, 0.6f),
                3.5f, 1.5f, 4.5f, 1.6f
            );

            // 2. DAMAGE FIRE (bright orange-red)
            damageFire = CreateParticleEmitter(
                "DamageFire",
                new Vector3(mouth * 0.4f, baseHeight * 0.85f, 0f),
                new Color(1.0f, 0.45f, 0.1f, 0.9f),
                2.5f, 1.2f, 2.8f, 0.5f
            );

            // 3. REPAIR SPARKS (glowing cyan)
            repairSparks = CreateSparksEmitter(
                "RepairSparks",
                new Vector3(0f, baseHeight * 0.5f, mouth)
            );

            // 4. CONSTRUCTION DUST (sandy brown, used while under construction)
            constructionDust = CreateParticleEmitter(
                "ConstructionDust",
                new Vector3(0f, 0.2f, 0f),
                new Color(0.65f, 0.6f, 0.5f, 0.35f),
                1.8f, 1.2f, 3.5f, 0.8f
            );
        }

        private ParticleSystem CreateParticleEmitter(string name, Vector3 localPos, Color color,
                                                     float startSpeed, float startSizeMin, float startSizeMax, float lifetime)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(buildingRoot, false);
            go.transform.localPosition = localPos;

            // Emit upwards.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            // With playOnAwake off and a zero emission rate, each emitter stays silent until
            // SetRate gives it a positive rate.
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = lifetime;
            main.startSpeed = startSpeed;
            main.startSize = new ParticleSystem.MinMaxCurve(startSizeMin, startSizeMax);
            main.startColor = color;
            // World simulation space leaves particles that were already emitted where they are,
            // instead of dragging them with the building's transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 15f;
            shape.radius = 0.5f;

            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.material = GetParticleMaterial();

            return ps;
        }

        private ParticleSystem CreateSparksEmitter(string name, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(buildingRoot, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 0.35f;
            main.startSpeed = 5.0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startColor = new Color(0.45f, 0.9f, 1.0f, 1f);
            // Gravity above 1 pulls the fast, short-lived sparks down quickly, so they arc instead
            // of rising like smoke.
            main.gravityModifier = 1.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;

            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.material = GetParticleMaterial();

            return ps;
        }

        private static Material GetParticleMaterial()
        {
            // The material is created once and shared by every instance. Shaders are tried in
            // order: URP unlit particles, then built-in unlit particles, then the sprite default.
            // If none is found, renderers get null and the lookup runs again on the next call.
            if (buildingFxMat == null)
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                    ?? Shader.Find("Particles/Standard Unlit")
                    ?? Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    buildingFxMat = new Material(shader);
                    buildingFxMat.name = "BuildingDamageFxShared";
                    // HideAndDontSave keeps the shared material out of the hierarchy and out of
                    // saved scenes.
                    buildingFxMat.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            return buildingFxMat;
        }

        public void Tick(double healthFraction, bool isBuilt, bool isAlive, bool isRepairing, float now, float dt)
        {
            if (buildingRoot == null || !isInitialized)
            {
                return;
            }

            // One-shot dust burst when construction completes
            if (!wasBuilt && isBuilt)
            {
                // The burst fires only on the transition from not built to built. Emit releases
                // the 20 particles directly, without depending on the emission rate.
                if (constructionDust != null)
                {
                    constructionDust.Emit(20);
                }
            }
            // wasBuilt is updated before the early returns below, so every tick records the latest
            // built state.
            wasBuilt = isBuilt;

            // Destroyed: no damage or repair effects
            if (!isAlive)
            {
                SetRate(damageSmoke, 0f);
                SetRate(damageFire, 0f);
                SetRate(repairSparks, 0f);
                return;
            }

            if (!isBuilt)
            {
                // Under construction
                SetRate(constructionDust, 6.0f);
                SetRate(damageSmoke, 0f);
                SetRate(damageFire, 0f);
                SetRate(repairSparks, 0f);
                return;
            }

            // Built and operational
            SetRate(constructionDust, 0f);

            // Smoke rate: active only when 0 < health < 50% (up to 24/sec near 0%)
            float smokeRate = (healthFraction > 0.0 && healthFraction < 0.5)
                ? (float)(((0.5 - healthFraction) / 0.5) * 18.0 + 6.0)
                : 0f;
            SetRate(damageSmoke, smokeRate);

            // Fire rate: active only when 0 < health < 25% (up to 22/sec near 0%)
            float fireRate = (healthFraction > 0.0 && healthFraction < 0.25)
                ? (float)(((0.25 - healthFraction) / 0.25) * 14.0 + 8.0)
                : 0f;
            SetRate(damageFire, fireRate);

            // Repair sparks: active only while repairing
            float sparkRate = isRepairing ? 16.0f : 0f;
            SetRate(repairSparks, sparkRate);
        }

        /// <summary>
        /// SetRate calls Play or Stop only when the playing state actually has to change, so
        /// calling it every tick with the same rate causes no restarts.
        /// </summary>
        private static void SetRate(ParticleSystem ps, float rate)
        {
            if (ps == null)
            {
                return;
            }

            var emission = ps.emission;
            emission.rateOverTime = rate;

            if (rate > 0f)
            {
                if (!ps.isPlaying)
                {
                    ps.Play();
                }
            }
            else
            {
                if (ps.isPlaying)
                {
                    ps.Stop();
                }
            }
        }

        /// <summary>
        /// Only the emitter GameObjects are destroyed. The static material is left in place because
        /// other instances may still use it.
        /// </summary>
        public void Dispose()
        {
            if (damageSmoke != null) UnityEngine.Object.Destroy(damageSmoke.gameObject);
            if (damageFire != null) UnityEngine.Object.Destroy(damageFire.gameObject);
            if (repairSparks != null) UnityEngine.Object.Destroy(repairSparks.gameObject);
            if (constructionDust != null) UnityEngine.Object.Destroy(constructionDust.gameObject);
        }
    }
}
