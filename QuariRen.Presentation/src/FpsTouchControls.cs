/*
 * Turns raw touchscreen contacts into first-person controls for a possessed unit: a virtual
 * joystick on the left half of the screen for movement, a drag area on the right half for look, a
 * fire button and a zoom toggle, all drawn with immediate-mode GUI. Update filters the Input
 * System's touch slots into TouchContact values and hands them through ProcessTouches to
 * ProcessSingleContact, which hit-tests in GUI coordinates (top-left origin) and gives each finger
 * id one role. Callers read MoveVector, IsFireActive and ConsumeLookDelta, and LateUpdate then
 * clears the one-frame fire press. Nothing is processed or drawn until Bind, and Unbind drops
 * every finger's role.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using QuariRen.Input;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace QuariRen.Presentation
{
    public sealed class FpsTouchControls : MonoBehaviour
    {
        [Header("Tuning")]
        [SerializeField] private float deadZone = 0.15f;
        /// <summary>
        /// In GUI pixels; sets both the size of the joystick base and how far the knob may travel.
        /// </summary>
        [SerializeField] private float joystickRadius = 70f;
        /// <summary>
        /// Look output per inch of drag: EvaluateLookDelta divides pixels by ActiveDpi and
        /// multiplies by this.
        /// </summary>
        [SerializeField] private float lookSensitivity = 45f;
        /// <summary>
        /// Used only when CustomDpi is unset and Screen.dpi reports 0 or less.
        /// </summary>
        [SerializeField] private float fallbackDpi = 160f;

        public const float DefaultDeadZone = 0.15f;
        public const float DefaultJoystickRadius = 70f;
        public const float DefaultLookSensitivity = 45f;
        public const float DefaultFallbackDpi = 160f;

        /// <summary>
        /// Finger id that owns each role, or -1 when none does; while a role is owned, a new touch
        /// on that half of the screen is ignored.
        /// </summary>
        private int joystickFingerId = -1;
        private int lookFingerId = -1;
        private int fireFingerId = -1;

        /// <summary>
        /// forceActive shows the overlay without a touch; hasRealTouchHappened latches true on the
        /// first contact and nothing here sets it back to false.
        /// </summary>
        private bool forceActive = false;
        private bool hasRealTouchHappened = false;
        private bool isPossessed = false;
        private FireMode fireMode = FireMode.Auto;
        private bool isZoomActive = false;

        private Vector2 moveVector = Vector2.zero;
        /// <summary>
        /// Knob displacement with y pointing up, clamped to joystickRadius; only OnGUI reads it.
        /// </summary>
        private Vector2 currentKnobOffset = Vector2.zero;
        /// <summary>
        /// Kept in screen coordinates (bottom-left origin) so each look contact adds only the drag
        /// since the previous one.
        /// </summary>
        private Vector2 lastLookScreenPos = Vector2.zero;
        /// <summary>
        /// Sums look across contacts until ConsumeLookDelta clears it.
        /// </summary>
        private Vector2 accumulatedLookDelta = Vector2.zero;
        private bool isFireHeld = false;
        /// <summary>
        /// True from the fire finger's Began contact until its next Moved or Stationary contact,
        /// its release, or EndFrame.
        /// </summary>
        private bool fireJustPressed = false;

        /// <summary>
        /// Built lazily in EnsureTextures and destroyed in OnDestroy.
        /// </summary>
        private Texture2D whitePixel;
        private Texture2D circleTex;
        private GUIStyle buttonStyle;
        private GUIStyle labelStyle;

        public bool IsActive
        {
            // Setting false clears only the force flag, so once a real touch has happened the
            // overlay stays active while a touchscreen exists.
            get => forceActive || (hasRealTouchHappened && Touchscreen.current != null);
            set => forceActive = value;
        }

        public bool IsPossessed => isPossessed;
        public Vector2 MoveVector => moveVector;
        public Vector2 LookDelta => accumulatedLookDelta;
        public float LookYawDelta => accumulatedLookDelta.x;
        public float LookPitchDelta => accumulatedLookDelta.y;
        /// <summary>
        /// Auto reports fire on every frame the finger is down; any other mode reports it only for
        /// the press.
        /// </summary>
        public bool IsFireActive => fireMode == FireMode.Auto ? isFireHeld : fireJustPressed;
        public bool IsZoomActive { get => isZoomActive; set => isZoomActive = value; }
        public FireMode FireMode { get => fireMode; set => fireMode = value; }

        public float DeadZone
        {
            get => deadZone;
            set => deadZone = Mathf.Clamp(value, 0f, 0.9f);
        }

        public float JoystickRadius
        {
            get => joystickRadius;
            // A 20 px floor keeps the joystick usable and the divisions in EvaluateJoystick
            // positive.
            set => joystickRadius = Mathf.Max(20f, value);
        }

        public float LookSensitivity
        {
            get => lookSensitivity;
            set => lookSensitivity = Mathf.Max(1f, value);
        }

        public float FallbackDpi
        {
            get => fallbackDpi;
            // The floor of 1 keeps the divisor in EvaluateLookDelta nonzero when this value is
            // used.
            set => fallbackDpi = Mathf.Max(1f, value);
        }

        public float? CustomDpi { get; set; }

        public float ActiveDpi
        {
            get
            {
                if (CustomDpi.HasValue) return CustomDpi.Value;
                // Unity reports Screen.dpi as 0 when the device's density is unknown.
                return Screen.dpi > 0 ? Screen.dpi : fallbackDpi;
            }
        }

        /// <summary>
        /// Turning this on also latches the real-touch flag, so turning it off later still leaves
        /// IsActive true on a device with a touchscreen.
        /// </summary>
        public void SetTouchActive(bool active)
        {
            forceActive = active;
            if (active) hasRealTouchHappened = true;
        }

        /// <summary>
        /// Enables touch handling and drawing; only the profile's fire mode is copied.
        /// </summary>
        public void Bind(string definitionId, FpsWeaponProfile profile)
        {
            isPossessed = true;
            fireMode = profile.FireMode;
        }

        /// <summary>
        /// Because finger roles are dropped, a finger still down at unbind controls nothing until
        /// it is lifted and touches again.
        /// </summary>
        public void Unbind()
        {
            isPossessed = false;
            isZoomActive = false;
            ResetTouchState();
        }

        /// <summary>
        /// lastLookScreenPos is left as is; it is overwritten when the next look finger begins.
        /// </summary>
        public void ResetTouchState()
        {
            joystickFingerId = -1;
            lookFingerId = -1;
            fireFingerId = -1;
            moveVector = Vector2.zero;
            currentKnobOffset = Vector2.zero;
            accumulatedLookDelta = Vector2.zero;
            isFireHeld = false;
            fireJustPressed = false;
        }

        /// <summary>
        /// Read-and-clear, so look is counted once per consumer call; LookDelta reads the same sum
        /// without clearing it.
        /// </summary>
        public Vector2 ConsumeLookDelta()
        {
            var delta = accumulatedLookDelta;
            accumulatedLookDelta = Vector2.zero;
            return delta;
        }

        /// <summary>
        /// Called from LateUpdate so the single-frame fire press lasts at most the frame it was
        /// processed in.
        /// </summary>
        public void EndFrame()
        {
            fireJustPressed = false;
        }

        /// <summary>
        /// Screen.safeArea has a bottom-left origin; the y flip maps it to GUI space, e.g. height
        /// 1000 with safe yMax 950 gives GUI y 50. An empty safe area falls back to the whole
        /// screen.
        /// </summary>
        public static Rect GetSafeAreaGui()
        {
            var safe = Screen.safeArea;
            if (safe.width <= 0f || safe.height <= 0f)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }

            return new Rect(
                safe.xMin,
                Screen.height - safe.yMax,
                safe.width,
                safe.height);
        }

        /// <summary>
        /// The base sits 30 px in from the safe area's bottom-left corner; with radius 70 the
        /// center is 100 px right of xMin and 100 px above yMax, in a 140 by 140 rect.
        /// </summary>
        public Rect GetJoystickBaseRectGui()
        {
            var safe = GetSafeAreaGui();
            var radius = joystickRadius;
            var centerX = safe.xMin + 30f + radius;
            var centerY = safe.yMax - 30f - radius;
            return new Rect(centerX - radius, centerY - radius, radius * 2f, radius * 2f);
        }

        public Vector2 GetJoystickCenterGui()
        {
            var rect = GetJoystickBaseRectGui();
            return new Vector2(rect.center.x, rect.center.y);
        }

        /// <summary>
        /// A 76 px square set 20 px in from the safe area's bottom-right corner.
        /// </summary>
        public Rect GetFireButtonRectGui()
        {
            var safe = GetSafeAreaGui();
            var size = 76f;
            var x = safe.xMax - 20f - size;
            var y = safe.yMax - 20f - size;
            return new Rect(x, y, size, size);
        }

        public Rect GetZoomButtonRectGui()
        {
            var fire = GetFireButtonRectGui();
            var safe = GetSafeAreaGui();
            var size = 60f;
            // Placed 16 px left of the fire button, with its bottom on the same 20 px margin.
            var x = fire.x - 16f - size;
            var y = safe.yMax - 20f - size;
            return new Rect(x, y, size, size);
        }

        /// <summary>
        /// Clamps the drag to the radius, zeroes it inside the dead zone and rescales the rest to
        /// reach 1 at the rim. With radius 70 and dead zone 0.15, a drag of (35, 0) gives 0.5,
        /// rescaled to (0.5 - 0.15) / 0.85 = 0.41; (140, 0) gives (1, 0); (7, 0) gives zero. A
        /// maxRadius of zero or less uses joystickRadius.
        /// </summary>
        public Vector2 EvaluateJoystick(Vector2 delta, float maxRadius = -1f)
        {
            var radius = maxRadius > 0f ? maxRadius : joystickRadius;
            var magnitude = delta.magnitude;
            // Returns early before the division by magnitude that gives the direction.
            if (magnitude <= 0.0001f) return Vector2.zero;

            if (magnitude > radius)
            {
                delta *= radius / magnitude;
                magnitude = radius;
            }

            var normalized = magnitude / radius;
            if (normalized <= deadZone) return Vector2.zero;

            var deadZoneScale = Mathf.Clamp01((normalized - deadZone) / (1f - deadZone));
            return delta / magnitude * deadZoneScale;
        }

        /// <summary>
        /// At 160 dpi an 80 px drag is half an inch, so with sensitivity 45 it yields 22.5.
        /// </summary>
        public Vector2 EvaluateLookDelta(Vector2 dragDeltaPixels)
        {
            var dpi = ActiveDpi;
            var yawFromPixels = dragDeltaPixels.x / dpi;
            var pitchFromPixels = dragDeltaPixels.y / dpi;
            return new Vector2(yawFromPixels * lookSensitivity, pitchFromPixels * lookSensitivity);
        }

        private void Update()
        {
            if (!isPossessed) return;
            var touchscreen = Touchscreen.current;
            if (touchscreen == null) return;

            if (touchscreen.primaryTouch.press.isPressed)
            {
                hasRealTouchHappened = true;
            }

            var localTouches = touchscreen.touches;
            var currentContacts = new List<TouchContact>(localTouches.Count);
            for (int i = 0; i < localTouches.Count; i++)
            {
                var touchControl = localTouches[i];
                var phase = touchControl.phase.ReadValue();
                // None marks a touch slot that is not in use.
                if (phase == TouchPhase.None) continue;

                // A Began phase read after the press frame is downgraded so role assignment, the
                // fire press and the zoom toggle happen once per touch.
                if (phase == TouchPhase.Began && !touchControl.press.wasPressedThisFrame)
                {
                    phase = TouchPhase.Stationary;
                }

                // Ended and Canceled are kept only on the release frame, so release handling runs
                // once and later frames with a finished slot are dropped.
                if (phase == TouchPhase.Ended || phase == TouchPhase.Canceled)
                {
                    if (!touchControl.press.wasReleasedThisFrame)
                    {
                        continue;
                    }
                }
                else if (!touchControl.press.isPressed && phase != TouchPhase.Began)
                {
                    // Any other phase needs the press still held; a Began that survived the
                    // downgrade passes regardless.
                    continue;
                }

                currentContacts.Add(new TouchContact(
                    touchControl.touchId.ReadValue(),
                    touchControl.position.ReadValue(),
                    phase));
            }

            if (currentContacts.Count > 0)
            {
                hasRealTouchHappened = true;
                ProcessTouches(currentContacts);
            }
        }

        private void LateUpdate()
        {
            EndFrame();
        }

        /// <summary>
        /// Entry point for injected contacts; it runs the same handling as Update.
        /// </summary>
        public void ProcessTouch(int fingerId, Vector2 screenPosition, TouchPhase phase)
        {
            hasRealTouchHappened = true;
            ProcessSingleContact(new TouchContact(fingerId, screenPosition, phase));
        }

        /// <summary>
        /// Contacts are handled in list order, so a finger released and a new one started in the
        /// same batch resolve in that order.
        /// </summary>
        public void ProcessTouches(IReadOnlyList<TouchContact> contacts)
        {
            if (contacts == null) return;
            if (contacts.Count > 0) hasRealTouchHappened = true;
            for (int i = 0; i < contacts.Count; i++)
            {
                ProcessSingleContact(contacts[i]);
            }
        }

        private void ProcessSingleContact(TouchContact contact)
        {
            var screenH = (float)Screen.height;
            var screenW = (float)Screen.width;
            // Flips y so hit tests share the top-left origin of the GUI rects.
            var guiPos = new Vector2(contact.Position.x, screenH - contact.Position.y);

            var fireRect = GetFireButtonRectGui();
            var zoomRect = GetZoomButtonRectGui();
            var joystickCenter = GetJoystickCenterGui();

            if (contact.Phase == TouchPhase.Began)
            {
                // Fire is tested first, so a touch on the button never claims the look role even
                // though the button lies on the right half.
                if (fireRect.Contains(guiPos))
                {
                    fireFingerId = contact.FingerId;
                    isFireHeld = true;
                    fireJustPressed = true;
                    return;
                }

                if (zoomRect.Contains(guiPos))
                {
                    // Zoom toggles on touch start and takes no finger id, so that finger's moves
                    // and release are ignored.
                    isZoomActive = !isZoomActive;
                    return;
                }

                // The joystick may start anywhere on the left half; deflection is measured from
                // the fixed base center, so a touch far from the base gives full deflection at
                // once.
                if (guiPos.x < screenW * 0.5f)
                {
                    if (joystickFingerId == -1)
                    {
                        joystickFingerId = contact.FingerId;
                        var delta = guiPos - joystickCenter;
                        // GUI y grows downward, so y is negated to make up positive.
                        var unityDelta = new Vector2(delta.x, -delta.y);
                        moveVector = EvaluateJoystick(unityDelta, joystickRadius);
                        currentKnobOffset = unityDelta.magnitude > joystickRadius
                            ? unityDelta.normalized * joystickRadius
                            : unityDelta;
                    }
                    return;
                }

                if (guiPos.x >= screenW * 0.5f)
                {
                    if (lookFingerId == -1)
                    {
                        lookFingerId = contact.FingerId;
                        // The raw screen position is stored so an upward drag gives a positive
                        // pitch delta.
                        lastLookScreenPos = contact.Position;
                    }
                    return;
                }
            }
            else if (contact.Phase == TouchPhase.Moved || contact.Phase == TouchPhase.Stationary)
            {
                if (contact.FingerId == joystickFingerId)
                {
                    var delta = guiPos - joystickCenter;
                    var unityDelta = new Vector2(delta.x, -delta.y);
                    moveVector = EvaluateJoystick(unityDelta, joystickRadius);
                    currentKnobOffset = unityDelta.magnitude > joystickRadius
                        ? unityDelta.normalized * joystickRadius
                        : unityDelta;
                    return;
                }

                if (contact.FingerId == lookFingerId)
                {
                    var current = contact.Position;
                    // A Stationary contact at the same spot adds zero look.
                    var drag = current - lastLookScreenPos;
                    var appliedLook = EvaluateLookDelta(drag);
                    accumulatedLookDelta += appliedLook;
                    lastLookScreenPos = current;
                    return;
                }

                if (contact.FingerId == fireFingerId)
                {
                    // Ends the one-frame press early; isFireHeld stays true until release.
                    fireJustPressed = false;
                    return;
                }
            }
            else if (contact.Phase == TouchPhase.Ended || contact.Phase == TouchPhase.Canceled)
            {
                if (contact.FingerId == joystickFingerId)
                {
                    joystickFingerId = -1;
                    // Releasing the joystick stops movement and recenters the knob at once.
                    moveVector = Vector2.zero;
                    currentKnobOffset = Vector2.zero;
                    return;
                }

                if (contact.FingerId == lookFingerId)
                {
                    // Look already accumulated stays until ConsumeLookDelta.
                    lookFingerId = -1;
                    return;
                }

                if (contact.FingerId == fireFingerId)
                {
                    fireFingerId = -1;
                    isFireHeld = false;
                    fireJustPressed = false;
                    return;
                }
            }
        }

        /// <summary>
        /// GUI.skin can only be read during OnGUI, which is why the styles are built here and not
        /// earlier.
        /// </summary>
        private void EnsureTextures()
        {
            if (whitePixel == null)
            {
                whitePixel = new Texture2D(1, 1);
                whitePixel.SetPixel(0, 0, Color.white);
                whitePixel.Apply();
            }

            if (circleTex == null)
            {
                // A 64 by 64 disc whose alpha is 1 out to 85% of the radius and falls linearly to
                // 0 at the rim; at 92.5% it is 0.5, and the corners are fully clear.
                circleTex = new Texture2D(64, 64);
                // 31.5 lies between the two middle pixels, so the disc is symmetric.
                var center = 31.5f;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        var dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                        var alpha = Mathf.Clamp01((1.0f - (dist / center)) / 0.15f);
                        circleTex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                }
                circleTex.Apply();
            }

            if (buttonStyle == null)
            {
                buttonStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                };
                buttonStyle.normal.textColor = Color.white;
            }

            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 12,
                    fontStyle = FontStyle.Bold,
                };
                labelStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 0.85f);
            }
        }

        private void OnGUI()
        {
            if (!isPossessed || !IsActive) return;
            EnsureTextures();

            var joyBase = GetJoystickBaseRectGui();
            var center = GetJoystickCenterGui();
            // GUI.color tints each texture drawn after it, so it is set before every draw.
            GUI.color = new Color(0.12f, 0.15f, 0.18f, 0.45f);
            GUI.DrawTexture(joyBase, circleTex);
            GUI.color = new Color(0.45f, 0.5f, 0.55f, 0.6f);
            // A one-pixel line along the top of the base's rect.
            GUI.DrawTexture(new Rect(joyBase.x, joyBase.y, joyBase.width, 1f), whitePixel);

            var knobSize = 26f;
            // The knob offset's y is negated back to GUI space.
            var knobGuiCenter = center + new Vector2(currentKnobOffset.x, -currentKnobOffset.y);
            var knobRect = new Rect(
                knobGuiCenter.x - knobSize,
                knobGuiCenter.y - knobSize,
                knobSize * 2f,
                knobSize * 2f);
            // The knob is highlighted while a finger owns the joystick.
            GUI.color = joystickFingerId != -1 ? new Color(0.9f, 0.8f, 0.3f, 0.8f) : new Color(0.6f, 0.65f, 0.7f, 0.6f);
            GUI.DrawTexture(knobRect, circleTex);

            var fireRect = GetFireButtonRectGui();
            GUI.color = isFireHeld ? new Color(0.85f, 0.2f, 0.15f, 0.9f) : new Color(0.6f, 0.15f, 0.12f, 0.65f);
            GUI.DrawTexture(fireRect, circleTex);
            GUI.color = new Color(1f, 0.4f, 0.35f, 0.8f);
            GUI.DrawTexture(new Rect(fireRect.x, fireRect.y, fireRect.width, 1f), whitePixel);
            GUI.color = Color.white;
            GUI.Label(fireRect, "FIRE", buttonStyle);

            var zoomRect = GetZoomButtonRectGui();
            GUI.color = isZoomActive ? new Color(0.2f, 0.65f, 0.9f, 0.85f) : new Color(0.15f, 0.2f, 0.25f, 0.65f);
            GUI.DrawTexture(zoomRect, circleTex);
            GUI.color = isZoomActive ? new Color(0.4f, 0.85f, 1.0f, 0.9f) : new Color(0.45f, 0.5f, 0.55f, 0.6f);
            GUI.DrawTexture(new Rect(zoomRect.x, zoomRect.y, zoomRect.width, 1f), whitePixel);
            GUI.color = Color.white;
            GUI.Label(zoomRect, isZoomActive ? "ZOOM\nON" : "ZOOM", labelStyle);

            // Resets the tint so later GUI drawing in the frame is not colored by this overlay.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Textures created at runtime are not freed with the component and must be destroyed
        /// explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (whitePixel != null)
            {
                Destroy(whitePixel);
                whitePixel = null;
            }
            if (circleTex != null)
            {
                Destroy(circleTex);
                circleTex = null;
            }
        }
    }
}
