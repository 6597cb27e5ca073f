/*
 * Turns raw keyboard and mouse state into camera moves, unit selection and numbered game commands
 * for one bound player in one match. Each frame, Update samples the devices into an InputFrame and
 * ProcessInputFrame runs the keyboard, the scroll wheel, then the left and right pointer state
 * machines. Selection and command actions build a DesktopIntent, raise it to listeners, and offer
 * it to IntentSink; only when no sink handles it do they build a CommandRequest themselves,
 * stamped with a rising sequence number. Bind or BindRemote must be called before anything runs,
 * and Unbind or any failed bind stops all processing and clears selection and gestures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using QuariRen.Core;

namespace QuariRen.Input
{
    public class DesktopActions : MonoBehaviour
    {
        /// <summary>
        /// Screen distance in pixels the cursor must move from the left-press point before a press
        /// becomes a box drag. For example, a move of (4, 5) has length about 6.4, so it starts a
        /// box; (3, 4) has length 5 and stays a click.
        /// </summary>
        public const float DragThresholdPixels = 6f;
        public const double DefaultMapWidth = 768d;
        public const double DefaultMapHeight = 768d;
        /// <summary>
        /// Raw scroll values of magnitude 60 or more are divided by this to get notches. For
        /// example, 120 gives 1 notch and 240 gives 2 before clamping.
        /// </summary>
        public const float WheelDeltaPerNotch = 120f;
        /// <summary>
        /// Caps zoom per frame so a large or accumulated scroll value cannot jump the camera. 2
        /// notches are cut to 1.2.
        /// </summary>
        private const float MaxWheelNotchesPerFrame = 1.2f;

        private InputIdentity identity;
        private IInputCommandSink commandSink;
        private string matchUid;
        private long matchEpoch;
        private IVisibleEntityProvider entityProvider;
        private IRtsCamera rtsCamera;
        private IUiCapture uiCapture;

        /// <summary>
        /// These last* fields remember the previous binding only to decide whether the next Bind or
        /// BindRemote restarts the command sequence. Unbind leaves them alone, so rebinding the
        /// same actor to the same match keeps counting.
        /// </summary>
        private ActorContext lastActor;
        private string lastSessionId;
        private InputIdentity lastIdentity;
        private string lastMatchUid;
        private long lastMatchEpoch;
        private bool lastWasRemote;

        /// <summary>
        /// Sequence number of the last submitted command; SubmitCommand increments it before
        /// building each request, so the first command after a reset carries 1.
        /// </summary>
        private long sequence;
        private bool bound;

        private readonly SelectionState selection = new SelectionState();

        public SelectionState Selection => selection;

        private LeftPressState leftState;
        private RightPressState rightState;
        private Vector2 leftPressStart;
        private Vector2 lastMousePos;
        /// <summary>
        /// Sum of accepted frame delta times, used only to time double-clicks. It never goes
        /// backwards and skips frames whose delta is not finite or lies outside 0 to 1 seconds.
        /// </summary>
        private double monotonicClock;
        /// <summary>
        /// Definition id of the last own unit clicked, paired with lastClickTime; -1 and null mean
        /// no double-click is pending.
        /// </summary>
        private string lastClickedDefId;

        public DragBoxState DragBox { get; private set; }
        public Vector2 MousePosition => lastMousePos;
        public bool IsBound => bound;
        public InputIdentity Identity => identity;
        public string BoundMatchUid => matchUid;
        public long BoundMatchEpoch => matchEpoch;
        /// <summary>
        /// Ready only when bound with an identity and a sink, not suppressed, and the sink reports
        /// itself available. An exception from the suppression callback or from the sink's
        /// IsAvailable counts as not ready rather than escaping.
        /// </summary>
        public bool IsInputReady
        {
            get
            {
                if (!bound || identity == null || commandSink == null) return false;
                try
                {
                    if (InputSuppressed != null && InputSuppressed()) return false;
                }
                catch
                {
                    return false;
                }
                try { return commandSink.IsAvailable; }
                catch { return false; }
            }
        }
        public long CurrentSequence => sequence;

        public IDesktopIntentSink IntentSink { get; set; }
        public IUnitTraitQuery UnitTraits { get; set; }
        /// <summary>
        /// The callbacks below are optional; a null callback is read as false or no value, and
        /// every call site catches exceptions from them.
        /// </summary>
        public Func<bool> BuildModeActive { get; set; }
        public Func<bool> InputSuppressed { get; set; }
        public Func<WorldPosition?> LastAlertPosition { get; set; }

        /// <summary>
        /// Window in seconds, on the monotonic clock, within which a second click on the same unit
        /// type selects all own units of that type.
        /// </summary>
        public float DoubleClickSeconds { get; set; } = 0.35f;
        private double lastClickTime = -1;

        public event Action<DesktopIntent> IntentRaised;

        /// <summary>
        /// Binds to a local actor, wrapping the ingress in a LocalInputCommandSink. Any null
        /// argument, or a match uid or epoch that fails CoreLimits, unbinds instead, so a bad call
        /// never leaves the previous binding active.
        /// </summary>
        public void Bind(ActorContext actorContext, ICommandIngress commandIngress, string uid, long epoch, IVisibleEntityProvider provider, IRtsCamera camera, IUiCapture customUiCapture = null)
        {
            if (actorContext == null || commandIngress == null || !CoreLimits.MatchUid(uid) || !CoreLimits.PositiveId(epoch))
            {
                Unbind();
                return;
            }

            // The sequence restarts at 0 if the previous binding was remote or absent, or the
            // actor object, its session id, the match uid or the epoch differ; otherwise the
            // rebind continues numbering from where it stopped.
            if (lastWasRemote || lastActor == null || lastActor != actorContext || !string.Equals(lastSessionId, actorContext.SessionId, StringComparison.Ordinal) ||
                !string.Equals(lastMatchUid, uid, StringComparison.Ordinal) || lastMatchEpoch != epoch)
            {
                sequence = 0;
            }

            lastActor = actorContext;
            lastSessionId = actorContext.SessionId;
            lastWasRemote = false;

            // The identity's owner, team and session come straight from the actor context.
            BindPresentation(
                new InputIdentity(
                    actorContext.Owner,
                    actorContext.Team,
                    actorContext.SessionId,
                    1),
                new LocalInputCommandSink(actorContext, commandIngress),
                uid,
                epoch,
                provider,
                camera,
                customUiCapture);
        }

        /// <summary>
        /// Binds to a remote identity and a caller-supplied sink, with the same argument checks and
        /// unbinding on failure as Bind.
        /// </summary>
        public void BindRemote(InputIdentity inputIdentity, IInputCommandSink sink, string uid, long epoch, IVisibleEntityProvider provider, IRtsCamera camera, IUiCapture customUiCapture = null)
        {
            if (inputIdentity == null || sink == null || !CoreLimits.MatchUid(uid) || !CoreLimits.PositiveId(epoch))
            {
                Unbind();
                return;
            }

            // The sequence restarts unless the previous binding was also remote, with an equal
            // identity and the same match uid and epoch.
            if (!lastWasRemote || !inputIdentity.Equals(lastIdentity) || !string.Equals(lastMatchUid, uid, StringComparison.Ordinal) || lastMatchEpoch != epoch)
            {
                sequence = 0;
            }

            lastActor = null;
            lastSessionId = null;
            lastWasRemote = true;

            BindPresentation(inputIdentity, sink, uid, epoch, provider, camera, customUiCapture);
        }

        /// <summary>
        /// Shared tail of both bind paths: stores the new target and dependencies, marks the
        /// binding live and wipes all per-binding input state. Gestures, double-click tracking, the
        /// stance cycle, the selection and the saved control groups therefore never carry over into
        /// a new binding.
        /// </summary>
        private void BindPresentation(InputIdentity inputIdentity, IInputCommandSink sink, string uid, long epoch, IVisibleEntityProvider provider, IRtsCamera camera, IUiCapture customUiCapture)
        {
            identity = inputIdentity;
            commandSink = sink;
            lastIdentity = inputIdentity;
            lastMatchUid = uid;
            lastMatchEpoch = epoch;

            matchUid = uid;
            matchEpoch = epoch;
            entityProvider = provider;
            rtsCamera = camera;
            // Without a custom capture, a default EventSystemUiCapture decides whether the pointer
            // or keyboard belongs to the UI.
            uiCapture = customUiCapture ?? new EventSystemUiCapture();
            bound = true;
            stanceIndex = -1;
            lastClickedDefId = null;
            lastClickTime = -1;
            CancelGestures();
            selection.Clear();
            selection.ClearGroups();
        }

        /// <summary>
        /// Drops the binding and its dependencies and clears selection, groups, gestures and click
        /// state. It does not touch sequence or the last* fields, which the next bind uses to
        /// decide whether numbering continues.
        /// </summary>
        public void Unbind()
        {
            bound = false;
            identity = null;
            commandSink = null;
            matchUid = null;
            matchEpoch = 0;
            entityProvider = null;
            rtsCamera = null;
            lastClickedDefId = null;
            lastClickTime = -1;
            stanceIndex = -1;
            CancelGestures();
            selection.Clear();
            selection.ClearGroups();
        }

        /// <summary>
        /// Returns both mouse-button state machines to Idle and hides the drag box, so a press that
        /// began before an interruption cannot finish as a click, box select or order.
        /// </summary>
        public void CancelGestures()
        {
            leftState = LeftPressState.Idle;
            rightState = RightPressState.Idle;
            DragBox = new DragBoxState();
        }

        public void HandleApplicationPause(bool paused)
        {
            if (paused)
            {
                CancelGestures();
            }
        }

        private void OnDisable()
        {
            CancelGestures();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
            {
                CancelGestures();
            }
        }

        private void OnApplicationPause(bool paused)
        {
            HandleApplicationPause(paused);
        }

        /// <summary>
        /// Nothing is sampled while unbound; ProcessInputFrame can also be called directly with a
        /// built frame, which is how the sampling and processing steps are split.
        /// </summary>
        private void Update()
        {
            if (!bound) return;

            InputFrame frame = SampleDeviceInput();
            ProcessInputFrame(frame, Time.deltaTime);
        }

        /// <summary>
        /// Adds mouse position, scroll and per-button down, held and up flags to the keyboard
        /// sample. With no mouse present, those fields keep their InputFrame defaults.
        /// </summary>
        public InputFrame SampleDeviceInput()
        {
            InputFrame frame = SampleKeyboardInput();

            var mouse = Mouse.current;
            if (mouse != null)
            {
                frame.MousePosition = mouse.position.ReadValue();
                frame.MouseScroll = mouse.scroll.ReadValue();

                frame.LeftDown = mouse.leftButton.wasPressedThisFrame;
                frame.LeftHeld = mouse.leftButton.isPressed;
                frame.LeftUp = mouse.leftButton.wasReleasedThisFrame;

                frame.RightDown = mouse.rightButton.wasPressedThisFrame;
                frame.RightHeld = mouse.rightButton.isPressed;
                frame.RightUp = mouse.rightButton.wasReleasedThisFrame;
            }

            return frame;
        }

        /// <summary>
        /// Movement, rotation and the F and G modifiers are read as held, while command keys use
        /// wasPressedThisFrame so holding them fires once. Tab is read as both press and release,
        /// so the scoreboard can show while held.
        /// </summary>
        public InputFrame SampleKeyboardInput()
        {
            InputFrame frame = new InputFrame();

            var kb = Keyboard.current;
            if (kb != null)
            {
                frame.KeyW = kb.wKey.isPressed;
                frame.KeyA = kb.aKey.isPressed;
                frame.KeyS = kb.sKey.isPressed;
                frame.KeyD = kb.dKey.isPressed;

                frame.KeyQ = kb.qKey.isPressed;
                frame.KeyE = kb.eKey.isPressed;
                frame.KeyLeft = kb.leftArrowKey.isPressed;
                frame.KeyRight = kb.rightArrowKey.isPressed;

                frame.KeyX = kb.xKey.wasPressedThisFrame;
                frame.KeyF = kb.fKey.isPressed;
                frame.KeyG = kb.gKey.isPressed;
                // Shift and Ctrl count from either the left or right key.
                frame.KeyShift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
                frame.KeyCtrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
                frame.KeyC = kb.cKey.wasPressedThisFrame;
                frame.KeyV = kb.vKey.wasPressedThisFrame;
                frame.KeyZ = kb.zKey.wasPressedThisFrame;
                frame.KeyR = kb.rKey.wasPressedThisFrame;
                frame.KeyB = kb.bKey.wasPressedThisFrame;
                frame.KeyH = kb.hKey.wasPressedThisFrame;
                frame.KeyHome = kb.homeKey.wasPressedThisFrame;
                frame.KeySpace = kb.spaceKey.wasPressedThisFrame;
                frame.KeyTabDown = kb.tabKey.wasPressedThisFrame;
                frame.KeyTabUp = kb.tabKey.wasReleasedThisFrame;
                frame.KeyU = kb.uKey.wasPressedThisFrame;
                frame.KeyEscape = kb.escapeKey.wasPressedThisFrame;

                // Main-row and numpad digits are treated alike; if several digits go down in the
                // same frame, only the lowest is reported.
                if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) frame.Digit = 1;
                else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) frame.Digit = 2;
                else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) frame.Digit = 3;
                else if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) frame.Digit = 4;
                else if (kb.digit5Key.wasPressedThisFrame || kb.numpad5Key.wasPressedThisFrame) frame.Digit = 5;
                else if (kb.digit6Key.wasPressedThisFrame || kb.numpad6Key.wasPressedThisFrame) frame.Digit = 6;
                else if (kb.digit7Key.wasPressedThisFrame || kb.numpad7Key.wasPressedThisFrame) frame.Digit = 7;
                else if (kb.digit8Key.wasPressedThisFrame || kb.numpad8Key.wasPressedThisFrame) frame.Digit = 8;
                else if (kb.digit9Key.wasPressedThisFrame || kb.numpad9Key.wasPressedThisFrame) frame.Digit = 9;
            }

            return frame;
        }

        /// <summary>
        /// Runs one frame in a fixed order: readiness, clock, keyboard, scroll zoom, left pointer,
        /// right pointer, then storing the mouse position. The stored position must be updated
        /// last, because Ctrl-drag rotation measures movement against the previous frame's
        /// position.
        /// </summary>
        public void ProcessInputFrame(InputFrame frame, float deltaTime)
        {
            if (!bound || rtsCamera == null) return;
            // Losing readiness mid-gesture abandons any press and any pending double-click, so
            // nothing completes once input comes back.
            if (!IsInputReady)
            {
                CancelGestures();
                lastClickedDefId = null;
                lastClickTime = -1;
                return;
            }

            // A delta above 1 second, negative or not finite leaves the clock unchanged, so a long
            // stall cannot open or close a double-click window by itself.
            if (CoreLimits.Finite(deltaTime) && deltaTime >= 0f && deltaTime <= 1f)
            {
                monotonicClock += deltaTime;
            }

            // UI-over state is sampled once at the current mouse position and shared by scroll and
            // both pointer handlers this frame.
            bool pointerOverUi = uiCapture != null && uiCapture.IsPointerOverUi(frame.MousePosition);
            ProcessKeyboardFrame(frame, deltaTime);

            // Scrolling over UI does not zoom, and near-zero or non-finite values are ignored.
            if (!pointerOverUi && CoreLimits.Finite(frame.MouseScroll.y) && Mathf.Abs(frame.MouseScroll.y) > 0.001f)
            {
                float raw = frame.MouseScroll.y;
                // Values of magnitude 60 or more are taken as wheel deltas and divided by 120;
                // smaller ones are taken as notch counts already. For example, -120 gives -1 and
                // 0.5 stays 0.5.
                float notches = Mathf.Abs(raw) >= 60f ? raw / WheelDeltaPerNotch : raw;
                // WebGL zoom is multiplied by 2.2 after clamping, so the largest zoom step per
                // frame there is 1.2 × 2.2 = 2.64.
                float scale = Application.platform == RuntimePlatform.WebGLPlayer ? 2.2f : 1.0f;
                if (CoreLimits.Finite(notches))
                {
                    notches = Mathf.Clamp(notches, -MaxWheelNotchesPerFrame, MaxWheelNotchesPerFrame);
                    rtsCamera.ApplyZoom(notches * scale);
                }
            }

            // Build mode is read once after the keyboard pass, so a B press this frame may already
            // be reflected here if the listener toggled it synchronously.
            bool isBuildMode = IsBuildMode();

            ProcessLeftPointer(frame, pointerOverUi, isBuildMode);
            // The right button is ignored entirely in build mode.
            if (!isBuildMode)
            {
                ProcessRightPointer(frame, pointerOverUi);
            }

            lastMousePos = frame.MousePosition;
        }

        private bool IsBuildMode()
        {
            try { return BuildModeActive != null && BuildModeActive(); }
            catch { return false; }
        }

        /// <summary>
        /// Public so keyboard handling can run on its own; it applies the same binding and
        /// readiness checks, and does nothing while the UI holds keyboard focus.
        /// </summary>
        public void ProcessKeyboardFrame(InputFrame frame, float deltaTime)
        {
            if (!bound || rtsCamera == null) return;
            if (!IsInputReady) return;
            if (uiCapture != null && uiCapture.IsKeyboardCaptured) return;

            ProcessCameraKeyboard(frame, deltaTime);
            ProcessCommandsKeyboard(frame);
        }

        private void ProcessCameraKeyboard(InputFrame frame, float deltaTime)
        {
            // If the camera is a Unity Behaviour that is inactive or disabled, keyboard pan and
            // rotation are skipped.
            if (rtsCamera == null || rtsCamera is Behaviour cameraBehaviour && !cameraBehaviour.isActiveAndEnabled) return;

            Vector2 pan = Vector2.zero;
            if (frame.KeyW) pan.y += 1f;
            if (frame.KeyS) pan.y -= 1f;
            if (frame.KeyD) pan.x += 1f;
            if (frame.KeyA) pan.x -= 1f;
            
            // Normalising keeps diagonal pans at unit length: W plus D gives (0.707, 0.707) rather
            // than (1, 1). Opposite keys cancel to zero and send nothing.
            if (pan.sqrMagnitude > 0.001f)
            {
                rtsCamera.ApplyPan(pan.normalized, deltaTime);
            }

            float rotate = 0f;
            if (frame.KeyQ || frame.KeyLeft) rotate -= 1f;
            if (frame.KeyE || frame.KeyRight) rotate += 1f;
            
            if (Mathf.Abs(rotate) > 0.001f)
            {
                // Rotation runs at 90 per second scaled by the frame time, so at a 0.016 s frame
                // one key adds ±1.44.
                rtsCamera.ApplyRotation(rotate * 90f * deltaTime);
            }
        }

        /// <summary>
        /// Keys are handled in a fixed order. B alone ends the pass; Escape, digits, focus,
        /// scoreboard and UI keys all still run in build mode; the unit-order keys below do not.
        /// </summary>
        private void ProcessCommandsKeyboard(InputFrame frame)
        {
            // Returning here means no other key in the same frame is acted on.
            if (frame.KeyB)
            {
                RaiseIntentOnly(DesktopIntentKind.ToggleBuildMode);
                return;
            }

            if (frame.KeyEscape)
            {
                RaiseIntentOnly(DesktopIntentKind.Cancel);
            }

            // Ctrl plus a digit saves the selection into that group; a digit alone recalls the
            // group, keeping only entries that are still alive, valid, in this match and owned,
            // whether units or buildings.
            if (frame.Digit >= 1 && frame.Digit <= 9)
            {
                if (frame.KeyCtrl)
                {
                    selection.SaveGroup(frame.Digit);
                }
                else
                {
                    var liveSet = BuildLiveOwnedSet();
                    selection.RecallGroup(frame.Digit, k => liveSet.Contains(k));
                }
            }
            if (frame.KeyH || frame.KeyHome)
            {
                Execute(DesktopIntentKind.FocusHome);
            }
            if (frame.KeySpace)
            {
                Execute(DesktopIntentKind.FocusLastAlert);
            }
            if (frame.KeyTabDown)
            {
                RaiseIntentOnly(DesktopIntentKind.ScoreboardShow);
            }
            if (frame.KeyTabUp)
            {
                RaiseIntentOnly(DesktopIntentKind.ScoreboardHide);
            }
            if (frame.KeyU)
            {
                RaiseIntentOnly(DesktopIntentKind.ToggleUi);
            }

            bool isBuildMode = IsBuildMode();

            // Unit orders are skipped while placing buildings.
            if (isBuildMode) return;

            // Only one of these runs per frame, in the order X, C, V, Z, R.
            if (frame.KeyX)
            {
                Execute(DesktopIntentKind.Stop);
            }
            else if (frame.KeyC)
            {
                Execute(DesktopIntentKind.Scatter);
            }
            else if (frame.KeyV)
            {
                Execute(DesktopIntentKind.Unload);
            }
            else if (frame.KeyZ)
            {
                Execute(DesktopIntentKind.SetStance);
            }
            else if (frame.KeyR)
            {
                Execute(DesktopIntentKind.Ability);
            }
        }

        /// <summary>
        /// Runs one named action and reports whether something handled it. Unit actions first
        /// reconcile the selection against live owned entities, then raise the intent, then let
        /// IntentSink take it; only if the sink declines do they submit a command directly. Failing
        /// readiness cancels gestures and returns false.
        /// </summary>
        public bool Execute(DesktopIntentKind kind)
        {
            if (!IsInputReady)
            {
                CancelGestures();
                return false;
            }

            // The five UI-only kinds never submit commands; their result is whatever IntentSink
            // returns.
            switch (kind)
            {
                case DesktopIntentKind.ToggleBuildMode:
                case DesktopIntentKind.ScoreboardShow:
                case DesktopIntentKind.ScoreboardHide:
                case DesktopIntentKind.ToggleUi:
                case DesktopIntentKind.Cancel:
                    return RaiseIntentOnly(kind);

                // An empty selection after reconciliation returns false before any intent is
                // raised, so listeners never see orders with no units.
                case DesktopIntentKind.Stop:
                {
                    ReconcileCurrentSelection();
                    if (selection.SelectedUnits.Count == 0) return false;
                    var intent = new DesktopIntent(kind);
                    RaiseIntent(intent);
                    // A true result from the sink stands in for the direct command, which is
                    // skipped.
                    if (TrySink(intent)) return true;
                    long[] ids = GetSelectedOwnUnitIds();
                    if (ids.Length == 0) return false;
                    return SubmitCommand(CommandKind.Stop, CommandPayload.Units(ids));
                }

                case DesktopIntentKind.Scatter:
                {
                    ReconcileCurrentSelection();
                    if (selection.SelectedUnits.Count == 0) return false;
                    var intent = new DesktopIntent(kind);
                    RaiseIntent(intent);
                    if (TrySink(intent)) return true;
                    long[] ids = GetSelectedOwnUnitIds();
                    if (ids.Length == 0) return false;
                    return SubmitCommand(CommandKind.Scatter, CommandPayload.Units(ids));
                }

                case DesktopIntentKind.SetStance:
                {
                    ReconcileCurrentSelection();
                    if (selection.SelectedUnits.Count == 0) return false;
                    // Each call advances the cycle Hold, Standground, Aggressive and wraps. From
                    // the reset value -1 the first press gives Hold, the fourth gives Hold again.
                    // The index advances even if the sink or submit later fails.
                    stanceIndex = (stanceIndex + 1) % 3;
                    var stances = new[] { UnitStance.Hold, UnitStance.Standground, UnitStance.Aggressive };
                    var stance = stances[stanceIndex];
                    var intent = new DesktopIntent(kind, stance: stance);
                    RaiseIntent(intent);
                    if (TrySink(intent)) return true;
                    long[] ids = GetSelectedOwnUnitIds();
                    if (ids.Length == 0) return false;
                    return SubmitCommand(CommandKind.SetStance, CommandPayload.UnitsStance(ids, stance));
                }

                case DesktopIntentKind.Unload:
                {
                    ReconcileCurrentSelection();
                    if (selection.SelectedUnits.Count == 0) return false;
                    var intent = new DesktopIntent(kind);
                    RaiseIntent(intent);
                    if (TrySink(intent)) return true;
                    // Direct unloading needs trait data; without UnitTraits the action returns
                    // false after the intent has already been raised.
                    if (UnitTraits == null) return false;
                    bool anySent = false;
                    var liveMap = BuildLiveOwnedUnitMap();
                    for (int i = 0; i < selection.SelectedUnits.Count; i++)
                    {
                        var key = selection.SelectedUnits[i];
                        if (liveMap.TryGetValue(key, out var view) && CoreLimits.DefinitionId(view.DefinitionId))
                        {
                            // Transports, trucks and decoys each get their own UnloadTransport
                            // command; the result is true if at least one was accepted.
                            if (UnitTraits.IsTransport(view.DefinitionId) || SupplyConfig.IsTruck(view.DefinitionId) || SupplyConfig.IsDecoy(view.DefinitionId))
                            {
                                anySent |= SubmitCommand(CommandKind.UnloadTransport, CommandPayload.Entity(key));
                            }
                        }
                    }
                    return anySent;
                }

                case DesktopIntentKind.Ability:
                {
                    ReconcileCurrentSelection();
                    if (selection.SelectedUnits.Count == 0) return false;
                    var intent = new DesktopIntent(kind);
                    RaiseIntent(intent);
                    if (TrySink(intent)) return true;
                    // Only selected units whose definition has an ability are ordered; the ability
                    // argument of the payload is passed as null.
                    if (UnitTraits == null) return false;
                    var liveMap = BuildLiveOwnedUnitMap();
                    var filteredIds = new List<long>();
                    for (int i = 0; i < selection.SelectedUnits.Count; i++)
                    {
                        var key = selection.SelectedUnits[i];
                        if (liveMap.TryGetValue(key, out var view) && CoreLimits.DefinitionId(view.DefinitionId))
                        {
                            if (UnitTraits.HasAbility(view.DefinitionId))
                            {
                                filteredIds.Add(key.Id);
                            }
                        }
                    }
                    if (filteredIds.Count == 0) return false;
                    return SubmitCommand(CommandKind.UseUnitAbility, CommandPayload.UnitsAbility(filteredIds.ToArray(), null));
                }

                // Camera focus actions also defer to the sink first and otherwise move the camera
                // target, dropping height to 0 and narrowing the coordinates to float.
                case DesktopIntentKind.FocusHome:
                {
                    var intent = new DesktopIntent(kind);
                    RaiseIntent(intent);
                    if (TrySink(intent)) return true;
                    if (rtsCamera == null) return false;
                    if (TryGetHomePosition(out var pos))
                    {
                        rtsCamera.SetTarget(new Vector3((float)pos.X, 0f, (float)pos.Z));
                        return true;
                    }
                    return false;
                }

                case DesktopIntentKind.FocusLastAlert:
                {
                    var intent = new DesktopIntent(kind);
                    RaiseIntent(intent);
                    if (TrySink(intent)) return true;
                    if (rtsCamera == null) return false;
                    WorldPosition? alertPos = null;
                    // An exception from the alert callback is treated as no alert, which falls
                    // back to the home position below.
                    try { alertPos = LastAlertPosition != null ? LastAlertPosition() : null; }
                    catch { alertPos = null; }
                    if (alertPos.HasValue)
                    {
                        var ap = alertPos.Value;
                        rtsCamera.SetTarget(new Vector3((float)ap.X, 0f, (float)ap.Z));
                        return true;
                    }
                    else
                    {
                        if (TryGetHomePosition(out var pos))
                        {
                            rtsCamera.SetTarget(new Vector3((float)pos.X, 0f, (float)pos.Z));
                            return true;
                        }
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Raises the intent and returns only the sink's answer; no command is ever submitted from
        /// here.
        /// </summary>
        private bool RaiseIntentOnly(DesktopIntentKind kind)
        {
            var intent = new DesktopIntent(kind);
            RaiseIntent(intent);
            return TrySink(intent);
        }

        /// <summary>
        /// Listener exceptions are swallowed so one failing subscriber cannot stop the action or
        /// the rest of the frame.
        /// </summary>
        private void RaiseIntent(DesktopIntent intent)
        {
            try { IntentRaised?.Invoke(intent); }
            catch { }
        }

        /// <summary>
        /// A missing sink, a decline or an exception all return false, which tells callers to fall
        /// back to direct commands.
        /// </summary>
        private bool TrySink(DesktopIntent intent)
        {
            try { return IntentSink != null && IntentSink.TryHandle(intent); }
            catch { return false; }
        }

        /// <summary>
        /// Index into the stance cycle; -1 means the next SetStance picks the first stance. Reset
        /// on every bind and unbind.
        /// </summary>
        private int stanceIndex = -1;

        /// <summary>
        /// Finds a camera home among visible, living, valid own buildings in this match. An own
        /// ConstructionYard wins over every other building; among candidates of one class the
        /// lowest entity id wins, so the answer stays the same however the provider orders its
        /// list.
        /// </summary>
        public bool TryGetHomePosition(out WorldPosition position)
        {
            position = new WorldPosition();
            if (entityProvider == null || identity == null) return false;

            IVisibleEntityView conyard = null;
            IVisibleEntityView firstBuilding = null;

            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (view == null || !view.IsAlive || !view.Key.IsValid) continue;
                if (view.Key.MatchUid != matchUid) continue;
                if (view.Owner != identity.Owner) continue;
                if (view.Kind != EntityKind.Building) continue;

                if (string.Equals(view.DefinitionId, "ConstructionYard", StringComparison.Ordinal))
                {
                    if (conyard == null || view.Key.Id < conyard.Key.Id)
                    {
                        conyard = view;
                    }
                }
                else
                {
                    if (firstBuilding == null || view.Key.Id < firstBuilding.Key.Id)
                    {
                        firstBuilding = view;
                    }
                }
            }

            // With no own building visible, position stays default and false is returned.
            var chosen = conyard ?? firstBuilding;
            if (chosen != null)
            {
                position = chosen.Position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the selection with own living units of exactly this definition, returning how
        /// many were selected. An invalid id or no provider yields 0 and leaves the selection
        /// unchanged.
        /// </summary>
        public int SelectAllOwnOfType(string definitionId)
        {
            if (!IsInputReady) return 0;
            if (!CoreLimits.DefinitionId(definitionId) || entityProvider == null || identity == null) return 0;
            var list = new List<EntityKey>();
            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (view == null || !view.IsAlive || !view.Key.IsValid) continue;
                if (view.Key.MatchUid != matchUid) continue;
                if (view.Owner != identity.Owner) continue;
                if (view.Kind != EntityKind.Unit) continue;
                if (!string.Equals(view.DefinitionId, definitionId, StringComparison.Ordinal)) continue;
                list.Add(view.Key);
            }
            // Sorting by id before trimming means the 30 kept are always the lowest ids. For
            // example, 45 matches keep ids ranked 1 to 30.
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            if (list.Count > 30)
            {
                list.RemoveRange(30, list.Count - 30);
            }
            selection.Clear();
            selection.SelectUnits(list, false);
            return list.Count;
        }

        /// <summary>
        /// Same as SelectAllOwnOfType without the type filter, except that finding no units returns
        /// 0 and keeps the current selection instead of clearing it.
        /// </summary>
        public int SelectAllOwnUnits()
        {
            if (!IsInputReady) return 0;
            if (entityProvider == null || identity == null) return 0;
            var list = new List<EntityKey>();
            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (view == null || !view.IsAlive || !view.Key.IsValid) continue;
                if (view.Key.MatchUid != matchUid) continue;
                if (view.Owner != identity.Owner) continue;
                if (view.Kind != EntityKind.Unit) continue;
                list.Add(view.Key);
            }
            if (list.Count == 0) return 0;
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            if (list.Count > 30)
            {
                list.RemoveRange(30, list.Count - 30);
            }
            selection.Clear();
            selection.SelectUnits(list, false);
            return list.Count;
        }

        /// <summary>
        /// Orders every selected unit except the transport itself to load into the given transport.
        /// It fails unless the key names a visible, living, own unit in this match whose definition
        /// UnitTraits reports as a transport.
        /// </summary>
        public bool OrderLoadInto(EntityKey transport)
        {
            if (!IsInputReady) return false;
            if (UnitTraits == null || entityProvider == null || identity == null) return false;
            IVisibleEntityView transportView = null;
            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (view == null) continue;
                if (view.Key.Equals(transport) && view.IsAlive && view.Owner == identity.Owner &&
                    view.Kind == EntityKind.Unit && view.Key.MatchUid == matchUid)
                {
                    transportView = view;
                    break;
                }
            }
            // The first matching view is used; CoreLimits must accept its definition id before the
            // trait is checked.
            if (transportView == null || !CoreLimits.DefinitionId(transportView.DefinitionId) || !UnitTraits.IsTransport(transportView.DefinitionId))
                return false;

            ReconcileCurrentSelection();
            var sel = selection.SelectedUnits;
            var ids = new List<long>();
            for (int i = 0; i < sel.Count; i++)
            {
                // Skipping the transport's own id prevents ordering it into itself; with only the
                // transport selected, nothing is sent.
                if (sel[i].Id == transport.Id) continue;
                ids.Add(sel[i].Id);
            }
            if (ids.Count == 0) return false;
            return SubmitCommand(CommandKind.LoadTransport, CommandPayload.UnitsTarget(ids.ToArray(), transport));
        }

        /// <summary>
        /// Left-button state machine. A press in the world becomes a click or, past the drag
        /// threshold, a box select; Ctrl on press makes it a camera-rotate drag instead. A press
        /// that starts over UI, crosses onto UI, or ends over UI selects nothing.
        /// </summary>
        private void ProcessLeftPointer(InputFrame frame, bool pointerOverUi, bool isBuildMode)
        {
            // Down and Held are exclusive, but Up is checked separately below, so a press and
            // release within one frame still completes as a click.
            if (frame.LeftDown)
            {
                if (pointerOverUi)
                {
                    leftState = LeftPressState.StartedOverUi;
                    DragBox = new DragBoxState();
                }
                else
                {
                    leftPressStart = frame.MousePosition;
                    // Ctrl wins over build mode, so rotation works while placing buildings;
                    // otherwise build mode leaves the press Idle so placement clicks do not
                    // select.
                    leftState = frame.KeyCtrl
                        ? LeftPressState.DraggingRotate
                        : (isBuildMode ? LeftPressState.Idle : LeftPressState.DownInWorld);
                    DragBox = new DragBoxState();
                }
            }
            else if (frame.LeftHeld)
            {
                // Moving onto UI during a world press or box drag cancels it; the cancelled state
                // then does nothing on release.
                if (leftState == LeftPressState.DownInWorld)
                {
                    if (pointerOverUi)
                    {
                        leftState = LeftPressState.CancelledByUiCross;
                        DragBox = new DragBoxState();
                    }
                    else if ((frame.MousePosition - leftPressStart).magnitude > DragThresholdPixels)
                    {
                        // Crossing the threshold switches to box mode permanently for this press,
                        // even if the cursor later moves back within 6 pixels.
                        leftState = LeftPressState.DraggingBox;
                        DragBox = new DragBoxState(true, leftPressStart, frame.MousePosition);
                    }
                }
                else if (leftState == LeftPressState.DraggingBox)
                {
                    if (pointerOverUi)
                    {
                        leftState = LeftPressState.CancelledByUiCross;
                        DragBox = new DragBoxState();
                    }
                    else
                    {
                        DragBox = new DragBoxState(true, leftPressStart, frame.MousePosition);
                    }
                }
                else if (leftState == LeftPressState.DraggingRotate)
                {
                    // Rotation cancelled by UI does not resume when the cursor leaves the UI
                    // again.
                    if (pointerOverUi)
                    {
                        leftState = LeftPressState.CancelledByUiCross;
                    }
                    else
                    {
                        // Horizontal movement since the previous frame rotates the camera by -0.3
                        // per pixel; moving 10 pixels right gives ApplyRotation(-3).
                        float deltaX = frame.MousePosition.x - lastMousePos.x;
                        rtsCamera.ApplyRotation(-deltaX * 0.3f);
                    }
                }
            }

            // Every release ends in Idle with the drag box hidden, whatever state it came from.
            if (frame.LeftUp)
            {
                // Releasing over UI discards the gesture even if it started and dragged in the
                // world.
                if (pointerOverUi)
                {
                    leftState = LeftPressState.Idle;
                    DragBox = new DragBoxState();
                    return;
                }

                // Build-mode releases never select, even for a press that began before build mode
                // was entered.
                if (!isBuildMode)
                {
                    if (leftState == LeftPressState.DownInWorld)
                    {
                        PerformClickSelect(frame.MousePosition, frame.KeyShift, frame.FromTouch);
                    }
                    else if (leftState == LeftPressState.DraggingBox)
                    {
                        PerformBoxSelect(leftPressStart, frame.MousePosition, frame.KeyShift);
                    }
                }

                leftState = LeftPressState.Idle;
                DragBox = new DragBoxState();
            }
        }

        /// <summary>
        /// Right-button state machine: an order is given only when the press started in the world
        /// and is released in the world without having crossed over UI.
        /// </summary>
        private void ProcessRightPointer(InputFrame frame, bool pointerOverUi)
        {
            if (frame.RightDown)
            {
                rightState = pointerOverUi ? RightPressState.StartedOverUi : RightPressState.DownInWorld;
            }
            else if (frame.RightHeld)
            {
                if (rightState == RightPressState.DownInWorld && pointerOverUi)
                {
                    rightState = RightPressState.CancelledByUiCross;
                }
            }

            // F, Shift, G and Ctrl at release time become attack-move, queue, reverse and
            // force-fire for the order.
            if (frame.RightUp)
            {
                if (rightState == RightPressState.DownInWorld && !pointerOverUi)
                {
                    PerformRightClickOrder(frame.MousePosition, frame.KeyF, frame.KeyShift, frame.KeyG, frame.KeyCtrl);
                }
                rightState = RightPressState.Idle;
            }
        }

        /// <summary>
        /// Picks the visible, living entity of this match nearest the cursor, among those whose
        /// projected position lies within their own pick radius, and applies it. Own units are
        /// selected or double-clicked; own buildings are selected alone; anything else, or an empty
        /// spot, clears the selection unless Shift is held and cancels any pending double-click.
        /// </summary>
        private void PerformClickSelect(Vector2 screenPos, bool shift, bool fromTouch)
        {
            if (entityProvider == null || rtsCamera == null) return;

            IVisibleEntityView best = null;
            float bestDistSq = float.MaxValue;

            float dpi = Screen.dpi;

            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (!view.IsAlive || !view.Key.IsValid) continue;
                if (view.Key.MatchUid != matchUid) continue;

                if (!rtsCamera.TryWorldToScreen(view.Position, out var viewScreen)) continue;

                float distSq = (viewScreen - screenPos).sqrMagnitude;
                float radius = PickRadius.For(view, rtsCamera, viewScreen, dpi);

                // The radius test and nearest test together: an entity 10 pixels away with radius
                // 12 beats one 11 pixels away, and one 15 pixels away with radius 12 is never
                // chosen.
                if (distSq <= (radius * radius) && distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    best = view;
                }
            }

            if (best != null)
            {
                if (best.Kind == EntityKind.Unit && best.Owner == identity.Owner)
                {
                    string defId = best.DefinitionId;
                    // A double-click needs no Shift, a mouse rather than touch source, a valid
                    // definition id equal to the last click's, and under DoubleClickSeconds on the
                    // monotonic clock. For example, clicks at 2.00 and 2.30 pass with the 0.35
                    // default; 2.00 and 2.40 do not.
                    if (!shift && !fromTouch && CoreLimits.DefinitionId(defId) &&
                        string.Equals(defId, lastClickedDefId, StringComparison.Ordinal) &&
                        monotonicClock - lastClickTime < DoubleClickSeconds)
                    {
                        lastClickedDefId = null;
                        lastClickTime = -1;
                        SelectAllOwnOfType(defId);
                    }
                    else
                    {
                        // A single click starts a new double-click window; invalid ids store null
                        // so they can never match.
                        lastClickedDefId = CoreLimits.DefinitionId(defId) ? defId : null;
                        lastClickTime = monotonicClock;
                        selection.SelectUnit(best.Key, shift);
                    }
                }
                else if (best.Kind == EntityKind.Building && best.Owner == identity.Owner)
                {
                    lastClickedDefId = null;
                    lastClickTime = -1;
                    selection.SelectBuilding(best.Key);
                }
                else
                {
                    lastClickedDefId = null;
                    lastClickTime = -1;
                    if (!shift)
                    {
                        selection.Clear();
                    }
                }
            }
            else
            {
                lastClickedDefId = null;
                lastClickTime = -1;
                if (!shift)
                {
                    selection.Clear();
                }
            }
        }

        /// <summary>
        /// Selects own living units of this match whose projected position falls inside the screen
        /// rectangle spanned by the press and release points, in either drag direction. Units that
        /// fail to project are left out. The id-sorted list and the Shift flag go to SelectUnits.
        /// </summary>
        private void PerformBoxSelect(Vector2 startPos, Vector2 endPos, bool shift)
        {
            if (entityProvider == null || rtsCamera == null) return;

            float minX = Mathf.Min(startPos.x, endPos.x);
            float maxX = Mathf.Max(startPos.x, endPos.x);
            float minY = Mathf.Min(startPos.y, endPos.y);
            float maxY = Mathf.Max(startPos.y, endPos.y);

            Rect boxRect = Rect.MinMaxRect(minX, minY, maxX, maxY);

            var selected = new List<EntityKey>();

            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (!view.IsAlive || !view.Key.IsValid) continue;
                if (view.Key.MatchUid != matchUid) continue;
                if (view.Kind != EntityKind.Unit) continue;
                if (view.Owner != identity.Owner) continue;

                if (!rtsCamera.TryWorldToScreen(view.Position, out var viewScreen)) continue;

                if (boxRect.Contains(viewScreen))
                {
                    selected.Add(view.Key);
                }
            }

            selected.Sort((a, b) => a.Id.CompareTo(b.Id));
            selection.SelectUnits(selected, shift);
        }

        /// <summary>
        /// Optional ground tests used by right-click orders; a thrown exception counts as false or
        /// 0.
        /// </summary>
        public Func<WorldPosition, bool> GarrisonPointTest { get; set; }
        public Func<WorldPosition, int> BridgePointTest { get; set; }
        public Action<WorldPosition, bool> GroundOrderIssued { get; set; }

        /// <summary>
        /// Fires GroundOrderIssued only for accepted commands; listener exceptions are swallowed.
        /// </summary>
        private void NotifyGroundOrder(bool accepted, WorldPosition point, bool attack)
        {
            if (!accepted || GroundOrderIssued == null) return;
            try { GroundOrderIssued(point, attack); } catch { }
        }

        /// <summary>
        /// Turns a right-click into an order for the reconciled selection, in this order of
        /// precedence: rally point for a lone building, load or unload on an own transport, attack
        /// or move for other players' entities, then a ground order at the clicked point.
        /// </summary>
        private void PerformRightClickOrder(Vector2 screenPos, bool attackMove, bool queueMove, bool reverse = false, bool forceFire = false)
        {
            ReconcileCurrentSelection();
            var liveSelected = selection.SelectedUnits;

            // With no units, a selected building gets a rally point at the ground under the
            // cursor; if the point cannot be projected, nothing is sent.
            if (liveSelected.Count == 0)
            {
                if (selection.SelectedBuilding.HasValue)
                {
                    var bk = selection.SelectedBuilding.Value;
                    if (rtsCamera.TryScreenToGround(screenPos, out var rallyPos))
                    {
                        SubmitCommand(CommandKind.SetRallyPoint, CommandPayload.BuildingAt(bk, rallyPos));
                    }
                }
                return;
            }

            // Target picking uses the same nearest-within-radius rule as click selection, but
            // resources are never targets, so clicks on them fall through to a ground order.
            IVisibleEntityView best = null;
            float bestDistSq = float.MaxValue;
            float dpi = Screen.dpi;

            if (entityProvider != null)
            {
                foreach (var view in entityProvider.GetVisibleEntities())
                {
                    if (!view.IsAlive || !view.Key.IsValid) continue;
                    if (view.Key.MatchUid != matchUid) continue;
                    if (view.Kind == EntityKind.Resource) continue;
                    if (!rtsCamera.TryWorldToScreen(view.Position, out var viewScreen)) continue;

                    float distSq = (viewScreen - screenPos).sqrMagnitude;
                    float radius = PickRadius.For(view, rtsCamera, viewScreen, dpi);

                    if (distSq <= (radius * radius) && distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        best = view;
                    }
                }
            }

            // The selection was reconciled above, so these ids are all live own units.
            var liveSelectedIds = GetSelectedOwnUnitIds();

            if (best != null)
            {
                // Clicking an own transport: if every selected unit is a transport and the clicked
                // one is among them, it unloads; otherwise all other selected units load into it.
                // Either way the click ends here.
                if (best.Kind == EntityKind.Unit && best.Owner == identity.Owner
                    && UnitTraits != null && CoreLimits.DefinitionId(best.DefinitionId) && UnitTraits.IsTransport(best.DefinitionId))
                {
                    var liveMap = BuildLiveOwnedUnitMap();
                    // A selected unit missing from the live map counts as not a transport.
                    bool allAreTransports = true;
                    for (int i = 0; i < liveSelected.Count; i++)
                    {
                        if (!liveMap.TryGetValue(liveSelected[i], out var view) || !CoreLimits.DefinitionId(view.DefinitionId) || !UnitTraits.IsTransport(view.DefinitionId))
                        {
                            allAreTransports = false;
                            break;
                        }
                    }

                    bool hasTransport = false;
                    for (int i = 0; i < liveSelected.Count; i++)
                    {
                        if (liveSelected[i].Equals(best.Key))
                        {
                            hasTransport = true;
                            break;
                        }
                    }

                    if (allAreTransports && hasTransport)
                    {
                        SubmitCommand(CommandKind.UnloadTransport, CommandPayload.Entity(best.Key));
                    }
                    else
                    {
                        var ids = new List<long>();
                        for (int i = 0; i < liveSelectedIds.Length; i++)
                        {
                            if (liveSelectedIds[i] != best.Key.Id) ids.Add(liveSelectedIds[i]);
                        }
                        if (ids.Count > 0)
                        {
                            SubmitCommand(CommandKind.LoadTransport, CommandPayload.UnitsTarget(ids.ToArray(), best.Key));
                        }
                    }
                    return;
                }
                // Entities of another owner and another team are attacked, except a Mine building,
                // which the selection moves onto instead; only the attack notifies
                // GroundOrderIssued.
                if (best.Owner != identity.Owner && best.Team != identity.Team)
                {
                    if (best.Kind == EntityKind.Building && string.Equals(best.DefinitionId, "Mine", StringComparison.Ordinal))
                    {
                        SubmitCommand(CommandKind.Move, CommandPayload.UnitsAt(liveSelectedIds, best.Position));
                    }
                    else
                    {
                        NotifyGroundOrder(SubmitCommand(CommandKind.AttackTarget, CommandPayload.UnitsTarget(liveSelectedIds, best.Key)), best.Position, true);
                    }
                    return;
                }
                // Clicking an ally's entity moves the selection to its position. Own non-transport
                // entities fall through to a ground order at the cursor.
                if (best.Team == identity.Team && best.Owner != identity.Owner)
                {
                    SubmitCommand(CommandKind.Move, CommandPayload.UnitsAt(liveSelectedIds, best.Position));
                    return;
                }
            }

            // If the cursor cannot be projected onto the ground, no ground order is given.
            if (!rtsCamera.TryScreenToGround(screenPos, out var groundPos)) return;

            bool garrisonHere = false;
            // The garrison test only applies to a plain right-click; attack-move, queue or reverse
            // skip it.
            if (!attackMove && !queueMove && !reverse && GarrisonPointTest != null)
            {
                try { garrisonHere = GarrisonPointTest(groundPos); }
                catch { garrisonHere = false; }
            }

            int bridgeHere = 0;
            if (BridgePointTest != null)
            {
                try { bridgeHere = BridgePointTest(groundPos); }
                catch { bridgeHere = 0; }
            }

            // With Ctrl held and a bridge test result of 1, the selection attacks the structure at
            // the point, and nothing else is considered.
            if (forceFire && bridgeHere == 1)
            {
                NotifyGroundOrder(SubmitCommand(CommandKind.AttackStructure, CommandPayload.UnitsAt(liveSelectedIds, groundPos)), groundPos, true);
            }
            else
            {
                bool accepted;
                // A bridge test result of 2 on a plain right-click is handled as entering a
                // structure.
                if (bridgeHere == 2 && !attackMove && !queueMove && !reverse)
                {
                    garrisonHere = true;
                }
                // Precedence among ground orders: enter structure, then reverse, then attack-move,
                // then queued move, then plain move.
                if (garrisonHere)
                {
                    accepted = SubmitCommand(CommandKind.EnterStructure, CommandPayload.UnitsAt(liveSelectedIds, groundPos));
                }
                else if (reverse)
                {
                    accepted = SubmitCommand(CommandKind.ReverseMove, CommandPayload.UnitsAt(liveSelectedIds, groundPos));
                }
                else if (attackMove)
                {
                    accepted = SubmitCommand(CommandKind.AttackMove, CommandPayload.UnitsAt(liveSelectedIds, groundPos));
                }
                else if (queueMove)
                {
                    accepted = SubmitCommand(CommandKind.QueueMove, CommandPayload.UnitsAt(liveSelectedIds, groundPos));
                }
                else
                {
                    accepted = SubmitCommand(CommandKind.Move, CommandPayload.UnitsAt(liveSelectedIds, groundPos));
                }
                // The notification's attack flag reflects only attack-move, so reverse, queued and
                // enter orders report false.
                NotifyGroundOrder(accepted, groundPos, attackMove);
            }
        }

        /// <summary>
        /// Copies the selected unit ids in selection order; callers reconcile first so the ids are
        /// live own units.
        /// </summary>
        private long[] GetSelectedOwnUnitIds()
        {
            var readOnlyList = selection.SelectedUnits;
            long[] ids = new long[readOnlyList.Count];
            for (int i = 0; i < readOnlyList.Count; i++)
            {
                ids[i] = readOnlyList[i].Id;
            }
            return ids;
        }

        /// <summary>
        /// Map of visible, living, valid own units in this match, keyed by entity key; later views
        /// with the same key overwrite earlier ones. Buildings and other kinds are left out.
        /// </summary>
        private Dictionary<EntityKey, IVisibleEntityView> BuildLiveOwnedUnitMap()
        {
            var map = new Dictionary<EntityKey, IVisibleEntityView>();
            if (entityProvider == null) return map;
            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (view == null || !view.IsAlive || !view.Key.IsValid) continue;
                if (view.Key.MatchUid != matchUid) continue;
                if (view.Owner != identity.Owner) continue;
                if (view.Kind != EntityKind.Unit) continue;
                map[view.Key] = view;
            }
            return map;
        }

        /// <summary>
        /// Set of visible, living, valid own entities of any kind in this match, used to filter
        /// selections and recalled groups; empty when there is no provider or identity.
        /// </summary>
        private HashSet<EntityKey> BuildLiveOwnedSet()
        {
            var set = new HashSet<EntityKey>();
            if (entityProvider == null || identity == null) return set;
            foreach (var view in entityProvider.GetVisibleEntities())
            {
                if (view == null || !view.IsAlive || !view.Key.IsValid) continue;
                if (view.Key.MatchUid != matchUid) continue;
                if (view.Owner != identity.Owner) continue;
                set.Add(view.Key);
            }
            return set;
        }

        /// <summary>
        /// Drops selected entries that are no longer live and owned; without a provider, the whole
        /// selection is cleared.
        /// </summary>
        private void ReconcileCurrentSelection()
        {
            if (entityProvider == null)
            {
                selection.Clear();
                return;
            }
            var liveSet = BuildLiveOwnedSet();
            selection.Reconcile(k => liveSet.Contains(k));
        }

        /// <summary>
        /// Final gate for every direct command: readiness is checked again, then the sequence is
        /// advanced and the request built with the bound match uid and epoch. Sink exceptions count
        /// as rejection.
        /// </summary>
        private bool SubmitCommand(CommandKind kind, CommandPayload payload)
        {
            if (!IsInputReady) return false;
            // Once the sequence reaches this cap, every later submission fails until a rebind
            // resets it.
            if (sequence >= 9007199254740991L) return false;
            // The number is consumed before the sink answers, so a rejected or throwing submission
            // still leaves a gap in the sequence.
            sequence++;

            var req = new CommandRequest(matchUid, matchEpoch, sequence, kind, payload, 1);
            try { return commandSink.TrySubmit(req); }
            catch { return false; }
        }

        /// <summary>
        /// CancelledByUiCross and StartedOverUi both mean the press must end without effect; they
        /// are kept apart only as state values.
        /// </summary>
        private enum LeftPressState
        {
            Idle, DownInWorld, CancelledByUiCross, StartedOverUi, DraggingBox, DraggingRotate
        }

        /// <summary>
        /// Right-button states; only DownInWorld at release produces an order.
        /// </summary>
        private enum RightPressState
        {
            Idle, DownInWorld, CancelledByUiCross, StartedOverUi
        }
    }
}
