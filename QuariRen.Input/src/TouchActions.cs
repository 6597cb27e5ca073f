/*
 * Turns touchscreen contacts into RTS camera movement and selection commands. It calls IRtsCamera
 * pan and zoom directly and sends synthesized InputFrames to a bound DesktopActions. Binding
 * disables the desktop component, so this behaviour does the sampling: Update reads the mouse
 * through the desktop and touches from Touchscreen.current, then ProcessHybridFrame sends the
 * frame either to touch handling or to desktop mouse handling. ProcessContacts is a state machine
 * keyed on how many fingers are tracked (0, 1 or 2): one finger pans or box-drags, and two fingers
 * pinch-zoom. Any rejected frame cancels tracking and sets stickyDraining, and touches are then
 * ignored until a frame with no contacts arrives. Stationary taps go to HandleStationaryTap, which
 * picks the nearest visible entity and chooses a load, select, select-all or right-click order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using QuariRen.Core;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace QuariRen.Input
{
    /// <summary>
    /// Touch gesture input fed by live Touchscreen input or by callers passing contact lists directly.
    /// Oversized, malformed or unexpected contact lists cancel the active gesture.
    /// </summary>
    public class TouchActions : MonoBehaviour
    {
        /// <summary>
        /// A touch whose distance from its start point is strictly greater than DragThresholdPixels
        /// counts as a drag; from then on it can no longer become a tap, and its long-press hold
        /// time stops accumulating.
        /// </summary>
        public const float DragThresholdPixels = 6f, MaxPickRadiusPixels = 32f;
        /// <summary>
        /// Update stops collecting once it has 11 contacts, so a frame with more than 10 still
        /// reaches ProcessContacts, which then rejects it.
        /// </summary>
        public const int MaxRawContacts = 10;
        /// <summary>
        /// Screen deltas are scaled by these factors: a 100 px horizontal drag to the right pans by
        /// (-0.25, 0), and fingers spreading 40 px apart zoom by 2.
        /// </summary>
        public const float PanSensitivity = 0.0025f, PinchSensitivity = 0.05f;
        /// <summary>
        /// Contacts with either coordinate beyond ±1000000 are rejected, and the scaled pan vector
        /// is clamped to a magnitude of 1000.
        /// </summary>
        public const float MaxScreenCoordinate = 1000000f, MaxPanDisplacementPixels = 1000f;
        /// <summary>
        /// Zoom is clamped to ±10 per frame, which is reached by a pinch distance change of 200 px
        /// or more in a single frame.
        /// </summary>
        public const float MaxPinchZoomDeltaPerFrame = 10f;
        /// <summary>
        /// Both durations are measured in accumulated deltaTime seconds: the hold time for a long
        /// press, and the window on monotonicClock between two taps.
        /// </summary>
        public const float LongPressSeconds = 0.55f, DoubleTapSeconds = 0.45f;

        /// <summary>
        /// The number of entries (0, 1 or 2) selects the branch ProcessContacts takes, and each
        /// tracked id must appear in every later frame.
        /// </summary>
        private readonly List<int> trackedFingerIds = new List<int>(2);
        private InputIdentity identity;
        private string matchUid;
        private long matchEpoch;
        private IVisibleEntityProvider entityProvider;
        private IRtsCamera rtsCamera;
        private IUiCapture uiCapture;
        /// <summary>
        /// desktopActions is the currently bound desktop, and ownedDisabledDesktop is the one whose
        /// enabled flag this class took over; previousDesktopEnabledState is the value restored
        /// when it is let go.
        /// </summary>
        private DesktopActions desktopActions, ownedDisabledDesktop;
        private bool previousDesktopEnabledState, disabledDesktopSamplingByUs, bound;
        private TouchMode mode;
        private TouchGesture activeGesture;
        private bool isPanDragging, hasExceededDragThreshold;
        private Vector2 panStartPosition, lastPanPosition;
        private bool isBoxDragging;
        private Vector2 boxStartPosition;
        private bool isPinching;
        private float previousPinchDistance;
        /// <summary>
        /// stickyDraining makes touches ignored until a frame with zero contacts arrives;
        /// mouseDraining holds back desktop mouse frames until a frame with no left or right button
        /// state.
        /// </summary>
        private bool stickyDraining, mouseDraining;
        /// <summary>
        /// Sum of every deltaTime accepted as valid; it is the time base for double taps and keeps
        /// advancing whether or not fingers are down.
        /// </summary>
        private double monotonicClock;
        private float singleTouchHoldSeconds;
        /// <summary>
        /// longPressFired means the handler has already been called for this touch;
        /// longPressConsumed means it returned true, which blocks panning and the tap on release.
        /// </summary>
        private bool longPressConsumed, longPressFired;
        private string lastTapDefId;
        /// <summary>
        /// -1 means no earlier tap; then clock minus -1 is always at least 1, which exceeds
        /// DoubleTapSeconds, so the first tap is never read as a double.
        /// </summary>
        private double lastTapTime = -1d, lastGroundTap = -1d;
        private bool ghostGrabbed;

        /// <summary>
        /// True only when this instance disabled an enabled desktop itself and that desktop is
        /// still disabled and bound to the same identity, match uid and epoch; if the desktop was
        /// already disabled at bind time, this stays false and the hybrid and keyboard entry points
        /// do nothing.
        /// </summary>
        private bool OwnsDesktopSampling => bound && disabledDesktopSamplingByUs && desktopActions != null && ownedDisabledDesktop == desktopActions &&
            !((Behaviour)desktopActions).enabled && desktopActions.IsBound && identity != null && identity.Equals(desktopActions.Identity) &&
            desktopActions.BoundMatchUid == matchUid && desktopActions.BoundMatchEpoch == matchEpoch;

        /// <summary>Active touch gesture mode.</summary>
        public TouchMode Mode => mode;
        /// <summary>Legacy compatibility for callers expecting a boolean box mode.</summary>
        public bool BoxMode => mode == TouchMode.Box;
        /// <summary>Additive touch selection, sent as Shift with touch-generated frames.</summary>
        public bool AdditiveSelection { get; set; }
        /// <summary>
        /// Sent as the F key with box frames and right-click taps; a right-click tap clears it
        /// after one use.
        /// </summary>
        public bool AttackMoveArmed { get; set; }
        /// <summary>
        /// Sent as the G key with right-click taps and cleared after one use.
        /// </summary>
        public bool ReverseArmed { get; set; }
        public bool IsBound => bound;
        /// <summary>
        /// Also requires the desktop to report itself ready and to still carry the identity, uid
        /// and epoch captured at bind.
        /// </summary>
        public bool IsInputReady => bound && desktopActions != null && desktopActions.IsInputReady && identity != null &&
            identity.Equals(desktopActions.Identity) && matchUid == desktopActions.BoundMatchUid && matchEpoch == desktopActions.BoundMatchEpoch;
        public bool IsPanDragging => isPanDragging;
        public bool IsBoxDragging => isBoxDragging;
        public bool IsPinching => isPinching;
        public bool IsStickyDraining => stickyDraining;
        public TouchGesture ActiveGesture => activeGesture;
        /// <summary>Optional owner hook. Receives only the long held point; returns true when handled.</summary>
        public Func<Vector2, bool> LongPressHandler { get; set; }
        /// <summary>Optional owner hook. Receives only the grabbed contact point in Pan mode; true suppresses panning and long press.</summary>
        public Func<Vector2, bool> GhostGrab { get; set; }
        /// <summary>Optional owner-scoped expiry gate. Receives no contact and returns true to suppress primitive tap commands.</summary>
        public Func<bool> SuppressTaps { get; set; }

        /// <summary>
        /// A null context unbinds. Otherwise an identity is built from the context's owner, team
        /// and session id, with a fixed final value of 1.
        /// </summary>
        public void Bind(ActorContext actorContext, string uid, long epoch, IVisibleEntityProvider provider, IRtsCamera camera,
            DesktopActions desktop, IUiCapture customUiCapture = null)
        {
            if (actorContext == null) { Unbind(); return; }
            BindPresentation(new InputIdentity(actorContext.Owner, actorContext.Team, actorContext.SessionId, 1), uid, epoch, provider,
                camera, desktop, customUiCapture);
        }

        /// <summary>
        /// Takes the identity as given, and then applies the same checks as Bind.
        /// </summary>
        public void BindRemote(InputIdentity inputIdentity, string uid, long epoch, IVisibleEntityProvider provider, IRtsCamera camera,
            DesktopActions desktop, IUiCapture customUiCapture = null)
        {
            BindPresentation(inputIdentity, uid, epoch, provider, camera, desktop, customUiCapture);
        }

        private void BindPresentation(InputIdentity inputIdentity, string uid, long epoch, IVisibleEntityProvider provider,
            IRtsCamera camera, DesktopActions desktop, IUiCapture customUiCapture)
        {
            // Any failed precondition fully unbinds rather than keeping an earlier binding, so a
            // bad rebind leaves the instance unbound.
            if (inputIdentity == null || desktop == null || camera == null || provider == null || !desktop.IsBound ||
                !inputIdentity.Equals(desktop.Identity) || desktop.BoundMatchUid != uid || desktop.BoundMatchEpoch != epoch ||
                !CoreLimits.MatchUid(uid) || !CoreLimits.PositiveId(epoch)) { Unbind(); return; }
            // When rebinding, buttons already held under the old binding must be released before
            // desktop mouse input flows again.
            if (bound) mouseDraining = true;
            InternalCancelGestures();
            stickyDraining = false; lastTapDefId = null; lastTapTime = lastGroundTap = -1d;
            // When moving to a different desktop, the old one's enabled state is restored first,
            // but only if this class had disabled it.
            if (ownedDisabledDesktop != null && ownedDisabledDesktop != desktop) {
                if (disabledDesktopSamplingByUs) ownedDisabledDesktop.enabled = previousDesktopEnabledState;
                ownedDisabledDesktop = null; disabledDesktopSamplingByUs = false;
            }
            // For a newly seen desktop, its enabled state is recorded; it is disabled only if it
            // was enabled, and only then does disabledDesktopSamplingByUs become true.
            if (desktop != ownedDisabledDesktop) {
                previousDesktopEnabledState = desktop.enabled;
                if (desktop.enabled) { desktop.enabled = false; disabledDesktopSamplingByUs = true; ownedDisabledDesktop = desktop; }
                else { disabledDesktopSamplingByUs = false; ownedDisabledDesktop = desktop; }
            }
            identity = inputIdentity; matchUid = uid; matchEpoch = epoch; entityProvider = provider; rtsCamera = camera;
            // Falls back to EventSystemUiCapture when no capture is supplied.
            desktopActions = desktop; uiCapture = customUiCapture ?? new EventSystemUiCapture(); bound = true;
        }

        /// <summary>
        /// Cancels gestures, gives back the desktop's enabled state if this class changed it, and
        /// clears every reference, so IsBound and IsInputReady both become false.
        /// </summary>
        public void Unbind()
        {
            mouseDraining = true;
            InternalCancelGestures();
            stickyDraining = false; bound = false; lastTapDefId = null; lastTapTime = lastGroundTap = -1d;
            if (ownedDisabledDesktop != null) {
                if (disabledDesktopSamplingByUs) ownedDisabledDesktop.enabled = previousDesktopEnabledState;
                ownedDisabledDesktop = null; disabledDesktopSamplingByUs = false;
            }
            identity = null; matchUid = null; matchEpoch = 0L; entityProvider = null; rtsCamera = null; desktopActions = null; uiCapture = null;
        }

        /// <summary>
        /// Only Pan and Box are accepted. Switching while fingers are down cancels the gesture and
        /// drains, so those fingers must lift before a gesture starts in the new mode.
        /// </summary>
        public void SetMode(TouchMode newMode)
        {
            if (newMode != TouchMode.Pan && newMode != TouchMode.Box) throw new ArgumentOutOfRangeException(nameof(newMode));
            if (mode == newMode) return;
            if (trackedFingerIds.Count > 0 || stickyDraining) { InternalCancelGestures(); stickyDraining = true; }
            mode = newMode;
        }
        /// <summary>Legacy boolean adapter for SetMode.</summary>
        public void SetBoxMode(bool enabled) => SetMode(enabled ? TouchMode.Box : TouchMode.Pan);
        /// <summary>
        /// Drains only when fingers were tracked; with none tracked, the next touch can start a
        /// gesture at once.
        /// </summary>
        public void CancelGestures()
        {
            if (trackedFingerIds.Count > 0) stickyDraining = true;
            InternalCancelGestures();
        }
        /// <summary>
        /// Only pausing cancels; resuming does nothing, and the next empty touch frame clears the
        /// drain.
        /// </summary>
        public void HandleApplicationPause(bool paused)
        {
            if (!paused) return;
            mouseDraining = true; InternalCancelGestures(); stickyDraining = true;
        }
        /// <summary>
        /// Cancels gestures on the desktop side as well as clearing local tracking;
        /// ResetTrackingState alone leaves the desktop untouched.
        /// </summary>
        private void InternalCancelGestures()
        {
            if (desktopActions != null) desktopActions.CancelGestures();
            ResetTrackingState();
        }
        /// <summary>
        /// Leaves the drain flags, tap history and mode unchanged.
        /// </summary>
        private void ResetTrackingState()
        {
            trackedFingerIds.Clear(); isPanDragging = false; hasExceededDragThreshold = false;
            isBoxDragging = false; isPinching = false; previousPinchDistance = 0f;
            singleTouchHoldSeconds = 0f; longPressConsumed = false; longPressFired = false; ghostGrabbed = false;
            activeGesture = TouchGesture.None;
        }
        /// <summary>
        /// Disabling the component or losing focus drains both the mouse and the touch paths.
        /// </summary>
        private void OnDisable() { mouseDraining = true; InternalCancelGestures(); stickyDraining = true; }
        private void OnApplicationFocus(bool hasFocus) { if (!hasFocus) { mouseDraining = true; InternalCancelGestures(); stickyDraining = true; } }
        private void OnApplicationPause(bool paused) => HandleApplicationPause(paused);

        /// <summary>
        /// Runs only while bound. It builds one contact list per frame and hands it to
        /// ProcessHybridFrame with the real focus state and Time.deltaTime.
        /// </summary>
        private void Update()
        {
            if (!bound || desktopActions == null) return;
            InputFrame mouseFrame = desktopActions.SampleDeviceInput();
            List<TouchContact> contacts = new List<TouchContact>(MaxRawContacts + 1);
            Touchscreen touch = Touchscreen.current;
            if (touch != null) {
                var touches = touch.touches;
                for (int i = 0; i < touches.Count; i++) {
                    var control = touches[i]; TouchPhase phase = control.phase.ReadValue();
                    if (phase == TouchPhase.None) continue;
                    // A Began phase seen after its press frame is downgraded to Stationary, so a
                    // gesture can start only on the frame the finger actually went down.
                    if (phase == TouchPhase.Began && !control.press.wasPressedThisFrame) phase = TouchPhase.Stationary;
                    // Ended and Canceled are forwarded only on the release frame; any other phase
                    // except Began needs the press still held.
                    if (phase == TouchPhase.Ended || phase == TouchPhase.Canceled) { if (!control.press.wasReleasedThisFrame) continue; }
                    else if (!control.press.isPressed && phase != TouchPhase.Began) continue;
                    contacts.Add(new TouchContact(control.touchId.ReadValue(), control.position.ReadValue(), phase));
                    if (contacts.Count > MaxRawContacts) break;
                }
            }
            // The mouse frame is sampled even when touches are present; ProcessHybridFrame then
            // uses only its keyboard part.
            ProcessHybridFrame(mouseFrame, contacts, Application.isFocused, Time.deltaTime);
        }

        /// <summary>
        /// Touch takes priority: when contacts are present, desktop gestures are cancelled once,
        /// the mouse drains, and only keyboard input reaches the desktop.
        /// </summary>
        public void ProcessHybridFrame(InputFrame frame, System.Collections.Generic.IReadOnlyList<TouchContact> contacts,
            bool hasFocus, float deltaTime)
        {
            if (!OwnsDesktopSampling) return;
            // Invalid input (lost focus, not ready, null contacts, or deltaTime not finite or
            // outside 0..1) drains both paths.
            if (!hasFocus || !IsInputReady || contacts == null || !CoreLimits.Finite(deltaTime) || deltaTime < 0f || deltaTime > 1f) {
                mouseDraining = true; InternalCancelGestures(); stickyDraining = true; return;
            }
            if (contacts.Count > 0) {
                if (!mouseDraining) desktopActions.CancelGestures();
                mouseDraining = true; desktopActions.ProcessKeyboardFrame(frame, deltaTime);
                ProcessTouchFrame(contacts, hasFocus: true, deltaTime);
                return;
            }
            // An empty frame still goes to the touch path while fingers are tracked or draining,
            // so it can end tracking and clear the drain; otherwise the clock is advanced here,
            // because ProcessContacts advances it only when it is called.
            if (trackedFingerIds.Count > 0 || stickyDraining) ProcessTouchFrame(contacts, hasFocus: true, deltaTime);
            else monotonicClock += deltaTime;
            if (mouseDraining) {
                desktopActions.ProcessKeyboardFrame(frame, deltaTime);
                // Mouse draining ends only on a frame with no left or right button down, held or
                // up state.
                bool releasedMouse = !frame.LeftDown && !frame.LeftHeld && !frame.LeftUp && !frame.RightDown && !frame.RightHeld && !frame.RightUp;
                if (releasedMouse) mouseDraining = false;
                return;
            }
            desktopActions.ProcessInputFrame(frame, deltaTime);
        }

        /// <summary>
        /// Forwards keyboard input only while this instance owns desktop sampling.
        /// </summary>
        public void ProcessKeyboardFrame(InputFrame frame, bool hasFocus, float deltaTime)
        {
            if (!OwnsDesktopSampling || !hasFocus) return;
            desktopActions.ProcessKeyboardFrame(frame, deltaTime);
        }

        /// <summary>
        /// Same as ProcessContacts; kept as a separate entry point.
        /// </summary>
        public void ProcessTouchFrame(System.Collections.Generic.IReadOnlyList<TouchContact> contacts, bool hasFocus, float deltaTime)
            => ProcessContacts(contacts, hasFocus, deltaTime);

        /// <summary>
        /// Checks run in order: readiness, time, empty frame, drain, contact count, per-contact
        /// validity, UI capture, and continuity of tracked fingers. Only after all of these does it
        /// dispatch on how many fingers are tracked.
        /// </summary>
        public void ProcessContacts(System.Collections.Generic.IReadOnlyList<TouchContact> contacts, bool hasFocus, float deltaTime)
        {
            // Any contact or lost focus marks the mouse as draining, so a touch never overlaps a
            // desktop mouse press.
            if (!hasFocus || (contacts != null && contacts.Count > 0)) mouseDraining = true;
            if (!bound || desktopActions == null || rtsCamera == null) return;
            // Losing readiness also forgets tap history, so a double tap cannot span a binding
            // change.
            if (!IsInputReady) { InternalCancelGestures(); stickyDraining = true; lastTapDefId = null; lastTapTime = lastGroundTap = -1d; return; }
            // The clock advances before any rejection below, as long as deltaTime is valid.
            if (CoreLimits.Finite(deltaTime) && deltaTime >= 0f && deltaTime <= 1f) monotonicClock += deltaTime;
            if (!hasFocus || contacts == null || !CoreLimits.Finite(deltaTime) || deltaTime < 0f || deltaTime > 1f) {
                InternalCancelGestures(); stickyDraining = true; return;
            }
            // An empty frame is the only way out of stickyDraining. A box drag still in progress
            // ends through the desktop's CancelGestures, without a LeftUp.
            if (contacts.Count == 0) { stickyDraining = false; InternalCancelGestures(); return; }
            if (stickyDraining) return;
            // More than MaxRawContacts contacts aborts; Update's cap of 11 makes sure this case
            // can be seen.
            if (contacts.Count > MaxRawContacts) { InternalCancelGestures(); stickyDraining = true; return; }
            for (int i = 0; i < contacts.Count; i++) {
                var c = contacts[i];
                // Each contact needs a non-negative id, finite coordinates within ±1000000 and one
                // of the five handled phases; a single bad contact rejects the whole frame.
                if (c.FingerId < 0 || !CoreLimits.Finite(c.Position.x) || !CoreLimits.Finite(c.Position.y) ||
                    Mathf.Abs(c.Position.x) > MaxScreenCoordinate || Mathf.Abs(c.Position.y) > MaxScreenCoordinate ||
                    (c.Phase != TouchPhase.Began && c.Phase != TouchPhase.Moved && c.Phase != TouchPhase.Stationary &&
                     c.Phase != TouchPhase.Ended && c.Phase != TouchPhase.Canceled)) { InternalCancelGestures(); stickyDraining = true; return; }
                // Two contacts sharing a finger id reject the frame.
                for (int j = i + 1; j < contacts.Count; j++) if (contacts[j].FingerId == c.FingerId) { InternalCancelGestures(); stickyDraining = true; return; }
            }
            if (uiCapture != null) {
                // Keyboard capture or any contact over UI cancels and drains, so a touch that
                // started on UI never turns into a world gesture.
                if (uiCapture.IsKeyboardCaptured) { InternalCancelGestures(); stickyDraining = true; return; }
                for (int i = 0; i < contacts.Count; i++) if (uiCapture.IsPointerOverUi(contacts[i].Position)) { InternalCancelGestures(); stickyDraining = true; return; }
            }
            // Every tracked finger must still be present and must not report Began again, which
            // would mean its id was reused.
            if (trackedFingerIds.Count > 0) {
                for (int i = 0; i < trackedFingerIds.Count; i++) {
                    int id = trackedFingerIds[i]; bool found = false;
                    for (int j = 0; j < contacts.Count; j++) if (contacts[j].FingerId == id) {
                        found = true; if (contacts[j].Phase == TouchPhase.Began) { InternalCancelGestures(); stickyDraining = true; return; }
                        break;
                    }
                    if (!found) { InternalCancelGestures(); stickyDraining = true; return; }
                }
            }
            if (trackedFingerIds.Count == 0) {
                // A single fresh finger starts Pan or Box. Box sends LeftDown at once, so the
                // desktop's selection starts at the touch point.
                if (contacts.Count == 1 && contacts[0].Phase == TouchPhase.Began) {
                    var c = contacts[0];
                    trackedFingerIds.Add(c.FingerId); panStartPosition = c.Position; lastPanPosition = c.Position;
                    isPanDragging = false; hasExceededDragThreshold = false;
                    singleTouchHoldSeconds = 0f; longPressConsumed = false; longPressFired = false; ghostGrabbed = false;
                    // GhostGrab is asked only in Pan mode; an exception counts as not grabbed.
                    if (mode == TouchMode.Pan && GhostGrab != null) {
                        try { ghostGrabbed = GhostGrab(c.Position); } catch { ghostGrabbed = false; }
                    }
                    activeGesture = mode == TouchMode.Box ? TouchGesture.Box : TouchGesture.Pan;
                    if (mode == TouchMode.Box) {
                        boxStartPosition = c.Position; isBoxDragging = false;
                        desktopActions.ProcessInputFrame(new InputFrame { MousePosition = c.Position, LeftDown = true,
                            KeyShift = AdditiveSelection, KeyF = AttackMoveArmed, FromTouch = true }, deltaTime);
                    }
                }
                else if (contacts.Count == 2 && contacts[0].Phase == TouchPhase.Began && contacts[1].Phase == TouchPhase.Began) {
                    // Two fingers that begin in the same frame start a pinch directly, with no pan
                    // phase.
                    trackedFingerIds.Add(contacts[0].FingerId); trackedFingerIds.Add(contacts[1].FingerId);
                    isPinching = true;
                    activeGesture = TouchGesture.Pinch;
                    previousPinchDistance = (contacts[0].Position - contacts[1].Position).magnitude;
                }
                else { InternalCancelGestures(); stickyDraining = true; }
            }
            else if (trackedFingerIds.Count == 1) {
                // The earlier continuity check guarantees the tracked id is in this frame, so
                // current is always filled.
                int trackedId = trackedFingerIds[0];
                TouchContact current = default;
                for (int i = 0; i < contacts.Count; i++) if (contacts[i].FingerId == trackedId) current = contacts[i];
                // A cancelled finger aborts the gesture and drains, and no tap or LeftUp is sent.
                if (current.Phase == TouchPhase.Canceled) { InternalCancelGestures(); stickyDraining = true; return; }
                if (contacts.Count == 1) {
                    if (current.Phase == TouchPhase.Moved || current.Phase == TouchPhase.Stationary) {
                        if (mode == TouchMode.Pan) {
                            // Once the threshold is passed the flag stays set for the rest of the
                            // touch; panning starts only if no long press was consumed and no
                            // ghost grab happened.
                            if ((current.Position - panStartPosition).magnitude > DragThresholdPixels) {
                                hasExceededDragThreshold = true;
                                if (!longPressConsumed && !ghostGrabbed) { isPanDragging = true; activeGesture = TouchGesture.Pan; }
                            }
                            // Hold time accumulates only while the touch stays within the
                            // threshold. At 60 fps (about 0.0167 s per frame) that takes roughly
                            // 33 frames, and the handler is called once whether or not it handles
                            // the press.
                            if (!hasExceededDragThreshold && !longPressFired && !ghostGrabbed) {
                                singleTouchHoldSeconds += deltaTime;
                                if (singleTouchHoldSeconds >= LongPressSeconds) {
                                    longPressFired = true; bool handled = false;
                                    try { if (LongPressHandler != null) handled = LongPressHandler(current.Position); }
                                    catch { handled = false; }
                                    if (handled) { longPressConsumed = true; activeGesture = TouchGesture.LongPress; }
                                }
                            }
                            // The pan delta is measured from the previous frame's position, not
                            // the start. For example, a move of (+20, -10) gives a pan of (-0.05,
                            // -0.025), with x inverted and y kept.
                            if (isPanDragging && !longPressConsumed && !ghostGrabbed) {
                                Vector2 delta = current.Position - lastPanPosition; lastPanPosition = current.Position;
                                if (delta.sqrMagnitude > 0.0001f && CoreLimits.Finite(delta.x) && CoreLimits.Finite(delta.y)) {
                                    Vector2 ptr = new Vector2(-delta.x, delta.y) * PanSensitivity;
                                    ptr = Vector2.ClampMagnitude(ptr, MaxPanDisplacementPixels);
                                    rtsCamera.ApplyPan(ptr, 1f);
                                }
                            }
                        }
                        else {
                            // In Box mode, LeftHeld frames are sent only after the threshold is
                            // passed, so a short touch produces just a down and an up.
                            if ((current.Position - boxStartPosition).magnitude > DragThresholdPixels) {
                                hasExceededDragThreshold = true; isBoxDragging = true;
                            }
                            if (isBoxDragging) desktopActions.ProcessInputFrame(new InputFrame { MousePosition = current.Position, LeftHeld = true,
                                KeyShift = AdditiveSelection, KeyF = AttackMoveArmed, FromTouch = true }, deltaTime);
                        }
                    }
                    else if (current.Phase == TouchPhase.Ended) {
                        // A tap needs the threshold never passed, an end point within the
                        // threshold, and no consumed long press; a ghost grab does not block the
                        // tap here.
                        if (mode == TouchMode.Pan) {
                            float d = (current.Position - panStartPosition).magnitude;
                            if (!hasExceededDragThreshold && d <= DragThresholdPixels && !longPressConsumed)
                                HandleStationaryTap(current.Position, deltaTime);
                        }
                        else {
                            float d = (current.Position - boxStartPosition).magnitude;
                            // A dragged box ends with one more LeftHeld at the release point
                            // before LeftUp, so the desktop gets the final position while the
                            // button is still held.
                            if (isBoxDragging || d > DragThresholdPixels) {
                                desktopActions.ProcessInputFrame(new InputFrame { MousePosition = current.Position, LeftHeld = true,
                                    KeyShift = AdditiveSelection, KeyF = AttackMoveArmed, FromTouch = true }, deltaTime);
                            }
                            desktopActions.ProcessInputFrame(new InputFrame { MousePosition = current.Position, LeftUp = true,
                                KeyShift = AdditiveSelection, KeyF = AttackMoveArmed, FromTouch = true }, deltaTime);
                        }
                        // A normal lift resets tracking without draining, so the next fresh touch
                        // can start a gesture right away.
                        ResetTrackingState();
                    }
                }
                else if (contacts.Count == 2) {
                    // A second finger may join only on its Began frame. It turns the gesture into
                    // a pinch, cancels any desktop box selection and stops panning.
                    TouchContact second = default; bool foundSecond = false;
                    for (int i = 0; i < contacts.Count; i++) if (contacts[i].FingerId != trackedId) { second = contacts[i]; foundSecond = true; break; }
                    if (!foundSecond || second.Phase != TouchPhase.Began) { InternalCancelGestures(); stickyDraining = true; return; }
                    desktopActions.CancelGestures(); isBoxDragging = false; isPanDragging = false; hasExceededDragThreshold = false;
                    isPinching = true;
                    activeGesture = TouchGesture.Pinch;
                    trackedFingerIds.Add(second.FingerId);
                    previousPinchDistance = (current.Position - second.Position).magnitude;
                }
                else { InternalCancelGestures(); stickyDraining = true; }
            }
            else if (trackedFingerIds.Count == 2) {
                // A pinch needs exactly its two fingers; lifting either one cancels and drains, so
                // the other finger must lift before a new gesture starts.
                if (contacts.Count != 2) { InternalCancelGestures(); stickyDraining = true; return; }
                int id1 = trackedFingerIds[0], id2 = trackedFingerIds[1]; TouchContact c1 = default, c2 = default;
                for (int i = 0; i < contacts.Count; i++) {
                    if (contacts[i].FingerId == id1) c1 = contacts[i];
                    else if (contacts[i].FingerId == id2) c2 = contacts[i];
                }
                if (c1.Phase == TouchPhase.Canceled || c2.Phase == TouchPhase.Canceled ||
                    c1.Phase == TouchPhase.Ended || c2.Phase == TouchPhase.Ended) { InternalCancelGestures(); stickyDraining = true; return; }
                // Zoom follows the change in finger distance since the last frame: spreading gives
                // a positive value and closing a negative one, and changes of 0.001 or less are
                // ignored.
                float dist = (c1.Position - c2.Position).magnitude;
                float deltaDist = dist - previousPinchDistance;
                previousPinchDistance = dist;
                if (Mathf.Abs(deltaDist) > 0.001f && CoreLimits.Finite(deltaDist)) {
                    float z = Mathf.Clamp(deltaDist * PinchSensitivity, -MaxPinchZoomDeltaPerFrame, MaxPinchZoomDeltaPerFrame);
                    rtsCamera.ApplyZoom(z);
                }
            }
        }

        /// <summary>
        /// Decision order is: suppression, then own unit (load or select, or double-tap
        /// select-by-type), own building (select), an existing selection (right-click order), and
        /// finally empty ground (double tap selects all own units).
        /// </summary>
        private void HandleStationaryTap(Vector2 screenPos, float deltaTime)
        {
            if (desktopActions == null) return;
            bool suppress = false;
            // An exception from SuppressTaps counts as not suppressed; a suppressed tap also
            // clears all double-tap history.
            try { suppress = SuppressTaps != null && SuppressTaps(); } catch { suppress = false; }
            if (suppress) { lastTapDefId = null; lastTapTime = lastGroundTap = -1d; return; }
            IVisibleEntityView view = PickNearestView(screenPos);
            var traits = desktopActions.UnitTraits;
            var selected = desktopActions.Selection.SelectedUnits;
            if (view != null && view.Owner == identity.Owner && view.Kind == EntityKind.Unit) {
                // Tapping an own transport while at least one selected, live, owned infantry unit
                // that is not itself a transport exists issues a load order instead of a
                // selection.
                if (traits != null && CoreLimits.DefinitionId(view.DefinitionId) && traits.IsTransport(view.DefinitionId) && selected.Count > 0) {
                    var ownedUnits = BuildLiveOwnedUnitMap(); bool hasEligibleAlly = false;
                    for (int i = 0; i < selected.Count; i++)
                        if (ownedUnits.TryGetValue(selected[i], out var ally) && CoreLimits.DefinitionId(ally.DefinitionId) &&
                            traits.IsInfantry(ally.DefinitionId) && !traits.IsTransport(ally.DefinitionId)) { hasEligibleAlly = true; break; }
                    if (hasEligibleAlly) { desktopActions.OrderLoadInto(view.Key); return; }
                }
                string defId = view.DefinitionId;
                // Two taps on units with the same definition id within 0.45 s select all own units
                // of that type. For example, taps at clock 10.0 and 10.3 differ by 0.3, which is
                // under the limit.
                if (CoreLimits.DefinitionId(defId) && string.Equals(defId, lastTapDefId, StringComparison.Ordinal) && (monotonicClock - lastTapTime) < DoubleTapSeconds)
                {
                    desktopActions.SelectAllOwnOfType(defId); lastTapDefId = null; lastTapTime = -1d;
                }
                else
                {
                    // A single tap is replayed as a left down and up at the same point, and its
                    // definition and time are recorded for a possible double tap.
                    desktopActions.ProcessInputFrame(new InputFrame { MousePosition = screenPos, LeftDown = true,
                        KeyShift = AdditiveSelection, FromTouch = true }, deltaTime);
                    desktopActions.ProcessInputFrame(new InputFrame { MousePosition = screenPos, LeftUp = true,
                        KeyShift = AdditiveSelection, FromTouch = true }, deltaTime);
                    lastTapDefId = CoreLimits.DefinitionId(defId) ? defId : null; lastTapTime = monotonicClock;
                }
            }
            else if (view != null && view.Owner == identity.Owner && view.Kind == EntityKind.Building) {
                // A building tap clears the unit double-tap history so it cannot pair with a later
                // unit tap.
                lastTapDefId = null; lastTapTime = -1d;
                desktopActions.ProcessInputFrame(new InputFrame { MousePosition = screenPos, LeftDown = true,
                    KeyShift = AdditiveSelection, FromTouch = true }, deltaTime);
                desktopActions.ProcessInputFrame(new InputFrame { MousePosition = screenPos, LeftUp = true,
                    KeyShift = AdditiveSelection, FromTouch = true }, deltaTime);
            }
            else if (selected.Count > 0 || desktopActions.Selection.SelectedBuilding.HasValue)
            {
                // A tap elsewhere while units or a building are selected becomes a right click
                // carrying the armed modifiers.
                desktopActions.ProcessInputFrame(new InputFrame { MousePosition = screenPos, RightDown = true,
                    KeyF = AttackMoveArmed, KeyG = ReverseArmed, KeyShift = AdditiveSelection, FromTouch = true }, deltaTime);
                desktopActions.ProcessInputFrame(new InputFrame { MousePosition = screenPos, RightUp = true,
                    KeyF = AttackMoveArmed, KeyG = ReverseArmed, KeyShift = AdditiveSelection, FromTouch = true }, deltaTime);
                // The armed modifiers apply to one right-click order only.
                AttackMoveArmed = false;
                ReverseArmed = false;
            }
            else
            {
                // Tapping a non-own entity with nothing selected breaks the ground double-tap
                // sequence; two empty-ground taps within 0.45 s select every own unit.
                if (view != null) { lastGroundTap = -1d; return; }
                if (monotonicClock - lastGroundTap < DoubleTapSeconds) { desktopActions.SelectAllOwnUnits(); lastGroundTap = -1d; }
                else lastGroundTap = monotonicClock;
            }
        }

        /// <summary>
        /// Considers live entities of this match that project to finite screen coordinates. It
        /// returns the closest one whose distance is within its own pick radius, and ties keep the
        /// first found because the comparison is strict.
        /// </summary>
        private IVisibleEntityView PickNearestView(Vector2 screenPos)
        {
            if (entityProvider == null || rtsCamera == null || identity == null) return null;
            IVisibleEntityView nearest = null; float minSqrDist = float.MaxValue; float dpi = Screen.dpi;
            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (view == null || !view.IsAlive || !view.Key.IsValid || view.Key.MatchUid != matchUid) continue;
                if (!rtsCamera.TryWorldToScreen(view.Position, out var screen) || !CoreLimits.Finite(screen.x) || !CoreLimits.Finite(screen.y)) continue;
                float sqrDist = (screen - screenPos).sqrMagnitude; float r = PickRadius.For(view, rtsCamera, screen, dpi);
                if (sqrDist <= r * r && sqrDist < minSqrDist) { minSqrDist = sqrDist; nearest = view; }
            }
            return nearest;
        }

        /// <summary>
        /// Keys the live, valid, own units of this match so selected keys can be checked for
        /// liveness and definition.
        /// </summary>
        private Dictionary<EntityKey, IVisibleEntityView> BuildLiveOwnedUnitMap()
        {
            var result = new Dictionary<EntityKey, IVisibleEntityView>();
            if (entityProvider == null) return result;
            foreach (var view in entityProvider.GetVisibleEntities())
                if (view != null && view.IsAlive && view.Key.IsValid && view.Key.MatchUid == matchUid && view.Owner == identity.Owner && view.Kind == EntityKind.Unit)
                    result[view.Key] = view;
            return result;
        }
    }
}
