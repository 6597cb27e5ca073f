/*
 * Runs short-lived visual effects on a fixed set of pre-built primitives: each slot owns one
 * sphere, one cube and one cylinder, and only the one matching the effect's shape is shown. Spawn
 * takes a free slot from a stack, records its timing, path, scale and color, and returns a handle
 * packing slot index and generation. Tick is called with the current time and shows, moves, tints
 * and expires active slots. Release and ResetMatchLifecycle return slots early, ReleaseSlot keeps
 * the active list and free stack in step, and Dispose destroys every object and the owned
 * material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using QuariRen.Core;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Maximum simultaneously active presentation effects. Capacity is fixed at
    /// construction; remaining slots stay free and are released back to the pool.
    /// </summary>
    public sealed class EffectPool : IDisposable
    {
        /// <summary>
        /// Kept at or below 511 so any slot index fits the 9-bit index field of a handle.
        /// </summary>
        public const int MaxCapacity = 256;
        /// <summary>
        /// Low priority spawns leave this share of capacity free, rounded up; Normal leaves
        /// HighReserve slots; any other priority may use every slot. With capacity 192, Low is
        /// refused once 144 are active and Normal once 184 are.
        /// </summary>
        public const float ReserveFraction = 0.25f;
        public const int HighReserve = 8;

        /// <summary>
        /// Cached property ids; Tick writes the color to both, since URP shaders read _BaseColor
        /// while Sprites/Default reads _Color.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Per-slot animation parameters, kept in a struct array and written in place through
        /// _slots[index] so no copy is modified by mistake.
        /// </summary>
        private struct SlotData
        {
            public EffectShape Shape;
            public EffectMotion Motion;
            public double StartTime;
            public double EndTime;
            public Vector3 StartPos;
            public Vector3 EndPos;
            public float ArcHeight;
            public Quaternion Rotation;
            public Vector3 StartScale;
            public Vector3 EndScale;
            public Color StartColor;
            public Color EndColor;
            public float PulseHz;
            /// <summary>
            /// Whether the shape object is currently active, so Tick toggles GameObjects only when
            /// visibility changes.
            /// </summary>
            public bool IsShown;
        }

        private readonly int _capacity;
        private int _activeCount;
        private long _droppedCount;
        private long _droppedLowPriority;
        private readonly string _materialSource;
        private readonly bool _transparencyConfigured;
        private bool _isDisposed;

        private Material _material;
        private readonly MaterialPropertyBlock _propertyBlock;

        private readonly GameObject[] _sphereObj;
        private readonly GameObject[] _cubeObj;
        private readonly GameObject[] _cylinderObj;

        private readonly Transform[] _sphereTransform;
        private readonly Transform[] _cubeTransform;
        private readonly Transform[] _cylinderTransform;

        private readonly MeshRenderer[] _sphereRenderer;
        private readonly MeshRenderer[] _cubeRenderer;
        private readonly MeshRenderer[] _cylinderRenderer;

        /// <summary>
        /// _activeIndices up to _activeCount is a dense list of in-use slots and _slotActiveIndex
        /// maps a slot back to its position there, making release an O(1) swap-remove; _freeIndices
        /// up to _freeCount is a stack of unused slots.
        /// </summary>
        private readonly int[] _activeIndices;
        private readonly int[] _slotActiveIndex;
        private readonly int[] _freeIndices;
        private int _freeCount;

        private readonly bool[] _slotActive;
        /// <summary>
        /// Generation last issued per slot, starting at 1; a handle is valid only while its
        /// generation matches and the slot is active.
        /// </summary>
        private readonly int[] _slotGenerations;
        private readonly SlotData[] _slots;

        public int Capacity => _capacity;
        public int ActiveCount => _activeCount;
        public long DroppedCount => _droppedCount;
        public long DroppedLowPriority => _droppedLowPriority;
        public string MaterialSource => _materialSource;
        public bool TransparencyConfigured => _transparencyConfigured;
        public bool PrimitiveFallback => true;
        public bool IsDisposed => _isDisposed;

        public EffectPool(Transform parent, int capacity = 192, Material materialTemplate = null)
        {
            // A request of 8 gives 16 and 1000 gives 256; three GameObjects are built per slot, so
            // 256 slots create 768 objects.
            _capacity = Mathf.Clamp(capacity, 16, MaxCapacity);
            _propertyBlock = new MaterialPropertyBlock();

            // A template is copied so the pool owns the material it later destroys; with a
            // template, transparency is reported as configured without inspecting it.
            if (materialTemplate != null)
            {
                _material = new Material(materialTemplate);
                _materialSource = materialTemplate.name;
                _transparencyConfigured = true;
            }
            else
            {
                // Without a template, shaders are tried in order: URP particle unlit, URP unlit,
                // then Sprites/Default. The material is then switched to alpha-blended
                // transparent, touching only properties the shader has.
                Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                string source = "Universal Render Pipeline/Particles/Unlit";
                if (shader == null)
                {
                    shader = Shader.Find("Universal Render Pipeline/Unlit");
                    source = "Universal Render Pipeline/Unlit";
                }
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                    source = "Sprites/Default";
                }

                if (shader != null)
                {
                    _material = new Material(shader);
                    _materialSource = source;
                    _transparencyConfigured = _material.HasProperty("_Surface") || _material.HasProperty("_SrcBlend");
                    if (_material.HasProperty("_Surface"))
                    {
                        _material.SetFloat("_Surface", 1.0f); // Transparent
                        _material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    }
                    if (_material.HasProperty("_AlphaClip"))
                    {
                        _material.SetFloat("_AlphaClip", 0f);
                    }
                    if (_material.HasProperty("_Blend"))
                    {
                        _material.SetFloat("_Blend", 0f); // Alpha
                    }
                    // Tag and render queue are set unconditionally so the material sorts with
                    // transparent geometry even if the shader lacks the blend properties.
                    _material.SetOverrideTag("RenderType", "Transparent");
                    _material.renderQueue = (int)RenderQueue.Transparent;
                    if (_material.HasProperty("_SrcBlend"))
                    {
                        _material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                    }
                    if (_material.HasProperty("_DstBlend"))
                    {
                        _material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                    }
                    if (_material.HasProperty("_ZWrite"))
                    {
                        _material.SetFloat("_ZWrite", 0f);
                    }
                }
                else
                {
                    // No shader found: the primitives keep the material CreatePrimitive gave them.
                    _material = null;
                    _materialSource = "default-material";
                    _transparencyConfigured = false;
                }
            }

            _sphereObj = new GameObject[_capacity];
            _cubeObj = new GameObject[_capacity];
            _cylinderObj = new GameObject[_capacity];

            _sphereTransform = new Transform[_capacity];
            _cubeTransform = new Transform[_capacity];
            _cylinderTransform = new Transform[_capacity];

            _sphereRenderer = new MeshRenderer[_capacity];
            _cubeRenderer = new MeshRenderer[_capacity];
            _cylinderRenderer = new MeshRenderer[_capacity];

            _activeIndices = new int[_capacity];
            _slotActiveIndex = new int[_capacity];
            _freeIndices = new int[_capacity];
            _slotActive = new bool[_capacity];
            _slotGenerations = new int[_capacity];
            _slots = new SlotData[_capacity];

            // The free stack is filled 0 to capacity-1 and popped from the top, so the first spawn
            // gets slot capacity-1.
            for (int i = 0; i < _capacity; i++)
            {
                _freeIndices[i] = i;
                _slotGenerations[i] = 1;

                _sphereObj[i] = CreatePrimitiveObject(PrimitiveType.Sphere, parent, _material, out _sphereTransform[i], out _sphereRenderer[i]);
                _cubeObj[i] = CreatePrimitiveObject(PrimitiveType.Cube, parent, _material, out _cubeTransform[i], out _cubeRenderer[i]);
                _cylinderObj[i] = CreatePrimitiveObject(PrimitiveType.Cylinder, parent, _material, out _cylinderTransform[i], out _cylinderRenderer[i]);
            }

            _freeCount = _capacity;
            _activeCount = 0;
        }

        private static GameObject CreatePrimitiveObject(PrimitiveType type, Transform parent, Material mat, out Transform tr, out MeshRenderer mr)
        {
            // The collider is removed so effects take no part in physics; shadows are off and the
            // object starts inactive until Tick shows it.
            GameObject go = GameObject.CreatePrimitive(type);
            Collider col = go.GetComponent<Collider>();
            if (col != null)
            {
                SafeDestroy(col);
            }
            mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                if (mat != null)
                {
                    mr.sharedMaterial = mat;
                }
            }

            tr = go.transform;
            // worldPositionStays false keeps the default local transform under the parent.
            tr.SetParent(parent, false);
            go.SetActive(false);

            return go;
        }

        /// <summary>
        /// Starts an effect. Returns a packed handle (generation &lt;&lt; 9 | index) or -1 when the
        /// pool is full and the effect is low priority. High priority gets a reserved free slot.
        /// </summary>
        public int Spawn(EffectShape shape, EffectPriority priority, double startTime, double endTime,
            Vector3 start, Vector3 end, EffectMotion motion, float arcHeight,
            Quaternion rotation, Vector3 startScale, Vector3 endScale,
            Color startColor, Color endColor, float pulseHz = 0f)
        {
            // Every refused spawn, for any reason, returns -1 and increments DroppedCount.
            if (_isDisposed)
            {
                _droppedCount++;
                return -1;
            }

            // Times, positions, arc height, pulse rate and scales must be finite, and the end must
            // come strictly after the start; colors and rotation are not checked.
            if (!CoreLimits.Finite(startTime) || !CoreLimits.Finite(endTime) || endTime <= startTime ||
                !CoreLimits.Finite(start.x) || !CoreLimits.Finite(start.y) || !CoreLimits.Finite(start.z) ||
                !CoreLimits.Finite(end.x) || !CoreLimits.Finite(end.y) || !CoreLimits.Finite(end.z) ||
                !CoreLimits.Finite(arcHeight) || !CoreLimits.Finite(pulseHz) ||
                !CoreLimits.Finite(startScale.x) || !CoreLimits.Finite(startScale.y) || !CoreLimits.Finite(startScale.z) ||
                !CoreLimits.Finite(endScale.x) || !CoreLimits.Finite(endScale.y) || !CoreLimits.Finite(endScale.z))
            {
                _droppedCount++;
                return -1;
            }

            int reserve = 0;
            if (priority == EffectPriority.Low)
            {
                reserve = (int)Math.Ceiling(_capacity * ReserveFraction);
            }
            else if (priority == EffectPriority.Normal)
            {
                reserve = HighReserve;
            }

            // DroppedLowPriority counts only refusals of Low effects.
            if (_activeCount >= (_capacity - reserve) || _freeCount <= 0)
            {
                _droppedCount++;
                if (priority == EffectPriority.Low)
                {
                    _droppedLowPriority++;
                }
                return -1;
            }

            // Pop a free slot and append it to the active list, recording its position for later
            // swap-removal.
            int index = _freeIndices[--_freeCount];
            int pos = _activeCount++;
            _activeIndices[pos] = index;
            _slotActiveIndex[index] = pos;
            _slotActive[index] = true;

            // Generation advances on every spawn within 15 bits and skips 0, so 32767 wraps to 1.
            // A slot spawned for the first time goes from 1 to 2.
            int generation = (_slotGenerations[index] + 1) & 0x7FFF;
            if (generation == 0)
            {
                generation = 1;
            }
            _slotGenerations[index] = generation;

            _slots[index].Shape = shape;
            _slots[index].Motion = motion;
            _slots[index].StartTime = startTime;
            _slots[index].EndTime = endTime;
            _slots[index].StartPos = start;
            _slots[index].EndPos = end;
            _slots[index].ArcHeight = arcHeight;
            _slots[index].Rotation = rotation;
            _slots[index].StartScale = startScale;
            _slots[index].EndScale = endScale;
            _slots[index].StartColor = startColor;
            _slots[index].EndColor = endColor;
            _slots[index].PulseHz = pulseHz;
            _slots[index].IsShown = false;

            // Objects stay hidden at spawn; Tick shows the right shape once now reaches StartTime.
            SetSlotGameObjectsActive(index, false);

            // Example: generation 2 in slot 5 gives (2 << 9) | 5 = 1029. Handles are never
            // negative, so -1 cannot collide with a real one.
            return (generation << 9) | (index & 0x1FF);
        }

        public bool IsActive(int handle)
        {
            if (handle < 0 || _isDisposed)
            {
                return false;
            }
            // Decodes the packed handle; a stale handle fails because its slot was released or
            // respawned with a newer generation.
            int index = handle & 0x1FF;
            if (index >= _capacity)
            {
                return false;
            }
            int generation = (handle >> 9) & 0x7FFF;
            return _slotActive[index] && _slotGenerations[index] == generation;
        }

        public void Release(int handle)
        {
            // Stale, foreign or already released handles are ignored, so a second release has no
            // effect.
            if (!IsActive(handle))
            {
                return;
            }
            int index = handle & 0x1FF;
            ReleaseSlot(index);
        }

        private void ReleaseSlot(int slot)
        {
            SetSlotGameObjectsActive(slot, false);
            _slots[slot].IsShown = false;
            _slotActive[slot] = false;

            // Swap-remove: the last active entry moves into the freed position and its back-index
            // is updated; if the freed slot was last, nothing moves. The generation is left as is
            // and advances on the slot's next spawn.
            int pos = _slotActiveIndex[slot];
            _activeCount--;
            if (pos < _activeCount)
            {
                int movedSlot = _activeIndices[_activeCount];
                _activeIndices[pos] = movedSlot;
                _slotActiveIndex[movedSlot] = pos;
            }

            _freeIndices[_freeCount++] = slot;
        }

        /// <summary>
        /// Showing activates only the object matching the slot's shape; hiding turns off all three.
        /// </summary>
        private void SetSlotGameObjectsActive(int slot, bool active)
        {
            if (!active)
            {
                _sphereObj[slot].SetActive(false);
                _cubeObj[slot].SetActive(false);
                _cylinderObj[slot].SetActive(false);
                return;
            }
            EffectShape shape = _slots[slot].Shape;
            _sphereObj[slot].SetActive(shape == EffectShape.Sphere);
            _cubeObj[slot].SetActive(shape == EffectShape.Cube);
            _cylinderObj[slot].SetActive(shape == EffectShape.Cylinder);
        }

        private Transform GetSlotTransform(int slot, EffectShape shape)
        {
            // Any shape other than Sphere or Cube falls back to the cylinder's parts.
            switch (shape)
            {
                case EffectShape.Sphere: return _sphereTransform[slot];
                case EffectShape.Cube: return _cubeTransform[slot];
                case EffectShape.Cylinder:
                default: return _cylinderTransform[slot];
            }
        }

        private MeshRenderer GetSlotRenderer(int slot, EffectShape shape)
        {
            switch (shape)
            {
                case EffectShape.Sphere: return _sphereRenderer[slot];
                case EffectShape.Cube: return _cubeRenderer[slot];
                case EffectShape.Cylinder:
                default: return _cylinderRenderer[slot];
            }
        }

        public void Tick(double now)
        {
            if (_isDisposed)
            {
                return;
            }

            // Walks the active list backwards so that a swap-remove at i moves in an entry already
            // handled this tick, and no entry is skipped or updated twice.
            for (int i = _activeCount - 1; i >= 0; i--)
            {
                int slot = _activeIndices[i];
                
                if (now >= _slots[slot].EndTime)
                {
                    ReleaseSlot(slot);
                    continue;
                }

                // Before StartTime the effect keeps its slot but stays hidden; if time moved back,
                // a shown effect is hidden again.
                if (now < _slots[slot].StartTime)
                {
                    if (_slots[slot].IsShown)
                    {
                        SetSlotGameObjectsActive(slot, false);
                        _slots[slot].IsShown = false;
                    }
                    continue;
                }

                if (!_slots[slot].IsShown)
                {
                    SetSlotGameObjectsActive(slot, true);
                    _slots[slot].IsShown = true;
                }

                // normalized is the elapsed fraction of the lifetime; for example, start 10, end
                // 12 and now 11 give 0.5. Durations under a microsecond jump straight to 1.
                double dur = _slots[slot].EndTime - _slots[slot].StartTime;
                float normalized = dur > 1e-6
                    ? Mathf.Clamp01((float)((now - _slots[slot].StartTime) / dur))
                    : 1.0f;

                // Easing applies to the path only: at normalized 0.5, EaseIn gives 0.25, EaseOut
                // 0.75 and Accelerate about 0.19. Static stays at StartPos, as does any unknown
                // motion.
                float motionT;
                switch (_slots[slot].Motion)
                {
                    case EffectMotion.Static:
                        motionT = 0.0f;
                        break;
                    case EffectMotion.Linear:
                    case EffectMotion.Arc:
                        motionT = normalized;
                        break;
                    case EffectMotion.EaseIn:
                        motionT = normalized * normalized;
                        break;
                    case EffectMotion.EaseOut:
                        motionT = 1.0f - (1.0f - normalized) * (1.0f - normalized);
                        break;
                    case EffectMotion.Accelerate:
                        motionT = Mathf.Pow(normalized, 2.4f);
                        break;
                    default:
                        motionT = 0.0f;
                        break;
                }

                Vector3 pos = Vector3.LerpUnclamped(_slots[slot].StartPos, _slots[slot].EndPos, motionT);
                // Arc adds a sine hump on y that is 0 at both ends and peaks halfway, where
                // normalized 0.5 adds the full ArcHeight.
                if (_slots[slot].Motion == EffectMotion.Arc)
                {
                    pos.y += Mathf.Sin(Mathf.PI * normalized) * _slots[slot].ArcHeight;
                }

                // Scale and color always follow plain linear time, whatever the motion.
                Vector3 scale = Vector3.LerpUnclamped(_slots[slot].StartScale, _slots[slot].EndScale, normalized);
                Color color = Color.LerpUnclamped(_slots[slot].StartColor, _slots[slot].EndColor, normalized);

                // Pulsing overrides the blended alpha: now * PulseHz is used as radians, and alpha
                // swings between 40% and 100% of the start alpha, so a start alpha of 1 varies
                // over 0.4 to 1.
                if (_slots[slot].PulseHz > 0.0f)
                {
                    float pulseNorm = (Mathf.Sin((float)(now * _slots[slot].PulseHz)) + 1.0f) * 0.5f;
                    color.a = Mathf.Lerp(_slots[slot].StartColor.a * 0.4f, _slots[slot].StartColor.a, pulseNorm);
                }

                EffectShape shape = _slots[slot].Shape;
                Transform tr = GetSlotTransform(slot, shape);
                MeshRenderer mr = GetSlotRenderer(slot, shape);

                tr.position = pos;
                tr.rotation = _slots[slot].Rotation;
                tr.localScale = scale;

                // A per-renderer property block tints each object without creating material
                // instances; the one shared block is cleared so no value from the previous slot
                // carries over.
                _propertyBlock.Clear();
                _propertyBlock.SetColor(BaseColorId, color);
                _propertyBlock.SetColor(ColorId, color);
                mr.SetPropertyBlock(_propertyBlock);
            }
        }

        /// <summary>
        /// Releases every active slot and leaves every object inactive. Capacity and pre-created
        /// objects are reused for the next match.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            // Releasing from the end of the active list means ReleaseSlot never has to move an
            // entry; handles issued earlier report inactive afterwards.
            while (_activeCount > 0)
            {
                int slot = _activeIndices[_activeCount - 1];
                ReleaseSlot(slot);
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Slots are released first so every handle reads inactive. After the flag is set,
            // Spawn refuses, Tick does nothing and a second Dispose returns at once.
            ResetMatchLifecycle();
            _isDisposed = true;

            for (int i = 0; i < _capacity; i++)
            {
                SafeDestroy(_sphereObj[i]);
                SafeDestroy(_cubeObj[i]);
                SafeDestroy(_cylinderObj[i]);
            }

            // The pool owns its material, whether copied from a template or built from a shader,
            // so it is destroyed here.
            if (_material != null)
            {
                SafeDestroy(_material);
                _material = null;
            }
        }

        private static void SafeDestroy(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }
            // Destroy is deferred to the end of the frame and is not allowed in edit mode, which
            // needs DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(obj);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }
    }
}
