/*
 * Drives a first-person view of one possessed unit and hands control back to an RTS camera
 * afterwards. BindPossession records the RTS camera pose, disables that camera, locks the cursor,
 * sets the unit's renderers to shadows-only where needed, builds a viewmodel and starts an Enter
 * transition; UnbindPossession undoes this, then either re-enables the RTS camera directly or
 * starts an Exit transition that re-enables it when it finishes. Each Update reads touch, mouse,
 * keyboard and gamepad through PointerLockGate and publishes one sample through OnInputSampled.
 * The host reports real shots back through NotifyHostShot, which adds only flash, audio and a
 * tracer. Yaw and pitch are stored in degrees and published in radians.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Only one possession is held at a time. Camera placement runs in Update and again in
    /// LateUpdate, and the transition blend is applied last so that it overrides the placed pose.
    /// </summary>
    public sealed class FpsCameraRig : MonoBehaviour
    {
        /// <summary>
        /// Used only in dog mode: the camera sits 3.6 units back along the look direction from a
        /// point 1.7 units above the unit's root.
        /// </summary>
        public const float DogChaseDistance = 3.6f;
        public const float DogChaseHeight = 1.7f;

        /// <summary>
        /// These match the initial values of the serialized gamepad fields below and the default
        /// parameters of the static gamepad helpers.
        /// </summary>
        public const float GamepadDefaultDeadZone = 0.18f;
        public const float GamepadDefaultLookDegreesPerSecond = 220f;
        public const float GamepadDefaultLookRampSeconds = 0.35f;
        public const float GamepadDefaultTriggerThreshold = 0.35f;

        /// <summary>
        /// Awake fills any reference left empty in the inspector.
        /// </summary>
        [Header("Camera & Rig References")]
        [SerializeField] private Camera targetCamera;
        [SerializeField] private RtsCamera rtsCamera;
        [SerializeField] private FpsHud fpsHud;
        [SerializeField] private AudioManager audioManager;
        [SerializeField] private FpsTouchControls touchControls;
        /// <summary>
        /// Replacing the controls does not call Bind on them, so they receive the definition and
        /// weapon profile only at the next BindPossession.
        /// </summary>
        public FpsTouchControls TouchControls { get { return touchControls; } }
        public void BindTouchControls(FpsTouchControls controls) { touchControls = controls; }

        /// <summary>
        /// Arguments in order: unit key, sequence number, move x, move y, yaw in radians, pitch in
        /// radians, firing, semi-auto. The meaning of the move pair depends on the unit:
        /// world-space x/z for infantry and gunships, raw strafe/forward for other air units, and
        /// the rig's drive values for ground vehicles. Pitch is the negated camera pitch, so
        /// looking up gives a positive value.
        /// </summary>
        public Action<EntityKey, long, float, float, float, float, bool, bool> OnInputSampled;
        /// <summary>
        /// Casts a ray and reports a hit and its impact point. Only Hit and ImpactPoint are read in
        /// this class; it is used for vehicle aim and for helicopter ground probes.
        /// </summary>
        public Func<Ray, (bool Hit, EntityKey Enemy, Vector3 ImpactPoint)> TargetResolver;
        /// <summary>
        /// When Active, Yaw and Pitch are read as radians. They feed the trig in ExecuteVehicleFire
        /// and are passed on unchanged in SamplePausedInput, and callers fall back to the camera
        /// angles when Active is false.
        /// </summary>
        public Func<(bool Active, float Yaw, float Pitch)> TurretResolver;
        /// <summary>Sprint: fired on left-stick click while possessed.</summary>
        public Action OnSprintRequested;

        [Header("Aim & Look Settings")]
        [SerializeField] private float mouseSensitivity = 2.5f;
        /// <summary>
        /// Camera pitch is clamped to this range in degrees after every look update and every
        /// recoil kick.
        /// </summary>
        [SerializeField] private float pitchMin = -80f;
        [SerializeField] private float pitchMax = 80f;
        /// <summary>
        /// Only one of these three heights is chosen at bind time, and only the non-vehicle eye
        /// path uses it.
        /// </summary>
        [SerializeField] private float defaultInfantryEyeHeight = 1.7f;
        [SerializeField] private float defaultVehicleEyeHeight = 2.2f;
        [SerializeField] private float defaultDogEyeHeight = 0.65f;

        [Header("Gamepad")]
        [SerializeField] private float gamepadDeadZone = 0.18f;
        /// <summary>
        /// Maximum look rate at full stick deflection once the ramp has completed.
        /// </summary>
        [SerializeField] private float gamepadLookDegreesPerSecond = 220f;
        [SerializeField] private float gamepadLookRampSeconds = 0.35f;
        [SerializeField] private float gamepadTriggerThreshold = 0.35f;

        [Header("Viewmodel Settings")]
        [SerializeField] private float walkBobFrequency = 9.0f;
        /// <summary>
        /// Bob amplitudes are in local viewmodel units; swayIntensity scales the per-frame look
        /// delta into a viewmodel offset.
        /// </summary>
        [SerializeField] private float walkBobAmount = 0.015f;
        [SerializeField] private float swayIntensity = 0.005f;

        /// <summary>
        /// Owned by this component and disposed in OnDestroy; it is bound for ground and air units
        /// and unbound otherwise.
        /// </summary>
        private readonly FpsVehicleRig vehicleRig = new FpsVehicleRig();
        public FpsWeaponProfile Profile => profile;
        public bool IsScopedView => isScopedView;
        public bool IsVehicle => isVehicle;
        public bool IsAir => isAir;
        public FpsVehicleRig Vehicle => vehicleRig;
        /// <summary>
        /// True while the gate holds authority back because the pointer lost its lock outside touch
        /// mode.
        /// </summary>
        public bool IsPointerPaused => pointerGate.Paused;

        /// <summary>
        /// Read from the camera at each BindPossession and written back to it on unbind, so scoping
        /// never leaves a lasting FOV change.
        /// </summary>
        private float baseFov = 60f;
        private string currentDefinitionId = string.Empty;
        /// <summary>
        /// Records which definition the cached viewmodel was built for, so that EnsureViewmodel can
        /// reuse it across possessions of the same unit type.
        /// </summary>
        private string createdDefinitionId = string.Empty;
        private float eyeHeight = 1.7f;
        private bool isVehicle;
        private bool isAir;
        private FpsWeaponProfile profile;

        private float attackRate = 0.5f;
        /// <summary>
        /// Kind and progress for the Enter, Exit and Death camera transitions; the fields below
        /// hold the endpoints for the blend.
        /// </summary>
        private readonly FpsTransitions transitions = new FpsTransitions();
        private Vector3 transitionFromPosition;
        private Vector3 transitionToPosition;
        private Vector3 transitionReturnTarget;
        private Quaternion transitionFromRotation;
        private Quaternion transitionToRotation;
        /// <summary>
        /// Non-null from BeginDeathTransition until UnbindPossession. While set, input stays locked
        /// and the unbind skips the Exit camera blend.
        /// </summary>
        private Vector3? deathPosition;
        public bool IsDying => transitions.IsDeath;
        /// <summary>
        /// Locked during transitions that lock input and for the whole time a death position is
        /// recorded, including after the death transition has finished.
        /// </summary>
        public bool IsInputLocked => transitions.InputLocked || deathPosition.HasValue;
        /// <summary>
        /// True once a death has been recorded and its transition has run out, while the unit is
        /// still bound.
        /// </summary>
        public bool DeathFinished => deathPosition.HasValue && !transitions.IsActive;
        public FpsTransitions Transitions => transitions;
        public bool IsTransitionActive => transitions.IsActive;
        public Vector3? DeathPosition => deathPosition;

        /// <summary>
        /// Set from the weapon type (Claws), not from the definition id; it chooses the chase
        /// camera instead of the eye camera.
        /// </summary>
        private bool isDog;
        private bool isScopedView;
        private bool isPossessed;
        private EntityKey possessedKey;
        private Transform possessedRoot;
        private Transform turretTransform;

        /// <summary>
        /// Yaw and pitch are in degrees. Yaw is reduced with %, so it stays within (-360, 360) and
        /// keeps its sign; pitch is clamped to [pitchMin, pitchMax].
        /// </summary>
        private float currentYaw;
        private float currentPitch;

        /// <summary>
        /// Falls back to the last root position seen in Update, so a destroyed unit still reports
        /// where it was.
        /// </summary>
        public Vector3 PossessedPosition => possessedRoot != null ? possessedRoot.position : lastRootPosition;
        public bool IsPossessed => isPossessed;
        public EntityKey PossessedKey => possessedKey;
        public float CurrentYaw => currentYaw;
        public float CurrentPitch => currentPitch;
        public Vector3 CameraPosition => targetCamera != null ? targetCamera.transform.position : transform.position;
        public Vector3 CameraForward => targetCamera != null ? targetCamera.transform.forward : transform.forward;

        /// <summary>
        /// The RTS ground target at bind time. Unbind resumes there only when neither a death
        /// position nor a live root is available.
        /// </summary>
        private Vector3 savedRtsTarget;
        private GameObject viewmodelRoot;
        private Transform muzzleTransform;
        private Light muzzleFlashLight;
        private GameObject muzzleFlashMesh;
        private float muzzleFlashTimer;

        private Light flashlightLight;
        private Renderer flashlightLensRenderer;
        private Material flashlightLensMat;
        /// <summary>
        /// Toggled with L or T. It forces the flashlight on in addition to night time.
        /// </summary>
        private bool flashlightManualToggle;

        /// <summary>
        /// walkTimer advances only while the unit is actually moving. forwardThrust, sway and roll
        /// are eased offsets applied to the viewmodel.
        /// </summary>
        private float walkTimer;
        private float forwardThrust;
        private Vector3 currentSway;
        private float currentRoll;
        /// <summary>
        /// Decides whether desktop input has authority and whether firing is allowed. It is reset
        /// on bind and unbind so no latch carries over.
        /// </summary>
        private readonly PointerLockGate pointerGate = new PointerLockGate();
        /// <summary>
        /// Original shadow modes of the body renderers hidden for infantry. This list is separate
        /// from gunnerHidden, and each list restores only its own entries.
        /// </summary>
        private readonly List<(Renderer renderer, ShadowCastingMode mode)> hiddenRenderers = new List<(Renderer, ShadowCastingMode)>();

        private float fireCooldown;
        private WeaponType weaponType;
        /// <summary>
        /// Both values spike in ExecuteFire and decay toward zero in UpdateViewmodelTransform.
        /// </summary>
        private float recoilOffset;
        private float recoilPitch;

        private LineRenderer tracerLine;
        /// <summary>
        /// Seconds left before the tracer line is disabled; ticked in Update.
        /// </summary>
        private float tracerTimer;
        private FpsViewmodelFactory viewmodelFactory;
        /// <summary>
        /// Pre-incremented on every published sample, so values keep rising across possessions and
        /// are never reset.
        /// </summary>
        private long inputSeq;
        private Vector3 lastRootPosition;
        /// <summary>
        /// False right after binding, so the first frame reports zero distance instead of a jump
        /// from the previous unit's position.
        /// </summary>
        private bool hasLastRootPosition;
        /// <summary>
        /// Seconds the right stick has been outside the dead zone. It resets to 0 as soon as the
        /// stick returns inside it, which restarts the look ramp.
        /// </summary>
        private float gamepadLookHeld;

        private void Awake()
        {
            // Any reference still empty after these lookups stays null, and every later use checks
            // for that.
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }

            if (rtsCamera == null)
            {
                rtsCamera = FindFirstObjectByType<RtsCamera>();
            }

            if (audioManager == null)
            {
                audioManager = FindFirstObjectByType<AudioManager>();
            }

            if (fpsHud == null)
            {
                fpsHud = GetComponent<FpsHud>();
                if (fpsHud == null)
                {
                    // A HUD is always present after Awake: one is added when none is found on this
                    // object.
                    fpsHud = gameObject.AddComponent<FpsHud>();
                }
            }

            // Lookup only; touch controls are never created here.
            if (touchControls == null)
            {
                touchControls = GetComponent<FpsTouchControls>();
            }
        }

        /// <summary>
        /// Replaces the audio target. PlayWeaponAudio searches the scene again only while this is
        /// null.
        /// </summary>
        public void BindAudio(AudioManager audio)
        {
            audioManager = audio;
        }

        public void BindPossession(EntityKey key, Transform unitRoot, string definitionId, string displayName, double hp, double maxHp, Transform optionalTurret = null)
        {
            // A null root returns before any state changes, so a previous possession, if any,
            // stays fully in place.
            if (unitRoot == null)
            {
                return;
            }

            possessedKey = key;
            possessedRoot = unitRoot;
            turretTransform = optionalTurret;

            currentDefinitionId = definitionId ?? string.Empty;
            // Unknown definitions fall back to no weapon and a 0.5 attack rate. Known ones are
            // clamped to at least 0.12; for example, a rate of 0.05 becomes 0.12.
            if (UnitDefinitions.TryGet(currentDefinitionId, out UnitDefinition def) && def != null)
            {
                weaponType = def.WeaponType;
                attackRate = (float)Math.Max(0.12, def.AttackRate);
            }
            else
            {
                weaponType = WeaponType.None;
                attackRate = 0.5f;
            }

            fireCooldown = 0f;
            // The profile decides crosshair, scope, fire mode, recoil and tracer look for the rest
            // of the possession.
            profile = FpsWeaponProfiles.For(currentDefinitionId, weaponType);
            isDog = weaponType == WeaponType.Claws;
            isScopedView = false;
            // Captured before anything scopes, so this is the FOV that UpdateScope eases back to.
            if (targetCamera != null)
            {
                baseFov = targetCamera.fieldOfView;
            }

            // The id check for the dog comes first. After it, a turret or a vehicle-category id
            // picks the vehicle height, and everything else uses the infantry height.
            if (string.Equals(definitionId, "AttackDog", StringComparison.OrdinalIgnoreCase))
            {
                eyeHeight = defaultDogEyeHeight;
            }
            else if (optionalTurret != null || IsVehicleCategory(definitionId))
            {
                eyeHeight = defaultVehicleEyeHeight;
            }
            else
            {
                eyeHeight = defaultInfantryEyeHeight;
            }

            // The blend start defaults to the current camera pose and is overwritten by the RTS
            // camera pose when one exists. The RTS camera is disabled so it stops moving the
            // camera.
            transitionFromPosition = targetCamera != null ? targetCamera.transform.position : transform.position;
            transitionFromRotation = targetCamera != null ? targetCamera.transform.rotation : transform.rotation;

            if (rtsCamera != null)
            {
                transitionFromPosition = rtsCamera.transform.position;
                transitionFromRotation = rtsCamera.transform.rotation;
                savedRtsTarget = rtsCamera.GroundTarget;
                rtsCamera.enabled = false;
            }

            // Prefers the hull child, then the visuals child, then the root itself for the initial
            // facing.
            Transform body = unitRoot.Find("Visuals/Hull") ?? unitRoot.Find("Visuals") ?? unitRoot;
            // With no visuals child the root's backward vector is used. Yaw comes from atan2(x,
            // z): for example, a forward of (1, 0, 0) gives 90 degrees.
            Vector3 viewForward = optionalTurret != null ? optionalTurret.forward : (body != unitRoot ? body.forward : -unitRoot.forward);
            currentYaw = Mathf.Atan2(viewForward.x, viewForward.z) * Mathf.Rad2Deg;
            // Helicopters start with a positive pitch of 15 degrees, which tilts the camera
            // downward, and other units start level.
            currentPitch = FpsVehicleRig.IsHelicopterUnit(definitionId) ? 15f : 0f;

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            if (targetCamera != null)
            {
                // The near plane is set to 0.05 here and is not changed back on unbind.
                targetCamera.nearClipPlane = 0.05f;
            }

            // Builds or reuses the viewmodel and reactivates it; this needs the camera, so nothing
            // is built without one.
            EnsureViewmodel(currentDefinitionId);

            // Only foot units have their body switched to shadows-only, so the first-person view
            // does not show the unit's own mesh while it still casts a shadow. Vehicles, air units
            // and dogs keep their renderers.
            bool hideFirstPersonBody = !IsVehicleCategory(definitionId) && !isDog && !FpsVehicleRig.IsAirUnit(definitionId);
            hiddenRenderers.Clear();
            if (hideFirstPersonBody && unitRoot != null)
            {
                var renderers = unitRoot.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r != null)
                    {
                        hiddenRenderers.Add((r, r.shadowCastingMode));
                        r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    }
                }
            }

            isPossessed = true;
            hasLastRootPosition = false;
            gamepadLookHeld = 0f;
            // Clears any pause or fire latch left from before, so the first frame starts with
            // input authority.
            pointerGate.Reset();

            // Ground and air flags both come from the rig's id checks. Either one binds the rig
            // and takes the vehicle paths in Update and UpdateCameraTransform.
            isVehicle = FpsVehicleRig.IsGroundVehicle(definitionId);
            isAir = FpsVehicleRig.IsAirUnit(definitionId);
            if (isVehicle || isAir)
            {
                vehicleRig.Bind(definitionId);
            }
            else
            {
                vehicleRig.Unbind();
            }

            // Route the selected definition and weapon profile to the touch controls.
            if (touchControls != null) { touchControls.Bind(currentDefinitionId, profile); }

            // Resets every HUD element that a previous possession may have left on.
            if (fpsHud != null)
            {
                fpsHud.SetData(true, displayName, hp, maxHp);
                fpsHud.SetCrosshair(profile.CrosshairStyle);
                fpsHud.SetScoped(false);
                fpsHud.SetPointerResume(false);
                fpsHud.SetTurretMarker(false, Vector2.zero);
            }

            deathPosition = null;
            // The Enter transition starts before the camera is placed. ApplyTransitionCamera then
            // blends from the recorded RTS pose toward the newly placed pose at the current
            // progress.
            transitions.Begin(FpsTransitionKind.Enter);
            UpdateCameraTransform();
            ApplyTransitionCamera();
        }

        /// <summary>
        /// Ignored when nothing is possessed, so late telemetry cannot reopen the HUD.
        /// </summary>
        public void UpdateTelemetry(string displayName, double hp, double maxHp)
        {
            if (isPossessed && fpsHud != null)
            {
                fpsHud.SetData(true, displayName, hp, maxHp);
            }
        }

        public void UnbindPossession()
        {
            // Calling this twice is harmless: the second call returns here.
            if (!isPossessed)
            {
                return;
            }

            // Restores any renderers hidden for the gunner view before the root reference is
            // dropped.
            SetGunnerHidden(false);
            // Leave no latched pointer state for the next BindPossession.
            pointerGate.Reset();

            // The state flags are cleared first, so a transition or Update that runs after this
            // point sees the rig as unpossessed.
            isPossessed = false;
            isVehicle = false;
            isAir = false;
            isDog = false;
            // FOV is always reset, since an unfinished ease back from scope can leave it between zoom and base.
            if (targetCamera != null) { targetCamera.fieldOfView = baseFov; }
            isScopedView = false;
            vehicleRig.Unbind();
            if (touchControls != null) { touchControls.Unbind(); }

            // After a death the exit blend is skipped and the RTS camera is placed directly at the
            // death position.
            bool skipRtsRestore = deathPosition.HasValue;
            Vector3 resumeAt = skipRtsRestore
                ? deathPosition.Value
                : (possessedRoot != null ? possessedRoot.position : savedRtsTarget);

            // Puts each body renderer back to its recorded shadow mode. Renderers destroyed in the
            // meantime are skipped.
            for (int i = 0; i < hiddenRenderers.Count; i++)
            {
                (Renderer renderer, ShadowCastingMode mode) = hiddenRenderers[i];
                if (renderer != null)
                {
                    renderer.shadowCastingMode = mode;
                }
            }
            hiddenRenderers.Clear();

            possessedRoot = null;
            turretTransform = null;
            possessedKey = default;
            currentDefinitionId = string.Empty;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // These objects are deactivated rather than destroyed, so the next possession can
            // reuse them.
            if (viewmodelRoot != null)
            {
                viewmodelRoot.SetActive(false);
            }

            if (flashlightLight != null)
            {
                flashlightLight.enabled = false;
            }

            if (muzzleFlashLight != null)
            {
                muzzleFlashLight.enabled = false;
            }

            if (muzzleFlashMesh != null)
            {
                muzzleFlashMesh.SetActive(false);
            }

            if (tracerLine != null)
            {
                tracerLine.enabled = false;
            }

            if (fpsHud != null)
            {
                fpsHud.SetPointerResume(false);
                fpsHud.Hide();
            }

            // If the Exit transition starts, the RTS camera is re-enabled only when that
            // transition ends, in AdvanceTransitions or FinishTransitionNow; otherwise it resumes
            // here at once.
            if (rtsCamera != null)
            {
                if (skipRtsRestore || !BeginExitCameraTransition(resumeAt))
                {
                    rtsCamera.enabled = true;
                    rtsCamera.SetTarget(resumeAt);
                }
            }

            // Cleared last, because the RTS branch above reads it through skipRtsRestore.
            deathPosition = null;
        }

        private void Update()
        {
            // Transitions advance even when nothing is possessed, so an Exit blend keeps running
            // after unbind.
            AdvanceTransitions(Time.deltaTime);

            if (!isPossessed)
            {
                return;
            }

            // The unit's root has been destroyed. Without an input lock this unbinds at once;
            // while dying it keeps sending idle samples and leaves the unbind to other code.
            if (possessedRoot == null)
            {
                if (!IsInputLocked) { UnbindPossession(); return; }
                SamplePausedInput();
                return;
            }

            Mouse mouse = Mouse.current;
            Gamepad gamepad = Gamepad.current;

            // Pointer arbiter. Touch mode must not lock; LMB locked resumes + latches Auto.
            bool touchActive = touchControls != null && touchControls.IsActive;
            // Touch mode makes the gate inactive, so a touch session never pauses or latches.
            bool fireHeld = mouse != null && mouse.leftButton.isPressed;
            // True only on the click that resumes an unlocked pointer, which must lock the cursor
            // again.
            if (pointerGate.Tick(!touchActive, Cursor.lockState == CursorLockMode.Locked,
                                 mouse != null && mouse.leftButton.wasPressedThisFrame, fireHeld))
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            if (fpsHud != null) { fpsHud.SetPointerResume(pointerGate.Paused); }

            // While paused the camera still follows the unit and the host still receives idle
            // samples with no movement and no fire.
            if (pointerGate.Paused)
            {
                Cursor.visible = true;
                SamplePausedInput();
                UpdateCameraTransform();
                return;
            }

            if (IsInputLocked) { SamplePausedInput(); UpdateCameraTransform(); return; }

            float deltaX = 0f;
            float deltaY = 0f;

            // Look slows down while scoped by the ratio of current FOV to base FOV.
            float scopeLookScale = isScopedView && targetCamera != null && baseFov > 1f
                ? targetCamera.fieldOfView / baseFov
                : 1f;

            // Every look source is scaled by the ratio of current to base FOV. With a zoom FOV of
            // 20 and a base of 60 the scale is 1/3 at full zoom, and it changes during the ease in
            // and out. Touch look replaces mouse and gamepad look entirely.
            if (touchActive)
            {
                Vector2 touchLook = touchControls.ConsumeLookDelta() * scopeLookScale;
                deltaX = touchLook.x;
                deltaY = touchLook.y;
            }
            else
            {
                if (mouse != null)
                {
                    Vector2 mouseDelta = mouse.delta.ReadValue();
                    // With a sensitivity of 2.5, a 10-pixel mouse move turns the view by 10 × 2.5
                    // × 0.1 = 2.5 degrees.
                    deltaX = mouseDelta.x * mouseSensitivity * 0.1f * scopeLookScale;
                    deltaY = mouseDelta.y * mouseSensitivity * 0.1f * scopeLookScale;
                }

                if (gamepad != null)
                {
                    // Right stick look — pitch shares mouse invert & clamp.
                    Vector2 stick = gamepad.rightStick.ReadValue();
                    // The held time is incremented before the look call, so the first frame
                    // already has a small non-zero ramp.
                    gamepadLookHeld = GamepadStick(stick, gamepadDeadZone).sqrMagnitude > 0f
                        ? gamepadLookHeld + Time.deltaTime
                        : 0f;
                    Vector2 lookPad = GamepadLookDelta(
                        stick, gamepadLookHeld, Time.deltaTime,
                        gamepadLookDegreesPerSecond, gamepadLookRampSeconds, gamepadDeadZone);
                    // Stick look is added to the mouse delta, so both can turn the view in the
                    // same frame.
                    deltaX += lookPad.x * scopeLookScale;
                    deltaY += lookPad.y * scopeLookScale;
                }
            }

            currentYaw = (currentYaw + deltaX) % 360f;

            // Positive deltaY (mouse or stick up) lowers the Euler pitch, which raises the view.
            currentPitch = Mathf.Clamp(currentPitch - deltaY, pitchMin, pitchMax);

            // Sway pushes the viewmodel against the look motion, limited to ±0.035, and eases
            // toward its target at a rate of dt × 12.
            float swayX = Mathf.Clamp(-deltaX * swayIntensity, -0.035f, 0.035f);
            float swayY = Mathf.Clamp(-deltaY * swayIntensity, -0.035f, 0.035f);
            currentSway = Vector3.Lerp(currentSway, new Vector3(swayX, swayY, 0f), Time.deltaTime * 12f);
            // Roll is 0.6 degrees per unit of yaw delta, clamped to ±5 degrees, and eased at a
            // rate of dt × 10.
            float targetRoll = Mathf.Clamp(-deltaX * 0.6f, -5f, 5f);
            currentRoll = Mathf.Lerp(currentRoll, targetRoll, Time.deltaTime * 10f);

            Keyboard keyboard = Keyboard.current;
            float forward = 0f;
            float strafe = 0f;

            // Touch movement replaces the keyboard; the flashlight toggle keys are read only when
            // touch is inactive.
            if (touchControls != null && touchControls.IsActive)
            {
                Vector2 move = touchControls.MoveVector;
                forward = move.y;
                strafe = move.x;
            }
            else if (keyboard != null)
            {
                if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
                {
                    forward += 1;
                }

                if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
                {
                    forward -= 1;
                }

                if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
                {
                    strafe += 1;
                }

                if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
                {
                    strafe -= 1;
                }

                if (keyboard.lKey.wasPressedThisFrame || keyboard.tKey.wasPressedThisFrame)
                {
                    flashlightManualToggle = !flashlightManualToggle;
                }
            }

            // Left stick move (after keyboard/touch).
            Vector2 sprintMove = gamepad != null
                ? GamepadStick(gamepad.leftStick.ReadValue(), gamepadDeadZone)
                : Vector2.zero;
            // The left stick is added to keyboard or touch input and clamped per axis. For
            // example, W (1) plus a stick value of 0.5 gives 1, and S (-1) plus 0.5 gives -0.5.
            forward = Mathf.Clamp(forward + sprintMove.y, -1f, 1f);
            strafe = Mathf.Clamp(strafe + sprintMove.x, -1f, 1f);

            // The left trigger is not passed to sprint. It serves as the gamepad scope input in
            // UpdateScope and is handed to the rig's drive sampling.
            bool triggerSprint = gamepad != null
                && TriggerHeld(gamepad.leftTrigger.ReadValue(), gamepadTriggerThreshold);
            // Fires once per stick click, not while the stick is held in.
            if (gamepad != null && gamepad.leftStickButton.wasPressedThisFrame)
            {
                OnSprintRequested?.Invoke();
            }

            Mouse currentMouse = Mouse.current;
            // Semi mode is passed along with the firing flag; this class does not turn a held
            // trigger into separate shots.
            bool isSemi = profile.FireMode == FireMode.Semi;
            bool triggerFire = gamepad != null
                && TriggerHeld(gamepad.rightTrigger.ReadValue(), gamepadTriggerThreshold);
            // The touch aim-fire latch composes with the desktop events; the pointer
            // arbiter above stays authoritative so pause can never fire and latched
            // Auto can never survive past the resume.
            bool firing = touchActive
                ? (touchControls.IsFireActive || (currentMouse != null && currentMouse.leftButton.isPressed)) || triggerFire
                : (currentMouse != null && currentMouse.leftButton.isPressed) || triggerFire;
            // Blocks every fire source, including the gamepad trigger, while paused or while the
            // resume click is still held.
            if (!pointerGate.FireAllowed) { firing = false; }

            // Scope runs before the samples are built, so isScopedView and the FOV are current for
            // this frame.
            UpdateScope(currentMouse, triggerSprint);

            // Air units other than the two gunship ids send strafe and forward relative to the
            // view, without rotating them by yaw. The gunship ids send a yaw-rotated world
            // direction as infantry do.
            if (isAir)
            {
                if (currentDefinitionId != "Gunship"
                    && currentDefinitionId != "F2_Gunship")
                {
                    float airForward = 0f;
                    float airStrafe = 0f;
                    if (touchControls != null && touchControls.IsActive)
                    {
                        Vector2 move = touchControls.MoveVector;
                        airForward = move.y;
                        airStrafe = move.x;
                    }
                    else if (keyboard != null)
                    {
                        if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
                        {
                            airForward += 1;
                        }

                        if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
                        {
                            airForward -= 1;
                        }

                        if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
                        {
                            airStrafe += 1;
                        }

                        if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
                        {
                            airStrafe -= 1;
                        }
                    }

                    airForward = Mathf.Clamp(airForward + sprintMove.y, -1f, 1f);
                    airStrafe = Mathf.Clamp(airStrafe + sprintMove.x, -1f, 1f);
                    OnInputSampled?.Invoke(
                        possessedKey,
                        ++inputSeq,
                        airStrafe,
                        airForward,
                        currentYaw * Mathf.Deg2Rad,
                        -currentPitch * Mathf.Deg2Rad,
                        firing,
                        isSemi);
                    // Feeds the forward-thrust bob below.
                    forward = airForward;
                }
                else
                {
                    // Same result as WorldMove, computed here from yaw in degrees: forward and
                    // strafe are rotated by yaw, flattened, and normalized only when longer than
                    // 1.
                    Quaternion airGround = Quaternion.Euler(0f, currentYaw, 0f);
                    Vector3 airDir = airGround * Vector3.forward * forward + airGround * Vector3.right * strafe;
                    airDir.y = 0f;
                    if (airDir.sqrMagnitude > 1f) { airDir.Normalize(); }
                    OnInputSampled?.Invoke(
                        possessedKey,
                        ++inputSeq,
                        airDir.x,
                        airDir.z,
                        currentYaw * Mathf.Deg2Rad,
                        -currentPitch * Mathf.Deg2Rad,
                        firing,
                        isSemi);
                }
            }
            else if (isVehicle)
            {
                // The rig turns the raw inputs into drive axes. The aim sent to the host comes
                // from the rig's ComputeAim using the camera ray, not from the camera angles.
                vehicleRig.SampleDrive(keyboard, currentMouse, touchControls,
                    out float driveForward, out float driveStrafe, sprintMove, triggerSprint);

                Ray drivingCameraRay = new Ray(CameraPosition, CameraForward);
                bool targetFound = false;
                Vector3 targetWorld = default;
                if (TargetResolver != null)
                {
                    var result = TargetResolver(drivingCameraRay);
                    targetFound = result.Hit;
                    targetWorld = result.ImpactPoint;
                }
                // The aim origin is 2.2 units above the vehicle root, the same height
                // ExecuteVehicleFire uses when there is no turret.
                Vector3 body = possessedRoot.position + Vector3.up * 2.2f;
                vehicleRig.ComputeAim(drivingCameraRay, body, targetFound, targetWorld,
                    out float aimYaw, out float aimPitch);

                OnInputSampled?.Invoke(
                    possessedKey, ++inputSeq,
                    driveStrafe, driveForward,
                    aimYaw, aimPitch,
                    firing, isSemi);
                forward = driveForward;
            }
            else
            {
                // Infantry movement is sent in world space. For example, at yaw 90° with forward 1
                // the move is (1, 0).
                Vector2 move = WorldMove(currentYaw * Mathf.Deg2Rad, forward, strafe);
                OnInputSampled?.Invoke(
                    possessedKey,
                    ++inputSeq,
                    move.x,
                    move.y,
                    currentYaw * Mathf.Deg2Rad,
                    -currentPitch * Mathf.Deg2Rad,
                    firing,
                    isSemi);
            }

            // Bob depends on how far the root actually moved in the plane, not on input, so
            // pushing into a wall does not bob the view.
            Vector3 rootPos = possessedRoot.position;
            float distanceThrust = hasLastRootPosition
                ? new Vector2(rootPos.x - lastRootPosition.x, rootPos.z - lastRootPosition.z).magnitude
                : 0f;
            float framedt = Time.deltaTime;
            // For example, moving 0.05 units in 0.016 s gives about 3.1 units/s, which counts as
            // moving. A near-zero frame time reads as standing still rather than dividing by it.
            float physSpeed = framedt > 1e-5f ? distanceThrust / framedt : 0f;
            // The unit counts as walking when its planar speed exceeds 0.5 u/s.
            bool isMoving = framedt > 1e-5f && physSpeed > 0.5f;
            lastRootPosition = rootPos;
            hasLastRootPosition = true;

            if (isMoving)
            {
                walkTimer += framedt * walkBobFrequency;
                // Thrust eases toward +0.04 only when moving forward; backward or strafe-only
                // movement eases toward -0.02.
                forwardThrust = Mathf.Lerp(forwardThrust, forward > 0f ? 0.04f : -0.02f, framedt * 6f);
            }
            else
            {
                forwardThrust = Mathf.Lerp(forwardThrust, 0f, framedt * 6f);
            }

            // The camera is placed before the viewmodel, which is parented to it, is offset.
            UpdateCameraTransform();

            UpdateViewmodelTransform(isMoving);

            // The muzzle flash stays on for 0.06 s after a shot and then both its light and mesh
            // are turned off.
            if (muzzleFlashTimer > 0f)
            {
                muzzleFlashTimer -= Time.deltaTime;
                if (muzzleFlashTimer <= 0f)
                {
                    if (muzzleFlashLight != null)
                    {
                        muzzleFlashLight.enabled = false;
                    }

                    if (muzzleFlashMesh != null)
                    {
                        muzzleFlashMesh.SetActive(false);
                    }
                }
            }

            if (tracerTimer > 0f)
            {
                tracerTimer -= Time.deltaTime;
                if (tracerTimer <= 0f && tracerLine != null)
                {
                    tracerLine.enabled = false;
                }
            }
        }

        private void LateUpdate()
        {
            // Runs after every Update this frame, so any unit movement made there is reflected
            // before rendering. The transition blend is then applied on top of that placement.
            if (isPossessed && possessedRoot != null)
            {
                UpdateCameraTransform();
            }

            ApplyTransitionCamera();
        }

        /// <summary>
        /// Running total of shots reported by the host across all possessions of this component.
        /// </summary>
        public int CosmeticShots { get; private set; }

        /// <summary>
        /// Host simulation fired on this unit's behalf (impact authority). Spawns cosmetic VFX/SFX only.
        /// </summary>
        public void NotifyHostShot(int shots, Vector3? impact)
        {
            // Any number of shots in one call plays one flash, one sound and one tracer.
            if (!isPossessed || possessedRoot == null || shots <= 0)
            {
                return;
            }

            CosmeticShots += shots;
            if (isVehicle || isAir)
            {
                ExecuteVehicleFire(impact);
            }
            else
            {
                ExecuteFire(impact);
            }
        }

        private void ExecuteVehicleFire(Vector3? impact)
        {
            (bool Active, float Yaw, float Pitch) aim = TurretResolver != null
                ? TurretResolver()
                : (Active: false, 0f, 0f);
            // Without an active turret the camera yaw and pitch, converted to radians, give the
            // direction.
            if (!aim.Active)
            {
                aim = (true, currentYaw * Mathf.Deg2Rad, -currentPitch * Mathf.Deg2Rad);
            }

            PlayWeaponAudio();

            Vector3 from = turretTransform != null
                ? turretTransform.position + Vector3.up * 0.4f
                : possessedRoot.position + Vector3.up * 2.2f;
            // Spherical direction from yaw and pitch in radians; yaw 0 and pitch 0 give (0, 0, 1).
            float cosPitch = Mathf.Cos(aim.Pitch);
            Vector3 dir = new Vector3(Mathf.Sin(aim.Yaw) * cosPitch, Mathf.Sin(aim.Pitch), Mathf.Cos(aim.Yaw) * cosPitch);
            // The end point is the reported impact, then the rig's ballistic aim point, then a
            // point 75 units along the aim direction.
            Vector3 to = impact ?? (vehicleRig.IsBallistic ? vehicleRig.TurretAimPoint : from + dir * 75f);
            DrawTracer(from + dir * 1.5f, to);

            // The flash is shown only when the viewmodel is visible, which in vehicles means the
            // gunner view.
            if (viewmodelRoot != null && viewmodelRoot.activeSelf)
            {
                muzzleFlashTimer = 0.06f;
                if (muzzleFlashLight != null) { muzzleFlashLight.enabled = true; }
                if (muzzleFlashMesh != null) { muzzleFlashMesh.SetActive(true); }
            }
        }

        private void ExecuteFire(Vector3? impact)
        {
            // For example, a RecoilKick of 0.01 gives an offset of -0.03, the minimum of 0.02
            // applies below 0.00667, and a RecoilPitchDeg of 1 gives a viewmodel tilt of 2.
            recoilOffset = -Mathf.Max(0.02f, profile.RecoilKick * 3f);
            recoilPitch = Mathf.Max(0.5f, profile.RecoilPitchDeg * 2f);
            // Recoil also lifts the real camera pitch, so the next published sample carries the
            // kick.
            currentPitch = Mathf.Clamp(currentPitch - profile.RecoilPitchDeg, pitchMin, pitchMax);

            muzzleFlashTimer = 0.06f;
            if (muzzleFlashLight != null)
            {
                muzzleFlashLight.enabled = true;
            }

            if (muzzleFlashMesh != null)
            {
                // A random roll on each shot keeps successive flashes from looking identical.
                muzzleFlashMesh.transform.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
                muzzleFlashMesh.SetActive(true);
            }

            PlayWeaponAudio();

            Vector3 origin = CameraPosition;
            Vector3 forward = CameraForward;
            // Without a host impact the tracer runs 75 units along the camera's forward, starting
            // at the muzzle if there is one.
            Vector3 to = impact ?? (origin + forward * 75f);
            DrawTracer(muzzleTransform != null ? muzzleTransform.position : origin + forward * 0.5f, to);
        }

        private void PlayWeaponAudio()
        {
            // Looks up the scene audio manager again each time it is missing, so one added later
            // is still found.
            if (audioManager == null)
            {
                audioManager = FindFirstObjectByType<AudioManager>();
            }

            if (audioManager == null)
            {
                return;
            }

            // Claws use the dog cue, and any unmapped weapon type falls back to the bullet cue.
            string cueId = weaponType switch
            {
                WeaponType.Cannon => "Cannon",
                WeaponType.Rockets => "Rockets",
                WeaponType.AARockets => "AARockets",
                WeaponType.Bullets => "Bullets",
                WeaponType.Flame => "Flame",
                WeaponType.Grenade => "Grenade",
                WeaponType.Claws => "AttackDog",
                _ => "Bullets"
            };

            audioManager.PlayCue(cueId, CameraPosition);
        }

        private void DrawTracer(Vector3 from, Vector3 to)
        {
            // Only profiles with tracer visuals and a positive width draw anything.
            if (profile.ProjectileVisual != ProjectileVisual.Tracer || profile.TracerWidth <= 0f)
            {
                return;
            }

            // One line object is created on first use and reused for every later shot.
            if (tracerLine == null)
            {
                GameObject tracerObj = new GameObject("[FpsTracerLine]");
                tracerLine = tracerObj.AddComponent<LineRenderer>();
                tracerLine.startWidth = 0.04f;
                tracerLine.endWidth = 0.02f;
                tracerLine.positionCount = 2;
                tracerLine.useWorldSpace = true;
            }

            if (viewmodelFactory == null)
            {
                viewmodelFactory = new FpsViewmodelFactory();
            }

            tracerLine.sharedMaterial = viewmodelFactory.TracerMaterial(profile);
            // The profile width overrides the creation widths each time, and the end is drawn at
            // half width.
            tracerLine.startWidth = profile.TracerWidth;
            tracerLine.endWidth = profile.TracerWidth * 0.5f;
            tracerLine.SetPosition(0, from);
            tracerLine.SetPosition(1, to);
            tracerLine.enabled = true;
            // The line stays visible for 0.07 s, ticked down in Update.
            tracerTimer = 0.07f;
        }

        private void UpdateViewmodelTransform(bool isMoving)
        {
            // While the viewmodel is hidden (scoped, dog, or a vehicle outside gunner view) this
            // returns before recoil decays or the flashlight updates, so those values hold until
            // it is shown again.
            if (viewmodelRoot == null || !viewmodelRoot.activeSelf)
            {
                return;
            }

            // Recoil decays at a rate of dt × 14, so most of a kick is gone within a few frames.
            recoilOffset = Mathf.Lerp(recoilOffset, 0f, Time.deltaTime * 14f);
            recoilPitch = Mathf.Lerp(recoilPitch, 0f, Time.deltaTime * 14f);

            Vector3 baseLocal = FpsViewmodelFactory.DefaultOffset(currentDefinitionId);
            // Sideways bob runs at half the phase rate of the vertical bob; with the absolute
            // cosine, the vertical bob has two bumps for each sideways swing. When idle, a slow
            // 0.0025 breathing motion replaces the walk bob.
            float bobX = isMoving ? Mathf.Sin(walkTimer * 0.5f) * walkBobAmount : 0f;
            float bobY = isMoving
                ? Mathf.Abs(Mathf.Cos(walkTimer)) * (walkBobAmount * 1.3f)
                : Mathf.Sin(Time.time * 2.0f) * 0.0025f;

            viewmodelRoot.transform.localPosition = baseLocal + currentSway + new Vector3(
                bobX,
                -bobY + recoilPitch * 0.003f,
                forwardThrust + recoilOffset);

            float tiltX = (isMoving ? bobY * 12f : 0f) - recoilPitch;
            viewmodelRoot.transform.localRotation = Quaternion.Euler(tiltX, currentRoll, -bobX * 10f);

            if (flashlightLight != null)
            {
                // The flashlight is on at night or whenever the manual toggle is set, and the lens
                // colour follows that state.
                bool shouldLightOn = EnvironmentController.IsNight || flashlightManualToggle;
                flashlightLight.enabled = shouldLightOn;

                if (flashlightLensMat != null)
                {
                    flashlightLensMat.color = shouldLightOn ? Color.white : new Color(0.2f, 0.22f, 0.25f, 1f);
                }
            }
        }

        private void EnsureViewmodel(string definitionId)
        {
            if (targetCamera == null)
            {
                return;
            }

            // A cached viewmodel for a different definition (compared without case) is destroyed
            // before rebuilding.
            if (viewmodelRoot != null && !string.Equals(createdDefinitionId, definitionId, StringComparison.OrdinalIgnoreCase))
            {
                SafeDestroy(viewmodelRoot);
                viewmodelRoot = null;
            }

            if (viewmodelRoot != null)
            {
                viewmodelRoot.SetActive(true);
                return;
            }

            createdDefinitionId = definitionId ?? string.Empty;
            if (viewmodelFactory == null)
            {
                viewmodelFactory = new FpsViewmodelFactory();
            }

            // The viewmodel is built under the camera transform, and every part reference is
            // refreshed from that build.
            FpsViewmodel built = viewmodelFactory.Build(targetCamera.transform, createdDefinitionId);
            viewmodelRoot = built.Root;
            muzzleTransform = built.Muzzle;
            muzzleFlashLight = built.MuzzleFlashLight;
            muzzleFlashMesh = built.MuzzleFlashMesh;
            flashlightLight = built.FlashlightLight;
            flashlightLensRenderer = built.FlashlightLensRenderer;
            flashlightLensMat = viewmodelFactory.FlashlightLensMaterial;
        }

        // Cockpit first-person: in the gunner view the possessed unit's renderers
        // are switched to shadows-only; each renderer's prior shadow mode is restored
        // when the view is left.
        public bool GunnerHiddenApplied => gunnerHiddenApplied;
        /// <summary>
        /// Tracks whether gunner hiding is applied, so repeated calls with the same value do
        /// nothing.
        /// </summary>
        private bool gunnerHiddenApplied;
        private readonly List<(Renderer renderer, ShadowCastingMode mode)> gunnerHidden = new List<(Renderer, ShadowCastingMode)>();

        private void SetGunnerHidden(bool hidden)
        {
            // The flag changes even when the root is null, in which case hiding records nothing
            // and a later unhide has nothing to restore.
            if (hidden == gunnerHiddenApplied) { return; }
            gunnerHiddenApplied = hidden;
            if (hidden && possessedRoot != null)
            {
                gunnerHidden.Clear();
                var renderers = possessedRoot.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r != null)
                    {
                        gunnerHidden.Add((r, r.shadowCastingMode));
                        r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    }
                }
            }
            else
            {
                for (int i = 0; i < gunnerHidden.Count; i++)
                {
                    if (gunnerHidden[i].renderer != null)
                    {
                        gunnerHidden[i].renderer.shadowCastingMode = gunnerHidden[i].mode;
                    }
                }
                gunnerHidden.Clear();
            }
        }

        private void SamplePausedInput()
        {
            // Idle samples keep the last aim, using the turret aim when it is active, and send no
            // movement and no fire.
            float idleYaw  = currentYaw  * Mathf.Deg2Rad;
            float idlePitch = -currentPitch * Mathf.Deg2Rad;
            if (isVehicle || isAir)
            {
                var aim = TurretResolver != null ? TurretResolver() : (Active: false, Yaw: 0f, Pitch: 0f);
                if (aim.Active) { idleYaw = aim.Yaw; idlePitch = aim.Pitch; }
            }
            bool isSemi = profile.FireMode == FireMode.Semi;
            OnInputSampled?.Invoke(
                possessedKey, ++inputSeq,
                0f, 0f,
                idleYaw, idlePitch,
                false, isSemi);
        }

        private void UpdateScope(Mouse mouse, bool gamepadZoom = false)
        {
            // Touch zoom is combined with the desktop RMB / gamepad scope input.
            bool zoomHeld = touchControls != null && touchControls.IsActive && touchControls.IsZoomActive;
            // Vehicles never scope. The right mouse button, the left trigger or touch zoom each
            // scope a profile that can scope.
            bool shouldScope = !isVehicle && profile.IsScoped && ((gamepadZoom || (mouse != null && mouse.rightButton.isPressed)) || zoomHeld);

            if (targetCamera != null)
            {
                float targetFov = shouldScope ? profile.ZoomFov : baseFov;
                // Eases the FOV by a fraction of 1 - e^(-18·dt) per frame, about 0.26 at 60 fps,
                // so the result does not depend on frame rate.
                targetCamera.fieldOfView = Mathf.Lerp(targetCamera.fieldOfView, targetFov, 1f - Mathf.Exp(-18f * Time.deltaTime));
                // Snaps the last 0.05 degrees on the way out so the FOV reaches its base value
                // exactly.
                if (!shouldScope && Mathf.Abs(targetCamera.fieldOfView - baseFov) < 0.05f)
                {
                    targetCamera.fieldOfView = baseFov;
                }
            }

            // The HUD and viewmodel visibility change only when the scope state flips, not every
            // frame.
            if (shouldScope != isScopedView)
            {
                isScopedView = shouldScope;
                if (fpsHud != null)
                {
                    fpsHud.SetScoped(shouldScope);
                }

                if (viewmodelRoot != null)
                {
                    viewmodelRoot.SetActive(!shouldScope);
                }
            }
        }

        private void UpdateCameraTransform()
        {
            // Nothing is placed without a camera or a live root. During a paused death with a lost
            // root, the camera stays where it was.
            if (targetCamera == null || possessedRoot == null)
            {
                return;
            }

            if (isDog)
            {
                // The chase camera looks with the full pitch, but its offset direction uses pitch
                // clamped to [-10, 40]. At a pitch of 60 the camera sits where it would at 40 and
                // still looks down at 60.
                Quaternion chaseRotation = Quaternion.Euler(currentPitch, currentYaw, 0f);
                Vector3 lookTarget = possessedRoot.position + Vector3.up * DogChaseHeight;
                Vector3 backward = Quaternion.Euler(Mathf.Clamp(currentPitch, -10f, 40f), currentYaw, 0f) * Vector3.forward;
                targetCamera.transform.SetPositionAndRotation(lookTarget - backward * DogChaseDistance, chaseRotation);
                // The dog view hides the viewmodel every frame it is shown, which overrides the
                // reactivation done at bind time.
                if (viewmodelRoot != null && viewmodelRoot.activeSelf)
                {
                    viewmodelRoot.SetActive(false);
                }

                return;
            }

            if (isVehicle || isAir)
            {
                var aim = TurretResolver != null
                    ? TurretResolver()
                    : (Active: false, Yaw: 0f, Pitch: 0f);
                // The rig places the camera and decides whether this is gunner view; turret yaw is
                // passed only while the turret aim is active.
                vehicleRig.PlaceCamera(targetCamera, possessedRoot, turretTransform,
                    currentYaw, currentPitch,
                    aim.Active ? aim.Yaw : (float?)null);

                // In vehicles the viewmodel is shown only in gunner view, and the unit's own
                // renderers are switched to shadows-only in that view.
                if (viewmodelRoot != null && viewmodelRoot.activeSelf != vehicleRig.IsGunnerView)
                {
                    viewmodelRoot.SetActive(vehicleRig.IsGunnerView);
                }
                SetGunnerHidden(vehicleRig.IsGunnerView);

                // The reticle ray goes through the centre of the viewport.
                Ray reticleRay = targetCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                bool aimTargetFound = false;
                Vector3? aimTargetWorld = null;
                // Only air units resolve a target here. Ground vehicles pass no hit and no point
                // to the reticle update.
                if (isAir && TargetResolver != null)
                {
                    var result = TargetResolver(reticleRay);
                    aimTargetFound = result.Hit;
                    if (result.Hit)
                    {
                        aimTargetWorld = result.ImpactPoint;
                    }
                    else if (FpsVehicleRig.IsHelicopterUnit(currentDefinitionId))
                    {
                        // A helicopter whose centre ray misses intersects that ray with the y = 0
                        // plane and then probes straight down from 20 units above that point. For
                        // example, an origin at y = 30 with a direction y of -0.5 gives t = 60.
                        if (reticleRay.direction.y < -0.0001f)
                        {
                            float t = -reticleRay.origin.y / reticleRay.direction.y;
                            if (t > 0f)
                            {
                                Vector3 ground = reticleRay.origin + reticleRay.direction * t;
                                var hit = TargetResolver(new Ray(ground + Vector3.up * 20f, Vector3.down));
                                if (hit.Hit)
                                {
                                    aimTargetFound = true;
                                    aimTargetWorld = hit.ImpactPoint;
                                }
                            }
                        }

                        // Heading fallback: probe straight down at points along the
                        // unit's heading when the centre ray finds no ground hit.
                        if (!aimTargetFound && possessedRoot != null)
                        {
                            // Probes run at distances 4, 6.5, ... 31.5 along the flat heading, 12
                            // in all, and the first one that hits wins.
                            Vector3 headingFlat = new Vector3(
                                Mathf.Sin(currentYaw * Mathf.Deg2Rad), 0f,
                                Mathf.Cos(currentYaw * Mathf.Deg2Rad));
                            for (float range = 4f; range <= 32f; range += 2.5f)
                            {
                                Vector3 probe = possessedRoot.position + headingFlat * range;
                                probe.y = 0f;
                                var hit = TargetResolver(new Ray(probe + Vector3.up * 20f, Vector3.down));
                                if (hit.Hit)
                                {
                                    aimTargetFound = true;
                                    aimTargetWorld = hit.ImpactPoint;
                                    break;
                                }
                            }
                        }
                    }
                }
                // The rig receives the turret aim and whatever ground point was found, and keeps
                // its own aim point for the HUD marker.
                vehicleRig.UpdateReticle(possessedRoot,
                    aim.Active, aim.Yaw, aim.Pitch, reticleRay, aimTargetFound, aimTargetWorld);

                if (fpsHud != null)
                {
                    // The marker is shown for an active turret, for bombers, and for air units
                    // that have a ground aim.
                    bool wantAimMarker = (aim.Active && vehicleRig.HasTurret)
                                        || vehicleRig.IsBomber
                                        || (isAir && vehicleRig.HasGroundAim);
                    Vector3 sp = wantAimMarker
                        ? targetCamera.WorldToScreenPoint(vehicleRig.TurretAimPoint)
                        : Vector3.zero;
                    // Points behind the camera or closer than 0.1 produce no marker. The y value
                    // is flipped to a top-left screen origin.
                    wantAimMarker &= sp.z > 0.1f;
                    fpsHud.SetTurretMarker(
                        wantAimMarker,
                        new Vector2(sp.x, Screen.height - sp.y));
                }

                return;
            }

            // Foot units and any other non-vehicle possession use the turret position plus 0.5, or
            // the root plus the chosen eye height, with pitch and yaw and no roll.
            Vector3 eye = turretTransform != null
                ? turretTransform.position + Vector3.up * 0.5f
                : possessedRoot.position + Vector3.up * eyeHeight;
            targetCamera.transform.position = eye;
            targetCamera.transform.rotation = Quaternion.Euler(currentPitch, currentYaw, 0f);
        }

        private static bool IsVehicleCategory(string definitionId)
        {
            return FpsViewmodelFactory.IsVehicleCategory(definitionId);
        }

        /// <summary>
        /// Gamepad stick → Vector2 (x = strafe/yaw, y = forward/pitch-up).
        /// Radial dead-zone: magnitude ≤ dead-zone reads as exactly zero; above it is
        /// rescaled to [0,1] along the same direction. Non-finite input reads as zero.
        /// </summary>
        public static Vector2 GamepadStick(Vector2 stick, float deadZone = 0.18f)
        {
            // For example, with a dead zone of 0.18 a magnitude of 0.59 maps to (0.59 - 0.18) /
            // 0.82 = 0.5 in the same direction. Magnitudes above 1 are clamped to 1.
            float magnitude = stick.magnitude;
            if (float.IsNaN(magnitude) || float.IsInfinity(magnitude) || magnitude <= deadZone)
            {
                return Vector2.zero;
            }

            // The 0.0001 floor keeps a dead zone of 1 or more from dividing by zero.
            return (stick / magnitude) * Mathf.Clamp01((magnitude - deadZone) / Mathf.Max(0.0001f, 1f - deadZone));
        }

        /// <summary>
        /// Camera-relative ground move: forward follows the world yaw vector.
        /// </summary>
        public static Vector2 WorldMove(float yawRadians, float forward, float strafe)
        {
            // Yaw is converted back to degrees for the rotation. Pressing forward and strafe
            // together gives a length of √2, which is normalized to 1, while analog inputs below
            // length 1 keep their length.
            Quaternion flat = Quaternion.Euler(0f, yawRadians * Mathf.Rad2Deg, 0f);
            Vector3 d = flat * Vector3.forward * forward + flat * Vector3.right * strafe;
            d.y = 0f;
            if (d.sqrMagnitude > 1f) { d.Normalize(); }
            return new Vector2(d.x, d.z);
        }

        /// <summary>
        /// Gamepad look — radial dead-zone then a ramp-up over ramp seconds since
        /// the current press began. Non-finite or non-positive deltaTime yields zero.
        /// </summary>
        public static Vector2 GamepadLookDelta(Vector2 rightStick, float heldSeconds, float deltaTime,
            float degreesPerSecond = 220f, float rampSeconds = 0.35f, float deadZone = 0.18f)
        {
            // Returns zero for bad frame times before reading the stick.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f)
            {
                return Vector2.zero;
            }

            Vector2 radial = GamepadStick(rightStick, deadZone);
            if (radial == Vector2.zero)
            {
                return Vector2.zero;
            }

            // Smoothstep ease over the held time, clamped to [0,1].
            float blend = Mathf.Clamp01(heldSeconds / Mathf.Max(0.01f, rampSeconds));
            // For example, held 0.175 s of a 0.35 s ramp gives blend 0.5 and ramp 0.5. At 220
            // degrees per second and dt = 1/60, full deflection then turns about 1.83 degrees.
            float ramp = blend * blend * (3f - 2f * blend);
            return radial * (degreesPerSecond * deltaTime * ramp);
        }

        /// <summary>
        /// Analog trigger (LT/RT) held test against a threshold; non-finite reads false.
        /// </summary>
        public static bool TriggerHeld(float triggerValue, float threshold = 0.35f)
        {
            // The threshold is inclusive: a value of exactly 0.35 counts as held.
            return !float.IsNaN(triggerValue) && !float.IsInfinity(triggerValue) && triggerValue >= threshold;
        }

        // Exits: death-out runs a delayed transition.
        public void BeginDeathTransition()
        {
            // Ignored when nothing is possessed or a death is already recorded, so only the first
            // death call takes effect.
            if (!isPossessed || transitions.IsDeath || deathPosition.HasValue)
            {
                return;
            }

            // The position is recorded now and used later by UnbindPossession as the RTS resume
            // point.
            deathPosition = possessedRoot != null ? possessedRoot.position : lastRootPosition;
            transitions.Begin(FpsTransitionKind.Death);
            if (fpsHud != null)
            {
                // The HUD fade is applied at once so the first frame of the death already shows
                // it.
                fpsHud.SetDeathFade(transitions.FadeAlpha, transitions.BannerText);
            }
        }

        /// <summary>Advances FPS-owned enter/exit/death timers.</summary>
        public void AdvanceTransitions(float dt)
        {
            // Called by Update each frame; calling it from elsewhere as well would advance
            // transitions faster.
            if (!transitions.IsActive)
            {
                return;
            }

            FpsTransitionKind done = transitions.Tick(dt);
            if (fpsHud != null)
            {
                fpsHud.SetDeathFade(transitions.FadeAlpha, transitions.BannerText);
            }

            // When an Exit finishes, the RTS camera resumes at the stored return target.
            if (done == FpsTransitionKind.Exit && rtsCamera != null)
            {
                rtsCamera.enabled = true;
                rtsCamera.SetTarget(transitionReturnTarget);
            }
        }

        private bool BeginExitCameraTransition(Vector3 groundTarget)
        {
            // Returns false without a camera or RTS camera, and the caller then restores the RTS
            // camera directly.
            if (targetCamera == null || rtsCamera == null)
            {
                return false;
            }

            Vector3 fromP = targetCamera.transform.position;
            Quaternion fromR = targetCamera.transform.rotation;

            // Briefly enables the RTS camera and sets its target, then takes whatever pose the
            // camera has right afterwards as the blend destination. The RTS camera is disabled
            // again so it does not move the camera during the blend.
            rtsCamera.enabled = true;
            rtsCamera.SetTarget(groundTarget);
            transitionToPosition = targetCamera.transform.position;
            transitionToRotation = targetCamera.transform.rotation;
            rtsCamera.enabled = false;

            transitionFromPosition = fromP;
            transitionFromRotation = fromR;
            transitionReturnTarget = groundTarget;
            transitions.Begin(FpsTransitionKind.Exit);
            return true;
        }

        private void ApplyTransitionCamera()
        {
            // The Death kind blends nothing here; only the HUD fade shows it.
            if (targetCamera == null || !transitions.IsActive)
            {
                return;
            }

            Transform camT = targetCamera.transform;
            if (transitions.IsEnter)
            {
                // Enter blends toward the pose placed this frame, so the target keeps moving with
                // the unit until progress completes.
                camT.position = FpsTransitions.BlendPosition(transitionFromPosition, camT.position, transitions.Progress);
                camT.rotation = FpsTransitions.BlendRotation(transitionFromRotation, camT.rotation, transitions.Progress);
            }
            else if (transitions.IsExit)
            {
                // Exit blends between two fixed poses recorded when the exit began.
                camT.position = FpsTransitions.BlendPosition(transitionFromPosition, transitionToPosition, transitions.Progress);
                camT.rotation = FpsTransitions.BlendRotation(transitionFromRotation, transitionToRotation, transitions.Progress);
            }
        }

        private void FinishTransitionNow()
        {
            if (!transitions.IsActive)
            {
                return;
            }

            // The kind is read before Clear so an unfinished Exit can still hand control to the
            // RTS camera.
            FpsTransitionKind kind = transitions.Kind;
            transitions.Clear();
            if (fpsHud != null)
            {
                fpsHud.SetDeathFade(0f, string.Empty);
            }

            if (kind == FpsTransitionKind.Exit && rtsCamera != null)
            {
                rtsCamera.enabled = true;
                rtsCamera.SetTarget(transitionReturnTarget);
            }
        }

        private void OnDisable()
        {
            // The unbind may start an Exit transition, which is finished at once below, so the RTS
            // camera comes back even though this component stops updating.
            if (isPossessed)
            {
                UnbindPossession();
            }

            FinishTransitionNow();
        }

        private void OnDestroy()
        {
            // Releases the rig and factory resources and destroys the viewmodel and tracer objects
            // this component created.
            vehicleRig.Dispose();
            if (viewmodelRoot != null)
            {
                SafeDestroy(viewmodelRoot);
            }
            viewmodelRoot = null;
            if (tracerLine != null)
            {
                SafeDestroy(tracerLine.gameObject);
            }
            tracerLine = null;
            viewmodelFactory?.Dispose();
            viewmodelFactory = null;
            flashlightLensMat = null;
        }

        private static void SafeDestroy(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }

            // Destroy is deferred until the end of the frame in play mode; outside play mode the
            // object is destroyed immediately.
            if (Application.isPlaying)
            {
                Destroy(obj);
            }
            else
            {
                DestroyImmediate(obj);
            }
        }

        /// <summary>Pointer-lock gate. Losing the pointer lock pauses authority;
        /// resuming requires a click while unlocked, and that resume click latches
        /// firing so it never becomes a trigger pull — the latch clears only once
        /// LMB is released while locked.</summary>
        public sealed class PointerLockGate
        {
            /// <summary>
            /// Set by the resume click and cleared only once the trigger is released while the
            /// pointer is locked.
            /// </summary>
            private bool fireLatched;
            /// <summary>
            /// True while the pointer is unlocked in an active session.
            /// </summary>
            public bool Paused { get; private set; }
            /// <summary>One-shot: host must re-apply Cursor lock this frame (resume).</summary>
            public bool RequestLock { get; private set; }
            /// <summary>Desktop fire adjunct: authority held and no resume latch.</summary>
            public bool FireAllowed => !Paused && !fireLatched;

            /// <summary>
            /// Clears pause, the lock request and the latch together.
            /// </summary>
            public void Reset()
            {
                Paused = false;
                RequestLock = false;
                fireLatched = false;
            }

            /// <summary>Returns true only on the resume click itself.</summary>
            public bool Tick(bool active, bool locked, bool clicked, bool triggerHeld)
            {
                // Cases: inactive resets everything; unlocked without a click pauses; unlocked
                // with a click pauses, requests a lock and latches fire; locked unpauses and
                // clears the latch only if the trigger is up. Example: unlock, then click (returns
                // true), then locked with the button still down (fire stays blocked), then release
                // (fire is allowed).
                RequestLock = false;
                if (!active) { Reset(); return false; }
                if (!locked)
                {
                    Paused = true;
                    if (!clicked) { return false; }
                    RequestLock = true;
                    fireLatched = true;
                    return true;
                }
                Paused = false;
                if (!triggerHeld) { fireLatched = false; }
                return false;
            }
        }
    }
}
