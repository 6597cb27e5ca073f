using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The shared plain-uGUI widget factory every panel builds from: an overlay canvas sized by
    /// HudResponsiveLayout, windows, labels and buttons, the shared colours and the UI fonts
    /// with Unity's built-in font wherever no font is supplied.
    /// </summary>
    public static class MenuKit
    {
        public static readonly Color WindowColor = new Color(20f / 255f, 23f / 255f, 20f / 255f, 0.88f);
        public static readonly Color ButtonColor = new Color(46f / 255f, 56f / 255f, 43f / 255f, 0.95f);
        public static readonly Color DisabledColor = new Color(38f / 255f, 40f / 255f, 36f / 255f, 0.85f);
        public static readonly Color AccentColor = new Color(213f / 255f, 169f / 255f, 68f / 255f, 0.95f);
        public static readonly Color WarningColor = new Color(200f / 255f, 60f / 255f, 50f / 255f, 0.95f);
        public static readonly Color TextColor = Color.white;
        public static readonly Color MutedTextColor = new Color(0.65f, 0.65f, 0.62f, 1f);

        private static Font builtin;
        private static Font title, label, body;
        private static readonly List<KeyValuePair<Text, Func<string>>> localized = new List<KeyValuePair<Text, Func<string>>>();

        public static Font TitleFont { get { return title != null ? title : Builtin; } }
        public static Font LabelFont { get { return label != null ? label : Builtin; } }
        public static Font BodyFont { get { return body != null ? body : Builtin; } }

        private static Font Builtin
        {
            get
            {
                if (builtin == null) builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return builtin;
            }
        }

        /// <summary>Null fonts keep the built-in fallback for that role.</summary>
        public static void SetFonts(Font titleFont, Font labelFont, Font bodyFont)
        {
            title = titleFont;
            label = labelFont;
            body = bodyFont;
        }

        /// <summary>The given font, or the kit's font for that role when it is null.</summary>
        public static Font Or(Font font, Font fallback) { return font != null ? font : fallback; }

        /// <summary>
        /// Turns the panel's object into an overlay canvas (constant pixel size, scaled by
        /// HudResponsiveLayout) and returns a full-screen root fitted to the safe area.
        /// </summary>
        public static RectTransform CreateCanvas(GameObject host, int sortingOrder, out CanvasScaler scaler)
        {
            Canvas canvas = host.GetComponent<Canvas>();
            if (canvas == null) canvas = host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            scaler = host.GetComponent<CanvasScaler>();
            if (scaler == null) scaler = host.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = HudResponsiveLayout.CanvasScale;
            if (host.GetComponent<GraphicRaycaster>() == null) host.AddComponent<GraphicRaycaster>();
            RectTransform root = Rect("SafeArea", host.transform);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.sizeDelta = Vector2.zero;
            HudSidebarLayout.ApplySafeArea(root);
            return root;
        }

        /// <summary>Keeps a canvas in step with the current HUD scale; cheap to call every frame.</summary>
        public static void SyncScale(CanvasScaler scaler)
        {
            if (scaler == null) return;
            float factor = HudResponsiveLayout.CanvasScale;
            if (!Mathf.Approximately(scaler.scaleFactor, factor)) scaler.scaleFactor = factor;
        }

        /// <summary>A canvas-unit position for a screen pixel position, relative to the safe area.</summary>
        public static Vector2 ToCanvas(Vector2 screen)
        {
            return (screen - Screen.safeArea.min) / HudResponsiveLayout.CanvasScale;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Anchors and pivots the rect at one corner/edge point of its parent (0..1 each axis) and
        /// sets its offset from there and its size.
        /// </summary>
        public static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>Stretches the rect over its parent, inset by the margin on every side.</summary>
        public static void Fill(RectTransform rect, float margin)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(margin, margin);
            rect.offsetMax = new Vector2(-margin, -margin);
        }

        /// <summary>A plain coloured window or bar.</summary>
        public static Image Box(string name, Transform parent, Color color)
        {
            RectTransform rect = Rect(name, parent);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        public static Text Label(string name, Transform parent, Font font, int size, Color color, TextAnchor alignment)
        {
            RectTransform rect = Rect(name, parent);
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = font != null ? font : BodyFont;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// A button with a stretched label child. A throwing click handler is logged rather than
        /// propagated, so one failing action never breaks the button.
        /// </summary>
        public static Button Button(string name, Transform parent, string caption, Font font, int size, Action onClick)
        {
            Image image = Box(name, parent, ButtonColor);
            Button button = image.gameObject.AddComponent<Button>();
            Text text = Label("Label", image.transform, font != null ? font : LabelFont, size, TextColor, TextAnchor.MiddleCenter);
            Fill(text.rectTransform, 2f);
            text.text = caption ?? string.Empty;
            button.onClick.AddListener(() =>
            {
                try { onClick?.Invoke(); }
                catch (Exception exc) { Debug.LogException(exc); }
            });
            return button;
        }

        /// <summary>The label child of a button made by <see cref="Button"/>.</summary>
        public static Text Caption(Button button) { return button.GetComponentInChildren<Text>(true); }

        /// <summary>A text that follows the display language: set now, and again by <see cref="Relocalize"/>.</summary>
        public static Text Localize(Text text, Func<string> caption)
        {
            localized.Add(new KeyValuePair<Text, Func<string>>(text, caption));
            text.text = caption();
            return text;
        }

        /// <summary>Sets every live text made with <see cref="Localize"/> again, once the display language changed.</summary>
        public static void Relocalize()
        {
            localized.RemoveAll(pair => pair.Key == null);
            foreach (KeyValuePair<Text, Func<string>> pair in localized) pair.Key.text = pair.Value();
        }

        /// <summary>Writes only on change, so a panel can refresh every frame without churn.</summary>
        public static void SetText(Text text, string value)
        {
            if (text == null) return;
            value = value ?? string.Empty;
            if (text.text != value) text.text = value;
        }

        public static void SetActive(Component component, bool active)
        {
            if (component != null && component.gameObject.activeSelf != active) component.gameObject.SetActive(active);
        }

        /// <summary>Button captions take the label font, every other text the body font (null keeps the kit's font).</summary>
        public static void ApplyFonts(Transform root, Font label, Font body)
        {
            foreach (Text text in root.GetComponentsInChildren<Text>(true))
                text.font = text.transform.parent.GetComponent<Button>() != null ? Or(label, LabelFont) : Or(body, BodyFont);
        }

        /// <summary>Sets a button's caption, fill and interactable state in one step.</summary>
        public static void Style(Button button, string caption, Color color, bool interactable)
        {
            SetText(Caption(button), caption);
            Image image = button.GetComponent<Image>();
            if (image != null && image.color != color) image.color = color;
            if (button.interactable != interactable) button.interactable = interactable;
        }
    }
}
