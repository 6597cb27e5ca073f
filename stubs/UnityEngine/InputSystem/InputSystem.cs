// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: the
// Input System's devices and controls. The Player adds the devices it has, sets their control
// states between frames, and calls InputSystem.Update() once a frame before the frame loop runs.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDevice> devices = new List<InputDevice>();

        /// <summary>Adds a device and makes it its kind's .current.</summary>
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            T device = new T();
            devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        /// <summary>Starts an input frame: the states set since the last call become this frame's
        /// values, and pressed/released edges are taken against the previous frame.</summary>
        public static void Update()
        {
            foreach (InputDevice device in devices) device.Latch();
        }
    }

    public abstract class InputControl
    {
        internal abstract void Latch();
    }

    /// <summary>A control's value: the Player sets it with SetValue, the game reads this frame's
    /// value with ReadValue.</summary>
    public class InputControl<TValue> : InputControl
    {
        private TValue live, frame;
        // Delta and scroll controls add up movement within a frame and start each frame at zero.
        internal bool resetsEachFrame;

        public TValue ReadValue() => frame;

        public void SetValue(TValue value) => live = value;

        internal TValue LiveValue => live;

        internal override void Latch()
        {
            frame = live;
            if (resetsEachFrame) live = default;
        }
    }

    public abstract class InputDevice
    {
        internal readonly List<InputControl> controls = new List<InputControl>();

        protected InputDevice()
        {
            // Derived field initializers have run by now, so every control property has its control.
            foreach (var property in GetType().GetProperties())
                if (typeof(InputControl).IsAssignableFrom(property.PropertyType))
                    controls.Add((InputControl)property.GetValue(this));
        }

        internal abstract void MakeCurrent();

        internal virtual void Latch()
        {
            foreach (InputControl control in controls) control.Latch();
        }
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }
}
