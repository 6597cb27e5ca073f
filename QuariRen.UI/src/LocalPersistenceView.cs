/*
 * A top-centred banner that starts hidden and is shown or hidden only through SetVisible. While it
 * is visible, Update polls the bound status each frame and writes a single line of text.
 */
using System;
using QuariRen.Platform;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>The save-state banner, shown while the local store is not ready; no actions.</summary>
    public sealed class LocalPersistenceView : MonoBehaviour
    {
        private Func<LocalStoreStatus> status;
        private MenuWindow window;
        private Text line;

        private void Awake()
        {
            window = new MenuWindow(gameObject, 45, new Vector2(0.5f, 1f), 360f);
            // Pinned 8 units below the top edge.
            window.Window.anchoredPosition = new Vector2(0f, -8f);
            line = window.Line(20f, 14);
            window.Show(false);
        }

        private void Update()
        {
            window.Tick();
            // Nothing is polled while the banner is hidden.
            if (!window.Visible) return;
            LocalStoreStatus s = status?.Invoke();
            LocalStoreState state = s != null ? s.State : LocalStoreState.Restoring;
            string reason = LocalPersistenceAdapter.ReasonKey(s);
            // For SaveFailed the banner shows the persistence error instead of the availability
            // line, which would read ready. A reason key is appended after a middle dot.
            MenuKit.SetText(line, LocaleAdapter.Get(state == LocalStoreState.SaveFailed ? LocalPersistenceAdapter.PersistenceKey(state)
                : LocalPersistenceAdapter.AvailabilityKey(state)) + (reason.Length > 0 ? " · " + LocaleAdapter.Get(reason) : string.Empty));
        }

        public void Bind(Func<LocalStoreStatus> status) { this.status = status; }

        public void SetVisible(bool visible) { window.Show(visible); }

        public void SetFonts(Font label, Font body) { window.SetFonts(label, body); }

        public void SetTouchLayout(bool touch) { window.SetTouchLayout(touch); }
    }
}
