using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// One menu window on its own overlay canvas, built from MenuKit widgets: rows are stacked
    /// from the top edge, and the window grows to fit them. Shared by the lobby, settings,
    /// profile, mode and online panels.
    /// </summary>
    internal sealed class MenuWindow
    {
        public const float Pad = 12f, Gap = 4f, RowHeight = 32f;

        private readonly CanvasScaler scaler;
        private float y = Pad;

        public MenuWindow(GameObject host, int sortingOrder, Vector2 anchor, float width)
        {
            Root = MenuKit.CreateCanvas(host, sortingOrder, out scaler);
            Window = MenuKit.Box("Window", Root, MenuKit.WindowColor).rectTransform;
            MenuKit.Place(Window, anchor, Vector2.zero, new Vector2(width, 2f * Pad));
            Width = width - 2f * Pad;
        }

        public RectTransform Root { get; }
        public RectTransform Window { get; }
        /// <summary>The usable row width inside the padding.</summary>
        public float Width { get; }
        public bool Visible { get { return Window.gameObject.activeSelf; } }

        /// <summary>English or Romanian text for the lines the locale tables do not carry.</summary>
        public static string T(string en, string ro) { return LocaleAdapter.CurrentLocale == UiLocale.Ro ? ro : en; }

        public Text Text(float x, float w, float h, int size, TextAnchor alignment)
        {
            Text text = MenuKit.Label("Text", Window, MenuKit.BodyFont, size, MenuKit.TextColor, alignment);
            MenuKit.Place(text.rectTransform, new Vector2(0f, 1f), new Vector2(Pad + x, -y), new Vector2(w, h));
            return text;
        }

        public Button Button(float x, float w, float h, string caption, Action onClick)
        {
            Button button = MenuKit.Button("Button", Window, caption, MenuKit.LabelFont, 15, onClick);
            MenuKit.Place((RectTransform)button.transform, new Vector2(0f, 1f), new Vector2(Pad + x, -y), new Vector2(w, h));
            return button;
        }

        /// <summary>A text field; a secret one shows a dot for each character.</summary>
        public InputField Field(float x, float w, float h, bool secret)
        {
            Image box = MenuKit.Box("Field", Window, MenuKit.DisabledColor);
            MenuKit.Place(box.rectTransform, new Vector2(0f, 1f), new Vector2(Pad + x, -y), new Vector2(w, h));
            InputField field = box.gameObject.AddComponent<InputField>();
            Text text = MenuKit.Label("Text", box.transform, MenuKit.BodyFont, 15, MenuKit.TextColor, TextAnchor.MiddleLeft);
            MenuKit.Fill(text.rectTransform, 4f);
            field.onValueChanged.AddListener(value => MenuKit.SetText(text, secret ? new string('•', value.Length) : value));
            return field;
        }

        /// <summary>Moves the cursor below a row of the given height.</summary>
        public void Next(float h)
        {
            y += h + Gap;
            Window.sizeDelta = new Vector2(Window.sizeDelta.x, y + Pad);
        }

        /// <summary>A full-width text row.</summary>
        public Text Line(float h, int size)
        {
            Text text = Text(0f, Width, h, size, TextAnchor.MiddleLeft);
            Next(h);
            return text;
        }

        /// <summary>A row of equal-width buttons.</summary>
        public Button[] Buttons(params (string caption, Action onClick)[] items)
        {
            var buttons = new Button[items.Length];
            float w = (Width - Gap * (items.Length - 1)) / items.Length;
            for (int i = 0; i < items.Length; i++)
                buttons[i] = Button(i * (w + Gap), w, RowHeight, items[i].caption, items[i].onClick);
            Next(RowHeight);
            return buttons;
        }

        /// <summary>A row of equal-width buttons whose captions follow the display language.</summary>
        public Button[] Buttons(params (Func<string> caption, Action onClick)[] items)
        {
            Button[] buttons = Buttons(Array.ConvertAll(items, item => (item.caption(), item.onClick)));
            for (int i = 0; i < items.Length; i++) MenuKit.Localize(MenuKit.Caption(buttons[i]), items[i].caption);
            return buttons;
        }

        public void Show(bool visible) { MenuKit.SetActive(Window, visible); }

        public void SetFonts(Font label, Font body) { MenuKit.ApplyFonts(Root, label, body); }

        /// <summary>Touch layouts enlarge the window, so every hit target grows with it.</summary>
        public void SetTouchLayout(bool touch)
        {
            float s = touch ? 1.25f : 1f;
            Window.localScale = new Vector3(s, s, 1f);
        }

        public void Tick() { MenuKit.SyncScale(scaler); }
    }
}
