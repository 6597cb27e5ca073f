using System.Collections.Generic;
using QuariRen.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// Gamepad focus over the HUD: while focused, the d-pad steps through the interactable
    /// controls of the visible panels (up/left back, down/right on, in screen order of the
    /// hierarchy), submit presses the selected one and cancel leaves. Outside focus it draws the
    /// virtual cursor on a top-most canvas.
    /// </summary>
    public sealed class ControllerFocus : MonoBehaviour, IControllerUiFocus
    {
        private Selectable selected;
        private RectTransform cursor;

        public bool IsFocused { get; private set; }

        public void ToggleFocus()
        {
            if (IsFocused) { Cancel(); return; }
            IsFocused = true;
            List<Selectable> all = Candidates();
            Select(all.Count > 0 ? all[0] : null);
        }

        public void Navigate(Vector2 direction)
        {
            if (!IsFocused) return;
            List<Selectable> all = Candidates();
            if (all.Count == 0) { Select(null); return; }
            int index = all.IndexOf(selected);
            // The dominant axis decides; up and left go back through the list, down and right on.
            bool back = Mathf.Abs(direction.y) >= Mathf.Abs(direction.x) ? direction.y > 0f : direction.x < 0f;
            if (index < 0) index = back ? all.Count - 1 : 0;
            else index = (index + (back ? all.Count - 1 : 1)) % all.Count;
            Select(all[index]);
        }

        public void Submit()
        {
            if (!IsFocused || selected == null || !selected.gameObject.activeInHierarchy || !selected.interactable) return;
            Button button = selected as Button;
            if (button != null) { button.onClick.Invoke(); return; }
            Toggle toggle = selected as Toggle;
            if (toggle != null) toggle.isOn = !toggle.isOn;
        }

        public void Cancel()
        {
            IsFocused = false;
            Select(null);
        }

        /// <summary>World input takes over: the UI selection is dropped so no control stays highlighted.</summary>
        public void PrepareWorldInput()
        {
            if (IsFocused) return;
            Select(null);
        }

        /// <summary>Leaves focus but keeps the selection, so focus can come back to the same control.</summary>
        public void Relinquish()
        {
            IsFocused = false;
        }

        public void SetCursor(Vector2 position, bool visible)
        {
            if (cursor == null)
            {
                if (!visible) return;
                GameObject host = new GameObject("ControllerCursor");
                host.transform.SetParent(transform, false);
                CanvasScaler scaler;
                RectTransform root = MenuKit.CreateCanvas(host, 100, out scaler);
                Image image = MenuKit.Box("Cursor", root, MenuKit.AccentColor);
                image.raycastTarget = false;
                cursor = image.rectTransform;
                MenuKit.Place(cursor, Vector2.zero, Vector2.zero, new Vector2(14f, 14f));
                cursor.pivot = new Vector2(0.5f, 0.5f);
            }
            MenuKit.SetActive(cursor, visible);
            if (visible) cursor.anchoredPosition = MenuKit.ToCanvas(position);
        }

        private void Select(Selectable target)
        {
            selected = target;
            EventSystem events = EventSystem.current;
            if (events != null) events.SetSelectedGameObject(target != null ? target.gameObject : null);
        }

        /// <summary>The interactable controls of every visible panel under the UI root.</summary>
        private List<Selectable> Candidates()
        {
            List<Selectable> all = new List<Selectable>();
            foreach (Selectable s in GetComponentsInChildren<Selectable>(false))
                if (s.interactable && s.gameObject.activeInHierarchy) all.Add(s);
            return all;
        }
    }
}
