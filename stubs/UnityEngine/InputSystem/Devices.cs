// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: the
// keyboard, mouse, touchscreen and gamepad the game reads. Each is null until the Player adds it
// with InputSystem.AddDevice<T>().
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        internal override void MakeCurrent() => current = this;

        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl bKey { get; } = new KeyControl();
        public KeyControl cKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl fKey { get; } = new KeyControl();
        public KeyControl gKey { get; } = new KeyControl();
        public KeyControl hKey { get; } = new KeyControl();
        public KeyControl iKey { get; } = new KeyControl();
        public KeyControl lKey { get; } = new KeyControl();
        public KeyControl oKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl();
        public KeyControl rKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl tKey { get; } = new KeyControl();
        public KeyControl uKey { get; } = new KeyControl();
        public KeyControl vKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl xKey { get; } = new KeyControl();
        public KeyControl zKey { get; } = new KeyControl();
        public KeyControl digit1Key { get; } = new KeyControl();
        public KeyControl digit2Key { get; } = new KeyControl();
        public KeyControl digit3Key { get; } = new KeyControl();
        public KeyControl digit4Key { get; } = new KeyControl();
        public KeyControl digit5Key { get; } = new KeyControl();
        public KeyControl digit6Key { get; } = new KeyControl();
        public KeyControl digit7Key { get; } = new KeyControl();
        public KeyControl digit8Key { get; } = new KeyControl();
        public KeyControl digit9Key { get; } = new KeyControl();
        public KeyControl numpad1Key { get; } = new KeyControl();
        public KeyControl numpad2Key { get; } = new KeyControl();
        public KeyControl numpad3Key { get; } = new KeyControl();
        public KeyControl numpad4Key { get; } = new KeyControl();
        public KeyControl numpad5Key { get; } = new KeyControl();
        public KeyControl numpad6Key { get; } = new KeyControl();
        public KeyControl numpad7Key { get; } = new KeyControl();
        public KeyControl numpad8Key { get; } = new KeyControl();
        public KeyControl numpad9Key { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl tabKey { get; } = new KeyControl();
        public KeyControl homeKey { get; } = new KeyControl();
        public KeyControl f9Key { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
        public KeyControl leftCtrlKey { get; } = new KeyControl();
        public KeyControl rightCtrlKey { get; } = new KeyControl();

        internal override void Latch()
        {
            // anyKey is held while any key is held.
            bool any = false;
            foreach (InputControl control in controls)
                if (control is KeyControl key && key.LiveValue >= ButtonControl.PressPoint) any = true;
            anyKey.SetPressed(any);
            base.Latch();
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control { resetsEachFrame = true };

        /// <summary>
        /// Pointer has no current of its own here. In Unity, Pointer.current exists and is set when
        /// a mouse or touchscreen becomes current.
        /// </summary>
        internal override void MakeCurrent() { }

        /// <summary>Moves the pointer to a screen position, adding the move to this frame's delta.</summary>
        public void MoveTo(Vector2 screenPosition)
        {
            delta.SetValue(delta.LiveValue + (screenPosition - position.LiveValue));
            position.SetValue(screenPosition);
        }
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; private set; }
        internal override void MakeCurrent() => current = this;

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control { resetsEachFrame = true };
    }

    public class Touchscreen : Pointer
    {
        private readonly TouchControl[] touchArray = new TouchControl[10];

        public Touchscreen()
        {
            for (int i = 0; i < touchArray.Length; i++) touchArray[i] = new TouchControl();
        }

        public static Touchscreen current { get; private set; }
        internal override void MakeCurrent() => current = this;

        /// <summary>The touch in slot 0: the Player puts the first finger there.</summary>
        public TouchControl primaryTouch { get; } = new TouchControl();
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(touchArray);

        internal override void Latch()
        {
            TouchControl first = touchArray[0];
            // primaryTouch copies the values set on slot 0 since the last Update and recomputes
            // its press from that phase, so it only ever mirrors slot 0. Unity's primaryTouch
            // instead follows the first finger that went down, whichever slot it sits in, until
            // all fingers lift.
            primaryTouch.Set(first.touchId.LiveValue, first.position.LiveValue, first.phase.LiveValue);
            foreach (TouchControl touch in touchArray) touch.Latch();
            base.Latch();
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        internal override void MakeCurrent() => current = this;

        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
    }
}
