// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: uGUI
// controls. They hold their state and raise their events when it changes; the Player presses a
// Button by invoking its onClick.
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool on;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public bool isOn
        {
            get => on;
            set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float current;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Changing minValue, maxValue or wholeNumbers here leaves the current value as it is;
        /// Unity's Slider re-clamps and rounds it at once, raising onValueChanged if it moves.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        public float value
        {
            get => current;
            set
            {
                float next = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
                if (current == next) return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        private string current = "";

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        public string text
        {
            get => current;
            set
            {
                string next = value ?? "";
                if (current == next) return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }
    }
}
