/*
 * Adds deploy dressing to a truck: four stabiliser cubes and a beacon sphere, built once on the
 * first SetState call and parented under this object. SetState stores the state and shows the
 * props for any state but Mobile. Update reads that state every frame to colour the beacon,
 * blinking while not yet Deployed and pulsing once Deployed. One MaterialPropertyBlock, created
 * along with the props, serves both Tint and Update.
 */
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Client-side dressing for a deploying Supply Truck: four stabiliser pieces
    /// at the wheels and an amber beacon that blinks while the truck deploys
    /// and pulses once it is active.
    /// </summary>
    public sealed class SupplyTruckVisuals : MonoBehaviour
    {
        static readonly Color Amber = new Color(1f, 0.70f, 0.15f, 1f);

        readonly List<GameObject> props = new List<GameObject>();
        Renderer beacon;
        MaterialPropertyBlock block;
        SupplyDeployState state;

        public SupplyDeployState State => state;

        public void SetState(SupplyDeployState next)
        {
            // The props check makes the first call build the props even when the requested state
            // equals the field's default.
            if (next == state && props.Count > 0) return;
            state = next;
            EnsureProps();
            // Props are shown for any deploy state and hidden otherwise.
            bool deploying = state != SupplyDeployState.Mobile;
            for (int i = 0; i < props.Count; i++)
            {
                // Objects already in the wanted state are skipped, as when Deploying moves to
                // Deployed and everything stays shown.
                if (props[i] != null && props[i].activeSelf != deploying)
                    props[i].SetActive(deploying);
            }
        }

        void EnsureProps()
        {
            if (props.Count > 0) return;
            // Shared by Tint and Update. Each use calls Clear first, so colours set for one
            // renderer don't carry over to the next.
            block = new MaterialPropertyBlock();

            // Four short braces, one per wheel.
            var feet = new[]
            {
                new Vector3( 1.7f, 0.35f,  2.6f), new Vector3(-1.7f, 0.35f,  2.6f),
                new Vector3( 1.7f, 0.35f, -2.6f), new Vector3(-1.7f, 0.35f, -2.6f)
            };
            for (int i = 0; i < feet.Length; i++)
            {
                var strut = GameObject.CreatePrimitive(PrimitiveType.Cube);
                strut.name = "SupplyStabiliser";
                Strip(strut);
                strut.transform.SetParent(transform, false);
                strut.transform.localPosition = feet[i];
                strut.transform.localScale = new Vector3(0.9f, 0.7f, 0.9f);
                // Both colour names are set so the tint shows under URP or built-in shaders,
                // without making a new material per prop.
                Tint(strut.GetComponent<Renderer>(), new Color(0.35f, 0.33f, 0.22f, 1f));
                // Created hidden; SetState alone decides visibility.
                strut.SetActive(false);
                props.Add(strut);
            }

            var lamp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            lamp.name = "SupplyBeacon";
            Strip(lamp);
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = new Vector3(0f, 3.4f, 0.6f);
            lamp.transform.localScale = Vector3.one * 0.55f;
            beacon = lamp.GetComponent<Renderer>();
            if (beacon != null)
                beacon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lamp.SetActive(false);
            props.Add(lamp);
        }

        // A collider on a visual child would catch clicks meant for the
        // truck itself, so the primitive's collider is removed.
        static void Strip(GameObject go)
        {
            var col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);
        }

        void Tint(Renderer r, Color c)
        {
            if (r == null) return;
            block.Clear();
            block.SetColor("_BaseColor", c);
            block.SetColor("_Color", c);
            r.SetPropertyBlock(block);
        }

        void Update()
        {
            if (beacon == null || state == SupplyDeployState.Mobile) return;
            float t = Time.time;
            float glow;
            if (state == SupplyDeployState.Deployed)
            {
                // A sine pulse between 0.1 and 1.0, completing one cycle about every 1.57 s.
                glow = 0.55f + 0.45f * Mathf.Sin(t * 4f);
            }
            else
            {
                // Steady on/off blink while deploying.
                float phase = Mathf.Repeat(t * 6f, 1f);
                // Six cycles a second: t = 0.05 gives phase 0.3 and full glow, while t = 0.1 gives
                // phase 0.6 and 0.15.
                glow = phase < 0.5f ? 1f : 0.15f;
            }
            block.Clear();
            // Scaling a Color also scales its alpha, so alpha is put back to 1.
            Color c = Amber * glow; c.a = 1f;
            block.SetColor("_BaseColor", c);
            block.SetColor("_Color", c);
            // Emission runs at twice the base level, so at full glow it is Amber times 2.
            block.SetColor("_EmissionColor", Amber * (glow * 2f));
            beacon.SetPropertyBlock(block);
        }
    }
}
