using System;
using System.Collections.Generic;
using QuariRen.Definitions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace QuariRen.Presentation
{
    // Helicopter crash-and-burn animation.
    //
    // On a vehicle's death a clone of its visual, stripped of every component except
    // transforms, meshes, mesh renderers and LOD groups, spirals toward the ground
    // while nose-diving and trailing smoke and fire. When it reaches the ground, the
    // caller's impact callback runs at the impact point.
    //
    // The trajectory is analytic: position and rotation are set every frame from the
    // normalized crash time, so the effect needs no rigidbody component.
    public sealed class AircraftCrash : MonoBehaviour
    {
        public const float Duration = 2.2f;
        public const int MaxActive = 6;

        private const float Turns = 1.5f;
        private const float PitchDeg = 36f;
        private const float RollDeg = 65f;
        private const float ForwardDistance = 18f;
        private const float SpiralRadius = 3.5f;
        private static readonly List<AircraftCrash> Active = new List<AircraftCrash>();

        private Vector3 _start;
        private Quaternion _startRot;
        private Vector3 _forward;
        private Vector3 _right;
        private float _groundY;
        private float _spin;
        private float _elapsed;
        private Action<Vector3> _onImpact;
        private ParticleSystem _smoke;
        private ParticleSystem _fire;

        public static int ActiveCount { get { return Active.Count; } }

        // Instantiates the dead unit's visual at its death position and starts the crash.
        // Returns false when the caller should fall back to an immediate explosion (cap
        // reached, Low quality tier, no visual, or no renderers after stripping).
        // onImpact receives the impact point just above groundY.
        public static bool Spawn(GameObject source, Transform parent, float groundY, int seed, Action<Vector3> onImpact)
        {
            if (source == null || Active.Count >= MaxActive)
                return false;
            if (RenderQualityController.CurrentTier == GraphicsQuality.Low)
                return false;

            // Instantiate from an inactive source so the clone's scripts do not run
            // Awake/OnEnable before they are stripped; the source's state is restored.
            bool sourceWasActive = source.activeSelf;
            source.SetActive(false);
            GameObject clone;
            try
            {
                clone = Instantiate(source, source.transform.position, source.transform.rotation, parent);
            }
            finally
            {
                source.SetActive(sourceWasActive);
            }
            clone.name = "[AircraftCrash]";
            // The clone takes the source's world scale as local scale, which keeps the visual the
            // same size only when the parent is unscaled.
            clone.transform.localScale = source.transform.lossyScale;

            // Stripping must finish before the clone is activated, or removed scripts and
            // colliders would briefly run.
            StripToRenderers(clone);
            // A source made only of scripts and colliders leaves nothing to draw, so the caller
            // falls back.
            if (clone.GetComponentInChildren<Renderer>(true) == null)
            {
                Destroy(clone);
                return false;
            }

            clone.AddComponent<AircraftCrash>().Init(groundY, seed, onImpact);
            clone.SetActive(true);
            return true;
        }

        public static void ClearAll()
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                if (Active[i] != null)
                    Destroy(Active[i].gameObject);
            }
            // Clear runs after the loop because Destroy is deferred and OnDestroy removes entries
            // only later.
            Active.Clear();
        }

        // Deletes every component from the clone except transforms, meshes, mesh renderers
        // and LOD groups. The first pass removes scripts, the second everything else left;
        // anything that cannot be removed is skipped.
        private static void StripToRenderers(GameObject root)
        {
            // Collected once up front; entries destroyed in the first pass compare equal to null
            // in the second and are skipped.
            Component[] all = root.GetComponentsInChildren<Component>(true);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = all.Length - 1; i >= 0; i--)
                {
                    Component c = all[i];
                    if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer ||
                        c is SkinnedMeshRenderer || c is LODGroup)
                        continue;
                    // Scripts go first because they may require other components, which then
                    // cannot be removed until the script is gone.
                    if (pass == 0 && !(c is MonoBehaviour))
                        continue;
                    try { DestroyImmediate(c); }
                    catch (Exception) { }
                }
            }
        }

        private void Init(float groundY, int seed, Action<Vector3> onImpact)
        {
            _start = transform.position;
            _startRot = transform.rotation;
            _groundY = groundY;
            _onImpact = onImpact;
            // Even seeds spiral one way and odd seeds the other, so a given seed always crashes
            // the same way.
            _spin = (seed & 1) == 0 ? 1f : -1f;

            Vector3 f = transform.forward;
            f.y = 0f;
            // A purely vertical forward vector flattens to near zero, so the crash falls back to
            // world forward instead of normalizing a zero vector.
            _forward = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
            // Clockwise perpendicular of the flattened forward in the XZ plane; forward (0,0,1)
            // gives right (1,0,0).
            _right = new Vector3(_forward.z, 0f, -_forward.x);

            _smoke = CreateTrail("CrashSmoke", new Color(0.10f, 0.10f, 0.11f, 0.75f), 1.6f, 4.5f, 0.8f, 1.3f, 30f);
            _fire = CreateTrail("CrashFire", new Color(1f, 0.55f, 0.15f, 0.9f), 0.9f, 2f, 0.25f, 0.45f, 26f);
            Active.Add(this);
        }

        // Child trail particle system, rendered with the environment's weather material.
        private ParticleSystem CreateTrail(string name, Color color, float size0, float size1, float life0, float life1, float rate)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup, since several main module settings cannot change
            // while the system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // World simulation space lets particles stay behind as the clone moves, forming a
            // trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.0f);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.startColor = color;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.6f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = EnvironmentController.GetWeatherMaterial();
            ps.Play();
            return ps;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / Duration);
            // Squaring t makes the fall accelerate: at half time only a quarter of the height is
            // lost. The 0.4 lift keeps the impact point just above the ground.
            float height = Mathf.Lerp(_start.y, _groundY + 0.4f, t * t);
            // Ease-in spin: slow at first, faster toward impact.
            float angleDeg = _spin * Turns * 360f * (0.4f * t + 0.6f * t * t);
            // The spiral radius is zero at both ends and peaks at mid-crash, so the start matches
            // the death position and the path narrows again into the impact.
            float lateral = SpiralRadius * Mathf.Sin(t * Mathf.PI);
            float a = angleDeg * Mathf.Deg2Rad;
            Vector3 p = new Vector3(_start.x, 0f, _start.z)
                        + _forward * (ForwardDistance * t)
                        + _right * (Mathf.Sin(a) * lateral)
                        + _forward * ((Mathf.Cos(a) - 1f) * lateral * 0.5f);
            Vector3 pos = new Vector3(p.x, height, p.z);

            if (t >= 1f)
            {
                // Impact: the caller handles the impact point, the smoke trail is
                // detached to fade out, the fire trail and this instance go away.
                Active.Remove(this);
                // A throwing callback is only logged, so the cleanup below still runs and the
                // crash cannot stay alive at the ground.
                try { _onImpact?.Invoke(pos); }
                catch (Exception e) { Debug.LogWarning("[CC] Aircraft crash impact failed: " + e.Message); }
                if (_smoke != null)
                {
                    // Detached with its world position kept so the already emitted smoke outlives
                    // the destroyed clone and fades over 1.5 seconds.
                    _smoke.transform.SetParent(transform.parent, true);
                    _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    Destroy(_smoke.gameObject, 1.5f);
                }
                if (_fire != null)
                    Destroy(_fire.gameObject);
                Destroy(gameObject);
                return;
            }

            // Nose-dive: pitch and roll ramp in over the first 80% of the crash, then hold.
            float p01 = Mathf.Clamp01(t * 1.25f);
            // The spin turns about world up before the start rotation, while pitch and roll apply
            // in the aircraft's own frame.
            Quaternion rot = Quaternion.Euler(0f, angleDeg, 0f) * _startRot
                             * Quaternion.Euler(PitchDeg * p01, 0f, _spin * RollDeg * p01);
            transform.SetPositionAndRotation(pos, rot);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
        }
    }
}
