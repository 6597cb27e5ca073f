// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: the
// control kinds the devices are made of. Buttons take their pressed/released edges at each
// InputSystem.Update().
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal const float PressPoint = 0.5f;
        private bool pressedLastFrame;

        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => isPressed && !pressedLastFrame;
        public bool wasReleasedThisFrame => !isPressed && pressedLastFrame;

        /// <summary>Holds (true) or lets go (false) of the button from the next frame on.</summary>
        public void SetPressed(bool pressed) => SetValue(pressed ? 1f : 0f);

        internal override void Latch()
        {
            pressedLastFrame = isPressed;
            base.Latch();
        }
    }

    public class KeyControl : ButtonControl { }

    public class AnyKeyControl : ButtonControl { }

    public class IntegerControl : InputControl<int> { }

    public class Vector2Control : InputControl<Vector2> { }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control { }

    public class TouchPressControl : ButtonControl { }

    public class TouchPhaseControl : InputControl<TouchPhase> { }

    /// <summary>One finger: id, position, phase, and press (held while the phase is Began, Moved
    /// or Stationary).</summary>
    public class TouchControl : InputControl<TouchState>
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
        public IntegerControl touchId { get; } = new IntegerControl();
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();

        /// <summary>Sets this touch for the next frame.</summary>
        public void Set(int id, Vector2 screenPosition, TouchPhase touchPhase)
        {
            touchId.SetValue(id);
            position.SetValue(screenPosition);
            phase.SetValue(touchPhase);
            press.SetPressed(touchPhase == TouchPhase.Began || touchPhase == TouchPhase.Moved || touchPhase == TouchPhase.Stationary);
        }

        internal override void Latch()
        {
            press.Latch(); position.Latch(); touchId.Latch(); phase.Latch();
            base.Latch();
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>The value type of a touch control; the game reads a touch's parts, not this.</summary>
    public struct TouchState { }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) { this.array = array; }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The Input System's UI input module; the game only adds it to its EventSystem.</summary>
    public class InputSystemUIInputModule : UnityEngine.EventSystems.UIBehaviour { }
}
