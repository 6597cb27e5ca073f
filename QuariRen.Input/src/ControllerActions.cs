/*
 * Turns gamepad input into a virtual screen cursor, camera moves and desktop intents, and the
 * execution order of -200 runs its Update ahead of scripts with a higher order. Update samples the
 * current gamepad into a ControllerFrame and passes it to ProcessFrame. ProcessFrame drops the
 * frame on lost focus, bad timing or mouse, keyboard or touch activity, and checks world readiness
 * against the match snapshot taken by BindMatch. After any reset, a disarm latch needs one idle
 * frame before the controller acts, so held buttons don't fire. While UI focus is active, input
 * drives UI navigation; otherwise it moves the cursor, drives the camera and sends select and
 * order clicks, and LateUpdate shows a world preview at the cursor.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using QuariRen.Core;

namespace QuariRen.Input
{
    [DefaultExecutionOrder(-200)]
    public sealed class ControllerActions : MonoBehaviour
    {
        private DesktopActions desktop;
        private IRtsCamera rtsCamera;
        private IUiCapture uiCapture;
        private IControllerUiFocus uiFocus;

        /// <summary>
        /// Starts disarmed, so the first idle frame arms the controller and a button held at
        /// startup is ignored.
        /// </summary>
        private bool isDisarmed = true;
        /// <summary>
        /// The desktop's identity, match uid and epoch as they were at BindMatch. WorldReady needs
        /// all three to still match the desktop's current values, so a rebind on the desktop blocks
        /// world input until BindMatch runs again.
        /// </summary>
        private InputIdentity capturedIdentity;
        private string boundMatchUid;
        private long boundMatchEpoch;

        /// <summary>
        /// Cursor position in screen pixels; cursorInitialized lets it be centred lazily the first
        /// time it is needed.
        /// </summary>
        private Vector2 cursorPosition;
        private bool cursorInitialized;
        /// <summary>
        /// Readiness seen on the previous processed frame. A change from ready to not ready resets
        /// the state.
        /// </summary>
        private bool lastWorldReady;
        private bool isControllerActive;
        /// <summary>
        /// Seconds left until a held d-pad direction steps the UI again.
        /// </summary>
        private float navRepeatTimer;
        /// <summary>
        /// Switching to a different device, or losing it, resets the state in Update.
        /// </summary>
        private Gamepad lastGamepad;

        /// <summary>
        /// Returns true when it handled a select at the cursor. If it is null or returns false, a
        /// synthetic left click is sent instead, and if it throws, the desktop's gestures are
        /// cancelled.
        /// </summary>
        public System.Func<Vector2, bool> ConfirmWorld;
        /// <summary>
        /// Called from LateUpdate with the cursor position, only while world input is allowed.
        /// </summary>
        public System.Action<Vector2> PreviewWorld;

        public bool IsDisarmed => isDisarmed;
        public bool IsControllerActive => isControllerActive;

        public Vector2 CursorPosition
        {
            get { EnsureCursorInitialized(); return cursorPosition; }
            set
            {
                // NaN or infinite values are ignored and the cursor keeps its old position.
                if (IsValid(value))
                {
                    cursorPosition = ClampCursor(value);
                    cursorInitialized = true;
                }
            }
        }

        public void Configure(DesktopActions desktop, IRtsCamera camera, IUiCapture uiCapture, IControllerUiFocus uiFocus)
        {
            // Clears any match snapshot from an earlier desktop, so world input stays off until
            // BindMatch is called.
            UnbindMatch();
            this.desktop = desktop;
            rtsCamera = camera;
            this.uiCapture = uiCapture;
            this.uiFocus = uiFocus;
            EnsureCursorInitialized();
        }

        /// <summary>
        /// With no desktop, the snapshot is cleared and WorldReady stays false. lastWorldReady is
        /// set after the reset, so the next frame doesn't see a ready-to-not-ready drop that never
        /// happened.
        /// </summary>
        public void BindMatch()
        {
            if (desktop != null)
            {
                capturedIdentity = desktop.Identity;
                boundMatchUid = desktop.BoundMatchUid;
                boundMatchEpoch = desktop.BoundMatchEpoch;
            }
            else
            {
                capturedIdentity = null;
                boundMatchUid = null;
                boundMatchEpoch = 0;
            }
            ResetState();
            lastWorldReady = WorldReady;
        }

        public void UnbindMatch()
        {
            capturedIdentity = null;
            boundMatchUid = null;
            boundMatchEpoch = 0;
            ResetState();
            lastWorldReady = false;
        }

        private void EnsureCursorInitialized()
        {
            if (!cursorInitialized)
            {
                // A screen side of 32 pixels or less is treated as unknown, and 1920x1080 is used
                // instead, which puts the cursor at (960, 540).
                float sw = Screen.width > 32 ? Screen.width : 1920f;
                float sh = Screen.height > 32 ? Screen.height : 1080f;
                cursorPosition = new Vector2(sw * 0.5f, sh * 0.5f);
                cursorInitialized = true;
            }
        }

        /// <summary>
        /// Keeps a 16-pixel margin on every edge; on a 1920-wide screen x is clamped to [16, 1904].
        /// Mathf.Max keeps the upper bound from falling below the lower one.
        /// </summary>
        private Vector2 ClampCursor(Vector2 pos)
        {
            float sw = Screen.width > 32 ? Screen.width : 1920f;
            float sh = Screen.height > 32 ? Screen.height : 1080f;
            return new Vector2(
                Mathf.Clamp(pos.x, 16f, Mathf.Max(16f, sw - 16f)),
                Mathf.Clamp(pos.y, 16f, Mathf.Max(16f, sh - 16f))
            );
        }

        /// <summary>
        /// Radial deadzone that rescales the rest of the range to 0..1. With a deadzone of 0.2, a
        /// magnitude of 0.6 gives (0.6-0.2)/0.8 = 0.5 in the same direction. The deadzone must be
        /// below 1 to avoid dividing by zero.
        /// </summary>
        private static Vector2 FilterDeadzone(Vector2 input, float deadzone)
        {
            float mag = input.magnitude;
            if (mag <= deadzone) return Vector2.zero;
            return input.normalized * Mathf.Clamp01((mag - deadzone) / (1f - deadzone));
        }

        private static bool IsValid(Vector2 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
                   !float.IsNaN(v.y) && !float.IsInfinity(v.y);
        }

        private static bool IsValid(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }

        /// <summary>
        /// A null pad gives a disconnected frame, which ProcessFrame treats as a reset. Holding
        /// both shoulders gives a rotation of 0, and zoom is right trigger minus left trigger. The
        /// buttons use wasPressedThisFrame, so they fire only on the frame they are pressed.
        /// </summary>
        public ControllerFrame SampleGamepad(Gamepad pad)
        {
            if (pad == null)
                return new ControllerFrame { Connected = false };

            return new ControllerFrame
            {
                Pan = FilterDeadzone(pad.leftStick.ReadValue(), 0.2f),
                Cursor = FilterDeadzone(pad.rightStick.ReadValue(), 0.2f),
                Navigation = pad.dpad.ReadValue(),
                Rotate = (pad.rightShoulder.isPressed ? 1f : 0f) - (pad.leftShoulder.isPressed ? 1f : 0f),
                Zoom = pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue(),
                Select = pad.buttonSouth.wasPressedThisFrame,
                Order = pad.buttonWest.wasPressedThisFrame,
                Stop = pad.buttonNorth.wasPressedThisFrame,
                Cancel = pad.buttonEast.wasPressedThisFrame,
                Home = pad.leftStickButton.wasPressedThisFrame,
                FocusToggle = pad.startButton.wasPressedThisFrame,
                Connected = true
            };
        }

        private bool WorldReady => desktop != null &&
                                    desktop.IsBound &&
                                    desktop.IsInputReady &&
                                    capturedIdentity != null &&
                                    capturedIdentity.Equals(desktop.Identity) &&
                                    string.Equals(boundMatchUid, desktop.BoundMatchUid, StringComparison.Ordinal) &&
                                    boundMatchEpoch == desktop.BoundMatchEpoch;

        /// <summary>
        /// The gates run in this order: other devices, frame validity, readiness drop, disarm
        /// latch, UI focus, keyboard capture, then world actions.
        /// </summary>
        public void ProcessFrame(ControllerFrame frame, float dt, bool focused = true, bool otherInputActive = false)
        {
            EnsureCursorInitialized();

            if (otherInputActive)
            {
                // Passing true makes ResetState call Relinquish rather than Cancel on an active UI
                // focus.
                ResetState(true);
                return;
            }

            // dt must be in (0, 1]; a 1.5-second hitch frame is dropped and the state is reset.
            if (!focused || !frame.Connected || !IsValid(dt) || dt <= 0f || dt > 1f ||
                !IsValid(frame.Pan) || !IsValid(frame.Cursor) || !IsValid(frame.Navigation) ||
                !IsValid(frame.Rotate) || !IsValid(frame.Zoom))
            {
                ResetState();
                return;
            }

            bool readyNow = WorldReady;
            if (lastWorldReady && !readyNow)
                ResetState();
            lastWorldReady = readyNow;

            bool hasButtonPress = frame.Select || frame.Order || frame.Stop || frame.Home || frame.Cancel || frame.FocusToggle;
            // A sqrMagnitude of 0.04 is a stick magnitude of 0.2, and 0.25 is a d-pad magnitude of
            // 0.5.
            bool hasMovement = hasButtonPress ||
                               frame.Pan.sqrMagnitude > 0.04f ||
                               frame.Cursor.sqrMagnitude > 0.04f ||
                               frame.Navigation.sqrMagnitude > 0.25f ||
                               Mathf.Abs(frame.Rotate) > 0.1f ||
                               Mathf.Abs(frame.Zoom) > 0.1f;

            // A disarmed controller arms only on a fully idle frame and does nothing on that
            // frame, so a press has to be released and pressed again.
            if (isDisarmed)
            {
                if (!hasMovement)
                    isDisarmed = false;
                return;
            }

            // Once set, the active flag stays on until the next ResetState.
            if (hasMovement)
                isControllerActive = true;

            if (!isControllerActive)
                return;

            // Controller UI focus mode
            if (uiFocus != null && uiFocus.IsFocused)
            {
                if (frame.FocusToggle || frame.Cancel)
                {
                    uiFocus.Cancel();
                    ResetState();
                    return;
                }
                if (frame.Select)
                {
                    uiFocus.Submit();
                    return;
                }
                // The timer starts at 0, so the first held frame navigates at once; after that a
                // held direction steps every 0.25 seconds, and releasing it clears the timer.
                if (frame.Navigation.sqrMagnitude > 0.25f)
                {
                    navRepeatTimer -= dt;
                    if (navRepeatTimer <= 0f)
                    {
                        uiFocus.Navigate(frame.Navigation);
                        navRepeatTimer = 0.25f;
                    }
                }
                else
                {
                    navRepeatTimer = 0f;
                }
                // The cursor is passed with false while the UI has focus.
                uiFocus.SetCursor(cursorPosition, false);
                return;
            }

            // Keyboard captured by UI
            if (uiCapture != null && uiCapture.IsKeyboardCaptured)
                return;

            if (hasMovement)
                uiFocus?.PrepareWorldInput();

            // Disarming here means the next input needs an idle frame first.
            if (frame.FocusToggle)
            {
                uiFocus?.ToggleFocus();
                isDisarmed = true;
                return;
            }

            // Cursor & movement
            if (frame.Cursor.sqrMagnitude > 0.04f)
            {
                // Full deflection moves the cursor 600 pixels per second; at dt 0.016 that is 9.6
                // pixels.
                cursorPosition += Vector2.ClampMagnitude(frame.Cursor, 1f) * (600f * dt);
            }
            cursorPosition = ClampCursor(cursorPosition);

            // The cursor still moves when the world isn't ready, but any button press then disarms
            // until the buttons are released.
            uiFocus?.SetCursor(cursorPosition, readyNow);

            if (!readyNow)
            {
                if (hasButtonPress) isDisarmed = true;
                return;
            }

            if (frame.Cancel)
            {
                // Cancel ends this frame's handling, so pan, rotate, zoom, home, stop and select
                // are all skipped.
                desktop.Execute(DesktopIntentKind.Cancel);
                desktop.CancelGestures();
                return;
            }

            if (rtsCamera != null)
            {
                if (frame.Pan.sqrMagnitude > 0.04f)
                {
                    rtsCamera.ApplyPan(Vector2.ClampMagnitude(frame.Pan, 1f), dt);
                }
                if (Mathf.Abs(frame.Rotate) > 0.1f)
                {
                    // Full rotation input gives 90 per second, and full zoom gives 3 per second.
                    rtsCamera.ApplyRotation(Mathf.Clamp(frame.Rotate, -1f, 1f) * 90f * dt);
                }
                if (Mathf.Abs(frame.Zoom) > 0.1f)
                {
                    rtsCamera.ApplyZoom(Mathf.Clamp(frame.Zoom, -1f, 1f) * dt * 3f);
                }
            }

            if (frame.Home)
                desktop.Execute(DesktopIntentKind.FocusHome);
            if (frame.Stop)
                desktop.Execute(DesktopIntentKind.Stop);

            // World Select / Order
            if (uiCapture != null && uiCapture.IsPointerOverUi(cursorPosition))
                return;

            // Select takes precedence over Order when both are pressed on the same frame. The
            // fallback sends a left click with down and up in one frame, marked FromTouch.
            if (frame.Select)
            {
                bool selected = false;
                try
                {
                    selected = ConfirmWorld != null && ConfirmWorld(cursorPosition);
                }
                catch
                {
                    desktop.CancelGestures();
                    return;
                }
                if (!selected)
                {
                    var dummy = new InputFrame
                    {
                        MousePosition = cursorPosition,
                        LeftDown = true,
                        LeftUp = true,
                        FromTouch = true
                    };
                    desktop.ProcessInputFrame(dummy, dt);
                }
            }
            else if (frame.Order)
            {
                // Order sends a synthetic right click at the cursor, with down and up in one
                // frame.
                var dummy = new InputFrame
                {
                    MousePosition = cursorPosition,
                    RightDown = true,
                    RightUp = true,
                    FromTouch = true
                };
                desktop.ProcessInputFrame(dummy, dt);
            }
        }

        private void Update()
        {
            EnsureCursorInitialized();

            Gamepad pad = Gamepad.current;
            // A new or lost gamepad resets the state, so the new device starts disarmed.
            if (pad != lastGamepad)
            {
                ResetState();
                lastGamepad = pad;
            }

            if (pad != null)
            {
                ControllerFrame frame = SampleGamepad(pad);
                ProcessFrame(frame, Time.deltaTime, Application.isFocused, OtherInputActive());
            }
        }

        private static bool OtherInputActive()
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // Any mouse movement or scroll above 0.1, a held mouse button, a held key or a
                // primary touch counts as other input.
                if (mouse.delta.ReadValue().sqrMagnitude > 0.01f ||
                    mouse.scroll.ReadValue().sqrMagnitude > 0.01f ||
                    mouse.leftButton.isPressed ||
                    mouse.rightButton.isPressed)
                    return true;
            }
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.anyKey.isPressed)
                return true;
            var touchscreen = Touchscreen.current;
            if (touchscreen != null && touchscreen.primaryTouch.press.isPressed)
                return true;
            return false;
        }

        /// <summary>
        /// This repeats the other-device check after all Updates have run. The preview needs an
        /// armed, active controller in a ready world, no UI focus, no keyboard capture, and the
        /// cursor not over UI.
        /// </summary>
        private void LateUpdate()
        {
            if (OtherInputActive())
            {
                ResetState(true);
                return;
            }

            if (PreviewWorld != null && isControllerActive && !isDisarmed &&
                WorldReady && Application.isFocused && Gamepad.current != null)
            {
                if (uiFocus == null || !uiFocus.IsFocused)
                {
                    if (uiCapture == null || (!uiCapture.IsKeyboardCaptured && !uiCapture.IsPointerOverUi(cursorPosition)))
                    {
                        PreviewWorld(cursorPosition);
                    }
                }
            }
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused) ResetState();
        }

        private void OnDisable() => ResetState();
        private void OnDestroy() => ResetState();

        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
                ResetState();
        }

        /// <summary>
        /// Disarms, deactivates and clears the repeat timer. It leaves the cursor position, the
        /// match snapshot and lastWorldReady unchanged.
        /// </summary>
        private void ResetState(bool preserveUiSelection = false)
        {
            isDisarmed = true;
            isControllerActive = false;
            navRepeatTimer = 0f;
            uiFocus?.SetCursor(cursorPosition, false);

            if (uiFocus != null && uiFocus.IsFocused)
            {
                if (preserveUiSelection)
                {
                    uiFocus.Relinquish();
                }
                else
                {
                    uiFocus.Cancel();
                }
            }
        }
    }
}
