/*
 * Drives a small simulation from real elapsed time and pointer input, and mirrors its tank state
 * onto a scene object. Awake resolves the camera, validates the PartBindings on three scene
 * instances and runs the diagnostic probe with a logging callback; Start starts the Stopwatch that
 * serves as the clock. Each Update measures the time since the last frame and, unless suspended,
 * turns a click or tap into a ground target and advances the simulation. It then copies the tank
 * snapshot to the transform. OnGUI draws a status panel and records its rectangle so that presses
 * on the panel are ignored.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Input;
using QuariRen.Presentation.Assets;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Pilot fixture bridging core simulation with Unity visual hierarchy components.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PilotProbe : MonoBehaviour
    {
        [Header("Prefab References")]
        [SerializeField] internal GameObject mediumTankPrefab;
        [SerializeField] internal GameObject minigunnerPrefab;
        [SerializeField] internal GameObject barracksPrefab;

        [Header("Scene Instances")]
        [SerializeField] internal GameObject mediumTankInstance;
        [SerializeField] internal GameObject minigunnerInstance;
        [SerializeField] internal GameObject barracksInstance;
        [SerializeField] internal Camera targetCamera;

        /// <summary>
        /// Created once with this component and owned by it; every value the panel shows is read
        /// from it.
        /// </summary>
        private readonly PilotSimulation _sim = new PilotSimulation(null);
        /// <summary>
        /// A Stopwatch measures real time, so the step passed to Advance does not depend on
        /// Time.timeScale.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private double _lastElapsedSeconds;
        private bool _isPaused;
        private bool _applicationSuspended;
        private bool _focusSuspended;
        /// <summary>
        /// Panel bounds in screen coordinates with the origin at the bottom left, the same space as
        /// pointer positions; they are only meaningful once _hudRectValid is set on the first
        /// repaint.
        /// </summary>
        private Rect _hudScreenRect;
        private bool _hudRectValid;

        private PartBindings _tankBindings;
        private PartBindings _soldierBindings;
        private PartBindings _barracksBindings;

        private bool _tankBindingsValid;
        private bool _soldierBindingsValid;
        private bool _barracksBindingsValid;

        /// <summary>
        /// True when any of the three flags is set; Update then discards the elapsed time instead
        /// of passing it to the simulation.
        /// </summary>
        private bool IsSuspended => _isPaused || _applicationSuspended || _focusSuspended;

        private void Awake()
        {
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }

            ValidatePartBindings();
            PilotSimulation.RunDiagnosticProbe(msg => UnityEngine.Debug.Log(msg));
        }

        private void Start()
        {
            _stopwatch.Start();
            _lastElapsedSeconds = _stopwatch.Elapsed.TotalSeconds;
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            _applicationSuspended = pauseStatus;
            // Moving the reference time to now makes the next delta start from this event, so time
            // spent paused is not handed to the simulation as one large step on resume.
            _lastElapsedSeconds = _stopwatch.Elapsed.TotalSeconds;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            _focusSuspended = !hasFocus;
            _lastElapsedSeconds = _stopwatch.Elapsed.TotalSeconds;
        }

        private void Update()
        {
            // The reference time advances every frame, even while suspended, so a suspended
            // stretch is thrown away rather than saved up.
            double currentElapsedSeconds = _stopwatch.Elapsed.TotalSeconds;
            double elapsedDelta = currentElapsedSeconds - _lastElapsedSeconds;
            _lastElapsedSeconds = currentElapsedSeconds;

            if (!IsSuspended)
            {
                HandlePointerInput();
                _sim.Advance(elapsedDelta);
            }

            // Visuals update even while suspended, so the tank keeps showing the last simulated
            // position.
            UpdateVisuals();
        }

        private void HandlePointerInput()
        {
            if (IsSuspended)
            {
                return;
            }

            bool pointerPressed = false;
            Vector2 screenPosition = Vector2.zero;

            // A touch press wins over a mouse press in the same frame. Only presses that began
            // this frame count, so holding the button down does not keep retargeting.
            if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
            {
                pointerPressed = true;
                screenPosition = Touchscreen.current.primaryTouch.position.ReadValue();
            }
            else if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                pointerPressed = true;
                screenPosition = Mouse.current.position.ReadValue();
            }

            if (!pointerPressed || targetCamera == null)
            {
                return;
            }

            // Screen.safeArea and Input System positions both use a bottom-left origin, so they
            // can be compared directly.
            if (!Screen.safeArea.Contains(screenPosition))
            {
                return;
            }

            // Presses are ignored until OnGUI has recorded the panel rectangle at least once, and
            // whenever they land on the panel.
            if (!_hudRectValid || _hudScreenRect.Contains(screenPosition))
            {
                return;
            }

            Plane groundPlane = new Plane(Vector3.up, Vector3.zero);
            Ray ray = targetCamera.ScreenPointToRay(screenPosition);
            // The ray is intersected with the horizontal plane y = 0; a ray parallel to it or
            // pointing away makes Raycast return false, and no target is set.
            if (groundPlane.Raycast(ray, out float enter))
            {
                Vector3 point = ray.GetPoint(enter);
                _sim.SetMoveTarget(point.x, point.z);
            }
        }

        private void UpdateVisuals()
        {
            PilotTankSnapshot tankSnapshot = _sim.GetTankSnapshot();

            if (mediumTankInstance != null)
            {
                // Logical X and Z map to world x and z at ground height, narrowed from double to
                // float. The heading in radians becomes degrees about Y plus a half turn, so a
                // heading of π/2 gives a yaw of 270 degrees.
                mediumTankInstance.transform.position = new Vector3(
                    (float)tankSnapshot.X,
                    0f,
                    (float)tankSnapshot.Z);

                // Orient based on movement heading
                mediumTankInstance.transform.rotation = Quaternion.Euler(
                    0f,
                    (float)(tankSnapshot.HeadingRadians * 180.0 / System.Math.PI) + 180f,
                    0f);
            }
        }

        private void ValidatePartBindings()
        {
            // Results are kept in per-instance flags. A missing instance or component leaves its
            // flag false, and an invalid layout only logs a warning with Validate's reason.
            if (mediumTankInstance != null)
            {
                _tankBindings = mediumTankInstance.GetComponent<PartBindings>();
                if (_tankBindings != null)
                {
                    _tankBindingsValid = _tankBindings.Validate(out string failureReason);
                    if (!_tankBindingsValid)
                    {
                        UnityEngine.Debug.LogWarning("[PilotProbe] MediumTank PartBindings invalid: " + failureReason);
                    }
                }
            }

            if (minigunnerInstance != null)
            {
                _soldierBindings = minigunnerInstance.GetComponent<PartBindings>();
                if (_soldierBindings != null)
                {
                    _soldierBindingsValid = _soldierBindings.Validate(out string failureReason);
                    if (!_soldierBindingsValid)
                    {
                        UnityEngine.Debug.LogWarning("[PilotProbe] Minigunner PartBindings invalid: " + failureReason);
                    }
                }
            }

            if (barracksInstance != null)
            {
                _barracksBindings = barracksInstance.GetComponent<PartBindings>();
                if (_barracksBindings != null)
                {
                    _barracksBindingsValid = _barracksBindings.Validate(out string failureReason);
                    if (!_barracksBindingsValid)
                    {
                        UnityEngine.Debug.LogWarning("[PilotProbe] Barracks PartBindings invalid: " + failureReason);
                    }
                }
            }
        }

        private void OnGUI()
        {
            Rect safeArea = Screen.safeArea;
            // IMGUI measures y from the top, so the safe area's top edge is flipped: on a
            // 1000-pixel-high screen with a safe area spanning y 0 to 950, the area starts 50
            // pixels from the top.
            Rect guiArea = new Rect(
                safeArea.x,
                Screen.height - safeArea.yMax,
                safeArea.width,
                safeArea.height);

            GUILayout.BeginArea(guiArea);
            GUILayout.BeginVertical("box", GUILayout.Width(Mathf.Min(370f, safeArea.width)));
            GUILayout.Label("QuariRen — Development Pilot Fixture");
            GUILayout.Label("Status: Prototype Fixture (Not Full RTS Gameplay)");
            GUILayout.Label("Instruction: Click/tap ground to move the tank");
            GUILayout.Space(4);
            GUILayout.Label(string.Format("Credits: {0:F0} (Fixed Starting Credits)", _sim.StartingCredits));
            GUILayout.Label(string.Format("Elapsed: {0:F2}s | Steps: {1}", _stopwatch.Elapsed.TotalSeconds, _sim.ExecutedSteps));
            GUILayout.Label(string.Format("Dropped Time: {0:F3}s ({1} steps dropped)", _sim.DroppedTime, _sim.TotalDroppedSteps));

            PilotTankSnapshot tankSnapshot = _sim.GetTankSnapshot();
            GUILayout.Label(string.Format("Tank Logical: ({0:F1}, {1:F1}) | Moving: {2}", tankSnapshot.X, tankSnapshot.Z, tankSnapshot.IsMoving));
            GUILayout.Label(string.Format("Target: ({0:F1}, {1:F1})", _sim.TargetX, _sim.TargetZ));

            GUILayout.EndVertical();
            // GetLastRect returns the real layout only during the Repaint event, so the rectangle
            // is captured there.
            if (Event.current.type == EventType.Repaint)
            {
                Rect localRect = GUILayoutUtility.GetLastRect();
                // Converts the panel rectangle back to bottom-left screen space; for example, with
                // guiArea.y 50 and localRect.yMax 200 on a 1000-pixel screen, the panel's bottom
                // edge lands at y 750.
                _hudScreenRect = new Rect(
                    guiArea.x + localRect.x,
                    Screen.height - (guiArea.y + localRect.yMax),
                    localRect.width,
                    localRect.height);
                _hudRectValid = true;
            }

            GUILayout.EndArea();
        }
    }
}
